/*
 * Connects this machine to a friend's game over a private virtual network. CabinetApi fetches room
 * data from a web service, and RoomLink parses the personal code that Call requires. NetworkStatus
 * and LocalApi read what the local ZeroTier service reports about the network. InviteCodec packs
 * an Invitation into a password-protected text code, and SessionStore keeps a SavedSession
 * encrypted for the current Windows user. GameBridge polls the host for game announcements,
 * rewrites them to point at its own loopback listener, and pipes each local game connection to the
 * host through the local network address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DotaLink
{
    /// <summary>
    /// Thrown by CabinetApi.Call when the service answers with a JSON object but a non-success
    /// status; Status keeps the HTTP code so callers can branch on it, e.g. 410 for a closed room.
    /// </summary>
    public sealed class CabinetException : Exception
    {
        public int Status;
        public CabinetException(int status, string text) : base(text) { Status = status; }
    }

    public sealed class CabinetApi : IDisposable
    {
        /// <summary>
        /// Every entry, the two defaults or those that DOTALINK_CABINET lists with spaces between,
        /// ends with a slash, so the relative rooms/... path built in Call is appended beneath the
        /// api segment instead of replacing it.
        /// </summary>
        static readonly string[] Servers = Environment.GetEnvironmentVariable("DOTALINK_CABINET") is string list && list.Trim() != "" ? list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new[] { "https://cabinet.example/api/", "https://mirror.cabinet.example/api/" };
        readonly HttpClient http;
        /// <summary>
        /// Index into Servers of the last server that returned a success status. It changes only
        /// after a success, so a failing server is not remembered as the starting point.
        /// </summary>
        int active;

        /// <summary>
        /// Redirects are switched off so that a 3xx answer reaches Call, which reports it instead
        /// of following it elsewhere.
        /// </summary>
        public CabinetApi() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }

        /// <summary>
        /// Overwritten on each attempt with the host and HTTP code of the last response, or with
        /// the accumulated per-host failure texts, for display as diagnostics.
        /// </summary>
        public string ConnectionInfo { get; private set; } = "Кабинет ещё не проверен";

        /// <summary>
        /// Taking a handler lets a caller substitute the transport; the public constructor supplies
        /// a real HttpClientHandler.
        /// </summary>
        internal CabinetApi(HttpMessageHandler handler)
        {
            // The |= adds TLS 1.2 to the process-wide protocol set without dropping protocols
            // already enabled; it affects every connection in the process, not only this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DotaLink/0.2.3");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        /// <summary>
        /// Walks the exception and its InnerException chain and returns the first recognised cause,
        /// because socket and TLS errors arrive wrapped in HttpRequestException and WebException.
        /// If nothing matches, the text falls back to the outermost exception's type name and its
        /// HResult in hexadecimal.
        /// </summary>
        internal static string Describe(Exception error)
        {
            for (Exception cur = error; cur != null; cur = cur.InnerException)
            {
                if (cur is OperationCanceledException) return "Кабинет не ответил за 20 секунд (тайм-аут).";
                if (cur is System.Security.Authentication.AuthenticationException)
                    return "Windows не смог установить защищённое соединение TLS. Проверь дату и время Windows и обновления сертификатов.";
                var web = cur as WebException;
                // Statuses not listed fall through to the socket check on this same exception, and
                // then the walk moves to its inner exception.
                if (web != null) switch (web.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return "Windows не смог определить адрес кабинета (DNS).";
                    case WebExceptionStatus.ProxyNameResolutionFailure: return "Windows не смог определить адрес системного прокси.";
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return "Windows не смог проверить сертификат или установить соединение TLS. Проверь дату и время Windows и обновления сертификатов.";
                    case WebExceptionStatus.Timeout: return "Кабинет не ответил за 20 секунд (тайм-аут).";
                    case WebExceptionStatus.ConnectFailure:
                        return "Не удалось установить соединение с кабинетом. Проверь настройки прокси и разрешение DotaLink на доступ к сети.";
                }
                var socket = cur as SocketException;
                if (socket != null) return "Сбой соединения Windows: " + socket.SocketErrorCode + ".";
            }
            return "Сбой соединения с кабинетом (" + error.GetType().Name + ", 0x" + error.HResult.ToString("X8") + ").";
        }

        /// <summary>
        /// Sends a GET when data is null and a POST with a JSON body otherwise, to rooms/{room} or
        /// rooms/{room}/{action} under the chosen server. A GET gets two attempts: it starts at the
        /// active server and moves to the other one only after a transport error or timeout. A POST
        /// gets a single attempt, so it is never sent to both servers. An HTTP error status is
        /// never retried on the other server.
        /// </summary>
        public async Task<Dictionary<string, object>> Call(string room, string token, string action = "", object data = null)
        {
            // Anything other than exactly 32 lowercase hex characters for the room and 64 for the
            // token is rejected before any network traffic; uppercase hex fails too.
            if (!Regex.IsMatch(room ?? "", @"\A[a-f0-9]{32}\z") || !Regex.IsMatch(token ?? "", @"\A[a-f0-9]{64}\z"))
                throw new FormatException("Скопируй личный код из своей комнаты на cabinet.example.");
            int first = active, attempts = data == null ? 2 : 1;
            // Collects one line per failed host, so the message thrown after the second failure
            // names both servers.
            string failures = "";
            for (int a = 0; a < attempts; a++)
            {
                // Example: with active = 1 and two servers, attempt 0 uses (1+0)%2 = 1 and attempt
                // 1 uses (1+1)%2 = 0.
                int s = (first + a) % Servers.Length;
                Uri baseUri = new Uri(Servers[s]);
                using (var req = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post,
                                                        new Uri(baseUri, "rooms/" + room + (action == "" ? "" : "/" + action))))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (data != null)
                        req.Content = new StringContent(Json.Write(data), Encoding.UTF8, "application/json");
                    HttpResponseMessage response;
                    // The two catch clauses below record the failure. On the first attempt of a
                    // GET they continue to the next server; otherwise they throw with every
                    // collected failure.
                    try { response = await http.SendAsync(req); }
                    catch (HttpRequestException e) { failures += (failures == "" ? "" : "\r\n") + baseUri.Host + ": " + Describe(e); ConnectionInfo = failures; if (data == null && a == 0) continue; throw new InvalidOperationException(failures + "\r\nНажми «Повторить»."); }
                    catch (OperationCanceledException e) { failures += (failures == "" ? "" : "\r\n") + baseUri.Host + ": " + Describe(e); ConnectionInfo = failures; if (data == null && a == 0) continue; throw new InvalidOperationException(failures + "\r\nНажми «Повторить»."); }
                    using (response)
                    {
                        ConnectionInfo = baseUri.Host + " · HTTP " + (int)response.StatusCode;
                        string text = await response.Content.ReadAsStringAsync();
                        int status = (int)response.StatusCode;
                        // Checked before the JSON parse, so a redirect gets its own message
                        // whatever its body holds.
                        if (status >= 300 && status < 400)
                            throw new InvalidOperationException("Кабинет вернул перенаправление (HTTP " + status + "). Адрес не изменён. Открой кабинет в браузере и проверь обновление DotaLink.");
                        // The body is parsed before the status is checked, so error answers also
                        // have to be JSON objects. A non-JSON body with any non-3xx status ends in
                        // the generic unreadable-response message.
                        Dictionary<string, object> result;
                        try
                        {
                            result = Json.Read<Dictionary<string, object>>(text);
                            // A literal null body deserializes to null; treating it as a format
                            // error routes it to the same message as unparsable text.
                            if (result == null) throw new FormatException();
                        }
                        catch { throw new InvalidOperationException("Кабинет вернул ответ вместо данных комнаты (HTTP " + status + "). Открой «Мой кабинет», затем нажми «Повторить». Если ошибка повторится — скопируй диагностику."); }
                        // Common codes map to specific advice: 429 asks to wait, and 401 and 403
                        // both mean the token was refused. Anything else reports the raw code. All
                        // of them are thrown as CabinetException so the code survives.
                        if (!response.IsSuccessStatusCode)
                        {
                            string message = status == 429 ? "Слишком много запросов. Подожди немного и нажми «Повторить»."
                                : status == 410 ? "Комната закрыта или истекла. Создай новую в кабинете."
                                : status == 404 ? "Комната не найдена. Открой актуальную комнату в кабинете."
                                : status == 401 || status == 403 ? "Личный код не принят. Скопируй код из своей комнаты заново."
                                : "Ошибка кабинета: HTTP " + status + ". Нажми «Повторить».";
                            throw new CabinetException(status, message);
                        }
                        // Only a successful response makes this server the starting point for
                        // later calls.
                        active = s;
                        return result;
                    }
                }
            }
            throw new InvalidOperationException("Кабинет недоступен. Нажми «Повторить».");
        }
        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// Summarises one network entry from the local ZeroTier service: its status string, the
    /// well-formed assigned addresses, and whether the expected game IP is among them.
    /// </summary>
    public sealed class NetworkStatus
    {
        public string Status;
        public string ExpectedAddress;
        public string[] Addresses;
        public bool Assigned;
        /// <summary>
        /// Both conditions are needed: the service reporting OK is not enough until the expected
        /// address is assigned.
        /// </summary>
        public bool Ready { get { return Status == "OK" && Assigned; } }
        public static NetworkStatus Read(IDictionary<string, object> response, string expected)
        {
            object status, addressesValue;
            var item = new NetworkStatus { Status = response.TryGetValue("status", out status) ? Convert.ToString(status) : "UNKNOWN", ExpectedAddress = expected };
            var parsed = new List<string>();
            // A string is itself enumerable as chars, so it is excluded here rather than being
            // walked character by character as a list.
            if (response.TryGetValue("assignedAddresses", out addressesValue) && !(addressesValue is string))
            {
                var list = addressesValue as System.Collections.IEnumerable;
                if (list != null) foreach (object address in list)
                {
                    string text = address as string;
                    if (text == null) continue;
                    string[] parts = text.Split('/');
                    if (parts.Length != 2) continue;
                    int prefix;
                    IPAddress ip;
                    if (!IPAddress.TryParse(parts[0], out ip) || !int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128)) continue;
                    parsed.Add(text);
                    // This is a text comparison, not address equality, so an equivalent address
                    // written differently does not count.
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && prefix > 0 && parts[0] == expected) item.Assigned = true;
                }
            }
            item.Addresses = parsed.ToArray();
            return item;
        }
        /// <summary>
        /// Ready takes precedence over the status. Otherwise known status codes map to advice, and
        /// unknown ones are shown raw.
        /// </summary>
        public string Description
        {
            get
            {
                if (Ready) return "Игровой адрес получен: " + ExpectedAddress;
                switch (Status)
                {
                    case "OK": return "ZeroTier готов, но игровой IP " + ExpectedAddress + " ещё не получен.";
                    case "ACCESS_DENIED": return "ZeroTier ожидает разрешения хозяина комнаты.";
                    case "REQUESTING_CONFIGURATION": return "ZeroTier запрашивает настройки сети у хозяина.";
                    case "NOT_FOUND": return "ZeroTier не находит эту сеть. Создайте новую комнату.";
                    case "PORT_ERROR": return "Ошибка адаптера ZeroTier. Перезапусти ZeroTier One.";
                    case "CLIENT_TOO_OLD": return "Обнови ZeroTier One на этом компьютере.";
                    default: return "Статус ZeroTier: " + Status + ". Открой диагностику.";
                }
            }
        }
    }

    public sealed class RoomLink
    {
        public string Id, Token;
        /// <summary>
        /// Trims the input, then accepts either the DLP2- personal code or the custom-scheme
        /// connect URI with an optional trailing slash. Both carry a 32-hex room id and a 64-hex
        /// token, the exact forms CabinetApi.Call checks; the hex must be lowercase.
        /// </summary>
        public static RoomLink Parse(string value)
        {
            string clean = (value ?? "").Trim();
            Match m = Regex.Match(clean, @"\ADLP2-([a-f0-9]{32})-([a-f0-9]{64})\z");
            if (!m.Success) m = Regex.Match(clean, @"\Adotalink://connect/([a-f0-9]{32})/([a-f0-9]{64})/?\z");
            if (!m.Success) throw new FormatException("Открой свою комнату на cabinet.example и нажми «Подключиться через DotaLink». Либо скопируй оттуда личный код подключения.");
            return new RoomLink { Id = m.Groups[1].Value, Token = m.Groups[2].Value };
        }
    }

    public sealed class Invitation
    {
        public string NetworkId, Subnet, RoomName;
        public long Expires;
        public string HostIP { get { return Subnet + ".1"; } }
        public string GuestIP { get { return Subnet + ".2"; } }
        /// <summary>
        /// Requires a 16-character lowercase hex network id, a private IPv4 block, a non-blank name
        /// of at most 40 characters, and an expiry between now and eight days ahead.
        /// </summary>
        public void Validate()
        {
            if (!Regex.IsMatch(NetworkId ?? "", @"\A[0-9a-f]{16}\z")) throw new FormatException("Неверный код сети.");
            IPAddress ip; if (!IPAddress.TryParse(Subnet + ".1", out ip)) throw new FormatException("Неверный адрес сети.");
            var b = ip.GetAddressBytes();
            // Accepts only the ranges 10/8, 172.16/12 and 192.168/16; the four-byte check also
            // rejects an IPv6 parse.
            if (b.Length != 4 || !(b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))) throw new FormatException("Требуется частная игровая сеть.");
            if (Subnet != b[0] + "." + b[1] + "." + b[2] || string.IsNullOrWhiteSpace(RoomName) || RoomName.Length > 40) throw new FormatException("Повреждено приглашение.");
            // Compared against UtcNow ticks, so Expires has to be UTC-based.
            if (Expires < DateTime.UtcNow.Ticks) throw new FormatException("Срок приглашения истёк. Попроси хозяина создать новое.");
            if (Expires > DateTime.UtcNow.AddDays(8).Ticks) throw new FormatException("Некорректный срок приглашения.");
        }
    }

    /// <summary>
    /// The text format is "DL1-" plus unpadded base64url of salt(16) | IV(16) | AES ciphertext |
    /// HMAC-SHA256(32) over the first three parts. PBKDF2 over the password and salt yields 64
    /// bytes: the first 32 are the AES key and the last 32 the HMAC key.
    /// </summary>
    public static class InviteCodec
    {
        public static byte[] RandomBytes(int length)
        {
            var b = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
        /// <summary>
        /// Nine random bytes give exactly 12 base64 characters with no padding. Replacing + and /
        /// by letters leaves only letters and digits, and 12 characters fits the 8 to 128 range
        /// that Keys requires.
        /// </summary>
        public static string NewPassword()
        {
            return Convert.ToBase64String(RandomBytes(9)).Replace('+', 'A').Replace('/', 'B');
        }
        static byte[] Join(params byte[][] arrays)
        {
            using (var ms = new MemoryStream()) { foreach (var a in arrays) ms.Write(a, 0, a.Length); return ms.ToArray(); }
        }
        static byte[] Slice(byte[] b, int offset, int length)
        {
            var r = new byte[length]; Buffer.BlockCopy(b, offset, r, 0, length); return r;
        }
        /// <summary>
        /// Uses 100,000 PBKDF2-SHA256 iterations. A password outside 8 to 128 characters is
        /// rejected before derivation, in both Encode and Decode.
        /// </summary>
        static byte[] Keys(string password, byte[] salt)
        {
            if (password == null || password.Length < 8 || password.Length > 128) throw new FormatException("Пароль должен содержать от 8 до 128 символов.");
            using (var derive = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256)) return derive.GetBytes(64);
        }
        /// <summary>
        /// Validates first, so an expired or malformed invitation is never encoded. The body holds
        /// the four fields written by BinaryWriter (strings length-prefixed, Expires as 8 bytes),
        /// in the order Decode reads them back.
        /// </summary>
        public static string Encode(Invitation item, string password)
        {
            item.Validate();
            byte[] body;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable, and disposing the writer flushes it before ToArray.
                using (var writer = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    writer.Write(item.NetworkId); writer.Write(item.Subnet); writer.Write(item.RoomName); writer.Write(item.Expires);
                }
                body = ms.ToArray();
            }
            byte[] salt = RandomBytes(16), iv = RandomBytes(16), keys = Keys(password, salt);
            byte[] cipher;
            using (var aes = Aes.Create())
            {
                aes.Key = Slice(keys, 0, 32); aes.IV = iv;
                using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(body, 0, body.Length);
            }
            // The MAC is computed over the ciphertext and also covers the salt and IV, so changing
            // any of them fails verification in Decode.
            byte[] authData = Join(salt, iv, cipher), mac;
            using (var hmac = new HMACSHA256(Slice(keys, 32, 32))) mac = hmac.ComputeHash(authData);
            // The derived key buffer is zeroed once both keys have been used.
            Array.Clear(keys, 0, keys.Length);
            // This is base64url with the padding trimmed; Decode reverses the replacements and
            // restores the padding.
            return "DL1-" + Convert.ToBase64String(Join(authData, mac)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Whitespace anywhere is removed first, so codes broken across lines still decode. Input
        /// over 2048 characters is refused before any work.
        /// </summary>
        public static Invitation Decode(string text, string password)
        {
            text = Regex.Replace(text ?? "", @"\s", "");
            if (!text.StartsWith("DL1-") || text.Length > 2048) throw new FormatException("Вставь полный код приглашения, начинающийся с DL1-.");
            string payload = text.Substring(4).Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4; a 6-character payload becomes 8 with two '='.
            payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
            byte[] raw; try { raw = Convert.FromBase64String(payload); } catch { throw new FormatException("Приглашение повреждено."); }
            // The minimum of 80 bytes is 16 salt + 16 IV + one 16-byte block + 32 MAC. Removing
            // the 64 fixed bytes must leave whole AES blocks.
            if (raw.Length < 80 || (raw.Length - 64) % 16 != 0) throw new FormatException("Приглашение повреждено.");
            byte[] salt = Slice(raw, 0, 16), iv = Slice(raw, 16, 16), cipher = Slice(raw, 32, raw.Length - 64), given = Slice(raw, raw.Length - 32, 32), keys = Keys(password, salt), mac;
            using (var hmac = new HMACSHA256(Slice(keys, 32, 32))) mac = hmac.ComputeHash(Slice(raw, 0, raw.Length - 32));
            // Every byte difference is OR-accumulated, so the comparison does the same work
            // whichever byte differs. The MAC is checked before any decryption is attempted.
            int diff = 0; for (int i = 0; i < 32; i++) diff |= mac[i] ^ given[i];
            // A wrong password and an altered code both end here with the same message.
            if (diff != 0) { Array.Clear(keys, 0, keys.Length); throw new FormatException("Неверный пароль или повреждённое приглашение."); }
            byte[] body;
            using (var aes = Aes.Create())
            {
                aes.Key = Slice(keys, 0, 32); aes.IV = iv;
                using (var dec = aes.CreateDecryptor()) body = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            }
            Array.Clear(keys, 0, keys.Length);
            using (var ms = new MemoryStream(body))
            using (var reader = new BinaryReader(ms, Encoding.UTF8))
            {
                var item = new Invitation { NetworkId = reader.ReadString(), Subnet = reader.ReadString(), RoomName = reader.ReadString(), Expires = reader.ReadInt64() };
                // Leftover bytes after the four fields mean a malformed body. Validate then
                // reapplies the field and expiry rules, so a code decoded after its expiry is
                // refused.
                if (ms.Position != ms.Length) throw new FormatException("Приглашение повреждено.");
                item.Validate(); return item;
            }
        }
    }

    public static class WarcraftProtocol
    {
        /// <summary>
        /// The search datagram sent to the host; the same fixed bytes come back as a fresh array on
        /// each call.
        /// </summary>
        public static byte[] SearchGame()
        {
            return new byte[] { 0xf7, 0x2f, 0x10, 0, 0x50, 0x58, 0x33, 0x57, 0x1a, 0, 0, 0, 0, 0, 0, 0 };
        }
        /// <summary>
        /// Requires 40 to 4096 bytes, the fixed first two bytes, a little-endian length in bytes
        /// 2-3 equal to the packet length, the expected four-byte tag, and a 32-bit field equal to
        /// 26. The port is the last two bytes, little-endian: E0 17 gives 0x17E0 = 6112.
        /// </summary>
        public static int GamePort(byte[] packet)
        {
            if (packet == null || packet.Length < 40 || packet.Length > 4096 || packet[0] != 0xf7 || packet[1] != 0x30 || (packet[2] | (packet[3] << 8)) != packet.Length)
                throw new FormatException("Некорректное объявление игры.");
            if (packet[4] != 'P' || packet[5] != 'X' || packet[6] != '3' || packet[7] != 'W' || BitConverter.ToUInt32(packet, 8) != 26)
                throw new FormatException("Игра должна быть Warcraft III 1.26a.");
            return packet[packet.Length - 2] | (packet[packet.Length - 1] << 8);
        }
        /// <summary>
        /// Validates through GamePort, then patches the last two bytes on a clone, so the received
        /// packet is unchanged; port 7000 writes 0x58, 0x1B.
        /// </summary>
        public static byte[] RewritePort(byte[] packet, int port)
        {
            GamePort(packet); if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
            byte[] copy = (byte[])packet.Clone(); copy[copy.Length - 2] = (byte)(port & 0xff); copy[copy.Length - 1] = (byte)(port >> 8); return copy;
        }
        public static string Name(byte[] packet)
        {
            // The name runs from offset 20 to a zero byte, stopping before the two port bytes if
            // none is found.
            GamePort(packet); int end = 20; while (end < packet.Length - 2 && packet[end] != 0) end++;
            return Encoding.UTF8.GetString(packet, 20, end - 20);
        }
    }

    /// <summary>
    /// DiscoverLoop asks host for games and re-announces them on loopback with ProxyPort, and
    /// AcceptLoop hands each local connection to Forward, which links it to host at gamePort.
    /// Outgoing UDP and TCP are bound to the local address. Start opens the sockets before the
    /// loops run, and Dispose ends everything.
    /// </summary>
    public sealed class GameBridge : IDisposable
    {
        public int ProxyPort { get; private set; }
        /// <summary>
        /// Raised from thread-pool tasks, so handlers that touch forms have to marshal to the UI
        /// thread.
        /// </summary>
        public event Action<string> Status;
        /// <summary>
        /// A single token shared by both loops and every session; cancelling it in Dispose ends
        /// them all.
        /// </summary>
        CancellationTokenSource stop = new CancellationTokenSource();
        readonly string host, local;
        readonly int gamePort;
        TcpListener listener;
        UdpClient udp;
        /// <summary>
        /// Both sockets of every live session are kept here so Dispose can close them. The lock is
        /// needed because sessions add and remove entries from thread-pool tasks.
        /// </summary>
        readonly List<TcpClient> clients = new List<TcpClient>();
        public GameBridge(string host, string local, int gamePort = 6112) { this.host = host; this.local = local; this.gamePort = gamePort; }
        void Tell(string s) { if (Status != null) Status(s); }
        /// <summary>
        /// Port 0 picks a free loopback port, which becomes ProxyPort in rewritten announcements;
        /// the backlog is 4. If binding UDP to local fails, the listener is stopped before
        /// rethrowing. The loop tasks are not awaited, so their errors surface only through Status.
        /// </summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(4);
            ProxyPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Parse(local), 0));
            }
            catch
            {
                listener.Stop(); throw;
            }
            Task.Run(() => AcceptLoop());
            Task.Run(() => DiscoverLoop());
        }
        /// <summary>
        /// Each accepted client is handed to Forward without awaiting, so accepting continues while
        /// sessions run. An error ends the loop only once stop is cancelled, as when Dispose stops
        /// the listener.
        /// </summary>
        async Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient incoming = null;
                try
                {
                    incoming = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Forward(incoming));
                }
                catch { if (incoming != null) incoming.Close(); if (stop.IsCancellationRequested) break; }
            }
        }
        /// <summary>
        /// Both sockets go into clients before connecting, so Dispose can close them even during
        /// the connect wait. The connect gets 6 seconds. If stop is cancelled first, the delay task
        /// wins and the timeout error is raised, but its message is suppressed.
        /// </summary>
        async Task Forward(TcpClient client)
        {
            var remote = new TcpClient(AddressFamily.InterNetwork);
            lock (clients) { clients.Add(client); clients.Add(remote); }
            try
            {
                // Binding before connecting fixes the source address to local.
                remote.Client.Bind(new IPEndPoint(IPAddress.Parse(local), 0));
                remote.NoDelay = client.NoDelay = true;
                var connect = remote.ConnectAsync(host, gamePort);
                Task finished = await Task.WhenAny(connect, Task.Delay(6000, stop.Token));
                if (finished != connect) throw new TimeoutException("Хозяин игры не отвечает.");
                await connect;
                Tell("Подключено к игре. Не закрывай DotaLink.");
                NetworkStream near = client.GetStream(), far = remote.GetStream();
                // Copies both directions and stops when either direction finishes, e.g. when one
                // side closes. The finally block then closes both sockets, which ends the other
                // copy.
                await Task.WhenAny(near.CopyToAsync(far, 32768, stop.Token), far.CopyToAsync(near, 32768, stop.Token));
            }
            catch (Exception e) { if (!stop.IsCancellationRequested) Tell("Соединение с игрой: " + e.Message); }
            finally
            {
                client.Close(); remote.Close();
                lock (clients) { clients.Remove(client); clients.Remove(remote); }
            }
        }
        /// <summary>
        /// Sends a search to host about every two seconds: up to 900 ms waiting for a reply, then
        /// an 1100 ms pause. A pending receive is kept across rounds, so only one ReceiveAsync is
        /// outstanding. Replies from another address, or announcing a port other than gamePort, are
        /// not relayed.
        /// </summary>
        async Task DiscoverLoop()
        {
            Task<UdpReceiveResult> receive = null;
            DateTime lastSeen = DateTime.MinValue;
            using (var announce = new UdpClient(AddressFamily.InterNetwork))
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        byte[] search = WarcraftProtocol.SearchGame();
                        await udp.SendAsync(search, search.Length, new IPEndPoint(IPAddress.Parse(host), gamePort));
                        // A receive left over from a round that timed out is reused; it is cleared
                        // after a result or after a general error.
                        if (receive == null) receive = udp.ReceiveAsync();
                        Task finished = await Task.WhenAny(receive, Task.Delay(900, stop.Token));
                        if (finished == receive)
                        {
                            var result = await receive; receive = null;
                            if (!result.RemoteEndPoint.Address.Equals(IPAddress.Parse(host))) continue;
                            byte[] packet = result.Buffer;
                            int hosted = WarcraftProtocol.GamePort(packet);
                            if (hosted != gamePort) { Tell("В настройках Warcraft у хозяина укажи игровой порт 6112."); continue; }
                            byte[] rewritten = WarcraftProtocol.RewritePort(packet, ProxyPort);
                            // Sent through a separate unbound client to port 6112 on loopback, so
                            // the local game lists an entry whose port is ProxyPort, which leads
                            // its connection to the listener.
                            await announce.SendAsync(rewritten, rewritten.Length, new IPEndPoint(IPAddress.Loopback, 6112));
                            lastSeen = DateTime.UtcNow;
                            Tell("Найдена игра: " + WarcraftProtocol.Name(packet) + ". Открой «Локальная сеть».");
                        }
                        else if ((DateTime.UtcNow - lastSeen).TotalSeconds > 8) Tell("Жду игру хозяина. Он должен создать карту в «Локальной сети».");
                        await Task.Delay(1100, stop.Token);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (FormatException e) { Tell(e.Message); await Task.Delay(1200); }
                    catch (Exception e) { receive = null; if (stop.IsCancellationRequested) return; Tell("Поиск игры: " + e.Message); await Task.Delay(1500); }
                }
            }
        }
        /// <summary>
        /// Only the first call does anything. Cancelling stop, closing udp and stopping the
        /// listener make pending awaits throw, which the loops treat as shutdown. Closing every
        /// socket in clients ends the copy tasks.
        /// </summary>
        public void Dispose()
        {
            if (stop.IsCancellationRequested) return;
            stop.Cancel();
            if (udp != null) udp.Close();
            if (listener != null) listener.Stop();
            lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
        }
    }

    /// <summary>
    /// Wrappers over JavaScriptSerializer. Str returns "" for a missing or null key and otherwise
    /// the value's string form.
    /// </summary>
    public static class Json
    {
        public static string Write(object value) { return new JavaScriptSerializer().Serialize(value); }
        public static T Read<T>(string value) { return new JavaScriptSerializer().Deserialize<T>(value); }
        public static string Str(IDictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : ""; }
    }

    /// <summary>
    /// Talks to the local ZeroTier service over loopback HTTP, sending the token file from the
    /// common application data folder as a header on every request. A missing file is reported as
    /// the service not being installed, and a read failure as needing administrator rights. Proxy
    /// use and redirects are off, and the timeout is 4 seconds.
    /// </summary>
    public sealed class LocalApi : IDisposable
    {
        HttpClient http;
        public LocalApi()
        {
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTier\\One\\authtoken.secret");
            if (!File.Exists(path)) throw new InvalidOperationException("Сначала установи ZeroTier One и дождись запуска службы. Кнопка установки находится сверху.");
            string token;
            try { token = File.ReadAllText(path).Trim(); }
            catch { throw new InvalidOperationException("Для доступа к игровой сети запусти DotaLink от имени администратора."); }
            http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:9993"), Timeout = TimeSpan.FromSeconds(4) };
            http.DefaultRequestHeaders.Add("X-ZT1-Auth", token);
        }
        /// <summary>
        /// path is relative to the loopback base address, and any transport error becomes one
        /// generic message. A 404 returns an empty dictionary when missingOk is set or the method
        /// is DELETE, so deleting something already gone counts as success. An empty success body
        /// also yields an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, object>> Call(string path, string method = "GET", object data = null, bool missingOk = false)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), path))
            {
                if (data != null) request.Content = new StringContent(Json.Write(data), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try { response = await http.SendAsync(request); }
                catch (Exception) { throw new InvalidOperationException("Служба ZeroTier не отвечает. Запусти ZeroTier One и нажми «Проверить»."); }
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound && (missingOk || method == "DELETE")) return new Dictionary<string, object>();
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("ZeroTier отклонил действие (" + ((int)response.StatusCode) + "). Проверь, что установлена актуальная версия.");
                    string text = await response.Content.ReadAsStringAsync();
                    return string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : Json.Read<Dictionary<string, object>>(text);
                }
            }
        }
        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// A flat record serialized whole to JSON by SessionStore, including Invite, Password and
    /// MemberToken. HostIP and GuestIP follow the same .1/.2 rule as Invitation.
    /// </summary>
    public sealed class SavedSession
    {
        public string Mode, NetworkId, Subnet, RoomName, Invite, Password, FriendId, GamePath, RoomId, MemberToken, Nick;
        public long Expires;
        public bool Connected;
        public string HostIP { get { return Subnet + ".1"; } }
        public string GuestIP { get { return Subnet + ".2"; } }
    }

    /// <summary>
    /// Keeps a single session in session.dat under the user's local application data folder,
    /// encrypted with DPAPI for the current Windows user.
    /// </summary>
    public static class SessionStore
    {
        public static string Folder { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DotaLink"); } }
        static string FilePath { get { return System.IO.Path.Combine(Folder, "session.dat"); } }
        public static void Save(SavedSession s)
        {
            Directory.CreateDirectory(Folder);
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(s)), null, DataProtectionScope.CurrentUser);
            // Writing a temporary file and then swapping it in leaves the previous file intact if
            // the write is interrupted. File.Replace needs an existing target, so the first save
            // uses Move instead.
            string temp = FilePath + ".tmp"; File.WriteAllBytes(temp, data);
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null); else File.Move(temp, FilePath);
        }
        public static SavedSession Load()
        {
            if (!File.Exists(FilePath)) return null;
            // Returns null when nothing was saved. Any read, decrypt or parse failure, such as a
            // file written under another Windows account, becomes one message.
            try { return Json.Read<SavedSession>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))); }
            catch { throw new InvalidOperationException("Не удалось открыть сохранённую комнату. Используй ту же учётную запись Windows."); }
        }
        public static void Clear() { if (File.Exists(FilePath)) File.Delete(FilePath); }
    }
}

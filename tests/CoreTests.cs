/*
 * Checks the parts of the program that work without the cabinet. It covers how ZeroTier's network
 * status is read, and how invitations are validated and sealed with a password into a DL1- code.
 * It covers how a LAN game announcement is parsed and has its port rewritten, and how GameBridge
 * relays a game between addresses on lo. It also covers the saved session on disk and LocalApi's
 * handling of 404. The bridge tests pair a LanHost, playing the host's game, with a UdpClient on
 * loopback port 6112 that plays the local game receiving relayed announcements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DotaLink.Tests
{
    /// <summary>The rules of Core.cs that the jobs rest on, outside the cabinet.</summary>
    public class CoreTests
    {
        [Fact]
        public void NetworkStatusKeepsWellFormedAddressesAndNeedsTheExpectedOne()
        {
            var read = NetworkStatus.Read(new Dictionary<string, object> { { "status", "OK" }, { "assignedAddresses", new object[] { "10.1.2.2/24", "fe80::1/64", "10.1.2.3/33", "10.1.2.4", 7, "x/24" } } }, "10.1.2.2");
            Assert.Equal(new[] { "10.1.2.2/24", "fe80::1/64" }, read.Addresses);
            Assert.True(read.Ready);
            Assert.Equal("Игровой адрес получен: 10.1.2.2", read.Description);
            // A /0 prefix does not count as holding the game address, so the network is not ready
            // yet.
            var zero = NetworkStatus.Read(new Dictionary<string, object> { { "status", "OK" }, { "assignedAddresses", new object[] { "10.1.2.2/0" } } }, "10.1.2.2");
            Assert.False(zero.Ready);
            Assert.Equal("ZeroTier готов, но игровой IP 10.1.2.2 ещё не получен.", zero.Description);
            // A string instead of an array gives no addresses, and a missing status is shown as
            // UNKNOWN.
            var text = NetworkStatus.Read(new Dictionary<string, object> { { "assignedAddresses", "10.1.2.2/24" } }, "10.1.2.2");
            Assert.Empty(text.Addresses);
            Assert.Equal("Статус ZeroTier: UNKNOWN. Открой диагностику.", text.Description);
            // ACCESS_DENIED gets its own message even though the expected address is present.
            var denied = NetworkStatus.Read(new Dictionary<string, object> { { "status", "ACCESS_DENIED" }, { "assignedAddresses", new object[] { "10.1.2.2/24" } } }, "10.1.2.2");
            Assert.Equal("ZeroTier ожидает разрешения хозяина комнаты.", denied.Description);
        }

        /// <summary>
        /// The defaults make a valid invitation expiring one day from now in UTC ticks; each test
        /// overrides one field to break it.
        /// </summary>
        static Invitation Invite(string network = "0123456789abcdef", string subnet = "10.120.7", string name = "Комната", double days = 1) =>
            new Invitation { NetworkId = network, Subnet = subnet, RoomName = name, Expires = DateTime.UtcNow.AddDays(days).Ticks };

        [Fact]
        public void InvitationValidateNamesEachBrokenField()
        {
            Invite().Validate();
            Invite(subnet: "172.31.9").Validate();
            string Refused(Invitation i) => Assert.Throws<FormatException>(() => i.Validate()).Message;
            Assert.Equal("Неверный код сети.", Refused(Invite(network: "0123456789ABCDEF")));
            Assert.Equal("Неверный адрес сети.", Refused(Invite(subnet: "10.120.x")));
            Assert.Equal("Требуется частная игровая сеть.", Refused(Invite(subnet: "172.32.1")));
            Assert.Equal("Требуется частная игровая сеть.", Refused(Invite(subnet: "8.8.8")));
            // A zero-padded octet, a blank name and a 41-character name are all refused as a
            // damaged invitation rather than by field.
            Assert.Equal("Повреждено приглашение.", Refused(Invite(subnet: "10.120.07")));
            Assert.Equal("Повреждено приглашение.", Refused(Invite(name: " ")));
            Assert.Equal("Повреждено приглашение.", Refused(Invite(name: new string('x', 41))));
            // An expiry about 14 minutes in the past counts as expired, while one 8.1 days ahead
            // is refused with its own message.
            Assert.Equal("Срок приглашения истёк. Попроси хозяина создать новое.", Refused(Invite(days: -0.01)));
            Assert.Equal("Некорректный срок приглашения.", Refused(Invite(days: 8.1)));
        }

        [Fact]
        public void InviteCodecRoundTripsAndRefusesWrongPasswordOrTamperedCode()
        {
            var invite = Invite();
            string password = InviteCodec.NewPassword(), code = InviteCodec.Encode(invite, password);
            Assert.StartsWith("DL1-", code);
            // The code is split with a CRLF and a space to show that whitespace pasted into the
            // middle is ignored on decode.
            var back = InviteCodec.Decode(code.Substring(0, 30) + "\r\n " + code.Substring(30), password);
            Assert.Equal((invite.NetworkId, invite.Subnet, invite.RoomName, invite.Expires), (back.NetworkId, back.Subnet, back.RoomName, back.Expires));
            Assert.Equal("Неверный пароль или повреждённое приглашение.", Assert.Throws<FormatException>(() => InviteCodec.Decode(code, password + "x")).Message);
            // Changing one character inside the code gives the same message as a wrong password.
            char flipped = code[10] == 'A' ? 'B' : 'A';
            Assert.Equal("Неверный пароль или повреждённое приглашение.", Assert.Throws<FormatException>(() => InviteCodec.Decode(code.Substring(0, 10) + flipped + code.Substring(11), password)).Message);
            // Cutting the last four characters, dropping the first one and a five-character
            // password each give a message of their own.
            Assert.Equal("Приглашение повреждено.", Assert.Throws<FormatException>(() => InviteCodec.Decode(code.Substring(0, code.Length - 4), password)).Message);
            Assert.Equal("Вставь полный код приглашения, начинающийся с DL1-.", Assert.Throws<FormatException>(() => InviteCodec.Decode(code.Substring(1), password)).Message);
            Assert.Equal("Пароль должен содержать от 8 до 128 символов.", Assert.Throws<FormatException>(() => InviteCodec.Decode(code, "short")).Message);
            // Encode validates too, so an already expired invitation cannot be encoded.
            Assert.Throws<FormatException>(() => InviteCodec.Encode(Invite(days: -1), password));
        }

        /// <summary>A LAN game announcement as Warcraft III 1.26a sends it.</summary>
        internal static byte[] Announcement(string name, int port = 6112, uint version = 26)
        {
            // The layout built here is four header bytes, four tag bytes, the version from
            // BitConverter, eight zero bytes, the name, twenty zero bytes, then the port low byte
            // first.
            var body = new List<byte> { 0xf7, 0x30, 0, 0, (byte)'P', (byte)'X', (byte)'3', (byte)'W' };
            body.AddRange(BitConverter.GetBytes(version)); body.AddRange(new byte[8]);
            body.AddRange(Encoding.UTF8.GetBytes(name)); body.AddRange(new byte[20]);
            body.Add((byte)port); body.Add((byte)(port >> 8));
            // The length goes into bytes 2 and 3, low byte first, once every field is in, so it
            // equals the array's size; for "DotA Allstars" that is 20 + 13 + 20 + 2 = 55.
            body[2] = (byte)body.Count; body[3] = (byte)(body.Count >> 8);
            return body.ToArray();
        }

        [Fact]
        public void WarcraftProtocolReadsAndRewritesOnlyA126aAnnouncement()
        {
            var packet = Announcement("DotA Allstars");
            Assert.Equal(6112, WarcraftProtocol.GamePort(packet));
            Assert.Equal("DotA Allstars", WarcraftProtocol.Name(packet));
            var moved = WarcraftProtocol.RewritePort(packet, 7000);
            // 7000 is 0x1B58, so the rewritten port ends in 0x58, 0x1B; the next line shows
            // RewritePort left the original array alone.
            Assert.Equal(new byte[] { 0x58, 0x1b }, new[] { moved[moved.Length - 2], moved[moved.Length - 1] });
            Assert.Equal(6112, WarcraftProtocol.GamePort(packet));
            Assert.Throws<ArgumentOutOfRangeException>(() => WarcraftProtocol.RewritePort(packet, 0));
            // A length field one short of the real size is refused, as is a search packet, which
            // is not an announcement.
            var shortened = (byte[])packet.Clone(); shortened[2]--;
            Assert.Equal("Некорректное объявление игры.", Assert.Throws<FormatException>(() => WarcraftProtocol.GamePort(shortened)).Message);
            Assert.Equal("Некорректное объявление игры.", Assert.Throws<FormatException>(() => WarcraftProtocol.GamePort(WarcraftProtocol.SearchGame())).Message);
            // Version 24 has the right shape but is refused by its version.
            Assert.Equal("Игра должна быть Warcraft III 1.26a.", Assert.Throws<FormatException>(() => WarcraftProtocol.Name(Announcement("x", version: 24))).Message);
            // The 20 zero bytes after the 60-letter name are overwritten, leaving no terminator.
            // The name then runs to just before the two port bytes: 102 - 22 = 80 characters.
            var unterminated = Announcement(new string('n', 60)); Array.Copy(Encoding.ASCII.GetBytes(new string('n', 20)), 0, unterminated, 20 + 60, 20);
            Assert.Equal(new string('n', unterminated.Length - 22), WarcraftProtocol.Name(unterminated));
        }

        /// <summary>
        /// The host's side of a LAN game on an address of lo: it answers searches with an
        /// announcement of the given port and echoes what arrives on TCP 6112, noting who called.
        /// </summary>
        sealed class LanHost : IDisposable
        {
            /// <summary>
            /// Both sockets bind port 6112 on the given address, so each test gives its LanHost a
            /// distinct address.
            /// </summary>
            readonly UdpClient udp; readonly TcpListener tcp;
            public IPEndPoint Caller;
            public LanHost(string address, int announced)
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 6112));
                tcp = new TcpListener(IPAddress.Parse(address), 6112); tcp.Start();
                // Every search datagram is answered with an announcement naming the announced
                // port, which may differ from the 6112 the TCP listener really uses.
                Task.Run(async () => { while (true) { var r = await udp.ReceiveAsync(); var a = Announcement("Bridge Game", announced); await udp.SendAsync(a, a.Length, r.RemoteEndPoint); } });
                Task.Run(async () =>
                {
                    // Only one connection is accepted: its remote endpoint is kept in Caller, and
                    // one read of up to 64 bytes is echoed back.
                    using (var c = await tcp.AcceptTcpClientAsync())
                    {
                        Caller = (IPEndPoint)c.Client.RemoteEndPoint;
                        var s = c.GetStream(); var b = new byte[64]; int n = await s.ReadAsync(b, 0, b.Length); await s.WriteAsync(b, 0, n);
                    }
                });
            }
            /// <summary>
            /// Closing both sockets frees port 6112 on this address.
            /// </summary>
            public void Dispose() { udp.Close(); tcp.Stop(); }
        }

        [Fact]
        public async Task GameBridgeRelaysTheAnnouncementAndTheConnectionFromItsAddress()
        {
            var told = new List<string>();
            // The game's UdpClient on loopback 6112 receives what the bridge relays; GameBridge
            // gets the LanHost's address first.
            using (new LanHost("127.0.3.1", 6112))
            using (var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6112)))
            using (var bridge = new GameBridge("127.0.3.1", "127.0.3.2"))
            {
                bridge.Status += s => { lock (told) told.Add(s); };
                bridge.Start();
                var relayed = (await game.ReceiveAsync()).Buffer;
                // The relayed announcement carries the bridge's proxy port in place of 6112, and
                // the name passes through unchanged.
                Assert.Equal(bridge.ProxyPort, WarcraftProtocol.GamePort(relayed));
                Assert.Equal("Bridge Game", WarcraftProtocol.Name(relayed));
                using (var client = new TcpClient())
                {
                    // Three bytes sent through the proxy come back from the LanHost echo, so the
                    // TCP path works end to end.
                    await client.ConnectAsync(IPAddress.Loopback, bridge.ProxyPort);
                    var s = client.GetStream(); await s.WriteAsync(new byte[] { 1, 2, 3 }, 0, 3);
                    var b = new byte[3]; int n = await s.ReadAsync(b, 0, 3);
                    Assert.Equal(new byte[] { 1, 2, 3 }, b);
                }
                // Status handlers may run on other threads, hence the lock each time the list is
                // read or written.
                lock (told) Assert.Contains("Найдена игра: Bridge Game. Открой «Локальная сеть».", told);
                lock (told) Assert.Contains("Подключено к игре. Не закрывай DotaLink.", told);
            }
        }

        [Fact]
        public async Task GameBridgeDoesNotRelayAGameOnAnotherPort()
        {
            var told = new List<string>();
            // The host announces 6113, so the bridge reports the port hint and relays nothing.
            // Until waits up to ten seconds for that message before the game socket is checked for
            // emptiness.
            using (new LanHost("127.0.3.3", 6113))
            using (var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6112)))
            using (var bridge = new GameBridge("127.0.3.3", "127.0.3.4"))
            {
                bridge.Status += s => { lock (told) told.Add(s); };
                bridge.Start();
                Stands.Until(() => { lock (told) return told.Contains("В настройках Warcraft у хозяина укажи игровой порт 6112."); }, 10);
                Assert.Equal(0, game.Available);
            }
        }

        [Fact]
        public void SessionStoreRoundTripsReplacesClearsAndReportsAnUnreadableFile()
        {
            // The second Save replaces the first whole: NetworkId, set only in the first, comes
            // back null.
            SessionStore.Save(new SavedSession { Mode = "host", NetworkId = "0123456789abcdef", Subnet = "10.120.7", RoomId = "r1", Expires = 5, Connected = true });
            SessionStore.Save(new SavedSession { Mode = "guest", RoomId = "r2", MemberToken = "t", Expires = 6 });
            var loaded = SessionStore.Load();
            Assert.Equal(("guest", "r2", "t", 6L, (string)null), (loaded.Mode, loaded.RoomId, loaded.MemberToken, loaded.Expires, loaded.NetworkId));
            // The room id does not appear in the file as plain text.
            Assert.DoesNotContain("r2", File.ReadAllText(Path.Combine(SessionStore.Folder, "session.dat")));
            SessionStore.Clear();
            Assert.Null(SessionStore.Load());
            // A plain JSON file written in its place cannot be read back, so Load throws instead
            // of returning null. The final Clear leaves no file for later tests.
            File.WriteAllText(Path.Combine(SessionStore.Folder, "session.dat"), "{\"RoomId\":\"r3\"}");
            Assert.Equal("Не удалось открыть сохранённую комнату. Используй ту же учётную запись Windows.", Assert.Throws<InvalidOperationException>(() => SessionStore.Load()).Message);
            SessionStore.Clear();
        }

        [Fact]
        public async Task LocalApiTakesA404AsEmptyOnlyWhenAllowedOrDeleting()
        {
            using (var api = new LocalApi())
            {
                // The made-up network gives 404, which becomes an empty result when missingOk is
                // set or the method is DELETE, and an error otherwise.
                Assert.Empty(await api.Call("/network/00000000000000ff", missingOk: true));
                Assert.Empty(await api.Call("/network/00000000000000ff", "DELETE"));
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call("/network/00000000000000ff"));
                Assert.Equal("ZeroTier отклонил действие (404). Проверь, что установлена актуальная версия.", refused.Message);
                // A malformed controller network id gives 400, which is reported even with the
                // fourth argument true, so the excuse covers 404 alone here.
                var other = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call("/controller/network/00000000ff______", "POST", new { }, true));
                Assert.Equal("ZeroTier отклонил действие (400). Проверь, что установлена актуальная версия.", other.Message);
                Assert.Equal(Stands.Node, Json.Str(await api.Call("/status"), "address"));
            }
        }
    }
}

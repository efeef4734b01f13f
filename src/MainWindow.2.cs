/*
 * Builds the single DotaLink window and drives a two-computer game room over a private ZeroTier
 * network. Three tabs cover creating a room, joining one, and the connection and game launch.
 * Every button that touches the network goes through Act, which runs one action at a time and
 * turns exceptions into a status note and a message box. Host and guest flows call the local
 * ZeroTier service through LocalApi, record progress in a SavedSession persisted by SessionStore,
 * and open or close firewall rules through NetworkConfig. A three-second timer runs Poll, which
 * refreshes the labels, starts or stops the guest's GameBridge and pings the peer. The shared
 * session field must be null before creating or joining a room, and Disconnect clears it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DotaLink
{
    /// <summary>
    /// The fields hold controls that later methods read or rewrite, so the Build methods must run
    /// before any handler touches them.
    /// </summary>
    sealed class MainWindow : Form
    {
        const string Website = "https://game-room-help.example";
        Color background = Color.FromArgb(15, 19, 31);
        Color panel = Color.FromArgb(26, 32, 49);
        Color accent = Color.FromArgb(126, 111, 255);
        Color muted = Color.FromArgb(174, 185, 207);
        TextBox roomName;
        TextBox roomPassword;
        TextBox inviteOut;
        TextBox friendCode;
        TextBox inviteIn;
        TextBox joinPassword;
        TextBox nodeOut;
        TextBox pathBox;
        Label serviceLabel;
        Label statusLabel;
        Label networkLabel;
        Label peerLabel;
        Label bridgeLabel;
        Label roleLabel;
        TabControl tabs;
        SavedSession session;
        LocalApi api;
        GameBridge bridge;
        /// <summary>
        /// Act sets this for the whole length of an action, and Poll and FormClosing check it, so a
        /// status read or a close never runs in the middle of an action.
        /// </summary>
        bool busy;
        /// <summary>
        /// Stops timer ticks from overlapping while an earlier Poll is still awaiting the service.
        /// </summary>
        bool polling;
        /// <summary>
        /// Once set, Note stops writing and FormClosing lets the close go ahead without asking
        /// again.
        /// </summary>
        bool closing;
        /// <summary>
        /// Counts consecutive Poll failures. Only the first failure in a run reaches the status
        /// bar, and any successful poll resets the count to zero.
        /// </summary>
        int lastError;
        /// <summary>
        /// Stays empty until CheckService reads the node address, and Ready treats empty as not yet
        /// checked.
        /// </summary>
        string nodeId = "";
        System.Windows.Forms.Timer timer;

        public MainWindow()
        {
            Text = "DotaLink · Warcraft III 1.26a";
            ClientSize = new Size(1000, 690);
            MinimumSize = new Size(950, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = background;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;

            var top = new Panel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(24, 18, 24, 10), BackColor = background };
            Controls.Add(top);
            top.Controls.Add(new Label { Text = "DotaLink", Font = new Font("Segoe UI", 24F, FontStyle.Bold), AutoSize = true, Location = new Point(24, 12) });
            top.Controls.Add(new Label { Text = "СВОЯ КОМАНДА. СВОЯ ИГРА.   /   0.1 beta", ForeColor = muted, AutoSize = true, Location = new Point(27, 61) });
            var zerotier = Button("Установить ZeroTier", (s, e) => OpenURL("https://www.zerotier.com/download/"));
            zerotier.Location = new Point(604, 16); zerotier.Width = 190; top.Controls.Add(zerotier);
            var check = Button("Проверить", async (s, e) => await Act(CheckService));
            check.Location = new Point(806, 16); check.Width = 160; top.Controls.Add(check);
            serviceLabel = new Label { Text = "Проверка сетевого компонента…", ForeColor = muted, Location = new Point(604, 65), Size = new Size(365, 32) };
            top.Controls.Add(serviceLabel);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = panel };
            statusLabel = new Label { Text = "Выбери: создать комнату или присоединиться к другу.", Dock = DockStyle.Fill, Padding = new Padding(24, 12, 12, 0), ForeColor = muted };
            bottom.Controls.Add(statusLabel);
            Controls.Add(bottom);

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 10) };
            Controls.Add(tabs);
            // Bringing the Fill-docked tabs to the front makes them lay out last, inside the space
            // the top and bottom panels leave.
            tabs.BringToFront();

            // The build order fixes the tab indexes: 0 is create, 1 is join and 2 is connection.
            // JoinRoom, ApproveFriend and the guest page's button select tabs by these numbers.
            BuildHost();
            BuildGuest();
            BuildConnection();

            timer = new System.Windows.Forms.Timer { Interval = 3000 };
            timer.Tick += async (s, e) => await Poll();
            // The saved session is loaded and the fields are restored before the service check, so
            // CheckService sees the session. A load error is only noted. The timer starts after
            // the check whether or not the check succeeded, because Act catches the exception.
            Shown += async (s, e) => { try { session = SessionStore.Load(); RestoreFields(); } catch (Exception ex) { Note(ex.Message); } await Act(CheckService); timer.Start(); };
            FormClosing += async (s, e) =>
            {
                // This is set only when a close has already been approved, so this pass is let
                // through.
                if (closing) return;
                if (busy) { e.Cancel = true; Note("Дождись завершения действия."); return; }
                if (session != null)
                {
                    e.Cancel = true;
                    if (System.Windows.Forms.MessageBox.Show("Завершить текущий сеанс и закрыть DotaLink? Активная игра будет отключена.", "Завершение игры", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
                    // The first close is cancelled so that Disconnect can finish asynchronously.
                    // Close() then runs again with closing set, and the check above returns at
                    // once, so the timer and the client are released before it.
                    await Act(async () => { await Disconnect(); closing = true; timer.Stop(); if (api != null) api.Dispose(); Close(); });
                }
                else { closing = true; timer.Stop(); if (bridge != null) bridge.Dispose(); if (api != null) api.Dispose(); }
            };
        }

        Button Button(string text, EventHandler click)
        {
            var b = new Button { Text = text, Height = 37, Width = 200, FlatStyle = FlatStyle.Flat, BackColor = accent, ForeColor = Color.White, Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 } };
            b.Click += click;
            return b;
        }
        TabPage Page(string title)
        {
            var p = new TabPage(title) { BackColor = background, ForeColor = Color.White, AutoScroll = true };
            tabs.TabPages.Add(p);
            return p;
        }
        /// <summary>
        /// The default width of 900 suits full-width rows. Bold labels also switch to white text.
        /// </summary>
        Label LabelAt(Control p, string text, int x, int y, int w=900, int h=30, bool bold=false)
        {
            var l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = muted };
            if (bold) { l.Font = new Font(Font, FontStyle.Bold); l.ForeColor = Color.White; }
            p.Controls.Add(l); return l;
        }
        TextBox Input(Control p, int x, int y, int w, bool multi=false, int height=32)
        {
            var t = new TextBox { Location = new Point(x, y), Size = new Size(w, height), BackColor = panel, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Multiline = multi, Font = new Font("Segoe UI", 11F) };
            p.Controls.Add(t); return t;
        }
        void AddButton(Control p, string text, int x, int y, int w, EventHandler action)
        {
            var b = Button(text, action); b.SetBounds(x, y, w, 37); p.Controls.Add(b);
        }
        void BuildHost()
        {
            var p = Page("  Создать комнату  ");
            LabelAt(p, "01   Назови комнату и задай пароль", 24, 22, 900, 32, true);
            LabelAt(p, "Название комнаты", 24, 65, 430); LabelAt(p, "Пароль приглашения · минимум 8 символов", 484, 65, 470);
            roomName = Input(p, 24, 94, 430); roomName.Text = "Вечерняя DotA"; roomName.MaxLength = 40;
            // Each start proposes a freshly generated password, and RestoreFields replaces it with
            // the saved one when a host session exists.
            roomPassword = Input(p, 484, 94, 450); roomPassword.Text = InviteCodec.NewPassword(); roomPassword.MaxLength = 128;
            AddButton(p,"Создать комнату",24,142,235, async (s,e)=>await Act(CreateRoom));
            // The password is already encoded into the invite that was sent, so it cannot change
            // while a room is open.
            AddButton(p,"Новый пароль",275,142,185, (s,e)=>{ if(session!=null) Note("Для нового пароля сначала закрой текущую комнату."); else roomPassword.Text=InviteCodec.NewPassword(); });
            LabelAt(p, "02   Отправь другу код приглашения и пароль", 24, 202, 900, 30, true);
            inviteOut = Input(p, 24, 237, 910, true, 65); inviteOut.ReadOnly = true; inviteOut.ScrollBars = ScrollBars.Vertical;
            AddButton(p,"Копировать приглашение",24,315,245, (s,e)=>Copy(inviteOut.Text));
            // Only a host session holds the password. Otherwise the empty string makes Copy show
            // its hint instead.
            AddButton(p,"Копировать пароль",282,315,210, (s,e)=>Copy(session!=null && session.Mode=="host"?session.Password:""));
            LabelAt(p, "03   Подтверди код компьютера, который пришлёт друг", 24, 374, 900, 30, true);
            friendCode = Input(p, 24, 410, 430); friendCode.MaxLength = 14;
            AddButton(p,"Разрешить вход другу",484,407,260, async (s,e)=>await Act(ApproveFriend));
            LabelAt(p, "В комнате только два компьютера. Добавление другого друга требует закрыть эту комнату.", 24, 460, 910, 45);
        }
        void BuildGuest()
        {
            var p = Page("  Присоединиться  ");
            LabelAt(p, "01   Вставь приглашение хозяина комнаты", 24, 24, 900, 32, true);
            inviteIn = Input(p, 24, 65, 910, true, 92); inviteIn.ScrollBars = ScrollBars.Vertical; inviteIn.MaxLength = 2048;
            LabelAt(p, "Пароль приглашения", 24, 178);
            joinPassword = Input(p, 24, 210, 430); joinPassword.UseSystemPasswordChar = true; joinPassword.MaxLength = 128;
            AddButton(p,"Присоединиться",484,207,260, async (s,e)=>await Act(JoinRoom));
            LabelAt(p, "02   Отправь хозяину код своего компьютера", 24, 273, 900, 30, true);
            nodeOut = Input(p, 24, 314, 430); nodeOut.ReadOnly = true;
            AddButton(p,"Копировать мой код",484,311,260, (s,e)=>Copy(nodeOut.Text));
            LabelAt(p, "Хозяин вставляет этот код в поле «Разрешить вход другу». После подтверждения сеть подключится автоматически.", 24, 368, 900, 60);
            AddButton(p,"Перейти к игре →",24,446,235, (s,e)=>tabs.SelectedIndex=2);
        }
        void BuildConnection()
        {
            var p = Page("  Соединение и игра  ");
            roleLabel = LabelAt(p, "Комната ещё не подключена", 24, 24, 900, 34, true);
            networkLabel = LabelAt(p, "Сеть: —", 24, 72, 900, 32);
            peerLabel = LabelAt(p, "Друг: —", 24, 108, 900, 32);
            bridgeLabel = LabelAt(p, "Поиск игры начнётся после подключения к комнате.", 24, 149, 900, 62);
            LabelAt(p, "Warcraft III · выбери Frozen Throne.exe или war3.exe", 24, 225, 900, 30, true);
            pathBox = Input(p, 24, 264, 670); pathBox.ReadOnly = true;
            AddButton(p,"Выбрать файл",710,261,224, (s,e)=>ChooseGame());
            AddButton(p,"Запустить Warcraft III",24,317,290, async (s,e)=>await Act(LaunchGame));
            AddButton(p,"Восстановить сеанс",330,317,265, async (s,e)=>await Act(Resume));
            AddButton(p,"Закрыть / покинуть",610,317,324, async (s,e)=>{ if(session!=null && System.Windows.Forms.MessageBox.Show("Завершить сеанс? Текущая игра отключится.","DotaLink",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==System.Windows.Forms.DialogResult.Yes) await Act(Disconnect); });
            LabelAt(p, "Хозяин: «Локальная сеть» → «Создать игру» → выбрать карту.\nДруг: «Локальная сеть» → выбрать игру хозяина. Для ботов нужна карта DotA AI.\nОдинаковая версия Warcraft III 1.26a и одна карта у обоих. Не закрывай DotaLink во время игры.", 24, 381, 910, 90);
            AddButton(p,"Помощь и инструкция",24,482,245, (s,e)=>OpenURL(Website + "/#guide"));
        }
        /// <summary>
        /// Callable from any thread: off the UI thread it reposts itself through BeginInvoke, and
        /// on the UI thread it writes the status bar.
        /// </summary>
        void Note(string text)
        {
            if (IsDisposed || closing) return;
            if (InvokeRequired) BeginInvoke(new Action<string>(Note), text); else statusLabel.Text = text;
        }
        void Copy(string text)
        {
            // Blank text means nothing has been generated yet, so the clipboard is left untouched.
            if (string.IsNullOrWhiteSpace(text)) { Note("Сначала создай комнату или проверь сетевой компонент."); return; }
            // Setting the clipboard can throw while another process holds it, and the user then
            // copies by hand.
            try { Clipboard.SetText(text); Note("Скопировано. Отправь другу в удобном мессенджере."); }
            catch { Note("Буфер обмена занят. Выдели и скопируй текст вручную."); }
        }
        static void OpenURL(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }

        /// <summary>
        /// A second click while busy is silently dropped. Any exception ends the action and is
        /// shown in both the status bar and a message box, so actions report validation errors by
        /// throwing. busy is cleared in finally even when the action fails.
        /// </summary>
        async Task Act(Func<Task> action)
        {
            if (busy) return;
            busy = true; UseWaitCursor = true;
            try { await action(); }
            catch (Exception ex) { Note(ex.Message); MessageBox.Show(ex.Message, "DotaLink", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { busy = false; UseWaitCursor = false; }
        }

        async Task CheckService()
        {
            // The old client is disposed before a new one is made, so repeated checks do not pile
            // up open clients.
            if (api != null) api.Dispose(); api = null;
            api = new LocalApi();
            var r = await api.Call("/status", "GET", null);
            // The node id comes from the status reply's address. nodeOut shows it with a DLF-
            // prefix, the same form RestoreFields writes into the friend code box.
            nodeId = NetworkConfig.Node(Json.Str(r, "address"));
            nodeOut.Text = "DLF-" + nodeId;
            // A reply with no online key counts as offline.
            bool online = r.ContainsKey("online") && Convert.ToBoolean(r["online"]);
            serviceLabel.Text = online ? "● ZeroTier готов · " + Json.Str(r, "version") : "○ ZeroTier запускает соединение…";
            if (session != null) RestoreFields();
            Note(online ? "Сетевой компонент готов." : "Дождись подключения ZeroTier к интернету.");
        }
        /// <summary>
        /// Runs CheckService only when there is no client or no node id yet. Every network action
        /// awaits this first.
        /// </summary>
        async Task Ready() { if (api == null || nodeId == "") await CheckService(); }

        /// <summary>
        /// Host-only boxes are filled only in host mode, so a guest's boxes keep whatever was
        /// typed.
        /// </summary>
        void RestoreFields()
        {
            if (session == null) return;
            roleLabel.Text = (session.Mode == "host" ? "Ты хозяин · " : "Ты гость · ") + session.RoomName;
            pathBox.Text = session.GamePath ?? "";
            if (session.Mode == "host")
            {
                roomName.Text = session.RoomName; roomPassword.Text = session.Password;
                inviteOut.Text = session.Invite; friendCode.Text = string.IsNullOrEmpty(session.FriendId) ? "" : "DLF-" + session.FriendId;
            }
            Note("Комната сохранена. «Соединение и игра» → «Восстановить сеанс» при необходимости.");
        }

        /// <summary>
        /// Validates the input and then builds the room in order: create the network, save the
        /// session, configure the network, authorize this node, join, open the firewall. The
        /// session is saved before the configuration calls, so if one of them fails the partly
        /// built room is already recorded for Resume or Disconnect. Connected is set only after
        /// every step succeeds.
        /// </summary>
        async Task CreateRoom()
        {
            if (session != null) throw new InvalidOperationException("Сначала закрой текущую комнату во вкладке «Соединение и игра».");
            string name = roomName.Text.Trim(), password = roomPassword.Text;
            // For example, a 7-character password or an empty trimmed name throws here.
            if (name.Length < 1 || name.Length > 40 || password.Length < 8) throw new FormatException("Укажи название комнаты и пароль минимум из 8 символов.");
            await Ready();
            Note("Создаю закрытую игровую сеть…");
            string subnet = NetworkConfig.Subnet();
            // The controller's reply carries the new network id in "id", and every later call uses
            // that id.
            var n = await api.Call("/controller/network/" + nodeId + "______", "POST", new { });
            string nwid = Json.Str(n, "id");
            // The invite expires seven days after creation and is stored as UTC ticks. Validate
            // runs before anything is saved.
            var invitation = new Invitation { NetworkId = nwid, Subnet = subnet, RoomName = name, Expires = DateTime.UtcNow.AddDays(7).Ticks }; invitation.Validate();
            // The invite text is encoded with the room password, and the guest must supply that
            // password to decode it.
            session = new SavedSession { Mode = "host", NetworkId = nwid, Subnet = subnet, RoomName = name, Password = password, Invite = InviteCodec.Encode(invitation, password), GamePath = pathBox.Text };
            SessionStore.Save(session);
            await api.Call("/controller/network/" + nwid, "POST", NetworkConfig.Config(subnet, name));
            // The host takes the .1 address of the subnet, and the friend later gets
            // session.GuestIP.
            await api.Call("/controller/network/" + nwid + "/member/" + nodeId, "POST", new { authorized = true, ipAssignments = new[] { subnet + ".1" } });
            await api.Call("/network/" + nwid, "POST", NetworkConfig.JoinOptions());
            await NetworkConfig.Firewall(session, true);
            session.Connected = true; SessionStore.Save(session);
            RestoreFields();
            Note("Комната создана. Отправь другу приглашение и пароль.");
        }

        /// <summary>
        /// Decodes and checks the invite, records a guest session and joins the network. The host
        /// must still approve this node before Poll reports the network as connected.
        /// </summary>
        async Task JoinRoom()
        {
            if (session != null) throw new InvalidOperationException("Сначала покинь текущую комнату во вкладке «Соединение и игра».");
            string code = inviteIn.Text, password = joinPassword.Text;
            // Decode runs on a thread-pool thread, off the UI thread. A wrong password or a bad
            // code surfaces as the exception that Act shows.
            var invitation = await Task.Run(() => InviteCodec.Decode(code, password));
            await Ready();
            // Resume and Disconnect also treat a host's network id as starting with that host's
            // node id, so a match here means the guest opened their own invite.
            if (invitation.NetworkId.StartsWith(nodeId)) throw new InvalidOperationException("Это приглашение твоего компьютера. Друг должен открыть его на своём.");
            // A subnet that NetworkConfig reports as overlapping a local network is refused before
            // anything is saved.
            if (NetworkConfig.Overlap(invitation.Subnet)) throw new InvalidOperationException("Адрес комнаты пересекается с вашей сетью. Попроси хозяина пересоздать комнату.");
            session = new SavedSession { Mode = "guest", NetworkId = invitation.NetworkId, Subnet = invitation.Subnet, RoomName = invitation.RoomName, GamePath = pathBox.Text };
            SessionStore.Save(session);
            await api.Call("/network/" + invitation.NetworkId, "POST", NetworkConfig.JoinOptions());
            await NetworkConfig.Firewall(session, true);
            session.Connected = true; SessionStore.Save(session);
            // Switches to the join page so the guest sees the code to send to the host.
            RestoreFields(); tabs.SelectedIndex = 1;
            Note("Заявка отправлена. Пришли хозяину код своего компьютера для подтверждения.");
        }

        /// <summary>
        /// Host only: authorizes one friend node and gives it the guest address. Approving the same
        /// code again repeats the call, but a different code after one is stored is refused, which
        /// keeps the room at two computers.
        /// </summary>
        async Task ApproveFriend()
        {
            if (session == null || session.Mode != "host") throw new InvalidOperationException("Сначала создай комнату на этом компьютере.");
            await Ready();
            string friend = NetworkConfig.Node(friendCode.Text);
            // For example, pasting the host's own code gives back nodeId and is rejected.
            if (friend == nodeId) throw new FormatException("Это код твоего компьютера. Нужен код друга.");
            if (!string.IsNullOrEmpty(session.FriendId) && session.FriendId != friend) throw new InvalidOperationException("В комнате уже подтверждён другой компьютер. Для замены создай новую комнату.");
            // FriendId is saved before the authorization call, so Resume and Disconnect know the
            // friend even if that call fails.
            session.FriendId = friend; SessionStore.Save(session);
            await api.Call("/controller/network/" + session.NetworkId + "/member/" + friend, "POST", new { authorized = true, ipAssignments = new[] { session.GuestIP } });
            tabs.SelectedIndex = 2; Note("Друг подтверждён. Дождитесь готовности сети и запускайте Warcraft.");
        }

        /// <summary>
        /// Re-applies the saved state. For a host this means the network config and both member
        /// authorizations, and for both roles the join and the firewall rules. The calls send the
        /// same values as at creation, so running this on a live session rewrites them unchanged.
        /// </summary>
        async Task Resume()
        {
            if (session == null) throw new InvalidOperationException("Нет сохранённой комнаты. Создай новую или введи приглашение.");
            await Ready();
            if (session.Mode == "host")
            {
                // If the node id no longer starts the network id, this computer no longer controls
                // that network.
                if (!session.NetworkId.StartsWith(nodeId)) throw new InvalidOperationException("Идентификатор ZeroTier изменился. Создай новую комнату.");
                await api.Call("/controller/network/" + session.NetworkId, "POST", NetworkConfig.Config(session.Subnet, session.RoomName));
                await api.Call("/controller/network/" + session.NetworkId + "/member/" + nodeId, "POST", new { authorized = true, ipAssignments = new[] { session.HostIP } });
                if (!string.IsNullOrEmpty(session.FriendId)) await api.Call("/controller/network/" + session.NetworkId + "/member/" + session.FriendId, "POST", new { authorized = true, ipAssignments = new[] { session.GuestIP } });
            }
            await api.Call("/network/" + session.NetworkId, "POST", NetworkConfig.JoinOptions());
            await NetworkConfig.Firewall(session, true);
            session.Connected = true; SessionStore.Save(session);
            Note("Сеанс восстановлен. Проверяю соединение…");
        }

        /// <summary>
        /// Tears down in order: stop the bridge; for a host, revoke the friend and delete the
        /// controller network; then leave the network, remove the firewall rules and clear the
        /// saved session. A failure at any step throws before SessionStore.Clear, so the session
        /// stays saved and the action can be retried.
        /// </summary>
        async Task Disconnect()
        {
            if (session == null) return;
            // The bridge is stopped before any await, so it stops forwarding game traffic before
            // the network goes away.
            if (bridge != null) { bridge.Dispose(); bridge = null; }
            await Ready();
            if (session.Mode == "host")
            {
                // A network that does not start with this node id is not deleted, and the session
                // stays in place.
                if (!session.NetworkId.StartsWith(nodeId)) throw new InvalidOperationException("Эта сеть принадлежит прежнему идентификатору ZeroTier. Не удаляю неизвестную сеть.");
                if (!string.IsNullOrEmpty(session.FriendId)) await api.Call("/controller/network/" + session.NetworkId + "/member/" + session.FriendId, "POST", new { authorized = false }, true);
                await api.Call("/controller/network/" + session.NetworkId, "DELETE", null);
            }
            await api.Call("/network/" + session.NetworkId, "DELETE", null);
            await NetworkConfig.Firewall(session, false);
            SessionStore.Clear(); session = null;
            // Only the invite, friend code and connection labels are reset. The room name,
            // password and game path boxes keep their text.
            inviteOut.Clear(); friendCode.Clear(); roleLabel.Text = "Комната закрыта"; networkLabel.Text = "Сеть: отключена"; peerLabel.Text = "Друг: —"; bridgeLabel.Text = "Можно создать новую комнату.";
            Note("Сеанс завершён. Правила DotaLink удалены.");
        }

        /// <summary>
        /// Runs on each timer tick. It returns at once while another poll or an action is running,
        /// while the window is closing, or when there is no client or no session.
        /// </summary>
        async Task Poll()
        {
            if (polling || busy || closing || api == null || session == null) return;
            polling = true;
            try
            {
                // A snapshot is taken because session may be replaced or cleared during the await.
                // Each resume compares against this reference and drops stale results, and so does
                // an action that started during the await, such as Disconnect stopping the bridge.
                var current = session;
                var r = await api.Call("/network/" + current.NetworkId, "GET", null);
                if (!ReferenceEquals(session, current) || closing || busy) return;
                string status = Json.Str(r, "status");
                // A host expects HostIP for itself and GuestIP for the peer, and a guest expects
                // the reverse.
                string expectedSelf = current.Mode == "host" ? current.HostIP : current.GuestIP;
                string expectedPeer = current.Mode == "host" ? current.GuestIP : current.HostIP;
                bool assigned = false;
                object vRaw;
                // Entries are address/prefix strings, and the trailing slash makes the match
                // exact. For example, with expectedSelf a.b.c.1, the entry a.b.c.1/24 matches but
                // a.b.c.10/24 does not.
                if (r.TryGetValue("assignedAddresses", out vRaw) && vRaw is object[])
                    foreach (var item in (object[])vRaw) if (Convert.ToString(item).StartsWith(expectedSelf + "/")) assigned = true;
                // ACCESS_DENIED is what a guest sees until the host authorizes its node.
                networkLabel.Text = status == "OK" && assigned ? "Сеть подключена · ваш адрес " + expectedSelf : (status == "ACCESS_DENIED" ? "Ожидаю подтверждения хозяина комнаты" : "Подключение сети: " + status);
                roleLabel.Text = (current.Mode == "host" ? "Ты хозяин · " : "Ты гость · ") + current.RoomName;
                if (status == "OK" && assigned)
                {
                    // Only a guest creates a bridge, once per connected stretch. Its Status
                    // handler may be called off the UI thread, so it posts through BeginInvoke and
                    // ignores the InvalidOperationException thrown when the handle is already
                    // gone.
                    if (current.Mode == "guest" && bridge == null)
                    {
                        bridge = new GameBridge(current.HostIP, current.GuestIP, 6112);
                        bridge.Status += delegate(string s) { if (!closing && !IsDisposed) { try { BeginInvoke(new Action(delegate { bridgeLabel.Text = s; })); } catch (InvalidOperationException) { } } };
                        // If Start throws, the half-made bridge is disposed and cleared so the
                        // next successful poll tries again, and the rethrow lands in the catch
                        // below.
                        try { bridge.Start(); } catch { bridge.Dispose(); bridge = null; throw; }
                    }
                    using (var ping = new Ping())
                    {
                        PingReply reply = null;
                        // Any ping exception leaves reply null, which is shown as the friend not
                        // answering. The timeout is 1100 ms.
                        try { reply = await ping.SendPingAsync(expectedPeer, 1100); } catch { }
                        if (!ReferenceEquals(session, current) || closing) return;
                        peerLabel.Text = reply != null && reply.Status == IPStatus.Success ? "Друг отвечает · задержка " + reply.RoundtripTime + " мс" : "Друг пока не отвечает · дождись его подключения";
                    }
                    // The host has no bridge, so its bridge label gives the next step instead:
                    // approve the friend if none is stored, otherwise create the game.
                    if (current.Mode == "host") bridgeLabel.Text = string.IsNullOrEmpty(current.FriendId) ? "Отправь приглашение другу и подтверди код его компьютера." : "Создай игру: Warcraft III → Локальная сеть → Создать игру.";
                }
                else if (bridge != null) { bridge.Dispose(); bridge = null; bridgeLabel.Text = "Соединение прервано. Ожидаю восстановления сети."; }
                // Reaching this point means the poll succeeded, so the failure count restarts. The
                // catch notes a message only when the count was zero, so a run of failures is
                // reported once.
                lastError = 0;
            }
            catch (Exception ex) { networkLabel.Text = "Соединение требует проверки"; if (lastError++ == 0) Note(ex.Message); }
            finally { polling = false; }
        }

        void ChooseGame()
        {
            // The first filter entry matches the usual game executable names, and the second
            // allows any .exe.
            using (var d = new OpenFileDialog { Title = "Выбери Warcraft III", Filter = "Warcraft III|Frozen Throne.exe;war3.exe;Warcraft III.exe|Программы (*.exe)|*.exe" }) if (d.ShowDialog() == DialogResult.OK)
            {
                pathBox.Text = d.FileName;
                // The chosen path is saved into an open session at once, so it survives a restart.
                if (session != null) { session.GamePath = d.FileName; SessionStore.Save(session); }
                CheckVersion(d.FileName);
            }
        }

        void CheckVersion(string path)
        {
            // Game.dll next to the executable is read for its version when it exists, and
            // otherwise the executable's own version is read.
            string game = Path.Combine(Path.GetDirectoryName(path), "Game.dll");
            var info = FileVersionInfo.GetVersionInfo(File.Exists(game) ? game : path);
            // A missing version string or a zero major part counts as no version information, and
            // nothing is shown. Only major 1 with minor 26 counts as a match, and the build number
            // is not checked.
            if (info.FileVersion != null && info.FileMajorPart > 0)
                Note("Версия выбранной игры: " + info.FileVersion + (info.FileMajorPart == 1 && info.FileMinorPart == 26 ? " · подходит" : " · ожидается 1.26.0.6401"));
        }

        Task LaunchGame()
        {
            // With no valid path this opens the file picker once and returns quietly if the path
            // is still missing. The game starts with its own folder as the working directory, and
            // a completed task is returned so Act can await it.
            if (!File.Exists(pathBox.Text)) { ChooseGame(); if (!File.Exists(pathBox.Text)) return Task.FromResult(0); }
            Process.Start(new ProcessStartInfo(pathBox.Text) { WorkingDirectory = Path.GetDirectoryName(pathBox.Text), UseShellExecute = true });
            Note("В игре выбери «Локальная сеть». DotaLink оставь открытым."); return Task.FromResult(0);
        }
    }
}

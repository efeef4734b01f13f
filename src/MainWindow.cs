/*
 * Drives the whole room lifecycle from one form. A room link from the command line, the code box
 * or Receive goes through Bind, which checks it with the cabinet, stores a SavedSession and calls
 * Resume. Resume and the 4-second Poll both run Sync, which creates or adopts the ZeroTier
 * network, joins it, opens the firewall, reads its status and reports this device to the cabinet.
 * Disconnect undoes those steps and then clears the saved session. The busy, polling and
 * exitRequested flags keep user actions, polling and shutdown from overlapping: Act holds busy,
 * Poll holds polling, and closing or ending a room holds exitRequested and waits for the others to
 * clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DotaLink {
  /// <summary>
  /// Window and controller in one class; the labels show the current state, and the session object
  /// is what SessionStore keeps between runs.
  /// </summary>
  internal sealed class MainWindow : Form {
    private const string Website = "https://cabinet.example";
    /// <summary>
    /// Created lazily by Ready or Disconnect and reused; disposed only in the close sequence.
    /// </summary>
    private LocalApi? api;
    private SavedSession? session;
    /// <summary>
    /// Set only for a guest whose network is ready; Sync creates it, and Sync, Poll or Disconnect
    /// dispose it.
    /// </summary>
    private GameBridge? bridge;
    private string initial;
    /// <summary>
    /// busy is held by Act, polling by Poll, and exitRequested while EndRoom or the close sequence
    /// runs. closing becomes true only after teardown succeeds; it lets the next FormClosing
    /// through and makes Note stop writing to the label.
    /// </summary>
    private bool busy, polling, closing, exitRequested, networkReady;
    /// <summary>
    /// UTC ticks of the last cabinet call made through Room that returned, or 0 after Disconnect;
    /// Poll uses it to decide when the cabinet counts as lost.
    /// </summary>
    private long lastContact;
    /// <summary>
    /// Last parsed network reading; together with networkCheckedAt it feeds the labels in Sync and
    /// the diagnostics dialog.
    /// </summary>
    private NetworkStatus? networkStatus;
    private DateTime networkCheckedAt;
    private Label roomTitle = null!, identity = null!, networkLabel = null!, friendLabel = null!,
      nextLabel = null!, statusLabel = null!, serviceLabel = null!;
    private TextBox codeBox = null!, pathBox = null!;
    private Button launch = null!, connect = null!, retry = null!;
    private System.Windows.Forms.Timer timer = null!;
    private readonly Color bg = Color.FromArgb(16, 20, 25), surface = Color.FromArgb(25, 32, 40),
      accent = Color.FromArgb(185, 239, 114), muted = Color.FromArgb(160, 175, 192);
    private readonly CabinetApi cabinet = new();
    /// <summary>
    /// pendingLink keeps the last raw link given to Bind so Retry can reuse it when the code box is
    /// empty. lastProblem holds the latest error message for diagnostics and is emptied after a
    /// completed Sync or Disconnect.
    /// </summary>
    private string node = "", bridgeText = "", gamePath = "", pendingLink = "", lastProblem = "";
    private string peerCheck = "Ещё не проверен";
    public MainWindow(string start) {
      initial = start;
      Text = "DotaLink 0.2.3 · игра с другом"; ClientSize = new Size(880, 790);
      MinimumSize = new Size(700, 480);
      AutoScroll = true; AutoScrollMinSize = new Size(860, 770); DoubleBuffered = true;
      StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi; BackColor = bg;
      ForeColor = Color.White; Font = new Font("Segoe UI", 10F);
      L("DotaLink", 26, 20, 400, 44, 25, true, accent);
      L("ИГРА С ДРУГОМ  /  0.2.3 · WINDOWS", 28, 67, 600, 22, 9, false, muted);
      B("Мой кабинет ↗", 634, 28, 198, (_,__)=>Open(Website), null!);
      var card = new Panel { Location=new Point(24,107), Size=new Size(812,332), BackColor=surface, BorderStyle=BorderStyle.FixedSingle };
      Controls.Add(card);
      roomTitle = L("Открой свою комнату в кабинете", 20, 18, 770, 39, 19, true, null!, card);
      identity = L("Никнейм → комната → четыре цифры для друга → игра.", 21, 61, 770, 32, 10, false, muted, card);
      networkLabel = L("1   Сеть: ещё не подключена", 21, 108, 770, 30, 12, true, null!, card);
      friendLabel = L("2   Друг: появится после входа в комнату", 21, 151, 770, 30, 11, false, muted, card);
      nextLabel = L("3   В кабинете нажми «Открыть DotaLink».\nПрограмма сама настроит соединение между вами.", 21, 197, 770, 57, 11, false, muted, card);
      launch = B("Запустить Warcraft III", 21, 270, 285, async (_,__)=>await Act(LaunchGame), card);
      launch.Enabled = false;
      B("Завершить комнату", 505, 270, 280, async (_,__)=>await EndRoom(), card, false);
      serviceLabel = L("Проверяю ZeroTier One…", 26, 454, 530, 28, 10, false, muted);
      B("Установить ZeroTier", 584, 449, 252, (_,__)=>Open("https://www.zerotier.com/download/"), null!, false);
      L("Warcraft III 1.26a", 26, 498, 280, 23, 10, true); pathBox = T(26, 526, 580); pathBox.ReadOnly = true;
      B("Выбрать игру", 621, 522, 215, (_,__)=>ChooseGame(), null!, false);
      L("Если кнопка на сайте не открыла комнату — вставь личный код из кабинета:", 26, 570, 790, 23, 9, false, muted);
      codeBox = T(26, 597, 580); codeBox.MaxLength = 180;
      // Runs Bind through Act, so it cannot overlap a poll or another action.
      connect = B("Подключиться", 621, 593, 215, async (_,__)=>await Act(async()=>await Bind(codeBox.Text)));
      statusLabel = L("Комнаты и приглашения — на cabinet.example", 26, 648, 575, 110, 9, false, muted);
      retry = B("Повторить", 621, 642, 215, async (_,__)=>await Act(RetryConnection), null!, false);
      B("Диагностика", 621, 690, 215, (_,__)=>ShowDiagnostics(), null!, false);
      // Ticks every 4 seconds, but Poll returns at once while anything else holds the busy,
      // polling or exit flags.
      timer = new System.Windows.Forms.Timer { Interval=4000 };
      timer.Tick += async (_,__)=>await Poll();
      // On first show the saved session and game path are loaded, ZeroTier is queried, and one of
      // three routes is taken. The timer starts even if any step throws, so polling can recover
      // later.
      Shown += async (_,__)=>{
        try {
          session = SessionStore.Load();
          string pathFile=Path.Combine(SessionStore.Folder,"game-path.txt");
          if(File.Exists(pathFile)) gamePath=File.ReadAllText(pathFile);
          // A path stored in the session takes precedence over the standalone game-path.txt file.
          if(session!=null && !string.IsNullOrEmpty(session.GamePath)) gamePath=session.GamePath;
          pathBox.Text=gamePath; await Ready();
          // A saved session without a RoomId cannot be resumed through the cabinet, so the user is
          // only told to end it. An incoming link is handled before a saved session would be
          // resumed.
          if(session!=null && string.IsNullOrEmpty(session.RoomId)) {
            Note("Сохранена старая комната 0.1. Заверши её кнопкой выше и создай новую в кабинете.");
            roomTitle.Text="Старая комната 0.1";
          } else if(!string.IsNullOrEmpty(initial)) await Bind(initial);
          else if(session!=null) await Resume();
        } catch(Exception x){lastProblem=x.Message;Note(x.Message);}
        timer.Start();
      };
      // Closing runs twice. The first call cancels, tears the network down asynchronously and then
      // posts Close again. By then closing is true, so the second call returns without cancelling
      // and the form closes.
      FormClosing += async (_,e)=>{
        if(closing) return; e.Cancel=true;
        // Further close attempts while teardown runs, or while EndRoom holds exitRequested, are
        // cancelled without a message.
        if(exitRequested) return; exitRequested=true; timer.Stop();
        // Declining the confirmation restores the flag and the timer and keeps the window open;
        // with no session the window closes without asking.
        if(session!=null && MessageBox.Show(this,"Закрыть DotaLink и завершить комнату? Игра отключится.","DotaLink",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){
          exitRequested=false; timer.Start(); return; }
        Enabled=false; Note("Завершаю подключение и закрываю программу…");
        // Waits for any running action or poll to finish, so Disconnect does not race Sync over
        // the same session.
        try {
          while(busy||polling) await Task.Delay(100);
          await Disconnect(true); closing=true;
          // Disposal happens only after Disconnect succeeds; on failure these objects stay alive
          // so closing can be tried again.
          bridge?.Dispose(); api?.Dispose(); cabinet.Dispose();
          // BeginInvoke defers Close until this handler has returned. The form is enabled again
          // first: Mono ignores Close on a disabled form.
          Enabled=true; BeginInvoke((Action)Close);
        } catch(Exception x){Enabled=true;exitRequested=false;lastProblem=x.Message;Note("Не удалось отключить сеть: "+x.Message);
          MessageBox.Show(this,"Не удалось завершить отключение: "+x.Message+"\nМожно повторить закрытие. Сведения о комнате сохранены.","DotaLink",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
          timer.Start();}
      };
    }
    /// <summary>
    /// Ends the room for both players. exitRequested blocks Act and Poll, the user confirms, any
    /// running poll is awaited, and then Disconnect(true) asks the cabinet to close the room. The
    /// finally block restores the flag, the window and the timer even when the user declines.
    /// </summary>
    private async Task EndRoom() {
      if(exitRequested || busy || session==null) return; exitRequested=true; timer.Stop();
      try {
        if(MessageBox.Show(this,"Завершить комнату для обоих игроков? Текущая игра отключится.","DotaLink",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
        while(polling) await Task.Delay(100);
        Enabled=false; Note("Отключаю игровую сеть…"); await Disconnect(true);
      } catch(Exception x) {lastProblem=x.Message; Note(x.Message); MessageBox.Show(this,x.Message,"DotaLink");
      } finally {Enabled=true;exitRequested=false;timer.Start();}
    }
    /// <summary>
    /// Creates a label at fixed coordinates on the given parent, or on the form when parent is
    /// null; the colour defaults to white.
    /// </summary>
    private Label L(string text,int x,int y,int w,int h,int size=10,bool bold=false,Color? color=null,Control? parent=null) {
      var label=new Label {Text=text,Location=new Point(x,y),Size=new Size(w,h),Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color??Color.White}; (parent??this).Controls.Add(label); return label;
    }
    /// <summary>
    /// Creates a 39-pixel-high flat button; primary buttons use the accent colour with dark text,
    /// others a dark grey.
    /// </summary>
    private Button B(string text,int x,int y,int w,EventHandler click,Control? parent=null,bool primary=true) {
      var b=new Button {Text=text,Location=new Point(x,y),Size=new Size(w,39),FlatStyle=FlatStyle.Flat,BackColor=primary?accent:Color.FromArgb(40,50,63),ForeColor=primary?Color.FromArgb(25,38,17):Color.White,Cursor=Cursors.Hand};
      b.FlatAppearance.BorderSize=1;b.FlatAppearance.BorderColor=primary?accent:Color.FromArgb(65,81,99);
      b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(207,250,154):Color.FromArgb(55,70,88);
      b.Font=new Font("Segoe UI",10,FontStyle.Bold); b.Click+=click; (parent??this).Controls.Add(b); return b;
    }
    private TextBox T(int x,int y,int w) {var b=new TextBox {Location=new Point(x,y),Size=new Size(w,31),BackColor=surface,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,Font=new Font("Segoe UI",11)}; Controls.Add(b); return b;}
    private static void Open(string url)=>Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
    /// <summary>
    /// Ignored once the window is closing or disposed, so late async continuations do not touch a
    /// dead label.
    /// </summary>
    private void Note(string s){if(!closing && !IsDisposed)statusLabel.Text=s;}
    /// <summary>
    /// Single gate for user actions. It refuses to start while another action, a poll or a shutdown
    /// is running, and disables Connect and Retry for the duration. Any exception becomes a status
    /// note plus a message box instead of escaping the click handler.
    /// </summary>
    private async Task Act(Func<Task> action) {
      if(busy||polling||exitRequested){Note("Подключение выполняется. Повтори действие через несколько секунд.");return;}
      busy=true;connect.Enabled=false;retry.Enabled=false;UseWaitCursor=true;
      Note("Связываюсь с кабинетом… Проверка двух адресов может занять до 40 секунд.");
      try{await action();}catch(Exception x){lastProblem=x.Message;Note(x.Message);MessageBox.Show(x.Message,"DotaLink",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}
      finally{busy=false;connect.Enabled=true;retry.Enabled=true;UseWaitCursor=false;}
    }
    /// <summary>
    /// Entry point for a link delivered while the window is already open. It restores and focuses
    /// the window, shows the value in the code box and binds it through Act, so the bind is refused
    /// while another operation runs.
    /// </summary>
    public async void Receive(string value){if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();codeBox.Text=value;await Act(async()=>await Bind(value));}
    /// <summary>
    /// Queries the local ZeroTier service and refreshes node with this machine's address,
    /// normalised by NetworkConfig.Node, plus the service line. It runs at the start of most flows
    /// so that node is current before it is compared with network ids.
    /// </summary>
    private async Task Ready(){api ??= new LocalApi();var s=await api.Call("/status");node=NetworkConfig.Node(Json.Str(s,"address"));serviceLabel.Text=Flag(s,"online")?"✓ ZeroTier One · в сети":"ZeroTier запущен, но ещё не подключён к интернету";}
    /// <summary>
    /// Returns the nested object under k, or null when the key is missing or holds something else.
    /// </summary>
    private static Dictionary<string,object>? Obj(Dictionary<string,object> d,string k)=>d.TryGetValue(k,out var v)?v as Dictionary<string,object>:null;
    /// <summary>
    /// False for a null dictionary or a missing key; otherwise the value goes through
    /// Convert.ToBoolean.
    /// </summary>
    private bool Flag(Dictionary<string,object>? d,string k)=>d!=null&&d.ContainsKey(k)&&Convert.ToBoolean(d[k]);
    /// <summary>
    /// Calls the cabinet with the saved room credentials, so the session must already hold RoomId
    /// and MemberToken. lastContact changes only when the call returns; a throwing call leaves the
    /// previous timestamp.
    /// </summary>
    private async Task<Dictionary<string,object>> Room(string action="",object? data=null) {
      var result = await cabinet.Call(session!.RoomId!, session.MemberToken!, action, data);
      lastContact = DateTime.UtcNow.Ticks; return result;
    }
    /// <summary>
    /// With a saved session, retries Resume; otherwise binds the code box text, or the last link
    /// when the box is empty.
    /// </summary>
    private async Task RetryConnection() {
      if (session != null) { await Resume(); return; }
      string value = string.IsNullOrWhiteSpace(codeBox.Text) ? pendingLink : codeBox.Text;
      if (string.IsNullOrWhiteSpace(value)) {
        Note("Открой комнату в кабинете и нажми «Открыть DotaLink» или вставь личный код.");
        return;
      }
      await Bind(value);
    }
    /// <summary>
    /// Parses the link and remembers it for Retry, then ends a different current room if the user
    /// agrees. It probes the cabinet with the link's own id and token, and creates and saves a
    /// session from the probe only when none exists. Rebinding the same room keeps the existing
    /// session.
    /// </summary>
    private async Task Bind(string raw){
      var link=RoomLink.Parse(raw);pendingLink=raw;
      // Declining leaves the old room and session untouched.
      if(session!=null&&session.RoomId!=link.Id){if(MessageBox.Show("Завершить прежнюю комнату и перейти в новую?","DotaLink",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await Disconnect(true);}
      var probe=await cabinet.Call(link.Id,link.Token);
      if(Flag(probe,"closed"))throw new InvalidOperationException("Комната уже закрыта. Создай новую в кабинете.");
      await Ready();
      // The role string both sets Mode and selects the probe's sub-object holding this player's
      // nick. expiresAt is stored as given and is later compared with Unix milliseconds in Sync.
      if(session==null){var role=Json.Str(probe,"role");session=new SavedSession{RoomId=link.Id,MemberToken=link.Token,Mode=role,
        RoomName=Json.Str(probe,"title"),Nick=Json.Str(Obj(probe,role),"nick"),GamePath=gamePath,
        Expires=Convert.ToInt64(probe["expiresAt"])};SessionStore.Save(session);}
      // The code box is cleared only after the session is saved, so a failed bind keeps the text
      // for another try.
      codeBox.Clear();await Resume();
    }
    /// <summary>
    /// Re-enters an existing session. It resets readiness, shows the room, tells the cabinet this
    /// node is connecting, re-applies local settings if a network is already known, and then runs a
    /// full Sync.
    /// </summary>
    private async Task Resume(){
      await Ready();networkReady=false;launch.Enabled=false;roomTitle.Text=session!.RoomName;
      identity.Text=session.Nick+" · "+(session.Mode=="host"?"Хозяин комнаты":"Гость");
      await Room("device",new{node, status="connecting"});
      if(!string.IsNullOrEmpty(session.NetworkId))await ConfigureLocal();
      await Sync();
    }
    /// <summary>
    /// Applies ZeroTier and firewall settings for the stored network. A host first configures its
    /// own controller: network settings, its own membership with HostIP and, if known, the friend's
    /// with GuestIP. Then either role joins the network and opens the firewall. Connected is saved
    /// only after all calls succeed, so Sync repeats the sequence when it was interrupted.
    /// </summary>
    private async Task ConfigureLocal(){
      if(session!.Mode=="host"){
        // The host's network id must begin with the current node address; if the node address
        // differs from the one the network was made with, the room must be recreated.
        if (!session.NetworkId!.StartsWith(node)) throw new InvalidOperationException("ZeroTier изменился. Заверши комнату и создай новую.");
        await api!.Call($"/controller/network/{session.NetworkId}","POST",NetworkConfig.Config(session.Subnet!,session.RoomName!));
        await api.Call($"/controller/network/{session.NetworkId}/member/{node}","POST",new{authorized=true,ipAssignments=new[]{session.HostIP}});
        if(!string.IsNullOrEmpty(session.FriendId))
          await api.Call($"/controller/network/{session.NetworkId}/member/{session.FriendId}","POST",new{authorized=true,ipAssignments=new[]{session.GuestIP}});
      }
      await api!.Call($"/network/{session.NetworkId}","POST",NetworkConfig.JoinOptions());
      await NetworkConfig.Firewall(session,true);session.Connected=true;SessionStore.Save(session);
    }
    /// <summary>
    /// One full round, in order: expiry, room state, device report, network creation or adoption,
    /// local join, status reading, bridge, peer report with ping, and labels. Any step may throw;
    /// Poll and Act handle the exceptions.
    /// </summary>
    private async Task Sync(){
      // Expires is compared with Unix milliseconds, and 0 skips the check. Once it has passed, the
      // network is torn down locally without asking the cabinet to close the room.
      if(session!.Expires>0){if(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()>=session.Expires){await Disconnect(false);Note("Комната истекла. Создай новую в кабинете.");return;}}
      var room=await Room();
      if(Flag(room,"closed")){await Disconnect(false);Note("Комната завершена. Можно создать новую в кабинете.");return;}
      await Room("device",new{node, status=networkReady?"ready":"connecting"});
      // A host without a network creates one on its own controller, but refuses if the cabinet
      // already records a network id for the room.
      if(session.Mode=="host"&&string.IsNullOrEmpty(session.NetworkId)){
        if(!string.IsNullOrEmpty(Json.Str(room,"networkId")))throw new InvalidOperationException("У комнаты уже есть игровая сеть. Заверши её и создай новую.");
        Note("Создаю игровую сеть…");var subnet=NetworkConfig.Subnet();
        var created=await api!.Call($"/controller/network/{node}______","POST",new{});
        // Validate is run on the new id and subnet before they are written into the session.
        var invite=new Invitation{NetworkId=Json.Str(created,"id"),Subnet=subnet,RoomName=session.RoomName,Expires=DateTime.UtcNow.AddDays(1).Ticks};invite.Validate();
        session.NetworkId=Json.Str(created,"id");session.Subnet=subnet;SessionStore.Save(session);await ConfigureLocal();
      }
      if(session.Mode=="host"){
        // The host republishes its network id and subnet on every round.
        await Room("network",new{networkId=session.NetworkId,subnet=session.Subnet});
        // The friend's node comes from the room's guest object; an empty value means the guest has
        // not reported one yet.
        var g=Obj(room,"guest");var friend=g==null?"":Json.Str(g,"node");
        if(friend!=""&&friend!=session.FriendId){
          // A new friend node is normalised and must differ from this machine. It is accepted only
          // once: after FriendId is set, a different node is rejected and the room must be
          // recreated.
          friend=NetworkConfig.Node(friend);if(friend==node)throw new InvalidOperationException("Нужны два разных компьютера.");
          if(!string.IsNullOrEmpty(session.FriendId))throw new InvalidOperationException("Компьютер друга изменился. Создай новую комнату.");
          await api!.Call($"/controller/network/{session.NetworkId}/member/{friend}","POST",new{authorized=true,ipAssignments=new[]{session.GuestIP}});
          session.FriendId=friend;SessionStore.Save(session);
        }
      } else if(string.IsNullOrEmpty(session.NetworkId)){
        // A guest adopts the network the host published. Until one appears, it shows a waiting
        // message, reports itself as connecting and ends this round.
        string nid=Json.Str(room,"networkId");
        if (nid=="") {
          networkLabel.Text="1   Ждём, когда хозяин откроет DotaLink";
          nextLabel.Text="Хозяин должен нажать «Открыть DotaLink»\nв своей комнате. Оставь программу открытой.";
          await Room("device",new{node, status="connecting"});return;
        }
        var subnet=Json.Str(room,"subnet");
        var invite=new Invitation{NetworkId=nid,Subnet=subnet,RoomName=session.RoomName,Expires=DateTime.UtcNow.AddDays(1).Ticks};invite.Validate();
        // A network id that begins with this node's own address means the host's controller is
        // this same machine.
        if(nid.StartsWith(node)) throw new InvalidOperationException("Для игры нужен второй компьютер.");
        // Rejects a subnet that NetworkConfig.Overlap reports as overlapping, before anything is
        // saved or joined.
        if(NetworkConfig.Overlap(subnet))throw new InvalidOperationException("Игровая сеть пересекается с другой сетью. Попроси друга пересоздать комнату.");
        session.NetworkId=nid;session.Subnet=subnet;SessionStore.Save(session);await ConfigureLocal();
      }
      // Covers a saved session whose earlier ConfigureLocal did not finish.
      if(!session.Connected)await ConfigureLocal();
      // Readiness comes from the live network entry, checked against the address this role
      // expects: HostIP for the host, GuestIP for the guest.
      var live=await api!.Call($"/network/{session.NetworkId}");
      string expectedAddress = session.Mode=="host" ? session.HostIP! : session.GuestIP!;
      networkStatus = NetworkStatus.Read(live, expectedAddress);
      networkCheckedAt = DateTime.Now;
      networkReady = networkStatus.Ready;
      networkLabel.Text=networkReady ? "1   ✓ Твой компьютер подключён · "+expectedAddress : "1   "+networkStatus.Description;
      launch.Enabled=networkReady;
      // Only a guest runs the bridge, built with HostIP, GuestIP and 6112. It is created once when
      // the network becomes ready and disposed when it stops being ready. If Start throws, it is
      // disposed before rethrowing so the next round can try again.
      if(networkReady && session.Mode=="guest" && bridge == null) {
        bridge = new GameBridge(session.HostIP!, session.GuestIP!, 6112);
        // Its status text is kept in bridgeText and shown to the guest in the next-step label.
        bridge.Status += status => bridgeText = status;
        try { bridge.Start(); }
        catch { bridge.Dispose(); bridge = null; throw; }
      }
      else if(!networkReady && bridge != null) { bridge.Dispose(); bridge = null; }
      // The second device report sends the readiness just measured, and its reply supplies the
      // other player's entry.
      room=await Room("device",new{node, status=networkReady?"ready":"connecting"});
      var peer=Obj(room,session.Mode=="host"?"guest":"host");
      friendLabel.Text=peer==null?"2   Друг ещё не открыл приглашение":"2   "+Json.Str(peer,"nick")+" · "+(Flag(peer,"connected")?"компьютер подключён":Flag(peer,"clientOnline")?"подключается":"ожидаем запуска DotaLink");
      // Ping runs only when this side is ready and the cabinet marks the peer connected, with a
      // 900 ms timeout. Its result changes only the peer text, never the connection state.
      if(networkReady&&Flag(peer,"connected")){
        using var ping=new Ping();
        try{var reply=await ping.SendPingAsync(session.Mode=="host"?session.GuestIP!:session.HostIP!,900);
          peerCheck=reply.Status==IPStatus.Success?"Ответ получен · "+reply.RoundtripTime+" мс":"Нет ответа на ping: "+reply.Status;
          if(reply.Status==IPStatus.Success)friendLabel.Text+=" · "+reply.RoundtripTime+" мс";
        }catch{peerCheck="Не удалось проверить ping";}
      }else peerCheck="Ждём готовности сети у обоих игроков";
      nextLabel.Text=networkReady?(session.Mode=="host"?"3   Запусти Warcraft → Локальная сеть → Создать игру.\nВыбери карту DotA и дождись друга.":"3   Запусти Warcraft → Локальная сеть → игра друга.\n"+(string.IsNullOrEmpty(bridgeText)?"Хозяин должен сначала создать игру.":bridgeText)):"3   "+networkStatus.Description+"\nЕсли статус не меняется — открой «Диагностика».";
      // A completed round clears the last recorded error.
      lastProblem=""; Note(networkReady ? "Твой игровой адрес получен. Оставь DotaLink открытым во время игры." : networkStatus.Description);
    }
    /// <summary>
    /// Timer handler: it skips when anything else is running or there is no room, and catches the
    /// round's errors itself.
    /// </summary>
    private async Task Poll(){
      if(polling||busy||closing||exitRequested||session==null||string.IsNullOrEmpty(session.RoomId))return;
      polling=true;
      try{
        try{await Ready();await Sync();}
        catch(CabinetException error){
          lastProblem=error.Message;networkReady=false;launch.Enabled=false;
          Note(error.Message);
          // For these statuses the network is torn down locally without a close request. Other
          // cabinet errors only show the message and wait for the next tick.
          if(error.Status==410||error.Status==403||error.Status==401){
            try{await Disconnect(false);}catch(Exception x){Note(x.Message);}
          }
        }
        catch(Exception x){
          lastProblem=x.Message;networkReady=false;launch.Enabled=false;
          Note(x.Message);
          // Other errors are tolerated for a while: a failure 65 s after the last contact
          // disconnects, while one at 50 s only shows the error. With lastContact at 0, nothing is
          // torn down.
          if(lastContact>0 && DateTime.UtcNow.Ticks-lastContact>TimeSpan.FromSeconds(60).Ticks){
            networkReady=false;launch.Enabled=false;bridge?.Dispose();bridge=null;
            networkLabel.Text="Связь с кабинетом потеряна. Нажми «Подключиться» ещё раз.";
            try{await Disconnect(false);}catch{}
          }
        }
      }finally{polling=false;}
    }
    /// <summary>
    /// Tears down in order. The bridge stops first. For a stored network, a host revokes the friend
    /// and deletes its controller network, then either role leaves the network and closes the
    /// firewall. Finally the cabinet room is closed when asked. Local state and the saved session
    /// are cleared only after all that succeeds, so a failure keeps the session for another
    /// attempt.
    /// </summary>
    private async Task Disconnect(bool closeRoom){
      if(session==null)return;
      bridge?.Dispose(); bridge=null; networkReady=false;launch.Enabled=false;
      if(!string.IsNullOrEmpty(session.NetworkId)){
        api??=new LocalApi();
        // A host re-reads its node and refuses to continue if the network was not made by the
        // current address, leaving everything in place.
        if(session.Mode=="host") { await Ready(); if(!session.NetworkId!.StartsWith(node)) throw new InvalidOperationException("Сеть принадлежит прежнему ZeroTier. Сначала восстанови его, чтобы безопасно завершить сеанс."); }
        if(session.Mode=="host"){
          if(!string.IsNullOrEmpty(session.FriendId))await api.Call($"/controller/network/{session.NetworkId}/member/{session.FriendId}","POST",new{authorized=false},true);
          await api.Call($"/controller/network/{session.NetworkId}","DELETE");
        }
        await api.Call($"/network/{session.NetworkId}","DELETE");await NetworkConfig.Firewall(session,false);
      }
      if(closeRoom&&!string.IsNullOrEmpty(session.RoomId)){
        // 410 and 404 are accepted as an already-gone room; other cabinet errors propagate and
        // keep the session.
        try{await Room("close",new{});}catch(CabinetException x) when(x.Status==410||x.Status==404){}
      }
      SessionStore.Clear();session=null;pendingLink="";networkStatus=null;peerCheck="Ещё не проверен";lastProblem="";lastContact=0;
      roomTitle.Text="Комната завершена";identity.Text="Создай новую комнату в кабинете на cabinet.example";
      networkLabel.Text="1   Сеть отключена";friendLabel.Text="2   Друг: —";
      nextLabel.Text="3   Открой кабинет, чтобы начать новую игру.";
      Note("Игровая сеть отключена. Можно создать новую комнату.");
    }
    /// <summary>
    /// Builds a plain-text report and shows it in a modal dialog. The report covers the role, the
    /// service line, the last network reading, cabinet connection info, the ping result, the last
    /// cabinet contact and the last error.
    /// </summary>
    private void ShowDiagnostics() {
      string text = "DotaLink 0.2.3\r\n";
      text+="Роль: "+(session==null?"нет комнаты":session.Mode=="host"?"хозяин":"гость")+"\r\n";
      text+=serviceLabel.Text+"\r\n";
      if(networkStatus != null) text+=
        "Проверка сети: "+networkCheckedAt.ToString("yyyy-MM-dd HH:mm:ss")+"\r\n"+
        "Статус ZeroTier: "+networkStatus.Status+"\r\n"+
        "Ожидаемый IP: "+networkStatus.ExpectedAddress+"\r\n"+
        "Выданные адреса: "+(networkStatus.Addresses.Length==0?"нет":string.Join(", ", networkStatus.Addresses))+"\r\n"+
        "IP распознан: "+(networkStatus.Assigned?"да":"нет")+"\r\n";
      else text+="Ответ игровой сети ещё не получен.\r\n";
      text+="Кабинет: "+cabinet.ConnectionInfo+"\r\n";
      text+="Связь с другом: "+peerCheck+"\r\n";
      // lastContact holds UTC ticks, so it is marked as UTC before conversion to local time.
      if(lastContact>0) text+="Последний ответ кабинета: "+new DateTime(lastContact,DateTimeKind.Utc).ToLocalTime().ToString("HH:mm:ss")+"\r\n";
      if(lastProblem!="") text+="Ошибка: "+lastProblem+"\r\n";
      text+="\r\n"+statusLabel.Text;

      using var dialog=new Form{Text="DotaLink · диагностика подключения",ClientSize=new Size(700,420),
        StartPosition=FormStartPosition.CenterParent,BackColor=bg,ForeColor=Color.White,
        Font=Font,MinimizeBox=false,MaximizeBox=false};
      var output=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=text,
        Location=new Point(18,18),Size=new Size(664,325),BackColor=surface,ForeColor=Color.White,
        Font=new Font("Segoe UI",10)};
      dialog.Controls.Add(output);
      // If the clipboard cannot be written, the text is selected and focused so it can be copied
      // by hand.
      B("Копировать диагностику",18,364,295,(_,__)=>{
        try{Clipboard.SetText(output.Text);}
        catch{ output.SelectAll(); output.Focus(); }
      },dialog);
      B("Закрыть",494,364,188,(_,__)=>dialog.Close(),dialog,false);
      dialog.ShowDialog(this);
    }
    /// <summary>
    /// Lets the user pick the game executable and stores the path in game-path.txt and in the
    /// current session. It then reports the file version, read from Game.dll next to the executable
    /// when that file exists.
    /// </summary>
    private void ChooseGame(){using var d=new OpenFileDialog{Title="Выбери Warcraft III 1.26a",Filter="Warcraft III|Frozen Throne.exe;war3.exe;Warcraft III.exe|Программы (*.exe)|*.exe"};
      if(d.ShowDialog()==DialogResult.OK){gamePath=d.FileName;pathBox.Text=gamePath;Directory.CreateDirectory(SessionStore.Folder);File.WriteAllText(Path.Combine(SessionStore.Folder,"game-path.txt"),gamePath);
        if(session!=null){session.GamePath=gamePath;SessionStore.Save(session);}
        var version=FileVersionInfo.GetVersionInfo(File.Exists(Path.Combine(Path.GetDirectoryName(gamePath)!,"Game.dll"))?Path.Combine(Path.GetDirectoryName(gamePath)!,"Game.dll"):gamePath);
        Note("Выбрана игра"+(version.FileVersion==null?"":": "+version.FileVersion)+". Нужна версия 1.26a у обоих игроков.");}}
    /// <summary>
    /// Fails through Act when the network is not ready; otherwise starts the game with its own
    /// folder as working directory.
    /// </summary>
    private Task LaunchGame(){
      if(!networkReady)throw new InvalidOperationException("Дождись подключения игровой сети.");
      // A missing executable opens the picker; if the user cancels, the launch is skipped without
      // a message.
      if(!File.Exists(gamePath)){ChooseGame();if(!File.Exists(gamePath))return Task.CompletedTask;}
      Process.Start(new ProcessStartInfo(gamePath){WorkingDirectory=Path.GetDirectoryName(gamePath),UseShellExecute=true});Note("В игре выбери «Локальная сеть». DotaLink оставь открытым.");return Task.CompletedTask;
    }
  }
}

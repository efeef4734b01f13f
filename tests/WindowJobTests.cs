/*
 * Runs the real window end to end, one job per test. Each test starts the app through App.Start
 * with a link, a pasted code or no argument. It then waits on named controls' text, clicks buttons
 * and answers message boxes. Finally it checks the effects on the saved session, the ZeroTier
 * controller's network file, the firewall rules and the cabinet room. The constructor wipes the
 * saved session and game-path.txt and Dispose wipes the session again, so no test inherits a room
 * or a game choice. Helpers Cabinet, Member and Address read the cabinet and the controller state
 * the asserts compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DotaLink.Tests
{
    /// <summary>
    /// The jobs of shared/NOTES.md, run as a user runs them: Program.Main opens the window on the
    /// Xvfb display, against the stand-ins, and the friend's computer is the ZeroTier stand-in on
    /// 127.0.0.2 with the friend's cabinet token.
    /// </summary>
    public class WindowJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. A leftover
        /// session would make App.Start resume a room instead of showing the empty state.
        /// </summary>
        public WindowJobTests() { SessionStore.Clear(); File.Delete(Path.Combine(SessionStore.Folder, "game-path.txt")); }
        public void Dispose() { SessionStore.Clear(); }

        /// <summary>
        /// Uses a fresh CabinetApi per call and disposes it after the await. The default empty
        /// action with null data is used as a plain read of the room, for example to check its
        /// "closed" flag.
        /// </summary>
        static async Task<Dictionary<string, object>> Cabinet(string room, string token, string action = "", object data = null)
        {
            using (var cabinet = new CabinetApi()) return await cabinet.Call(room, token, action, data);
        }
        static Dictionary<string, object> Member(string nwid, string node)
        {
            // Reads the network's JSON straight from the controller folder on disk, so it shows
            // what the controller has stored.
            var network = Json.Read<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Stands.Controller, nwid + ".json")));
            var members = (Dictionary<string, object>)network["members"];
            // A node that has not been added yet gives null instead of throwing, so Stands.Until
            // can keep polling.
            return members.ContainsKey(node) ? (Dictionary<string, object>)members[node] : null;
        }
        /// <summary>
        /// Joins every assigned address with spaces, so a member with exactly one assignment yields
        /// that bare address and can be compared with session.HostIP or GuestIP. A null member
        /// yields null, which simply fails the comparison while polling.
        /// </summary>
        static string Address(Dictionary<string, object> member) => member == null ? null : string.Join(" ", ((System.Collections.IEnumerable)member["ipAssignments"]).Cast<object>());

        [Fact]
        public void StartRegistersTheLinkSchemeAndShowsTheGamePathAndService()
        {
            // The folder may not exist on a fresh run, and the write below needs it.
            Directory.CreateDirectory(SessionStore.Folder);
            File.WriteAllText(Path.Combine(SessionStore.Folder, "game-path.txt"), "/games/Warcraft III/war3.exe");
            var app = App.Start();
            app.WaitText("serviceLabel", "✓ ZeroTier One · в сети");
            Assert.Equal("/games/Warcraft III/war3.exe", app.Text("pathBox"));
            // The scheme is registered for the current user only. The open command must quote the
            // executable path and pass the link as "%1".
            using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dotalink\shell\open\command"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", command.GetValue(""));
            app.Close();
            Assert.True(app.Exited());
        }

        [Fact]
        public async Task HostLinkBuildsTheNetworkLetsTheFriendInAndEndRoomTearsItDown()
        {
            var room = Stands.OpenRoom("Комната хозяина");
            // Link form: scheme, "connect", room id, host token. The host token is what puts the
            // session in host mode.
            var app = App.Start("dotalink://connect/" + room.Id + "/" + room.Host + "/");
            app.WaitText("roomTitle", "Комната хозяина");
            var session = SessionStore.Load();
            Assert.Equal(("host", room.Id, "Комната хозяина"), (session.Mode, session.RoomId, session.RoomName));
            app.WaitText("networkLabel", "✓ Твой компьютер подключён · ");
            session = SessionStore.Load();
            // The assert expects the network id to begin with this machine's node id, which is how
            // ZeroTier controller network ids are formed.
            Assert.StartsWith(Stands.Node, session.NetworkId);
            Assert.Equal(session.HostIP, Address(Member(session.NetworkId, Stands.Node)));
            // Setup is expected to add exactly three firewall rules that mention the network;
            // teardown must remove them all.
            Assert.Equal(3, Stands.FirewallRules().Count(r => r.Contains(session.NetworkId)));
            // The friend, using the guest token, announces its node as connecting. The reply must
            // carry the network id and subnet that the host published.
            var seen = await Cabinet(room.Id, room.Guest, "device", new { node = Stands.Friend, status = "connecting" });
            Assert.Equal((session.NetworkId, session.Subnet), (Json.Str(seen, "networkId"), Json.Str(seen, "subnet")));
            // The host authorises the friend and assigns GuestIP only after that announcement, and
            // it does so asynchronously, hence the polling.
            Stands.Until(() => Address(Member(session.NetworkId, Stands.Friend)) == session.GuestIP);
            Assert.Equal("OK", Json.Str(ZeroTier.Call("127.0.0.2", "/network/" + session.NetworkId, "POST", new { }), "status"));
            // Reporting "ready" is what the friendLabel wait depends on.
            await Cabinet(room.Id, room.Guest, "device", new { node = Stands.Friend, status = "ready" });
            app.WaitText("friendLabel", "компьютер подключён");

            app.Click(app.Window, "Завершить комнату");
            Assert.Equal("Завершить комнату для обоих игроков? Текущая игра отключится.", app.Answer("Yes"));
            // Ending the room must delete the network, drop the rules, clear the session and mark
            // the room closed in the cabinet.
            app.WaitText("networkLabel", "1   Сеть отключена");
            Assert.False(Stands.NetworkExists(session.NetworkId));
            Assert.Empty(Stands.FirewallRules());
            Assert.Null(SessionStore.Load());
            Assert.Equal(true, (await Cabinet(room.Id, room.Guest))["closed"]);
            app.Close();
            Assert.True(app.Exited());
        }

        [Fact]
        public async Task GuestLinkJoinsTheFriendsNetworkBridgesTheGameLaunchesItAndClosingTearsDown()
        {
            var room = Stands.OpenRoom("Комната гостя");
            // Here the friend is the host. The node id followed by six underscores asks the
            // friend's controller to create a network with a generated id.
            string nwid = Json.Str(ZeroTier.Call("127.0.0.2", "/controller/network/" + Stands.Friend + "______", "POST", new { }), "id"), subnet = "10.201.9";
            ZeroTier.Call("127.0.0.2", "/controller/network/" + nwid + "/member/" + Stands.Friend, "POST", new { authorized = true, ipAssignments = new[] { subnet + ".1" } });
            // Publishing with the host token is how the guest app learns the network id and
            // subnet.
            await Cabinet(room.Id, room.Host, "network", new { networkId = nwid, subnet });
            string game = Path.Combine(Stands.Temp, "Warcraft III");
            Directory.CreateDirectory(game);
            File.Copy(Path.Combine(Stands.Root, "stubs", "war3", "war3.exe"), Path.Combine(game, "war3.exe"), true);
            Directory.CreateDirectory(SessionStore.Folder);
            File.WriteAllText(Path.Combine(SessionStore.Folder, "game-path.txt"), Path.Combine(game, "war3.exe"));
            // A pasted-code form: "DLP2", room id and member token joined by dashes. The guest
            // token makes this a guest session.
            var app = App.Start("DLP2-" + room.Id + "-" + room.Guest);
            // The guest has joined but is not authorised yet, so the launch button must stay
            // disabled.
            app.WaitText("networkLabel", "ZeroTier ожидает разрешения хозяина комнаты.");
            var session = SessionStore.Load();
            Assert.Equal(("guest", nwid, subnet), (session.Mode, session.NetworkId, session.Subnet));
            Assert.False(app.Ui(() => app.Field<Button>("launch").Enabled));
            // The friend lets the guest's node in, as its host round does, and joins.
            Stands.Until(() => Json.Str((Dictionary<string, object>)Cabinet(room.Id, room.Host).Result["guest"], "node") == Stands.Node);
            // Gives the guest the subnet's ".2" address, while the friend holds ".1".
            ZeroTier.Call("127.0.0.2", "/controller/network/" + nwid + "/member/" + Stands.Node, "POST", new { authorized = true, ipAssignments = new[] { subnet + ".2" } });
            // The friend joins its own network too, so both ends are online before the label shows
            // the guest's address.
            ZeroTier.Call("127.0.0.2", "/network/" + nwid, "POST", new { });
            app.WaitText("networkLabel", "✓ Твой компьютер подключён · " + subnet + ".2");

            // The host script advertises a game named "Bridge DotA" on the friend's address. The
            // guest script must find it and get an echo back, which shows game traffic crosses the
            // network.
            var host = Stands.Python("warcraft.py", "host --address " + subnet + ".1 --name \"Bridge DotA\"", true);
            var guest = Stands.Python("warcraft.py", "guest --timeout 20", true);
            string played = guest.StandardOutput.ReadToEnd();
            // ReadToEnd returns only when the guest script's output closes, so the host is killed
            // after the guest has finished.
            host.Kill();
            Assert.Contains("guest: game 'Bridge DotA' on port ", played);
            Assert.Contains("guest: echo ", played);

            app.Click("launch");
            // The game copied in above writes war3.log when it starts, so the file appearing shows
            // the launch happened.
            Stands.Until(() => File.Exists(Path.Combine(game, "war3.log")));

            app.Close();
            // With a live room, closing asks for confirmation, and "Yes" tears the room down
            // before the app exits.
            Assert.Equal("Закрыть DotaLink и завершить комнату? Игра отключится.", app.Answer("Yes"));
            Assert.True(app.Exited());
            // With missingOk, a network that the local service no longer has is expected to give
            // an empty result.
            using (var api = new LocalApi()) Assert.Empty(await api.Call("/network/" + nwid, missingOk: true));
            Assert.Equal(true, (await Cabinet(room.Id, room.Host))["closed"]);
            Assert.Null(SessionStore.Load());
            // The friend leaves as well, so the network does not linger for later tests.
            ZeroTier.Call("127.0.0.2", "/network/" + nwid, "DELETE");
        }

        [Fact]
        public async Task PastedCodeBindsAfterRefusingAMalformedCodeAndAClosedRoom()
        {
            var closed = Stands.OpenRoom();
            // This room is closed up front to check that a well-formed code for a closed room is
            // refused.
            await Cabinet(closed.Id, closed.Host, "close", new { });
            var room = Stands.OpenRoom("Комната по коду");
            var app = App.Start();
            app.WaitText("serviceLabel", "✓ ZeroTier One · в сети");
            // Paste returns the text of the message box the attempt shows, after answering it with
            // OK.
            void Enter(string code) { app.Ui(() => app.Field<TextBox>("codeBox").Text = code); app.Click("connect"); }
            string Paste(string code) { Enter(code); return app.Answer("OK"); }
            // A code with a room id but no token is refused as malformed.
            Assert.StartsWith("Открой свою комнату на cabinet.example", Paste("DLP2-" + room.Id));
            Assert.Equal("Комната уже закрыта. Создай новую в кабинете.", Paste("DLP2-" + closed.Id + "-" + closed.Guest));
            // The spaces around the code check that it is trimmed before parsing.
            Enter(" DLP2-" + room.Id + "-" + room.Guest + " ");
            app.WaitText("networkLabel", "1   Ждём, когда хозяин откроет DotaLink");
            Assert.Equal("Комната по коду", app.Text("roomTitle"));
            Assert.Equal(room.Id, SessionStore.Load().RoomId);
            app.Close(); app.Answer("Yes");
            Assert.True(app.Exited());
        }

        [Fact]
        public void SavedSessionIsResumedAndRetryResumesItOrAsksForARoom()
        {
            var room = Stands.OpenRoom("Сохранённая комната");
            // Expires is an hour ahead in Unix milliseconds, so the saved session is still valid.
            SessionStore.Save(new SavedSession { Mode = "guest", RoomId = room.Id, MemberToken = room.Guest, RoomName = "Сохранённая комната", Nick = "Гость", Expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds() });
            var app = App.Start();
            app.WaitText("networkLabel", "1   Ждём, когда хозяин откроет DotaLink");
            Assert.Equal(("Сохранённая комната", "Гость · Гость"), (app.Text("roomTitle"), app.Text("identity")));
            // Blanking the label means the next wait can only pass if retry really resumed the
            // room again.
            app.Ui(() => app.Field<Label>("networkLabel").Text = "");
            app.Click("retry");
            app.WaitText("networkLabel", "1   Ждём, когда хозяин откроет DotaLink");
            app.Close(); app.Answer("Yes");
            Assert.True(app.Exited());
            // The previous close was confirmed, which clears the session, so this start has no
            // room and retry must ask for one.
            app = App.Start();
            app.WaitText("serviceLabel", "✓ ZeroTier One · в сети");
            app.Click("retry");
            app.WaitText("statusLabel", "Открой комнату в кабинете и нажми «Открыть DotaLink» или вставь личный код.");
            // With no room, closing needs no confirmation.
            app.Close();
            Assert.True(app.Exited());
        }

        [Fact]
        public async Task ARoomClosedByTheFriendOrExpiredIsTornDownLocally()
        {
            var room = Stands.OpenRoom();
            var app = App.Start("DLP2-" + room.Id + "-" + room.Host);
            app.WaitText("networkLabel", "✓ Твой компьютер подключён · ");
            string nwid = SessionStore.Load().NetworkId;
            // The friend closes the room through the guest token, and the host window must notice
            // and tear down locally.
            await Cabinet(room.Id, room.Guest, "close", new { });
            app.WaitText("statusLabel", "Комната завершена. Можно создать новую в кабинете.");
            Assert.False(Stands.NetworkExists(nwid));
            Assert.Empty(Stands.FirewallRules());
            Assert.Null(SessionStore.Load());
            app.Close();
            Assert.True(app.Exited());
            // 0.002 hours is 7.2 seconds, so the room expires almost at once and joining it must
            // report expiry without saving a session.
            var brief = Stands.OpenRoom(hours: 0.002);
            app = App.Start("DLP2-" + brief.Id + "-" + brief.Guest);
            app.WaitText("statusLabel", "Комната истекла. Создай новую в кабинете.");
            Assert.Null(SessionStore.Load());
            app.Close();
            Assert.True(app.Exited());
        }

        [Fact]
        public void DiagnosticsShowsTheReportAndCopiesIt()
        {
            var app = App.Start();
            app.WaitText("serviceLabel", "✓ ZeroTier One · в сети");
            app.Click(app.Window, "Диагностика");
            var dialog = app.Dialog();
            // The report is read from the dialog's only TextBox on the UI thread.
            string report = app.Ui(() => App.All(dialog).OfType<TextBox>().Single().Text);
            Assert.StartsWith("DotaLink 0.2.3\r\nРоль: нет комнаты\r\n✓ ZeroTier One · в сети\r\nОтвет игровой сети ещё не получен.\r\nКабинет: ", report);
            app.Click(dialog, "Копировать диагностику");
            // Polled because the copy may land after the click returns, and the clipboard is read
            // on the UI thread.
            Stands.Until(() => app.Ui(() => Clipboard.GetText()) == report);
            app.Click(dialog, "Закрыть");
            // The window disposes the dialog once ShowDialog has returned; closing the window
            // before that leaves Mono's message loop running.
            Stands.Until(() => dialog.IsDisposed);
            app.Close();
            Assert.True(app.Exited());
        }

        [Fact]
        public void ChooseGameKeepsThePathInGamePathTxtAndTheSession()
        {
            var room = Stands.OpenRoom();
            var app = App.Start("DLP2-" + room.Id + "-" + room.Guest);
            app.WaitText("networkLabel", "1   Ждём, когда хозяин откроет DotaLink");
            string exe = Path.Combine(Stands.Root, "stubs", "war3", "war3.exe");
            app.Click(app.Window, "Выбрать игру");
            var dialog = app.Dialog();
            // The exact ComboBox type with the DropDown style picks the dialog's editable
            // file-name box and skips other combos and subclasses.
            app.Ui(() => App.All(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = exe);
            app.Click(dialog, "Open");
            app.WaitText("statusLabel", "Выбрана игра");
            Assert.Equal(exe, app.Text("pathBox"));
            // The chosen path must be kept both in game-path.txt and in the session.
            Assert.Equal(exe, File.ReadAllText(Path.Combine(SessionStore.Folder, "game-path.txt")));
            Assert.Equal(exe, SessionStore.Load().GamePath);
            app.Close(); app.Answer("Yes");
            Assert.True(app.Exited());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace DotaLink.Tests
{
    /// <summary>
    /// Starts the stand-ins from stubs/ once, before any test touches the program: Xvfb when no
    /// display is set, the ZeroTier stand-in on 127.0.0.1:9993 and the friend's on 127.0.0.2:9993,
    /// which put game addresses on lo, the cabinet on 127.0.0.1:8470 (DOTALINK_CABINET names it,
    /// then an address where nothing listens), netsh.exe on PATH with its own rules file, and a
    /// fresh data folder for the saved session. The README's test command runs the tests in network
    /// and process namespaces of their own, which end the stand-ins with the run.
    /// </summary>
    static class Stands
    {
        public static readonly string Root = FindRoot(), Temp = Path.Combine(Path.GetTempPath(), "dotalink-tests-" + Guid.NewGuid().ToString("N"));
        public static string Rules => Path.Combine(Temp, "netsh-rules");
        public static string Controller => Path.Combine(Temp, "controller");
        public static string Node, Friend;

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "DotaLink.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Up()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("NETSH_RULES", Rules);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Path.Combine(Temp, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("DOTALINK_CABINET", "http://127.0.0.1:8470/api/ http://127.0.0.2:8470/api/");
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                var x = Start("Xvfb", "-displayfd 1 -screen 0 1024x860x24 -nolisten tcp", true);
                Environment.SetEnvironmentVariable("DISPLAY", ":" + x.StandardOutput.ReadLine());
            }
            Python("zerotier.py", "--home " + Path.Combine(Temp, "zt") + " --controller " + Controller + " --interface lo");
            Python("cabinet.py", "serve --port 8470 --rooms " + Path.Combine(Temp, "rooms.json"));
            WaitPort("127.0.0.1", 9993); WaitPort("127.0.0.1", 8470);
            // The friend's computer: a second node on 127.0.0.2 that shares the controller and, once
            // the first has written it, the token file.
            Python("zerotier.py", "--home " + Path.Combine(Temp, "friend") + " --controller " + Controller + " --interface lo --bind 127.0.0.2");
            WaitPort("127.0.0.2", 9993);
            Node = ZeroTier.Node("127.0.0.1"); Friend = ZeroTier.Node("127.0.0.2");
        }

        public static Process Start(string file, string args, bool output = false)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = output });
        }
        public static Process Python(string script, string args, bool output = false) => Start("python3", Path.Combine(Root, "stubs", script) + " " + args, output);

        public static void WaitPort(string host, int port)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { using (new TcpClient(host, port)) return; } catch (SocketException) { }
            throw new TimeoutException(host + ":" + port);
        }

        /// <summary>Opens a room in the cabinet stand-in, as the website does; gives id and both tokens.</summary>
        public static (string Id, string Host, string Guest) OpenRoom(string title = "Комната теста", double hours = 24)
        {
            var p = Python("cabinet.py", "open --rooms " + Path.Combine(Temp, "rooms.json") + " --title \"" + title + "\" --hours " + hours.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
            var lines = p.StandardOutput.ReadToEnd().Split('\n');
            string Code(string role) => lines.First(l => l.StartsWith(role + "-code ")).Split(' ')[1];
            var host = RoomLink.Parse(Code("host")); var guest = RoomLink.Parse(Code("guest"));
            return (host.Id, host.Token, guest.Token);
        }

        public static string[] FirewallRules() => File.Exists(Rules) ? File.ReadAllLines(Rules) : new string[0];
        public static bool NetworkExists(string nwid) => File.Exists(Path.Combine(Controller, nwid + ".json"));

        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Thread.Sleep(100); }
        }
    }

    /// <summary>Plain HTTP to a ZeroTier stand-in at an address, for the other computer's side.</summary>
    static class ZeroTier
    {
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
        public static Dictionary<string, object> Call(string address, string path, string method = "GET", object data = null)
        {
            var req = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), "http://" + address + ":9993" + path);
            req.Headers.Add("X-ZT1-Auth", File.ReadAllText("/usr/share/ZeroTier/One/authtoken.secret").Trim());
            if (data != null) req.Content = new System.Net.Http.StringContent(Json.Write(data));
            return Json.Read<Dictionary<string, object>>(http.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
        }
        public static string Node(string address) => Json.Str(Call(address, "/status"), "address");
    }

    /// <summary>
    /// Runs Program.Main with the given arguments on the tests' UI thread, as a user starts
    /// DotaLink, and reaches into the window that it opens.
    /// </summary>
    sealed class App
    {
        public readonly MainWindow Window;
        readonly ManualResetEventSlim ended;
        App(MainWindow window, ManualResetEventSlim ended) { Window = window; this.ended = ended; }
        // Mono resumes a form's awaits only on the first thread that ran a message loop, so every
        // run of Program.Main takes its turn on this one.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> runs = new System.Collections.Concurrent.BlockingCollection<Action>();
        static App()
        {
            var ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); });
            ui.SetApartmentState(ApartmentState.STA); ui.IsBackground = true; ui.Start();
        }

        public static App Start(params string[] args)
        {
            var main = typeof(MainWindow).Assembly.GetType("DotaLink.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var ended = new ManualResetEventSlim();
            runs.Add(() =>
            {
                try { main.Invoke(null, new object[] { args }); }
                // Main keeps its mutex until the process ends, which frees it; this thread goes on.
                finally { try { using (var mutex = Mutex.OpenExisting(@"Local\DotaLink-Desktop-v1")) mutex.ReleaseMutex(); } catch { } ended.Set(); }
            });
            MainWindow window = null;
            try { Stands.Until(() => (window = Forms().OfType<MainWindow>().FirstOrDefault(w => w.IsHandleCreated)) != null); }
            catch (TimeoutException) { throw new TimeoutException("no window; open: " + string.Join(", ", Forms().Select(f => f.GetType().Name + " " + f.Text + " " + f.IsHandleCreated))); }
            return new App(window, ended);
        }

        static Form[] Forms() { try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return new Form[0]; } }

        public T Ui<T>(Func<T> f) => (T)Window.Invoke(f);
        public void Ui(Action f) => Window.Invoke(f);
        public T Field<T>(string name) => Ui(() => (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window));
        public string Text(string label) => Ui(() => Field<Control>(label).Text);
        // Posted, not waited for: a click may open a modal dialog. A button clicks only once it
        // and the window are enabled again after an action or a dialog.
        public void Click(string button) { Stands.Until(() => Ui(() => Field<Button>(button).Enabled)); Window.BeginInvoke((Action)(() => Field<Button>(button).PerformClick())); }
        public void Click(Control parent, string text) => Window.BeginInvoke((Action)(() => All(parent).OfType<Button>().First(b => b.Text == text).PerformClick()));
        public void WaitText(string label, string part, int seconds = 20)
        {
            try { Stands.Until(() => Text(label).Contains(part), seconds); }
            catch (TimeoutException) { throw new TimeoutException(label + ": " + Text(label) + " / status: " + Text("statusLabel")); }
        }
        public static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));

        /// <summary>The open dialog other than the window (a message box or another form).</summary>
        public Form Dialog()
        {
            Form dialog = null;
            Stands.Until(() => (dialog = Ui(() => Forms().FirstOrDefault(f => f != Window && f.Visible))) != null);
            return dialog;
        }
        /// <summary>Answers the open message box with the button of that text and gives its message.</summary>
        public string Answer(string button)
        {
            var box = Dialog();
            // Mono's message box paints its text, which it keeps in a field.
            string text = Ui(() => box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string ?? string.Join(" ", All(box).Select(c => c.Text)));
            Window.BeginInvoke((Action)(() => { foreach (var b in All(box).OfType<Button>().Where(b => b.Text.Replace("&", "") == button)) { b.PerformClick(); return; } box.Close(); }));
            Stands.Until(() => !Ui(() => box.Visible));
            return text;
        }
        // Posted, not waited for: closing may ask first. Mono ignores Close while a dialog that
        // has just closed still holds the window disabled.
        public void Close() { Stands.Until(() => Ui(() => Window.Enabled)); Window.BeginInvoke((Action)Window.Close); }
        public bool Exited(int seconds = 20) => ended.Wait(seconds * 1000);
    }
}

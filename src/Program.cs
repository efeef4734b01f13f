/*
 * Keeps one DotaLink window per user session and routes invite links into it. A second launch
 * finds the mutex already held, passes its first argument over a per-user named pipe, and exits.
 * The first launch registers the dotalink link scheme for the current user. It then serves that
 * pipe on a background loop, handing each link to MainWindow.Receive on the UI thread until the
 * window closes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DotaLink {
    internal static class Program {
        [STAThread]
        public static void Main(string[] args){
            bool created;
            // The Local\ prefix limits the mutex to this login session, and the mutex is held
            // until Main returns.
            using(var mutex=new Mutex(true,@"Local\DotaLink-Desktop-v1",out created)){
                if(!created){
                    if(args.Length>0){
                        try{
                            using(var client=new NamedPipeClientStream(".",PipeName,PipeDirection.Out)){
                                // Waits up to 1500 ms for the pipe; any failure falls through to
                                // the already-open message.
                                client.Connect(1500);using(var writer=new StreamWriter(client)){writer.WriteLine(args[0]);}
                            }
                            return;
                        }catch{}
                    }
                    MessageBox.Show("DotaLink уже открыт. Закрой старую версию и запусти DotaLink 0.2.3.","DotaLink");return;
                }
                Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException+=(s,e)=>MessageBox.Show(e.Exception.Message,"DotaLink",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                try{
                    using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\dotalink")){
                        key.SetValue("","URL:DotaLink");key.SetValue("URL Protocol","");
                        // Opening a link runs this executable with the whole link quoted as its
                        // first argument.
                        using(var command=key.CreateSubKey(@"shell\open\command")){command.SetValue("","\""+Application.ExecutablePath+"\" \"%1\"");}
                    }
                }catch{}
                var window=new MainWindow(args.Length>0?args[0]:null);
                var stop=new CancellationTokenSource();
                Task.Run(async()=>{
                    while(!stop.IsCancellationRequested){
                        try{
                            var security=new PipeSecurity();
                            // Only the current user's account is granted access to the pipe.
                            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
                            using(var server=new NamedPipeServerStream(PipeName,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,1024,1024,security)){
                                await server.WaitForConnectionAsync(stop.Token);
                                using(var reader=new StreamReader(server)){
                                    // The link is read until the second launch closes the pipe.
                                    string link=(await reader.ReadToEndAsync()).Trim();
                                    if(!window.IsDisposed)window.BeginInvoke(new Action(()=>window.Receive(link)));
                                }
                            }
                        }catch{if(stop.IsCancellationRequested)break;await Task.Delay(300);}
                    }
                });
                Application.Run(window);stop.Cancel();stop.Dispose();
            }
        }
        /// <summary>
        /// Dashes in the user's SID become underscores, giving one pipe name per account.
        /// </summary>
        private static string PipeName{get{return "DotaLink-"+WindowsIdentity.GetCurrent().User.Value.Replace('-','_');}}
    }
}

/*
 * Starts the desktop app, allowing one instance per Windows session.
 */
using System;
using System.Windows.Forms;

namespace DotaLink {
/// <summary>
/// A second launch shows a notice and exits, and unhandled UI-thread exceptions appear as warning
/// boxes instead of ending the app.
/// </summary>
static class Program{[STAThread] public static void Main(){bool first;using(var instance=new System.Threading.Mutex(true,"Local\\DotaLink-Desktop-v1",out first)){if(!first){MessageBox.Show("DotaLink уже открыт. Проверь панель задач.","DotaLink");return;}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.ThreadException+=delegate(object s,System.Threading.ThreadExceptionEventArgs e){MessageBox.Show(e.Exception.Message,"DotaLink",MessageBoxButtons.OK,MessageBoxIcon.Warning);};Application.Run(new MainWindow());}}}
}

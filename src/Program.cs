using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace AeroGrab {
    static class Program {
        [STAThread]
        static void Main() {
            // Before any WebView2 type is touched: its assemblies are embedded. MainForm is only
            // named in Run, so compiling Main loads none of them.
            Embedded.HookAssemblies();
            bool first;
            using (var one = new Mutex(true, "AeroGrab.SingleInstance", out first)) {
                if (!first) { Native.ShowRunning(); return; }
                Run();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}

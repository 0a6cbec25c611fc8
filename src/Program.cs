using System;
using System.Threading;
using System.Windows.Forms;

namespace AeroGrab {
    static class Program {
        [STAThread]
        static void Main() {
            // Before any WebView2 type is touched: its assemblies are embedded.
            Embedded.HookAssemblies();
            bool first;
            using (var one = new Mutex(true, "AeroGrab.SingleInstance", out first)) {
                if (!first) { Native.ShowRunning(); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}

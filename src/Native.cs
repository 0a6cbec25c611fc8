/*
 * Wraps the Win32 and shell calls the app needs: a registered message that lets a second launch
 * wake the first, the Downloads folder, kill-on-close job objects, a folder picker, taskbar
 * progress and window flashing. Most wrappers catch their own failures and return a fallback. The
 * taskbar COM object is created on first use and shared by later calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AeroGrab {
    // Windows calls. Where Windows isn't there (Mono), each call that a job makes on every run
    // falls back: no job object, the profile's Downloads folder, no taskbar progress, no flash.
    static class Native {
        /// <summary>
        /// The message is registered by name, so every process registering the same string gets the
        /// same id; that lets the running instance recognise a second launch's broadcast.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterShowMe();
        static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        /// <summary>
        /// Created lazily in SetTaskbar and reused for the rest of the run.
        /// </summary>
        static ITaskbarList3 taskbar;
        static bool noTaskbar = Environment.OSVersion.Platform != PlatformID.Win32NT;   // Mono aborts on creating it

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO info);
        [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION info, int size);
        [DllImport("kernel32.dll")] public static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] public static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr handle);

        static int RegisterShowMe() {
            try { return RegisterWindowMessage("AeroGrab.WM_SHOWME"); }
            catch { return 0x8000 + 0x5A; }   // WM_APP range: only this program's windows get it here
        }

        // Asks the instance that is already running to raise its window.
        public static void ShowRunning() {
            // Broadcast to all top-level windows, since the sender doesn't know the running
            // instance's window; failures are ignored.
            try { PostMessage(HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero); } catch { }
        }

        public static string DownloadsFolder() {
            try {
                IntPtr p;
                // A zero HRESULT means success, with the path in a CoTaskMem buffer that is freed
                // once copied into a string; otherwise the profile's Downloads folder is the
                // fallback.
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0) {
                    string path = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    return path;
                }
            } catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        // A job object that kills every process in it when its last handle closes; Zero where
        // there are no job objects.
        public static IntPtr CreateKillOnCloseJob() {
            try {
                IntPtr job = CreateJobObject(IntPtr.Zero, null);
                // Zero from CreateJobObject is passed straight back as the no-job value.
                if (job == IntPtr.Zero) return job;
                var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION { LimitFlags = 0x2000 };   // KILL_ON_JOB_CLOSE
                // Info class 9 is the extended-limit class that takes this struct. If the limit
                // can't be set, the handle is closed, so this method doesn't return a job that
                // wouldn't kill its processes.
                if (!SetInformationJobObject(job, 9, ref info, Marshal.SizeOf(info))) { CloseHandle(job); return IntPtr.Zero; }
                return job;
            } catch { return IntPtr.Zero; }
        }

        // Null when cancelled.
        public static string PickFolder(IntPtr owner, string title, string current) {
            using (var dlg = new FolderBrowserDialog { Description = title, ShowNewFolderButton = true }) {
                // The starting selection is used only when it names an existing folder; otherwise
                // the dialog opens at its default.
                if (!string.IsNullOrEmpty(current) && Directory.Exists(current)) dlg.SelectedPath = current;
                return dlg.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        // state: "none", "indeterminate", "normal", "error" or "paused"; value 0-100.
        public static void SetTaskbar(IntPtr hwnd, string state, double value) {
            if (noTaskbar) return;
            // Any COM failure sets noTaskbar, so later calls return at once for the rest of the
            // run.
            try {
                if (taskbar == null) {
                    // Created once and cached; HrInit must run before any other taskbar method.
                    taskbar = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                    taskbar.HrInit();
                }
                // An unknown state string maps to 0, which clears progress, so "warning" acts like
                // "none".
                int flag = state == "indeterminate" ? 1 : state == "normal" ? 2 : state == "error" ? 4 : state == "paused" ? 8 : 0;
                taskbar.SetProgressState(hwnd, flag);
                // Only normal, error and paused carry a value; it is clamped and truncated, so
                // 42.7 shows 42 and 150 shows 100.
                if (flag >= 2) taskbar.SetProgressValue(hwnd, (ulong)Math.Max(0, Math.Min(100, value)), 100);
            } catch { noTaskbar = true; }
        }

        public static void Flash(IntPtr hwnd) {
            try {
                var fi = new FLASHWINFO { hwnd = hwnd, dwFlags = 3 | 12 };   // FLASHW_ALL | FLASHW_TIMERNOFG
                // cbSize must hold the struct's own size, so it is filled in after the struct
                // exists; uCount and dwTimeout stay 0.
                fi.cbSize = (uint)Marshal.SizeOf(fi);
                FlashWindowEx(ref fi);
            } catch { }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }

        /// <summary>
        /// Laid out flat as the basic limits, the I/O counters and the memory fields. Its size is
        /// passed to SetInformationJobObject, so field order and the pointer-sized fields must
        /// match the native struct on both 32- and 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        // ITaskbarList, ITaskbarList2 and the first ITaskbarList3 methods, in vtable order.
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3 {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
        }
    }
}

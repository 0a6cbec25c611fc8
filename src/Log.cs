using System;
using System.IO;

namespace AeroGrab {
    // The app's log file; written from any thread, and a failed write is dropped.
    static class Log {
        static readonly object sync = new object();

        public static string FilePath;

        public static void Write(string line) {
            try {
                lock (sync) File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            } catch { }
        }
    }
}

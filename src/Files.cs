/*
 * Filesystem helpers that report failure instead of throwing: a write probe tests whether a folder
 * accepts new files, and two deletes either log or swallow their errors.
 */
using System;
using System.IO;

namespace AeroGrab {
    static class Files {
        // A folder that doesn't exist yet counts as writable when its parent is.
        public static bool IsWritable(string dir) {
            try {
                // A fresh GUID in the probe name keeps it from overwriting an existing file; any
                // failure, including a missing parent, gives false.
                string probe = Path.Combine(Directory.Exists(dir) ? dir : Path.GetDirectoryName(dir), ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            } catch { return false; }
        }

        public static void DeleteDirQuietly(string dir) {
            try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception e) { Log.Write("delete " + dir + ": " + e.Message); }
        }

        public static void DeleteIfEmpty(string dir) {
            try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
            catch { }
        }
    }
}

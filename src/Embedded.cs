/*
 * Unpacks resources compiled into the executable so the app can run from a single file. An
 * AssemblyResolve handler serves missing managed assemblies from "lib.<name>.dll" resources. The
 * native WebView2 loader and the UI page are written into a per-version folder under the data
 * directory. A loader or ui folder placed beside the executable takes precedence over the embedded
 * copy.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AeroGrab {
    // Dependent assemblies, the WebView2 loader and the UI page are shipped as embedded resources.
    static class Embedded {
        static readonly Assembly Self = typeof(Embedded).Assembly;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// The handler stays attached for the process lifetime and returns null when no matching
        /// resource exists, so normal resolution failure follows; it must be attached before the
        /// first failed resolution.
        /// </summary>
        public static void HookAssemblies() {
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e) {
                string name = new AssemblyName(e.Name).Name;
                byte[] hit = Read("lib." + name + ".dll");
                return hit == null ? null : Assembly.Load(hit);
            };
        }

        /// <summary>
        /// Returns null when the resource does not exist, otherwise its whole content.
        /// </summary>
        static byte[] Read(string resource) {
            using (Stream s = Self.GetManifestResourceStream(resource)) {
                if (s == null) return null;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        static string VersionDir(string dataDir) {
            // Keyed on the assembly version, so each build unpacks into its own folder, e.g.
            // app\1.2.0.0.
            return Path.Combine(dataDir, "app", Self.GetName().Version.ToString());
        }

        // The WebView2 loader is used from beside the EXE when present; otherwise the embedded
        // copy is unpacked and loaded before the control is created.
        public static void PrepareLoader(string appDir, string dataDir) {
            if (File.Exists(Path.Combine(appDir, "WebView2Loader.dll"))) return;
            string dir = VersionDir(dataDir);
            string dll = Path.Combine(dir, "WebView2Loader.dll");
            try {
                byte[] data = Read("native.WebView2Loader.dll");
                if (data == null) return;
                Directory.CreateDirectory(dir);
                // Only the size is compared; an existing copy of the same length is kept as is.
                if (!File.Exists(dll) || new FileInfo(dll).Length != data.Length)
                    File.WriteAllBytes(dll, data);
            } catch (Exception e) { Log.Write("unpack loader: " + e.Message); }
            // Runs even when unpacking threw, as long as an earlier copy is on disk.
            if (File.Exists(dll) && LoadLibrary(dll) == IntPtr.Zero)
                Log.Write("LoadLibrary WebView2Loader failed: " + Marshal.GetLastWin32Error());
        }

        // Next to the EXE when someone dropped one there (development), otherwise embedded.
        public static string UiFolder(string appDir, string dataDir) {
            string beside = Path.Combine(appDir, "ui");
            if (File.Exists(Path.Combine(beside, "index.html"))) return beside;
            string dir = Path.Combine(VersionDir(dataDir), "ui");
            try {
                byte[] data = Read("ui.index.html");
                // With no embedded page the beside folder is returned even though it has no
                // index.html.
                if (data == null) return beside;
                Directory.CreateDirectory(dir);
                // Rewritten on every call, unlike the loader, which is skipped when the size
                // matches.
                File.WriteAllBytes(Path.Combine(dir, "index.html"), data);
            } catch (Exception e) { Log.Write("unpack ui: " + e.Message); }
            return dir;
        }

        public static bool HasEmbeddedUi {
            get { return Self.GetManifestResourceInfo("ui.index.html") != null; }
        }
    }
}

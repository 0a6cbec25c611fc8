/*
 * Locates and installs the external tools the app runs: yt-dlp, a folder holding ffmpeg.exe and
 * ffprobe.exe, and a JavaScript runtime. Resolve picks each path from the bundled engine folder,
 * then the per-user folder, and for the runtime finally PATH. Missing names what is absent; Setup
 * downloads exactly those into InstallDir and calls Resolve again. BaseArgs turns the resolved
 * paths into the shared yt-dlp argument prefix. Update and Setup clear the ready event while they
 * replace files, so WaitReady callers block until they finish; Update is also serialized by a lock
 * and throttled through a timestamp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AeroGrab {
    // yt-dlp + ffmpeg + the JS runtime (deno, or node as a fallback).
    // Ships in <exe dir>\engine when that directory is writable, otherwise it self-heals into
    // %LocalAppData%\AeroGrab\engine.
    class Engine {
        const string YtDlpUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
        const string FfmpegUrl = "https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl-shared.zip";
        const string DenoUrl = "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip";

        public string YtDlp { get; private set; }
        public string FfmpegDir { get; private set; }
        public string JsRuntime { get; private set; }

        public readonly string AppDir;
        public readonly string DataDir;
        public readonly string CacheDir;

        /// <summary>
        /// Starts signalled so WaitReady returns at once until Update or Setup resets it; both set
        /// it again in finally, even when they throw.
        /// </summary>
        readonly ManualResetEventSlim ready = new ManualResetEventSlim(true);
        readonly object updateLock = new object();
        readonly string bundledDir;
        readonly string userDir;
        /// <summary>
        /// Human-readable runtime name for Status; JsRuntime holds the "kind:path" form handed to
        /// yt-dlp.
        /// </summary>
        string jsLabel;
        /// <summary>
        /// Cleared by Version(true) and by Setup so a replaced yt-dlp is queried again.
        /// </summary>
        string cachedVersion;

        /// <summary>
        /// Creates the data folder, points the log there and resolves tools immediately, so the
        /// path properties are filled once construction ends.
        /// </summary>
        public Engine() {
            AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AeroGrab");
            Directory.CreateDirectory(DataDir);
            Log.FilePath = Path.Combine(DataDir, "aerograb.log");
            CacheDir = Path.Combine(DataDir, "cache");
            bundledDir = Path.Combine(AppDir, "engine");
            userDir = Path.Combine(DataDir, "engine");
            Resolve();
        }

        string InstallDir {
            // The bundled folder when Files.IsWritable accepts it, otherwise the per-user folder.
            get { return Files.IsWritable(bundledDir) ? bundledDir : userDir; }
        }

        public void Resolve() {
            bool bundledOk = Directory.Exists(bundledDir) && Files.IsWritable(bundledDir);
            string bundled = Path.Combine(bundledDir, "yt-dlp.exe");
            string user = Path.Combine(userDir, "yt-dlp.exe");
            // Update runs yt-dlp's self-update on this path, so the bundled copy is used in place
            // only when its folder is writable and the folder exists.
            if (File.Exists(bundled) && bundledOk) {
                YtDlp = bundled;
            } else {
                // The bundled exe is copied once; an existing per-user copy is kept even if the
                // bundled one differs.
                if (!File.Exists(user) && File.Exists(bundled)) {
                    try { Directory.CreateDirectory(userDir); File.Copy(bundled, user, true); }
                    catch (Exception e) { Log.Write("copy yt-dlp: " + e.Message); }
                }
                // Falls back to the bundled copy if the copy failed, and to null when neither file
                // exists.
                YtDlp = File.Exists(user) ? user : (File.Exists(bundled) ? bundled : null);
            }

            // ffmpeg subfolders are checked before the engine roots; the first folder holding both
            // ffmpeg.exe and ffprobe.exe wins.
            string[] dirs = { Path.Combine(bundledDir, "ffmpeg"), Path.Combine(userDir, "ffmpeg"), bundledDir, userDir };
            FfmpegDir = dirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "ffmpeg.exe")) && File.Exists(Path.Combine(d, "ffprobe.exe")));

            JsRuntime = null;
            jsLabel = null;
            // A deno in the bundled or per-user folder is preferred over anything found on PATH.
            foreach (string dir in new[] { bundledDir, userDir }) {
                string deno = Path.Combine(dir, "deno.exe");
                if (File.Exists(deno)) { JsRuntime = "deno:" + deno; jsLabel = "deno"; break; }
            }
            // Setting this variable to "1" skips the PATH search, leaving only a local deno.
            if (JsRuntime == null && Environment.GetEnvironmentVariable("AEROGRAB_NO_SYSTEM_JS") != "1") {
                string deno2 = FindOnPath("deno.exe");
                if (deno2 != null) { JsRuntime = "deno:" + deno2; jsLabel = "deno (system)"; }
                else {
                    string node = FindOnPath("node.exe");
                    // Node is accepted only from major version 22; NodeMajor returns 0 on any
                    // failure, e.g. "v20.11.0" gives 20 and node is rejected.
                    if (node != null && NodeMajor(node) >= 22) { JsRuntime = "node:" + node; jsLabel = "node (system)"; }
                }
            }
        }

        /// <summary>
        /// The names match the pieces Setup downloads; a missing runtime is always reported as
        /// "deno".
        /// </summary>
        public List<string> Missing() {
            var m = new List<string>();
            if (YtDlp == null) m.Add("yt-dlp");
            if (FfmpegDir == null) m.Add("ffmpeg");
            if (JsRuntime == null) m.Add("deno");
            return m;
        }

        public void WaitReady() { ready.Wait(); }

        public string FfprobePath {
            get { return FfmpegDir == null ? null : Path.Combine(FfmpegDir, "ffprobe.exe"); }
        }

        public List<string> BaseArgs() {
            // --ignore-config keeps any user yt-dlp configuration out of every run.
            var args = new List<string> { "--ignore-config", "--encoding", "utf-8", "--cache-dir", CacheDir };
            if (FfmpegDir != null) { args.Add("--ffmpeg-location"); args.Add(FfmpegDir); }
            if (JsRuntime != null) { args.Add("--js-runtimes"); args.Add(JsRuntime); }
            return args;
        }

        /// <summary>
        /// A successful result is cached; a non-zero exit caches null, so the next non-refresh call
        /// runs yt-dlp again.
        /// </summary>
        public string Version(bool refresh = false) {
            if (!refresh && cachedVersion != null) return cachedVersion;
            if (YtDlp == null) return null;
            string output, error;
            int code = Proc.Run(YtDlp, new[] { "--version" }, 60000, out output, out error);
            cachedVersion = code == 0 ? output.Trim() : null;
            return cachedVersion;
        }

        /// <summary>
        /// The yt-dlp version is cached, but ffmpeg -version runs on every call with a 20-second
        /// timeout.
        /// </summary>
        public Dictionary<string, object> Status() {
            var s = new Dictionary<string, object>();
            s["type"] = "engine";
            s["missing"] = Missing();
            s["ytdlp"] = Version(false);
            s["ytdlpPath"] = YtDlp;
            s["js"] = jsLabel;
            // Shows where yt-dlp lives, or where Setup would install it.
            s["dir"] = YtDlp != null ? Path.GetDirectoryName(YtDlp) : InstallDir;
            s["lastCheck"] = LastUpdateCheck().ToString("o");
            string output, error;
            if (FfmpegDir != null && Proc.Run(Path.Combine(FfmpegDir, "ffmpeg.exe"), new[] { "-hide_banner", "-version" }, 20000, out output, out error) == 0) {
                Match m = Regex.Match(output, @"ffmpeg version (\S+)");
                s["ffmpeg"] = m.Success ? m.Groups[1].Value : "ok";
            }
            return s;
        }

        string StatePath { get { return Path.Combine(DataDir, "last-update.txt"); } }

        /// <summary>
        /// Any read or parse failure, including a missing file, yields MinValue, which makes
        /// UpdateDue true.
        /// </summary>
        public DateTime LastUpdateCheck() {
            try {
                // RoundtripKind keeps the UTC kind written by Update's "o" format.
                return DateTime.Parse(File.ReadAllText(StatePath).Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// With hours = 24, a check 25 hours ago gives true and one 23 hours ago gives false.
        /// </summary>
        public bool UpdateDue(double hours) {
            return (DateTime.UtcNow - LastUpdateCheck()).TotalHours >= hours;
        }

        public Dictionary<string, object> Update(string channel, bool force) {
            lock (updateLock) {
                var r = new Dictionary<string, object>();
                r["type"] = "engineUpdate";
                if (YtDlp == null) { r["ok"] = false; r["message"] = "Engine is missing"; return r; }
                string before = Version(false);
                // Unforced calls within 30 minutes of the last check report success with no change
                // and do not touch the event.
                if (!force && (DateTime.UtcNow - LastUpdateCheck()).TotalMinutes < 30) {
                    r["ok"] = true; r["skipped"] = true; r["version"] = before; r["changed"] = false;
                    return r;
                }
                // Reset inside the lock, so only one update at a time holds callers in WaitReady.
                ready.Reset();
                try {
                    // Any value other than "nightly" maps to stable.
                    string channelName = channel == "nightly" ? "nightly" : "stable";
                    string output, error;
                    int code = Proc.Run(YtDlp, new[] { "--update-to", channelName }, 180000, out output, out error);
                    // The timestamp is written even when the update failed, so a failing attempt
                    // also starts the 30-minute window; write errors are ignored.
                    try { File.WriteAllText(StatePath, DateTime.UtcNow.ToString("o")); } catch {}
                    string after = Version(true);
                    r["ok"] = code == 0;
                    r["version"] = after;
                    // A null version after the update counts as unchanged.
                    r["changed"] = after != null && after != before;
                    r["message"] = Proc.Tail((output + "\n" + error).Trim(), 3);
                    Log.Write("update -> " + channelName + " code=" + code + " " + before + " -> " + after);
                    return r;
                } finally { ready.Set(); }
            }
        }

        // First run: download yt-dlp, ffmpeg and deno that the slim package left out.
        public async Task<string> Setup(Action<string, long, long> progress) {
            ready.Reset();
            try {
                string dir = InstallDir;
                Directory.CreateDirectory(dir);
                // Downloads land in a temporary folder and are moved afterwards, so a partial file
                // never sits at a final name.
                string tmp = Path.Combine(DataDir, "setup-tmp");
                Directory.CreateDirectory(tmp);
                using (var http = new HttpClient()) {
                    http.Timeout = TimeSpan.FromMinutes(30);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("AeroGrab/1.0 (+Windows)");
                    // Only pieces Resolve could not find are fetched.
                    if (YtDlp == null) {
                        string file = Path.Combine(tmp, "yt-dlp.exe.download");
                        await Fetch(http, YtDlpUrl, file, (d, t) => progress("yt-dlp", d, t));
                        string dest = Path.Combine(dir, "yt-dlp.exe");
                        // File.Move throws if the target exists, so a stale file is deleted first.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(file, dest);
                    }
                    if (FfmpegDir == null) {
                        string file = Path.Combine(tmp, "ffmpeg.zip");
                        await Fetch(http, FfmpegUrl, file, (d, t) => progress("ffmpeg", d, t));
                        progress("ffmpeg-unpack", 0, 0);
                        string sub = Path.Combine(dir, "ffmpeg");
                        Directory.CreateDirectory(sub);
                        // Only files under a bin folder are kept, skipping directory entries
                        // (empty Name) and ffplay.exe; they are flattened into the ffmpeg
                        // subfolder Resolve searches.
                        using (ZipArchive z = ZipFile.OpenRead(file))
                            foreach (ZipArchiveEntry e in z.Entries)
                                if (e.FullName.IndexOf("/bin/", StringComparison.OrdinalIgnoreCase) >= 0 && e.Name.Length > 0 &&
                                    !e.Name.Equals("ffplay.exe", StringComparison.OrdinalIgnoreCase))
                                    e.ExtractToFile(Path.Combine(sub, e.Name), true);
                        File.Delete(file);
                    }
                    if (JsRuntime == null) {
                        string file = Path.Combine(tmp, "deno.zip");
                        await Fetch(http, DenoUrl, file, (d, t) => progress("deno", d, t));
                        using (ZipArchive z = ZipFile.OpenRead(file)) {
                            // Takes the first entry named deno.exe at any depth in the archive.
                            ZipArchiveEntry e = z.Entries.FirstOrDefault(x => x.Name.Equals("deno.exe", StringComparison.OrdinalIgnoreCase));
                            if (e == null) throw new Exception("deno.exe was not in the download");
                            e.ExtractToFile(Path.Combine(dir, "deno.exe"), true);
                        }
                        File.Delete(file);
                    }
                }
                Files.DeleteDirQuietly(tmp);
                // Re-resolving checks the new files; the version cache is cleared so the
                // downloaded yt-dlp is asked afresh.
                Resolve();
                cachedVersion = null;
                List<string> left = Missing();
                // Null means success; otherwise a message, and exceptions become the innermost
                // exception's message.
                return left.Count == 0 ? null : "Still missing: " + string.Join(", ", left);
            } catch (Exception e) {
                Log.Write("setup: " + e);
                return e.GetBaseException().Message;
            } finally { ready.Set(); }
        }

        static async Task Fetch(HttpClient http, string url, string dest, Action<long, long> progress) {
            // Reading headers only lets the body stream straight to disk instead of buffering in
            // memory.
            using (HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header the total is reported as 0.
                long total = resp.Content.Headers.ContentLength ?? 0;
                using (Stream src = await resp.Content.ReadAsStreamAsync())
                using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                    byte[] buf = new byte[65536];
                    long done = 0;
                    int tick = Environment.TickCount;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0) {
                        await dst.WriteAsync(buf, 0, n);
                        done += n;
                        // Progress fires at most every 200 ms, plus once at the end; the int
                        // subtraction stays correct across TickCount wraparound.
                        if (Environment.TickCount - tick > 200) { tick = Environment.TickCount; progress(done, total); }
                    }
                    progress(done, total);
                }
            }
        }

        /// <summary>
        /// Process, user and machine PATH values are searched in that order and the first existing
        /// file wins; entries are unquoted and have %VAR% references expanded, and invalid entries
        /// are skipped.
        /// </summary>
        static string FindOnPath(string exe) {
            var paths = new List<string>();
            foreach (EnvironmentVariableTarget t in new[] {
                EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine }) {
                try {
                    string p = Environment.GetEnvironmentVariable("PATH", t);
                    if (!string.IsNullOrEmpty(p)) paths.AddRange(p.Split(';'));
                } catch {}
            }
            foreach (string raw in paths) {
                try {
                    string d = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
                    if (d.Length == 0) continue;
                    string f = Path.Combine(d, exe);
                    if (File.Exists(f)) return f;
                } catch {}
            }
            return null;
        }

        /// <summary>
        /// Returns the major version from output such as "v22.3.0", or 0 on a non-zero exit,
        /// unexpected output or any exception.
        /// </summary>
        static int NodeMajor(string node) {
            try {
                string o, e;
                if (Proc.Run(node, new[] { "--version" }, 15000, out o, out e) != 0) return 0;
                Match m = Regex.Match(o, @"v(\d+)");
                return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            } catch { return 0; }
        }
    }
}

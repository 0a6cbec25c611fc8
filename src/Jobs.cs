/*
 * Runs an external download engine for links and reports what it does as dictionaries passed to
 * the post callback. Probe starts a one-shot JSON read of a link on a pool thread and posts a
 * single "probe" result. Start registers a download in running and hands it to Run, which builds
 * the arguments and starts the process. Run feeds tagged stdout lines through OnOut and ends in
 * Finish, which gathers the produced files, checks the last one with Verify and posts "done".
 * Probes and downloads are both tracked under the sync lock, so Cancel, CancelProbe and KillAll
 * can find them and kill their processes. Temporary files live in a hidden ".aerograb-temp" folder
 * inside the save directory, with one subfolder per job id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AeroGrab
{
    /// <summary>
    /// running and probes are only read or changed under sync. post is called from pool threads and
    /// from process output callbacks, so messages for different jobs can arrive concurrently.
    /// </summary>
    internal class Jobs
    {
        /// <summary>
        /// Holds state for one probe or download, shared by its worker thread, the process output
        /// callbacks and whoever cancels it. Log and Files are guarded by locking on themselves.
        /// Cancelled is volatile because other threads set it while the worker polls it.
        /// </summary>
        private class Job
        {
            public string Id;
            public string Url;
            public string Dir;
            public string TempDir;
            /// <summary>
            /// Path of the text file the engine appends each final file path to; Finish merges it
            /// with Files.
            /// </summary>
            public string FilesList;
            public Process P;
            public IntPtr JobHandle;
            public volatile bool Cancelled;
            public DateTime StartedUtc;
            public readonly List<string> Files = new List<string>();
            public readonly Queue<string> Log = new Queue<string>();
            public string LastError;
            /// <summary>
            /// Environment.TickCount of the last progress post, used to throttle progress messages
            /// to one per 150 ms.
            /// </summary>
            public int LastPostTick;

            /// <summary>
            /// Keeps only the newest 120 lines: adding a 121st drops the oldest.
            /// </summary>
            public void AddLog(string line)
            {
                lock (Log)
                {
                    Log.Enqueue(line);
                    while (Log.Count > 120) Log.Dequeue();
                }
            }

            public string LogText()
            {
                lock (Log) return string.Join("\n", Log);
            }

            /// <summary>
            /// Terminates the job object first, which ends every process assigned to it and any
            /// processes those started, then kills the process directly as a fallback. Each step
            /// swallows errors, so Kill works on a job that never started or has already exited,
            /// and can be called from several threads.
            /// </summary>
            public void Kill()
            {
                try
                {
                    if (JobHandle != IntPtr.Zero) Native.TerminateJobObject(JobHandle, 1u);
                }
                catch { }

                try
                {
                    if (P != null && !P.HasExited) P.Kill();
                }
                catch { }
            }
        }

        private readonly Engine engine;
        /// <summary>
        /// Receives every outgoing message; it is invoked from background threads, never from the
        /// caller of Probe or Start.
        /// </summary>
        private readonly Action<object> post;
        private readonly object sync = new object();
        /// <summary>
        /// Downloads keyed by job id; probes below are keyed by request id.
        /// </summary>
        private readonly Dictionary<string, Job> running = new Dictionary<string, Job>();
        private readonly Dictionary<string, Job> probes = new Dictionary<string, Job>();

        public Jobs(Engine engine, Action<object> post)
        {
            this.engine = engine;
            this.post = post;
        }

        /// <summary>
        /// A cookies file takes precedence over a browser name, but only if the file exists;
        /// otherwise the browser is used, and with neither the result is empty.
        /// </summary>
        private static IEnumerable<string> CookieArgs(IDictionary<string, object> m)
        {
            string browser = Json.Str(m, "cookiesBrowser");
            string file = Json.Str(m, "cookiesFile");
            if (!string.IsNullOrEmpty(file) && File.Exists(file)) return new[] { "--cookies", file };
            if (!string.IsNullOrEmpty(browser)) return new[] { "--cookies-from-browser", browser };
            return new string[0];
        }

        /* ------------------------------ link probe ------------------------------ */

        public void Probe(Dictionary<string, object> m)
        {
            string reqId = Json.Str(m, "reqId");
            string url = Json.Str(m, "url");
            List<string> extra = Json.StrList(m, "args");

            // Registered before the task starts so CancelProbe can find the probe right away.
            Job job = new Job { Id = reqId, Url = url };
            lock (sync) probes[reqId] = job;

            Task.Run(() =>
            {
                Dictionary<string, object> result = new Dictionary<string, object>
                {
                    { "type", "probe" }, { "reqId", reqId }
                };
                try
                {
                    engine.WaitReady();
                    if (engine.YtDlp == null) throw new Exception("The download engine is missing. Open Settings → Engine → Repair.");

                    List<string> args = engine.BaseArgs();
                    // -J prints the link's info as JSON and --flat-playlist stops the engine from
                    // resolving each playlist entry, which keeps the probe fast.
                    args.AddRange(new[]
                    {
                        "-J", "--flat-playlist", "--extractor-retries", "3", "--socket-timeout", "30"
                    });
                    args.AddRange(CookieArgs(m));
                    args.AddRange(extra);
                    // "--" ends option parsing so the URL is never read as an option, while the
                    // caller's extra args still come before it.
                    args.Add("--");
                    args.Add(url);

                    Process p = Proc.Create(engine.YtDlp, args);
                    job.P = p;
                    // A cancel that arrived before P was set had nothing to kill, so this check
                    // keeps the process from being started at all.
                    if (job.Cancelled) return;
                    p.Start();
                    // Closing stdin means the process can never block waiting for input.
                    try { p.StandardInput.Close(); } catch { }
                    job.JobHandle = Native.CreateKillOnCloseJob();
                    if (job.JobHandle != IntPtr.Zero) Native.AssignProcessToJobObject(job.JobHandle, p.Handle);
                    // Both streams are drained concurrently before waiting, so a full pipe cannot
                    // stall the child while the thread waits for exit.
                    Task<string> so = p.StandardOutput.ReadToEndAsync();
                    Task<string> se = p.StandardError.ReadToEndAsync();
                    // 150000 ms is 2.5 minutes. On timeout the process is killed, and the
                    // unbounded wait then lets the readers reach end of stream.
                    bool exited = p.WaitForExit(150000);
                    if (!exited) job.Kill();
                    p.WaitForExit();
                    string stdout = so.Result;
                    string stderr = se.Result;
                    if (job.Cancelled) return;

                    string json = null;
                    // The last line starting with "{" wins, so progress or warning text mixed into
                    // stdout is ignored.
                    foreach (string line in stdout.Split('\n'))
                    {
                        string t = line.Trim();
                        if (t.StartsWith("{")) json = t;
                    }
                    if (json != null)
                    {
                        result["ok"] = true;
                        result["info"] = json;
                    }
                    else
                    {
                        result["ok"] = false;
                        // exited separates a timeout from a normal failure; only the latter takes
                        // its message from stderr.
                        result["error"] = exited
                            ? (Proc.LastErrorLine(stderr) ?? "Couldn't read that link.")
                            : "Timed out while reading the link.";
                        result["log"] = Proc.Tail(stderr, 40);
                    }
                }
                catch (Exception ex)
                {
                    result["ok"] = false;
                    result["error"] = ex.Message;
                }
                finally
                {
                    // The finally block also runs on the early returns above, so every path closes
                    // the job handle, disposes the process and unregisters the probe.
                    if (job.JobHandle != IntPtr.Zero) Native.CloseHandle(job.JobHandle);
                    job.JobHandle = IntPtr.Zero;
                    try { if (job.P != null) job.P.Dispose(); } catch { }
                    lock (sync) probes.Remove(reqId);
                }
                // A cancelled probe posts nothing, including when it fails after cancellation.
                if (!job.Cancelled) post(result);
            });
        }

        public void CancelProbe(string reqId)
        {
            Job job;
            // A null id is looked up as "" because Dictionary keys cannot be null.
            lock (sync) probes.TryGetValue(reqId ?? "", out job);
            if (job == null) return;
            job.Cancelled = true;
            job.Kill();
        }

        /* ------------------------------ downloads ------------------------------ */

        public void Start(Dictionary<string, object> m)
        {
            Job job = new Job
            {
                Id = Json.Str(m, "jobId"),
                Url = Json.Str(m, "url"),
                Dir = Json.Str(m, "dir"),
            };
            // The id becomes a file name and a folder name, so an id with invalid file-name
            // characters is rejected, as is one with a missing id or url.
            if (string.IsNullOrEmpty(job.Id) || string.IsNullOrEmpty(job.Url) || job.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
            job.FilesList = Path.Combine(engine.DataDir, "jobs", job.Id + ".txt");
            lock (sync)
            {
                // A second Start for an id that is still running is ignored.
                if (running.ContainsKey(job.Id)) return;
                running[job.Id] = job;
            }
            List<string> extra = Json.StrList(m, "args");
            // Cookie options are resolved on the calling thread, so the worker never reads m.
            List<string> cookies = CookieArgs(m).ToList();
            Task.Run(() => Run(job, extra, cookies));
        }

        /// <summary>
        /// Every path here ends in Finish: with -1 when cancelled before launch, with the process
        /// exit code normally, or with -2 and LastError set when an exception is thrown.
        /// </summary>
        private void Run(Job job, List<string> extra, List<string> cookies)
        {
            try
            {
                engine.WaitReady();
                if (engine.YtDlp == null) throw new Exception("The download engine is missing. Open Settings → Engine → Repair.");
                if (job.Cancelled) { Finish(job, -1); return; }

                // An empty dir defaults to an AeroGrab folder under the user's Downloads.
                if (string.IsNullOrEmpty(job.Dir)) job.Dir = Path.Combine(Native.DownloadsFolder(), "AeroGrab");
                try
                {
                    Directory.CreateDirectory(job.Dir);
                }
                catch (Exception ex)
                {
                    throw new Exception("Can't use the save folder (" + job.Dir + "): " + ex.Message);
                }
                string tempRoot = Path.Combine(job.Dir, ".aerograb-temp");
                Directory.CreateDirectory(tempRoot);
                // Hiding the temp root is best effort; failure does not stop the download.
                try { File.SetAttributes(tempRoot, File.GetAttributes(tempRoot) | FileAttributes.Hidden); } catch { }
                job.TempDir = Path.Combine(tempRoot, job.Id);
                Directory.CreateDirectory(job.TempDir);
                Directory.CreateDirectory(Path.GetDirectoryName(job.FilesList));
                // Removes a list left by an earlier run with the same id, so Finish does not
                // report old files.
                try { File.Delete(job.FilesList); } catch { }

                List<string> args = engine.BaseArgs();
                // --newline puts each progress update on its own line for line-based reading. The
                // templates tag lines with AGP| (download progress), AGPP| (post-processing),
                // AGFMT| (chosen format, before download) and AGFILE| (final path after move),
                // which OnOut splits on '|'. The list path is itself an output template, so a
                // literal % is doubled.
                args.AddRange(new[]
                {
                    "--newline", "--progress", "--no-mtime",
                    "--concurrent-fragments", "4",
                    "--retries", "10", "--fragment-retries", "10", "--extractor-retries", "3", "--file-access-retries", "10",
                    "--socket-timeout", "30",
                    "--progress-template", "download:AGP|%(progress.status)s|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s|%(progress.fragment_index)s|%(progress.fragment_count)s|%(info.format_id)s|%(info.vcodec)s",
                    "--progress-template", "postprocess:AGPP|%(progress.status)s|%(progress.postprocessor)s",
                    "--print", "before_dl:AGFMT|%(format_id)s|%(width)s|%(height)s|%(fps)s|%(vcodec)s|%(acodec)s|%(ext)s|%(dynamic_range)s|%(thumbnail)s|%(title)s",
                    "--print", "after_move:AGFILE|%(filepath)s",
                    "--print-to-file", "after_move:%(filepath)s", job.FilesList.Replace("%", "%%"),
                    "-P", job.Dir,
                    "-P", "temp:" + job.TempDir,
                });
                args.AddRange(cookies);
                args.AddRange(extra);
                args.Add("--");
                args.Add(job.Url);

                Process p = Proc.Create(engine.YtDlp, args);
                job.P = p;
                // Handlers are attached before Start so no output line is missed.
                p.OutputDataReceived += (s, e) => OnOut(job, e.Data);
                p.ErrorDataReceived += (s, e) => OnErr(job, e.Data);

                job.StartedUtc = DateTime.UtcNow;
                p.Start();
                try { p.StandardInput.Close(); } catch { }
                job.JobHandle = Native.CreateKillOnCloseJob();
                if (job.JobHandle != IntPtr.Zero) Native.AssignProcessToJobObject(job.JobHandle, p.Handle);
                // A Cancel that arrived before P or JobHandle existed only set the flag;
                // rechecking here kills the process that was just started.
                if (job.Cancelled) job.Kill();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                post(new Dictionary<string, object> { { "type", "started" }, { "jobId", job.Id } });

                // With asynchronous reads, the parameterless WaitForExit also waits for the output
                // handlers to drain, so Files is complete when Finish runs.
                p.WaitForExit();
                Finish(job, p.ExitCode);
            }
            catch (Exception ex)
            {
                job.LastError = ex.Message;
                Log.Write("job " + job.Id + ": " + ex);
                Finish(job, -2);
            }
        }

        /// <summary>
        /// Dispatches each stdout line by its tag; a null line marks end of stream.
        /// </summary>
        private void OnOut(Job job, string line)
        {
            if (line == null) return;
            if (line.StartsWith("AGP|", StringComparison.Ordinal))
            {
                string[] p = line.Split('|');
                // Fields are 1 status, 2 downloaded, 3 total, 4 estimate, 5 speed, 6 eta, 7
                // fragment index, 8 fragment count, 9 format id and 10 video codec; fields after
                // index 10 are ignored.
                if (p.Length < 11) return;
                bool final = p[1] == "finished";
                int now = Environment.TickCount;
                // The unchecked difference stays correct across TickCount wraparound. With a last
                // post at 1000 and now at 1100, 100 < 150, so the line is dropped; a "finished"
                // status is always posted.
                if (!final && unchecked(now - job.LastPostTick) < 150) return;
                job.LastPostTick = now;
                post(new Dictionary<string, object>
                {
                    { "type", "progress" },
                    { "jobId", job.Id },
                    { "status", p[1] },
                    { "done", N(p[2]) },
                    { "total", N(p[3]) },
                    { "estimate", N(p[4]) },
                    { "speed", N(p[5]) },
                    { "eta", N(p[6]) },
                    { "frag", N(p[7]) },
                    { "frags", N(p[8]) },
                    { "fmt", p[9] },
                    { "vcodec", p[10] },
                });
            }
            else if (line.StartsWith("AGPP|", StringComparison.Ordinal))
            {
                string[] p = line.Split('|');
                if (p.Length < 3) return;
                post(new Dictionary<string, object>
                {
                    { "type", "pp" },
                    { "jobId", job.Id },
                    { "status", p[1] },
                    { "name", p[2] },
                });
            }
            else if (line.StartsWith("AGFMT|", StringComparison.Ordinal))
            {
                // Splitting into at most 11 parts keeps any '|' inside the title, which is the
                // last field. A thumbnail of "NA" is sent as null.
                string[] p = line.Split(new[] { '|' }, 11);
                if (p.Length < 11) return;
                post(new Dictionary<string, object>
                {
                    { "type", "format" },
                    { "jobId", job.Id },
                    { "fmt", p[1] },
                    { "width", N(p[2]) },
                    { "height", N(p[3]) },
                    { "fps", N(p[4]) },
                    { "vcodec", p[5] },
                    { "acodec", p[6] },
                    { "ext", p[7] },
                    { "dynamicRange", p[8] },
                    { "thumbnail", p[9] == "NA" ? null : p[9] },
                    { "title", p[10] },
                });
            }
            else if (line.StartsWith("AGFILE|", StringComparison.Ordinal))
            {
                // 7 is the length of "AGFILE|".
                string f = line.Substring(7).Trim();
                if (f.Length > 0) lock (job.Files) job.Files.Add(f);
            }
            else if (line.Trim().Length > 0)
            {
                // Untagged, non-blank stdout is kept for the failure log.
                job.AddLog(line);
            }
        }

        private void OnErr(Job job, string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            job.AddLog(line);
            // The most recent "ERROR:" line becomes LastError; 6 is the length of "ERROR:".
            if (line.StartsWith("ERROR:", StringComparison.Ordinal)) job.LastError = line.Substring(6).Trim();
        }

        /// <summary>
        /// "NA" and "None" are the engine's empty placeholders and become null. Parsing uses the
        /// invariant culture so "1.5" reads the same in any locale: "2048.0" gives 2048.0 and "abc"
        /// gives null.
        /// </summary>
        private static object N(string s)
        {
            if (s == null || s == "NA" || s == "None") return null;
            double d;
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return null;
            return d;
        }

        private void Finish(Job job, int exitCode)
        {
            // Removing the entry first allows the same id to be started or discarded again.
            lock (sync) running.Remove(job.Id);
            if (job.JobHandle != IntPtr.Zero) { Native.CloseHandle(job.JobHandle); job.JobHandle = IntPtr.Zero; }
            try { if (job.P != null) job.P.Dispose(); } catch { }

            Dictionary<string, object> res = new Dictionary<string, object> { { "type", "done" }, { "jobId", job.Id } };

            // A cancelled job leaves no files behind. The shared temp root is removed only if it
            // is empty, since other jobs may still use it.
            if (job.Cancelled)
            {
                Files.DeleteDirQuietly(job.TempDir);
                // The ?? covers a job cancelled before its save folder was chosen.
                Files.DeleteIfEmpty(Path.Combine(job.Dir ?? "", ".aerograb-temp"));
                res["cancelled"] = true;
                post(res);
                return;
            }

            List<string> paths = new List<string>();
            try
            {
                // A leading byte-order mark and blank lines are stripped from the list file.
                if (File.Exists(job.FilesList))
                    paths.AddRange(File.ReadAllLines(job.FilesList, Encoding.UTF8).Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0));
            }
            catch (Exception ex) { Log.Write("read files list: " + ex.Message); }
            lock (job.Files) paths.AddRange(job.Files);
            // Paths that no longer exist are dropped, and case-insensitive duplicates keep their
            // first occurrence.
            paths = paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            try { File.Delete(job.FilesList); } catch { }

            // Success needs exit code 0 and at least one existing file; the last path is reported
            // as the main file.
            if (exitCode == 0 && paths.Count > 0)
            {
                res["ok"] = true;
                string f = paths[paths.Count - 1];
                res["file"] = f;
                res["files"] = paths;
                try { res["size"] = new FileInfo(f).Length; } catch { }
                res["verify"] = Verify(f);
                Files.DeleteDirQuietly(job.TempDir);
                Files.DeleteIfEmpty(Path.Combine(job.Dir, ".aerograb-temp"));
            }
            else
            {
                res["ok"] = false;
                // LastError wins; otherwise the message depends on whether the exit code was 0.
                // The -1 and -2 codes count as unexpected stops.
                res["error"] = job.LastError ?? (exitCode == 0 ? "Finished, but no file was produced." : "The download stopped unexpectedly.");
                res["log"] = job.LogText();
            }
            post(res);
        }

        /// <summary>
        /// Runs ffprobe with a 30-second limit. It returns null when there is no ffprobe, a
        /// non-zero exit, empty output or any exception. Otherwise it summarizes the first
        /// non-cover video stream, the first audio stream, cover art and subtitle flags, and
        /// container data.
        /// </summary>
        private Dictionary<string, object> Verify(string file)
        {
            try
            {
                if (engine.FfprobePath == null) return null;
                string sout, serr;
                int code = Proc.Run(engine.FfprobePath, new[]
                {
                    "-v", "error", "-print_format", "json",
                    "-show_entries", "format=duration,size,bit_rate,format_name:stream=codec_type,codec_name,width,height,avg_frame_rate,r_frame_rate,bit_rate,sample_rate,channels,color_transfer:stream_disposition=attached_pic",
                    file
                }, 30000, out sout, out serr);
                if (code != 0 || string.IsNullOrWhiteSpace(sout)) return null;
                Dictionary<string, object> root = Json.Read(sout);
                Dictionary<string, object> v = new Dictionary<string, object>();
                System.Collections.ArrayList streams = root.ContainsKey("streams") ? root["streams"] as System.Collections.ArrayList : null;
                if (streams != null)
                {
                    foreach (object o in streams)
                    {
                        Dictionary<string, object> s = o as Dictionary<string, object>;
                        if (s == null) continue;
                        string type = Json.Str(s, "codec_type");
                        bool cover = false;
                        Dictionary<string, object> disp = s.ContainsKey("disposition") ? s["disposition"] as Dictionary<string, object> : null;
                        // Embedded cover images appear as video streams flagged attached_pic, so
                        // they are kept out of the video summary.
                        if (disp != null && Json.Num(disp, "attached_pic", 0) == 1) cover = true;
                        if (type == "video" && !cover && !v.ContainsKey("vcodec"))
                        {
                            v["vcodec"] = Json.Str(s, "codec_name");
                            v["width"] = Json.Num(s, "width", 0);
                            v["height"] = Json.Num(s, "height", 0);
                            // avg_frame_rate is preferred; r_frame_rate is used only when it
                            // yields null.
                            v["fps"] = Rate(Json.Str(s, "avg_frame_rate")) ?? Rate(Json.Str(s, "r_frame_rate"));
                            string ct = Json.Str(s, "color_transfer") ?? "";
                            // smpte2084 (PQ) and arib-std-b67 (HLG) are the HDR transfer
                            // characteristics.
                            v["hdr"] = ct == "smpte2084" || ct == "arib-std-b67";
                        }
                        else if (type == "video" && cover)
                        {
                            v["cover"] = true;
                        }
                        else if (type == "audio" && !v.ContainsKey("acodec"))
                        {
                            v["acodec"] = Json.Str(s, "codec_name");
                            v["sampleRate"] = Json.Num(s, "sample_rate", 0);
                            v["channels"] = Json.Num(s, "channels", 0);
                            v["abr"] = Json.Num(s, "bit_rate", 0);
                        }
                        else if (type == "subtitle")
                        {
                            v["subs"] = true;
                        }
                    }
                }
                Dictionary<string, object> f = root.ContainsKey("format") ? root["format"] as Dictionary<string, object> : null;
                if (f != null)
                {
                    v["duration"] = Json.Num(f, "duration", 0);
                    v["bitrate"] = Json.Num(f, "bit_rate", 0);
                    v["container"] = Json.Str(f, "format_name");
                }
                return v;
            }
            catch (Exception ex)
            {
                Log.Write("verify: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns a fraction into frames per second rounded to 2 places: "30000/1001" gives 29.97,
        /// "25" gives 25, and "0/0", zero parts or unparsable text give null.
        /// </summary>
        private static object Rate(string r)
        {
            if (string.IsNullOrEmpty(r) || r == "0/0") return null;
            string[] p = r.Split('/');
            double a, b = 1;
            if (!double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a)) return null;
            if (p.Length > 1 && !double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b)) return null;
            if (b == 0 || a == 0) return null;
            return Math.Round(a / b, 2);
        }

        /* ------------------------------ controls ------------------------------ */

        public void Cancel(string jobId)
        {
            // The flag is set before Kill, so Run and Finish report this job as cancelled rather
            // than failed.
            Job job;
            lock (sync) running.TryGetValue(jobId ?? "", out job);
            if (job == null) return;
            job.Cancelled = true;
            job.Kill();
        }

        public void Discard(string jobId, string dir)
        {
            // The same id checks as Start ensure the id names a single folder under the temp root.
            if (string.IsNullOrEmpty(jobId) || string.IsNullOrEmpty(dir) || jobId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
            // The temp folder of a running job is never deleted.
            lock (sync) { if (running.ContainsKey(jobId)) return; }
            Task.Run(() =>
            {
                string root = Path.Combine(dir, ".aerograb-temp");
                Files.DeleteDirQuietly(Path.Combine(root, jobId));
                Files.DeleteIfEmpty(root);
            });
        }

        /// <summary>
        /// Counts downloads only; probes are not included.
        /// </summary>
        public int RunningCount { get { lock (sync) return running.Count; } }

        public void KillAll()
        {
            List<Job> all;
            // The snapshot is taken under the lock, and the processes are killed outside it.
            // Cancelled is not set, so these jobs post their usual results, which will be
            // failures, rather than cancellations.
            lock (sync) all = running.Values.Concat(probes.Values).ToList();
            foreach (Job j in all) j.Kill();
        }
    }
}

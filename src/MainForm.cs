/*
 * Runs a WinForms window whose whole interface is a local HTML page in WebView2, and connects that
 * page to the download engine, the job runner and the phone server. The page sends JSON messages
 * with a "cmd" field, which OnMessage parses and Dispatch routes. Replies go back through Post
 * from any thread, which marshals onto the UI thread before handing them to WebView2. AskPage lets
 * the phone server send the page a question and await an answer matched by id through the asks
 * table. The form also offers URLs found on the clipboard, and saves and restores its bounds in a
 * small text file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AeroGrab
{
    // The window: a WebView2 filling it; the whole interface is a local HTML page.
    public class MainForm : Form
    {
        private const string Host = "aerograb.example";
        private static readonly Regex UrlRx = new Regex(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase);

        private readonly WebView2 web;
        private readonly Engine engine;
        private readonly Jobs jobs;
        private readonly PhoneServer phone;
        /// <summary>
        /// Set only by the page's "init" command; until then CheckClipboard and AskPage do nothing.
        /// </summary>
        private bool pageReady;
        /// <summary>
        /// Set even when the text holds no URL, so the same text isn't scanned again on every
        /// activation.
        /// </summary>
        private string lastClipboard;                         // what we last offered from the clipboard
        /// <summary>
        /// Pending AskPage requests keyed by id; an entry leaves either on a matching "remoteReply"
        /// or on timeout, whichever comes first.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>> asks =
            new ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>>();

        public MainForm()
        {
            Text = "AeroGrab";
            engine = new Engine();
            // Jobs reports progress to the page through Post, and the phone server queries the
            // page through AskPage.
            jobs = new Jobs(engine, Post);
            phone = new PhoneServer(engine, AskPage);

            // Sizes are given in 96-DPI units and scaled, so 1080 x 820 becomes 1620 x 1230 pixels
            // on a 150% display (144 DPI).
            float dpi; using (Graphics g = CreateGraphics()) dpi = g.DpiX / 96f;
            ClientSize = new Size((int)(1080 * dpi), (int)(820 * dpi));
            MinimumSize = new Size((int)(760 * dpi), (int)(600 * dpi));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(0xC4, 0xEA, 0xFB);

            // Uses the executable's own icon; any failure keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Must run after engine is created, because WindowFile is built from engine.DataDir.
            RestoreWindow();

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(web);

            // The WebView is set up on Load; the handler returns at its first await, so the form
            // shows while initialisation continues.
            Load += async (sender, args) => await InitWebView();
            // Passes force false, so activating the window only offers clipboard text that differs
            // from the last text checked.
            Activated += (sender, args) => CheckClipboard(false);
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Holds "x,y,width,height", with ",max" appended when the window was closed maximised.
        /// </summary>
        private string WindowFile => Path.Combine(engine.DataDir, "window.txt");

        private void RestoreWindow()
        {
            try
            {
                // A missing file, fewer than four fields or a non-number throws into the empty
                // catch, leaving the centred default.
                string[] p = File.ReadAllText(WindowFile).Split(',');
                var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                if (r.Width < 300 || r.Height < 300) return;
                // Tests only a 60-pixel band at the top edge, so a window whose top lies off every
                // screen's working area is rejected even if its lower part would be visible.
                bool onScreen = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(r.X, r.Y, r.Width, 60)));
                if (!onScreen) return;
                // Manual start position is required, or the form would re-centre and ignore
                // Bounds.
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
                // Bounds is set first, so un-maximising returns to the saved size.
                if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Asks only when the user closes the window; other close reasons skip the prompt.
            if (jobs.RunningCount > 0 && e.CloseReason == CloseReason.UserClosing)
            {
                // The default button is No, so pressing Enter keeps the window open.
                if (MessageBox.Show(this, "Downloads are still running. Quit anyway?\n\nUnfinished downloads can be resumed next time with Retry.",
                        "AeroGrab", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            try
            {
                // When maximised or minimised, RestoreBounds gives the normal rectangle, so the
                // file never stores the maximised size.
                Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllText(WindowFile, $"{r.X},{r.Y},{r.Width},{r.Height}" + (WindowState == FormWindowState.Maximized ? ",max" : ""));
            }
            catch { }
            jobs.KillAll();
            // Passes persist false, unlike the page's phoneMode off, which passes true; "init"
            // restarts the server when phone.Enabled is still set.
            phone.Stop(persist: false);
        }

        protected override void WndProc(ref Message m)
        {
            // Restores from minimised and brings the window forward, then lets the base class
            // process the message as usual.
            if (m.Msg == Native.WM_SHOWME)
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
            }
            base.WndProc(ref m);
        }

        // ===================================================================== WebView2

        private async Task InitWebView()
        {
            string ui = Embedded.UiFolder(engine.AppDir, engine.DataDir);
            Embedded.PrepareLoader(engine.AppDir, engine.DataDir);
            // Without index.html there is nothing to show, so the user is told and the form
            // closes.
            if (!File.Exists(Path.Combine(ui, "index.html")))
            {
                MessageBox.Show("AeroGrab's \"ui\" folder is missing.\nKeep AeroGrab.exe together with the files it came with.",
                    "AeroGrab", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            try
            {
                // A null browser folder uses the installed WebView2 Runtime; the profile is kept
                // under DataDir\WebView2.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(engine.DataDir, "WebView2"),
                    new CoreWebView2EnvironmentOptions { AllowSingleSignOnUsingOSPrimaryAccount = false });
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("AeroGrab needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC.\n\n" +
                                "It comes with Windows 11 and most Windows 10 PCs. Install it from Microsoft's " +
                                "\"WebView2 Runtime\" download page, then open AeroGrab again.",
                    "AeroGrab", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show("AeroGrab couldn't start its window:\n" + e.Message, "AeroGrab", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            CoreWebView2 cw = web.CoreWebView2;
            CoreWebView2Settings st = cw.Settings;
            // DevTools are enabled only when AEROGRAB_DEVTOOLS is exactly "1".
            st.AreDevToolsEnabled = Environment.GetEnvironmentVariable("AEROGRAB_DEVTOOLS") == "1";
            st.IsStatusBarEnabled = false;
            st.IsZoomControlEnabled = false;
            st.AreBrowserAcceleratorKeysEnabled = false;
            st.IsSwipeNavigationEnabled = false;
            st.IsPinchZoomEnabled = false;
            st.IsGeneralAutofillEnabled = false;
            st.IsPasswordAutosaveEnabled = false;

            // The page is served from the ui folder under a fake host name, and the navigation
            // filter below accepts only that host.
            cw.SetVirtualHostNameToFolderMapping(Host, ui, CoreWebView2HostResourceAccessKind.Allow);
            // Every message from the page arrives through OnMessage.
            cw.WebMessageReceived += OnMessage;
            cw.NavigationStarting += (o, e) =>
            {
                // Our own page stays put. Anything else is somebody's website - hand it to the browser.
                if (e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) return;
                e.Cancel = true;
                if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    Post(new Dictionary<string, object> { ["type"] = "dropUrl", ["url"] = e.Uri });
            };
            // New windows are never created; the URL goes to OpenExternal, which drops anything
            // that isn't http or https.
            cw.NewWindowRequested += (o, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // An empty page title falls back to the app name.
            cw.DocumentTitleChanged += (o, e) => { try { Text = string.IsNullOrEmpty(cw.DocumentTitle) ? "AeroGrab" : cw.DocumentTitle; } catch { } };
            cw.ContextMenuRequested += (o, e) =>
            {
                // Keep cut/copy/paste on fields and selections; drop the rest.
                if (!e.ContextMenuTarget.IsEditable && !e.ContextMenuTarget.HasSelection) { e.Handled = true; return; }
                var keep = new HashSet<string> { "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "undo", "redo", "emoji", "other" };
                // Runs backwards so that RemoveAt doesn't shift items not yet visited.
                for (int i = e.MenuItems.Count - 1; i >= 0; i--)
                {
                    CoreWebView2ContextMenuItem item = e.MenuItems[i];
                    // Separators are always kept, even when the items around them are removed.
                    if (item.Kind != CoreWebView2ContextMenuItemKind.Separator && !keep.Contains(item.Name))
                        e.MenuItems.RemoveAt(i);
                }
            };
            cw.ProcessFailed += (o, e) =>
            {
                // If the page's own process dies, reload it rather than leaving a dead window.
                Log.Write("webview process failed: " + e.ProcessFailedKind);
                // Only render-process exits or hangs trigger a reload; other failure kinds are
                // only logged.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    try { cw.Reload(); } catch { }
                }
            };

            cw.Navigate("https://" + Host + "/index.html");
        }

        // Called on any thread; the page only listens on the UI thread, so marshal first.
        public void Post(object msg)
        {
            // Messages posted after the form is disposed are dropped.
            if (IsDisposed) return;
            string json;
            // Serialisation happens on the caller's thread; a failure is logged and the message is
            // lost.
            try { json = Json.Write(msg); } catch (Exception e) { Log.Write("serialize: " + e.Message); return; }
            if (InvokeRequired)
            {
                // BeginInvoke queues the send without waiting, and a failure to queue is ignored.
                try { BeginInvoke(new Action(() => PostNow(json))); } catch { }
            }
            else PostNow(json);
        }

        private void PostNow(string json)
        {
            // Messages sent before CoreWebView2 exists are silently dropped.
            try { if (web != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json); }
            catch (Exception e) { Log.Write("post: " + e.Message); }
        }

        private static Dictionary<string, object> Msg(string type, params object[] kv)
        {
            var d = new Dictionary<string, object> { ["type"] = type };
            // Reads arguments as key/value pairs, so Msg("setup","stage",s,"done",d) gives
            // {type:setup, stage:s, done:d}; an unpaired trailing argument is ignored.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        // ===================================================================== messages from the page

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            // A message that isn't a string, or isn't valid JSON, is ignored.
            try { m = Json.Read(e.TryGetWebMessageAsString()); } catch { return; }
            string cmd = Json.Str(m, "cmd");
            // A command that throws is logged and reported to the page as hostError; an unknown
            // cmd falls through the switch and does nothing.
            try { Dispatch(cmd, m); }
            catch (Exception x) { Log.Write("cmd " + cmd + ": " + x); Post(Msg("hostError", "cmd", cmd, "message", x.Message)); }
        }

        private void Dispatch(string cmd, Dictionary<string, object> m)
        {
            switch (cmd)
            {
                case "init":
                    pageReady = true;
                    Post(Msg("init",
                        "version", Application.ProductVersion,
                        "defaultDir", Path.Combine(Native.DownloadsFolder(), "AeroGrab"),
                        "missing", engine.Missing(),
                        "updateDue", engine.UpdateDue(20)));
                    // Engine status is gathered off the UI thread and posted when ready.
                    Task.Run(() => Post(engine.Status()));
                    CheckClipboard(true);
                    // Turn phone mode back on if it was on when the app was last closed.
                    Task.Run(() => { if (phone.Enabled && !phone.Running) phone.Start(); Post(phone.Status()); });
                    break;

                case "remoteReply":
                    // A reply whose id already timed out fails TryRemove and is dropped; missing
                    // or non-dictionary data becomes an empty dictionary, so AskPage returns null
                    // only on timeout.
                    if (asks.TryRemove(Json.Str(m, "id") ?? "", out TaskCompletionSource<Dictionary<string, object>> ask))
                        ask.TrySetResult((m.ContainsKey("data") ? m["data"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>());
                    break;

                case "phoneMode":
                {
                    bool on = Json.Bool(m, "enabled");
                    // The flag is read before the background task starts, and the status is posted
                    // once start or stop has finished.
                    Task.Run(() =>
                    {
                        if (on) phone.Start(); else phone.Stop(persist: true);
                        Post(phone.Status());
                    });
                    break;
                }
                case "phoneStatus":
                    Task.Run(() => Post(phone.Status()));
                    break;
                case "phoneForget":
                    // Issues a new token, then posts the updated status.
                    Task.Run(() => { phone.NewToken(); Post(phone.Status()); });
                    break;

                case "phoneNetwork":
                    Task.Run(() => Post(Msg("phoneNetwork", "category", NetworkCategory())));
                    break;
                case "openNetworkSettings":
                    // Opens the Windows network status page through its ms-settings URI.
                    Shell("ms-settings:network-status", null);
                    break;

                case "probe":
                    jobs.Probe(m);
                    break;
                case "cancelProbe":
                    jobs.CancelProbe(Json.Str(m, "reqId"));
                    break;
                case "download":
                    jobs.Start(m);
                    break;
                case "cancel":
                    jobs.Cancel(Json.Str(m, "jobId"));
                    break;
                case "discard":
                    jobs.Discard(Json.Str(m, "jobId"), Json.Str(m, "dir"));
                    break;

                case "engineStatus":
                    Task.Run(() => Post(engine.Status()));
                    break;
                case "updateEngine":
                {
                    // The message fields are read here on the UI thread, before the background
                    // work begins.
                    string channel = Json.Str(m, "channel"), reqId = Json.Str(m, "reqId");
                    bool force = Json.Bool(m, "force");
                    // The page is told at once that an update has started, before the slow work
                    // begins.
                    Post(Msg("engineUpdating"));
                    Task.Run(() =>
                    {
                        Dictionary<string, object> r;
                        try { r = engine.Update(channel, force); }
                        catch (Exception e) { Log.Write("update: " + e); r = Msg("engineUpdate", "ok", false, "changed", false, "message", e.Message); }
                        r["reqId"] = reqId;
                        Post(r);
                        try { Post(engine.Status()); } catch { }
                    });
                    break;
                }
                case "setupEngine":
                    Task.Run(async () =>
                    {
                        // Each progress callback posts a "setup" message with the stage and its
                        // done and total counts.
                        string err = await engine.Setup((stage, done, total) => Post(Msg("setup", "stage", stage, "done", done, "total", total)));
                        // A null error string means setup succeeded.
                        Post(Msg("setupDone", "ok", err == null, "error", err));
                        Post(engine.Status());
                    });
                    break;

                case "openFile":
                    Shell(Json.Str(m, "path"), null);
                    break;
                case "showInFolder":
                {
                    string p = Json.Str(m, "path");
                    // An existing file is selected in Explorer; otherwise its parent folder is
                    // opened if that folder exists.
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) Process.Start("explorer.exe", "/select," + Proc.Quote(p));
                    else if (!string.IsNullOrEmpty(p) && Directory.Exists(Path.GetDirectoryName(p))) Shell(Path.GetDirectoryName(p), null);
                    break;
                }
                case "openFolder":
                {
                    string p = Json.Str(m, "path");
                    // Creates the folder first so a new save folder can be opened; creation errors
                    // are ignored and the open is still tried.
                    if (!string.IsNullOrEmpty(p)) { try { Directory.CreateDirectory(p); } catch { } Shell(p, null); }
                    break;
                }
                case "openUrl":
                    OpenExternal(Json.Str(m, "url"));
                    break;

                case "pickFolder":
                {
                    string current = Json.Str(m, "current");
                    // Queued on the UI thread, so the folder dialog opens after this message
                    // handler has returned.
                    BeginInvoke(new Action(() =>
                    {
                        string chosen = Native.PickFolder(Handle, "Choose where AeroGrab saves downloads", current);
                        Post(Msg("folderPicked", "path", chosen));
                    }));
                    break;
                }
                case "pickCookies":
                    BeginInvoke(new Action(() =>
                    {
                        using (var dlg = new OpenFileDialog { Title = "Choose a cookies.txt file", Filter = "Cookies file (*.txt)|*.txt|All files (*.*)|*.*", CheckFileExists = true })
                            Post(Msg("cookiesPicked", "path", dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null));
                    }));
                    break;

                case "readClipboard":
                    CheckClipboard(true, explicitRead: true);
                    break;
                case "checkFiles":
                {
                    var paths = Json.StrList(m, "paths");
                    Task.Run(() =>
                    {
                        var exists = new Dictionary<string, object>();
                        foreach (string p in paths.Distinct())
                        {
                            // Duplicate paths are checked once, and a path that throws is reported
                            // as missing.
                            try { exists[p] = File.Exists(p); } catch { exists[p] = false; }
                        }
                        Post(Msg("filesChecked", "exists", exists));
                    });
                    break;
                }
                case "taskbar":
                    Native.SetTaskbar(Handle, Json.Str(m, "state"), Json.Num(m, "value", 0));
                    break;
                case "attention":
                    // Flashes the taskbar only when the window doesn't have focus.
                    if (!ContainsFocus) Native.Flash(Handle);
                    break;

                case "log":
                    Log.Write("ui: " + Json.Str(m, "text"));
                    break;
            }
        }

        // ----- phone mode

        // Ask the page something and wait for the answer. Null if the window is gone or nobody answers.
        private async Task<Dictionary<string, object>> AskPage(Dictionary<string, object> request, int timeoutMs)
        {
            // Returns null before the page has sent "init" or after the form is disposed.
            if (!pageReady || IsDisposed) return null;
            string id = Guid.NewGuid().ToString("N");
            // Replies are completed on the UI thread in Dispatch; asynchronous continuations keep
            // the waiting code from running inline there.
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before posting, so even a very fast reply finds its entry.
            asks[id] = tcs;
            var msg = new Dictionary<string, object>(request) { ["type"] = "remote", ["id"] = id };
            Post(msg);
            Task timeout = Task.Delay(timeoutMs);
            // Result doesn't block here, because the task has already completed when it wins
            // WhenAny.
            if (await Task.WhenAny(tcs.Task, timeout).ConfigureAwait(false) == tcs.Task) return tcs.Task.Result;
            // Removed on timeout, so a late reply is discarded by the remoteReply case.
            asks.TryRemove(id, out _);
            return null;
        }

        // Windows' own label for this Wi-Fi / Ethernet connection: Public, Private or DomainAuthenticated.
        private static string NetworkCategory()
        {
            try
            {
                // Waits up to 20 seconds; two connected profiles come back comma-joined, for
                // example "Private,Public".
                Proc.Run("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-Command",
                    "(Get-NetConnectionProfile | Where-Object { $_.IPv4Connectivity -ne 'Disconnected' }).NetworkCategory -join ','" }, 20_000, out string o, out _);
                // Any failure, or no output, gives an empty string.
                return (o ?? "").Trim();
            }
            catch { return ""; }
        }

        // ----- clipboard

        // explicitRead = the user clicked Paste, so always read the clipboard even if it's empty or long.
        private void CheckClipboard(bool force, bool explicitRead = false)
        {
            if (!pageReady) return;
            string text = null;
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
            // A paste request posts the raw text, even empty or long, and leaves lastClipboard
            // unchanged.
            if (explicitRead) { Post(Msg("clipboardText", "text", text ?? "")); return; }
            // Empty text or text over 20000 characters is not scanned.
            if (string.IsNullOrEmpty(text) || text.Length > 20000) return;
            if (!force && text == lastClipboard) return;
            lastClipboard = text;
            // Offers at most 200 distinct URLs, in order of first appearance.
            var urls = UrlRx.Matches(text).Cast<Match>().Select(x => x.Value).Distinct().Take(200).ToList();
            if (urls.Count > 0) Post(Msg("clipboard", "urls", urls));
        }

        // ----- opening things

        private static void Shell(string target, string args)
        {
            if (string.IsNullOrEmpty(target)) return;
            // Shell execution opens files, folders and URLs with their associated handler;
            // failures are only logged.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, Arguments = args ?? "" }); }
            catch (Exception e) { Log.Write("shell " + target + ": " + e.Message); }
        }

        // Links from the page itself, and anything that slips past it, only ever open in the browser.
        private static void OpenExternal(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Anything other than http or https, such as file: or javascript: addresses, is
            // ignored.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            Shell(url, null);
        }
    }
}

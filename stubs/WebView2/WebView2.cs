// STAND-IN for the WebView2 renderer (the Microsoft.Web.WebView2 package and the Edge runtime),
// which can't run on Linux. Only the types and members src/MainForm.cs uses. Built in only with
// -p:WebView2Stub=true. It does the renderer's part for this program: the folder mapped with
// SetVirtualHostNameToFolderMapping is served on http://127.0.0.1:<port>/ (port from the
// AEROGRAB_PAGE_PORT environment variable, else a free one; the address is printed and shown in
// the window), so any browser shows the page. Each served HTML page gets /__bridge.js, a
// window.chrome.webview whose postMessage raises WebMessageReceived and whose "message" listeners
// get what PostWebMessageAsJson sends (over server-sent events). Events are raised on the
// window's UI thread. Events a browser can't report through it (context menu, process failure,
// new window) are declared and never raised.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly Label address = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 12f) };

        public WebView2() { Controls.Add(address); address.Text = "Starting…"; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            // The environment argument is ignored and the call completes at once, unlike WebView2,
            // which starts a browser process with that environment asynchronously.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, url => address.Text = "This window's page is served at\n\n" + url + "\n\nOpen it in a browser.");
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            // All arguments are ignored and no runtime check is made, so
            // WebView2RuntimeNotFoundException is never thrown here, unlike WebView2, which throws
            // it when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions {
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class WebView2RuntimeNotFoundException : Exception { }

    /// <summary>
    /// These settings are stored but change nothing here, unlike WebView2, where each one alters
    /// the browser's behaviour.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string json;
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { this.json = json; }

        // The page posted a string: that string; anything else throws, as the real one does.
        public string TryGetWebMessageAsString() {
            string s = new JavaScriptSerializer().DeserializeObject(json) as string;
            if (s == null) throw new ArgumentException("The message posted is not a string.");
            return s;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuTarget {
        public bool IsEditable { get; internal set; }
        public bool HasSelection { get; internal set; }
    }

    public class CoreWebView2ContextMenuItem {
        public CoreWebView2ContextMenuItemKind Kind { get; internal set; }
        public string Name { get; internal set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs {
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; internal set; }
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2 {
        const string Bridge = @"(function () {
  var listeners = [], queue = [], open = false, chain = Promise.resolve();
  function send(path, body) { chain = chain.then(function () { return fetch(path, {method: 'POST', body: body}); }).catch(function () {}); return chain; }
  function navigate(url) { send('/__navigate', url); }
  var es = new EventSource('/__events');
  es.onopen = function () { open = true; queue.splice(0).forEach(function (b) { send('/__message', b); }); };
  es.onmessage = function (e) { var ev = {data: JSON.parse(e.data)}; listeners.slice().forEach(function (f) { f(ev); }); };
  es.addEventListener('reload', function () { location.reload(); });
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (m) { var b = JSON.stringify(m); if (open) send('/__message', b); else queue.push(b); },
    addEventListener: function (t, f) { if (t === 'message') listeners.push(f); },
    removeEventListener: function (t, f) { listeners = listeners.filter(function (x) { return x !== f; }); }
  };
  // What the renderer reports as navigations: a followed link that leaves the page, a dropped link.
  document.addEventListener('click', function (e) {
    var a = e.target.closest && e.target.closest('a[href]');
    if (!a || e.defaultPrevented || a.origin === location.origin) return;
    e.preventDefault(); navigate(a.href);
  });
  function editable(t) { return t && (t.isContentEditable || /^(INPUT|TEXTAREA)$/.test(t.tagName)); }
  addEventListener('dragover', function (e) { if (!editable(e.target)) e.preventDefault(); });
  addEventListener('drop', function (e) {
    if (e.defaultPrevented || editable(e.target)) return;
    var url = (e.dataTransfer.getData('text/uri-list') || e.dataTransfer.getData('text/plain') || '').split(/\s/)[0];
    e.preventDefault(); if (url) navigate(url);
  });
  addEventListener('load', function () { send('/__title', document.title); });
})();";

        readonly Control owner;
        readonly Action<string> showAddress;
        readonly HttpListener server = new HttpListener();
        readonly string origin;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<HttpListenerResponse> streams = new List<HttpListenerResponse>();
        string host;

        internal CoreWebView2(Control owner, Action<string> showAddress) {
            this.owner = owner;
            this.showAddress = showAddress;
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("AEROGRAB_PAGE_PORT"), out port)) {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            origin = "http://127.0.0.1:" + port;
            server.Prefixes.Add(origin + "/");
            server.Start();
            new Thread(Serve) { IsBackground = true, Name = "webview stand-in" }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> DocumentTitleChanged;
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
            // accessKind is ignored here, unlike WebView2, which uses it to decide what other
            // origins may load from the folder.
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri) {
            if (StartNavigation(uri)) return;
            var u = new Uri(uri);
            // A URI on an unmapped host raises NavigationStarting and then loads nothing, unlike
            // WebView2, which loads any URI.
            if (!folders.ContainsKey(u.Host)) return;
            host = u.Host;
            string page = origin + u.PathAndQuery;
            Console.WriteLine("AeroGrab page: " + page);
            showAddress(page);
        }

        // Raises NavigationStarting; true when a handler cancelled it.
        bool StartNavigation(string uri) {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, e);
            return e.Cancel;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            // The message goes to every page connected to the event stream, unlike WebView2, which
            // sends it to its one top-level document.
            Push("data: " + webMessageAsJson + "\n\n");
        }

        public void Reload() {
            // Every connected page reloads, not a single document as in WebView2.
            Push("event: reload\ndata: \n\n");
        }

        void Push(string text) {
            byte[] b = Encoding.UTF8.GetBytes(text);
            lock (streams) {
                foreach (HttpListenerResponse r in streams.ToArray()) {
                    try { r.OutputStream.Write(b, 0, b.Length); r.OutputStream.Flush(); }
                    catch { streams.Remove(r); }
                }
            }
        }

        void OnUi(Action a) {
            try { owner.BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        void Serve() {
            while (server.IsListening) {
                HttpListenerContext c;
                try { c = server.GetContext(); } catch { return; }
                try { Handle(c); }
                catch (Exception e) { Console.Error.WriteLine("webview stand-in: " + e.Message); try { c.Response.Abort(); } catch { } }
            }
        }

        void Handle(HttpListenerContext c) {
            string path = c.Request.Url.AbsolutePath;
            string body = null;
            if (c.Request.HttpMethod == "POST")
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            HttpListenerResponse res = c.Response;
            switch (path) {
                case "/__events":
                    res.ContentType = "text/event-stream";
                    res.Headers["Cache-Control"] = "no-store";
                    res.SendChunked = true;
                    res.OutputStream.Write(new byte[] { (byte)':', (byte)'\n', (byte)'\n' }, 0, 3);
                    res.OutputStream.Flush();
                    lock (streams) streams.Add(res);
                    return;
                case "/__message":
                    OnUi(() => { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(body)); });
                    break;
                case "/__title":
                    OnUi(() => { DocumentTitle = body; if (DocumentTitleChanged != null) DocumentTitleChanged(this, null); });
                    break;
                case "/__navigate":
                    string uri = body.StartsWith(origin + "/") && host != null ? "https://" + host + body.Substring(origin.Length) : body;
                    OnUi(() => Navigate(uri));
                    break;
                case "/__bridge.js":
                    Send(res, "application/javascript", Encoding.UTF8.GetBytes(Bridge));
                    return;
                default:
                    string folder, file = null;
                    if (host != null && folders.TryGetValue(host, out folder)) {
                        string root = Path.GetFullPath(folder);
                        file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path == "/" ? "/index.html" : path).TrimStart('/')));
                        if (!file.StartsWith(root)) file = null;
                    }
                    if (file == null || !File.Exists(file)) { res.StatusCode = 404; break; }
                    byte[] data = File.ReadAllBytes(file);
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".html") {
                        string html = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
                        int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                        data = Encoding.UTF8.GetBytes(html.Insert(head < 0 ? 0 : head + 6, "<script src=\"/__bridge.js\"></script>"));
                    }
                    Send(res, ext == ".html" ? "text/html; charset=utf-8" : ext == ".js" ? "application/javascript" : ext == ".css" ? "text/css"
                        : ext == ".svg" ? "image/svg+xml" : ext == ".png" ? "image/png" : "application/octet-stream", data);
                    return;
            }
            res.Close();
        }

        static void Send(HttpListenerResponse res, string type, byte[] data) {
            res.ContentType = type;
            res.Headers["Cache-Control"] = "no-store";
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
            res.Close();
        }
    }
}

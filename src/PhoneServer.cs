/*
 * Serves a one-page web form to phones on the local network and turns each submitted link into an
 * "add" message for the ask delegate; the answer goes back to the phone as JSON. Start opens a
 * TcpListener and runs an accept loop that serves each connection on its own task, and every
 * request must carry the secret token as t in the query string. The enabled flag, token and port
 * share one lock and are saved to phone.json when Start, Stop(true) or NewToken changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace AeroGrab {
    // Phone mode: a small HTTP server on all interfaces. A phone on the same network opens the
    // link from Status() (port and secret token kept in phone.json) and sends a media link, which
    // is handed to the page as a "remote" ask.
    class PhoneServer {
        /// <summary>
        /// How long a phone's send waits for the page before the phone is told the PC didn't
        /// answer.
        /// </summary>
        const int AskTimeoutMs = 20000;

        /// <summary>
        /// Takes the message and a timeout in milliseconds; a null result is treated as no answer.
        /// </summary>
        readonly Func<Dictionary<string, object>, int, Task<Dictionary<string, object>>> ask;
        readonly string settingsFile;
        readonly object sync = new object();
        /// <summary>
        /// These fields are read and written under sync, including from the per-connection tasks.
        /// </summary>
        TcpListener listener;
        bool enabled;
        string token;
        int port;
        string error;

        public PhoneServer(Engine engine, Func<Dictionary<string, object>, int, Task<Dictionary<string, object>>> ask) {
            this.ask = ask;
            settingsFile = Path.Combine(engine.DataDir, "phone.json");
            try {
                // A missing file leaves the defaults: disabled, no token and port 0, which asks
                // the OS for a free port.
                Dictionary<string, object> s = Json.Read(File.ReadAllText(settingsFile));
                enabled = Json.Bool(s, "enabled");
                token = Json.Str(s, "token");
                port = (int)Json.Num(s, "port", 0);
            } catch (FileNotFoundException) {
            } catch (Exception e) { Log.Write("phone settings: " + e.Message); }
        }

        public bool Enabled { get { lock (sync) return enabled; } }
        public bool Running { get { lock (sync) return listener != null; } }

        public void Start() {
            lock (sync) {
                enabled = true;
                error = null;
                // A token is made only when none exists, so an existing phone link keeps working.
                if (string.IsNullOrEmpty(token)) token = MakeToken();
                if (listener == null) {
                    try {
                        var l = new TcpListener(IPAddress.Any, port);
                        l.Start();
                        // The first start takes a free port and keeps it, so the phone's link stays the same.
                        port = ((IPEndPoint)l.LocalEndpoint).Port;
                        listener = l;
                        // The accept loop gets this listener rather than the field, so after Stop
                        // its pending accept fails and the loop ends.
                        Task.Run(() => Accept(l));
                    } catch (Exception e) {
                        // The error is kept for Status and cleared on the next Start; enabled
                        // stays true and is still saved.
                        error = "Couldn't listen on port " + port + ": " + e.Message;
                        Log.Write("phone: " + error);
                    }
                }
                Save();
            }
        }

        // persist: true switches phone mode off; false only stops listening (the window closes).
        public void Stop(bool persist) {
            lock (sync) {
                // Stopping the listener makes the accept loop's pending call throw, which ends
                // that loop.
                if (listener != null) { try { listener.Stop(); } catch { } listener = null; }
                if (persist) { enabled = false; Save(); }
            }
        }

        // Links already on phones stop working.
        public void NewToken() {
            // The listener keeps running; each request reads the token under the lock, so the next
            // request is checked against the new one.
            lock (sync) { token = MakeToken(); Save(); }
        }

        public Dictionary<string, object> Status() {
            lock (sync) {
                // The link is given only while listening, and it embeds the token, so whoever
                // holds it can send links.
                return new Dictionary<string, object> {
                    ["type"] = "phone",
                    ["enabled"] = enabled,
                    ["running"] = listener != null,
                    ["url"] = listener != null ? "http://" + LanAddress() + ":" + port + "/?t=" + token : null,
                    ["error"] = error,
                };
            }
        }

        void Save() {
            try { File.WriteAllText(settingsFile, Json.Write(new Dictionary<string, object> { ["enabled"] = enabled, ["token"] = token, ["port"] = port })); }
            catch (Exception e) { Log.Write("phone settings: " + e.Message); }
        }

        static string MakeToken() {
            // 16 random bytes give a 32-character lowercase hex token.
            byte[] b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        // This PC's IPv4 address on the local network, preferring an adapter with a gateway.
        static string LanAddress() {
            try {
                // Up, non-loopback adapters with an IPv4 gateway sort first; the sort is stable,
                // so adapters otherwise keep their order, and the first IPv4 unicast address wins.
                IPAddress a = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetIPProperties())
                    .OrderByDescending(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                    .SelectMany(p => p.UnicastAddresses).Select(u => u.Address)
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));
                if (a != null) return a.ToString();
            } catch (Exception e) { Log.Write("phone address: " + e.Message); }
            // A loopback address only reaches this PC itself, so the link then works only from
            // here.
            return "127.0.0.1";
        }

        async Task Accept(TcpListener l) {
            while (true) {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }   // stopped
                // Not awaited, so a slow phone doesn't hold up the next accept; Serve catches and
                // logs its own errors.
                Task serve = Serve(c);
            }
        }

        async Task Serve(TcpClient c) {
            using (c) {
                try {
                    // Ten-second limits on blocking reads and writes keep a stalled phone from
                    // holding the connection open.
                    c.ReceiveTimeout = c.SendTimeout = 10000;
                    NetworkStream s = c.GetStream();
                    var r = new StreamReader(s, Encoding.ASCII);
                    // The request line "POST /send?t=ab12 HTTP/1.1" splits into method, target and
                    // version.
                    string[] req = (r.ReadLine() ?? "").Split(' ');
                    int length = 0;
                    // Headers are read up to the blank line. Only Content-Length is kept, and an
                    // unparsable value sets it to 0.
                    for (string h; !string.IsNullOrEmpty(h = r.ReadLine());)
                        if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(h.Substring(15).Trim(), out length);
                    if (req.Length < 2) return;
                    string[] target = req[1].Split(new[] { '?' }, 2);
                    string path = target[0];
                    Dictionary<string, string> query = Form(target.Length > 1 ? target[1] : "");
                    string want;
                    lock (sync) want = token;
                    string got;
                    // The token is checked before any routing, and an empty stored token refuses
                    // every request.
                    if (!query.TryGetValue("t", out got) || string.IsNullOrEmpty(want) || got != want) {
                        Reply(s, "403 Forbidden", "text/plain", "This link no longer works. Open the current link shown in AeroGrab's settings.");
                        return;
                    }
                    if (req[0] == "GET" && path == "/") { Reply(s, "200 OK", "text/html", Page); return; }
                    if (req[0] != "POST" || path != "/send") { Reply(s, "404 Not Found", "text/plain", "Not found"); return; }

                    // The body is url=<link>, form-encoded, so it is plain ASCII.
                    char[] body = new char[Math.Min(Math.Max(length, 0), 65536)];
                    int n = 0;
                    // Content-Length was clamped to 0..65536 chars above, so a value of 100000
                    // reads at most 65536. Read can return fewer chars than asked, so this loops
                    // until the buffer is full or the stream ends.
                    while (n < body.Length) { int k = r.Read(body, n, body.Length - n); if (k <= 0) break; n += k; }
                    string url;
                    Form(new string(body, 0, n)).TryGetValue("url", out url);
                    // A missing url field still goes to the page, as an empty string.
                    Dictionary<string, object> answer = await ask(new Dictionary<string, object> { ["action"] = "add", ["url"] = url ?? "" }, AskTimeoutMs).ConfigureAwait(false);
                    if (answer == null) answer = new Dictionary<string, object> { ["ok"] = false, ["message"] = "The PC didn't answer. Is AeroGrab open?" };
                    Reply(s, "200 OK", "application/json", Json.Write(answer));
                } catch (Exception e) { Log.Write("phone request: " + e.Message); }
            }
        }

        static Dictionary<string, string> Form(string text) {
            var d = new Dictionary<string, string>();
            foreach (string pair in text.Split('&')) {
                int eq = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped, and later duplicates win.
                // '+' becomes a space before unescaping, so "a+b%2B" gives "a b+".
                if (eq > 0) d[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return d;
        }

        static void Reply(Stream s, string status, string type, string body) {
            byte[] b = Encoding.UTF8.GetBytes(body);
            // Content-Length counts the UTF-8 bytes, not characters; Connection: close matches the
            // single request each connection serves.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + b.Length +
                "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// The form posts url=&lt;link&gt; to /send with the page's own query string, so the token
        /// travels with it, and shows the message from the JSON reply.
        /// </summary>
        const string Page = @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>AeroGrab</title>
<style>body{font:17px system-ui,sans-serif;margin:24px;background:#c4eafb;color:#123}
input,button{font:inherit;width:100%;box-sizing:border-box;padding:12px;margin:6px 0;border-radius:8px;border:1px solid #7ab}
button{background:#0a6ebd;color:#fff;border:0}#s{min-height:1.5em}</style></head>
<body><h2>Send to AeroGrab</h2>
<input id=""u"" type=""url"" placeholder=""Paste a link"" autofocus>
<button id=""b"">Send</button><p id=""s""></p>
<script>
var u = document.getElementById('u'), s = document.getElementById('s'), b = document.getElementById('b');
b.onclick = function () {
  s.textContent = 'Sending…'; b.disabled = true;
  fetch('/send' + location.search, {method: 'POST', headers: {'Content-Type': 'application/x-www-form-urlencoded'}, body: 'url=' + encodeURIComponent(u.value.trim())})
    .then(function (r) { return r.json(); })
    .then(function (d) { s.textContent = d.ok ? 'Sent. The PC is downloading it.' : (d.message || 'The PC refused it.'); if (d.ok) u.value = ''; })
    .catch(function () { s.textContent = 'Couldn\'t reach the PC.'; })
    .then(function () { b.disabled = false; });
};
</script></body></html>";
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using AeroGrab;
using Xunit;

public class PhoneServerTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own data folder.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "aerograb-phone-" + Guid.NewGuid().ToString("N"));
    readonly Engine engine;
    readonly List<Dictionary<string, object>> asked = new List<Dictionary<string, object>>();
    Dictionary<string, object> answer;

    public PhoneServerTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        engine = new Engine();
    }

    public void Dispose() { try { Directory.Delete(data, true); } catch { } }

    PhoneServer Server() {
        // The timeout is ignored and the task completes at once; a null answer means the page gave
        // no reply.
        return new PhoneServer(engine, (request, timeoutMs) => { asked.Add(request); return Task.FromResult(answer); });
    }

    // The phone's link, on 127.0.0.1 with the port and token that Status gives.
    static string Link(PhoneServer phone, string path) {
        var u = new Uri((string)phone.Status()["url"]);
        // u.Query carries the ?t= token, which is appended to every path.
        return "http://127.0.0.1:" + u.Port + path + u.Query;
    }

    static HttpStatusCode Post(string link, string body, out string reply) {
        // The body is form-encoded as url=...; a non-success status throws WebException, so the
        // status is read from its response and reply stays null.
        try { reply = new WebClient().UploadString(link, "url=" + Uri.EscapeDataString(body)); return HttpStatusCode.OK; }
        catch (WebException e) { reply = null; return ((HttpWebResponse)e.Response).StatusCode; }
    }

    [Fact]
    public void ASendWithTheTokenReachesThePageAndRelaysItsReply() {
        PhoneServer phone = Server();
        phone.Start();
        try {
            Assert.Contains("<button", new WebClient().DownloadString(Link(phone, "/")));
            string reply;
            answer = new Dictionary<string, object> { ["ok"] = false, ["message"] = "Not a link" };
            // The space in the URL survives the escaping and arrives unchanged in the request.
            Assert.Equal(HttpStatusCode.OK, Post(Link(phone, "/send"), "http://127.0.0.1/a b.mp4", out reply));
            Assert.Equal("add", asked[0]["action"]);
            Assert.Equal("http://127.0.0.1/a b.mp4", asked[0]["url"]);
            Assert.Equal("Not a link", Json.Read(reply)["message"]);

            answer = null;   // the page gave no answer
            Post(Link(phone, "/send"), "http://127.0.0.1/c.mp4", out reply);
            // A missing answer still returns a reply, whose message says the page didn't answer.
            Assert.Contains("didn't answer", Json.Str(Json.Read(reply), "message"));
        } finally { phone.Stop(true); }
    }

    [Fact]
    public void AWrongOrOldTokenGets403WithoutAskingThePage() {
        PhoneServer phone = Server();
        phone.Start();
        try {
            string reply, old = Link(phone, "/send");
            // Inserting "x" after "?t=" makes the token wrong.
            Assert.Equal(HttpStatusCode.Forbidden, Post(old.Replace("?t=", "?t=x"), "http://127.0.0.1/a.mp4", out reply));
            // NewToken makes the earlier link's token stale.
            phone.NewToken();
            Assert.Equal(HttpStatusCode.Forbidden, Post(old, "http://127.0.0.1/a.mp4", out reply));
            // Neither rejected post reached the page callback.
            Assert.Empty(asked);
        } finally { phone.Stop(true); }
    }

    [Fact]
    public void StopKeepsPhoneModeOnForTheNextStartUnlessSwitchedOff() {
        PhoneServer phone = Server();
        phone.Start();
        int port = new Uri((string)phone.Status()["url"]).Port;
        // Stop(false) stops serving but keeps phone mode on; Stop(true) also switches it off, as
        // the last assertion shows.
        phone.Stop(false);
        PhoneServer next = Server();
        Assert.True(next.Enabled);
        next.Start();
        // The restarted server reuses the same port.
        Assert.Equal(port, new Uri((string)next.Status()["url"]).Port);
        next.Stop(true);
        Assert.False(Server().Enabled);
    }
}

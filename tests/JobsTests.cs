/*
 * Integration checks of Jobs and Engine against real media. The Media fixture makes a two-second
 * H.264/AAC clip with ffmpeg, serves it from a local HttpListener, and points XDG_DATA_HOME at a
 * temp folder shared by every test in the class. JobsTests hands Jobs a callback that puts each
 * posted message into a BlockingCollection; Next drains it until a message of the wanted type
 * appears, and Download starts a job and returns its "done" message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using AeroGrab;
using Xunit;

// A short clip made with ffmpeg, served on 127.0.0.1 (/slow.mp4 trickles it out; /empty.xml is a
// feed with no items), and the program's data folder in a temp place.
public class Media : IDisposable {
    /// <summary>
    /// A new GUID-named folder per fixture, so output and data never mix with other runs.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "aerograb-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Base;
    readonly HttpListener server = new HttpListener();
    readonly byte[] clip;

    public Media() {
        Directory.CreateDirectory(Root);
        // Set before JobsTests builds its Engine, which is created only after the fixture exists;
        // the status test checks DataDir lies under this folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        string file = Path.Combine(Root, "clip.mp4");
        // WaitForExit blocks until ffmpeg finishes, so clip.mp4 is complete before it is read: 2 s
        // of 320x240 test video at 25 fps plus a sine tone.
        Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=duration=2:size=320x240:rate=25 -f lavfi -i sine=duration=2 " +
            "-c:v libx264 -c:a aac -shortest -y " + file) { UseShellExecute = false }).WaitForExit();
        clip = File.ReadAllBytes(file);
        Base = "http://127.0.0.1:" + FreePort() + "/";
        server.Prefixes.Add(Base);
        server.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port, which is read back and released for the caller to bind.
    /// </summary>
    public static int FreePort() {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    void Serve() {
        while (server.IsListening) {
            HttpListenerContext c;
            // GetContext throws once Dispose closes the listener, and that ends the serving
            // thread.
            try { c = server.GetContext(); } catch { return; }
            // Each request runs on the thread pool, so a trickling /slow.mp4 doesn't hold up other
            // requests.
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    string path = c.Request.Url.AbsolutePath;
                    if (path == "/empty.xml") {
                        byte[] feed = System.Text.Encoding.UTF8.GetBytes("<rss version=\"2.0\"><channel><title>Empty</title></channel></rss>");
                        c.Response.ContentType = "application/rss+xml";
                        c.Response.OutputStream.Write(feed, 0, feed.Length);
                        c.Response.Close();
                        return;
                    }
                    // Other paths get a 404, which the failure test expects to find in the job's
                    // error.
                    if (path != "/clip.mp4" && path != "/slow.mp4") { c.Response.StatusCode = 404; c.Response.Close(); return; }
                    c.Response.ContentType = "video/mp4";
                    // The full length is sent up front, so a HEAD request reports the clip's size
                    // without a body.
                    c.Response.ContentLength64 = clip.Length;
                    bool slow = path == "/slow.mp4";
                    // /slow.mp4 writes 1024-byte chunks with 100 ms pauses, so the transfer lasts
                    // long enough to see progress and cancel mid-way; /clip.mp4 goes in one write.
                    int step = slow ? 1024 : clip.Length;
                    if (c.Request.HttpMethod != "HEAD")
                        for (int i = 0; i < clip.Length; i += step) {
                            c.Response.OutputStream.Write(clip, i, Math.Min(step, clip.Length - i));
                            if (slow) Thread.Sleep(100);
                        }
                    c.Response.Close();
                } catch { }
            });
        }
    }

    public void Dispose() {
        server.Close();
        // Deletion errors are ignored, leaving the temp folder behind.
        try { Directory.Delete(Root, true); } catch { }
    }
}

public class JobsTests : IClassFixture<Media> {
    readonly Media media;
    readonly Engine engine = new Engine();
    readonly BlockingCollection<Dictionary<string, object>> posted = new BlockingCollection<Dictionary<string, object>>();
    readonly Jobs jobs;

    public JobsTests(Media media) {
        this.media = media;
        jobs = new Jobs(engine, m => posted.Add((Dictionary<string, object>)m));
    }

    Dictionary<string, object> Next(string type) {
        Dictionary<string, object> m;
        // Waits up to 60 s for each message; messages of other types, such as progress before
        // "done", are thrown away and can't be read later.
        while (posted.TryTake(out m, 60000))
            if ((string)m["type"] == type) return m;
        throw new TimeoutException("no " + type + " message");
    }

    Dictionary<string, object> Download(string jobId, string url) {
        // Output goes under Root/out with an empty argument list.
        jobs.Start(new Dictionary<string, object> { ["jobId"] = jobId, ["url"] = url, ["dir"] = Path.Combine(media.Root, "out"), ["args"] = new List<object>() });
        return Next("done");
    }

    [Fact]
    public void ReadingALinkGivesItsTitle() {
        jobs.Probe(new Dictionary<string, object> { ["reqId"] = "r1", ["url"] = media.Base + "clip.mp4" });
        Dictionary<string, object> r = Next("probe");
        Assert.True((bool)r["ok"], Json.Str(r, "error"));
        // "info" is JSON text nested inside the message, so it is read a second time; the title
        // "clip" comes from the served file name.
        Assert.Equal("clip", Json.Str(Json.Read((string)r["info"]), "title"));
    }

    [Fact]
    public void DownloadEndsDoneWithTheFileAndItsCheck() {
        Dictionary<string, object> done = Download("d1", media.Base + "clip.mp4");
        Assert.True((bool)done["ok"], Json.Str(done, "error") + Json.Str(done, "log"));
        string file = (string)done["file"];
        // The reported size must equal the file's length on disk.
        Assert.Equal(new FileInfo(file).Length, Convert.ToInt64(done["size"]));
        var verify = (Dictionary<string, object>)done["verify"];
        Assert.Equal("h264", verify["vcodec"]);
        // The height arrives as the double 240.0, the clip's 240-pixel height.
        Assert.Equal(240.0, verify["height"]);
        Assert.Equal("aac", verify["acodec"]);
        // The job's working folder, .aerograb-temp/<jobId> under the output folder, must be gone
        // once it is done.
        Assert.False(Directory.Exists(Path.Combine(media.Root, "out", ".aerograb-temp", "d1")));
    }

    [Fact]
    public void CancelEndsCancelledWithItsTempFolderGone() {
        // No "args" key here, unlike Download, so Start has to cope without it.
        jobs.Start(new Dictionary<string, object> { ["jobId"] = "c1", ["url"] = media.Base + "slow.mp4", ["dir"] = Path.Combine(media.Root, "out") });
        // Waiting for the first progress message makes the cancel land during the trickled
        // transfer.
        Next("progress");
        jobs.Cancel("c1");
        Dictionary<string, object> done = Next("done");
        Assert.True((bool)done["cancelled"]);
        Assert.False(Directory.Exists(Path.Combine(media.Root, "out", ".aerograb-temp", "c1")));
    }

    [Fact]
    public void AFailingLinkOrOneThatSavesNothingEndsNotOk() {
        Dictionary<string, object> done = Download("f1", media.Base + "missing.mp4");
        Assert.False((bool)done["ok"]);
        Assert.Contains("404", (string)done["error"]);
        // The log carries the tool's raw "ERROR:" lines.
        Assert.Contains("ERROR:", (string)done["log"]);

        // A feed with no items: the run ends without an error but saves nothing.
        done = Download("f2", media.Base + "empty.xml");
        Assert.False((bool)done["ok"]);
        Assert.Equal("Finished, but no file was produced.", done["error"]);
    }

    [Fact]
    public void EngineStatusNamesTheVersionAndWhatIsMissing() {
        Dictionary<string, object> s = engine.Status();
        Assert.Matches(@"^\d{4}\.\d\d\.\d\d", (string)s["ytdlp"]);
        // Only deno is expected to be absent on the machine running the tests.
        Assert.Equal(new[] { "deno" }, (List<string>)s["missing"]);
        Assert.StartsWith(Path.Combine(media.Root, "data"), engine.DataDir);
    }

    [Fact]
    public void UpdateWithin30MinutesOfTheLastCheckIsSkippedUnlessForced() {
        // last-update.txt holds a round-trip ("o") UTC time from 10 minutes ago.
        File.WriteAllText(Path.Combine(engine.DataDir, "last-update.txt"), DateTime.UtcNow.AddMinutes(-10).ToString("o"));
        Dictionary<string, object> r = engine.Update("stable", false);
        Assert.True((bool)r["skipped"]);
        // With 10 minutes elapsed, an unforced Update skips inside its 30-minute window, and
        // UpdateDue(20) is false because 10 is under 20.
        Assert.False(engine.UpdateDue(20));
    }
}

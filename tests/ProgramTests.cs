/*
 * End-to-end checks that run the whole program on its own STA thread and talk to its page over
 * local HTTP. App posts page messages to /__message, fakes link drops through /__navigate, and
 * reads the program's messages to the page from the /__events stream. ProgramTests share one
 * running App through the class fixture, so they share its data folder and event queue; CloseTests
 * starts its own, because closing ends the program.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AeroGrab;
using Xunit;

// The program started here as Program.Main starts it, its page spoken to through the WebView2
// stand-in's bridge as the browser does.
public class App : IDisposable {
    public readonly string Data = Path.Combine(Path.GetTempPath(), "aerograb-app-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A free port is picked here and handed to the program through AEROGRAB_PAGE_PORT.
    /// </summary>
    readonly string origin = "http://127.0.0.1:" + Media.FreePort();
    readonly BlockingCollection<string> events = new BlockingCollection<string>();
    readonly Thread ui;

    public App() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("AEROGRAB_PAGE_PORT", origin.Substring(origin.LastIndexOf(':') + 1));
        // The program's entry point runs on an STA thread, as Windows Forms requires.
        ui = new Thread(() => typeof(Engine).Assembly.EntryPoint.Invoke(null, new object[0]));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Polls index.html every 250 ms until the page server answers; after about 120 failed
        // tries the last WebException is rethrown.
        for (int i = 0; ; i++) {
            try { new WebClient().DownloadString(origin + "/index.html"); break; }
            catch (WebException) { if (i > 120) throw; Thread.Sleep(250); }
        }
        var req = WebRequest.Create(origin + "/__events");
        var reader = new StreamReader(req.GetResponse().GetResponseStream());
        // Reads the server-sent event stream and keeps only "data: " lines, dropping that
        // six-character prefix; a read error quietly ends the thread.
        new Thread(() => { try { for (string l; (l = reader.ReadLine()) != null;) if (l.StartsWith("data: ")) events.Add(l.Substring(6)); } catch { } }) { IsBackground = true }.Start();
    }

    // Sends what the page's chrome.webview.postMessage(JSON.stringify(msg)) sends.
    public void Send(object msg) {
        var js = new System.Web.Script.Serialization.JavaScriptSerializer();
        // Serialized twice: the inner call makes the JSON text and the outer wraps that text as a
        // JSON string, like postMessage of a stringified message.
        new WebClient { Encoding = Encoding.UTF8 }.UploadString(origin + "/__message", js.Serialize(js.Serialize(msg)));
    }

    public void Navigate(string url) { new WebClient().UploadString(origin + "/__navigate", url); }

    /// <summary>
    /// Waits up to 30 s for each event and discards events of other types.
    /// </summary>
    public Dictionary<string, object> Next(string type) {
        string e;
        while (events.TryTake(out e, 30000)) {
            Dictionary<string, object> m = Json.Read(e);
            if ((string)m["type"] == type) return m;
        }
        throw new TimeoutException("no " + type + " message");
    }

    public bool Close() {
        // The first open form is the main window; Close runs on its UI thread, and Join reports
        // whether the program exited within 30 s.
        Form f = Application.OpenForms[0];
        f.Invoke(new Action(f.Close));
        return ui.Join(30000);
    }

    public void Dispose() {
        // Skips closing when a test has already closed the window.
        if (Application.OpenForms.Count > 0) Close();
        try { Directory.Delete(Data, true); } catch { }
    }
}

public class ProgramTests : IClassFixture<App> {
    readonly App app;
    public ProgramTests(App app) { this.app = app; }

    [Fact]
    public void StartAnswersInitThroughThePage() {
        app.Send(new { cmd = "init" });
        Dictionary<string, object> init = app.Next("init");
        Assert.Equal("1.0.0", init["version"]);
        Assert.Contains("deno", Json.StrList(init, "missing"));
        Assert.NotNull(app.Next("engine")["ytdlp"]);
    }

    [Fact]
    public void ALinkDroppedOnThePageIsHandedBackToRead() {
        app.Navigate("https://example.com/watch?v=1");
        Assert.Equal("https://example.com/watch?v=1", app.Next("dropUrl")["url"]);
    }

    [Fact]
    public void CheckFilesMarksFilesThatAreGone() {
        string here = typeof(Engine).Assembly.Location, gone = here + ".gone";
        // "here" is listed twice; the reply has one key per distinct path, so two entries.
        app.Send(new { cmd = "checkFiles", paths = new[] { here, gone, here } });
        var exists = (Dictionary<string, object>)app.Next("filesChecked")["exists"];
        Assert.Equal(2, exists.Count);
        Assert.True((bool)exists[here]);
        Assert.False((bool)exists[gone]);
    }

    [Fact]
    public void TaskbarProgressAndAttentionLeaveTheWindowRunning() {
        app.Send(new { cmd = "taskbar", state = "normal", value = 40 });
        app.Send(new { cmd = "attention" });
        // The two commands above send no reply, so an empty checkFiles round-trip shows the window
        // still answers after them.
        app.Send(new { cmd = "checkFiles", paths = new string[0] });
        Assert.Empty((Dictionary<string, object>)app.Next("filesChecked")["exists"]);
    }

    [Fact]
    public void PageLogLinesReachTheLogFile() {
        app.Send(new { cmd = "log", text = "hello from the page" });
        string log = Path.Combine(app.Data, "AeroGrab", "aerograb.log");
        // The line may be written after Send returns, so the file is polled up to 100 times, 100
        // ms apart.
        for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("ui: hello from the page")); i++) Thread.Sleep(100);
        Assert.Contains("ui: hello from the page", File.ReadAllText(log));
    }
}

public class CloseTests {
    [Fact]
    public void CloseSavesPlacementAndLeavesPhoneModeOnForTheNextStart() {
        using (var app = new App()) {
            app.Send(new { cmd = "phoneMode", enabled = true });
            Assert.True((bool)app.Next("phone")["running"]);
            Assert.True(app.Close());
            Assert.True(File.Exists(Path.Combine(app.Data, "AeroGrab", "window.txt")));
            // A fresh PhoneServer, with no callback, only reads the state saved on close: phone
            // mode on but not running.
            var phone = new PhoneServer(new Engine(), null);
            Assert.True(phone.Enabled);
            Assert.False(phone.Running);
        }
    }
}

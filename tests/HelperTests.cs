/*
 * Unit checks for the small helpers: Json reading and its lenient lookups, Proc's timeout kill,
 * error-line and tail extraction, and Windows-style argument quoting. The assembly attribute makes
 * test collections run one at a time, and every other test class here sets XDG_DATA_HOME for the
 * whole process.
 */
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using AeroGrab;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HelperTests {
    [Fact]
    public void JsonReadsArraysAsArrayListAndNumericStrings() {
        // Arrays come back as ArrayList and objects as Dictionary<string, object>; "sample_rate"
        // is a JSON string, so Num has to parse it into 44100.
        Dictionary<string, object> m = Json.Read("{\"streams\":[{\"sample_rate\":\"44100\",\"w\":320}],\"bad\":\"x\"}");
        var streams = Assert.IsType<ArrayList>(m["streams"]);
        var s = (Dictionary<string, object>)streams[0];
        Assert.Equal(44100, Json.Num(s, "sample_rate", 0));
        Assert.Equal(320, Json.Num(s, "w", 0));
        // A value that isn't numeric, like "x", yields the default given, here -1.
        Assert.Equal(-1, Json.Num(m, "bad", -1));
        Assert.Empty(Json.StrList(m, "absent"));
    }

    [Fact]
    public void ProcKillsATimedOutToolAndReadsItsLastError() {
        var clock = Stopwatch.StartNew();
        string output, error;
        // A 500 ms limit on a 30 s sleep: Run kills the tool and returns -1, and the clock shows
        // it didn't wait the sleep out.
        Assert.Equal(-1, Proc.Run("sleep", new[] { "30" }, 500, out output, out error));
        Assert.True(clock.ElapsedMilliseconds < 10000);
        // The last line starting "ERROR: " wins, minus that prefix and the trailing \r; with no
        // such line the result is null.
        Assert.Equal("[generic] second", Proc.LastErrorLine("ERROR: first\nWARNING: w\nERROR: [generic] second\r\n"));
        Assert.Null(Proc.LastErrorLine("WARNING: only a warning"));
        Assert.Equal("b\nc", Proc.Tail("a\nb\nc\n", 2));
    }

    [Fact]
    public void QuoteFollowsTheWindowsCommandLineRules() {
        Assert.Equal("plain", Proc.Quote("plain"));
        Assert.Equal("\"\"", Proc.Quote(""));
        Assert.Equal("\"a b\"", Proc.Quote("a b"));
        // Inner quotes get a backslash; a trailing backslash is doubled so it can't escape the
        // closing quote.
        Assert.Equal("\"say \\\"hi\\\"\"", Proc.Quote("say \"hi\""));
        Assert.Equal("\"C:\\My Videos\\\\\"", Proc.Quote("C:\\My Videos\\"));
    }
}

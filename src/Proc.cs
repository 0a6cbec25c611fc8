using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AeroGrab {
    // Starting the engine's command-line tools.
    static class Proc {
        public static Process Create(string exe, IEnumerable<string> args) {
            return new Process {
                StartInfo = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                }
            };
        }

        // The exit code; a process still running at timeoutMs is killed and gives -1.
        public static int Run(string exe, IEnumerable<string> args, int timeoutMs, out string output, out string error) {
            using (Process p = Create(exe, args)) {
                p.Start();
                try { p.StandardInput.Close(); } catch { }
                Task<string> so = p.StandardOutput.ReadToEndAsync();
                Task<string> se = p.StandardError.ReadToEndAsync();
                bool exited = p.WaitForExit(timeoutMs);
                if (!exited) { try { p.Kill(); } catch { } }
                p.WaitForExit();
                output = so.Result;
                error = se.Result;
                return exited ? p.ExitCode : -1;
            }
        }

        public static string Tail(string text, int n) {
            string[] lines = (text ?? "").Replace("\r", "").TrimEnd('\n').Split('\n');
            return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - n)));
        }

        // The tool's last "ERROR:" line, without that prefix.
        public static string LastErrorLine(string stderr) {
            string last = null;
            foreach (string line in (stderr ?? "").Split('\n'))
                if (line.StartsWith("ERROR:", StringComparison.Ordinal)) last = line.Substring(6).Trim();
            return last;
        }

        // Quotes one argument so that the Windows command-line parser gives it back unchanged.
        public static string Quote(string arg) {
            if (arg == null) arg = "";
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg) {
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled, and the quote itself is escaped.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Backslashes before the closing quote are doubled too.
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}

using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SoldaNex
{
    /// <summary>
    /// Append-only execution log for diagnosing hangs where the dashboard dies
    /// with no exception: phases, labelled output blocks and a heartbeat.
    /// Written per line so a hard Revit crash still leaves the trail.
    /// </summary>
    internal static class ExecutionDiagnostics
    {
        /// <summary>
        /// One lock per process keeps appends from heartbeat and caller threads from interleaving.
        /// </summary>
        private static readonly object fileLock = new object();
        private static readonly string LogDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SoldaNex", "logs");
        private static volatile string currentPhase = "idle";

        public static string CurrentPhase => currentPhase;
        /// <summary>
        /// Computed on every write, so logging rolls to a new dated file after midnight.
        /// </summary>
        public static string LogPath => System.IO.Path.Combine(LogDir,
            "nexus-exec-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        public static void Write(string message)
        {
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(LogDir);
                    // UTF-8 without BOM so notepad/Revit job logs read clean.
                    File.AppendAllText(LogPath,
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public static void SetPhase(string phase)
        {
            currentPhase = phase ?? "(null)";
            Write("PHASE  " + currentPhase);
        }

        /// <summary>Log a labelled multi-line block (e.g. py stdout, Revit journal).</summary>
        public static void WriteBlock(string header, string body)
        {
            var sb = new StringBuilder();
            sb.Append("===== ").Append(header).Append(" =====").Append('\n');
            sb.Append(body ?? "(null)");
            sb.Append('\n').Append("===== END ").Append(header).Append(" =====");
            Write(sb.ToString());
        }

        /// <summary>
        /// Start a background heartbeat that logs every intervalMs while the
        /// returned disposable is alive. It runs on a timer thread, so it
        /// keeps writing even if the main thread stalls, and the trail shows
        /// EXACTLY when things stopped.
        /// </summary>
        public static IDisposable StartHeartbeat(string label, int intervalMs = 3000)
        {
            return new Heartbeat(label, intervalMs);
        }

        private sealed class Heartbeat : IDisposable
        {
            private readonly Timer timer;
            private readonly string label;
            private int disposed;
            private readonly DateTime startUtc = DateTime.UtcNow;

            public Heartbeat(string label, int intervalMs)
            {
                this.label = label ?? "exec";
                ExecutionDiagnostics.Write("HEARTBEAT-START " + this.label);
                // The first tick fires after one interval, not at once.
                timer = new Timer(_ =>
                {
                    var elapsed = (DateTime.UtcNow - startUtc).TotalSeconds;
                    ExecutionDiagnostics.Write($"ALIVE  {this.label} elapsed={elapsed:F1}s phase={ExecutionDiagnostics.CurrentPhase}");
                }, null, intervalMs, intervalMs);
            }

            public void Dispose()
            {
                // Exchange lets only the first Dispose stop the timer and write the stop line,
                // even across threads.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                try { timer.Dispose(); } catch { }
                var total = (DateTime.UtcNow - startUtc).TotalSeconds;
                ExecutionDiagnostics.Write($"HEARTBEAT-STOP {label} totalElapsed={total:F1}s");
            }
        }
    }
}

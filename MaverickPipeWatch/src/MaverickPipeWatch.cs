/*
 * Polls the named-pipe listing for one pipe name and, each time that pipe appears, logs the
 * processes that were not in the last process snapshot, so the pipe can be matched to whatever
 * started around then. Main reads the arguments, then loops until the time window ends, sleeping
 * pollMs between checks. Exists does the passive check, Snapshot records a PID-to-name map, and
 * ReportNew compares the live processes against that map. Every Log call appends to one shared
 * buffer and rewrites the whole log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// gfn-ccjsonrpc-PIPE-WATCH
///
/// Observa o named pipe e, quando ele aparece, lista os processos novos
/// desde o ultimo snapshot, pra correlacionar. Polling so faz
/// Directory.GetFiles(\\.\pipe\), passivo, nunca conecta nele.
///
/// Uso:
///   MaverickPipeWatch.exe --pipe gfn-ccjsonrpc --minutes 10 --poll 150
/// </summary>
internal static class MaverickPipeWatch
{
    private static readonly StringBuilder LogBuf = new StringBuilder();
    private static string LogPath = "MaverickPipeWatch.log";

    private static void Log(string m)
    {
        string line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m;
        LogBuf.AppendLine(line);
        Console.WriteLine(line);
        // The whole buffer is rewritten on every call, so the file holds everything logged so far;
        // write errors are swallowed so console output continues.
        try { File.WriteAllText(LogPath, LogBuf.ToString()); } catch { }
    }

    private static bool Exists(string pipe)
    {
        try
        {
            foreach (string p in Directory.GetFiles(@"\\.\pipe\"))
            {
                // Substring(9) strips the nine-character prefix \\.\pipe\ from each returned path,
                // leaving the bare pipe name to compare without regard to case.
                if (string.Equals(p.Substring(9), pipe, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        // Any failure while listing pipes is reported as absent.
        return false;
    }

    private static Dictionary<int, string> Snapshot()
    {
        var d = new Dictionary<int, string>();
        foreach (Process p in Process.GetProcesses())
        {
            // A process that exits or denies access while being read is left out, and each Process
            // object is disposed either way.
            try { d[p.Id] = p.ProcessName; } catch { }
            finally { p.Dispose(); }
        }
        return d;
    }

    /// <summary>Lista inline o que apareceu desde o snapshot, pra correlacionar.</summary>
    private static void ReportNew(Dictionary<int, string> before, DateTime when)
    {
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                if (before.ContainsKey(p.Id)) continue;

                string path = "";
                DateTime start = DateTime.MinValue;
                try { path = p.MainModule.FileName; } catch { }
                try { start = p.StartTime; } catch { }
                // Age is the time from process start to detection, for example detection at .500
                // and start at .200 gives idade=300ms; -1 means the start time could not be read.
                double ageMs = start == DateTime.MinValue
                    ? -1 : (when - start).TotalMilliseconds;

                Log("   NOVO PID " + p.Id.ToString().PadRight(7)
                    + " " + p.ProcessName.PadRight(24)
                    + " idade=" + ageMs.ToString("F0") + "ms  " + path);
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    private static void Main(string[] args)
    {
        string pipe = "gfn-ccjsonrpc";
        int minutes = 10;
        int pollMs = 150;

        for (int i = 0; i < args.Length; i++)
        {
            // A failed int.TryParse sets the value to 0, so a bad --minutes ends the loop at once.
            if (args[i] == "--pipe" && i + 1 < args.Length) pipe = args[++i];
            else if (args[i] == "--minutes" && i + 1 < args.Length) int.TryParse(args[++i], out minutes);
            else if (args[i] == "--poll" && i + 1 < args.Length) int.TryParse(args[++i], out pollMs);
        }

        string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        LogPath = Path.Combine(dir ?? ".", "MaverickPipeWatch.log");

        Log("=== MaverickPipeWatch pipe=" + pipe + " minutes=" + minutes);
        Log("user=" + Environment.UserName + " session=" + Process.GetCurrentProcess().SessionId);

        // The end time uses UTC so that local clock changes do not stretch or shorten the window.
        DateTime end = DateTime.UtcNow.AddMinutes(minutes);
        bool state = Exists(pipe);
        Log("estado inicial: " + (state ? "PRESENTE" : "ausente"));

        int appears = 0, vanishes = 0;
        Dictionary<int, string> snapshot = Snapshot();

        while (DateTime.UtcNow < end)
        {
            Thread.Sleep(pollMs);
            bool now = Exists(pipe);

            if (now == state)
            {
                // The snapshot is refreshed on every unchanged poll only until the first
                // appearance; after that it is refreshed only at transitions.
                if (appears == 0)
                    snapshot = Snapshot();
            }
            else
            {
                if (now)
                {
                    appears++;
                    Log("");
                    Log("*** PIPE APARECEU #" + appears + " ***");
                    ReportNew(snapshot, DateTime.Now);
                }
                else
                {
                    vanishes++;
                    Log("*** pipe sumiu #" + vanishes + " ***");
                }
                state = now;
                // A new snapshot is taken after every change, so the next report compares against
                // the processes that were alive at this change.
                snapshot = Snapshot();
            }
        }

        Log("");
        Log("=== fim. apareceu " + appears + "x, sumiu " + vanishes + "x em " + minutes + " min");
        if (appears == 0)
            Log("o pipe nao apareceu nessa janela. deixe rodando e provoque a sessao (abrir jogo, reconectar stream).");
    }
}

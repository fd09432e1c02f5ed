using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class MaverickPipeWatchTests
{
    private static void WaitFor(BlockingCollection<string> lines, string text)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(20);
        // The remaining time is clamped at zero because TryTake throws for a negative timeout
        // other than -1 ms.
        while (lines.TryTake(out string line, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            if (line.Contains(text)) return;
        Assert.Fail("no line with: " + text);
    }

    [Fact]
    public void LogsAppearancesWithTheProcessesNewSinceTheLastChangeAndVanishes()
    {
        // On Unix the pipe prefix is not rooted and becomes one folder name, so a plain file under
        // it stands in for the pipe; the watcher runs in that folder's parent.
        string pipe = Path.Combine(Programs.TempDir(), @"\\.\pipe\", "gfn-ccjsonrpc");
        Directory.CreateDirectory(Path.GetDirectoryName(pipe));
        var lines = new BlockingCollection<string>();
        var info = new ProcessStartInfo(Programs.Exe("MaverickPipeWatch"), "--pipe /gfn-ccjsonrpc --minutes 1 --poll 50")
        {
            WorkingDirectory = Path.GetDirectoryName(Path.GetDirectoryName(pipe)),
            RedirectStandardOutput = true
        };
        using Process watch = Process.Start(info);
        // The handler is attached before reading starts so no early line is missed.
        watch.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
        watch.BeginOutputReadLine();
        string log = "", novo;
        try
        {
            WaitFor(lines, "estado inicial: ausente");
            File.WriteAllText(pipe, "");
            WaitFor(lines, "*** PIPE APARECEU #1 ***");
            File.Delete(pipe);
            WaitFor(lines, "*** pipe sumiu #1 ***");
            Thread.Sleep(500); // the baseline is taken after the vanish is logged
            using Process sleep = Process.Start("sleep", "5");
            Thread.Sleep(500); // polls pass: the baseline stays the one taken at the vanish
            // The trailing space keeps this pid from matching a longer one that begins with it.
            novo = "NOVO PID " + sleep.Id + " ";
            File.WriteAllText(pipe, "");
            WaitFor(lines, "*** PIPE APARECEU #2 ***");
            WaitFor(lines, novo);
            // Each line reaches the console before the log file, so wait until the file holds it too.
            for (int i = 0; i < 100 && !log.Contains(novo); i++)
            {
                Thread.Sleep(100);
                // The log may not exist yet or be held open by the writer; the next pass retries.
                try { log = File.ReadAllText(Programs.Exe("MaverickPipeWatch.log")); } catch (IOException) { }
            }
        }
        finally
        {
            // Killing in finally keeps the watcher from outliving a failed wait.
            watch.Kill();
            watch.WaitForExit(10000);
        }
        Assert.Contains("*** pipe sumiu #1 ***", log);
        // The new pid must be logged after the second appearance, not before it.
        Assert.Contains(novo, log.Substring(log.IndexOf("*** PIPE APARECEU #2 ***")));
    }
}

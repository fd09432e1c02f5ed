using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>Starts the programs' apphosts, which the build copies beside the tests.</summary>
internal static class Programs
{
    public static string Exe(string name) => Path.Combine(AppContext.BaseDirectory, name);

    /// <summary>
    /// Four levels up from the test output folder reaches the repository's stubs folder.
    /// </summary>
    public static string Stubs(string name) =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", name));

    public static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    public static string Run(string exe, string dir, string input, Dictionary<string, string> env = null)
    {
        var info = new ProcessStartInfo(Exe(exe))
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        foreach (var e in env ?? new Dictionary<string, string>()) info.Environment[e.Key] = e.Value;
        using Process p = Process.Start(info);
        p.StandardInput.Write(input);
        // Closing standard input gives the program end of input, so a console read cannot block
        // it.
        p.StandardInput.Close();
        // Output is read before waiting so a full pipe cannot stall the child until the timeout.
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), exe + " did not end");
        return output.Result;
    }
}

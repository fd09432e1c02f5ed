using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class DotNetGFNFixTests
{
    [Fact]
    public void DownloadsOnceInstallsTheMissingChannelsThenSkipsThemAll()
    {
        string dir = Programs.TempDir();
        // On Unix the backslashes and colon are ordinary name characters, so this is one file in
        // dir named with the whole Windows path, found from the program's working directory.
        File.CreateSymbolicLink(Path.Combine(dir, @"I:\Apps\SalsaNOW\SilentApps\Powershell\pwsh.exe"), Programs.Stubs("pwsh"));
        string data = Path.Combine(dir, "data");
        string shared = Path.Combine(data, "Microsoft", "dotnet", "shared", "Microsoft.NETCore.App");
        // Only 8.0 exists beforehand, so it alone is skipped on the first run.
        Directory.CreateDirectory(Path.Combine(shared, "8.0.0"));
        Directory.CreateDirectory(Path.Combine(dir, "tmp"));
        // On Unix XDG_DATA_HOME sets LocalApplicationData and TMPDIR sets the temp path, keeping
        // both inside dir.
        var env = new Dictionary<string, string> { ["HOME"] = dir, ["XDG_DATA_HOME"] = data, ["TMPDIR"] = Path.Combine(dir, "tmp") };

        string first = Programs.Run("DotNetGFNFix", dir, "", env);
        Assert.Contains("Downloading dotnet-install.ps1...", first);
        Assert.Contains(".NET 8.0 is already installed. Skipping...", first);
        foreach (string version in new[] { "5.0", "6.0", "7.0", "9.0", "10.0" })
        {
            Assert.Contains("Installing .NET " + version + "...", first);
            Assert.True(Directory.Exists(Path.Combine(shared, version + ".0")), version);
        }

        string second = Programs.Run("DotNetGFNFix", dir, "", env);
        Assert.DoesNotContain("Downloading", second);
        // All six channels, 10.0 included, must be found on the second run.
        Assert.Equal(6, Regex.Matches(second, "is already installed. Skipping...").Count);
    }

    [Fact]
    public void AFailedDownloadAndInstallAreReportedNotTakenForDone()
    {
        string dir = Programs.TempDir();
        File.CreateSymbolicLink(Path.Combine(dir, @"I:\Apps\SalsaNOW\SilentApps\Powershell\pwsh.exe"), Programs.Stubs("pwsh"));
        // TMPDIR names a folder that does not exist, so the download cannot be written and no
        // script is there for the installs.
        var env = new Dictionary<string, string> { ["HOME"] = dir, ["XDG_DATA_HOME"] = dir, ["TMPDIR"] = Path.Combine(dir, "missing") };

        string output = Programs.Run("DotNetGFNFix", dir, "", env);
        Assert.Contains("Download failed", output);
        Assert.Contains("Installing .NET 5.0 failed", output);
        Assert.DoesNotContain("All done!", output);
    }
}

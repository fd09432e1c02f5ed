using System.IO;
using System.Linq;
using Xunit;

public class NortaBexPagefileTests
{
    private static string Folder(params string[] drives)
    {
        string dir = Programs.TempDir();
        // Each name becomes a drive folder; which ones exist decides the destination.
        foreach (string drive in drives) Directory.CreateDirectory(Path.Combine(dir, drive));
        // Every test gets a fresh copy because the program rewrites wmi.txt.
        File.Copy(Programs.Stubs("System.Management/wmi.txt"), Path.Combine(dir, "wmi.txt"));
        return dir;
    }

    [Fact]
    public void MovesThePagefileToIAndThenOnlyAdjustsIt()
    {
        string dir = Folder("I");
        string first = Programs.Run("NortaBexPagefile", dir, "\n");
        Assert.Contains(@"destino escolhido: I:\pagefile.sys", first);
        Assert.Contains("gerenciamento automatico DESLIGADO", first);
        Assert.Contains(@"removendo pagefile de disco efemero/antigo: C:\pagefile.sys", first);
        string after = first.Substring(first.IndexOf(@"criado I:\pagefile.sys -> 16384 / 131072 MB"));
        Assert.Contains("gerenciado pelo Windows: False", after);
        // Exactly one page file setting must remain, on I, with these sizes.
        Assert.Equal(new[] { "Win32_PageFileSetting\tName=I:\\pagefile.sys\tInitialSize=16384\tMaximumSize=131072" },
            File.ReadAllLines(Path.Combine(dir, "wmi.txt")).Where(l => l.StartsWith("Win32_PageFileSetting")));

        string second = Programs.Run("NortaBexPagefile", dir, "\n");
        Assert.Contains(@"ajustando I:\pagefile.sys", second);
        // Automatic management was already turned off by the first run, so it is not reported
        // again.
        Assert.DoesNotContain("DESLIGADO", second);
        Assert.DoesNotContain("criado I:", second);
    }

    [Fact]
    public void FallsBackToCAndChangesNothingWithoutADrive()
    {
        Assert.Contains(@"destino escolhido: C:\pagefile.sys", Programs.Run("NortaBexPagefile", Folder("C"), "\n"));

        string none = Folder();
        string before = File.ReadAllText(Path.Combine(none, "wmi.txt"));
        Assert.Contains("Nada feito.", Programs.Run("NortaBexPagefile", none, "\n"));
        // Without any drive folder wmi.txt must stay unchanged.
        Assert.Equal(before, File.ReadAllText(Path.Combine(none, "wmi.txt")));
    }
}

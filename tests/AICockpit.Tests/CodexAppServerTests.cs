using System.Diagnostics;
using System.Runtime.Versioning;
using AICockpit.Core;

namespace AICockpit.Tests;

public sealed class CodexAppServerTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("codex-").FullName;

    public void Dispose() => Directory.Delete(_ordner, true);

    // Das Testskript ist ein Bash-Skript: unter Windows startet es nicht, der Test endet dort gleich.
    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task AppServer_liefert_Kontingente_und_endet_beim_Entsorgen()
    {
        if (OperatingSystem.IsWindows()) return;
        // Das Skript aus den Testdaten als ausführbares Programm in einen eigenen Ordner legen.
        string skript = Path.Combine(_ordner, "codex");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Daten", "codex-app-server.sh"), skript);
        File.SetUnixFileMode(skript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var dienst = new CodexAppServer(skript);

        var limits = await dienst.ReadLimitsAsync();

        Assert.Equal(CodexSource.AppServer, limits.Source);
        Assert.Equal("plus", limits.PlanType);
        Assert.Equal("12.50", limits.CreditBalance);
        Assert.Equal(new LimitWindow("5 Stunden", 42, DateTimeOffset.FromUnixTimeSeconds(1760000000), 300), limits.FiveHour);
        Assert.Equal(new LimitWindow("7 Tage", 17.5, DateTimeOffset.FromUnixTimeSeconds(1760500000), 10080), limits.Weekly);

        int pid = int.Parse(File.ReadAllText(Path.Combine(_ordner, "pid")));
        Assert.True(Laeuft(pid));
        dienst.Dispose();
        // Das Beenden ist ein Signal; der Prozess verschwindet kurz danach.
        var frist = Stopwatch.StartNew();
        while (Laeuft(pid) && frist.Elapsed < TimeSpan.FromSeconds(5))
        {
            await Task.Delay(50);
        }
        Assert.False(Laeuft(pid));
    }

    private static bool Laeuft(int pid)
    {
        try
        {
            using var prozess = Process.GetProcessById(pid);
            return !prozess.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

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
        // The attribute only marks the platform; this check is what actually ends the test on
        // Windows.
        if (OperatingSystem.IsWindows()) return;
        var dienst = new CodexAppServer(Skript());

        var limits = await dienst.ReadLimitsAsync();

        Assert.Equal(CodexSource.AppServer, limits.Source);
        Assert.Equal("plus", limits.PlanType);
        Assert.Equal("12.50", limits.CreditBalance);
        // The script reports a 300-minute window with 42 % used; the label, reset time and length
        // must all match.
        Assert.Equal(new LimitWindow("5 Stunden", 42, DateTimeOffset.FromUnixTimeSeconds(1760000000), 300), limits.FiveHour);
        Assert.Equal(new LimitWindow("7 Tage", 17.5, DateTimeOffset.FromUnixTimeSeconds(1760500000), 10080), limits.Weekly);

        // The script writes its own process id, so the test can watch the process from outside.
        int pid = int.Parse(File.ReadAllText(Path.Combine(_ordner, "pid")));
        Assert.True(Laeuft(pid));
        dienst.Dispose();
        // Das Beenden ist ein Signal; der Prozess verschwindet kurz danach.
        var frist = Stopwatch.StartNew();
        // Polls every 50 ms for up to five seconds, since the process only ends a moment after the
        // signal.
        while (Laeuft(pid) && frist.Elapsed < TimeSpan.FromSeconds(5))
        {
            await Task.Delay(50);
        }
        Assert.False(Laeuft(pid));
    }

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task Abgebrochenes_Warten_laesst_den_Start_fuer_den_naechsten_Abruf_stehen()
    {
        if (OperatingSystem.IsWindows()) return;
        // The marker file slows the script's start, so the 300 ms cancellation hits while the
        // server is still initialising.
        File.WriteAllText(Path.Combine(_ordner, "langsam"), "");
        using var dienst = new CodexAppServer(Skript());
        using var abbruch = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        // Der erste Abruf gibt das Warten auf, während der Dienst noch initialisiert.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dienst.ReadLimitsAsync(abbruch.Token));
        // No token this time: the read waits for the start that is already running.
        var limits = await dienst.ReadLimitsAsync();

        Assert.Equal("plus", limits.PlanType);
        // One line in the pid file means the script was launched only once across both reads.
        Assert.Single(File.ReadAllLines(Path.Combine(_ordner, "pid")));
    }

    /// <summary>Legt das Skript aus den Testdaten als ausführbares Programm in den eigenen Ordner.</summary>
    [UnsupportedOSPlatform("windows")]
    private string Skript()
    {
        string skript = Path.Combine(_ordner, "codex");
        // The script is expected in the Daten folder of the test output directory.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Daten", "codex-app-server.sh"), skript);
        // Only the owner may read, write and run the copy.
        File.SetUnixFileMode(skript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return skript;
    }

    private static bool Laeuft(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process with that id exists; an
            // exited but still known process reports HasExited.
            using var prozess = Process.GetProcessById(pid);
            return !prozess.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

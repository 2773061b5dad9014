namespace AICockpit.Core.Abstractions;

/// <summary>Mit welchem Programm und welcher Argumentliste ein Kindprozess starten soll.</summary>
public sealed record ProcessHostRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? RawArguments = null)
{
}

/// <summary>Startet einen Kindprozess und tauscht Bytes mit ihm aus.</summary>
public interface IProcessHost : IDisposable
{
    bool IsRunning { get; }

    /// <summary>
    /// The request carries both an argument list and an optional raw argument string.
    /// </summary>
    void Start(ProcessHostRequest request);

    /// <summary>
    /// Like stream reads, the return value is the number of bytes placed into target.
    /// </summary>
    ValueTask<int> ReadAsync(Memory<byte> target, CancellationToken cancellationToken);

    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    void Stop();
}

/// <summary>
/// Der Kindprozess über <see cref="System.Diagnostics.Process"/>: Ein- und Ausgabe umgeleitet, ohne Fenster.
/// Anhalten und Entsorgen dürfen mehrfach geschehen.
/// </summary>
public sealed class SystemProcessHost : IProcessHost
{
    private System.Diagnostics.Process? _prozess;

    public bool IsRunning
    {
        get
        {
            try { return _prozess is { HasExited: false }; }
            catch (InvalidOperationException) { return false; }
        }
    }

    public void Start(ProcessHostRequest request)
    {
        var start = new System.Diagnostics.ProcessStartInfo(request.FileName)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Eine fertige Befehlszeile geht unverändert durch; sonst setzt die Liste jedes Argument einzeln.
        if (request.RawArguments is not null)
        {
            start.Arguments = request.RawArguments;
        }
        else
        {
            foreach (var argument in request.Arguments) start.ArgumentList.Add(argument);
        }
        _prozess = System.Diagnostics.Process.Start(start)
            ?? throw new InvalidOperationException(request.FileName);
    }

    public ValueTask<int> ReadAsync(Memory<byte> target, CancellationToken cancellationToken)
    {
        var prozess = _prozess ?? throw new InvalidOperationException();
        // Das Ende der Ausgabe liefert 0, wie jeder Datenstrom.
        return prozess.StandardOutput.BaseStream.ReadAsync(target, cancellationToken);
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var prozess = _prozess ?? throw new InvalidOperationException();
        var eingabe = prozess.StandardInput.BaseStream;
        await eingabe.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await eingabe.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Stop()
    {
        var prozess = _prozess;
        if (prozess is null) return;
        try
        {
            if (!prozess.HasExited) prozess.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Schon beendet.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Der Prozess endet gerade von selbst.
        }
    }

    public void Dispose()
    {
        Stop();
        _prozess?.Dispose();
        _prozess = null;
    }
}

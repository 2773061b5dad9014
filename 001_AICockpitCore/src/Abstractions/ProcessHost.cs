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

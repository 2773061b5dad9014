using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Tests;

/// <summary>Ein Abruf, wie ihn das Programm anstößt; fertig ist er, wenn die Karte ihre Änderung meldet.</summary>
internal static class Kartenabruf
{
    public static async Task AbrufenAsync(Kartenmodell karte)
    {
        var fertig = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler gemeldet = (_, _) => fertig.TrySetResult();
        karte.Geaendert += gemeldet;
        karte.JetztAbrufen();
        await fertig.Task.WaitAsync(TimeSpan.FromSeconds(10));
        karte.Geaendert -= gemeldet;
    }
}

using AICockpit.Core;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Oberflaeche.Ansichten;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche;

/// <summary>
/// Die Prüfung auf eine neuere Fassung: die Schleife, die Anzeige am
/// Symbol und im Panel, das Öffnen der Seite.
/// </summary>
public partial class Programm
{
    /// <summary>
    /// Dreißig Sekunden nach dem Start einmal, danach stündlich; ob
    /// tatsächlich geprüft wird, entscheidet der Fassungsdienst.
    /// </summary>
    private async Task FassungsschleifeAsync(CancellationToken abbruch)
    {
        try
        {
            // Any cancellation during the delay or wait ends the loop quietly through the catch.
            await Task.Delay(TimeSpan.FromSeconds(30), abbruch);
            await FassungJetztPruefenAsync(abbruch);
            using var zeitgeber = new PeriodicTimer(TimeSpan.FromHours(1));
            while (await zeitgeber.WaitForNextTickAsync(abbruch))
            {
                await FassungJetztPruefenAsync(abbruch);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task FassungJetztPruefenAsync(CancellationToken abbruch)
    {
        if (_fassungen is not { } dienst)
        {
            return;
        }
        try
        {
            // True means the service changed state, such as the last check time, which must be
            // persisted.
            if (await dienst.PruefenWennFaelligAsync(DateTimeOffset.UtcNow, abbruch))
            {
                _einstellungsspeicher.Speichern(_einstellungen);
            }
            FassungshinweisNachziehen();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Den Fassungshinweis in Panel und Symbol nachziehen.
    /// </summary>
    private void FassungshinweisNachziehen()
    {
        // A null hint clears both the panel banner and the icon mark.
        var hinweis = _fassungen?.Hinweis;
        _panel?.FassungSetzen(hinweis);
        _symbol?.NeueFassungSetzen(hinweis?.Fassung);
    }

    /// <summary>Die Seite der neuen Fassung öffnen.</summary>
    private void FassungsseiteOeffnen()
    {
        _panel?.Zuklappen();
        if (_fassungen?.Hinweis is { } hinweis)
        {
            UrlOeffner.Oeffnen(hinweis.Seite);
        }
    }
}

/*
 * Drives the update check with a fixed installed version of 1.5.1 and a handler that answers with
 * a release whose tag is read from _tag on each request. It covers offering a newer version with
 * its page, hiding the panel band until the next version, skipping a version for good, checking at
 * most once a day, and staying due when there is no connection.
 */
using AICockpit.Core;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Tests;

public sealed class FassungsdienstTests
{
    private const string Seite = "https://github.com/veltelix/ai-cockpit-windows/releases/tag/v";

    private readonly Einstellungen _einstellungen = new();
    private readonly DateTimeOffset _start = DateTimeOffset.UtcNow;
    /// <summary>
    /// Mutable, so a test can publish a newer release between two checks.
    /// </summary>
    private string _tag = "1.6.0";
    private readonly AntwortHandler _anschluss;
    private readonly Fassungsdienst _dienst;

    public FassungsdienstTests()
    {
        _anschluss = new AntwortHandler(_ => AntwortHandler.Json(
            $$"""{"tag_name":"v{{_tag}}","html_url":"{{Seite}}{{_tag}}","draft":false,"prerelease":false}"""));
        // The service writes what it found into the shared settings object, which the assertions
        // inspect.
        _dienst = new Fassungsdienst(_einstellungen, new Fassung(1, 5, 1), new HttpClient(_anschluss));
    }

    [Fact]
    public async Task NeuereFassungWirdMitIhrerSeiteAngeboten()
    {
        // True means a check actually ran.
        Assert.True(await _dienst.PruefenWennFaelligAsync(_start, CancellationToken.None));

        // 1.6.0 is newer than 1.5.1, so the hint carries its page and appears in the panel.
        Assert.Equal(new Fassungshinweis(new Fassung(1, 6, 0), new Uri(Seite + "1.6.0"), true), _dienst.Hinweis);
        Assert.Equal(Seite + "1.6.0", _einstellungen.UpdateLatestUrl);
    }

    [Fact]
    public async Task SpaeterBlendetDasBandBisZurNaechstenFassungAus()
    {
        await _dienst.PruefenWennFaelligAsync(_start, CancellationToken.None);
        _dienst.Spaeter();
        // The tray mark stays, only the panel band goes.
        Assert.False(_dienst.Hinweis!.ImPanel);

        _tag = "1.7.0";
        // A day later 1.7.0 is found, which is newer than the deferred one, so the band returns.
        await _dienst.PruefenWennFaelligAsync(_start.AddDays(1), CancellationToken.None);
        Assert.True(_dienst.Hinweis!.ImPanel);
    }

    [Fact]
    public async Task UebersprungeneFassungWirdNichtMehrAngeboten()
    {
        await _dienst.PruefenWennFaelligAsync(_start, CancellationToken.None);
        _dienst.Ueberspringen();
        // The skipped 1.6.0 is still the newest release, so no hint is given.
        await _dienst.PruefenWennFaelligAsync(_start.AddDays(1), CancellationToken.None);

        Assert.Null(_dienst.Hinweis);
    }

    [Fact]
    public async Task VorAblaufEinesTagesWirdNichtGeprueft()
    {
        await _dienst.PruefenWennFaelligAsync(_start, CancellationToken.None);

        // 23 hours after the first check it is not yet due; the handler records no second request.
        Assert.False(await _dienst.PruefenWennFaelligAsync(_start.AddHours(23), CancellationToken.None));
        Assert.Single(_anschluss.Anfragen);
    }

    [Fact]
    public async Task OhneVerbindungBleibtDiePruefungFaellig()
    {
        var dienst = new Fassungsdienst(_einstellungen, new Fassung(1, 5, 1),
            new HttpClient(new AntwortHandler(_ => throw new HttpRequestException("kein Netz"))));

        // A failed request counts as no check, and no time of a last check is stored, so the next
        // call tries again.
        Assert.False(await dienst.PruefenWennFaelligAsync(_start, CancellationToken.None));
        Assert.Null(_einstellungen.UpdateLastCheckZeitpunkt);
    }
}

using System.Net.Http;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Prüft, ob der Anschluss eine neuere Fassung kennt — <b>ein</b> Abruf, vom Entschluss des
/// Bedieners ausgelöst, nie im Hintergrund.
///
/// Ziel ist fest verdrahtet: das <c>veltelix/ai-cockpit-windows</c>-Vorhaben auf <c>api.github.com</c>, ohne
/// Zugangsdaten im Adressfeld. Ebenso fest ist, <b>was hinausgeht</b> — die feste Kennung
/// <c>AI-Cockpit</c> als <c>User-Agent</c>: keine Installationskennung, kein Zugang und sonst nichts,
/// das mehr verriete, als der Bediener beschlossen hat.
///
/// Die Antwort wird zusätzlich <b>auf ihr Ziel hin geprüft</b>, bevor sie irgendwo angezeigt
/// wird: eine Seite, die von etwas anderem als <c>github.com</c> im Vorhaben herkäme, gilt als
/// nicht geliefert. Die Antwort kommt aus dem Netz — sonst könnte sie den Bediener auf eine
/// fremde Herkunft schicken.
/// </summary>
public sealed class Fassungspruefung
{
  /// <summary>Fester Endpunkt — der einzige Weg, auf dem diese Übertragung je hinausgeht.</summary>
  public static readonly Uri LatestUrl =
    new("https://api.github.com/repos/veltelix/ai-cockpit-windows/releases/latest");

  /// <summary>Die verbindliche Prüfung kommt höchstens einmal am Tag (siehe <see cref="Faellig"/>).</summary>
  public static readonly TimeSpan Abstand = TimeSpan.FromHours(24);

  /// <summary>Routinüblicher Auftritt der eigenen Übertragungen — keine Fassungskennung aus der Quelle geborgt.</summary>
  internal const string Kennung = "AI-Cockpit";

  private readonly HttpClient _client;

  /// <summary>
  /// Without a client of its own, the check uses one that does not follow redirects and gives up
  /// after 15 s, so a redirect cannot lead away from LatestUrl.
  /// </summary>
  public Fassungspruefung(HttpClient? client = null)
    => _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(15));

  /// <summary>
  /// Was der Anschluss mitgeteilt hat — unterschieden, statt «nichts» in einem Wort zu vereinen.
  /// <see cref="Ausgang.KeineVerbindung"/> ist keine Aussage über die Fassungen und darf sich
  /// nicht als einer geben: wer «du hast bereits die neueste Fassung» sagt, ohne nachgefragt zu
  /// haben, legt einen Ausfall als Ergebnis fest.
  /// </summary>
  public async Task<Ergebnis> AbfragenAsync(CancellationToken ct = default)
  {
    // Only these three headers go out, and the User-Agent is the fixed Kennung.
    using var anfrage = HttpJson.Request(LatestUrl, new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["Accept"] = "application/vnd.github+json",
      ["X-GitHub-Api-Version"] = "2022-11-28",
      ["User-Agent"] = Kennung,
    });

    HttpResponseMessage antwort;
    try
    {
      antwort = await _client.SendAsync(anfrage, ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
    {
      return new Ergebnis(Ausgang.KeineVerbindung, null);
    }

    // The response is disposed on every path below, including the early returns.
    using (antwort)
    {
      // Any non-success status, a 404 included, still counts as an answer from the server and so
      // is not reported as a lost connection.
      if (!antwort.IsSuccessStatusCode)
        return new Ergebnis(Ausgang.Beantwortet, null); // noch keine Veröffentlichung / der Anbieter hat geantwortet

      string body;
      try
      {
        body = await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        throw;
      }
      catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
      {
        // A failure while reading the body also means no usable answer arrived.
        return new Ergebnis(Ausgang.KeineVerbindung, null);
      }

      try
      {
        using var doc = JsonDocument.Parse(body, JsonOptionen.Lesen);
        var ergebnis = Auswerten(doc.RootElement);
        return ergebnis is null
          ? new Ergebnis(Ausgang.Beantwortet, null) // Antwort durchgelaufen, aber nicht zu diesem Ziel gehörig
          : new Ergebnis(Ausgang.Gefunden, ergebnis);
      }
      catch (JsonException)
      {
        // A body that is not valid JSON was still delivered, so it counts as answered and not as a
        // lost connection.
        return new Ergebnis(Ausgang.Beantwortet, null);
      }
    }
  }

  /// <summary>Reine Auswertung — als eigener Schritt, damit sie am Testrahmen geprüft werden kann.</summary>
  public static Veroeffentlichung? Auswerten(JsonElement root)
  {
    // Any root that is not an object, such as an array or null, yields no release.
    if (root.ValueKind != JsonValueKind.Object) return null;

    // Entwurf und Vorabfassung gehören nicht in die öffentliche Verantwortlichkeit — die
    // Fassungen hier sind freigegeben.
    if (Wahr(root, "draft") || Wahr(root, "prerelease")) return null;

    // A missing or non-string tag_name means there is no version to compare, so the answer is
    // rejected.
    if (!root.TryGetProperty("tag_name", out var tagEl) || tagEl.ValueKind != JsonValueKind.String)
      return null;
    // The fallback to an empty string makes Fassung.Lesen get a non-null value.
    var tag = tagEl.GetString() ?? string.Empty;
    var fassung = Fassung.Lesen(tag);
    // A pre-release suffix in the tag is rejected even if the prerelease flag is false.
    if (fassung is null || fassung.IstVorab) return null;

    if (!root.TryGetProperty("html_url", out var adrEl) || adrEl.ValueKind != JsonValueKind.String)
      return null;
    // The page link must be absolute and must pass SeiteErlaubt, otherwise the whole answer counts
    // as not delivered.
    if (!Uri.TryCreate(adrEl.GetString(), UriKind.Absolute, out var seite) || !SeiteErlaubt(seite))
      return null;

    // The tag is kept trimmed for display, while the comparison uses the parsed Fassung.
    return new Veroeffentlichung(fassung, tag.Trim(), seite);
  }

  /// <summary>
  /// Nur Veröffentlichungsseiten <i>dieses</i> Vorhabens auf <i>github.com</i>.
  /// Vergleich auf die wirklich geparste Adresse (Schema, Host, Standard-Port, Pfad)
  /// statt auf die rohe Zeichenfolge.
  /// </summary>
  public static bool SeiteErlaubt(Uri seite) =>
    seite.Scheme == Uri.UriSchemeHttps &&
    string.Equals(seite.Host, "github.com", StringComparison.OrdinalIgnoreCase) &&
    seite.IsDefaultPort &&
    seite.AbsolutePath.StartsWith("/veltelix/ai-cockpit-windows/releases/", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Only a JSON true counts; a string "true", a number or a missing field is treated as false.
  /// </summary>
  private static bool Wahr(JsonElement objekt, string name) =>
    objekt.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

  /// <summary>
  /// Fällig, wenn seit der letzten Prüfung mindestens <see cref="Abstand"/> vergangen ist —
  /// oder wenn noch nie geprüft wurde oder die letzte Prüfung in der Zukunft liegt.
  /// </summary>
  public static bool Faellig(DateTimeOffset? letztePruefung, DateTimeOffset jetzt) =>
    letztePruefung is not { } letzte || letzte > jetzt || jetzt - letzte >= Abstand;

  /// <summary>
  /// Wird der Bediener bei dieser Fassung an sie erinnert? Neuere Fassung, die er nicht
  /// weggeklickt hat. Ohne Vergleich (<see cref="Fassung.Neuer"/>) kein Hinweis.
  /// </summary>
  public static bool Anbieten(Fassung eigene, Veroeffentlichung? neueste, string? weggeklickt)
  {
    ArgumentNullException.ThrowIfNull(eigene);
    // An equal or older release never produces a notice.
    if (neueste is null || neueste.Fassung.CompareTo(eigene) <= 0) return false;
    var weg = Fassung.Lesen(weggeklickt);
    // A dismissed text that cannot be parsed does not suppress the notice. Dismissing 1.7.0 hides
    // only 1.7.0, and a later 1.8.0 is offered again.
    return weg is null || weg.CompareTo(neueste.Fassung) != 0;
  }

  /// <summary>
  /// Was der Anschluss geantwortet hat.
  /// <see cref="Gefunden"/> trägt die Veröffentlichung; die anderen beiden tragen keine,
  /// und der Unterschied zwischen ihnen ist der, den der Bediener sehen darf.
  /// </summary>
  public enum Ausgang
  {
    /// <summary>Der Anschluss hat geantwortet; die neueste Fassung steht in der Antwort.</summary>
    Gefunden,
    /// <summary>Der Anschluss <b>hat</b> geantwortet — auf etwas, das zu keiner Fassung führt.
    /// Das ist eine Aussage der Gegenseite und wird auch so angezeigt.</summary>
    Beantwortet,
    /// <summary>Der Anschluss hat gar nicht geantwortet. Keine Aussage über die Fassungen.</summary>
    KeineVerbindung,
  }

  /// <summary>Ergebnis einer Abfrage — geparst, ohne die Formen des Zielsystems in die Oberfläche zu tragen.</summary>
  /// <param name="Ausgang">Siehe <see cref="Ergebnis.Ausgang"/>.</param>
  /// <param name="Neueste">Die neueste freigegebene Fassung, falls der Anschluss eine nannte.</param>
  public sealed record Ergebnis(Ausgang Ausgang, Veroeffentlichung? Neueste);

  /// <summary>
  /// Was der Anschluss in einer vertrauenswürdigen Antwort nennt.
  /// </summary>
  /// <param name="Fassung">Die geparste, vergleichbare Fassung (ohne <c>v</c>).</param>
  /// <param name="Tag">Der getragene Tag wie er am Anschluss steht (<c>v1.7.0</c>).</param>
  /// <param name="Seite">Der <i>eigene</i> Veröffentlichungs-Eintrag, vom geparsten Ziel geprüft.</param>
  public sealed record Veroeffentlichung(Fassung Fassung, string Tag, Uri Seite);
}

/*
 * Keeps a lasting usage archive: it reads Claude transcripts and Codex rollout files from where
 * the last read stopped, counts each response or turn once through 64-bit hashes kept in a binary
 * seen file, and sums usage into hour, session and measurement rows. Each batch is written in a
 * fixed order: an open-batch marker naming the month files about to grow, then the appended JSONL
 * rows and seen entries, then the read state. Writing the read state confirms the batch, and the
 * marker is deleted after it. When the state is loaded, rows and seen entries from an unconfirmed
 * batch are stripped, so readers only see rows up to the confirmed batch number. All cached state
 * and every file write go through one lock, and Aktualisiere additionally allows only one run at a
 * time.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using AICockpit.Core.Verbrauch;

namespace AICockpit.Core.Verbrauch
{
  /// <summary>
  /// Das dauerhafte Verbrauchsarchiv: liest Claude-Transkripte und Codex-Rollouts fortlaufend, zählt jede Antwort
  /// einmal, sichert Stunden-, Sitzungs- und Messzeilen chargenweise in Monatsdateien und hält die
  /// Aufbewahrungsfrist ein.
  /// </summary>
  public sealed class VerbrauchsArchiv
  {
    /// <summary>
    /// Default retention in days; FristStufe also returns it for non-finite, zero or negative
    /// input.
    /// </summary>
    public const int StandardFrist = 180;
    /// <summary>
    /// Read-state file holding per-file offsets, the confirmed batch number, measurement states and
    /// timestamps; writing it is what confirms a batch.
    /// </summary>
    internal const string LesestandName = "lesestand.json";
    /// <summary>
    /// Binary dedup file: the header, then one 20-byte entry per appended sighting.
    /// </summary>
    internal const string GesehenName = "gesehen.bin";
    /// <summary>
    /// Marker listing the month files a batch is appending to; it exists only while that batch is
    /// not yet confirmed by the read state.
    /// </summary>
    internal const string OffenName = "charge.offen";

    /// <summary>
    /// Allowed retention steps, in ascending order; FristStufe relies on that order to return the
    /// first step that is large enough.
    /// </summary>
    public static readonly IReadOnlyList<int> FristStufen = [30, 90, 180, 365];
    /// <summary>
    /// Month-file prefixes; Monatsdateien ignores .jsonl files with any other prefix.
    /// </summary>
    private static readonly string[] Arten = ["stunden", "sitzungen", "messung"];

    /// <summary>
    /// Shared serializer settings for the read state and the marker: enums are written as text and
    /// null properties are left out.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptionen = new()
    {
      Converters = { new JsonStringEnumConverter() },
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Header bytes that DekodiereGesehen checks before loading any entry.
    /// </summary>
    internal static readonly byte[] GesehenKopf = "VAGSEEN1"u8.ToArray();

    private readonly ListenPreise _preise;
    private readonly string _home;
    private readonly Func<DateTimeOffset> _jetzt;
    private readonly Func<string, bool> _ausschliessen;
    private readonly Func<string, string> _projektName;
    /// <summary>
    /// Byte threshold after which a Claude read seals an intermediate batch.
    /// </summary>
    private readonly long _commitAbBytes;

    /// <summary>
    /// Lazily loaded cache of the read state and the seen set; null means LadeZustand reads it from
    /// disk again.
    /// </summary>
    private Zustand _zustand;
    /// <summary>
    /// 1 while Aktualisiere runs, otherwise 0; set with CompareExchange and read without the lock
    /// by SichereMessungen.
    /// </summary>
    private int _laeuft;

    /// <summary>Rundet eine Frist in Tagen auf die nächste Aufbewahrungsstufe auf.</summary>
    public static int FristStufe(double tage)
    {
      // NaN, infinities, zero and negatives fall back to the 180-day default instead of being
      // rounded to a step.
      if (!double.IsFinite(tage) || tage <= 0)
      {
        return StandardFrist;
      }

      // Examples: 45 gives 90, 30 gives 30, 200 gives 365.
      foreach (var stufe in FristStufen)
      {
        if (stufe >= tage)
        {
          return stufe;
        }
      }

      // Anything above the largest step is capped, e.g. 1000 gives 365.
      return FristStufen[^1];
    }

    /// <summary>Der Standardordner des Archivs.</summary>
    public static string StandardOrdner => Ablageorte.Verbrauch();

    /// <summary>Der Ablageordner des Archivs.</summary>
    public string Ordner { get; }

    /// <summary>Die Aufbewahrungsfrist. <see cref="SetzeFrist(int)"/> räumt bei jeder Änderung sofort auf.</summary>
    public int FristTage { get; private set; }

    /// <summary>
    /// Guards _zustand, the measurement buffer, retention changes and every archive write; the file
    /// reads in Aktualisiere run outside it.
    /// </summary>
    private readonly object _sperre = new();

    /// <summary>
    /// Claude measurement points that are not yet in any batch; NimmMessung fills it, and
    /// UebernimmMesspuffer followed by EntferneAusMesspuffer drains it.
    /// </summary>
    private readonly Dictionary<MessReihe, List<Messpunkt>> _messPuffer = [];

    public VerbrauchsArchiv(
      string ordner = null,
      int fristTage = StandardFrist,
      ListenPreise preise = null,
      string home = null,
      Func<string, bool> ausschliessen = null,
      Func<string, string> projektName = null,
      long commitAbBytes = 256L * 1024 * 1024,
      Func<DateTimeOffset> jetzt = null)
    {
      Ordner = ordner ?? StandardOrdner;
      // The retention is rounded up to a step just as in SetzeFrist, e.g. 100 becomes 180.
      FristTage = FristStufe(fristTage);
      _preise = preise ?? ListenPreise.Standard;
      _home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      _ausschliessen = ausschliessen ?? (_ => false);
      // The default project-name function captures _home, which is assigned just before it.
      _projektName = projektName ?? (cwd => ProjektName.AusPfad(cwd, _home));
      // Values below 1 become 1, so every Claude file that adds at least one byte then seals its
      // own batch.
      _commitAbBytes = Math.Max(1, commitAbBytes);
      // Injectable clock; every retention cutoff and stored timestamp is taken from it.
      _jetzt = jetzt ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Nimmt einen Messpunkt einer Claude-Reihe in den Puffer auf; sagt, ob er angenommen wurde.
    /// </summary>
    public bool NimmMessung(MessReihe reihe, DateTimeOffset zeit, double prozent, DateTimeOffset? resetsAt)
    {
      // Only Claude series are buffered here, because Codex points come from the rollout events in
      // NimmCodex; a NaN or infinite percentage is rejected.
      if (MessReiheInfo.Quelle(reihe) != VerbrauchsQuelle.Claude || !double.IsFinite(prozent))
      {
        return false;
      }

      lock (_sperre)
      {
        if (!_messPuffer.TryGetValue(reihe, out var buffer))
        {
          buffer = [];
          _messPuffer[reihe] = buffer;
        }

        // Points are appended in arrival order, without sorting or duplicate checks.
        buffer.Add(new Messpunkt(zeit, prozent, resetsAt));
      }

      return true;
    }

    /// <summary>
    /// Übernimmt die Claude-Punkte des Verlaufs seit <paramref name="seit"/> (ohne Angabe alle) über
    /// <see cref="NimmMessung"/>; gibt die Anzahl der angenommenen Punkte zurück.
    /// </summary>
    public int NimmMessungen(UsageHistory verlauf, DateTimeOffset? seit = null)
    {
      ArgumentNullException.ThrowIfNull(verlauf);
      var anzahl = 0;
      // Maps the two Claude history series onto their measurement series; without seit, MinValue
      // lets every sample through.
      foreach (var (reihe, serie) in new[]
      {
        (MessReihe.Claude5h, UsageHistory.Series.ClaudeFiveHour),
        (MessReihe.Claude7d, UsageHistory.Series.ClaudeWeekly),
      })
      {
        foreach (var s in verlauf.Samples(serie, seit ?? DateTimeOffset.MinValue))
        {
          // Points from the history carry no reset time.
          if (NimmMessung(reihe, s.At, s.Value, null))
          {
            anzahl++;
          }
        }
      }

      return anzahl;
    }

    /// <summary>
    /// Siegelt die aufgelaufenen Messungen zu einer eigenen Charge.
    /// </summary>
    public void SichereMessungen()
    {
      // A run that starts right after this check is not a problem: both paths drain the buffer
      // under _sperre, so whichever takes the lock first consumes the points.
      if (Volatile.Read(ref _laeuft) != 0)
      {
        return; // Ein laufender Abruf übernimmt die Messungen selbst.
      }

      lock (_sperre)
      {
        // Sichere needs the loaded state for the next batch number and the stored measurement
        // states.
        LadeZustand();
        var puffer = new Puffer();
        var lauf = new Lauf();
        // The fresh buffer holds only measurement rows and states; the counts collected in this
        // Lauf are discarded.
        var genommen = UebernimmMesspuffer(puffer, lauf);
        // Nothing was buffered in either Claude series: no batch is written.
        if (genommen.Count == 0)
        {
          return;
        }

        // Sealing comes before the removal, so if a write throws, the points stay buffered for the
        // next attempt.
        Sichere(puffer);
        // Removes from the front of each list exactly as many points as were taken.
        EntferneAusMesspuffer(genommen);
      }
    }

    /// <summary>Trägt die Zeilen, die über das Gesicherte hinausgehen, in das Archiv nach.</summary>
    public Lauf Aktualisiere(
      string claudeWurzel,
      string codexWurzel,
      Action<Fortschritt> fortschritt = null,
      CancellationToken abbruch = default)
    {
      // A second concurrent call fails with LaeuftSchon instead of waiting.
      if (Interlocked.CompareExchange(ref _laeuft, 1, 0) != 0)
      {
        throw new VerbrauchsArchivFehler(VerbrauchsArchivFehler.Art.LaeuftSchon);
      }

      try
      {
        return AktualisiereIntern(claudeWurzel, codexWurzel, fortschritt, abbruch);
      }
      catch (Exception ex) when (ex is not OperationCanceledException)
      {
        // A failed write can leave the cached read state with a raised batch number or unwritten
        // changes, so the cache is dropped and reloaded from disk, where an open marker is rolled
        // back; on cancellation the cache stays, because every batch sealed so far is complete.
        lock (_sperre)
        {
          _zustand = null; // Der Zustand wird beim nächsten Zugriff neu von der Platte geladen.
        }

        throw;
      }
      finally
      {
        // Reset in finally, so neither an exception nor a cancellation leaves the run flag set.
        Volatile.Write(ref _laeuft, 0);
      }
    }

    private Lauf AktualisiereIntern(
      string claudeWurzel,
      string codexWurzel,
      Action<Fortschritt> fortschritt,
      CancellationToken abbruch)
    {
      var lauf = new Lauf();

      // Schritt 1: was steht auf der Platte? Tage vor der Frist werden nicht mehr aufgenommen.
      int grenzTag;
      Dictionary<string, DateiStand> bekannt;
      lock (_sperre)
      {
        LadeZustand();
        // Records on days before this are skipped. Example: today is day 20000 with 180 days of
        // retention, so days before 19820 are dropped.
        grenzTag = UtcStunde.Tag(_jetzt()) - FristTage;
        // Copy of the file table, so files can be enumerated and compared without the lock while
        // intermediate seals change the original.
        bekannt = new Dictionary<string, DateiStand>(_zustand.Lesestand.Dateien, StringComparer.Ordinal);
      }

      // Keys of every file enumerated in this run, including files that are unchanged or cannot be
      // stat'ed, so none of them counts as vanished.
      var vorhanden = new HashSet<string>(StringComparer.Ordinal);
      var aufgaben = new List<Aufgabe>();
      void NimmDatei(string pfad, VerbrauchsQuelle quelle)
      {
        // Excluded files are not marked present, so an earlier read state for them is removed
        // below when their source root was scanned.
        if (_ausschliessen(pfad))
        {
          return;
        }

        // The read state is keyed by a hex hash of the normalised full path, not by the path
        // itself.
        var schluessel = DateiSchluessel(pfad);
        vorhanden.Add(schluessel);
        long groesse;
        long geaendert;
        try
        {
          var info = new FileInfo(pfad);
          groesse = info.Length;
          geaendert = info.LastWriteTimeUtc.Ticks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          // A file that cannot be stat'ed is skipped for this run; it was already marked present,
          // so it keeps its previous state.
          return;
        }

        bekannt.TryGetValue(schluessel, out var alt);
        // Size and modification ticks must both match; a changed timestamp alone still causes a
        // read.
        if (alt != null && alt.Groesse == groesse && alt.Geaendert == geaendert)
        {
          return; // Unverändert: der Stand ist schon im Archiv.
        }

        // Wächst die Datei und passt ihr Kopf, geht es am alten Offset weiter; sonst noch einmal von vorn.
        var weiter = alt != null && groesse >= alt.Offset && (alt.Kopf?.Passt(pfad) ?? alt.Offset == 0);
        // The previous state goes along to supply the project name or the Codex reader state when
        // resuming.
        aufgaben.Add(new Aufgabe(pfad, schluessel, quelle, groesse, geaendert, weiter ? alt.Offset : 0, alt));
      }

      if (claudeWurzel != null)
      {
        foreach (var (pfad, _) in TranskriptZaehler.Transkripte(claudeWurzel))
        {
          NimmDatei(pfad, VerbrauchsQuelle.Claude);
        }
      }

      if (codexWurzel != null)
      {
        foreach (var pfad in CodexZaehler.RolloutDateien(codexWurzel))
        {
          NimmDatei(pfad, VerbrauchsQuelle.Codex);
        }
      }

      // Verschwundene Dateien fallen aus dem Lesestand - nur Stände einer Quelle, deren Wurzel tatsächlich
      // aufgezählt wurde.
      var entfernt = new Puffer();
      // Checks every previously known file against this run's enumeration.
      foreach (var (pfad, stand) in bekannt)
      {
        // A source whose root is null was not scanned, so its entries stay even though they are
        // not in vorhanden.
        if (!vorhanden.Contains(pfad)
          && ((claudeWurzel != null && stand.Quelle == VerbrauchsQuelle.Claude)
            || (codexWurzel != null && stand.Quelle == VerbrauchsQuelle.Codex)))
        {
          // Removals ride in the first buffer and are applied by whichever Sichere seals that
          // buffer.
          entfernt.Entfernt.Add(pfad);
        }
      }

      // Schritt 2: lesen. Die Fortschrittsanzeige zählt Bytes.
      long gesamt = aufgaben.Sum(a => a.Groesse - Math.Min(a.Groesse, a.Start));
      int anzahl = aufgaben.Count;
      long gelesen = 0;
      int fertig = 0;
      // Every report carries the fixed total and the current counts of finished and planned files.
      void Melde(Phase phase, long bytes) => fortschritt?.Invoke(new Fortschritt(phase, bytes, gesamt, fertig, anzahl));

      // Rows, file states and removals share one buffer until it is sealed.
      var puffer = entfernt; // enthält schon die Entfernungen
      // Claude files are read first; only they can trigger intermediate seals.
      foreach (var a in aufgaben.Where(a => a.Quelle == VerbrauchsQuelle.Claude))
      {
        abbruch.ThrowIfCancellationRequested();
        // The progress callback adds the byte position within this file to the bytes finished
        // before it.
        var basis = gelesen; // Basiswert je Datei einmal fixieren
        TranskriptZaehler.LeseErgebnis ergebnis;
        try
        {
          // The stored project name is passed only when resuming from a nonzero offset; a read
          // from the start gets null.
          ergebnis = TranskriptZaehler.Lies(a.Pfad, a.Start, a.Start > 0 ? a.Stand?.Projekt : null, _home, b => Melde(Phase.Claude, basis + b), abbruch);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          // No new file state is recorded, so the old offset stays in the read state.
          continue; // Eine einzelne unlesbare Datei wird beim nächsten Lauf erneut gelesen.
        }

        // Progress and the seal threshold count the planned bytes, so the reported bytes reach the
        // total at the end.
        var restBytes = a.Groesse - Math.Min(a.Groesse, a.Start);
        // The lock is held only to merge and possibly seal; the read itself runs without it, so
        // measurements can still be taken meanwhile.
        lock (_sperre)
        {
          // LoescheAlles may have reset the cache to null while the file was being read.
          LadeZustand();
          foreach (var d in ergebnis.Datensaetze)
          {
            NimmClaude(d, puffer, grenzTag, lauf);
          }

          lauf.VerworfeneZeilen += ergebnis.Verworfen;
          lauf.DateienGelesen++;
          // The new offset goes into the same buffer as the file's rows, so one batch confirms
          // both together or neither.
          puffer.Dateien[a.Schluessel] = new DateiStand
          {
            Quelle = VerbrauchsQuelle.Claude,
            Groesse = a.Groesse,
            Geaendert = a.Geaendert,
            Offset = ergebnis.NeuerOffset,
            Kopf = Dateikopf.Fuer(a.Pfad, a.Groesse),
            Projekt = ergebnis.Projekt ?? a.Stand?.Projekt,
          };
          gelesen = basis + restBytes;
          lauf.GeleseneBytes += restBytes;
          puffer.Bytes += restBytes;
          fertig++;
          // Intermediate seal once the buffer covers at least the threshold of read bytes (by
          // default 256 MiB); reading continues into a fresh buffer.
          if (puffer.Bytes >= _commitAbBytes)
          {
            Sichere(puffer);
            puffer = new Puffer();
            lauf.Chargen++;
          }
        }

        // Reported outside the lock.
        Melde(Phase.Claude, gelesen);
      }

      var codexDateien = aufgaben.Where(a => a.Quelle == VerbrauchsQuelle.Codex).ToList();
      if (codexDateien.Count > 0)
      {
        // Die Codex-Ereignisse werden erst gesammelt und dann gemeinsam in zeitlicher Reihenfolge übernommen.
        var zaehler = new CodexZaehler(_projektName);
        var alle = new List<CodexZugEreignis>();
        foreach (var a in codexDateien)
        {
          abbruch.ThrowIfCancellationRequested();
          var basis = gelesen; // Basiswert je Datei einmal fixieren
          CodexLeseErgebnis ergebnis;
          try
          {
            // The Codex reader state is resumed only for a nonzero start; otherwise the file is
            // read from the beginning.
            var stand = a.Start > 0 ? a.Stand?.Codex : null;
            ergebnis = zaehler.Lies(a.Pfad, stand, b => Melde(Phase.Codex, basis + b), abbruch);
          }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
          {
            // The file keeps its previous state and is tried again in the next run.
            continue;
          }

          // Events are only collected here; deduplication and summing happen after every file is
          // read, so events from several files are handled in one common time order.
          alle.AddRange(ergebnis.Ereignisse);
          lauf.VerworfeneZeilen += ergebnis.KaputteZeilen;
          lauf.DateienGelesen++;
          var restBytes = a.Groesse - Math.Min(a.Groesse, a.Start);
          // Codex file states join the buffer that may already hold Claude rows; Codex data never
          // triggers an intermediate seal.
          puffer.Dateien[a.Schluessel] = new DateiStand
          {
            Quelle = VerbrauchsQuelle.Codex,
            Groesse = a.Groesse,
            Geaendert = a.Geaendert,
            Offset = ergebnis.Stand.Offset,
            Kopf = ergebnis.Stand.Kopf,
            Codex = ergebnis.Stand,
          };
          gelesen = basis + restBytes;
          lauf.GeleseneBytes += restBytes;
          fertig++;
          Melde(Phase.Codex, gelesen);
        }

        // Checked before merging, so a cancelled run drops the collected Codex events and their
        // file states together.
        abbruch.ThrowIfCancellationRequested();
        lock (_sperre)
        {
          LadeZustand();
          NimmCodex(alle, puffer, grenzTag, lauf);
        }
      }

      abbruch.ThrowIfCancellationRequested();
      // Sealing phase, reported with the bytes read so far.
      Melde(Phase.Sichern, gelesen);
      lock (_sperre)
      {
        LadeZustand();
        // Buffered Claude points join the final buffer, so they land in the same batch as the data
        // just read.
        var genommen = UebernimmMesspuffer(puffer, lauf);
        // IstLeer also counts file states, removals and measurement states, so a run that only
        // moved offsets still seals a batch.
        if (!puffer.IstLeer)
        {
          // aktualisiert sets the last-update time even when the batch appends no rows.
          Sichere(puffer, aktualisiert: true);
          lauf.Chargen++;
        }

        // Reached only after a successful seal, so on failure the points stay buffered.
        EntferneAusMesspuffer(genommen);
        // Cleanup runs when it has never run or when at least a day has passed since the last run.
        if (_zustand?.Lesestand.LetzteBereinigung == null || _jetzt() - _zustand.Lesestand.LetzteBereinigung >= TimeSpan.FromDays(1))
        {
          BereinigeIntern(); // höchstens einmal am Tag
        }
      }

      return lauf;
    }

    /// <summary>Claude-Datensatz: je Antwort höchstens einmal, wachsende Ausgabe zählt als Nachschlag.</summary>
    private void NimmClaude(VerbrauchsDatensatz d, Puffer p, int grenzTag, Lauf lauf)
    {
      var tag = UtcStunde.Tag(d.Zeit);
      if (tag < grenzTag)
      {
        return;
      }

      // Claude key: hash of the message id under the prefix c|, which keeps it apart from Codex
      // keys under x|.
      var hash = Fnv64.Hash("c|" + d.MsgId);
      // Output is clamped to fit the 4-byte field of the seen file: negatives become 0, values
      // above uint.MaxValue become uint.MaxValue.
      var ausgabe = (uint)Math.Clamp(d.Output, 0, uint.MaxValue);
      VerbrauchsWerte werte;
      // The batch buffer is checked first because it holds the newest output for this message
      // within the run. Example: first seen with output 100, a later line with 250 adds 150 output
      // tokens.
      if ((p.Gesehen.TryGetValue(hash, out var alt) || _zustand.Gesehen.TryGetValue(hash, out alt)) && ausgabe > alt.Ausgabe)
      {
        var nachschlag = ausgabe - alt.Ausgabe;
        // A top-up carries only output tokens, priced for the record's model and time, with a
        // response count of 0 so the response is not counted twice.
        werte = new VerbrauchsWerte(0, nachschlag, 0, 0, 0, 0, 0, _preise.Gegenwert(d.Modell, d.Zeit,
          new VerbrauchsTokens(0, nachschlag, 0, 0, 0)));
        // The first-sighting day is kept, so pruning depends on when the response first appeared.
        p.Gesehen[hash] = new Gesehen(alt.Tag, ausgabe);
      }
      else if (!p.Gesehen.ContainsKey(hash) && !_zustand.Gesehen.ContainsKey(hash))
      {
        // A new response counts once, with every token kind and its full list-price value.
        werte = new VerbrauchsWerte(d.Input, d.Output, d.CacheRead, d.CacheWrite5m, d.CacheWrite1h, 0, 1,
          _preise.Gegenwert(d));
        p.Gesehen[hash] = new Gesehen((uint)Math.Max(0, tag), ausgabe);
        lauf.NeueAntworten++;
      }
      else
      {
        // A known message whose output did not grow, e.g. the same line read again, adds nothing.
        return; // schon gezählt
      }

      var stunde = UtcStunde.Index(d.Zeit);
      // Rows are grouped by hour, source, project, model and effort; a null effort becomes an
      // empty string and forms one group. A top-up lands in the hour of the line that carries it.
      var bisher = p.Stunden.GetValueOrDefault(new StundenSchluessel(stunde, VerbrauchsQuelle.Claude, d.Projekt, d.Modell, d.Effort ?? ""));
      p.Stunden[new StundenSchluessel(stunde, VerbrauchsQuelle.Claude, d.Projekt, d.Modell, d.Effort ?? "")] = bisher + werte;
      // Session rows are keyed by day rather than by hour.
      p.NimmSitzung(new SitzungsSchluessel(tag, VerbrauchsQuelle.Claude, d.SitzungId, d.Projekt), werte);
    }

    /// <summary>Codex-Ereignisse: je Schlüssel einmal gezählt (Hash unter dem Präfix <c>x|</c>), in zeitlicher Reihenfolge; die neuen Ereignisse liefern auch die Codex-Messpunkte.</summary>
    private void NimmCodex(List<CodexZugEreignis> alle, Puffer p, int grenzTag, Lauf lauf)
    {
      var neueZuege = new List<CodexZugEreignis>();
      // Sorted by time, then ordinally by key, so the result does not depend on file order and the
      // measurement steps below see points in time order.
      foreach (var ereignis in alle.OrderBy(x => x.Zeit).ThenBy(x => x.Schluessel, StringComparer.Ordinal))
      {
        var tag = UtcStunde.Tag(ereignis.Zeit);
        if (tag < grenzTag)
        {
          continue;
        }

        var hash = Fnv64.Hash("x|" + ereignis.Schluessel);
        if (p.Gesehen.ContainsKey(hash) || _zustand.Gesehen.ContainsKey(hash))
        {
          continue;
        }

        // For Codex only the presence of a key matters, so its output field stays 0.
        p.Gesehen[hash] = new Gesehen((uint)Math.Max(0, tag), 0);
        neueZuege.Add(ereignis);

        // Events without usage still count as seen and can still supply measurement points.
        if (ereignis.Verbrauch is { } cv)
        {
          // Uncached input is input minus cache reads and cache writes, never below 0: 1000, 600
          // and 100 give 300. The USD value is 0 and the response count is 1.
          var werte = new VerbrauchsWerte(
            Math.Max(0, cv.Eingabe - cv.EingabeAusCache - cv.CacheSchreiben),
            cv.Ausgabe, cv.EingabeAusCache, cv.CacheSchreiben, 0, cv.Denken, 1, 0);
          var stunde = UtcStunde.Index(ereignis.Zeit);
          // A missing project or model is grouped under _unbekannt.
          var sk = new StundenSchluessel(stunde, VerbrauchsQuelle.Codex,
            ereignis.Projekt ?? "_unbekannt", ereignis.Modell ?? "_unbekannt", ereignis.Aufwand ?? "");
          p.Stunden[sk] = p.Stunden.GetValueOrDefault(sk) + werte;
          p.NimmSitzung(new SitzungsSchluessel(tag, VerbrauchsQuelle.Codex, ereignis.SitzungId, sk.Projekt), werte);
          lauf.NeueCodexZuege++;
        }
      }

      // Messpunkte aus den neuen Ereignissen
      foreach (var reihe in new[] { MessReihe.Codex5h, MessReihe.Codex7d })
      {
        // Reference point: this buffer's latest state for the series if the run has already set
        // one, otherwise the state stored in the read state.
        var letzter = p.MessStand.TryGetValue(MessReiheInfo.Roh(reihe), out var a) ? (Messpunkt?)a
          : _zustand.Lesestand.Mess.TryGetValue(MessReiheInfo.Roh(reihe), out var b) ? b.Punkt : null;
        foreach (var ereignis in neueZuege)
        {
          // Each series takes its own window from the event; an event without that window is
          // skipped for the series.
          var fenster = MessReiheInfo.IstFuenfStunden(reihe) ? ereignis.FuenfStunden : ereignis.SiebenTage;
          if (fenster == null)
          {
            continue;
          }

          var punkt = new Messpunkt(ereignis.Zeit, fenster.BelegtProzent, fenster.Zuruecksetzung);
          // Only when Schritt yields a step does the point become the new reference.
          if (Zuordnung.Schritt(letzter, punkt, MessReiheInfo.FensterLaenge(reihe)) is { } schritt)
          {
            letzter = punkt;
            // Der Schritt fällt in die Stunde des Ereignisses
            var stunde = UtcStunde.Index(ereignis.Zeit);
            var ziel = new MessZiel(ereignis.Projekt ?? "_unbekannt",
              ereignis.Modell ?? "_unbekannt", ereignis.Aufwand ?? "");
            // Von and Bis are both the event's hour, a reset counts as 1, one point is recorded
            // and the current percentage becomes the reading; Sichere replaces the batch number 0.
            p.Nimm(new MessZeile(new MessSchluessel(reihe, stunde, stunde, ziel), schritt.Delta, schritt.Reset ? 1 : 0, 1,
              punkt.Prozent, Charge: 0));
            lauf.NeueMesspunkte++;
          }
        }

        // A series with no reference point at all leaves the stored state unchanged.
        if (letzter is { } x)
        {
          p.MessStand[MessReiheInfo.Roh(reihe)] = x;
        }
      }
    }

    /// <summary>Überträgt die gepufferten Claude-Messpunkte innerhalb der Frist in den Puffer; gibt zurück, wie viele Punkte je Reihe genommen wurden.</summary>
    private Dictionary<MessReihe, int> UebernimmMesspuffer(Puffer p, Lauf lauf)
    {
      var genommen = new Dictionary<MessReihe, int>();
      // Cutoff is the start of the first retained day, taken as that day's hour index. Example:
      // today is day 20000 with 180 days, so hour 19820 × 24 = 475680.
      var grenze = UtcStunde.Beginn((UtcStunde.Tag(_jetzt()) - FristTage) * 24);
      foreach (var reihe in new[] { MessReihe.Claude5h, MessReihe.Claude7d })
      {
        if (!_messPuffer.TryGetValue(reihe, out var punkte) || punkte.Count == 0)
        {
          continue;
        }

        // The count is taken before filtering, so points older than the cutoff are also removed
        // from the buffer afterwards.
        genommen[reihe] = punkte.Count;
        var letzter = p.MessStand.TryGetValue(MessReiheInfo.Roh(reihe), out var a) ? (Messpunkt?)a
          : _zustand.Lesestand.Mess.TryGetValue(MessReiheInfo.Roh(reihe), out var b) ? b.Punkt : null;
        // Only points inside the retention window become rows; the new state continues from the
        // last stored reference.
        var (messungen, neuerStand) = Zuordnung.MessZeilen(punkte.Where(x => x.Zeit >= grenze).ToList(), reihe, letzter);
        foreach (var m in messungen)
        {
          p.Nimm(m);
          lauf.NeueMesspunkte += m.Punkte;
        }

        if (neuerStand is { } v)
        {
          p.MessStand[MessReiheInfo.Roh(reihe)] = v;
        }
      }

      return genommen;
    }

    /// <summary>Die übernommenen Punkte verschwinden aus dem Puffer.</summary>
    private void EntferneAusMesspuffer(Dictionary<MessReihe, int> genommen)
    {
      foreach (var (reihe, anzahl) in genommen)
      {
        if (_messPuffer.TryGetValue(reihe, out var punkte))
        {
          // Math.Min keeps the removal within the current list length.
          punkte.RemoveRange(0, Math.Min(anzahl, punkte.Count));
        }
      }
    }

    /// <summary>
    /// Der gesicherte Bestand für die Anzeige ab dem angefragten Zeitpunkt. Liest von der Platte.
    /// </summary>
    public ArchivDaten Daten(DateTimeOffset? ab = null)
    {
      lock (_sperre)
      {
        LadeZustand();
        // Rows stamped with a higher batch than the confirmed one stay hidden.
        var charge = _zustand.Lesestand.Charge;
        // Session files are filtered by the month of ab; without ab the empty string sorts before
        // every month, so every file is read.
        var ersterMonat = ab != null ? UtcStunde.Monat(UtcStunde.Tag(ab.Value)) : "";
        // Stunden und Messungen reichen eine Woche und eine Stunde vor den Zeitpunkt zurück
        var ersterStundenMonat = ab != null ? UtcStunde.Monat(UtcStunde.Tag(UtcStunde.Index(ab.Value) - Zuordnung.LaengsteSpanne)) : "";

        var stunden = new Dictionary<StundenSchluessel, StundenZeile>();
        var sitzungen = new Dictionary<SitzungsSchluessel, SitzungsZeile>();
        var messungen = new Dictionary<MessSchluessel, MessZeile>();
        var messungenReihenfolge = new List<MessSchluessel>();
        foreach (var (art, monat, datei) in Monatsdateien())
        {
          var grenze = art == "sitzungen" ? ersterMonat : ersterStundenMonat;
          if (string.CompareOrdinal(monat, grenze) < 0)
          {
            continue;
          }

          switch (art)
          {
            case "stunden":
              // Rows with the same key from different batches or lines are summed by Fasse.
              foreach (var z in LiesZeilen(datei, charge, ZeilenJson.LiesStunde))
              {
                Fasse(z, stunden);
              }

              break;
            case "sitzungen":
              foreach (var z in LiesZeilen(datei, charge, ZeilenJson.LiesSitzung))
              {
                Fasse(z, sitzungen);
              }

              break;
            default:
              foreach (var z in LiesZeilen(datei, charge, ZeilenJson.LiesMessung))
              {
                // Measurements keep the order of first appearance across files read in month
                // order.
                if (!messungen.ContainsKey(z.Schluessel))
                {
                  messungenReihenfolge.Add(z.Schluessel);
                }

                Fasse(z, messungen);
              }

              break;
          }
        }

        // Hour rows are sorted like batch rows; sessions by day, then ordinally by session id.
        return new ArchivDaten(
          stunden.Values.OrderBy(z => z.Schluessel, SchluesselVergleich.Instanz).ToList(),
          sitzungen.Values.OrderBy(z => z.Schluessel.Tag).ThenBy(z => z.Schluessel.Sitzung, StringComparer.Ordinal).ToList(),
          messungenReihenfolge.Select(k => messungen[k]).ToList());
      }
    }

    /// <summary>
    /// Ordnet die Stundensätze des Zeitraums den Messfenstern zu, nach dem gewählten Gewicht. Liest von der Platte.
    /// </summary>
    public ZuordnungsErgebnis Zuordne(Gewicht gewicht = Gewicht.Gegenwert, DateTimeOffset? ab = null)
    {
      // Daten takes the lock; the calculation itself runs outside it.
      var daten = Daten(ab);
      var ergebnis = Zuordnung.Berechne(daten.Stunden, daten.Messungen, gewicht);
      // The calculation sees every row Daten returned, including rows before ab; only the result
      // is cut to ab.
      return ab is { } von ? ergebnis.Gefiltert(von) : ergebnis;
    }

    /// <summary>Der Stand des Archivs für die Anzeige.</summary>
    public Info HoleInfo()
    {
      lock (_sperre)
      {
        LadeZustand();
        var lesestand = _zustand.Lesestand;
        long groesse = 0;
        // Size counts every file directly in the folder, including the read state, the seen file
        // and any leftover temporary files.
        foreach (var pfad in SichereDateiliste())
        {
          try
          {
            // A file that vanishes or is locked is left out of the sum.
            groesse += new FileInfo(pfad).Length;
          }
          catch (IOException)
          {
          }
        }

        var monatsdateien = Monatsdateien();
        var projekte = new HashSet<string>(StringComparer.Ordinal);
        // Projects are counted from the hour rows of every month and both sources.
        foreach (var (art, _, datei) in monatsdateien)
        {
          if (art == "stunden")
          {
            foreach (var z in LiesZeilen(datei, lesestand.Charge, ZeilenJson.LiesStunde))
            {
              projekte.Add(z.Schluessel.Projekt);
            }
          }
        }

        // The oldest stored hour index becomes the start of that hour.
        var rueckwirkendAb = lesestand.AeltesteStunde is { } aeltesteStunde ? UtcStunde.Beginn(aeltesteStunde) : (DateTimeOffset?)null;
        return new Info(rueckwirkendAb, lesestand.GesichertSeit, lesestand.LetzteAktualisierung, groesse,
          monatsdateien.Count, projekte.Count, FristTage, lesestand.Dateien.Count);
      }
    }

    /// <summary>Setzt die Aufbewahrungsfrist um; bei jeder Änderung wird sofort bereinigt.</summary>
    public void SetzeFrist(int tage)
    {
      // Rounded before locking, e.g. 120 becomes 180.
      var stufe = FristStufe(tage);
      lock (_sperre)
      {
        // An unchanged step causes no cleanup: with 180 set, a call with 120 returns here.
        if (stufe == FristTage)
        {
          return;
        }

        FristTage = stufe;
        // A shorter retention deletes expired months at once; a longer one only records the new
        // cutoff.
        BereinigeIntern();
      }
    }

    /// <summary>Räumt auf: abgelaufene Monatsdateien, alte <c>gesehen</c>-Einträge, zu große <c>gesehen</c>-Datei.</summary>
    public void Bereinige()
    {
      lock (_sperre)
      {
        BereinigeIntern();
      }
    }

    private void BereinigeIntern()
    {
      LadeZustand();
      var z = _zustand;
      // Same cutoff rule as in Aktualisiere.
      var grenzTag = UtcStunde.Tag(_jetzt()) - FristTage;
      foreach (var (art, monat, datei) in Monatsdateien())
      {
        // A month file is deleted once the day TagNachMonat returns for its month is at or before
        // the cutoff.
        if (UtcStunde.TagNachMonat(monat) is { } monatsTag && monatsTag <= grenzTag)
        {
          try
          {
            File.Delete(datei);
          }
          catch (IOException)
          {
          }

          // The compaction size is forgotten even if the delete failed.
          z.Lesestand.Kompakt.Remove(Path.GetFileName(datei));
        }
      }

      // Seen entries outlive the retention by two days: with a cutoff at day 19820, entries before
      // day 19818 are dropped.
      var gesehenGrenze = grenzTag - 2;
      var anzahl = z.Gesehen.Count;
      foreach (var schluessel in z.Gesehen.Where(kv => kv.Value.Tag < gesehenGrenze).Select(kv => kv.Key).ToList())
      {
        z.Gesehen.Remove(schluessel);
      }

      // Rewritten when entries were dropped, or when the file exceeds twice its valid size plus
      // 256 KiB; for 10000 entries that is above 662160 bytes.
      if (z.Gesehen.Count != anzahl || z.GesehenGroesse > GesehenGroesse(z.Gesehen.Count) * 2 + 256 * 1024)
      {
        z.GesehenGroesse = SchreibeGesehen(z.Gesehen, z.Lesestand.Charge);
      }

      // Recomputed from the remaining files, because the deleted months may have held the oldest
      // hour.
      z.Lesestand.AeltesteStunde = AeltesteStunde(z.Lesestand.Charge);
      z.Lesestand.LetzteBereinigung = _jetzt();
      // The read state is written even when nothing was deleted, to store the cleanup time.
      SchreibeLesestand(z.Lesestand);
    }

    /// <summary>Löscht alle Dateien des Archivs und vergisst Zustand und Messpuffer.</summary>
    public void LoescheAlles()
    {
      lock (_sperre)
      {
        // Deletes every file directly in the folder, including the read state, the marker and the
        // seen file.
        foreach (var pfad in SichereDateiliste())
        {
          try
          {
            File.Delete(pfad);
          }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
          {
          }
        }

        // The next access starts from an empty state; the retention setting is kept.
        _zustand = null;
        _messPuffer.Clear();
      }
    }

    // ============================================================================================
    // Die Charge
    // ============================================================================================

    /// <summary>
    /// Schreibt den Puffer als neue Charge: erst die offene Charge, dann die Zeilen und die <c>gesehen</c>-Einträge,
    /// dann der Lesestand.
    /// </summary>
    private void Sichere(Puffer p, bool aktualisiert = false)
    {
      // Callers hold _sperre and have loaded _zustand.
      var z = _zustand;
      // The new batch number takes effect only when the read state is written.
      var charge = z.Lesestand.Charge + 1;

      // Je Monat eine Datei; Stunden nach Schlüssel, Sitzungen nach Tag, Messwerte in Aufnahmereihenfolge
      var zeilen = new SortedDictionary<string, MemoryStream>(StringComparer.Ordinal);
      void Haenge(string name, byte[] json)
      {
        if (!zeilen.TryGetValue(name, out var puffer))
        {
          puffer = new MemoryStream();
          zeilen[name] = puffer;
        }

        puffer.Write(json);
        puffer.WriteByte((byte)'\n');
      }

      // Hour rows with empty values are not written, but their hours still count toward the oldest
      // hour below.
      foreach (var (sk, w) in p.Stunden.OrderBy(kv => kv.Key, SchluesselVergleich.Instanz))
      {
        if (!w.IstLeer)
        {
          Haenge("stunden-" + UtcStunde.Monat(UtcStunde.Tag(sk.Stunde)) + ".jsonl",
            ZeilenJson.Kodiere(new StundenZeile(sk, w, charge)));
        }
      }

      foreach (var (sk, w) in p.Sitzungen.OrderBy(kv => kv.Key.Tag))
      {
        Haenge("sitzungen-" + UtcStunde.Monat(sk.Tag) + ".jsonl",
          ZeilenJson.Kodiere(new SitzungsZeile(sk, w.Anzahl, w.Roh, w.Usd, charge)));
      }

      foreach (var sk in p.MessReihenfolge)
      {
        // The buffered row object itself is stamped with this batch.
        var z0 = p.Mess[sk];
        z0.Charge = charge;
        Haenge("messung-" + UtcStunde.Monat(UtcStunde.Tag(z0.Schluessel.Von)) + ".jsonl", ZeilenJson.Kodiere(z0));
      }

      Directory.CreateDirectory(Ordner);
      var offen = Datei(OffenName);
      // Nur mit Inhalt wird eine offene Charge vermerkt und angehängt
      var anhaengen = zeilen.Count > 0 || p.Gesehen.Count > 0;
      if (anhaengen)
      {
        // The marker is written atomically before any append, so after a crash LadeZustand knows
        // which files may hold unconfirmed rows.
        SchreibeAtomar(JsonSerializer.SerializeToUtf8Bytes(new OffeneCharge
        {
          Charge = charge,
          Dateien = [.. zeilen.Keys],
        }, JsonOptionen), offen);
        foreach (var (name, puffer) in zeilen)
        {
          // Each month file receives one append, which first completes a missing final newline.
          HaengeAn(puffer.ToArray(), Datei(name));
        }

        // Seen entries carry the batch number; after a crash, loading skips entries above the
        // confirmed batch instead of stripping them through the marker.
        if (p.Gesehen.Count > 0)
        {
          using var neu = new MemoryStream();
          // The header is written only when no seen bytes are known, i.e. the file was neither
          // loaded nor written yet.
          if (z.GesehenGroesse == 0)
          {
            neu.Write(GesehenKopf);
          }

          foreach (var (hash, g) in p.Gesehen)
          {
            Kodiere(hash, g, charge, neu);
          }
          // Appended without the newline check, because the file is binary.
          HaengeAn(neu.ToArray(), Datei(GesehenName), false);
          // The tracked size drives the rewrite checks in cleanup and compaction.
          z.GesehenGroesse += (int)neu.Length;
        }
      }

      var lesestand = z.Lesestand;
      lesestand.Charge = charge;
      foreach (var (pfad, stand) in p.Dateien)
      {
        lesestand.Dateien[pfad] = stand;
      }

      // Removals are applied after the new file states.
      foreach (var pfad in p.Entfernt)
      {
        lesestand.Dateien.Remove(pfad);
      }

      foreach (var (key, punkt) in p.MessStand)
      {
        lesestand.Mess[key] = new GespeicherterPunkt(punkt);
      }

      // Set once, by the first batch that appends anything.
      if (lesestand.GesichertSeit == null && anhaengen)
      {
        lesestand.GesichertSeit = _jetzt();
      }

      if (aktualisiert || anhaengen)
      {
        lesestand.LetzteAktualisierung = _jetzt();
      }

      if (p.Stunden.Count > 0)
      {
        // The oldest hour only moves back: the stored value is kept unless this batch has an
        // earlier hour.
        var aeltesteStunde = p.Stunden.Keys.Min(s => s.Stunde);
        lesestand.AeltesteStunde = Math.Min(lesestand.AeltesteStunde ?? aeltesteStunde, aeltesteStunde);
      }

      // Das Siegel: erst steht der Lesestand, dann fällt die offene Charge weg.
      SchreibeLesestand(lesestand);
      if (anhaengen)
      {
        try
        {
          File.Delete(offen);
        }
        catch (IOException)
        {
        }
      }

      // Seen entries enter the in-memory set only after the read state is written.
      foreach (var (gh, g) in p.Gesehen)
      {
        z.Gesehen[gh] = g;
      }

      // Only the files this batch touched are checked for compaction.
      VerdichteWennNoetig(zeilen.Keys.ToList());
    }

    /// <summary>
    /// Schreibt eine Monatsdatei verdichtet neu - je Schlüssel eine Zeile -, sobald sie größer als 64 KiB und mehr
    /// als doppelt so groß wie nach der letzten Verdichtung ist; ebenso eine zu groß gewordene <c>gesehen</c>-Datei.
    /// </summary>
    private void VerdichteWennNoetig(List<string> namen)
    {
      var z = _zustand;
      var geaendert = false;
      foreach (var name in namen)
      {
        var pfad = Datei(name);
        long groesse;
        try
        {
          groesse = new FileInfo(pfad).Length;
        }
        catch (IOException)
        {
          continue;
        }

        // 0 when the file has never been compacted.
        long kompaktGroesse = z.Lesestand.Kompakt.GetValueOrDefault(name);
        // With no compaction yet the threshold is 64 KiB; after compacting to 100 KiB it is 200
        // KiB.
        if (groesse <= Math.Max(64 * 1024, kompaktGroesse * 2))
        {
          continue;
        }

        // Sichere has already raised the confirmed number, so the rows just appended are included
        // and every merged row is stamped with it.
        var charge = z.Lesestand.Charge;
        using var roh = new MemoryStream();
        void Zeile(byte[] json)
        {
          roh.Write(json);
          roh.WriteByte((byte)'\n');
        }

        if (name.StartsWith("stunden-", StringComparison.Ordinal))
        {
          var map = new Dictionary<StundenSchluessel, StundenZeile>();
          foreach (var z0 in LiesZeilen(pfad, charge, ZeilenJson.LiesStunde))
          {
            Fasse(z0, map);
          }

          foreach (var z0 in map.Values.OrderBy(x => x.Schluessel, SchluesselVergleich.Instanz))
          {
            z0.Charge = charge;
            Zeile(ZeilenJson.Kodiere(z0));
          }
        }
        else if (name.StartsWith("sitzungen-", StringComparison.Ordinal))
        {
          var map = new Dictionary<SitzungsSchluessel, SitzungsZeile>();
          foreach (var z0 in LiesZeilen(pfad, charge, ZeilenJson.LiesSitzung))
          {
            Fasse(z0, map);
          }

          foreach (var z0 in map.Values.OrderBy(x => x.Schluessel.Tag))
          {
            z0.Charge = charge;
            Zeile(ZeilenJson.Kodiere(z0));
          }
        }
        else
        {
          var map = new Dictionary<MessSchluessel, MessZeile>();
          var reihenfolge = new List<MessSchluessel>();
          foreach (var z0 in LiesZeilen(pfad, charge, ZeilenJson.LiesMessung))
          {
            if (!map.ContainsKey(z0.Schluessel))
            {
              reihenfolge.Add(z0.Schluessel);
            }

            Fasse(z0, map);
          }

          foreach (var sk in reihenfolge)
          {
            var z0 = map[sk];
            z0.Charge = charge;
            Zeile(ZeilenJson.Kodiere(z0));
          }
        }

        // The file is replaced by rename, so readers see either the old or the compacted content.
        SchreibeAtomar(roh.ToArray(), pfad);
        // The compacted size is stored in the read state for the next threshold.
        z.Lesestand.Kompakt[name] = roh.Length;
        geaendert = true;
      }

      // Same seen-file rule as in cleanup: over twice the valid size plus 256 KiB.
      var gesehenGueltig = GesehenGroesse(z.Gesehen.Count);
      if (z.GesehenGroesse > gesehenGueltig * 2 + 256 * 1024)
      {
        z.GesehenGroesse = SchreibeGesehen(z.Gesehen, z.Lesestand.Charge);
      }

      if (geaendert)
      {
        // Rewritten only when a month file was compacted, because the compaction sizes live in the
        // read state.
        SchreibeLesestand(z.Lesestand);
      }
    }

    // ============================================================================================
    // Archivzustand
    // ============================================================================================

    private void LadeZustand()
    {
      if (_zustand != null)
      {
        return;
      }

      // Outside Windows the folder is created with user-only permissions.
      OrdnerAnlegen(Ordner);
      Lesestand lesestand;
      try
      {
        // A missing file or a null JSON result gives an empty state, so every source file is read
        // again from the start.
        lesestand = File.Exists(Datei(LesestandName))
          ? JsonSerializer.Deserialize<Lesestand>(File.ReadAllBytes(Datei(LesestandName)), JsonOptionen) ?? new Lesestand()
          : new Lesestand();
      }
      catch (Exception ex) when (ex is JsonException or IOException)
      {
        lesestand = new Lesestand(); // unlesbar: der nächste Lauf liest alle Dateien neu
      }

      // Eine offene Charge, die der Lesestand nicht bestätigt, wird aus den Monatsdateien entfernt.
      var offen = Datei(OffenName);
      var zurueckgerollt = false;
      if (File.Exists(offen))
      {
        try
        {
          var rahmen = JsonSerializer.Deserialize<OffeneCharge>(File.ReadAllBytes(offen), JsonOptionen);
          // Only a marker with a higher batch than the confirmed one causes stripping; an equal or
          // lower one means the read state was already written.
          if (rahmen != null && rahmen.Charge > lesestand.Charge)
          {
            foreach (var name in rahmen.Dateien.Where(n => n.EndsWith(".jsonl", StringComparison.Ordinal)))
            {
              // Names with directory parts are skipped, so stripping stays inside the archive
              // folder.
              if (Path.GetFileName(name) != name)
              {
                continue; // nur reine Dateinamen
              }

              EntferneUnbestaetigte(Datei(name), lesestand.Charge);
            }

            zurueckgerollt = true;
          }
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
          // unlesbar: nur aufräumen
        }

        // The marker is deleted in every case, including when it was unreadable.
        try
        {
          File.Delete(offen);
        }
        catch (IOException)
        {
        }
      }

      var gesehen = new Dictionary<ulong, Gesehen>();
      var groesse = 0;
      try
      {
        if (File.Exists(Datei(GesehenName)))
        {
          var roh = File.ReadAllBytes(Datei(GesehenName));
          groesse = roh.Length;
          // Entries from batches above the confirmed one are skipped; a later entry for the same
          // hash overwrites an earlier one.
          DekodiereGesehen(roh, lesestand.Charge, (h, g) => gesehen[h] = g);
        }
      }
      catch (IOException)
      {
      }

      _zustand = new Zustand(lesestand, gesehen, groesse);
      // After a rollback the seen file is rewritten without the skipped entries, so they disappear
      // from disk too.
      if (zurueckgerollt)
      {
        _zustand.GesehenGroesse = SchreibeGesehen(gesehen, lesestand.Charge);
      }
    }

    /// <summary>Behält nur die Zeilen, deren Charge angegeben und bestätigt ist.</summary>
    private static void EntferneUnbestaetigte(string pfad, int charge)
    {
      if (!File.Exists(pfad))
      {
        return;
      }

      var roh = File.ReadAllBytes(pfad);
      using var ausgabe = new MemoryStream();
      foreach (var (beginn, laenge) in Zeilen(roh))
      {
        try
        {
          using var doc = JsonDocument.Parse(roh.AsMemory(beginn, laenge));
          // Unlike LiesZeilen, a row without a batch number is dropped here, along with
          // non-objects and rows from unconfirmed batches.
          if (doc.RootElement.ValueKind != JsonValueKind.Object
            || ZeilenJson.Charge(doc.RootElement) is not { } ch || ch > charge)
          {
            continue;
          }
        }
        catch (JsonException)
        {
          continue; // nicht lesbar: fällt weg
        }

        ausgabe.Write(roh, beginn, laenge);
        ausgabe.WriteByte((byte)'\n');
      }

      // The file is rewritten even when no row was dropped.
      SchreibeAtomar(ausgabe.ToArray(), pfad);
    }

    /// <summary>
    /// Every entry is restamped with the given batch number.
    /// </summary>
    private int SchreibeGesehen(Dictionary<ulong, Gesehen> g, int charge)
    {
      // Capacity is preset to the exact size: header plus 20 bytes per entry.
      using var ausgabe = new MemoryStream(GesehenGroesse(g.Count));
      ausgabe.Write(GesehenKopf);
      foreach (var (hash, gesehen) in g)
      {
        Kodiere(hash, gesehen, charge, ausgabe);
      }

      SchreibeAtomar(ausgabe.ToArray(), Datei(GesehenName));
      // The byte count becomes the tracked seen-file size.
      return (int)ausgabe.Length;
    }

    private int? AeltesteStunde(int charge)
    {
      // The files come ordered by month, so the first month with hour rows holds the minimum and
      // later months are not read.
      foreach (var (art, _, datei) in Monatsdateien())
      {
        if (art != "stunden")
        {
          continue;
        }

        // Only rows up to the confirmed batch count.
        var zeilen = LiesZeilen(datei, charge, ZeilenJson.LiesStunde);
        if (zeilen.Count > 0)
        {
          return zeilen.Min(z => z.Schluessel.Stunde);
        }
      }

      return null;
    }

    private void SchreibeLesestand(Lesestand ls)
    {
      // Written atomically; this write is what confirms a batch.
      SchreibeAtomar(JsonSerializer.SerializeToUtf8Bytes(ls, JsonOptionen), Datei(LesestandName));
    }

    private string Datei(string name) => Path.Combine(Ordner, name);

    private IEnumerable<string> SichereDateiliste()
    {
      try
      {
        // Only files directly in the folder; a missing or unreadable folder gives an empty list.
        return Directory.Exists(Ordner) ? Directory.GetFiles(Ordner) : [];
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        return [];
      }
    }

    /// <summary>Die Monatsdateien des Ordners (<c>art-JJJJ-MM.jsonl</c>), nach Monat und Art geordnet.</summary>
    private List<(string Art, string Monat, string Pfad)> Monatsdateien()
    {
      var ergebnis = new List<(string Art, string Monat, string Pfad)>();
      foreach (var voll in SichereDateiliste())
      {
        var name = Path.GetFileName(voll);
        if (!name.EndsWith(".jsonl", StringComparison.Ordinal))
        {
          continue;
        }

        // Strips the six characters of .jsonl.
        var basis = name[..^6];
        // The first dash separates the kind from the month part.
        var strich = basis.IndexOf('-', StringComparison.Ordinal);
        if (strich < 0)
        {
          continue;
        }

        var art = basis[..strich];
        var monat = basis[(strich + 1)..];
        // The month part must be 7 characters long and accepted by TagNachMonat.
        if (Array.IndexOf(Arten, art) < 0 || monat.Length != 7 || UtcStunde.TagNachMonat(monat) == null)
        {
          continue;
        }

        ergebnis.Add((art, monat, voll));
      }

      // Ordered by month, then by kind, both ordinally.
      return ergebnis.OrderBy(x => x.Monat, StringComparer.Ordinal).ThenBy(x => x.Art, StringComparer.Ordinal).ToList();
    }

    /// <summary>Der Schlüssel einer gelesenen Datei: Hash ihres normalisierten vollen Pfads.</summary>
    internal static string DateiSchluessel(string pfad) => Fnv64.Hex(Fnv64.Hash(ProjektName.Normalisiert(Path.GetFullPath(pfad))));

    // ============================================================================================
    // Das Lesen einer Sicherungsdatei
    // ============================================================================================

    /// <summary>Die Zeilen im Rohbild als Beginn und Länge; leere Zeilen werden übergangen, auch die letzte Zeile ohne Zeilenende zählt.</summary>
    private static IEnumerable<(int Beginn, int Laenge)> Zeilen(byte[] roh)
    {
      // Example: the bytes a, newline, newline, b give (0, 1) and (3, 1).
      var beginn = 0;
      while (beginn < roh.Length)
      {
        var treffer = Array.IndexOf(roh, (byte)'\n', beginn);
        // Without a further newline, the line runs to the end of the data.
        var ende = treffer < 0 ? roh.Length : treffer;
        if (ende > beginn)
        {
          yield return (beginn, ende - beginn);
        }

        beginn = ende + 1;
      }
    }

    /// <summary>
    /// Die Zeilen einer Sicherungsdatei bis zur angegebenen Charge; Zeilen ohne Charge-Angabe gelten als gesichert,
    /// unlesbare Zeilen werden übergangen.
    /// </summary>
    internal static List<T> LiesZeilen<T>(string pfad, int charge, Func<JsonElement, T> lies) where T : class
    {
      var ergebnis = new List<T>();
      byte[] roh;
      try
      {
        // An unreadable file yields no rows instead of an error.
        roh = File.ReadAllBytes(pfad);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        return ergebnis;
      }

      foreach (var (beginn, laenge) in Zeilen(roh))
      {
        try
        {
          using var doc = JsonDocument.Parse(roh.AsMemory(beginn, laenge));
          if (doc.RootElement.ValueKind != JsonValueKind.Object)
          {
            continue;
          }

          // Rows without a batch number are kept; rows from a higher batch are hidden.
          if (ZeilenJson.Charge(doc.RootElement) is { } ch && ch > charge)
          {
            continue;
          }

          // A reader that returns null skips the row.
          if (lies(doc.RootElement) is { } z)
          {
            ergebnis.Add(z);
          }
        }
        catch (JsonException)
        {
          // unlesbare Zeile: wird übergangen
        }
      }

      return ergebnis;
    }

    private static void Fasse(StundenZeile z, Dictionary<StundenSchluessel, StundenZeile> d)
    {
      if (d.TryGetValue(z.Schluessel, out var alt))
      {
        // The first row object is reused and updated in place, so it keeps its own batch number.
        alt.Werte = alt.Werte + z.Werte;
      }
      else
      {
        d[z.Schluessel] = z;
      }
    }

    private static void Fasse(SitzungsZeile z, Dictionary<SitzungsSchluessel, SitzungsZeile> d)
    {
      if (!d.TryGetValue(z.Schluessel, out var alt))
      {
        d[z.Schluessel] = z;
      }
      else
      {
        // Counts, raw tokens and USD are added field by field.
        alt.Anzahl += z.Anzahl;
        alt.RohTokens += z.RohTokens;
        alt.GegenwertUsd += z.GegenwertUsd;
      }
    }

    private static void Fasse(MessZeile z, Dictionary<MessSchluessel, MessZeile> d)
    {
      if (!d.TryGetValue(z.Schluessel, out var alt))
      {
        d[z.Schluessel] = z;
      }
      else
      {
        alt.Delta += z.Delta;
        alt.Resets += z.Resets;
        alt.Punkte += z.Punkte;
        // A later non-null reading replaces the earlier one, so with rows in file order the last
        // reading remains.
        alt.Stand = z.Stand ?? alt.Stand;
      }
    }

    // ============================================================================================
    // Schreiben
    // ============================================================================================

    /// <summary>Der Ablageordner wird außerhalb von Windows nur für den Benutzer angelegt.</summary>
    private static void OrdnerAnlegen(string ordner)
    {
      if (OperatingSystem.IsWindows())
      {
        Directory.CreateDirectory(ordner);
      }
      else
      {
        // Read, write and execute for the owner only.
        Directory.CreateDirectory(ordner, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
      }
    }

    /// <summary>Andere dürfen beim Schreiben mitlesen; neue Dateien gehören außerhalb von Windows nur dem Benutzer.</summary>
    private static FileStreamOptions Neu(FileMode modus, FileAccess zugriff) => new()
    {
      Mode = modus,
      Access = zugriff,
      Share = FileShare.Read,
      UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
    };

    /// <summary>Schreibt in eine Zwischendatei und ersetzt das Ziel danach durch Umbenennen.</summary>
    internal static void SchreibeAtomar(byte[] daten, string ziel)
    {
      // The temporary file is hidden, uniquely named and in the target's folder, so the move is a
      // rename within one folder.
      var zwischen = Path.Combine(Path.GetDirectoryName(ziel) ?? ".", $".{Path.GetFileName(ziel)}.{Guid.NewGuid():N}.tmp");
      try
      {
        using (var datei = new FileStream(zwischen, Neu(FileMode.CreateNew, FileAccess.Write)))
        {
          datei.Write(daten);
          // Flushed to disk before the rename makes the new content visible.
          datei.Flush(true);
        }

        // Overwrites an existing target.
        File.Move(zwischen, ziel, true);
      }
      catch (IOException ex)
      {
        try
        {
          File.Delete(zwischen);
        }
        catch (IOException)
        {
        }

        // Write errors are reported with the target's file name.
        throw new VerbrauchsArchivFehler(VerbrauchsArchivFehler.Art.Schreiben, Path.GetFileName(ziel), ex);
      }
      catch (UnauthorizedAccessException ex)
      {
        throw new VerbrauchsArchivFehler(VerbrauchsArchivFehler.Art.Schreiben, Path.GetFileName(ziel), ex);
      }
    }

    internal static void HaengeAn(byte[] daten, string ziel, bool zeilen = true)
    {
      try
      {
        // Read access is needed to inspect the last byte.
        using var datei = new FileStream(ziel, Neu(FileMode.OpenOrCreate, FileAccess.ReadWrite));
        var ende = datei.Length;
        // Binary appends pass false, so no newline is inserted.
        if (zeilen && ende > 0)
        {
          // ein fehlendes Zeilenende wird vorher ergänzt - sonst verschmölze die erste neue Zeile
          // mit der letzten alten
          datei.Seek(ende - 1, SeekOrigin.Begin);
          if (datei.ReadByte() != '\n')
          {
            datei.Seek(0, SeekOrigin.End);
            datei.WriteByte((byte)'\n');
          }
        }

        // Back to the end after reading the last byte.
        datei.Seek(0, SeekOrigin.End);
        datei.Write(daten);
      }
      catch (IOException ex)
      {
        throw new VerbrauchsArchivFehler(VerbrauchsArchivFehler.Art.Schreiben, Path.GetFileName(ziel), ex);
      }
      catch (UnauthorizedAccessException ex)
      {
        throw new VerbrauchsArchivFehler(VerbrauchsArchivFehler.Art.Schreiben, Path.GetFileName(ziel), ex);
      }
    }

    /// <summary>Hinter dem Kopf 20 Byte je Eintrag: Hash, Tag, höchste Ausgabe, Charge.</summary>
    internal static int GesehenGroesse(int anzahl) => GesehenKopf.Length + (anzahl * 20);

    /// <summary>
    /// Entry layout, little-endian: 8 bytes hash, 4 bytes day, 4 bytes output, 4 bytes batch
    /// number; a negative batch is stored as 0.
    /// </summary>
    private static void Kodiere(ulong h, Gesehen g, int charge, Stream ziel)
    {
      Span<byte> b = stackalloc byte[20];
      BinaryPrimitives.WriteUInt64LittleEndian(b, h);
      BinaryPrimitives.WriteUInt32LittleEndian(b[8..], g.Tag);
      BinaryPrimitives.WriteUInt32LittleEndian(b[12..], g.Ausgabe);
      BinaryPrimitives.WriteUInt32LittleEndian(b[16..], (uint)Math.Max(0, charge));
      ziel.Write(b);
    }

    /// <summary>Liest bis zum letzten vollständigen 20-Byte-Eintrag; Einträge jüngerer Chargen werden übergangen.</summary>
    private static void DekodiereGesehen(byte[] roh, int charge, Action<ulong, Gesehen> nimm)
    {
      // With a short or different header nothing is loaded, so the seen set starts empty.
      if (roh.Length < GesehenKopf.Length || !roh.AsSpan(0, GesehenKopf.Length).SequenceEqual(GesehenKopf))
      {
        return;
      }

      // A trailing partial entry is ignored: 8 + 45 bytes give two entries.
      for (var p = GesehenKopf.Length; p + 20 <= roh.Length; p += 20)
      {
        var z = roh.AsSpan(p, 20);
        var h = BinaryPrimitives.ReadUInt64LittleEndian(z);
        var tag = BinaryPrimitives.ReadUInt32LittleEndian(z[8..]);
        var ausgabe = BinaryPrimitives.ReadUInt32LittleEndian(z[12..]);
        var ch = BinaryPrimitives.ReadUInt32LittleEndian(z[16..]);
        if (ch <= (uint)Math.Max(0, charge))
        {
          nimm(h, new Gesehen(tag, ausgabe));
        }
      }
    }

    /// <summary>
    /// Collects everything for one batch: rows, measurement states, seen entries, file states and
    /// removals.
    /// </summary>
    private sealed class Puffer
    {
      public Dictionary<StundenSchluessel, VerbrauchsWerte> Stunden { get; } = [];
      public Dictionary<SitzungsSchluessel, SitzungsWerte> Sitzungen { get; } = [];
      public Dictionary<MessSchluessel, MessZeile> Mess { get; } = [];
      /// <summary>
      /// First-insertion order of the measurement keys, used as the write order.
      /// </summary>
      public List<MessSchluessel> MessReihenfolge { get; } = [];
      public Dictionary<string, Messpunkt> MessStand { get; } = new(StringComparer.Ordinal);
      public Dictionary<ulong, Gesehen> Gesehen { get; } = [];
      public Dictionary<string, DateiStand> Dateien { get; } = new(StringComparer.Ordinal);
      public HashSet<string> Entfernt { get; } = new(StringComparer.Ordinal);
      /// <summary>
      /// Planned bytes of the source files covered by this buffer; this triggers the intermediate
      /// seal.
      /// </summary>
      public long Bytes { get; set; }

      public bool IstLeer => Stunden.Count == 0 && Sitzungen.Count == 0 && Mess.Count == 0
        && MessStand.Count == 0 && Gesehen.Count == 0 && Dateien.Count == 0 && Entfernt.Count == 0;

      /// <summary>
      /// Sums count, raw tokens and USD of each usage into its session.
      /// </summary>
      public void NimmSitzung(SitzungsSchluessel s, VerbrauchsWerte w)
      {
        if (!Sitzungen.TryGetValue(s, out var z))
        {
          z = new SitzungsWerte();
          Sitzungen[s] = z;
        }

        z.Anzahl += w.Anzahl;
        z.Roh += w.RohTokens;
        z.Usd += w.GegenwertUsd;
      }

      /// <summary>
      /// Same merge rule as Fasse for measurement rows, and new keys also record their order.
      /// </summary>
      public void Nimm(MessZeile z)
      {
        if (Mess.TryGetValue(z.Schluessel, out var alt))
        {
          // gleicher Schlüssel: Werte summieren
          alt.Delta += z.Delta;
          alt.Resets += z.Resets;
          alt.Punkte += z.Punkte;
          alt.Stand = z.Stand ?? alt.Stand;
        }
        else
        {
          Mess[z.Schluessel] = z;
          MessReihenfolge.Add(z.Schluessel);
        }
      }
    }

    /// <summary>
    /// Day of first sighting and the highest output counted so far.
    /// </summary>
    internal readonly record struct Gesehen(uint Tag, uint Ausgabe);

    private sealed class SitzungsWerte
    {
      public long Anzahl { get; set; }
      public long Roh { get; set; }
      public double Usd { get; set; }
    }

    /// <summary>
    /// The loaded read state, the confirmed seen set and the seen file's tracked byte size.
    /// </summary>
    private sealed class Zustand(Lesestand lesestand, Dictionary<ulong, Gesehen> gesehen, int gesehenGroesse)
    {
      public Lesestand Lesestand { get; } = lesestand;
      public Dictionary<ulong, Gesehen> Gesehen { get; } = gesehen;
      public int GesehenGroesse { get; set; } = gesehenGroesse;
    }

    /// <summary>
    /// Ordering for hour rows: hour, source text, project, model, effort, all ordinal.
    /// </summary>
    internal sealed class SchluesselVergleich : IComparer<StundenSchluessel>
    {
      public static readonly SchluesselVergleich Instanz = new();

      public int Compare(StundenSchluessel a, StundenSchluessel b)
      {
        if (a.Stunde != b.Stunde)
        {
          return a.Stunde.CompareTo(b.Stunde);
        }

        if (a.Quelle != b.Quelle)
        {
          // Sources are compared by their text form, not by enum value.
          return string.CompareOrdinal(VerbrauchsQuelleText.Roh(a.Quelle), VerbrauchsQuelleText.Roh(b.Quelle));
        }

        var p = string.CompareOrdinal(a.Projekt, b.Projekt);
        if (p != 0)
        {
          return p;
        }

        var m = string.CompareOrdinal(a.Modell, b.Modell);
        return m != 0 ? m : string.CompareOrdinal(a.Effort, b.Effort);
      }
    }

    /// <summary>Die Phase, die gerade läuft.</summary>
    public enum Phase
    {
      Claude,
      Codex,
      Sichern,
    }

    /// <summary>
    /// Der Stand eines Laufs; <c>GesamtBytes</c> bleibt im ganzen Lauf gleich.
    /// </summary>
    public readonly record struct Fortschritt(Phase Phase, long GelesenBytes, long GesamtBytes, int DateienFertig, int DateienGesamt)
    {
      /// <summary>Der gelesene Anteil, höchstens 1.</summary>
      public double Anteil => GesamtBytes != 0 ? Math.Min(1, (double)GelesenBytes / GesamtBytes) : 1;
    }

    /// <summary>Was ein Lauf getan hat.</summary>
    public sealed record Lauf
    {
      public int NeueAntworten { get; set; }
      public int NeueCodexZuege { get; set; }
      public int DateienGelesen { get; set; }
      public long GeleseneBytes { get; set; }
      /// <summary>
      /// Lines the readers reported as broken or discarded.
      /// </summary>
      public int VerworfeneZeilen { get; set; }
      public int NeueMesspunkte { get; set; }
      /// <summary>
      /// Batches sealed in the run, both intermediate and final.
      /// </summary>
      public int Chargen { get; set; }
    }

    /// <summary>Der Stand des Archivs; <c>RueckwirkendAb</c> ist der Beginn der ältesten gesicherten Stunde.</summary>
    public sealed record Info(
      DateTimeOffset? RueckwirkendAb,
      DateTimeOffset? GesichertSeit,
      DateTimeOffset? LetzteAktualisierung,
      long GroesseBytes,
      int Monatsdateien,
      int Projekte,
      int FristTage,
      int DateienImLesestand);

    /// <summary>
    /// Start is the byte offset to resume from, 0 for a full read; Stand is the previous file
    /// state, or null for a new file.
    /// </summary>
    private sealed record Aufgabe(string Pfad, string Schluessel, VerbrauchsQuelle Quelle, long Groesse, long Geaendert, long Start, DateiStand Stand);
  }
}

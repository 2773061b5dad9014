/*
 * Starts an external program with the arguments app-server --stdio through an injectable
 * IProcessHost and reads rate-limit windows from it over newline-delimited JSON-RPC 2.0.
 * ReadLimitsAsync first makes sure a process runs. Concurrent callers share one start task, which
 * installs the host, starts a background read loop and sends initialize followed by the
 * initialized notification. Each request registers a waiter under a numeric id, and the read loop
 * splits stdout into lines and completes the matching waiter. A single semaphore guards the host,
 * the pending table, the line buffer and the id counter, and shutdown paths fail whatever is still
 * pending.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text.Json;
using AICockpit.Core.Abstractions;

namespace AICockpit.Core
{
    /// <summary>Läuft <c>codex app-server --stdio</c> und fragt die offiziellen Kontingente ab.</summary>
    /// <remarks>
    /// Der Dienst läuft als eigener Prozess neben der App. Endet er, schließt er die Leitung oder antwortet
    /// er nicht mehr, scheitern die offenen Abfragen, und der nächste Abruf startet ihn neu.
    /// </remarks>
    public sealed class CodexAppServer : IAsyncDisposable, IDisposable
    {
        /// <summary>Standardablage des Programms in der ChatGPT-App auf macOS.</summary>
        public const string MacStandardPfad = "/Applications/ChatGPT.app/Contents/Resources/codex";

        internal const string Unterbefehl = "app-server";
        internal const string StdioSchalter = "--stdio";
        /// <summary>
        /// 4 &lt;&lt; 20 is 4,194,304 bytes. This caps unterminated data held in puffer by
        /// VerarbeiteAsync.
        /// </summary>
        internal const int PufferDeckel = 4 << 20;
        /// <summary>
        /// Per-request answer timeout used by SendeAsync when the constructor receives no
        /// antwortFrist.
        /// </summary>
        private static readonly TimeSpan StandardFrist = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Returned for a reply without an object result. It is a clone, so it outlives the
        /// document it was parsed from.
        /// </summary>
        private static readonly JsonElement LeeresErgebnis = LeeresObjekt();

        private readonly Func<IProcessHost> wirtFabrik;
        private readonly string? eingestellterPfad;
        private readonly TimeSpan frist;

        /// <summary>
        /// Current process host, or null when none is installed. It is only read or replaced while
        /// holding tor.
        /// </summary>
        private IProcessHost? wirt;
        /// <summary>
        /// Cancels the read loop belonging to the current wirt. It is set and cleared together with
        /// it.
        /// </summary>
        private CancellationTokenSource? leseAbbruch;
        private bool entsorgt;
        /// <summary>
        /// A start in progress, shared so that concurrent callers launch only one process. It is
        /// cleared after a failed start, by StopAsync and Dispose, and when the current host's read
        /// loop ends.
        /// </summary>
        private Task? startVorgang;
        /// <summary>
        /// One gate for all mutable state. SendeAsync and MeldeAsync also write to stdin while
        /// holding it, so messages never interleave on the pipe.
        /// </summary>
        private readonly SemaphoreSlim tor = new(1, 1);
        /// <summary>
        /// Waiters by request id. VerarbeiteZeile completes them one by one, and LoeseAlleAus fails
        /// them all at once.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<JsonElement>> offen = [];
        /// <summary>
        /// Bytes read from stdout that do not yet form a complete line.
        /// </summary>
        private readonly List<byte> puffer = [];
        /// <summary>
        /// Starts at 1 and keeps counting across restarts, so a late reply from an old process
        /// cannot match a new request's id.
        /// </summary>
        private int naechsteId = 1;

        public CodexAppServer(string? binaryPath = null, Func<IProcessHost>? wirtFabrik = null, TimeSpan? antwortFrist = null)
        {
            // An empty or whitespace path counts as unset, so the lookup falls back to PATH and
            // the default locations.
            eingestellterPfad = string.IsNullOrWhiteSpace(binaryPath) ? null : binaryPath;
            this.wirtFabrik = wirtFabrik ?? (() => new SystemProcessHost());
            frist = antwortFrist ?? StandardFrist;
        }

        /// <summary>
        /// Runs the whole lookup on every read, so it reflects files added or removed after
        /// construction.
        /// </summary>
        public bool IsAvailable => Binaerpfad() is not null;

        public async Task<CodexLimits> ReadLimitsAsync(CancellationToken cancellationToken = default)
        {
            // Joins or launches the start before sending. A failed start surfaces here as the
            // start's exception.
            await EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
            // The request has no parameters, so Nachricht writes an empty params object.
            var ergebnis = await SendeAsync("account/rateLimits/read", null, cancellationToken)
                .ConfigureAwait(false);
            // The clock is read here and passed in, so parsing itself does not depend on the
            // current time.
            return Kontingente(ergebnis, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Requires result.rateLimits to be an object; otherwise it throws a decoding error. Each
        /// of primary and secondary is kept only if it is an object with a numeric usedPercent. The
        /// two slots are then filled by duration, not by name, so a secondary window matching
        /// Zeitmarke.FuenfStunden still lands in the first slot. Windows with any other duration,
        /// or with none, are dropped.
        /// </summary>
        internal static CodexLimits Kontingente(JsonElement ergebnis, DateTimeOffset jetzt)
        {
            if (!ergebnis.TryGetProperty("rateLimits", out var grenzen) || grenzen.ValueKind != JsonValueKind.Object)
            {
                throw ProviderError.Decoding("keine Kontingente in der Antwort");
            }
            var fenster = new List<LimitWindow>();
            foreach (var name in new[] { "primary", "secondary" })
            {
                if (grenzen.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Object &&
                    Zahl(element, "usedPercent") is { } prozent)
                {
                    // The range check is done in decimal, before the cast to int, so that a value
                    // such as 3e9 minutes yields null instead of overflowing.
                    const decimal IntMin = int.MinValue;
                    const decimal IntMax = int.MaxValue;
                    int? minuten = Zahl(element, "windowDurationMins") is { } rohMinuten && rohMinuten is >= IntMin and <= IntMax
                        ? (int)rohMinuten
                        : null;
                    fenster.Add(new LimitWindow(
                        CodexLogParser.Label(minuten),
                        (double)prozent,
                        Sekunden(element, "resetsAt"),
                        minuten));
                }
            }
            // Credits are read only from a string balance. A numeric balance, or a missing credits
            // object, leaves them null.
            string? credits = null;
            if (grenzen.TryGetProperty("credits", out var kredit) && kredit.ValueKind == JsonValueKind.Object)
            {
                credits = Text(kredit, "balance");
            }
            return new CodexLimits(
                fenster.FirstOrDefault(w => w.WindowMinutes == Zeitmarke.FuenfStunden),
                fenster.FirstOrDefault(w => w.WindowMinutes == Zeitmarke.SiebenTage),
                Text(grenzen, "planType"), credits, jetzt, CodexSource.AppServer);
        }

        /// <summary>
        /// Under the gate it decides whether to join a running start, do nothing because the host
        /// is alive, or launch a new start. The wait happens after releasing the gate, because
        /// StarteAsync, SendeAsync and the read loop all need the gate, and holding it here would
        /// deadlock the start.
        /// </summary>
        private async Task EnsureRunningAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(entsorgt, this);
            await tor.WaitAsync(cancellationToken).ConfigureAwait(false);
            Task? vorgang;
            try
            {
                if (startVorgang is not null)
                {
                    vorgang = startVorgang;
                }
                else if (wirt is { IsRunning: true })
                {
                    vorgang = null;
                }
                else
                {
                    // Started with CancellationToken.None and detached from the caller, so one
                    // caller cancelling cannot abort a start that others are waiting on.
                    var neu = Task.Run(StarteAsync, CancellationToken.None);
                    startVorgang = neu;
                    vorgang = neu;
                }
            }
            finally
            {
                tor.Release();
            }
            if (vorgang is null)
            {
                return;
            }
            try
            {
                // The caller's token only ends this caller's wait. The shared start keeps running
                // for the others.
                await vorgang.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch when (vorgang.IsFaulted)
            {
                // On failure the shared start task is forgotten, but only if it is still the one
                // awaited, so a newer start by another caller survives; a cancelled wait leaves it.
                await tor.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    if (ReferenceEquals(startVorgang, vorgang))
                    {
                        startVorgang = null;
                    }
                }
                finally
                {
                    tor.Release();
                }
                // Rethrows the start's own exception after the shared task has been forgotten, so
                // the next call launches a fresh start.
                throw;
            }
        }

        /// <summary>
        /// The order of steps matters. The process is started first, then installed under the gate,
        /// then the read loop is launched, and only then is initialize sent. Without the loop
        /// already running, the initialize reply would never be read and the request would time
        /// out.
        /// </summary>
        private async Task StarteAsync()
        {
            var binaer = Binaerpfad() ??
                throw ProviderError.Unavailable(CoreTexte.CodexProgrammNichtGefundenSatz(string.Join(", ", Suchorte())));
            var neuerWirt = wirtFabrik();
            // Scheitert der Start, wird die Anlage entsorgt, damit kein halber Prozess zurückbleibt.
            try
            {
                // On Windows, Befehl wraps .cmd and .bat files in cmd.exe; everything else is
                // started directly.
                neuerWirt.Start(Befehl(binaer, OperatingSystem.IsWindows()));
            }
            catch (Exception fehler)
            {
                neuerWirt.Dispose();
                throw ProviderError.Unavailable(CoreTexte.CodexDienstStartFehlgeschlagenSatz(fehler.Message));
            }

            // Each process gets its own token source, so stopping one read loop never cancels
            // another.
            var abbruch = new CancellationTokenSource();
            await tor.WaitAsync().ConfigureAwait(false);
            try
            {
                // Requests still waiting on a previous host fail here instead of waiting until
                // their timeout.
                LoeseAlleAus(ProviderError.Unavailable("Codex-Dienst neu gestartet"));
                wirt = neuerWirt;
                leseAbbruch = abbruch;
                // Drops any partial line left over from the previous process's output.
                puffer.Clear();
            }
            finally
            {
                tor.Release();
            }
            // The loop is not awaited. Its end is handled through SchlussAsync.
            _ = Task.Run(() => LeseschleifeAsync(neuerWirt, abbruch.Token), CancellationToken.None);
            try
            {
                // Waits up to frist for the reply, and is not cancellable by callers.
                await SendeAsync("initialize", schreiber =>
                {
                    schreiber.WriteStartObject("clientInfo");
                    schreiber.WriteString("name", "AICockpit");
                    schreiber.WriteString("title", "AI-Cockpit");
                    schreiber.WriteString("version", "0.1.0");
                    schreiber.WriteEndObject();
                }, CancellationToken.None).ConfigureAwait(false);
                // A notification without an id, so no reply is awaited. MeldeAsync ignores pipe
                // errors.
                await MeldeAsync("initialized").ConfigureAwait(false);
            }
            catch
            {
                // Tears down only if this host is still current, then rethrows so
                // EnsureRunningAsync forgets the start.
                await RaeumeAufAsync(neuerWirt).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// The reference check keeps a failed start from clearing a host that another start has
        /// already installed. The process itself is stopped either way.
        /// </summary>
        private async Task RaeumeAufAsync(IProcessHost eigener)
        {
            CancellationTokenSource? abbruch = null;
            await tor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ReferenceEquals(wirt, eigener))
                {
                    LoeseAlleAus(ProviderError.Unavailable("Codex-Dienst beendet"));
                    abbruch = leseAbbruch;
                    wirt = null;
                    leseAbbruch = null;
                    puffer.Clear();
                }
            }
            finally
            {
                tor.Release();
            }
            // Stops the process outside the gate. abbruch stays null when the host was already
            // replaced, and is then skipped.
            Beende(eigener, abbruch);
        }

        /// <summary>
        /// Reads stdout in 8 KiB chunks until a read returns zero or less, or the token is
        /// cancelled. Cancellation, IO errors, ObjectDisposedException and
        /// InvalidOperationException end the loop quietly, so it reaches SchlussAsync.
        /// </summary>
        private async Task LeseschleifeAsync(IProcessHost eigener, CancellationToken abbruch)
        {
            var block = new byte[8192];
            try
            {
                while (!abbruch.IsCancellationRequested)
                {
                    var anzahl = await eigener.ReadAsync(block, abbruch).ConfigureAwait(false);
                    if (anzahl <= 0)
                    {
                        break;
                    }
                    // Each chunk is processed under the gate, one at a time, in the order it was
                    // read.
                    await VerarbeiteAsync(block.AsMemory(0, anzahl)).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception fehler) when ((fehler is IOException) || fehler is ObjectDisposedException or InvalidOperationException)
            {
            }
            await SchlussAsync(eigener).ConfigureAwait(false);
        }

        /// <summary>
        /// Acts only if this loop's host is still current. A loop whose host was taken by
        /// StopAsync, Dispose or a newer start returns without touching state and without
        /// disposing. Clearing startVorgang lets the next call start a new process.
        /// </summary>
        private async Task SchlussAsync(IProcessHost eigener)
        {
            await tor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!ReferenceEquals(wirt, eigener))
                {
                    return;
                }
                LoeseAlleAus(ProviderError.Unavailable("Codex-Dienst hat sich beendet"));
                wirt = null;
                startVorgang = null;
                puffer.Clear();
            }
            finally
            {
                tor.Release();
            }
            // Disposed outside the gate, after the state no longer refers to it.
            eigener.Dispose();
        }

        /// <summary>Beendet einen laufenden Dienst, ohne die Anlage aufzugeben; der nächste Abruf startet ihn neu.</summary>
        public async Task StopAsync()
        {
            // Takes whatever host is present, with no reference check. The loop's later
            // SchlussAsync then finds wirt changed and does nothing.
            await tor.WaitAsync().ConfigureAwait(false);
            IProcessHost? laufend;
            CancellationTokenSource? abbruch;
            try
            {
                LoeseAlleAus(ProviderError.Unavailable("Codex-Dienst beendet"));
                laufend = wirt;
                abbruch = leseAbbruch;
                wirt = null;
                leseAbbruch = null;
                startVorgang = null;
                puffer.Clear();
            }
            finally
            {
                tor.Release();
            }
            Beende(laufend, abbruch);
        }

        /// <summary>
        /// Cancels and disposes the read token before stopping and disposing the process. Each step
        /// tolerates null, so callers can pass whatever they took out of the state.
        /// </summary>
        private static void Beende(IProcessHost? laufend, CancellationTokenSource? abbruch)
        {
            abbruch?.Cancel();
            abbruch?.Dispose();
            laufend?.Stop();
            laufend?.Dispose();
        }

        /// <summary>
        /// The flag is set before stopping, so EnsureRunningAsync rejects new work from then on.
        /// The gate is disposed only after StopAsync has used it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (entsorgt)
            {
                return;
            }
            entsorgt = true;
            await StopAsync().ConfigureAwait(false);
            tor.Dispose();
        }

        /// <summary>
        /// Same teardown as DisposeAsync, but synchronous.
        /// </summary>
        public void Dispose()
        {
            if (entsorgt)
            {
                return;
            }
            entsorgt = true;
            IProcessHost? laufend;
            CancellationTokenSource? abbruch;
            // Das Warten am Tor ist begrenzt, damit das Beenden nicht hängen bleibt.
            bool tor_frei = tor.Wait(TimeSpan.FromSeconds(2));
            try
            {
                // If the gate could not be taken within the limit, pending waiters are left alone
                // and the gate is not released. The host is still taken out and stopped.
                if (tor_frei)
                {
                    LoeseAlleAus(ProviderError.Unavailable("Codex-Dienst beendet"));
                }
                laufend = wirt;
                abbruch = leseAbbruch;
                wirt = null;
                leseAbbruch = null;
                startVorgang = null;
            }
            finally
            {
                if (tor_frei)
                {
                    tor.Release();
                }
            }
            Beende(laufend, abbruch);
            tor.Dispose();
        }

        /// <summary>
        /// The waiter is registered before writing, under the gate. A reply can therefore never
        /// arrive before its id is in offen, because VerarbeiteAsync needs the same gate.
        /// RunContinuationsAsynchronously keeps the caller's continuation from running inline
        /// inside VerarbeiteZeile while the gate is held.
        /// </summary>
        private async Task<JsonElement> SendeAsync(string methode, Action<Utf8JsonWriter>? parameter, CancellationToken cancellationToken)
        {
            var warten = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            await tor.WaitAsync(cancellationToken).ConfigureAwait(false);
            int kennung;
            try
            {
                var wirtLokal = wirt ?? throw ProviderError.Unavailable("Codex-Dienst läuft nicht");
                kennung = naechsteId++;
                offen[kennung] = warten;
                try
                {
                    await wirtLokal.WriteAsync(Nachricht(kennung, methode, parameter), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception fehler) when ((fehler is IOException) || fehler is ObjectDisposedException or InvalidOperationException)
                {
                    // A failed write removes the waiter, so it does not linger until a restart.
                    offen.Remove(kennung);
                    throw ProviderError.Unavailable("Codex-Dienst nimmt nichts mehr entgegen");
                }
            }
            finally
            {
                tor.Release();
            }
            // The linked token ends the delay early when the caller cancels. It is cancelled after
            // the race to release the timer.
            using var fristAbbruch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var fristTask = Task.Delay(frist, fristAbbruch.Token);
            // Example: with the default of 15 s and no reply, the delay finishes first and the
            // request is treated as timed out.
            var zuerst = await Task.WhenAny(warten.Task, fristTask).ConfigureAwait(false);
            await fristAbbruch.CancelAsync().ConfigureAwait(false);
            // When the delay wins, the waiter is removed under the gate. If it was already gone, a
            // reply or LoeseAlleAus completed it in the meantime, and that outcome is returned
            // instead of a timeout.
            if (!ReferenceEquals(zuerst, warten.Task))
            {
                await tor.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                bool noch_offen;
                try
                {
                    noch_offen = offen.Remove(kennung);
                }
                finally
                {
                    tor.Release();
                }
                if (noch_offen)
                {
                    // Caller cancellation reports as OperationCanceledException; otherwise it is
                    // reported as a timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw ProviderError.Unavailable("Codex-Dienst antwortet nicht");
                }
            }
            return await warten.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a notification under the gate. It does nothing when no host is installed.
        /// </summary>
        private async Task MeldeAsync(string methode)
        {
            await tor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (wirt is not { } lokal)
                {
                    return;
                }
                await lokal.WriteAsync(Nachricht(null, methode, null), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception fehler) when ((fehler is IOException) || fehler is ObjectDisposedException or InvalidOperationException)
            {
                // Die Leseschleife meldet das Ende; jede weitere Meldung wäre ein Doppelschlag.
            }
            finally
            {
                tor.Release();
            }
        }

        /// <summary>
        /// Appends the chunk, then cuts out every complete line. For example, the bytes
        /// {"id":1}\r\n{"id" yield one line without the \r, and {"id" stays buffered. Empty lines
        /// are skipped. If the buffer exceeds PufferDeckel after appending, everything in it is
        /// discarded, including complete lines from this chunk.
        /// </summary>
        private async Task VerarbeiteAsync(ReadOnlyMemory<byte> block)
        {
            await tor.WaitAsync().ConfigureAwait(false);
            try
            {
                puffer.AddRange(block.Span);
                if (puffer.Count > PufferDeckel)
                {
                    // Eine Zeile ohne Zeilenende darf den Speicher nicht ziehen.
                    puffer.Clear();
                }
                while (true)
                {
                    var ende = puffer.IndexOf((byte)'\n');
                    if (ende < 0)
                    {
                        break;
                    }
                    var lauf = ende;
                    if (lauf > 0 && puffer[lauf - 1] == (byte)'\r')
                    {
                        lauf--;
                    }
                    var zeile = new byte[lauf];
                    puffer.CopyTo(0, zeile, 0, lauf);
                    // Removes the line together with its \n, which lies one byte past ende when no
                    // \r was stripped, and two past lauf when one was.
                    puffer.RemoveRange(0, ende + 1);
                    if (lauf > 0)
                    {
                        VerarbeiteZeile(zeile);
                    }
                }
            }
            finally
            {
                tor.Release();
            }
        }

        /// <summary>
        /// Runs under the gate from VerarbeiteAsync. Only object messages with an int id matching a
        /// pending waiter are used. A reply that arrives after its timeout finds no waiter and is
        /// dropped.
        /// </summary>
        private void VerarbeiteZeile(byte[] zeile)
        {
            JsonDocument dokument;
            try
            {
                dokument = JsonDocument.Parse(zeile, JsonOptionen.Lesen);
            }
            catch (JsonException)
            {
                // Zeilen, die kein JSON sind, werden übergangen.
                return;
            }
            using (dokument)
            {
                var root = dokument.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return;
                }
                if (!root.TryGetProperty("id", out var kennungElement) || kennungElement.ValueKind != JsonValueKind.Number ||
                    !kennungElement.TryGetInt32(out var kennung))
                {
                    // Mitteilungen ohne Kennung sagen nichts über ausstehende Abfragen.
                    return;
                }
                if (!offen.Remove(kennung, out var warten))
                {
                    return;
                }
                // An error object fails the waiter. Its message text is used, or a fixed fallback
                // when the message is not a string.
                if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                {
                    var meldung = Text(error, "message") ?? "unbekannter Fehler";
                    warten.TrySetException(ProviderError.Unavailable(CoreTexte.CodexFehlerSatz(meldung)));
                    return;
                }
                // The result is cloned because the document is disposed when this block ends. A
                // missing or non-object result becomes an empty object.
                var ergebnis =
                    root.TryGetProperty("result", out var antwort) && antwort.ValueKind == JsonValueKind.Object
                        ? antwort.Clone()
                        : LeeresErgebnis;
                warten.TrySetResult(ergebnis);
            }
        }

        /// <summary>Lässt alle ausstehenden Abfragen mit <paramref name="fehler"/> scheitern.</summary>
        private void LoeseAlleAus(ProviderError fehler)
        {
            // Callers hold the gate. TrySetException ignores waiters that have already completed.
            foreach (var warten in offen.Values)
            {
                warten.TrySetException(fehler);
            }
            offen.Clear();
        }

        /// <summary>
        /// Builds one JSON-RPC line. Without an id the message is a notification. params is always
        /// written, as {} when parameter is null. For id 3 the output is
        /// {"jsonrpc":"2.0","id":3,"method":"account/rateLimits/read","params":{}} followed by a
        /// newline.
        /// </summary>
        private static byte[] Nachricht(int? kennung, string methode, Action<Utf8JsonWriter>? parameter)
        {
            using var speicher = new MemoryStream();
            // The writer's default output is not indented, so the message stays on one line.
            using (var schreiber = new Utf8JsonWriter(speicher))
            {
                schreiber.WriteStartObject();
                schreiber.WriteString("jsonrpc", "2.0");
                if (kennung is int wertKennung)
                {
                    schreiber.WriteNumber("id", wertKennung);
                }
                schreiber.WriteString("method", methode);
                schreiber.WriteStartObject("params");
                parameter?.Invoke(schreiber);
                schreiber.WriteEndObject();
                schreiber.WriteEndObject();
            }
            // Disposing the writer above flushes the JSON into the stream first. Only then can the
            // newline follow it.
            speicher.WriteByte((byte)'\n');
            return speicher.ToArray();
        }

        /// <summary>
        /// Baut den Startbefehl. Unter Windows laufen <c>.cmd</c>- und <c>.bat</c>-Dateien über <c>cmd.exe</c>,
        /// alles andere wird direkt gestartet.
        /// </summary>
        internal static ProcessHostRequest Befehl(string binaer, bool istWindows)
        {
            // Example: C:\Tools\x.cmd on Windows goes through cmd.exe, while C:\Tools\x.exe, and
            // any file on other systems, runs directly. The extension comparison ignores case.
            var endung = Path.GetExtension(binaer);
            if (!istWindows ||
                !(endung.Equals(".cmd", StringComparison.OrdinalIgnoreCase) || endung.Equals(".bat", StringComparison.OrdinalIgnoreCase)))
            {
                return new ProcessHostRequest(binaer, new[] { Unterbefehl, StdioSchalter });
            }
            // Voll zitierte Befehlszeile, etwa <c>/d /s /c ""C:\Pfad\codex.cmd" app-server --stdio"</c>.
            return new ProcessHostRequest(
                "cmd.exe",
                new[] { "/d", "/s", "/c", binaer, Unterbefehl, StdioSchalter },
                string.Format(CultureInfo.InvariantCulture, "/d /s /c \"\"{0}\" {1} {2}\"", binaer, Unterbefehl, StdioSchalter));
        }

        /// <summary>
        /// Passes the real environment and file check into the pure lookup.
        /// </summary>
        private string? Binaerpfad() =>
            SucheBinaer(OperatingSystem.IsWindows(), eingestellterPfad, Environment.GetEnvironmentVariable, File.Exists);

        /// <summary>
        /// Used only for the error message. It names the configured path, plus PATH on Windows or
        /// the macOS default elsewhere.
        /// </summary>
        private IEnumerable<string> Suchorte()
        {
            if (eingestellterPfad is not null)
            {
                yield return eingestellterPfad;
            }
            yield return OperatingSystem.IsWindows() ? "PATH" : MacStandardPfad;
        }

        /// <summary>Sucht das Programm: zuerst den eingestellten Pfad, dann die Ordner in PATH, danach die
        /// Standardablagen (auf macOS <see cref="MacStandardPfad"/>, unter Windows <c>Programs/codex/codex.exe</c>
        /// in LOCALAPPDATA und <c>npm/codex.cmd</c> in APPDATA).</summary>
        /// <param name="umgebung">Liest eine Umgebungsvariable.</param>
        /// <param name="existiert">Prüft, ob eine Datei vorhanden ist.</param>
        internal static string? SucheBinaer(
            bool istWindows, string? eingestellt, Func<string, string?> umgebung, Func<string, bool> existiert)
        {
            if (!string.IsNullOrWhiteSpace(eingestellt))
            {
                // A configured path is final: if the file is missing, the result is null and no
                // fallback is searched.
                return existiert(eingestellt) ? eingestellt : null;
            }
            var namen = istWindows ? new[] { "codex.exe", "codex.cmd", "codex.bat" } : new[] { "codex" };
            // PATH is split on ';' on Windows and ':' elsewhere; entries are trimmed and empty
            // ones removed.
            foreach (var eintrag in (umgebung("PATH") ?? string.Empty).Split(
                         istWindows ? ';' : ':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Strips quotes around a folder, so "C:\Bin" becomes C:\Bin. An entry consisting
                // only of quotes ends up empty and is skipped.
                var ordner = eintrag.Trim('"');
                if (ordner.Length == 0)
                {
                    continue;
                }
                // Folder order takes precedence over name order: codex.cmd in an earlier folder
                // beats codex.exe in a later one.
                foreach (var name in namen)
                {
                    var kandidat = Path.Combine(ordner, name);
                    if (existiert(kandidat))
                    {
                        return kandidat;
                    }
                }
            }
            // Outside Windows, the macOS default is the only fallback.
            if (!istWindows)
            {
                return existiert(MacStandardPfad) ? MacStandardPfad : null;
            }
            var lokaleDaten = umgebung("LOCALAPPDATA");
            if (!string.IsNullOrEmpty(lokaleDaten))
            {
                var moeglich = Path.Combine(lokaleDaten, "Programs", "codex", "codex.exe");
                if (existiert(moeglich))
                {
                    return moeglich;
                }
            }
            var appdaten = umgebung("APPDATA");
            if (!string.IsNullOrEmpty(appdaten))
            {
                var npmPfad = Path.Combine(appdaten, "npm", "codex.cmd");
                if (existiert(npmPfad))
                {
                    return npmPfad;
                }
            }
            return null;
        }

        /// <summary>
        /// Cloned so that the element stays valid after the document is disposed.
        /// </summary>
        private static JsonElement LeeresObjekt()
        {
            using var dokument = JsonDocument.Parse("{}");
            return dokument.RootElement.Clone();
        }

        /// <summary>
        /// Returns null for a missing property and for any value that is not a string.
        /// </summary>
        private static string? Text(JsonElement objekt, string name) =>
            objekt.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

        /// <summary>
        /// Parses the raw number text as decimal, which accepts exponent notation. A value decimal
        /// cannot hold, such as 1e400, fails to parse and yields null.
        /// </summary>
        private static decimal? Zahl(JsonElement objekt, string name)
        {
            if (!objekt.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            // Ein nicht darstellbarer Wert lässt nur dieses eine Feld aus.
            return decimal.TryParse(element.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var wert) ? wert : null;
        }

        /// <summary>
        /// Interprets the number as Unix seconds, and fractions are allowed. A value beyond
        /// DateTimeOffset's range, such as 1e12, makes AddSeconds throw, and the result is null.
        /// </summary>
        private static DateTimeOffset? Sekunden(JsonElement objekt, string name)
        {
            var sekunden = Zahl(objekt, name);
            if (sekunden is null)
            {
                return null;
            }
            try
            {
                return DateTimeOffset.UnixEpoch.AddSeconds((double)sekunden.Value);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}

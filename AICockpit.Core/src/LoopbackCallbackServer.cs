/*
 * Runs a one-shot HTTP listener on the loopback address that waits for an OAuth-style redirect and
 * turns it into a code and state, or into an error. Start binds the port and launches an accept
 * loop, and each connection is handled on its own: the first request line is parsed, an HTML page
 * is sent back, and then the outcome is applied. The first success, provider error or timeout
 * completes a shared TaskCompletionSource, and whichever call wins that race also stops the
 * listener. WaitForCallbackAsync is the consumer side of that task, and requests to other paths
 * leave it untouched.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AICockpit.Core;

public sealed class LoopbackCallbackServer : IDisposable
{
    internal const string StandardPfad = "/callback";

    /// <summary>
    /// Static, so the page language chosen here applies to every instance in the process.
    /// </summary>
    public static Rueckkanalseite Seite { get; set; } = Rueckkanalseite.Deutsch;
    private readonly TcpListener _listener;
    private readonly string _rueckwegPfad;
    /// <summary>
    /// Completed exactly once: TrySetResult and TrySetException in Erfolg and Fehlschlag let only
    /// the first outcome through, and later ones are dropped.
    /// </summary>
    private readonly TaskCompletionSource<Callback> _ergebnis =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _annahmeStopp = new();
    /// <summary>
    /// Zero while running and one once stopped; it is flipped with Interlocked so Stop's body runs
    /// at most once.
    /// </summary>
    private int _gestoppt;

    /// <summary>Port 0 = freier Port (loopback only).</summary>
    public LoopbackCallbackServer()
        : this(StandardPfad)
    {
    }

    public LoopbackCallbackServer(string pfad, ushort port = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(pfad);
        _rueckwegPfad = pfad;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public ushort Port { get; private set; }

    public ushort Start()
    {
        _listener.Start();
        // With port 0 the operating system picks a free port, so the real number is read back from
        // the bound endpoint.
        Port = (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop is deliberately not awaited; it ends when Stop cancels the token or
        // closes the listener.
        _ = AnnahmeschleifeAsync(_annahmeStopp.Token);
        return Port;
    }

    /// <summary>Startet den Horcher; ist der gewünschte Port belegt oder gesperrt, kommt false statt einer Exception.</summary>
    public bool VersucheStarten()
    {
        try
        {
            Start();
            return true;
        }
        catch (SocketException s) when (s.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
        {
            // Other socket errors still propagate to the caller.
            return false;
        }
    }

    public Task<Callback> WaitForCallbackAsync(TimeSpan? timeout = null) =>
        WaitForCallbackAsync(CancellationToken.None, timeout);

    public async Task<Callback> WaitForCallbackAsync(CancellationToken ct, TimeSpan? timeout = null)
    {
        // A stopped server whose task already holds a result still returns that result; only a
        // server stopped with nothing recorded refuses to wait.
        if (Volatile.Read(ref _gestoppt) != 0 && !_ergebnis.Task.IsCompleted)
        {
            throw ProviderError.Unavailable("Rückkanal bereits geschlossen");
        }
        var frist = timeout ?? TimeSpan.FromMinutes(5);
        using var fristquelle = new CancellationTokenSource(frist);
        // When the deadline fires, the pending task fails and the server stops. The minutes in the
        // message are truncated, so the default 300 seconds gives 5 and 90 seconds gives 1.
        using var registrierung = fristquelle.Token.Register(
            () => Fehlschlag(ProviderError.Unavailable(CoreTexte.AnmeldungNichtAbgeschlossenSatz((int)(frist.TotalSeconds / 60)))));
        // Cancelling ct only abandons this wait and leaves the shared result open. Disposing the
        // registration on return keeps a finished wait from firing the timeout later.
        return await _ergebnis.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    public void Stop()
    {
        if (Interlocked.Exchange(ref _gestoppt, 1) != 0)
        {
            return;
        }
        _annahmeStopp.Cancel();
        try
        {
            _listener.Stop();
        }
        catch (SocketException)
        {
        }
        _annahmeStopp.Dispose();
        // Reading Exception on a faulted result marks it observed, so an outcome nobody awaited
        // does not surface as an unobserved task exception.
        _ = _ergebnis.Task.ContinueWith(
            abgeschlossen => abgeschlossen.Exception,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
    }

    public void Dispose() => Stop();

    private async Task AnnahmeschleifeAsync(CancellationToken abbruch)
    {
        try
        {
            while (!abbruch.IsCancellationRequested)
            {
                // Each accepted client is handled without awaiting, so a slow browser connection
                // does not block the next accept.
                var verbindung = await _listener.AcceptTcpClientAsync(abbruch).ConfigureAwait(false);
                _ = BehandleAsync(verbindung);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
    }

    private async Task BehandleAsync(TcpClient verbindung)
    {
        // Starts as Fremd, so a connection that fails before parsing changes nothing.
        ParseErgebnis gelesen = new ParseErgebnis.Fremd();
        try
        {
            using (verbindung)
            {
                NetworkStream strom = verbindung.GetStream();
                var puffer = new byte[8192];
                // Only this single read of at most 8192 bytes is parsed.
                var byteZahl = await strom.ReadAsync(puffer).ConfigureAwait(false);
                var anfrage = Encoding.UTF8.GetString(puffer, 0, byteZahl);
                gelesen = Parse(anfrage, _rueckwegPfad);
                var antwort = Page(gelesen);
                var http = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                           string.Format(CultureInfo.InvariantCulture, "Content-Length: {0}\r\n", Encoding.UTF8.GetByteCount(antwort)) +
                           "Connection: close\r\n\r\n" + antwort;
                await strom.WriteAsync(Encoding.UTF8.GetBytes(http)).ConfigureAwait(false);
                await strom.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (IOException)
        {
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        // Applied only after the page is written and the connection disposed, so the browser
        // receives its answer before Erfolg or Fehlschlag calls Stop. A parsed outcome still
        // counts even if writing the response failed.
        switch (gelesen)
        {
            case ParseErgebnis.Erfolg e:
                Erfolg(e.Callback);
                break;
            case ParseErgebnis.Fehler f:
                Fehlschlag(f.Error);
                break;
        }
    }

    private void Erfolg(Callback callback)
    {
        if (_ergebnis.TrySetResult(callback))
        {
            Stop();
        }
    }

    private void Fehlschlag(Exception fehler)
    {
        if (_ergebnis.TrySetException(fehler))
        {
            Stop();
        }
    }

    /// <summary>
    /// State is null when the query has no state parameter.
    /// </summary>
    public sealed record Callback(string Code, string? State);

    // OAuth-Rueckweg ist geschlossene Alternative: echter OAuth-Fehler = Exception, kein Code = Exception.
    internal abstract record ParseErgebnis
    {
        internal sealed record Erfolg(Callback Callback) : ParseErgebnis;
        internal sealed record Fehler(ProviderError Error) : ParseErgebnis;
        // Fremder Rueckweg beendet nichts.
        internal sealed record Fremd : ParseErgebnis;
    }

    /// <summary>Nur Ziele, die mit erwarteterPfad beginnen, werden als Rueckweg erkannt; fremde Pfade ändern keinen Status.</summary>
    internal static ParseErgebnis Parse(string request, string erwarteterPfad = StandardPfad)
    {
        // Keeps only the request line and accepts either CRLF or bare LF endings. For example,
        // "GET /callback?code=abc&state=xyz HTTP/1.1" yields the target
        // "/callback?code=abc&state=xyz".
        var zeile = request.Split("\r\n", 2)[0].Split('\n', 2)[0];
        var teile = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 2)
        {
            return new ParseErgebnis.Fremd();
        }
        var ziel = teile[1];
        // This is an ordinal prefix check, so any target starting with the expected path is taken
        // as the callback.
        if (!ziel.StartsWith(erwarteterPfad, StringComparison.Ordinal))
        {
            return new ParseErgebnis.Fremd();
        }
        var abfrage = Abfragewerte(ziel);
        // An error parameter wins over a code sent alongside it, and the description is preferred
        // over the bare error value.
        if (abfrage.TryGetValue("error", out var fehler))
        {
            abfrage.TryGetValue("error_description", out var beschreibung);
            return new ParseErgebnis.Fehler(ProviderError.Unauthorized(CoreTexte.AnmeldungAbgelehntSatz(beschreibung ?? fehler)));
        }
        // A parameter given as "code" or "code=" yields an empty value and is rejected.
        if (!abfrage.TryGetValue("code", out var code) || code.Length <= 0)
        {
            return new ParseErgebnis.Fehler(ProviderError.Unauthorized("Der Rücksprung enthielt keinen Code"));
        }
        abfrage.TryGetValue("state", out var state);
        return new ParseErgebnis.Erfolg(new Callback(code, state));
    }

    private static Dictionary<string, string> Abfragewerte(string pfad)
    {
        var werte = new Dictionary<string, string>(StringComparer.Ordinal);
        var frage = pfad.IndexOf('?');
        if (frage < 0)
        {
            return werte;
        }
        // Empty segments such as those in "a=1&&b=2" are skipped, and a name without "=" gets an
        // empty value.
        foreach (var paar in pfad[(frage + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var trenner = paar.IndexOf('=');
            var name = trenner < 0 ? paar : paar[..trenner];
            var wert = trenner < 0 ? "" : paar[(trenner + 1)..];
            try
            {
                // TryAdd keeps the first occurrence of a repeated name, and a pair that throws
                // UriFormatException while unescaping is dropped.
                werte.TryAdd(Uri.UnescapeDataString(name), Uri.UnescapeDataString(wert));
            }
            catch (UriFormatException)
            {
            }
        }
        return werte;
    }

    /// <summary>
    /// The ampersand is replaced first, so entities inserted by the later replacements are not
    /// escaped a second time.
    /// </summary>
    internal static string Escaped(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&#39;", StringComparison.Ordinal);

    internal static string Page(ParseErgebnis ergebnis) => Page(ergebnis, Seite);

    internal static string Page(ParseErgebnis ergebnis, Rueckkanalseite seite)
    {
        // The title stays raw here and is escaped inside the template, while the hint is escaped
        // now. A Fremd result gets the waiting page.
        var (titel, hinweis) = ergebnis switch
        {
            ParseErgebnis.Erfolg => (seite.AngemeldetTitel, Escaped(seite.AngemeldetHinweis)),
            ParseErgebnis.Fehler f => (seite.FehlgeschlagenTitel, Escaped(seite.Fehlertext(f.Error))),
            _ => (seite.WartenTitel, Escaped(seite.WartenHinweis)),
        };
        // Any language code other than "en" falls back to "de" for the lang attribute.
        var sprache = seite.Sprachcode == "en" ? "en" : "de";
        return $"<!DOCTYPE html><html lang=\"{sprache}\"><head><meta charset=\"utf-8\"><title>{Escaped(titel)}</title>\n" +
               "<style>body{font:16px/1.6 -apple-system,Segoe UI,sans-serif;display:grid;place-items:center;\n" +
               "height:100vh;margin:0;color:#1d1d1f;background:#f5f5f7}\n" +
               "div{text-align:center}h1{font-size:1.4rem;margin:0 0 .4rem}p{color:#6e6e73;margin:0}\n" +
               "@media(prefers-color-scheme:dark){body{background:#1d1d1f;color:#f5f5f7}p{color:#a1a1a6}}</style>\n" +
               $"</head><body><div><h1>{Escaped(titel)}</h1><p>{hinweis}</p></div></body></html>";
    }
}

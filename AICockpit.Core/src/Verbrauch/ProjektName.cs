/*
 * Derives a short project label either from a working-directory path or from an encoded folder
 * name in which every character other than an ASCII letter or digit became a hyphen. Both entry
 * points strip the home prefix, skip past the last known collection folder and drop trailing
 * numbered storage folders. AusPfad first maps worktree paths to their origin repository through
 * ElternRepo. ElternRepo may read a .git file and caches that lookup in a static dictionary shared
 * across threads. A path equal to home yields "Home".
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Projektname aus dem cwd oder aus dem kodierten Ordnernamen unter ~/.claude/projects.
/// Worktrees zählen zu ihrem Herkunftsrepo; nummerierte Ablageordner werden übergangen.
/// </summary>
public static class ProjektName
{
    /// <summary>Sammelordner, unter denen Projekte liegen.</summary>
    public static readonly IReadOnlyList<string> SammelOrdner =
    [
        "Claude-Projects", "Projects", "Projekte", "Developer", "Repos", "GitHub",
        "Workspace", "Workspaces", "Documents", "Desktop", "Downloads",
    ];

    /// <summary>
    /// Matches names that start with one to three digits followed by an underscore, space or
    /// hyphen, such as "01_Archiv"; "1234_x" does not match.
    /// </summary>
    private static readonly Regex Ablage = new("^[0-9]{1,3}[_ -]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Encoded form of the same pattern: in "foo-01-alt" it matches from index 3, so everything
    /// from the numbered part onward is cut.
    /// </summary>
    private static readonly Regex AblageKodiert = new("-[0-9]{1,3}-[A-Za-z].*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Keyed by normalized path and compared ordinally, so different casings give separate entries;
    /// an empty value records a failed lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> GitCache = new(StringComparer.Ordinal);

    /// <param name="pfad">cwd, auch mit Backslashes.</param>
    public static string AusPfad(string pfad, string home, bool gitAufloesen = true)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        ArgumentNullException.ThrowIfNull(home);
        // Worktree resolution runs before the home comparison, so a worktree under home is labeled
        // by its origin repository.
        var norm = ElternRepo(Normalisiert(pfad), gitAufloesen);
        var h = Normalisiert(home);
        if (string.Equals(norm, h, StringComparison.OrdinalIgnoreCase))
        {
            return "Home";
        }
        // Example: home "/Users/x" and path "/Users/x/Projects/foo/bar" leave "Projects/foo/bar".
        // A root home "/" is not stripped.
        if (h.Length > 0 && h != "/" && norm.StartsWith(h + "/", StringComparison.OrdinalIgnoreCase))
        {
            norm = norm[(h.Length + 1)..];
        }
        var teile = norm.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (teile.Count == 0)
        {
            return "Home";
        }
        // The last collection folder wins, so "Projects/foo/bar" gives "foo/bar"; a path ending at
        // the collection folder itself yields that folder's name.
        var sammlung = teile.FindLastIndex(t => SammelOrdner.Any(s => string.Equals(s, t, StringComparison.OrdinalIgnoreCase)));
        if (sammlung >= 0)
        {
            var rest = teile.Skip(sammlung + 1).ToList();
            teile = rest.Count > 0 ? rest : [teile[sammlung]];
        }
        else
        {
            // Without a collection folder, only the last segment remains after trailing storage
            // folders are removed: "/srv/app/01_alt" gives "app".
            var ohneAblage = OhneAblageordner(teile);
            teile = [ohneAblage[^1]];
        }
        // This second pass matters for the collection branch: "Projects/foo/02-archiv" gives
        // "foo".
        return string.Join('/', OhneAblageordner(teile));
    }

    /// <param name="ordner">Verzeichnisname unter ~/.claude/projects</param>
    public static string AusOrdnername(string ordner, string home)
    {
        ArgumentNullException.ThrowIfNull(ordner);
        ArgumentNullException.ThrowIfNull(home);
        var n = ordner;
        var h = Kodiert(Normalisiert(home));
        if (string.Equals(n, h, StringComparison.OrdinalIgnoreCase))
        {
            return "Home";
        }
        if (h.Length > 0 && n.StartsWith(h + "-", StringComparison.OrdinalIgnoreCase))
        {
            // Slicing at h.Length keeps the leading hyphen, so "-Users-x-Projects-foo" becomes
            // "-Projects-foo", which lets the hyphen-wrapped collection markers below match.
            n = n[h.Length..];
        }
        var wt = n.IndexOf("--claude-worktrees-", StringComparison.Ordinal);
        if (wt >= 0)
        {
            n = n[..wt];
        }
        // For "-Projects-foo-Worktrees-bar" the segment before the marker, "foo", is returned; an
        // empty last segment falls back to the raw folder name.
        var kurz = n.IndexOf("-Worktrees-", StringComparison.OrdinalIgnoreCase);
        if (kurz >= 0)
        {
            var rest = n[..kurz];
            var teil = rest.Split('-').LastOrDefault() ?? rest;
            if (teil.Length > 0)
            {
                return teil;
            }
            return ordner;
        }
        foreach (var s in SammelOrdner)
        {
            // A name ending in a collection folder means the session ran in that folder itself, so
            // its name becomes the label.
            if (n.EndsWith("-" + Kodiert(s), StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
        }
        var sammlung = -1;
        foreach (var s in SammelOrdner)
        {
            var marke = "-" + Kodiert(s) + "-";
            // Letztes, nicht erstes Vorkommen: der Benutzername selbst kann den Marker tragen.
            var z = n.LastIndexOf(marke, StringComparison.OrdinalIgnoreCase);
            if (z >= 0)
            {
                // Keeps the furthest end position over all collection folders; in "-Projects-foo"
                // the marker ends at 10, leaving "foo".
                sammlung = Math.Max(sammlung, z + marke.Length);
            }
        }
        if (sammlung >= 0)
        {
            n = n[sammlung..];
        }
        var mitAblage = AblageKodiert.Match(n);
        // Requiring Index > 0 keeps a name that itself begins with a numbered part.
        if (mitAblage.Success && mitAblage.Index > 0)
        {
            n = n[..mitAblage.Index];
        }
        n = n.Trim('-');
        // Falls back to the unchanged folder name when nothing remains.
        return n.Length > 0 ? n : ordner;
    }

    /// <remarks>
    /// Pfade unter <c>/.claude/worktrees/</c> gehören zum Repo davor; sonst wird, falls erlaubt,
    /// die <c>.git</c>-Datei eines Worktrees gelesen, zuletzt ein Geschwisterordner
    /// <c>*-worktrees</c> auf sein Herkunftsrepo zurückgeführt.
    /// </remarks>
    public static string ElternRepo(string pfad, bool gitAufloesen = true)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        var n = Normalisiert(pfad);
        const string kernteil = "/.claude/worktrees/";
        var kern = n.IndexOf(kernteil, StringComparison.OrdinalIgnoreCase);
        if (kern >= 0)
        {
            // "/repo/.claude/worktrees/x" gives "/repo".
            return n[..kern];
        }
        if (gitAufloesen)
        {
            var gitBasiert = RepoAusGitDatei(n);
            if (gitBasiert is not null)
            {
                return gitBasiert;
            }
        }
        var teile = n.Split('/');
        // Example: "/src/app-worktrees/feat" gives "/src/app". A bare "-worktrees" segment is not
        // matched, and a path that ends in the "-worktrees" folder is returned unchanged.
        var abgelegt = Array.FindLastIndex(teile, t => t.EndsWith("-worktrees", StringComparison.OrdinalIgnoreCase) && t.Length > "-worktrees".Length);
        if (abgelegt < 0 || abgelegt >= teile.Length - 1)
        {
            return n;
        }
        var eltern = teile.Take(abgelegt).ToList();
        eltern.Add(teile[abgelegt][..^"-worktrees".Length]);
        return string.Join('/', eltern);
    }

    /// <remarks>Auch Fehlversuche werden gemerkt; der Cache wird ab 4096 Einträgen geleert.</remarks>
    private static string RepoAusGitDatei(string pfad)
    {
        if (GitCache.TryGetValue(pfad, out var bekannt))
        {
            return bekannt.Length > 0 ? bekannt : null;
        }
        string ergebnis = "";
        try
        {
            var datei = pfad + "/.git";
            // Only a .git file counts; a .git directory makes File.Exists false and the result
            // stays empty. Only the first gitdir line is used: "gitdir: /repo/.git/worktrees/w"
            // gives "/repo", while a gitdir without "/.git/worktrees/" leaves the result empty.
            if (File.Exists(datei))
            {
                foreach (var zeile in File.ReadLines(datei))
                {
                    if (!zeile.StartsWith("gitdir:", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var gitdir = Normalisiert(zeile["gitdir:".Length..].Trim());
                    var schnitt = gitdir.IndexOf("/.git/worktrees/", StringComparison.OrdinalIgnoreCase);
                    if (schnitt >= 0)
                    {
                        ergebnis = gitdir[..schnitt];
                    }
                    break;
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Clearing the whole cache bounds its size; the current result is still stored afterwards.
        if (GitCache.Count > 4096)
        {
            GitCache.Clear();
        }
        GitCache[pfad] = ergebnis;
        return ergebnis.Length > 0 ? ergebnis : null;
    }

    internal static string Normalisiert(string pfad)
    {
        var n = pfad.Replace('\\', '/');
        // Trailing slashes are removed, but a lone "/" is kept; "C:\x\" becomes "C:/x".
        while (n.Length > 1 && n.EndsWith('/'))
        {
            n = n[..^1];
        }
        return n;
    }

    /// <remarks>Jedes Zeichen außer ASCII-Buchstaben und -Ziffern wird zum Bindestrich.</remarks>
    internal static string Kodiert(string pfad)
    {
        var sb = new StringBuilder(pfad.Length);
        // Iterating runes means a character outside the BMP turns into a single hyphen rather than
        // two.
        foreach (var r in pfad.EnumerateRunes())
        {
            sb.Append(r.IsAscii && Rune.IsLetterOrDigit(r) ? (char)r.Value : '-');
        }
        return sb.ToString();
    }

    internal static bool IstAblageordner(string name) => Ablage.IsMatch(name);
    internal static List<string> OhneAblageordner(List<string> teile)
    {
        var liste = teile.ToList();
        // Removes numbered folders only from the end and never removes the last remaining segment;
        // the input list is copied, not changed.
        while (liste.Count > 1 && IstAblageordner(liste[^1]))
        {
            liste.RemoveAt(liste.Count - 1);
        }
        return liste;
    }
}

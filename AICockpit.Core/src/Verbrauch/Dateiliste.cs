/*
 * Collects the files under a root directory, recursively, whose names pass a filter, along with
 * their sizes, then sorts them by normalized path segments. An IO or access error during
 * enumeration ends the walk but keeps the files already gathered.
 */
using System.IO.Enumeration;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Dateien unter einer Wurzel, rekursiv gesammelt und nach Pfadteilen
/// ordinal sortiert.
///
/// <para>Unzugängliche Verzeichnisse und Reparse-Punkte werden übergangen.</para>
/// </summary>
internal static class Dateiliste
{
    public static IReadOnlyList<(string Datei, long Groesse)> Rekursiv(string wurzel, Func<string, bool> passt)
    {
        // Each entry keeps its normalized path split on '/', so the sort compares segments rather
        // than whole strings.
        var alle = new List<(string Datei, long Groesse, string[] Teile)>();
        if (!Directory.Exists(wurzel))
        {
            return Array.Empty<(string, long)>();
        }

        var optionen = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchType = MatchType.Simple,
            AttributesToSkip = System.IO.FileAttributes.ReparsePoint,
        };

        try
        {
            foreach (var f in new DirectoryInfo(wurzel).EnumerateFiles("*", optionen))
            {
                if (!passt(f.Name))
                {
                    continue;
                }

                long groesse;
                try
                {
                    groesse = f.Length;
                }
                catch (IOException)
                {
                    // A file whose length cannot be read is left out without stopping the walk.
                    continue;
                }

                var name = ProjektName.Normalisiert(f.FullName);
                alle.Add((f.FullName, groesse, name.Split('/', StringSplitOptions.RemoveEmptyEntries)));
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Teil für Teil ordinal vergleichen; sind alle gemeinsamen Teile
        // gleich, kommt der kürzere Pfad zuerst.
        alle.Sort((a, b) => Vergleichsteile(a.Teile, b.Teile));

        return alle.Select(x => (x.Datei, x.Groesse)).ToList();
    }

    /// <summary>
    /// Segment-wise comparison differs from whole-string comparison: "a/b" sorts before "a-b/c"
    /// because segment "a" precedes "a-b", whereas whole strings would put '-' (0x2D) before '/'
    /// (0x2F).
    /// </summary>
    private static int Vergleichsteile(string[] a, string[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var c = string.CompareOrdinal(a[i], b[i]);
            if (c != 0)
            {
                return c;
            }
        }

        return a.Length.CompareTo(b.Length);
    }
}

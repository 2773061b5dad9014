/*
 * Resolves the user's profile folder and an app data folder once, in the constructor. The Claude
 * and Codex paths are rebuilt from Home on every access by joining fixed subpaths.
 */
namespace AICockpit.Core.Abstractions;

/// <summary>Pfade, unter denen die Anwendung Daten liest und ablegt.</summary>
public interface IPathProvider
{
    string Home { get; }
    string ClaudeProjects { get; }
    string ClaudeJson { get; }
    string CodexRoot { get; }
    string AppData { get; }
}

public sealed class PathProvider : IPathProvider
{
    public PathProvider(string? home = null, string? appData = null)
    {
        Home = home ?? StandardHome();
        // The flag tells whether the profile was detected rather than given. With a given profile,
        // app data always stays under that profile.
        AppData = appData ?? StandardAppData(Home, home is null);
    }

    public string Home { get; }

    public string ClaudeProjects => Path.Combine(Home, ".claude", "projects");
    public string ClaudeJson => Path.Combine(Home, ".claude.json");
    public string CodexRoot => Path.Combine(Home, ".codex");

    public string AppData { get; }

    private static string StandardHome()
    {
        var pfad = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // If the system returns an empty profile path, the working directory is used instead, so a
        // detected Home is never empty.
        return string.IsNullOrEmpty(pfad) ? Directory.GetCurrentDirectory() : pfad;
    }

    /// <summary>
    /// Nur beim eigenen Profil wird das Anwendungsdatenverzeichnis des Systems genommen; bei einem
    /// vorgegebenen Profilpfad liegt es unter diesem.
    /// </summary>
    private static string StandardAppData(string home, bool eigenesProfil)
    {
        if (OperatingSystem.IsWindows())
        {
            var pfad = eigenesProfil
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : null;
            // For example, a given profile at C:\p yields C:\p\AppData\Roaming. This fallback also
            // applies when the system returns an empty folder.
            return string.IsNullOrEmpty(pfad)
                ? Path.Combine(home, "AppData", "Roaming")
                : pfad;
        }
        // Every system other than Windows gets the macOS-style folder under the profile, whether
        // the profile was given or not.
        return Path.Combine(home, "Library", "Application Support");
    }
}

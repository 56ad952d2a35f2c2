using System.Text.Json;

namespace PelreVio;

/// Operator-local launcher preferences that must survive an in-place exe replace
/// (in-app update) and sit OUTSIDE the userland install folder (which the game
/// may wipe). Stored under %APPDATA%\PelreVio\settings.json.
public sealed class AppSettings
{
    private static readonly object gate = new();
    private static AppSettings? current;
    private static string FilePath => Path.Combine(Api.DataDir, "settings.json");

    public static AppSettings Current
    {
        get
        {
            lock (gate)
            {
                if (current != null) return current;
                // A missing or unreadable file yields defaults. The result is cached, so later
                // edits to the file are not seen.
                try { current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); }
                catch { }
                current ??= new AppSettings();
                // The deserializer builds a case-sensitive dictionary, or null if the JSON has
                // null. Rewrapping keeps slug lookups case-insensitive.
                current.GamePaths = new Dictionary<string, string>(current.GamePaths ?? new(), StringComparer.OrdinalIgnoreCase);
                return current;
            }
        }
    }

    public void Save()
    {
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(Api.DataDir);
                // Writing to a temp file and then replacing avoids leaving a truncated
                // settings.json. On failure, changes live only in memory.
                File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(FilePath + ".tmp", FilePath, true);
            }
            catch { }
        }
    }

    /// Windows install root, e.g. `C:\Games`.
    /// Empty = historical default (%APPDATA%\PelreVio\<slug>).
    public string? InstallRoot { get; set; }

    /// slug → chosen install directory.  If the server manifest is ever
    /// removed, people can still pick a folder and keep launching.
    public Dictionary<string, string> GamePaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public void SetGamePath(string slug, string? dir)
    {
        // A null dir removes the entry. Save re-enters the same lock, which is allowed for a
        // Monitor lock.
        lock (gate) { if (dir == null) GamePaths.Remove(slug); else GamePaths[slug] = dir; }
        Save();
    }
    public string? GamePath(string slug)
    { lock (gate) return GamePaths.TryGetValue(slug, out var d) ? d : null; }
}

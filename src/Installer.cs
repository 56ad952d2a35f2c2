/*
 * Installs or updates one game from a server manifest that gives a version, an exe, and each
 * file's path, size and SHA-256. InstallOrUpdate skips files that the state file already records
 * with a matching hash and size. It downloads the rest through a .part file while hashing, and
 * saves the state after every finished file. The state lives in the game's folder. Its Version
 * reads "partial" while work is underway, which is what InstalledVersion and IsInstalled report,
 * and Uninstall deletes it along with the folder.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelreVio;

/// <summary>
/// Oyun kurucu. Sunucudaki manifest (sürüm, exe ve dosyaların yol / boyut / sha256 listesi)
/// okunur; eksik ya da değişmiş dosyalar indirilir, her biri özetiyle denetlenir. Biten her
/// dosya kurulum durumuna yazılır: duraklatılan (iptal edilen) bir kurulum kaldığı yerden sürer.
/// </summary>
public sealed class Installer
{
    /// <summary>
    /// BytesPerSec counts only downloaded bytes, so skipped or re-hashed files don't raise it.
    /// </summary>
    public sealed record Progress(long Done, long Total, double BytesPerSec, string File, bool Verifying);

    /// <summary>
    /// Version is "partial" mid-install and the manifest version afterwards; Files maps each
    /// relative path to the lowercase hex SHA-256 it was last written or checked with.
    /// </summary>
    private sealed class State
    {
        public string Version { get; set; } = "";
        public Dictionary<string, string> Files { get; set; } = new();
    }

    private const string StateFile = ".pelrevio-install.json";
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// Kurulum kökü: ayarlardaki klasör, yoksa launcher'ın veri klasörü.
    public static string GamesRoot =>
        string.IsNullOrWhiteSpace(AppSettings.Current.InstallRoot) ? Api.DataDir : AppSettings.Current.InstallRoot!;

    /// <summary>
    /// A folder stored for the game in settings wins over GamesRoot/slug.
    /// </summary>
    public static string InstallDir(string slug) => AppSettings.Current.GamePath(slug) ?? Path.Combine(GamesRoot, slug);

    /// null: yüklü değil; "partial": yarım kalmış kurulum; diğer: yüklü sürüm.
    public static string? InstalledVersion(string slug) => ReadState(InstallDir(slug))?.Version;

    public static bool IsInstalled(string slug) => InstalledVersion(slug) is { } v && v != "partial";

    public static void Uninstall(string slug)
    {
        string dir = InstallDir(slug);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // Clearing the stored path makes InstallDir fall back to the default folder next time.
        AppSettings.Current.SetGamePath(slug, null);
    }

    private static State? ReadState(string dir)
    {
        // A missing folder or file, or unreadable JSON, yields null, which callers read as not
        // installed.
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(dir, StateFile))); }
        catch { return null; }
    }

    private static void WriteState(string dir, State s)
    {
        string path = Path.Combine(dir, StateFile);
        // Writing a .tmp file and then moving it over the real one keeps the previous state file
        // whole if writing is interrupted.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(s));
        File.Move(path + ".tmp", path, true);
    }

    public async Task<(string version, string exe)> InstallOrUpdate(string slug, string manifestUrl, string filesBase,
        IProgress<Progress> progress, CancellationToken ct, bool verify = false)
    {
        var manifest = JsonNode.Parse(await http.GetStringAsync(manifestUrl, ct))!;
        string version = manifest["version"]!.GetValue<string>();
        string exe = manifest["exe"]!.GetValue<string>();
        // A missing files array becomes an empty list; hashes are lowercased so they compare equal
        // to Convert.ToHexStringLower output.
        var files = (manifest["files"] as JsonArray ?? new JsonArray()).Select(f => (
            path: f!["path"]!.GetValue<string>(), size: f["size"]!.GetValue<long>(),
            sha: f["sha256"]!.GetValue<string>().ToLowerInvariant())).ToList();

        string dir = InstallDir(slug);
        Directory.CreateDirectory(dir);
        AppSettings.Current.SetGamePath(slug, dir);
        var state = ReadState(dir) ?? new State();
        // Check without hashing: the state must hold this exact hash for the path, and the file
        // must exist with the manifest size.
        bool Recorded((string path, long size, string sha) f)
            => state.Files.TryGetValue(f.path, out var h) && h == f.sha
               && new FileInfo(Path.Combine(dir, f.path)) is { Exists: true } fi && fi.Length == f.size;
        // Yapılacak bir şey yoksa dosyalar yeniden okunmaz.
        if (!verify && state.Version == version && files.All(Recorded)) return (version, exe);

        // Marking the folder partial first means an interrupted run leaves IsInstalled false,
        // while the Files entries kept from earlier runs let the next run skip finished files.
        state.Version = "partial";
        WriteState(dir, state);
        // done sums the manifest sizes of finished files and fileDone the bytes read into the
        // current one; with fetched at 50 MB after 10 s, the report gives 5 MB/s.
        long total = files.Sum(f => f.size), done = 0, fileDone = 0, fetched = 0;
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        void Report(string file, bool verifying, bool force = false)
        {
            // At most one report per 100 ms unless forced, as happens after each file.
            if (!force && clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(100)) return;
            lastReport = clock.Elapsed;
            progress.Report(new Progress(done + fileDone, total, fetched / Math.Max(clock.Elapsed.TotalSeconds, 0.001), file, verifying));
        }

        var buffer = new byte[81920];
        // The trailing separator keeps a sibling such as "game2" next to "game" from passing the
        // prefix check; "../x/a.pak" resolves outside the folder and throws.
        string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            // Manifestteki yol kurulum klasörünün içinde kalmalı.
            string target = Path.GetFullPath(Path.Combine(dir, f.path));
            if (!target.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException($"{f.path} kurulum klasörünün dışını gösteriyor.");
            bool ok;
            if (verify)
            {
                ok = false;
                // A missing or wrongly sized file skips hashing and is downloaded again.
                if (File.Exists(target) && new FileInfo(target).Length == f.size)
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    await using (var fs = File.OpenRead(target))
                        for (int n; (n = await fs.ReadAsync(buffer, ct)) > 0;)
                        {
                            hash.AppendData(buffer, 0, n);
                            fileDone += n;
                            Report(f.path, true);
                        }
                    fileDone = 0;
                    ok = Convert.ToHexStringLower(hash.GetHashAndReset()) == f.sha;
                }
            }
            else ok = Recorded(f);
            if (!ok)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string part = target + ".part";
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Escaping each segment separately keeps slashes as separators: "Data/My File.pak"
                // becomes "Data/My%20File.pak".
                string url = filesBase.TrimEnd('/') + "/" + string.Join('/', f.path.Split('/').Select(Uri.EscapeDataString));
                // Closing both streams at the end of this block lets the .part file be moved
                // afterwards; File.Create truncates it, so an interrupted file restarts from zero.
                using (var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    res.EnsureSuccessStatusCode();
                    await using var src = await res.Content.ReadAsStreamAsync(ct);
                    await using var dst = File.Create(part);
                    for (int n; (n = await src.ReadAsync(buffer, ct)) > 0;)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                        hash.AppendData(buffer, 0, n);
                        fileDone += n;
                        fetched += n;
                        Report(f.path, false);
                    }
                }
                fileDone = 0;
                // After a mismatch the state stays partial with the earlier files recorded, so a
                // retry resumes after the last good file.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != f.sha)
                {
                    File.Delete(part);
                    throw new InvalidDataException($"{f.path} indirildi ama doğrulanamadı (dosya bozuk). Tekrar dene.");
                }
                File.Move(part, target, true);
            }
            state.Files[f.path] = f.sha;
            WriteState(dir, state);
            done += f.size;
            Report(f.path, verify, true);
        }

        state.Version = version;
        // Files is rebuilt from the manifest alone, dropping paths no longer listed while leaving
        // those files on disk; duplicate manifest paths make ToDictionary throw.
        state.Files = files.ToDictionary(f => f.path, f => f.sha);
        WriteState(dir, state);
        return (version, exe);
    }
}

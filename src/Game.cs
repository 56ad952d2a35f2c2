/*
 * Turns catalogue JSON into Game objects. Values are normalised to strings, defaults are applied
 * and image URLs are resolved through Api.Asset. Detail-only fields are filled only when the node
 * carries a "manifest" key, and MergeDetail can copy them from an earlier fetch. SelfTest runs a
 * scripted sign-in, catalogue, social and install pass against the server and the Installer. It
 * appends each step to selftest.log and returns 0 on success or 1 on the first failure.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelreVio;

public sealed class Game
{
    public string Slug = "", Title = "", Tagline = "", Genre = "", Developer = "";
    public string Players = "", Age = "", Price = "", Accent = "#c8102e";
    public string Cover = "", Hero = "", Logo = "";
    public bool IsDemo, Featured;
    public List<string> Shots = new();
    /// <summary>
    /// From applies the same executable default when "exe" is empty.
    /// </summary>
    public string Version = "", Exe = "VantaBlack.exe", Url = "";
    // detail (optional)
    public bool HasDetail;
    public string Description = "", Requirements = "", Warning = "", Languages = "";
    public string Trailer = "", FilesBase = "", Manifest = "";
    public int MaxPlayers = 4;
    public List<string> Features = new();
    public long SizeBytes;

    public static Game From(JsonNode n, Api api)
    {
        // A missing key or JSON null gives "", a JSON string is unwrapped, and any other value
        // becomes its JSON text, e.g. 12 → "12" and true → "true".
        string S(string k) => n?[k] switch { null => "", JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(), var v => v!.ToJsonString() };
        // Accepts string or number 1 and string or boolean true; "True" or "yes" read as false.
        bool B(string k) => S(k) is "1" or "true";
        // Anything not a whole number reads as 0, e.g. "12.5" → 0.
        long L(string k) => long.TryParse(S(k), out var v) ? v : 0;
        // A missing or zero "max_players" reads as 0 and is lifted to 1 by Math.Max.
        var g = new Game {
            Slug = S("slug"), Title = S("title"), Tagline = S("tagline"), Genre = S("genre"),
            Developer = S("developer"), Players = S("players"), Age = S("age"), Price = S("price"),
            Cover = api.Asset(S("cover")), Hero = api.Asset(S("hero")), Logo = api.Asset(S("logo")),
            IsDemo = B("is_demo"), Featured = B("featured"),
            Version = S("version"), Exe = S("exe") is { Length: > 0 } e ? e : "VantaBlack.exe",
            SizeBytes = L("size_bytes"), MaxPlayers = (int)Math.Max(1, L("max_players")),
            Url = S("url") };
        if (S("accent") is { Length: > 0 } a) g.Accent = a;
        // An empty price gets the label IsFree recognises.
        if (string.IsNullOrEmpty(g.Price)) g.Price = "ÜCRETSİZ";
        if (string.IsNullOrEmpty(g.Url)) g.Url = api.BaseUrl + "/" + g.Slug;
        // Hero and cover fill in for each other, so only when both are empty do both stay empty.
        if (string.IsNullOrEmpty(g.Hero)) g.Hero = g.Cover;
        if (string.IsNullOrEmpty(g.Cover)) g.Cover = g.Hero;
        if (n["shots"] is JsonArray sh)
            foreach (var s in sh) if (s != null) g.Shots.Add(api.Asset(s.ToString()));
        // A "manifest" key marks a detail response; the catalogue listing leaves these fields
        // empty.
        if (n["manifest"] != null)   // detail present
        {
            g.HasDetail = true;
            g.Description = S("description"); g.Requirements = S("requirements");
            g.Warning = S("warning"); g.Languages = S("languages"); g.Trailer = S("trailer");
            g.FilesBase = S("files_base"); g.Manifest = S("manifest");
            if (n["features"] is JsonArray fs)
                foreach (var f in fs) if (f != null) { var t = f.ToString().Trim(); if (t.Length > 0) g.Features.Add(t); }
        }
        return g;
    }

    /// Overlays the fields the catalogue listing doesn't carry (description,
    /// manifest URL, feature list…) with whatever the previous full fetch had.
    public void MergeDetail(Game? old)
    {
        // Does nothing when this object already has detail or the old one has none. Otherwise the
        // old Features list instance is shared, not copied.
        if (HasDetail || old is not { HasDetail: true }) return;
        HasDetail = true;
        Description = old.Description; Requirements = old.Requirements; Warning = old.Warning;
        Languages = old.Languages; Trailer = old.Trailer; FilesBase = old.FilesBase;
        Manifest = old.Manifest; Features = old.Features;
    }

    public System.Windows.Media.Color AccentColor
    {
        // An unparsable accent falls back to the same colour as the default.
        get { try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Accent); } catch { return System.Windows.Media.Color.FromRgb(0xc8, 0x10, 0x2e); } }
    }
    /// <summary>
    /// Free means the price contains the default label (case-insensitive) or is "0", blank or
    /// "Ücretsiz".
    /// </summary>
    public bool IsFree => Price.Contains("ÜCRETSİZ", StringComparison.OrdinalIgnoreCase)
        || Price.Trim() is "0" or "" or "Ücretsiz";
}

public static class SelfTest
{
    /// `PelreVio --selftest user pass [slug]` — the whole launcher path:
    /// sign in, list, claim, then download + verify + install the game.
    /// Writes a log so the operator can read what happened.
    public static async Task<int> Run(string[] args)
    {
        var log = Path.Combine(Api.DataDir, "selftest.log");
        void Log(string s) => File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine);
        // A failed check throws, so the outer catch logs FAIL and the remaining steps are skipped.
        void Ok(bool ok, string what) { if (!ok) throw new Exception("check failed: " + what); Log("  ok " + what); }
        try
        {
            var api = new Api();
            // args[1] and args[2] are required; if they are missing, the index error is caught and
            // logged as a failure.
            var slug = args.Length > 3 ? args[3] : "vantablack";
            Log("base " + api.BaseUrl);
            await api.Login(args[1], args[2]);
            Log("login ok: " + api.Nickname);
            // Resume re-fetches "me" with the token that Login just saved.
            Ok(api.Nickname.Length > 0 && await api.Resume(), "me / session resume");
            var games = ((await api.Get("games"))["games"] as JsonArray ?? new JsonArray())
                .Where(n => n != null).Select(n => Game.From(n!, api)).ToList();
            Ok(games.Any(x => x.Slug == slug), $"games list ({games.Count}) contains {slug}");
            var img = await ImageCache.Get(games.First(x => x.Slug == slug).Cover, 200);
            Ok(img != null, "cover image downloaded + cached in " + ImageCache.Dir);
            await api.Post("claim", new { game = slug });
            var lib = ((await api.Get("library"))["games"] as JsonArray ?? new JsonArray());
            Ok(lib.Any(n => n?["slug"]?.ToString() == slug), "claim → library");
            var f = await api.Get("friends", "");
            Ok(f["friends"] is JsonArray && f["incoming"] is JsonArray && f["outgoing"] is JsonArray, "friends");
            var inv = await api.Get("invites");
            Ok(inv["invites"] is JsonArray, "invites");
            // Searches by the first up to three characters of the nickname, e.g. "ab" for a
            // two-letter name.
            var us = await api.Get("users_search", "&q=" + Uri.EscapeDataString(api.Nickname[..Math.Min(3, api.Nickname.Length)]));
            Ok(us["users"] is JsonArray, "users_search");
            await api.Post("presence", new { status = "online", watching = "", activity = "" });
            Log("  ok presence");

            var l = await api.Get("launcher");
            Log($"  ok launcher version on server: {l["version"]} (this build {typeof(SelfTest).Assembly.GetName().Version?.ToString(3)})");

            var g = Game.From((await api.Get("game", "&slug=" + slug))["game"]!, api);
            Ok(g.HasDetail && g.Manifest.Length > 0, $"game {g.Title} version {g.Version} detail");
            // log download/verify progress milestones that actually moved
            var prog = new Progress<Installer.Progress>(p =>
            {
                // Logs only when Done crosses a tenth of Total. With Total 50, Done 5 gives 1
                // against 0 and logs, while Done 6 gives 1 against 1 and stays silent.
                if (p.Total > 0 && p.Done * 10 / p.Total != (p.Done - 1) * 10 / p.Total)
                    Log($"  {(p.Verifying ? "verify" : "download")} {p.Done * 100 / p.Total}%  " +
                        $"{p.BytesPerSec / 1048576.0:0.0} MB/s");
            });
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (version, exe) = await new Installer().InstallOrUpdate(slug, g.Manifest, g.FilesBase, prog, CancellationToken.None);
            Log($"installed {version} in {sw.Elapsed.TotalSeconds:0}s at {Installer.InstallDir(slug)}, exe exists: {File.Exists(Path.Combine(Installer.InstallDir(slug), exe))}");
            // second run measures the no-op path: must be near-instant
            sw.Restart();
            // Same arguments again, so this run times the path where nothing needs downloading.
            await new Installer().InstallOrUpdate(slug, g.Manifest, g.FilesBase, prog, CancellationToken.None);
            Log($"second run (nothing to download) took {sw.Elapsed.TotalSeconds:0.0}s");
            // third run with verification re-hashes the installed payload
            sw.Restart();
            // The trailing true asks the installer to re-hash the installed files; the installed
            // version must stay the one from the first run.
            await new Installer().InstallOrUpdate(slug, g.Manifest, g.FilesBase, prog, CancellationToken.None, true);
            Ok(Installer.InstalledVersion(slug) == version, $"verify run (re-hash all files) took {sw.Elapsed.TotalSeconds:0.0}s, version still {version}");
            Log("SELFTEST OK");
            return 0;
        }
        catch (Exception e)
        {
            Log("SELFTEST FAIL " + e);
            // Any exception, including failed checks, yields exit code 1.
            return 1;
        }
    }
}

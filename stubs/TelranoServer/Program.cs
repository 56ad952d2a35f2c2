// Telrano oyun servisinin yerine geçen sunucu (stand-in). Gerçek servis burada yok; bu sunucu
// launcher'ın çağırdığı işlemleri (hesap, katalog, dosyalar, arkadaşlar, davetler, launcher
// güncellemesi) bellekte tutulan durumla gerçekten yapar.
// Başlatma: dotnet run --project stubs/TelranoServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string home = AppContext.BaseDirectory;
var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = home }).Build();
var catalog = (JsonNode.Parse(File.ReadAllText(Path.Combine(home, "data", "games.json")), null, new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip }) as JsonArray)!
    .Select(n => n!.AsObject()).ToDictionary(n => n["slug"]!.ToString(), StringComparer.OrdinalIgnoreCase);
var state = new Telrano();

string BaseOf(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
string GameDir(string slug) => Path.Combine(home, "games", slug);

// Oyunun klasöründeki dosyalar; sürümü ya da klasörü olmayan ("Yakında") oyunda null.
List<string>? GameFiles(string slug) =>
    catalog.TryGetValue(slug, out var g) && g["version"]!.ToString() != "" && Directory.Exists(GameDir(slug))
        ? Directory.EnumerateFiles(GameDir(slug), "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList() : null;

// Manifest, oyunun klasöründeki dosyalardan hesaplanır: yol, boyut, sha256.
JsonObject? Manifest(string slug)
{
    if (GameFiles(slug) is not { } paths) return null;
    var g = catalog[slug];
    var files = new JsonArray();
    foreach (var f in paths)
        files.Add(new JsonObject
        {
            ["path"] = Path.GetRelativePath(GameDir(slug), f).Replace('\\', '/'),
            ["size"] = new FileInfo(f).Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))),
        });
    return new JsonObject { ["version"] = g["version"]!.ToString(), ["exe"] = g["exe"]!.ToString(), ["files"] = files };
}

JsonObject Summary(string slug, bool detail, string origin)
{
    var g = catalog[slug];
    var o = new JsonObject();
    foreach (var k in new[] { "slug", "title", "tagline", "genre", "developer", "players", "age", "price", "accent", "featured", "is_demo", "max_players", "version", "exe" })
        if (g[k] != null) o[k] = g[k]!.DeepClone();
    o["cover"] = $"/assets/{slug}/cover.png";
    o["hero"] = $"/assets/{slug}/hero.png";
    o["shots"] = new JsonArray($"/assets/{slug}/shot1.png", $"/assets/{slug}/shot2.png", $"/assets/{slug}/shot3.png");
    // Boyut için dosyaların yalnızca uzunluğu okunur; özetleri manifest istenince hesaplanır.
    var files = GameFiles(slug);
    o["size_bytes"] = files?.Sum(f => new FileInfo(f).Length) ?? 0;
    if (!detail) return o;
    foreach (var k in new[] { "description", "requirements", "warning", "languages", "trailer", "features" })
        if (g[k] != null) o[k] = g[k]!.DeepClone();
    o["manifest"] = files != null ? $"{origin}/files/{slug}/manifest.json" : "";
    o["files_base"] = files != null ? $"{origin}/files/{slug}" : "";
    return o;
}

app.MapMethods("/api/", ["GET", "POST"], async (HttpContext ctx) =>
{
    JsonObject body = new();
    if (HttpMethods.IsPost(ctx.Request.Method))
        try { body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject ?? new(); }
        catch { return Results.Json(new JsonObject { ["ok"] = false, ["error"] = "İstek okunamadı." }, statusCode: 400); }
    var q = ctx.Request.Query;
    string action = q["a"].ToString();
    string origin = BaseOf(ctx);
    try
    {
        lock (state)
        {
            var r = state.Handle(action, body, k => q[k].ToString(), ctx.Request.Headers["X-Telrano-Token"].ToString(),
                catalog.Keys, slug => catalog.ContainsKey(slug) ? Summary(slug, false, origin) : null,
                slug => catalog.ContainsKey(slug) ? Summary(slug, true, origin) : null,
                () => new JsonObject { ["version"] = app.Configuration["Launcher:Version"] ?? "1.0.0", ["url"] = origin + "/launcher/PelreVio.exe" });
            r["ok"] = true;
            return Results.Json(r);
        }
    }
    catch (Telrano.Fail f) { return Results.Json(new JsonObject { ["ok"] = false, ["error"] = f.Message }, statusCode: f.Status); }
});

app.MapGet("/files/{slug}/manifest.json", (string slug) => Manifest(slug) is { } m ? Results.Json(m) : Results.NotFound());
app.MapGet("/files/{slug}/{**path}", (string slug, string path) =>
{
    string file = Path.GetFullPath(Path.Combine(GameDir(slug), path));
    return file.StartsWith(GameDir(slug) + Path.DirectorySeparatorChar) && File.Exists(file)
        ? Results.File(file, "application/octet-stream") : Results.NotFound();
});
// Görseller eksik sanat: hepsi boş bir yer tutucu PNG.
app.MapGet("/assets/{**path}", () => Results.File(Path.Combine(home, "assets", "blank.png"), "image/png"));
// Launcher güncellemesi: stub'ın yanına konan launcher derlemesi (launcher/PelreVio.exe).
app.MapGet("/launcher/PelreVio.exe", () =>
{
    string file = Path.Combine(home, "launcher", "PelreVio.exe");
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

app.Run();

/// Bellekteki Telrano durumu: hesaplar, oturumlar, kütüphaneler, arkadaşlıklar, davetler.
sealed partial class Telrano
{
    public sealed class Fail(int status, string message) : Exception(message) { public int Status { get; } = status; }

    sealed class User
    {
        public int Id;
        public string Email = "", FirstName = "", LastName = "", Nickname = "", Salt = "", Hash = "";
        public HashSet<string> Library = new(StringComparer.OrdinalIgnoreCase);
        public string Status = "online", Game = "";
        public DateTime Seen;
    }

    sealed record Invite(int Id, int From, int To, string Game, string JoinInfo);

    readonly List<User> users = new();
    readonly Dictionary<string, int> tokens = new();
    readonly HashSet<(int, int)> friends = new();      // iki yönlü tutulur
    readonly HashSet<(int from, int to)> requests = new();
    readonly List<Invite> invites = new();
    int nextId = 1;

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")] private static partial Regex MailRx();
    [GeneratedRegex("^[A-Za-z0-9_.ÇĞİÖŞÜçğıöşü-]{3,20}$")] private static partial Regex NickRx();

    static string HashOf(string pass, string salt) => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(pass, Convert.FromHexString(salt), 10000, HashAlgorithmName.SHA256, 32));
    static JsonObject Of(User u) => new() { ["id"] = u.Id, ["nickname"] = u.Nickname, ["email"] = u.Email, ["first_name"] = u.FirstName, ["last_name"] = u.LastName };
    static bool Online(User u) => DateTime.UtcNow - u.Seen < TimeSpan.FromSeconds(150);
    static JsonObject Public(User u) => new() { ["id"] = u.Id, ["nickname"] = u.Nickname, ["online"] = Online(u) };

    User? ByNick(string nick) => users.FirstOrDefault(u => string.Equals(u.Nickname, nick, StringComparison.OrdinalIgnoreCase));

    // "to" / "id" alanı kullanıcı numarası ya da takma ad olabilir.
    User Find(string who) => (int.TryParse(who, out var id) ? users.FirstOrDefault(u => u.Id == id) : ByNick(who))
        ?? throw new Fail(404, "Bu oyuncu bulunamadı.");

    JsonObject Session(User u)
    {
        string token = RandomNumberGenerator.GetHexString(48, true);
        tokens[token] = u.Id;
        u.Seen = DateTime.UtcNow;
        return new JsonObject { ["token"] = token, ["user"] = Of(u) };
    }

    void CheckProfile(string first, string last, string nick, User? self)
    {
        if (first.Length == 0 || last.Length == 0) throw new Fail(400, "Adını ve soyadını gir.");
        if (!NickRx().IsMatch(nick)) throw new Fail(400, "Takma ad 3-20 karakter olmalı (harf, rakam, _ . -).");
        if (ByNick(nick) is { } other && other != self) throw new Fail(400, "Bu takma ad alınmış.");
    }

    public JsonObject Handle(string action, JsonObject body, Func<string, string> query, string token, IEnumerable<string> slugs,
        Func<string, JsonObject?> summary, Func<string, JsonObject?> detail, Func<JsonObject> launcher)
    {
        string S(string k) => body[k] is JsonValue v ? v.ToString().Trim() : "";
        string Password() => body["password"]?.ToString() ?? "";
        User Me()
        {
            var u = tokens.TryGetValue(token, out var id) ? users.FirstOrDefault(x => x.Id == id) : null;
            if (u == null) throw new Fail(401, "Oturumun sona erdi. Tekrar giriş yap.");
            u.Seen = DateTime.UtcNow;
            return u;
        }

        switch (action)
        {
            case "register":
            {
                if (!MailRx().IsMatch(S("email"))) throw new Fail(400, "Geçerli bir e-posta adresi gir.");
                CheckProfile(S("first_name"), S("last_name"), S("nickname"), null);
                if (Password().Length < 8) throw new Fail(400, "Şifre en az 8 karakter olmalı.");
                if (S("accept_rules") != "1") throw new Fail(400, "Kullanım koşullarını kabul etmelisin.");
                if (users.Any(u => string.Equals(u.Email, S("email"), StringComparison.OrdinalIgnoreCase)))
                    throw new Fail(400, "Bu e-posta adresiyle zaten bir hesap var.");
                string salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var user = new User { Id = nextId++, Email = S("email"), FirstName = S("first_name"), LastName = S("last_name"), Nickname = S("nickname"), Salt = salt, Hash = HashOf(Password(), salt) };
                users.Add(user);
                return Session(user);
            }
            case "login":
            {
                var user = users.FirstOrDefault(u => string.Equals(u.Email, S("username"), StringComparison.OrdinalIgnoreCase)) ?? ByNick(S("username"));
                if (user == null || HashOf(Password(), user.Salt) != user.Hash)
                    throw new Fail(401, "E-posta / takma ad ya da şifre hatalı.");
                return Session(user);
            }
            case "me":
                return new JsonObject { ["user"] = Of(Me()) };
            case "logout":
                Me();
                tokens.Remove(token);
                return new JsonObject();
            case "profile":
            {
                var me = Me();
                CheckProfile(S("first_name"), S("last_name"), S("nickname"), me);
                (me.FirstName, me.LastName, me.Nickname) = (S("first_name"), S("last_name"), S("nickname"));
                return new JsonObject { ["user"] = Of(me) };
            }
            case "delete_account":
            {
                var me = Me();
                if (HashOf(Password(), me.Salt) != me.Hash) throw new Fail(400, "Şifre yanlış.");
                users.Remove(me);
                foreach (var t in tokens.Where(t => t.Value == me.Id).Select(t => t.Key).ToList()) tokens.Remove(t);
                friends.RemoveWhere(f => f.Item1 == me.Id || f.Item2 == me.Id);
                requests.RemoveWhere(r => r.from == me.Id || r.to == me.Id);
                invites.RemoveAll(i => i.From == me.Id || i.To == me.Id);
                return new JsonObject();
            }
            case "games":
                return new JsonObject { ["games"] = new JsonArray(slugs.Select(s => (JsonNode)summary(s)!).ToArray()) };
            case "game":
                return new JsonObject { ["game"] = detail(query("slug")) ?? throw new Fail(404, "Oyun bulunamadı.") };
            case "claim":
            {
                var me = Me();
                if (summary(S("game")) == null) throw new Fail(404, "Oyun bulunamadı.");
                me.Library.Add(S("game"));
                return new JsonObject();
            }
            case "library":
                return new JsonObject { ["games"] = new JsonArray(Me().Library.Select(s => (JsonNode?)summary(s)).Where(g => g != null).ToArray()) };
            case "users_search":
            {
                var me = Me();
                string text = query("q").Trim();
                var found = users.Where(u => u != me && text.Length > 0 && u.Nickname.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(20);
                return new JsonObject { ["users"] = new JsonArray(found.Select(u => (JsonNode)Public(u)).ToArray()) };
            }
            case "friend_request":
            {
                var me = Me();
                var other = ByNick(S("nickname")) ?? throw new Fail(404, "Bu takma adla bir oyuncu yok.");
                if (other == me) throw new Fail(400, "Kendine istek gönderemezsin.");
                if (friends.Contains((me.Id, other.Id))) throw new Fail(400, "Zaten arkadaşsınız.");
                if (requests.Remove((other.Id, me.Id)))
                {
                    // O da istemişti: ikiniz de arkadaş oldunuz.
                    friends.Add((me.Id, other.Id));
                    friends.Add((other.Id, me.Id));
                    return new JsonObject { ["accepted"] = true };
                }
                if (!requests.Add((me.Id, other.Id))) throw new Fail(400, "İsteğin zaten gönderildi.");
                return new JsonObject();
            }
            case "friend_respond":
            {
                var me = Me();
                var other = Find(S("id"));
                if (!requests.Remove((other.Id, me.Id))) throw new Fail(404, "Arkadaşlık isteği bulunamadı.");
                if (S("accept") == "1")
                {
                    friends.Add((me.Id, other.Id));
                    friends.Add((other.Id, me.Id));
                }
                return new JsonObject();
            }
            case "friend_remove":
            {
                var me = Me();
                var other = Find(S("id"));
                bool removed = friends.Remove((me.Id, other.Id)) | friends.Remove((other.Id, me.Id)) | requests.Remove((me.Id, other.Id));
                if (!removed) throw new Fail(404, "Bu oyuncu arkadaş listende değil.");
                return new JsonObject();
            }
            case "friends":
            {
                var me = Me();
                JsonNode Friend(User u)
                {
                    var o = Public(u);
                    o["status"] = u.Status;
                    o["game"] = u.Game;
                    return o;
                }
                return new JsonObject
                {
                    ["friends"] = new JsonArray(users.Where(u => friends.Contains((me.Id, u.Id))).Select(Friend).ToArray()),
                    ["incoming"] = new JsonArray(users.Where(u => requests.Contains((u.Id, me.Id))).Select(u => (JsonNode)Public(u)).ToArray()),
                    ["outgoing"] = new JsonArray(users.Where(u => requests.Contains((me.Id, u.Id))).Select(u => (JsonNode)Public(u)).ToArray()),
                };
            }
            case "presence":
            {
                var me = Me();
                me.Status = S("status").Length > 0 ? S("status") : "online";
                me.Game = S("activity");
                return new JsonObject();
            }
            case "invites":
            {
                var me = Me();
                return new JsonObject
                {
                    ["invites"] = new JsonArray(invites.Where(i => i.To == me.Id).Select(i => (JsonNode)new JsonObject
                    {
                        ["id"] = i.Id, ["from_name"] = users.First(u => u.Id == i.From).Nickname, ["game_slug"] = i.Game,
                        ["game_title"] = summary(i.Game)?["title"]?.ToString() ?? i.Game, ["join_info"] = i.JoinInfo,
                    }).ToArray()),
                };
            }
            case "invite":
            {
                var me = Me();
                var other = Find(S("to"));
                if (!friends.Contains((me.Id, other.Id))) throw new Fail(400, "Yalnızca arkadaşlarını davet edebilirsin.");
                if (summary(S("game")) == null) throw new Fail(404, "Oyun bulunamadı.");
                var invite = new Invite(nextId++, me.Id, other.Id, S("game"), S("join_info"));
                invites.Add(invite);
                return new JsonObject { ["id"] = invite.Id };
            }
            case "invite_respond":
            {
                var me = Me();
                if (invites.RemoveAll(i => i.Id.ToString() == S("id") && i.To == me.Id) == 0) throw new Fail(404, "Davet bulunamadı.");
                return new JsonObject();
            }
            case "launcher":
                return launcher();
            default:
                throw new Fail(400, "Bilinmeyen işlem.");
        }
    }
}

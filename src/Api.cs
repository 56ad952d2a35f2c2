/*
 * Wraps the launcher's JSON web API and the signed-in session. The constructor picks the server
 * base (the TELRANO_BASE environment variable if it is non-blank, otherwise the default) and
 * normalises it. It then reloads a saved token from the per-user data folder. Every call goes
 * through Send, which turns network failures and replies whose "ok" is not true into ApiException.
 * Login and Register store the returned token and user object. Resume checks a stored token
 * against the server, while Logout and DeleteAccount clear it again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PelreVio;

public sealed class Api
{
    public const string DefaultBase = "https://games.telrano.example";
    public string BaseUrl { get; }
    public string ApiUrl => BaseUrl + "/api/";
    public bool Overridden { get; }
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public string? Token { get; private set; }
    public JsonObject? User { get; private set; }
    /// <summary>
    /// Falls back from "nickname" to "username" and then to an empty string, so callers never get
    /// null; Username returns the same value.
    /// </summary>
    public string Nickname => User?["nickname"]?.ToString() ?? User?["username"]?.ToString() ?? "";
    public string Username => Nickname;

    public string Email => User?["email"]?.ToString() ?? "";
    public string FirstName => User?["first_name"]?.ToString() ?? "";
    public string LastName => User?["last_name"]?.ToString() ?? "";

    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelreVio");
    private static readonly string TokenFile = Path.Combine(DataDir, "session.dat");

    public Api()
    {
        string? over = Environment.GetEnvironmentVariable("TELRANO_BASE");
        Overridden = !string.IsNullOrWhiteSpace(over);
        // A value such as "host/api/" first loses the trailing slash and then the last four
        // characters "/api", so ApiUrl never ends up with "/api/api/".
        string b = (Overridden ? over! : DefaultBase).Trim().TrimEnd('/');
        if (b.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) b = b[..^4];
        BaseUrl = b;
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "PelreVio/" + typeof(Api).Assembly.GetName().Version);
        Directory.CreateDirectory(DataDir);
        try
        {
            // The file holds the token encrypted with Windows DPAPI in CurrentUser scope. If the
            // file is unreadable, corrupt or was written by another user, the catch leaves Token
            // null and the launcher starts signed out.
            if (File.Exists(TokenFile))
                Token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser));
        }
        catch { Token = null; }
    }

    public sealed class ApiException : Exception
    {
        public ApiException(string msg, int status) : base(msg) => Status = status;
        public int Status { get; }
    }

    private async Task<JsonObject> Send(string action, object? body, bool auth)
    {
        // The action travels as the "a" query parameter, so any extra query a caller appends must
        // begin with "&". A null body means GET and a non-null body means POST, so Post with an
        // empty object is still a POST.
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, ApiUrl + "?a=" + action);
        HttpResponseMessage res;
        try
        {
            // Login and Register pass auth false, so no stale token is sent while signing in.
            if (auth && Token is not null)
                req.Headers.Add("X-Telrano-Token", Token);
            if (body is not null)
                req.Content = JsonContent.Create(body);
            res = await http.SendAsync(req).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException("Sunucuya ulaşılamadı. İnternet bağlantını kontrol et.", 0);
        }
        using (res)
        {
            string raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonObject? j = null;
            // A body that is not valid JSON, or is JSON but not an object (an HTML error page, for
            // example), leaves j null and is reported with the HTTP status.
            try { j = JsonNode.Parse(raw) as JsonObject; } catch { }
            if (j is null)
                throw new ApiException("Sunucuya ulaşılamadı.", (int)res.StatusCode);
            // Even an HTTP 200 reply is treated as an error unless it carries "ok": true; the
            // server's "error" text becomes the exception message.
            if (j["ok"]?.GetValue<bool>() != true)
                throw new ApiException(j["error"]?.ToString() ?? "Hata", (int)res.StatusCode);
            return j;
        }
    }

    /// <summary>
    /// The query is appended unescaped, so callers must start it with "&amp;" and escape values
    /// themselves.
    /// </summary>
    public Task<JsonObject> Get(string action, string query = "") => Send(action + query, null, true);
    public Task<JsonObject> Post(string action, object body) => Send(action, body, true);

    private void SaveToken(string? token)
    {
        Token = token;
        // Token is cleared in memory first; a failed file delete is ignored.
        if (token is null) { try { File.Delete(TokenFile); } catch { } return; }
        File.WriteAllBytes(TokenFile, ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public async Task Login(string user, string pass)
    {
        var r = await Send("login", new { username = user, password = pass }, false);
        // A successful reply is expected to carry a string "token"; a missing one throws here
        // before User is set.
        SaveToken(r["token"]!.GetValue<string>());
        User = r["user"] as JsonObject;
    }

    public async Task Register(string email, string firstName, string lastName, string nickname, string pass)
    {
        var r = await Send("register", new { email, first_name = firstName, last_name = lastName, nickname, password = pass, accept_rules = "1" }, false);
        SaveToken(r["token"]!.GetValue<string>());
        User = r["user"] as JsonObject;
    }

    public async Task UpdateProfile(string firstName, string lastName, string nickname)
    {
        var r = await Post("profile", new { first_name = firstName, last_name = lastName, nickname });
        // If the reply has no "user" object, the previous profile is kept rather than cleared.
        User = r["user"] as JsonObject ?? User;
    }

    public async Task DeleteAccount(string password)
    {
        await Post("delete_account", new { password });
        // The local session is dropped only after the server accepts the deletion, because a
        // refusal throws out of Post first.
        SaveToken(null);
        User = null;
    }

    public async Task<bool> Resume()
    {
        if (Token is null) return false;
        // Only a 401 discards the stored token. Status 0 (offline) and any other error propagate,
        // so the token survives a network outage.
        try { var r = await Get("me"); User = r["user"] as JsonObject; return true; }
        catch (ApiException e) when (e.Status == 401) { SaveToken(null); return false; }
    }

    public async Task Logout()
    {
        // Server-side failures are ignored so that local sign-out always happens.
        try { await Post("logout", new { }); } catch { }
        SaveToken(null);
        User = null;
    }

    /// <summary>Plain JSON fetch from an absolute URL.</summary>
    public async Task<JsonNode?> GetJsonUrl(string url)
        => JsonNode.Parse(await http.GetStringAsync(url));

    /// <summary>
    /// Resolve an asset URL for the UI. Relative URLs resolve against the base.
    /// While the base is overridden, any absolute /assets/ URL resolves against
    /// the chosen host instead; other URLs are returned unchanged.
    /// </summary>
    public string Asset(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        // Anything not parsable as an absolute URI is treated as relative, e.g. "/img/a.png"
        // becomes BaseUrl + "/img/a.png".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return BaseUrl + "/" + url.TrimStart('/');
        // Absolute "/assets/" URLs are pointed at the overridden host, keeping their path and
        // query.
        if (Overridden && u.AbsolutePath.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
            return BaseUrl + u.PathAndQuery;
        return url;
    }
}

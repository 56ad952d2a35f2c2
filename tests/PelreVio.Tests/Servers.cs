/*
 * Test infrastructure shared by the launcher tests: Net.FreePort picks a loopback port,
 * TelranoFixture starts the server project on such a port once for the "telrano" collection and
 * points TELRANO_BASE at it, FileServer serves files that a test defines and logs every requested
 * path, and SyncProgress hands progress reports over at once. The assembly attribute turns off
 * parallel test runs, which the tests need because they share the process environment variable and
 * AppSettings.Current.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PelreVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreVio.Tests;

static class Net
{
    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free port; the listener is stopped before
        // returning, so the port is only known to be free at that moment.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

/// stubs/TelranoServer, 127.0.0.1'de; launcher'ın Api'si TELRANO_BASE ile ona bağlanır.
public sealed class TelranoFixture : IDisposable
{
    private readonly Process server;
    /// <summary>
    /// The URL is fixed when the fixture is built; it is passed to the server as --urls and later
    /// written into TELRANO_BASE.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{Net.FreePort()}";

    public TelranoFixture()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { "run", "--no-build", "--project", Path.Combine(root, "stubs", "TelranoServer"), "--", "--urls", Url },
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Output is redirected and read with empty handlers, so the child's pipes are drained and
        // it does not stall on a full buffer.
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls the games action every 200 ms; an exception is swallowed only while the 60 seconds
        // last and the process is alive, after which it escapes and the fixture fails.
        for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
        {
            try { if (http.GetAsync(Url + "/api/?a=games").Result.IsSuccessStatusCode) break; }
            catch when (DateTime.UtcNow < until && !server.HasExited) { }
        }
        // Set only after the server answers, so every Api a test builds afterwards reaches this
        // server.
        Environment.SetEnvironmentVariable("TELRANO_BASE", Url);
    }

    /// <summary>
    /// Fetches the "game" action through a fresh Api, so the Game it returns carries the detail
    /// fields, manifest URL and files base.
    /// </summary>
    public async Task<Game> Detail(string slug)
    {
        var api = new Api();
        return Game.From((await api.Get("game", "&slug=" + slug))["game"]!, api);
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, since dotnet run starts the server as a child
    /// process.
    /// </summary>
    public void Dispose() => server.Kill(true);
}

[CollectionDefinition("telrano")]
public sealed class TelranoCollection : ICollectionFixture<TelranoFixture> { }

/// Sayan küçük dosya sunucusu: manifesti ve dosyaları testin kendisi kurar.
public sealed class FileServer : IDisposable
{
    /// <summary>
    /// Keys are request paths without a leading slash, for example "files/data/a.dat" or
    /// "manifest.json".
    /// </summary>
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> files = new();
    public List<string> Requests { get; } = new();
    public string Url { get; } = $"http://127.0.0.1:{Net.FreePort()}";

    public FileServer()
    {
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // Accept loop on the thread pool: each request is logged before it is answered, and an
        // unknown path gets 404. Close in Dispose makes GetContextAsync throw, which ends the
        // loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                string path = c.Request.Url!.AbsolutePath.TrimStart('/');
                // Locked because this loop runs on another thread than the test that reads the
                // log.
                lock (Requests) Requests.Add(path);
                if (files.TryGetValue(path, out var data)) await c.Response.OutputStream.WriteAsync(data);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
    }

    /// Manifesti yazar; `served` verilirse sunulan içerik manifestteki özetle uyuşmaz.
    public string Publish(string version, (string path, string content)[] content, Dictionary<string, string>? served = null)
    {
        var list = new JsonArray();
        foreach (var (path, text) in content)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // The manifest's size and hash always come from the content's own bytes, while served
            // replaces only what is sent; with ("Oyun.cmd", "echo oyun") and served "echo kötü",
            // the manifest holds the hash of "echo oyun" but the response is "echo kötü".
            files["files/" + path] = served?.TryGetValue(path, out var other) == true ? Encoding.UTF8.GetBytes(other) : bytes;
            list.Add(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)) });
        }
        // The first entry's path becomes exe, so content must hold at least one file.
        files["manifest.json"] = Encoding.UTF8.GetBytes(new JsonObject { ["version"] = version, ["exe"] = content[0].path, ["files"] = list }.ToJsonString());
        return Url + "/manifest.json";
    }

    public void Dispose() => listener.Close();
}

/// Raporu aynı iş parçacığında ileten ilerleme (Progress<T> gibi sonradan değil).
sealed class SyncProgress(Action<Installer.Progress> report) : IProgress<Installer.Progress>
{
    public void Report(Installer.Progress value) => report(value);
}

/*
 * Exercises Installer.InstallOrUpdate and its static helpers against two servers: the fixture's
 * server for catalog games, and a FileServer that a test fills itself when it needs its own
 * manifest, a corrupt download or a log of requests. The tests cover a fresh install, a rerun that
 * fetches nothing, verify repairing a damaged file, continuing after a cancellation, a hash
 * mismatch, uninstall, and a change of install root. Most tests uninstall first, so a game left by
 * another test does not change the outcome.
 */
using PelreVio;
using Xunit;

namespace PelreVio.Tests;

[Collection("telrano")]
public class InstallerTests(TelranoFixture telrano)
{
    /// <summary>
    /// Nothing is expected to answer on port 9, so any file request made through this base fails.
    /// </summary>
    private const string Dead = "http://127.0.0.1:9/yok";
    /// <summary>
    /// Discards every report; SyncProgress delivers reports during the run instead of later.
    /// </summary>
    private static readonly IProgress<Installer.Progress> Quiet = new SyncProgress(_ => { });

    [Fact]
    public async Task InstallsTheGameFromItsManifestThenHasNothingToFetch()
    {
        Installer.Uninstall("vantablack");
        var g = await telrano.Detail("vantablack");
        var seen = new List<Installer.Progress>();

        // seen.Add collects the reports in order, so seen[^1] is the last one.
        var (version, exe) = await new Installer().InstallOrUpdate(g.Slug, g.Manifest, g.FilesBase, new SyncProgress(seen.Add), CancellationToken.None);

        Assert.Equal(("1.0.0", "VantaBlack.cmd"), (version, exe));
        Assert.True(File.Exists(Path.Combine(Installer.InstallDir("vantablack"), exe)));
        Assert.Equal("1.0.0", Installer.InstalledVersion("vantablack"));
        Assert.True(Installer.IsInstalled("vantablack"));
        // The server's size_bytes sums the same files the manifest lists, so the final report is
        // expected to reach exactly that total.
        Assert.Equal(g.SizeBytes, seen[^1].Done);
        Assert.Equal(g.SizeBytes, seen[^1].Total);
        // İkinci çalıştırma hiçbir dosya istemez: dosya adresi ölü olsa da biter.
        Assert.Equal(("1.0.0", exe), await new Installer().InstallOrUpdate(g.Slug, g.Manifest, Dead, Quiet, CancellationToken.None));
    }

    [Fact]
    public async Task VerifyRefetchesACorruptedFile()
    {
        Installer.Uninstall("vantablack");
        var g = await telrano.Detail("vantablack");
        await new Installer().InstallOrUpdate(g.Slug, g.Manifest, g.FilesBase, Quiet, CancellationToken.None);
        string file = Path.Combine(Installer.InstallDir("vantablack"), "data", "level1.dat");
        string good = File.ReadAllText(file);
        // Writes as many 'x' characters as the file has bytes, so its size stays the same and only
        // the hash can reveal the damage.
        File.WriteAllText(file, new string('x', new FileInfo(file).Length is var n ? (int)n : 0));
        bool verified = false;

        // With verify: true, the installer is expected to rehash installed files, flag that in its
        // reports and fetch the damaged file again.
        await new Installer().InstallOrUpdate(g.Slug, g.Manifest, g.FilesBase, new SyncProgress(p => verified |= p.Verifying), CancellationToken.None, verify: true);

        Assert.Equal(good, File.ReadAllText(file));
        Assert.True(verified);
        Assert.Equal("1.0.0", Installer.InstalledVersion("vantablack"));
    }

    [Fact]
    public async Task ACancelledRunIsPartialAndTheNextOneFetchesOnlyWhatIsLeft()
    {
        Installer.Uninstall("yarim");
        using var files = new FileServer();
        // Publish returns the manifest URL, and its files are served under "files/", which is why
        // the files base ends in "/files".
        string manifest = files.Publish("2.0", [("Oyun.cmd", "echo oyun"), ("data/a.dat", "aaaa"), ("data/b.dat", "bbbb")]);
        using var cts = new CancellationTokenSource();
        // Cancels as soon as a report names data/a.dat; the rerun is then expected to skip
        // Oyun.cmd and fetch data/b.dat.
        var cancelAfterFirst = new SyncProgress(p => { if (p.File == "data/a.dat") cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new Installer().InstallOrUpdate("yarim", manifest, files.Url + "/files", cancelAfterFirst, cts.Token));
        // A stopped run is expected to leave "partial" as the installed version and not count as
        // installed.
        Assert.Equal("partial", Installer.InstalledVersion("yarim"));
        Assert.False(Installer.IsInstalled("yarim"));

        // Clearing the log keeps only the second run's requests; the logged paths have no leading
        // slash.
        files.Requests.Clear();
        await new Installer().InstallOrUpdate("yarim", manifest, files.Url + "/files", Quiet, CancellationToken.None);
        Assert.DoesNotContain("files/Oyun.cmd", files.Requests);
        Assert.Contains("files/data/b.dat", files.Requests);
        Assert.Equal("2.0", Installer.InstalledVersion("yarim"));
        Installer.Uninstall("yarim");
    }

    [Fact]
    public async Task AFileWhoseHashDoesNotMatchFailsTheRun()
    {
        Installer.Uninstall("bozuk");
        using var files = new FileServer();
        // The manifest holds the hash of "echo oyun" while the server sends "echo kötü", so the
        // download cannot match.
        string manifest = files.Publish("1.0", [("Oyun.cmd", "echo oyun")], new() { ["Oyun.cmd"] = "echo kötü" });

        var e = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new Installer().InstallOrUpdate("bozuk", manifest, files.Url + "/files", Quiet, CancellationToken.None));

        Assert.Contains("doğrulanamadı", e.Message);
        // The mismatching file is expected not to be left in the install folder.
        Assert.False(File.Exists(Path.Combine(Installer.InstallDir("bozuk"), "Oyun.cmd")));
        Assert.Equal("partial", Installer.InstalledVersion("bozuk"));
        Installer.Uninstall("bozuk");
    }

    [Fact]
    public async Task UninstallRemovesTheGameAndItsFolder()
    {
        var g = await telrano.Detail("demir-hat");
        await new Installer().InstallOrUpdate(g.Slug, g.Manifest, g.FilesBase, Quiet, CancellationToken.None);
        string dir = Installer.InstallDir("demir-hat");

        Installer.Uninstall("demir-hat");

        Assert.False(Directory.Exists(dir));
        Assert.Null(Installer.InstalledVersion("demir-hat"));
        // Uninstall is also expected to clear the game's path in the settings.
        Assert.Null(AppSettings.Current.GamePath("demir-hat"));
    }

    [Fact]
    public async Task ChangingTheInstallRootLeavesInstalledGamesWhereTheyAre()
    {
        Installer.Uninstall("sessiz-koy");
        var g = await telrano.Detail("sessiz-koy");
        await new Installer().InstallOrUpdate(g.Slug, g.Manifest, g.FilesBase, Quiet, CancellationToken.None);
        string before = Installer.InstallDir("sessiz-koy");
        string root = Path.Combine(Path.GetTempPath(), "pelrevio-root-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The root changes after the install: the installed game is expected to keep its
            // folder, while a game that is not installed would go under the new root. The finally
            // block resets the root to null so later tests use the default.
            AppSettings.Current.InstallRoot = root;
            Assert.Equal(before, Installer.InstallDir("sessiz-koy"));
            Assert.True(Installer.IsInstalled("sessiz-koy"));
            Assert.Equal(Path.Combine(root, "demir-hat"), Installer.InstallDir("demir-hat"));
        }
        finally { AppSettings.Current.InstallRoot = null; }
        Installer.Uninstall("sessiz-koy");
    }
}

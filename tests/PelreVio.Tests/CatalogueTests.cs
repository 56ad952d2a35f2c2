/*
 * Checks the launcher's Api and Game types against the server that TelranoFixture starts. The
 * tests cover parsing the store list and a game's detail, how server refusals and an unreachable
 * server surface as Api.ApiException, and how asset paths are rebased onto the chosen server. Each
 * test builds its own Api after the fixture has set TELRANO_BASE.
 */
using PelreVio;
using System.Text.Json.Nodes;
using Xunit;

namespace PelreVio.Tests;

[Collection("telrano")]
public class CatalogueTests(TelranoFixture telrano)
{
    [Fact]
    public async Task TheStoreListAndAGameDetailParseIntoGames()
    {
        var api = new Api();
        var games = ((await api.Get("games"))["games"] as JsonArray)!.Select(n => Game.From(n!, api)).ToList();

        var vb = Assert.Single(games, g => g.Slug == "vantablack");
        Assert.True(vb.Featured && vb.IsDemo && vb.IsFree);
        Assert.Equal("ÜCRETSİZ", vb.Price);
        // The server sends "/assets/vantablack/cover.png" as a relative path; the test expects the
        // Game to hold it as an absolute URL on the fixture's server.
        Assert.Equal(telrano.Url + "/assets/vantablack/cover.png", vb.Cover);
        Assert.Equal(3, vb.Shots.Count);
        // List entries come from the server's short summary, which has no manifest or description.
        Assert.False(vb.HasDetail);
        // A catalog entry with an empty version gets size 0 and an empty manifest from the server.
        Assert.Contains(games, g => g.Version == "");   // "Yakında" gösterilen oyun

        var detail = await telrano.Detail("vantablack");
        Assert.True(detail.HasDetail);
        Assert.StartsWith(telrano.Url + "/files/vantablack", detail.Manifest);
        Assert.Equal(3, detail.Features.Count);

        // MergeDetail is expected to copy the detail's manifest and description onto the list
        // entry.
        vb.MergeDetail(detail);
        Assert.Equal(detail.Manifest, vb.Manifest);
        Assert.Equal(detail.Description, vb.Description);
    }

    [Fact]
    public async Task ServerRefusalsBecomeApiExceptionsWithTheirMessage()
    {
        var api = new Api();
        // No catalog entry has this slug, so the server answers 404 with this exact message, and
        // the test expects both to be carried over unchanged.
        var missing = await Assert.ThrowsAsync<Api.ApiException>(() => api.Get("game", "&slug=yok"));
        Assert.Equal((404, "Oyun bulunamadı."), (missing.Status, missing.Message));

        var login = await Assert.ThrowsAsync<Api.ApiException>(() => api.Login("kimse", "yanlis-sifre"));
        Assert.Equal(401, login.Status);
        Assert.Contains("hatalı", login.Message);
        // A failed login is expected to leave no signed-in user behind.
        Assert.Null(api.User);

        // Without a token the server's session lookup fails with 401.
        var signedOut = await Assert.ThrowsAsync<Api.ApiException>(() => api.Get("library"));
        Assert.Equal(401, signedOut.Status);
    }

    [Fact]
    public async Task AnUnreachableServerSaysSo()
    {
        // Nothing is expected to listen on port 9; status 0 marks that no HTTP response arrived at
        // all, and BaseUrl is expected to drop the trailing "/api". The finally block restores the
        // variable for the rest of the collection.
        Environment.SetEnvironmentVariable("TELRANO_BASE", "http://127.0.0.1:9/api");
        try
        {
            var api = new Api();
            Assert.Equal("http://127.0.0.1:9", api.BaseUrl);
            var e = await Assert.ThrowsAsync<Api.ApiException>(() => api.Get("games"));
            Assert.Equal(0, e.Status);
            Assert.StartsWith("Sunucuya ulaşılamadı", e.Message);
        }
        finally { Environment.SetEnvironmentVariable("TELRANO_BASE", telrano.Url); }
    }

    [Fact]
    public void AssetsResolveAgainstTheChosenServer()
    {
        var api = new Api();
        Assert.True(api.Overridden);
        // A relative path gets the server prefix; a URL under Api.DefaultBase is moved onto the
        // chosen server and keeps its query; another host stays as it is; an empty string stays
        // empty.
        Assert.Equal(telrano.Url + "/assets/a.png", api.Asset("assets/a.png"));
        Assert.Equal(telrano.Url + "/assets/b.png?v=2", api.Asset(Api.DefaultBase + "/assets/b.png?v=2"));
        Assert.Equal("https://cdn.example/x.png", api.Asset("https://cdn.example/x.png"));
        Assert.Equal("", api.Asset(""));
    }
}

using System.Net;

namespace ZenreLio.Launcher.Tests;

public class PrivateApiTests
{
    static readonly string Id = new('c', 32);

    static object Server(string id) => new
    {
        id,
        code = "ab12cd",
        build = "staging",
        version = "2.0",
        state = "running",
        locked = true,
        players = 3,
        mine = true,
        creatorName = "Wren",
        map = "lands",
        members = new[] { new { accountId = "a-1", username = "Tam", online = true, kicked = false } },
    };

    [Fact]
    public async Task TheOverviewReadsAtMost64ServersAndFailsOnAMalformedOne()
    {
        object body = new { canCreate = true, available = true, builds = new { current = "1.9", staging = "2.0" }, servers = Enumerable.Range(0, 70).Select(_ => Server(Id)) };
        using var api = new WebsiteApi(new StubHandler(_ => StubHandler.Json(body)));

        var overview = await api.GetPrivateServersAsync("t-1");
        Assert.True(overview.CanCreate && overview.Available);
        Assert.Equal(("1.9", "2.0"), (overview.CurrentVersion, overview.StagingVersion));
        Assert.Equal(64, overview.Servers.Count);
        var server = overview.Servers[0];
        Assert.Equal(("AB12CD", PrivateMaps.Lands, 3, true), (server.Code, server.Map, server.Players, server.Mine));
        Assert.Equal("Tam", server.Members.Single().Username);

        body = new { available = true, servers = new[] { Server(Id), Server("not-an-id") } };
        await Assert.ThrowsAsync<LauncherException>(() => api.GetPrivateServersAsync("t-1"));
    }

    [Fact]
    public async Task CreateRefusesAnUnknownBuildOrMapBeforeAnyRequest()
    {
        var handler = new StubHandler(_ => StubHandler.Json(new { server = Server(Id) }, HttpStatusCode.Created));
        using var api = new WebsiteApi(handler);

        Assert.Equal("Choose the live or staging build.", (await Assert.ThrowsAsync<LauncherException>(() => api.CreatePrivateServerAsync("t-1", "nightly"))).Message);
        Assert.Equal("Choose the Garth or the Lands.", (await Assert.ThrowsAsync<LauncherException>(() => api.CreatePrivateServerAsync("t-1", "current", "Lands"))).Message);
        Assert.Empty(handler.Requests);

        Assert.Equal(Id, (await api.CreatePrivateServerAsync("t-1", "current", "lands")).Id);
        Assert.Equal("""{"build":"current","map":"lands"}""", handler.Bodies.Single());
    }

    [Fact]
    public async Task AJoinTicketMustBeForThatServerAndShortLived()
    {
        var join = new Dictionary<string, object>
        {
            ["serverId"] = Id, ["code"] = "AB12CD", ["address"] = "p1.zenrelio.example", ["port"] = 7100, ["version"] = "2.0",
            ["build"] = "staging", ["ticket"] = "ticket-p", ["audience"] = "private:" + Id, ["expiresIn"] = 30, ["map"] = "lands",
        };
        using var api = new WebsiteApi(new StubHandler(_ => StubHandler.Json(join)));

        var joined = await api.JoinPrivateServerAsync("t-1", "ab12cd");
        Assert.Equal(("p1.zenrelio.example:7100", WebsiteApi.PrivateRegion, "private:" + Id, PrivateMaps.Lands), (joined.Endpoint.Server, joined.Endpoint.Region, joined.Audience, joined.Map));

        foreach (var (key, bad) in new (string, object)[] { ("audience", "private:" + new string('d', 32)), ("port", 0), ("expiresIn", 600) })
        {
            var good = join[key];
            join[key] = bad;
            Assert.Equal("The website returned an invalid private server ticket.",
                (await Assert.ThrowsAsync<LauncherException>(() => api.JoinPrivateServerAsync("t-1", "AB12CD"))).Message);
            join[key] = good;
        }
    }

    [Fact]
    public async Task ARefusalShowsTheServersWordsOnlyWithACodeAndWhenShort()
    {
        object body = new { code = "full", detail = "That server is full." };
        var status = HttpStatusCode.Conflict;
        using var api = new WebsiteApi(new StubHandler(_ => StubHandler.Json(body, status)));
        async Task<PrivateServerException> Refused() => await Assert.ThrowsAsync<PrivateServerException>(() => api.JoinPrivateServerAsync("t-1", "AB12CD"));

        var refused = await Refused();
        Assert.Equal(("full", "That server is full."), (refused.Code, refused.Message));
        body = new { detail = "That server is full." };
        Assert.Equal("The private server request was refused.", (await Refused()).Message);
        body = new { code = "full", detail = new string('x', 121) };
        Assert.Equal("The private server request was refused.", (await Refused()).Message);
        status = HttpStatusCode.TooManyRequests;
        body = new { };
        Assert.Equal("Too many tries. Wait a few minutes.", (await Refused()).Message);
        status = HttpStatusCode.Unauthorized;
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.JoinPrivateServerAsync("t-1", "AB12CD"));
    }
}

/*
 * Tests the launcher's hand-over to and from the game: the environment the start info passes on,
 * the one-use handoff files the game leaves behind, and the meaning of its exit codes. The first
 * test sets variables in the test process itself, so it clears them in a finally block to keep
 * them from reaching other tests. The handoff test writes each case to the same file path, so
 * every Take reads whatever the latest Write put there.
 */
using System.Text.Json;

namespace ZenreLio.Launcher.Tests;

public class GameStartTests
{
    [Fact]
    public void StartInfoCarriesTheTicketAndOnlyTheRoutingGivenHere()
    {
        using var game = new TempFolder();
        var exe = game[GameManifest.Executable];
        File.WriteAllText(exe, "game");
        // These are set in the launcher's own process, so the assertions show that CreateStartInfo
        // drops them rather than letting the game inherit them.
        Environment.SetEnvironmentVariable("ZENRELIO_API_TOKEN", "inherited");
        Environment.SetEnvironmentVariable(GameStarter.ServerVariable, "stale:1");
        Environment.SetEnvironmentVariable(GameStarter.MapVariable, "lands");
        try
        {
            // With no endpoint, audience or map, the start info targets the main audience and
            // carries no server or map variable.
            var main = GameStarter.CreateStartInfo(exe, "ticket-1");
            Assert.Equal("ticket-1", main.Environment["ZENRELIO_GAME_TICKET"]);
            Assert.Equal(GameStarter.Audience, main.Environment["ZENRELIO_GAME_AUDIENCE"]);
            Assert.False(main.Environment.ContainsKey("ZENRELIO_API_TOKEN"));
            Assert.False(main.Environment.ContainsKey(GameStarter.ServerVariable));
            Assert.False(main.Environment.ContainsKey(GameStarter.MapVariable));
            Assert.Equal(game.Path, main.WorkingDirectory);

            var audience = "private:" + new string('b', 32);
            // The IPv6 loopback comes back as "[::1]:7000", bracketed so the port is not read as
            // part of the address, and the private audience passes through unchanged.
            var join = GameStarter.CreateStartInfo(exe, "ticket-2", GameEndpoint.TryCreate("::1", 7000, "private"), audience, PrivateMaps.Lands);
            Assert.Equal(audience, join.Environment["ZENRELIO_GAME_AUDIENCE"]);
            Assert.Equal("lands", join.Environment[GameStarter.MapVariable]);
            Assert.Equal("[::1]:7000", join.Environment[GameStarter.ServerVariable]);
            Assert.Equal("private", join.Environment[GameStarter.RegionVariable]);

            // An audience that is neither main nor private falls back to main, without a map.
            var odd = GameStarter.CreateStartInfo(exe, "ticket-3", null, "admin", PrivateMaps.Lands);
            Assert.Equal(GameStarter.Audience, odd.Environment["ZENRELIO_GAME_AUDIENCE"]);
            Assert.False(odd.Environment.ContainsKey(GameStarter.MapVariable));

            // A blank ticket and an executable other than the game's are both refused.
            Assert.Throws<LauncherException>(() => GameStarter.CreateStartInfo(exe, " "));
            Assert.Throws<LauncherException>(() => GameStarter.CreateStartInfo(game["Other.exe"], "ticket-1"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENRELIO_API_TOKEN", null);
            Environment.SetEnvironmentVariable(GameStarter.ServerVariable, null);
            Environment.SetEnvironmentVariable(GameStarter.MapVariable, null);
        }
    }

    [Fact]
    public void HandoffsAreTakenOnceWhileFresh()
    {
        using var folder = new TempFolder();
        // A fixed clock keeps the freshness checks independent of when the test runs.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        string Write(object body)
        {
            var path = folder["handoff.json"];
            File.WriteAllText(path, JsonSerializer.Serialize(body));
            return path;
        }

        // "ab-12cd" is taken as "AB12CD", upper-cased with the dash dropped; the file is deleted
        // on taking, so a second Take returns null.
        var fresh = Write(new { code = "ab-12cd", createdUtc = now.AddSeconds(-30) });
        Assert.Equal("AB12CD", PrivateHandoff.Take(fresh, now));
        Assert.False(File.Exists(fresh));
        Assert.Null(PrivateHandoff.Take(fresh, now));
        // A handoff three minutes old is stale, and a five-character code is refused.
        Assert.Null(PrivateHandoff.Take(Write(new { code = "AB12CD", createdUtc = now.AddMinutes(-3) }), now));
        Assert.Null(PrivateHandoff.Take(Write(new { code = "AB12C", createdUtc = now }), now));

        // A creation time 20 seconds ahead of now is still taken.
        Assert.Equal("main-2", ServerSwapHandoff.Take(Write(new { region = "main-2", createdUtc = now.AddSeconds(20) }), now));
        Assert.Null(ServerSwapHandoff.Take(Write(new { region = "main-2", createdUtc = now.AddMinutes(-3) }), now));
        Assert.Null(ServerSwapHandoff.Take(Write(new { region = "-main", createdUtc = now }), now));
        // A file that is not JSON yields null and is deleted as well.
        var broken = Write("{ not json");
        Assert.Null(ServerSwapHandoff.Take(broken, now));
        Assert.False(File.Exists(broken));
    }

    [Fact]
    public void ExitCodesSayWhatTheGameAsksFor()
    {
        // Codes 75 to 78 are the game's requests; any other code, including 0 and -1, counts as a
        // normal exit.
        Assert.Equal(GameExitKind.Updated, GameExit.Classify(75));
        Assert.Equal(GameExitKind.Maintenance, GameExit.Classify(76));
        Assert.Equal(GameExitKind.PrivateJoin, GameExit.Classify(77));
        Assert.Equal(GameExitKind.ServerSwap, GameExit.Classify(78));
        Assert.Equal(GameExitKind.Normal, GameExit.Classify(0));
        Assert.Equal(GameExitKind.Normal, GameExit.Classify(-1));
    }
}

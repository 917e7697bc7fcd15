namespace ZenreLio.Launcher.Tests;

public class StatusTests
{
    static ServerRegion Shard(string id, RegionState state, int players) =>
        new(id, id, "10.0.0.1", 7777, state, players, null, null, null);

    [Fact]
    public void EmptiestTakesTheQuietestOpenShardAndPickFallsBack()
    {
        var status = new GameServerStatus(0,
        [
            Shard("main", RegionState.Online, 12),
            Shard("main-10", RegionState.Online, 3),
            Shard("main-2", RegionState.Online, 3),
            Shard("main-3", RegionState.Online, GameServerStatus.PlayersPerServer),
            Shard("main-4", RegionState.Updating, 0),
        ]);

        // Equal counts go to the lower shard number, so main-2 comes before main-10.
        Assert.Equal("main-2", status.Emptiest()!.Id);
        Assert.Equal("main", status.Pick("main")!.Id);
        // A full, updating or unknown pick lands on the emptiest instead.
        Assert.Equal("main-2", status.Pick("main-3")!.Id);
        Assert.Equal("main-2", status.Pick("main-4")!.Id);
        Assert.Equal("main-2", status.Pick(null)!.Id);

        // With nothing open, a shard in an update is the place to wait.
        var closed = new GameServerStatus(0, [Shard("main", RegionState.Offline, 0), Shard("main-2", RegionState.Updating, 0)]);
        Assert.Null(closed.Emptiest());
        Assert.Equal("main-2", closed.Pick("main")!.Id);
        Assert.Equal("main", closed.Main!.Id);
    }

    [Fact]
    public void ParseSkipsBadShardsAndCountsOnlineOnes()
    {
        var status = GameServerStatus.Parse("""
            {"regions":[
              {"id":"main","name":"Main","address":"play.zenrelio.example","port":7777,"state":"ONLINE","players":7,"message":"Welcome","shutdownAt":1900000000.5},
              {"id":"Bad Id","state":"online","players":5},
              {"id":"main-2","state":"updating","players":4,"port":99999,"version":"1.2 beta"}
            ]}
            """);

        Assert.Equal(["main", "main-2"], status.Regions.Select(region => region.Id));
        Assert.Equal(7, status.PlayersOnline);
        Assert.Equal("play.zenrelio.example:7777", status.Regions[0].Endpoint!.Server);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_900_000_000_500), status.Regions[0].ShutdownAt);
        Assert.Null(status.Regions[1].Endpoint);
        Assert.Null(status.Regions[1].Version);
        Assert.Equal("Main 2", status.Regions[1].DisplayName);
        Assert.Throws<LauncherException>(() => GameServerStatus.Parse("[]"));
    }
}

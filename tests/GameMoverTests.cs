/*
 * Tests GameMover, which moves an installed game to another folder, switches LauncherSettings to
 * it and keeps a journal in the data folder while it works. Setup installs a two-file game under
 * games/old and points the settings there; AssertMovedTo checks the files, the marker, the
 * settings in memory and on disk, and that no journal is left. The tests cover a normal move, a
 * copy that fails its checksum and is rolled back, and recovery of a move cut off part way by
 * reading the journal's from, to and switched fields.
 */
using System.Text;
using System.Text.Json;

namespace ZenreLio.Launcher.Tests;

public class GameMoverTests
{
    sealed class Setup : IDisposable
    {
        public readonly TempFolder Home = new();
        public readonly InstallPaths Paths;
        public readonly LauncherSettings Settings;
        public readonly (string Path, byte[] Bytes)[] Files = Game.Files("first", "second");
        public string From => Home["games/old"];
        public string To => Home["games/new"];

        public Setup()
        {
            // ForTest roots every launcher path inside the temporary home folder.
            Paths = InstallPaths.ForTest(Home.Path);
            Settings = new LauncherSettings(Paths.DataDirectory);
            Game.Install(From, "1.0", Files);
            Settings.SetInstallDirectory(From);
        }

        public void AssertMovedTo(string folder, string other)
        {
            foreach (var (path, bytes) in Files)
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, path)));
            Assert.True(GameInstaller.HasInstall(folder));
            Assert.False(Directory.Exists(other));
            Assert.Equal(folder, Settings.InstallDirectory);
            // A fresh LauncherSettings reads the setting back from disk, proving the switch was
            // saved and not only held in memory.
            Assert.Equal(folder, new LauncherSettings(Paths.DataDirectory).InstallDirectory);
            // Pending is null only when no journal is left.
            Assert.Null(new GameMover(Paths, Settings).Pending);
        }

        public void Dispose() => Home.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MoveCarriesTheGameAndSwitchesTheSettings(bool copyAlways)
    {
        using var setup = new Setup();
        var reported = new List<double>();

        // Run with copyAlways off and on, the move must end in the same state.
        await new GameMover(setup.Paths, setup.Settings, copyAlways).MoveAsync(setup.To, new SyncProgress(reported.Add));

        setup.AssertMovedTo(setup.To, setup.From);
        // The last progress reported must be 1.
        Assert.Equal(1, reported[^1]);
    }

    [Fact]
    public async Task ACopyThatFailsItsChecksumIsRolledBack()
    {
        using var setup = new Setup();
        // The marker promises other bytes than the file holds, as a file changed during the copy would.
        File.WriteAllText(setup.From + "/data/part1.pak", "changed");

        var error = await Assert.ThrowsAsync<LauncherException>(() =>
            new GameMover(setup.Paths, setup.Settings, copyAlways: true).MoveAsync(setup.To, new SyncProgress(_ => { })));

        Assert.Contains("stays where it was", error.Message);
        // After rollback the source still holds its original bytes, the target is gone and
        // settings still point at the source.
        Assert.Equal("first", File.ReadAllText(setup.From + "/data/part0.pak"));
        Assert.True(GameInstaller.HasInstall(setup.From));
        Assert.False(Directory.Exists(setup.To));
        Assert.Equal(setup.From, setup.Settings.InstallDirectory);
        Assert.Null(new GameMover(setup.Paths, setup.Settings).Pending);
    }

    [Fact]
    public async Task RecoverFinishesAnInterruptedMove()
    {
        using var setup = new Setup();
        // An earlier run wrote its journal and renamed the first file before it stopped.
        Directory.CreateDirectory(setup.Paths.DataDirectory);
        // switched false records that the settings still point at the source, so recovery must
        // finish the move first.
        File.WriteAllText(Path.Combine(setup.Paths.DataDirectory, GameMover.JournalName),
            JsonSerializer.Serialize(new { from = setup.From, to = setup.To, switched = false }));
        Directory.CreateDirectory(setup.To);
        File.Move(Path.Combine(setup.From, GameManifest.Executable), Path.Combine(setup.To, GameManifest.Executable));
        var mover = new GameMover(setup.Paths, setup.Settings);
        // Pending reads the journal and reports its target.
        Assert.Equal(setup.To, mover.Pending);

        // RecoverAsync returns the folder the game ends up in, here the target.
        Assert.Equal(setup.To, await mover.RecoverAsync(new SyncProgress(_ => { })));

        setup.AssertMovedTo(setup.To, setup.From);
    }
}

public class GameMoverRecoveryTests
{
    static void Journal(InstallPaths paths, string from, string to, bool switched)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        File.WriteAllText(Path.Combine(paths.DataDirectory, GameMover.JournalName), JsonSerializer.Serialize(new { from, to, switched }));
    }

    [Fact]
    public async Task AnUnfinishedMoveBlocksAnotherAndRecoveryEndsItEitherWay()
    {
        using var home = new TempFolder();
        var paths = InstallPaths.ForTest(home.Path);
        var settings = new LauncherSettings(paths.DataDirectory);
        var (from, to) = (home["old"], home["new"]);
        Game.Install(from, "1.0", Game.Files("first"));
        settings.SetInstallDirectory(from);
        // The journal names a move to a third folder, which blocks any new move until it is
        // recovered.
        Journal(paths, from, home["elsewhere"], false);
        var mover = new GameMover(paths, settings);

        Assert.Equal("Another move of the game has not finished yet.",
            (await Assert.ThrowsAsync<LauncherException>(() => mover.MoveAsync(to, new SyncProgress(_ => { })))).Message);

        // A move whose files are gone from both ends cannot finish: the game stays where it was.
        File.Delete(Path.Combine(from, "data/part0.pak"));
        // The deleted file exists at neither end, so the move cannot complete and recovery returns
        // the source and clears the journal.
        Assert.Equal(from, await mover.RecoverAsync(new SyncProgress(_ => { })));
        Assert.Equal(from, settings.InstallDirectory);
        Assert.Null(mover.Pending);

        // Once the journal says switched, only the old copy is left to clear.
        Game.Install(to, "1.0", Game.Files("first"));
        // With switched true, recovery keeps the target and only deletes the old copy.
        Journal(paths, from, to, true);
        Assert.Equal(to, await mover.RecoverAsync(new SyncProgress(_ => { })));
        Assert.False(Directory.Exists(from));
        Assert.True(GameInstaller.HasInstall(to));
        Assert.Null(mover.Pending);
    }
}

/// <summary>Reports at once, unlike Progress&lt;T&gt;, which posts to a context the test may already have left.</summary>
sealed class SyncProgress(Action<double> report) : IProgress<double>
{
    public void Report(double value) => report(value);
}

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;

namespace ZenreLio.Launcher.Tests;

public class LauncherUpdaterTests
{
    static readonly byte[] NewLauncher = Encoding.UTF8.GetBytes("launcher version two");

    static StubHandler Serving(byte[] bytes) => new(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });

    [Fact]
    public async Task DownloadStagesAVerifiedReleaseAndApplyPendingStartsIt()
    {
        using var folder = new TempFolder();
        var update = folder["update"];
        var release = new LauncherRelease(new Version(2, 0, 0), Game.Sha(NewLauncher), NewLauncher.Length);
        var handler = Serving(NewLauncher);
        using (var updater = new LauncherUpdater(handler, update))
            Assert.True(await updater.DownloadAsync(release, new Version(1, 0, 0)));
        Assert.Equal(LauncherUpdater.DownloadUrl, handler.Requests.Single().RequestUri!.ToString());
        Assert.True(File.Exists(Path.Combine(update, "pending.json")));

        var self = folder["ZenreLio.exe"];
        File.WriteAllText(self, "launcher version one");
        ProcessStartInfo? started = null;
        Assert.True(LauncherUpdater.ApplyPending(self, new Version(1, 0, 0), ["--moved-from", "x"], update, info => { started = info; return true; }));
        Assert.Equal(NewLauncher, File.ReadAllBytes(self));
        Assert.Equal("launcher version one", File.ReadAllText(self + ".old"));
        Assert.Equal(self, started!.FileName);
        Assert.Equal(["--moved-from", "x"], started.ArgumentList);
        Assert.False(File.Exists(Path.Combine(update, "pending.json")));

        await LauncherUpdater.RemoveReplacedAsync(self);
        Assert.False(File.Exists(self + ".old"));
    }

    [Fact]
    public async Task DownloadRefusesBytesThatDoNotMatchTheChecksum()
    {
        using var folder = new TempFolder();
        var release = new LauncherRelease(new Version(2, 0, 0), Game.Sha(NewLauncher), NewLauncher.Length);
        var tampered = (byte[])NewLauncher.Clone();
        tampered[0] ^= 1;
        using var updater = new LauncherUpdater(Serving(tampered), folder.Path);

        Assert.False(await updater.DownloadAsync(release, new Version(1, 0, 0)));
        Assert.Empty(Directory.GetFiles(folder.Path));
    }
}

/*
 * Routes launcher startup. A pending self-update is applied first, and the process exits if one
 * was applied. Next comes a preview setup window if a preview file is present. After that, the
 * installation decision can open an uninstall, migrate or setup window. Only when none of these
 * applies does the normal launch run: it cleans up the replaced launcher file, starts post-install
 * housekeeping in the background and shows the main window.
 */
namespace ZenreLio.Launcher;

using System.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs args)
    {
        var current = LauncherUpdater.SelfPath;
        // Falls back to 0.0 when the assembly carries no version, so the update check always has a
        // version to compare.
        var runningVersion = typeof(App).Assembly.GetName().Version ?? new Version(0, 0);
        if (LauncherUpdater.ApplyPending(current, runningVersion, args.Args))
        {
            Environment.Exit(0);
            return;
        }

        base.OnStartup(args);
        var paths = InstallPaths.Current;
        var previewFile = SetupWindow.ReadPreview();
        if (previewFile is not null)
        {
            new SetupWindow(SetupWindow.PreviewMode(previewFile), paths, null, previewFile).Show();
            return;
        }

        switch (Installation.Decide(current, args.Args, paths))
        {
            case StartMode.Uninstall:
                // A quiet uninstall shows no window, and the result of UninstallQuietly becomes
                // the process exit code.
                if (args.Args.Contains(Installation.QuietArgument, StringComparer.OrdinalIgnoreCase))
                {
                    Environment.Exit(SetupWindow.UninstallQuietly(paths, current));
                    return;
                }

                new SetupWindow(SetupMode.Uninstall, paths, current).Show();
                return;
            case StartMode.Migrate:
                new SetupWindow(SetupMode.Migrate, paths, current).Show();
                return;
            case StartMode.Setup:
                new SetupWindow(SetupMode.Setup, paths, current).Show();
                return;
        }

        // Started without awaiting, so the main window opens while cleanup runs.
        _ = LauncherUpdater.RemoveReplacedAsync(current);
        // Housekeeping runs only when the launcher's own path is known, and it receives the value
        // of the moved-from argument, if present.
        if (current is not null)
        {
            _ = Installation.AfterStartAsync(
                paths, runningVersion, new LauncherSettings(paths.DataDirectory).InstallDirectory,
                Installation.ArgumentValue(args.Args, Installation.MovedFromArgument));
        }

        new MainWindow().Show();
    }
}

/*
 * Runs one of three flows, chosen by the mode passed in: install or update, moving a running copy
 * into place, or uninstall. LoadedWindow starts the card animation and then either draws a preview
 * state or starts the flow for that mode. Each step of a flow redraws the same card through
 * SetWorking, Done or Fail; these share the working flag and the primary and secondary actions
 * that SetButtons stores and the two button handlers run. Installs and removals run on the thread
 * pool and report through Progress<double> to ShowProgress. Closing is refused while working, and
 * after a removal it ends the process through FinishUninstallAsync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ZenreLio.Launcher.Controls;

namespace ZenreLio.Launcher;

/// <summary>
/// A small window that installs, moves or removes ZenreLio.
/// </summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Environment variable read by ReadPreview; its trimmed, lower-cased value must match one of
    /// PreviewStates.
    /// </summary>
    const string PreviewVariable = "ZENRELIO_LAUNCHER_PREVIEW";
    /// <summary>
    /// ShowPreview has a case for every name here except "setup", which falls to its default and
    /// shows the install question.
    /// </summary>
    static readonly string[] PreviewStates =
        ["setup", "installing", "installed", "migrate", "uninstall", "uninstalled", "failed"];
    /// <summary>
    /// Shortest time the move is shown; a move done in 300 ms waits another 1000 ms before Done.
    /// </summary>
    static readonly TimeSpan MoveMinimum = TimeSpan.FromMilliseconds(1300);

    readonly SetupMode mode;
    readonly InstallPaths paths;
    readonly string? self;
    /// <summary>
    /// Non-null puts the window in preview mode: states are only drawn, the action buttons and
    /// folder picker ignore clicks, and the constructor suppresses sound.
    /// </summary>
    readonly string? preview;
    readonly LauncherSettings settings;
    /// <summary>
    /// Version of this running assembly, or 0.0 when it has none; AskInstall and InstallAsync
    /// compare it with the installed version.
    /// </summary>
    readonly Version version = typeof(SetupWindow).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Set only through SetButtons. OpenInstalledAsync clears primary, so InstallAsync's delayed
    /// auto-open does not start a second copy after OPEN was clicked.
    /// </summary>
    Func<Task>? primary;
    Func<Task>? secondary;
    /// <summary>
    /// True from SetWorking until Done or Fail; while set, button clicks, folder picking and
    /// closing are refused.
    /// </summary>
    bool working;
    /// <summary>
    /// Set only after a successful uninstall, so closing the window runs FinishUninstallAsync
    /// instead.
    /// </summary>
    bool removed;

    public SetupWindow(SetupMode mode, InstallPaths paths, string? self, string? preview = null)
    {
        InitializeComponent();
        this.mode = mode;
        this.paths = paths;
        this.self = self;
        this.preview = preview;
        settings = new LauncherSettings(paths.DataDirectory);
        // SquareCorners needs the native handle, which exists from SourceInitialized on but not
        // yet here.
        SourceInitialized += (_, _) => SquareCorners();
        Loaded += LoadedWindow;
        Closing += WindowClosing;

        (Title, TitleText.Text) = mode switch
        {
            SetupMode.Migrate => ("ZenreLio", "ZENRELIO"),
            SetupMode.Uninstall => ("Uninstall ZenreLio", "UNINSTALL ZENRELIO"),
            _ => ("ZenreLio Setup", "ZENRELIO SETUP"),
        };

        // Follows the saved sound preference. A preview never makes a sound.
        LauncherSound.Configure(settings.SoundEnabled, settings.SoundVolume);
        if (preview is not null)
            LauncherSound.Suppress();
        UiSound.Install();
    }

    /// <summary>A state preview, for judging the window without a real install or Windows upgrade.</summary>
    public static string? ReadPreview()
    {
        // A value such as " Installing " becomes "installing" and is accepted; an unset variable
        // or any name outside PreviewStates gives null.
        var state = Environment.GetEnvironmentVariable(PreviewVariable)?.Trim().ToLowerInvariant();
        return state is not null && Array.Exists(PreviewStates, candidate => candidate == state)
            ? state
            : null;
    }

    /// <summary>
    /// States not listed, such as "installing" or "failed", build the window in Setup mode.
    /// </summary>
    public static SetupMode PreviewMode(string preview) => preview switch
    {
        "migrate" => SetupMode.Migrate,
        "uninstall" or "uninstalled" => SetupMode.Uninstall,
        _ => SetupMode.Setup,
    };

    /// <summary>
    /// Removes an install without showing a window.
    /// </summary>
    public static int UninstallQuietly(InstallPaths paths, string? self)
    {
        // Returns 0 on success and 1 on the listed failures; any other exception propagates to the
        // caller.
        try
        {
            // The game can live somewhere else now, and that is data too.
            var settings = new LauncherSettings(paths.DataDirectory);
            // Passes true where UninstallAsync passes the KeepSettingsBox choice, so settings
            // stay; no progress is reported.
            Installation.Uninstall(paths, settings.InstallDirectory, true, self, null);
            // The running file is the installed executable here, so its removal is left to
            // ScheduleRemoval.
            if (self is not null && Installation.SamePath(self, paths.Executable))
                Installation.ScheduleRemoval(paths);
            return 0;
        }
        catch (Exception error) when (error is InstallException or LauncherException or
            IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return 1;
        }
    }

    async void LoadedWindow(object sender, RoutedEventArgs args)
    {
        // The card animation runs for previews too; only the real flows below are skipped.
        Motion.FadeIn(Card, 0, 10, 380, 80);
        Motion.Reveal(Card, 160);
        if (preview is not null)
        {
            ShowPreview(preview);
            return;
        }
        LauncherSound.Warm();
        LauncherSound.Play(SoundCue.Open);

        switch (mode)
        {
            case SetupMode.Migrate:
                // A move starts at once, with no question shown first.
                await MoveAsync();
                break;
            case SetupMode.Uninstall:
                AskUninstall();
                break;
            default:
                AskInstall();
                break;
        }
    }

    void AskInstall()
    {
        var installed = Installation.InstalledVersion(paths);
        // True only when an older version is installed. Example: 1.2.0 installed and this is
        // 1.3.0, so the heading reads "Update" and the detail names both versions.
        var update = installed is not null && installed < version;
        HeadingText.Text = installed is null ? "Install ZenreLio"
            : update ? "Update ZenreLio" : "ZenreLio is installed";
        DetailText.Text = installed is null
            ? "It signs you in, downloads the game and keeps it up to date."
            : update ? $"Version {installed.ToString(3)} is on this PC. This brings it to {version.ToString(3)}."
            : "Open it to sign in and play. The shortcuts below are added if they are missing.";
        Show(Options, true);
        Show(DesktopBox, true);
        Show(StartMenuBox, true);
        Show(KeepSettingsBox, false);
        // The folder choice is offered only while the install directory holds no game.
        Show(FolderRow, !GameInstaller.HasInstall(settings.InstallDirectory));
        FolderText.Text = settings.InstallDirectory;
        FolderText.ToolTip = settings.InstallDirectory;
        Show(Progress, false);
        // The primary action is InstallAsync even when it is labelled OPEN; re-running the install
        // adds missing shortcuts, as the detail text says.
        SetButtons(installed is null ? "INSTALL" : update ? "UPDATE" : "OPEN", InstallAsync, "Cancel", CloseAsync);
        FootText.Text = "For this Windows user in " + Installation.FriendlyPath(paths.Root) + ". No administrator needed.";
    }

    void FolderClicked(object sender, RoutedEventArgs args)
    {
        if (preview is not null || working)
            return;
        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose where to install the game",
            InitialDirectory = Directory.Exists(settings.InstallDirectory) ? settings.InstallDirectory : null,
        };
        if (picker.ShowDialog(this) != true)
            return;
        // Resolve gives either a folder or null with a reason, which is shown in the footer.
        var (folder, problem) = InstallFolder.Resolve(picker.FolderName, paths);
        if (folder is null)
        {
            FootText.Text = problem ?? "";
            return;
        }
        try
        {
            // The folder is saved right away, before any install; if the write fails, the previous
            // folder stays on screen.
            settings.SetInstallDirectory(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            FootText.Text = "Could not save the game folder.";
            return;
        }
        FolderText.Text = folder;
        FolderText.ToolTip = folder;
        // Puts back the footer that a rejected folder's message may have replaced.
        FootText.Text = "For this Windows user in " + Installation.FriendlyPath(paths.Root) + ". No administrator needed.";
    }

    async Task InstallAsync()
    {
        var desktop = DesktopBox.IsChecked == true;
        var startMenu = StartMenuBox.IsChecked == true;
        var installed = Installation.InstalledVersion(paths);
        // Here update means the installed copy is newer than this one. Example: 2.0 installed and
        // this is 1.5, so the install copies from paths.Executable and registers 2.0 instead of
        // this file and 1.5.
        var update = installed is not null && installed > version;
        var source = update ? paths.Executable : self!;
        var registered = update ? installed! : version;
        // Options and buttons are hidden before the background work starts, so the checkbox values
        // were read first.
        SetWorking("Installing", "Putting ZenreLio in place...");
        try
        {
            // Created on the UI thread, so ShowProgress runs there and may touch controls.
            var progress = new Progress<double>(ShowProgress);
            await Task.Run(() => Installation.Install(source, paths, registered, desktop, startMenu, settings.InstallDirectory, progress));
        }
        catch (Exception error) when (error is InstallException or IOException or
            UnauthorizedAccessException or System.Security.SecurityException or System.Runtime.InteropServices.COMException)
        {
            // TRY AGAIN reruns the whole InstallAsync, reading the checkboxes again.
            Fail("ZenreLio could not be installed", Message(error), "TRY AGAIN", InstallAsync);
            return;
        }
        Done("ZenreLio is ready", "It opens now. Sign in, and it downloads the game.", "OPEN", OpenInstalledAsync);
        LauncherSound.Play(SoundCue.Success);
        // After 1.5 s it opens the install itself, unless the window is gone or OPEN was already
        // clicked and cleared primary.
        await Task.Delay(1500);
        if (IsVisible && primary is not null)
            await OpenInstalledAsync();
    }

    async Task OpenInstalledAsync()
    {
        primary = null;
        // No moved-from argument: this is a normal install and no old copy is left to remove.
        if (!StartInstalled(null))
        {
            Fail("ZenreLio did not start", "Open it from the desktop or the Start menu.", "CLOSE", CloseAsync);
            return;
        }
        // working is false by now, so Closing lets this Close through.
        await Task.Delay(400);
        Close();
    }

    async Task MoveAsync()
    {
        var clock = Stopwatch.StartNew();
        SetWorking("Updating ZenreLio", "ZenreLio now installs like a game, with a desktop and a Start menu shortcut.");
        try
        {
            var progress = new Progress<double>(ShowProgress);
            // A move always installs from the running file, with this version and both shortcuts.
            await Task.Run(() => Installation.Install(self!, paths, version, true, true, settings.InstallDirectory, progress));
        }
        catch (Exception error) when (error is InstallException or IOException or
            UnauthorizedAccessException or System.Security.SecurityException or System.Runtime.InteropServices.COMException)
        {
            // CONTINUE keeps the launcher running from its current place through
            // ContinueHereAsync.
            Fail("ZenreLio could not move", Message(error) + " It keeps working from here and tries again next time.",
                "CONTINUE", ContinueHereAsync);
            return;
        }
        // A move that finishes in milliseconds looks like the window closed instead of doing a thing.
        if (clock.Elapsed < MoveMinimum)
            await Task.Delay(MoveMinimum - clock.Elapsed);
        // With no action, Done hides the buttons and leaves the full progress bar shown during the
        // pause before the restart.
        Done("ZenreLio is ready", "Opening it from its new home...", "", null);
        LauncherSound.Play(SoundCue.Success);
        await Task.Delay(700);
        // The new copy is passed this file's path; once it has started, this process exits at
        // once.
        if (StartInstalled(self!))
            Environment.Exit(0);
        Fail("ZenreLio did not start", "It is installed; open it from the desktop. Or continue here.", "CONTINUE", ContinueHereAsync);
    }

    Task ContinueHereAsync()
    {
        // Runs before the main window opens; the result is not awaited.
        LauncherUpdater.RemoveReplacedAsync(self);
        new MainWindow().Show();
        Close();
        return Task.CompletedTask;
    }

    void AskUninstall()
    {
        // The game can live in its own folder now. Size what is there, whichever it is.
        var gameBytes = Installation.GameBytes(settings.InstallDirectory);
        // The default game folder is sized only when it differs from the chosen one, so nothing is
        // counted twice. Example: 3 GB chosen plus 2 GB default shows 5 GB.
        if (!Installation.SamePath(settings.InstallDirectory, paths.GameDirectory))
            gameBytes += Installation.GameBytes(paths.GameDirectory);
        HeadingText.Text = "Uninstall ZenreLio";
        DetailText.Text = gameBytes > 0
            ? "This removes ZenreLio and the downloaded game (" + Format.Bytes(gameBytes) + ") from this PC."
            : "This removes ZenreLio from this PC.";
        Show(Options, true);
        Show(DesktopBox, false);
        Show(StartMenuBox, false);
        Show(KeepSettingsBox, true);
        Show(FolderRow, false);
        Show(Progress, false);
        SetButtons("UNINSTALL", UninstallAsync, "Cancel", CloseAsync);
        FootText.Text = Installation.FriendlyPath(paths.Root);
    }

    async Task UninstallAsync()
    {
        // Read before SetWorking hides the options.
        var keep = KeepSettingsBox.IsChecked == true;
        SetWorking("Uninstalling", "Removing ZenreLio and the game files...");
        try
        {
            var progress = new Progress<double>(ShowProgress);
            // The game and its saves can live in a folder of their own. Ask now, so a
            // removal that changes the answer still finds what has to go.
            var game = settings.InstallDirectory;
            await Task.Run(() => Installation.Uninstall(paths, game, keep, self, progress));
        }
        catch (Exception error) when (error is InstallException or LauncherException or
            IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Fail("ZenreLio could not be uninstalled", Message(error), "TRY AGAIN", UninstallAsync);
            return;
        }
        // Set only after success, so a failed removal closes normally.
        removed = true;
        Done("ZenreLio is uninstalled", keep ? "Your settings stay for a later install." : "Everything it put on this PC is gone.",
            "CLOSE", FinishUninstallAsync);
        LauncherSound.Play(SoundCue.Success);
    }

    async Task FinishUninstallAsync()
    {
        // A short pause, then removal of the running file is scheduled if it is the installed
        // executable, and the process exits without closing again.
        await Task.Delay(250);
        if (self is not null && Installation.SamePath(self, paths.Executable))
            Installation.ScheduleRemoval(paths);
        Environment.Exit(0);
    }

    bool StartInstalled(string? movedFrom)
    {
        try
        {
            // Starts the installed executable directly, with the install root as its working
            // directory.
            var start = new ProcessStartInfo(paths.Executable) { UseShellExecute = false, WorkingDirectory = paths.Root };
            if (movedFrom is not null)
            {
                // The new instance removes the old copy once this one is gone.
                start.ArgumentList.Add(Installation.MovedFromArgument);
                start.ArgumentList.Add(movedFrom);
            }
            using var process = Process.Start(start);
            LauncherSound.Play(SoundCue.Launch);
            // True when Process.Start returned a process; the Launch cue has already played either
            // way.
            return process is not null;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Besides redrawing the card, it disables the close button; together with working, that keeps
    /// the window open mid-operation.
    /// </summary>
    void SetWorking(string heading, string detail)
    {
        working = true;
        HeadingText.Text = heading;
        DetailText.Text = detail;
        Show(Options, false);
        Show(Buttons, false);
        Show(Progress, true);
        Progress.Value = 0;
        Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
        Taskbar.ProgressValue = 0;
        CloseButton.IsEnabled = false;
    }

    /// <summary>
    /// Progress goes to full; the bar stays visible only when no next action follows.
    /// </summary>
    void Done(string heading, string detail, string action, Func<Task>? next)
    {
        working = false;
        HeadingText.Text = heading;
        DetailText.Text = detail;
        Progress.Value = 1;
        Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
        CloseButton.IsEnabled = true;
        Show(Options, false);
        Show(Progress, next is null);
        SetButtons(action, next, null, null);
    }

    /// <summary>
    /// For setup and uninstall the options come back, so checkboxes can change before a retry; a
    /// move gets no Cancel, only its retry action.
    /// </summary>
    void Fail(string heading, string detail, string action, Func<Task> retry)
    {
        working = false;
        HeadingText.Text = heading;
        DetailText.Text = detail;
        Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Error;
        CloseButton.IsEnabled = true;
        Show(Progress, false);
        Show(Options, mode is SetupMode.Setup or SetupMode.Uninstall);
        SetButtons(action, retry, mode == SetupMode.Migrate ? null : "Cancel",
            mode == SetupMode.Migrate ? null : CloseAsync);
        LauncherSound.Play(SoundCue.Error);
        Motion.Shake(Card);
    }

    /// <summary>
    /// The button row is hidden when neither action is given. Example: Done with "CLOSE" and no
    /// secondary puts the primary button in column 0 across 3 columns.
    /// </summary>
    void SetButtons(string primaryText, Func<Task>? primaryAction, string? secondaryText, Func<Task>? secondaryAction)
    {
        primary = primaryAction;
        secondary = secondaryAction;
        PrimaryButton.Content = primaryText;
        Show(PrimaryButton, primaryAction is not null);
        Show(SecondaryButton, secondaryAction is not null);
        SecondaryButton.Content = secondaryText ?? "";
        // One button spans the row; two split it evenly.
        Grid.SetColumn(PrimaryButton, secondaryAction is null ? 0 : 2);
        Grid.SetColumnSpan(PrimaryButton, secondaryAction is null ? 3 : 1);
        Show(Buttons, primaryAction is not null || secondaryAction is not null);
    }

    void ShowProgress(double value)
    {
        // Out-of-range reports are clamped; 1.3 shows as 1 and -0.2 as 0.
        Progress.Value = Math.Clamp(value, 0, 1);
        Taskbar.ProgressValue = Progress.Value;
    }

    static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The launcher's own exceptions show their message; others name only the type. Example:
    /// UnauthorizedAccessException gives "Windows did not allow it (UnauthorizedAccess)."
    /// </summary>
    static string Message(Exception error) =>
        error is InstallException or LauncherException ? error.Message
        : "Windows did not allow it (" + error.GetType().Name.Replace("Exception", "") + ").";

    Task CloseAsync()
    {
        Close();
        return Task.CompletedTask;
    }

    async void PrimaryClicked(object sender, RoutedEventArgs args)
    {
        // The working check stops a second click from starting the action again while it runs.
        if (preview is null && primary is not null && !working)
            await primary();
    }

    async void SecondaryClicked(object sender, RoutedEventArgs args)
    {
        if (preview is null && secondary is not null && !working)
            await secondary();
    }

    void MinimizeClicked(object sender, RoutedEventArgs args) => WindowState = WindowState.Minimized;
    void CloseClicked(object sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// Handlers are async void; whatever they set on args before the first await is what the window
    /// reads.
    /// </summary>
    async void WindowClosing(object? sender, CancelEventArgs args)
    {
        if (working)
        {
            args.Cancel = true;
            return;
        }
        // Closing after a removal finishes it the same way the CLOSE button does.
        if (removed && preview is null)
        {
            // Cancel is set before awaiting, because the close is decided as soon as this handler
            // yields.
            args.Cancel = true;
            await FinishUninstallAsync();
        }
    }

    void ShowPreview(string state)
    {
        // Each state is drawn with the same methods the real flows use, so previews match them.
        switch (state)
        {
            case "installing":
                AskInstall();
                SetWorking("Installing", "Putting ZenreLio in place...");
                ShowProgress(0.62);
                break;
            case "installed":
                Done("ZenreLio is ready", "It opens now. Sign in, and it downloads the game.", "OPEN", CloseAsync);
                break;
            case "migrate":
                SetWorking("Updating ZenreLio", "ZenreLio now installs like a game, with a desktop and a Start menu shortcut.");
                ShowProgress(0.48);
                break;
            case "uninstall":
                AskUninstall();
                break;
            case "uninstalled":
                Done("ZenreLio is uninstalled", "Your settings stay for a later install.", "CLOSE", CloseAsync);
                break;
            case "failed":
                AskInstall();
                Fail("ZenreLio could not be installed", "Close ZenreLio, then try again.", "TRY AGAIN", CloseAsync);
                break;
            default:
                AskInstall();
                break;
        }
        // Forced afterwards so a working-state preview can still be closed.
        working = false;
        CloseButton.IsEnabled = true;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    void SquareCorners()
    {
        // Asks Windows 11 not to round the window's corners.
        int sharp = 1;
        DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref sharp, sizeof(int));
    }
}

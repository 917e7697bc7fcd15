/*
 * Runs the launcher's main window. It signs the player in with a saved or typed session token,
 * lists news, and polls shard status every 30 seconds. It keeps the installed game build in step
 * with the build the download server reports, and starts the game again whenever its exit code
 * asks for another run. It also serves the private server and store overlays and offers a launcher
 * restart once a newer copy is downloaded. The fields playing, moving and installing act as shared
 * guards, so a game run, a folder move and an install never overlap. On load, an unfinished folder
 * move completes before the installed game is inspected.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenreLio.Launcher.Controls;

namespace ZenreLio.Launcher;

/// <summary>
/// The launcher's main window: signs the player in, shows news and server status, keeps the game
/// installed and starts it.
/// </summary>
public partial class MainWindow : Window
{
    readonly InstallPaths paths = InstallPaths.Current;
    readonly LauncherSettings settings;
    readonly WebsiteApi api = new();
    readonly GameInstaller installer = new();
    /// <summary>
    /// Falls back to 0.0 when the assembly carries no version; CheckLauncherAsync hands this value
    /// to the updater with the latest release.
    /// </summary>
    readonly Version version = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0);
    /// <summary>
    /// The status timer refetches shards every 30 seconds, while the countdown timer only redraws
    /// the selected shard's shutdown countdown every second from data already held.
    /// </summary>
    readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly DispatcherTimer countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Null while signed out; every website call that needs a session is handed this value, and
    /// CheckoutAsync compares against it to notice a sign-out.
    /// </summary>
    string? token;
    AccountUser? user;
    GameServerStatus? status;
    /// <summary>
    /// True for the whole of PlayAsync, including the relaunches it makes; installs, moves, repairs
    /// and private joins refuse to start meanwhile.
    /// </summary>
    bool playing;
    // A move of the game folder, or the recovery of one, is running.
    bool moving;
    // The current build as the download server last described it; null when it could not be asked.
    GameManifest? release;
    /// <summary>
    /// Non-null exactly while InstallAsync runs; cancelling it pauses the install, and PauseClicked
    /// uses its presence to tell pause from resume.
    /// </summary>
    CancellationTokenSource? installing;
    (GameManifest Manifest, bool Repair)? paused;
    /// <summary>
    /// Supplies the operation a store purchase is sent with and is finished once the purchase's
    /// outcome is known; see ConfirmClicked.
    /// </summary>
    readonly StorePurchaseTracker purchases = new();
    /// <summary>
    /// Both stay null until the store overlay loads once; ShowStore draws nothing until both are
    /// set.
    /// </summary>
    StoreCatalog? catalog;
    StoreWallet? wallet;
    // The quote a CONFIRM buys, and the Gold pack that waits for a birth date.
    StoreQuote? confirming;
    StorePack? agePack;

    public MainWindow()
    {
        InitializeComponent();
        // Settings are read from the data directory before any handler below uses them, including
        // the sound setup at the end of the constructor.
        settings = new LauncherSettings(paths.DataDirectory);
        Loaded += LoadedWindow;
        Closed += (_, _) =>
        {
            // A close pauses an install; the next start resumes it.
            installing?.Cancel();
            api.Dispose();
        };

        // The caption names the scene behind the window and follows each crossfade.
        SceneText.Text = Backdrop.Caption;
        Backdrop.SceneChanged += caption => SceneText.Text = caption;
        // The timer ticks on the UI thread, so the refresh can update the shard list directly.
        statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        countdownTimer.Tick += (_, _) => ShowShard();
        UiSound.Watch(SettingsOverlay);
        UiSound.Watch(PrivateOverlay);
        UiSound.Watch(StoreOverlay);

        // The saved sound choice is applied before the UI sounds are installed, so the first cue
        // already plays at the saved volume.
        LauncherSound.Configure(settings.SoundEnabled, settings.SoundVolume);
        UiSound.Install();
    }

    /// <summary>
    /// Always follows the current install directory, so after a move the game is started from its
    /// new folder.
    /// </summary>
    string GameExecutable => Path.Combine(settings.InstallDirectory, GameManifest.Executable);

    async void LoadedWindow(object sender, RoutedEventArgs args)
    {
        Motion.Reveal(Stage, 120);
        LauncherSound.Warm();
        LauncherSound.Play(SoundCue.Open);

        // News, status, the launcher check and the session resume run side by side without being
        // awaited; each reports its own failure in its own text line.
        statusTimer.Start();
        countdownTimer.Start();
        _ = LoadNewsAsync();
        _ = RefreshStatusAsync();
        _ = CheckLauncherAsync();
        _ = ResumeSessionAsync();
        // An unfinished move decides where the game is, so it ends before anything looks there.
        await FinishMoveAsync();
        await CheckGameAsync();
    }

    // ---------- sign-in

    async Task ResumeSessionAsync()
    {
        // With no saved token the form opens empty; a token that was saved is checked by fetching
        // the account it belongs to.
        token = settings.ReadToken();
        if (token is null)
        {
            ShowSignIn("");
            return;
        }
        try
        {
            user = await api.GetAccountAsync(token);
            ShowAccount();
        }
        catch (SessionExpiredException error)
        {
            // An expired token is also removed from disk, unlike a network failure below.
            SignedOut(error.Message);
        }
        catch (LauncherException error)
        {
            // The saved token stays: only the website is out of reach, and signing in tries again.
            ShowSignIn(error.Message);
        }
    }

    async void SignInClicked(object sender, RoutedEventArgs args)
    {
        // Disabled until the login finishes, so a second click or Enter cannot send a second login
        // meanwhile.
        SignInButton.IsEnabled = false;
        SignInText.Text = "";
        try
        {
            var session = await api.LoginAsync(UserBox.Text, PasswordBox.Password);
            token = session.Token;
            user = session.User;
            // The password is cleared only on success; a refused login keeps it in the box for
            // another try.
            PasswordBox.Clear();
            // Without a saved token the player is signed in for this run and asked again next time.
            try { settings.SaveToken(session.Token); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { }
            ShowAccount();
        }
        catch (LauncherException error)
        {
            SignInText.Text = error.Message;
            Motion.Shake(SignInPanel);
            LauncherSound.Play(SoundCue.Error);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    async void SignOutClicked(object sender, RoutedEventArgs args)
    {
        // Even when the website refuses or cannot be reached, the local session is still
        // forgotten; the message just says why the server was not told.
        var message = "";
        try
        {
            if (token is not null)
                await api.LogoutAsync(token);
        }
        catch (LauncherException error)
        {
            message = error.Message;
        }
        SignedOut(message);
    }

    /// <summary>Forgets the session and returns to the sign-in form with the reason.</summary>
    void SignedOut(string message)
    {
        token = null;
        user = null;
        // Clearing the saved token is best effort: a file error leaves it on disk but the window
        // is signed out anyway.
        try { settings.ClearToken(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        ShowSignIn(message);
    }

    void ShowSignIn(string message)
    {
        Show(SignInPanel, true);
        Show(AccountPanel, false);
        // Enter signs in only while the form is shown.
        SignInButton.IsDefault = true;
        SignInText.Text = message;
    }

    void ShowAccount()
    {
        Show(SignInPanel, false);
        Show(AccountPanel, true);
        SignInButton.IsDefault = false;
        // Callers always set user before calling this, so the null-forgiving access relies on that
        // order.
        AccountText.Text = "Signed in as " + user!.Username;
        // A play message from a previous session would no longer apply.
        PlayText.Text = "";
    }

    // ---------- news

    async Task LoadNewsAsync()
    {
        try
        {
            // The list is replaced only when the fetch succeeds; on failure the entries already
            // shown stay and the message explains.
            var items = await api.GetNewsAsync();
            NewsList.Children.Clear();
            foreach (var item in items)
                NewsList.Children.Add(NewsEntry(item));
            NewsText.Text = items.Count == 0 ? "No news right now." : "";
        }
        catch (LauncherException error)
        {
            NewsText.Text = error.Message;
        }
    }

    UIElement NewsEntry(NewsItem item)
    {
        var entry = new StackPanel();
        // The date is written with the current culture's month name, and the tag is shown in
        // capitals.
        entry.Children.Add(new TextBlock { Text = item.Tag.ToUpperInvariant() + " · " + item.Date.ToString("d MMMM yyyy"), FontSize = 11 });
        entry.Children.Add(new TextBlock { Text = item.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        entry.Children.Add(new TextBlock { Text = item.Summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        // The whole entry is a button, so a click anywhere on it opens the item's link.
        var button = new Button { Content = entry, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        button.Click += (_, _) => Open(item.Link);
        return button;
    }

    /// <summary>Opens a website page in the browser.</summary>
    static void Open(Uri link)
    {
        // Shell execution hands the address to the default browser; the returned process handle is
        // not needed and is disposed at once, and a failed start is ignored.
        try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException) { }
    }

    // ---------- server status

    async Task RefreshStatusAsync()
    {
        try
        {
            status = await api.GetGameStatusAsync();
        }
        catch (LauncherException error)
        {
            // On failure the shard list from the last successful refresh is kept.
            PlayersText.Text = error.Message;
            return;
        }
        PlayersText.Text = Format.Players(status.PlayersOnline);
        // A refresh keeps the shard the player chose while it is still listed.
        var chosen = SelectedShard()?.Id ?? (status.Emptiest() ?? status.Main)?.Id;
        ShardBox.Items.Clear();
        foreach (var region in status.Regions)
        {
            // A full shard shows only "(full)"; any other state than Online shows its enum name in
            // lower case, and an online shard shows nothing extra.
            var mark = region.IsFull ? " (full)" : region.State != RegionState.Online ? " (" + region.State.ToString().ToLowerInvariant() + ")" : "";
            ShardBox.Items.Add(new ComboBoxItem { Content = region.DisplayName + mark, Tag = region });
        }
        // FindIndex gives -1 when the chosen id is no longer listed, which leaves the box with no
        // selection.
        ShardBox.SelectedIndex = status.Regions.ToList().FindIndex(region => region.Id == chosen);
        ShowShard();
    }

    ServerRegion? SelectedShard() => (ShardBox.SelectedItem as ComboBoxItem)?.Tag as ServerRegion;

    void ShardChanged(object sender, SelectionChangedEventArgs args) => ShowShard();

    void ShowShard()
    {
        var shard = SelectedShard();
        ShardMessageText.Text = shard?.Message ?? "";
        // The remaining time is recomputed from the shutdown instant on every call, so the
        // one-second timer keeps it counting down.
        CountdownText.Text = shard?.ShutdownAt is { } at ? "Shutting down in " + Format.Countdown(at - DateTimeOffset.UtcNow) : "";
    }

    // ---------- play

    async void PlayClicked(object sender, RoutedEventArgs args)
    {
        // Every guard that could overlap another run or a disk change makes the click do nothing.
        if (user is null || playing || moving || installing is not null)
            return;
        var installed = GameInstaller.Installed(settings.InstallDirectory);
        // The game is installed first when nothing is installed or the known release differs; with
        // no known release an existing install is simply played.
        if (installed is null || release is not null && release.Version != installed.Version)
        {
            // The release is asked for again if it was unknown; when that fails too, ReleaseAsync
            // has already shown the reason.
            if ((release ?? await ReleaseAsync()) is { } manifest)
                await InstallAsync(manifest, false);
            // After the install the player presses the button again to play; the install does not
            // start the game.
            return;
        }
        var shard = SelectedShard();
        // The account's access and the chosen shard's state decide whether play may start; any
        // block shows its reason and stops here.
        var block = AccessRules.CheckPlay(user.Access, shard?.State);
        if (block != PlayBlock.None)
        {
            PlayText.Text = block switch
            {
                PlayBlock.Pending => "Your account is waiting for approval.",
                PlayBlock.Denied => "This account cannot enter the Lands.",
                _ => "This shard is updating. Choose another one or wait a moment.",
            };
            LauncherSound.Play(SoundCue.Warning);
            return;
        }
        // The start delegate gets a fresh ticket for the session and the endpoint of the chosen
        // shard from the last status.
        await PlayAsync(async session => GameStarter.Start(GameExecutable, await api.GetGameTicketAsync(session), status?.Pick(shard?.Id)?.Endpoint));
    }

    /// <summary>Starts the game and follows it through every exit that asks for another run.</summary>
    async Task PlayAsync(Func<string, Task<Process?>> start)
    {
        // Signed out callers get nothing; the token is read once and reused for every relaunch in
        // the loop.
        if (token is null)
            return;
        playing = true;
        PlayButton.IsEnabled = false;
        PlayText.Text = "";
        var updated = false;
        try
        {
            // Each pass waits for the running game, then its exit code decides whether the loop
            // starts another process or ends.
            var game = await start(token);
            while (game is not null)
            {
                LauncherSound.Play(SoundCue.Launch);
                PlayText.Text = "ZenreLio is running.";
                int exitCode;
                // The exit code is read before the process object is disposed, since it cannot be
                // read afterwards.
                using (game)
                {
                    await game.WaitForExitAsync();
                    exitCode = game.ExitCode;
                }
                PlayText.Text = "";
                switch (GameExit.Classify(exitCode))
                {
                    case GameExitKind.Updated:
                        PlayText.Text = "ZenreLio has an update. It has to be installed before the next game.";
                        updated = true;
                        // Returning inside the try still runs the finally block, and the update
                        // check below runs after it.
                        return;
                    case GameExitKind.Maintenance:
                        await RefreshStatusAsync();
                        PlayText.Text = "The shard closed for maintenance. Choose another one or wait a moment.";
                        return;
                    case GameExitKind.PrivateJoin:
                        // The join code is taken from the handoff; none means it expired, and no
                        // new game starts.
                        var privateCode = PrivateHandoff.Take();
                        if (privateCode is null)
                        {
                            PlayText.Text = "The private server code has expired. Join again from the game.";
                            return;
                        }
                        // JoinAsync returns null when the build install it needs was paused or
                        // failed, which ends the loop.
                        game = await JoinAsync(token, privateCode);
                        break;
                    case GameExitKind.ServerSwap:
                        var picked = ServerSwapHandoff.Take();
                        await RefreshStatusAsync();
                        // The shard the game named is looked up in freshly refreshed status; an
                        // unknown id leaves the endpoint null.
                        game = GameStarter.Start(GameExecutable, await api.GetGameTicketAsync(token), status?.Pick(picked)?.Endpoint);
                        break;
                    default:
                        return;
                }
            }
        }
        catch (SessionExpiredException error)
        {
            SignedOut(error.Message);
        }
        catch (LauncherException error)
        {
            PlayText.Text = error.Message;
            LauncherSound.Play(SoundCue.Error);
        }
        catch (Win32Exception)
        {
            PlayText.Text = "Windows could not start ZenreLio.exe.";
            LauncherSound.Play(SoundCue.Error);
        }
        finally
        {
            playing = false;
            PlayButton.IsEnabled = true;
        }
        // Looked for once the game is closed, so an automatic update can start at once.
        if (updated)
            await CheckGameAsync();
    }

    /// <summary>Joins a private server, installing its build first when the game is another version.</summary>
    async Task<Process?> JoinAsync(string session, string code)
    {
        var join = await api.JoinPrivateServerAsync(session, code);
        // A missing install counts as a different version, so it is installed first.
        if (GameInstaller.Installed(settings.InstallDirectory)?.Version != join.Version)
        {
            // The join's build manifest is fetched and installed; a paused or failed install
            // cancels the join.
            if (!await InstallAsync(await installer.GetManifestAsync(join.Build), false))
                return null;
            // The install outlasts the join's ticket, so the join is asked for again.
            join = await api.JoinPrivateServerAsync(session, code);
        }
        return GameStarter.Start(GameExecutable, join.Ticket, join.Endpoint, join.Audience, join.Map);
    }

    // ---------- the game on disk

    /// <summary>Asks for the current build and sets the play button to install, update or play; an update may start by itself.</summary>
    async Task CheckGameAsync()
    {
        await ReleaseAsync();
        ShowGame();
        // The update starts by itself only when enabled, a release is known, no install is running
        // or paused, no game runs, and an installed version differs.
        if (settings.AutoUpdate && release is not null && installing is null && paused is null && !playing
            && GameInstaller.Installed(settings.InstallDirectory) is { } installed && installed.Version != release.Version)
            await InstallAsync(release, false);
    }

    async Task<GameManifest?> ReleaseAsync()
    {
        try
        {
            // release is assigned only on success; a failure leaves the last known manifest in
            // place and returns null.
            return release = await installer.GetManifestAsync(GameInstaller.CurrentBuild);
        }
        catch (LauncherException error)
        {
            PlayText.Text = error.Message;
            return null;
        }
    }

    void ShowGame()
    {
        var installed = GameInstaller.Installed(settings.InstallDirectory);
        // With no known release an installed game always shows PLAY.
        var update = installed is not null && release is not null && installed.Version != release.Version;
        PlayButton.Content = installed is null ? "INSTALL" : update ? "UPDATE" : "PLAY";
        if (update)
            PlayText.Text = InstallText.Available(release!.Version);
    }

    /// <summary>Installs, updates or repairs the game with progress; false when it paused or failed.</summary>
    async Task<bool> InstallAsync(GameManifest manifest, bool repair)
    {
        // The kind, install, update or repair, is fixed before the install starts changing the
        // folder.
        var kind = InstallText.Kind(repair, GameInstaller.HasInstall(settings.InstallDirectory));
        // The finally block sets installing back to null before this source is disposed, so a
        // pause click never cancels a disposed source.
        using var cancel = installing = new CancellationTokenSource();
        // Starting any install drops an older paused one; a new pause sets it again.
        paused = null;
        PlayButton.IsEnabled = false;
        Show(InstallPanel, true);
        Show(PauseButton, true);
        PauseButton.Content = "PAUSE";
        InstallBar.Value = 0;
        (InstallTitleText.Text, InstallDetailText.Text) = InstallText.Starting(kind, manifest.Version);
        // The Progress object is built on the UI thread, so its callback updates the controls
        // there even when the installer reports from elsewhere.
        var progress = new Progress<InstallProgress>(step =>
        {
            (InstallTitleText.Text, InstallDetailText.Text) = InstallText.Progress(kind, manifest.Version, step);
            // The bar shows a fraction from 0 to 1, for example 30 of 120 steps gives 0.25; a
            // total of zero shows 0.
            InstallBar.Value = step.Total > 0 ? (double)step.Done / step.Total : 0;
        });
        try
        {
            await installer.InstallAsync(settings.InstallDirectory, manifest, repair, progress, cancel.Token);
            (InstallTitleText.Text, InstallDetailText.Text) = (InstallText.Finished(kind, manifest.Version), "");
            InstallBar.Value = 1;
            Show(PauseButton, false);
            LauncherSound.Play(SoundCue.Success);
            return true;
        }
        catch (OperationCanceledException)
        {
            // What is staged and checked stays; RESUME goes on from it.
            paused = (manifest, repair);
            (InstallTitleText.Text, InstallDetailText.Text) = InstallText.Paused(kind);
            PauseButton.Content = "RESUME";
            return false;
        }
        catch (LauncherException error)
        {
            (InstallTitleText.Text, InstallDetailText.Text) = (error.Message, "");
            Show(PauseButton, false);
            LauncherSound.Play(SoundCue.Error);
            return false;
        }
        finally
        {
            installing = null;
            PlayButton.IsEnabled = true;
            // The button text is redrawn from disk, so it reads PLAY after success and INSTALL or
            // UPDATE after a pause or failure.
            ShowGame();
        }
    }

    async void PauseClicked(object sender, RoutedEventArgs args)
    {
        // One button does both: while an install runs it pauses it, otherwise it resumes the
        // paused one unless a move is under way.
        if (installing is not null)
            installing.Cancel();
        else if (paused is { } resume && !moving)
            await InstallAsync(resume.Manifest, resume.Repair);
    }

    // ---------- settings

    void SettingsClicked(object sender, RoutedEventArgs args)
    {
        // The controls take the saved values before the overlay shows, so nothing is saved back yet.
        SoundBox.IsChecked = settings.SoundEnabled;
        VolumeSlider.Value = settings.SoundVolume;
        AutoUpdateBox.IsChecked = settings.AutoUpdate;
        FolderText.Text = settings.InstallDirectory;
        SettingsText.Text = "";
        Show(SettingsOverlay, true);
    }

    void CloseOverlayClicked(object sender, RoutedEventArgs args)
    {
        // One handler closes whichever overlay is open by collapsing all three.
        Show(SettingsOverlay, false);
        Show(PrivateOverlay, false);
        Show(StoreOverlay, false);
    }

    void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> args) => SoundChanged(sender, args);

    void SoundChanged(object sender, RoutedEventArgs args)
    {
        // Events raised while the overlay is hidden, such as those from SettingsClicked filling
        // the controls, are ignored here.
        if (SettingsOverlay.Visibility != Visibility.Visible)
            return;
        var enabled = SoundBox.IsChecked == true;
        // The slider's value is rounded to a whole volume before it is used and saved.
        var volume = (int)Math.Round(VolumeSlider.Value);
        // The new sound applies at once, even if saving it below fails.
        LauncherSound.Configure(enabled, volume);
        Save(() => settings.SetSound(enabled, volume));
    }

    void AutoUpdateChanged(object sender, RoutedEventArgs args) => Save(() => settings.SetAutoUpdate(AutoUpdateBox.IsChecked == true));

    void Save(Action change)
    {
        // Only file and access errors are caught and reported; the in-memory setting may already
        // have changed.
        try { change(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SettingsText.Text = "Could not save the settings.";
        }
    }

    async void MoveClicked(object sender, RoutedEventArgs args)
    {
        // A move is refused while a game runs, an install runs or another move runs; a paused
        // install does not block it.
        if (moving || playing || installing is not null)
        {
            SettingsText.Text = "Close the game and pause the download, then move it.";
            return;
        }
        var current = settings.InstallDirectory;
        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose where the game lives",
            InitialDirectory = Directory.Exists(current) ? current : null,
        };
        if (picker.ShowDialog(this) != true)
            return;
        // The picked folder is resolved against the launcher's paths and the current folder; a
        // null folder comes with the reason in problem.
        var (folder, problem) = InstallFolder.Resolve(picker.FolderName, paths, current);
        // Choosing the folder the game already lives in ends quietly with no message.
        if (folder is null || Installation.SamePath(folder, current))
        {
            SettingsText.Text = problem ?? "";
            return;
        }
        if (!GameInstaller.HasInstall(current))
        {
            // Nothing to carry: the next install goes to the new folder.
            Save(() => settings.SetInstallDirectory(folder));
            FolderText.Text = settings.InstallDirectory;
            ShowGame();
            return;
        }

        moving = true;
        // Move and repair stay disabled until the move ends, whatever its outcome.
        MoveButton.IsEnabled = RepairButton.IsEnabled = false;
        Show(MoveBar, true);
        SettingsText.Text = "Moving the game...";
        try
        {
            // The mover reports progress as a value for the bar and updates the saved install
            // directory itself.
            await new GameMover(paths, settings).MoveAsync(folder, new Progress<double>(value => MoveBar.Value = value));
            SettingsText.Text = "The game is now in " + folder + ".";
            LauncherSound.Play(SoundCue.Success);
        }
        catch (LauncherException error)
        {
            SettingsText.Text = error.Message;
            LauncherSound.Play(SoundCue.Error);
        }
        finally
        {
            moving = false;
            MoveButton.IsEnabled = RepairButton.IsEnabled = true;
            Show(MoveBar, false);
            // The folder line is reread from the settings, so it shows wherever the game ended up,
            // moved or not.
            FolderText.Text = settings.InstallDirectory;
            ShowGame();
        }
    }

    async void RepairClicked(object sender, RoutedEventArgs args)
    {
        if (moving || playing || installing is not null)
            return;
        if (!GameInstaller.HasInstall(settings.InstallDirectory))
        {
            SettingsText.Text = "The game is not installed yet.";
            return;
        }
        // The repair shows its progress in the main window.
        Show(SettingsOverlay, false);
        // Repair uses the known release, asking for it if needed; with none the reason is already
        // shown by ReleaseAsync.
        if ((release ?? await ReleaseAsync()) is { } manifest)
            await InstallAsync(manifest, true);
    }

    /// <summary>Finishes or undoes a move that an earlier run left unfinished.</summary>
    async Task FinishMoveAsync()
    {
        var mover = new GameMover(paths, settings);
        // The mover reports a pending move left by an earlier run; without one the start goes on
        // at once.
        if (mover.Pending is null)
            return;
        moving = true;
        Show(InstallPanel, true);
        // A move cannot be paused, so the pause button stays hidden while it recovers.
        Show(PauseButton, false);
        (InstallTitleText.Text, InstallDetailText.Text) = ("Finishing the move of the game", "");
        await mover.RecoverAsync(new Progress<double>(value => InstallBar.Value = value));
        (InstallTitleText.Text, InstallDetailText.Text) = ("The game is in " + settings.InstallDirectory + ".", "");
        moving = false;
    }

    // ---------- private servers

    async void PrivateClicked(object sender, RoutedEventArgs args)
    {
        // The overlay opens empty at once and fills when the website answers.
        PrivateText.Text = "";
        PrivateList.Children.Clear();
        Show(CreatePanel, false);
        Show(PrivateOverlay, true);
        await OverlayCallAsync(PrivateOverlay, PrivateText, async session =>
        {
            var overview = await api.GetPrivateServersAsync(session);
            if (!overview.Available)
            {
                PrivateText.Text = "Private servers are unavailable right now.";
                return;
            }
            // A build the website names no version for cannot be started.
            BuildBox.Items.Clear();
            // Each build is paired with its display name and the version the website reports for
            // it.
            foreach (var (build, name, buildVersion) in new[] { (GameInstaller.CurrentBuild, "Live", overview.CurrentVersion), (GameInstaller.StagingBuild, "Staging", overview.StagingVersion) })
            {
                if (!string.IsNullOrEmpty(buildVersion))
                    BuildBox.Items.Add(new ComboBoxItem { Content = name + " " + buildVersion, Tag = build });
            }
            BuildBox.SelectedIndex = 0;
            // The create form appears only when the account may create and at least one build has
            // a version.
            Show(CreatePanel, overview.CanCreate && BuildBox.Items.Count > 0);
            foreach (var server in overview.Servers)
                PrivateList.Children.Add(ServerRow(server));
            if (overview.Servers.Count == 0)
                PrivateText.Text = "No private servers yet.";
        });
    }

    /// <summary>Runs a call of an overlay: its refusal shows in the overlay's line, and an expired session signs out.</summary>
    async Task OverlayCallAsync(UIElement overlay, TextBlock line, Func<string, Task> call)
    {
        // Signed out, no call is made.
        if (token is null)
            return;
        try
        {
            await call(token);
        }
        catch (SessionExpiredException error)
        {
            // An expired session closes the overlay before signing out, so the sign-in form is not
            // left behind it.
            Show(overlay, false);
            SignedOut(error.Message);
        }
        catch (LauncherException error)
        {
            line.Text = error.Message;
            LauncherSound.Play(SoundCue.Error);
        }
    }

    FrameworkElement ServerRow(PrivateServerInfo server)
    {
        // The row's tag holds the server id, which ControlAsync uses to find and replace this row.
        var row = new StackPanel { Tag = server.Id, Margin = new Thickness(0, 0, 0, 14) };
        row.Children.Add(new TextBlock
        {
            Text = (server.Code ?? "No code") + " · " + (server.Map == PrivateMaps.Lands ? "The Lands" : "The Garth") + " · " + server.Build + " " + server.Version + " · " + server.State,
            FontWeight = FontWeights.SemiBold,
        });
        row.Children.Add(new TextBlock
        {
            Text = server.Players + " playing · " + (server.Locked ? "locked" : "open") + (server.CreatorName.Length > 0 ? " · made by " + server.CreatorName : ""),
        });
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Only servers with a code can be joined from the list.
        if (server.Code is { } code)
            actions.Children.Add(RowButton("JOIN", () => JoinPrivateAsync(code)));
        if (server.Mine)
        {
            // The label and the new lock state are fixed when the row is built; each call replaces
            // the row, so they match the server's latest state.
            actions.Children.Add(RowButton(server.Locked ? "UNLOCK" : "LOCK", () => ControlAsync(session => api.LockPrivateServerAsync(session, server.Id, !server.Locked))));
            actions.Children.Add(RowButton("CLOSE SERVER", () => ControlAsync(session => api.ClosePrivateServerAsync(session, server.Id))));
            // Members already kicked get no kick button.
            foreach (var member in server.Members.Where(member => !member.Kicked))
                actions.Children.Add(RowButton("KICK " + member.Username, () => ControlAsync(session => api.KickFromPrivateServerAsync(session, server.Id, member.AccountId))));
        }
        row.Children.Add(actions);
        return row;
    }

    static Button RowButton(string text, Func<Task> action)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6) };
        // The click awaits the action, so a second click during it simply starts another call.
        button.Click += async (_, _) => await action();
        return button;
    }

    async void CreateClicked(object sender, RoutedEventArgs args)
    {
        // Both the build and the map need a selection with a string tag; otherwise nothing is
        // created.
        if ((BuildBox.SelectedItem as ComboBoxItem)?.Tag is string build && (MapBox.SelectedItem as ComboBoxItem)?.Tag is string map)
            await ControlAsync(session => api.CreatePrivateServerAsync(session, build, map));
    }

    /// <summary>Runs a call on a private server and shows the server it returns in place of the old row.</summary>
    Task ControlAsync(Func<string, Task<PrivateServerInfo>> call) => OverlayCallAsync(PrivateOverlay, PrivateText, async session =>
    {
        var server = await call(session);
        var old = PrivateList.Children.OfType<FrameworkElement>().FirstOrDefault(row => Equals(row.Tag, server.Id));
        // A server with no row yet, such as one just created, is put at the top; an existing row
        // is replaced in place.
        var at = old is null ? 0 : PrivateList.Children.IndexOf(old);
        if (old is not null)
            PrivateList.Children.Remove(old);
        PrivateList.Children.Insert(at, ServerRow(server));
        PrivateText.Text = "";
    });

    async void JoinCodeClicked(object sender, RoutedEventArgs args) => await JoinPrivateAsync(JoinCodeBox.Text);

    /// <summary>The play flow's private join: the window shows the game, any install first, and any refusal.</summary>
    async Task JoinPrivateAsync(string code)
    {
        // The refusal shows in the private overlay, since that is where the join was asked.
        if (playing || moving || installing is not null)
        {
            PrivateText.Text = "Close the game and pause the download, then join.";
            return;
        }
        // The overlay closes so the play messages in the main window are seen.
        Show(PrivateOverlay, false);
        await PlayAsync(session => JoinAsync(session, code));
    }

    // ---------- store

    async void StoreClicked(object sender, RoutedEventArgs args)
    {
        StoreText.Text = "";
        Show(ConfirmPanel, false);
        Show(AgePanel, false);
        Show(StoreOverlay, true);
        await StoreCallAsync(async session =>
        {
            // The catalog needs no session, while both wallets belong to the signed-in account.
            catalog = await api.GetStoreCatalogAsync();
            wallet = await api.GetStoreWalletAsync(session);
            var sheckles = await api.GetSheckleWalletAsync(session);
            SheckleText.Text = StoreNames.SheckleAmount(sheckles.Sheckles) + " · " + StoreNames.SheckleAmount(sheckles.WeekLeft) + " left this week"
                + (sheckles.ResetsAt is { } reset ? " · resets " + reset.ToLocalTime().ToString("g") : "");
            ShowStore();
        });
    }

    Task StoreCallAsync(Func<string, Task> call) => OverlayCallAsync(StoreOverlay, StoreText, call);

    void ShowStore()
    {
        if (catalog is null || wallet is null)
            return;
        // Held Gold and a locked wallet are only mentioned when present.
        GoldText.Text = StoreNames.GoldAmount(wallet.Gold) + (wallet.HeldGold > 0 ? " · " + StoreNames.GoldAmount(wallet.HeldGold) + " held" : "")
            + (wallet.Locked ? " · Your wallet is locked, so nothing can be bought." : "");
        WeekText.Text = catalog.ThisWeek is { } week
            ? StoreCopy.Until(week.EndsAt) + (week.PercentOff > 0 ? " · " + week.PercentOff + "% off this week" : "")
            : "";
        StoreList.Children.Clear();
        var now = DateTimeOffset.UtcNow;
        // The spotlight is at most one row; an empty list keeps its title from appearing.
        Shelf("SPOTLIGHT", StoreShelf.Spotlight(catalog, wallet, now) is { } spotlight ? [spotlight] : []);
        Shelf("THIS WEEK'S SALE", StoreShelf.Sale(catalog, wallet));
        Shelf("OFFERS", StoreShelf.Offers(catalog, wallet, now));
        if (catalog.Packs.Count > 0)
            StoreList.Children.Add(ShelfTitle(StoreNames.Gold.ToUpperInvariant()));
        foreach (var pack in catalog.Packs)
        {
            // A pack with a bonus is named with both amounts, its base Gold first.
            var name = StoreNames.GoldAmount(pack.Gold) + (pack.Bonus > 0 ? " + " + StoreNames.GoldAmount(pack.Bonus) + " bonus" : "");
            StoreList.Children.Add(StoreLine(name + " · " + StoreNames.Dollars(pack.PriceCents), BuyButton(() => BuyPackAsync(pack))));
        }
        if (StoreShelf.Gift(catalog, wallet) is { } gift)
        {
            StoreList.Children.Add(ShelfTitle("GIFT"));
            StoreList.Children.Add(StoreLine(gift.Name + " · " + gift.State + (gift.EndsAt is { } end ? " · " + StoreCopy.Until(end) : ""),
                gift.CanClaim ? RowButton("CLAIM", ClaimAsync) : null));
        }
    }

    void Shelf(string title, IReadOnlyList<StoreRow> rows)
    {
        // Shelves with no rows leave out their title too.
        if (rows.Count > 0)
            StoreList.Children.Add(ShelfTitle(title));
        foreach (var row in rows)
        {
            // The old price is shown only when it is higher than the current one, so a sale reads
            // as the new price with the old one in brackets.
            var price = StoreNames.GoldAmount(row.Price) + (row.Was > row.Price ? " (was " + StoreNames.GoldAmount(row.Was.Value) + ")" : "");
            StoreList.Children.Add(StoreLine(row.Name + " · " + row.Detail + " · " + price,
                row.Owned ? new TextBlock { Text = "OWNED", VerticalAlignment = VerticalAlignment.Center } : BuyButton(() => QuoteAsync(row))));
        }
    }

    static TextBlock ShelfTitle(string title) => new() { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };

    // A locked wallet buys nothing.
    Button BuyButton(Func<Task> buy)
    {
        var button = RowButton("BUY", buy);
        // True unless a wallet is known and locked, so before the wallet loads the button stays
        // enabled.
        button.IsEnabled = wallet is not { Locked: true };
        return button;
    }

    static FrameworkElement StoreLine(string text, FrameworkElement? action)
    {
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        if (action is not null)
        {
            // The action is added first and docked right, so the text added last fills the
            // remaining width.
            DockPanel.SetDock(action, Dock.Right);
            line.Children.Add(action);
        }
        line.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return line;
    }

    Task QuoteAsync(StoreRow row) => StoreCallAsync(async session =>
    {
        var quote = await api.QuoteAsync(session, row.OfferId);
        // The quote is kept so CONFIRM buys exactly the quoted offer at the quoted price.
        confirming = quote;
        ConfirmText.Text = "Buy " + row.Name + " for " + StoreNames.GoldAmount(quote.Price) + "?";
        Show(ConfirmPanel, true);
        StoreText.Text = "";
    });

    void CancelBuyClicked(object sender, RoutedEventArgs args)
    {
        confirming = null;
        Show(ConfirmPanel, false);
    }

    async void ConfirmClicked(object sender, RoutedEventArgs args)
    {
        if (confirming is not { } quote)
            return;
        // The quote is cleared before the call, so a second click cannot buy it twice.
        confirming = null;
        Show(ConfirmPanel, false);
        await StoreCallAsync(async session =>
        {
            try
            {
                // The purchase is sent with the tracker's operation for this offer and price,
                // alongside the same offer and price.
                var purchase = await api.PurchaseAsync(session, purchases.Operation(quote.OfferId, quote.Price), quote.OfferId, quote.Price);
                // The operation is finished only after success or a final refusal; other failures
                // leave it for a retry.
                purchases.Finish();
                wallet = purchase.Wallet;
                ShowStore();
                StoreText.Text = "Bought " + catalog!.NameOf(purchase.OfferId) + ".";
                LauncherSound.Play(SoundCue.Purchase);
            }
            catch (StoreException error) when (error.Final)
            {
                // A refusal is final. Anything else may have gone through, so a retry repeats the operation.
                purchases.Finish();
                throw;
            }
        });
    }

    async Task BuyPackAsync(StorePack pack)
    {
        // An unknown wallet is treated like an unchecked one and asks for the birth date too.
        if (wallet is not { AgeChecked: true })
        {
            agePack = pack;
            BirthBox.Text = "";
            Show(AgePanel, true);
            StoreText.Text = "Gold packs need your birth date first.";
            return;
        }
        await CheckoutAsync(pack);
    }

    async void AgeClicked(object sender, RoutedEventArgs args)
    {
        if (agePack is not { } pack)
            return;
        // The text is parsed relative to today; any text that does not parse leaves the panel open
        // with an example of the expected form.
        if (StoreCopy.ParseBirthDate(BirthBox.Text, DateOnly.FromDateTime(DateTime.Today)) is not { } birthDate)
        {
            StoreText.Text = "Write your birth date like 1990-01-31.";
            return;
        }
        await StoreCallAsync(async session =>
        {
            // A refusal keeps the pack waiting and the panel open.
            if (!await api.ConfirmAgeAsync(session, birthDate))
            {
                StoreText.Text = "Gold packs are not available for this account.";
                return;
            }
            agePack = null;
            // The local wallet is marked as checked instead of being fetched again, so the
            // checkout below proceeds.
            wallet = wallet! with { AgeChecked = true };
            Show(AgePanel, false);
            await CheckoutAsync(pack);
        });
    }

    /// <summary>Pays for a Gold pack in the browser and follows the order while the store is open.</summary>
    Task CheckoutAsync(StorePack pack) => StoreCallAsync(async session =>
    {
        var checkout = await api.StartCheckoutAsync(session, pack.Id);
        Open(checkout.Url);
        var order = await api.GetStoreOrderAsync(session, checkout.OrderId);
        // The order is asked for every five seconds while it waits or is in review and the store
        // overlay stays open.
        while (order.Progress is OrderProgress.Waiting or OrderProgress.Review && StoreOverlay.Visibility == Visibility.Visible)
        {
            StoreText.Text = order.Progress == OrderProgress.Review ? "Your payment is in review." : "Finish the payment in your browser.";
            await Task.Delay(TimeSpan.FromSeconds(5));
            // A store closed or a session ended meanwhile stops following the order.
            if (StoreOverlay.Visibility != Visibility.Visible || token != session)
                return;
            order = await api.GetStoreOrderAsync(session, checkout.OrderId);
        }
        if (order.Progress == OrderProgress.Paid)
        {
            // The wallet is fetched again after payment so the new Gold shows.
            wallet = await api.GetStoreWalletAsync(session);
            ShowStore();
            StoreText.Text = StoreNames.GoldAmount(order.Gold) + " added.";
            LauncherSound.Play(SoundCue.Purchase);
        }
        else if (order.Progress == OrderProgress.Ended)
            StoreText.Text = "The order ended without a payment.";
    });

    Task ClaimAsync() => StoreCallAsync(async session =>
    {
        var claim = await api.ClaimGiftAsync(session);
        wallet = claim.Wallet;
        ShowStore();
        // The catalog was loaded before the claim button existed, so the name lookup relies on it.
        StoreText.Text = "Claimed " + catalog!.NameOf(claim.ItemId) + ".";
        LauncherSound.Play(SoundCue.Success);
    });

    async void RedeemClicked(object sender, RoutedEventArgs args) => await StoreCallAsync(async session =>
    {
        var redeemed = await api.RedeemCodeAsync(session, GiftCodeBox.Text);
        GiftCodeBox.Clear();
        wallet = redeemed.Wallet;
        ShowStore();
        IEnumerable<string> gold = redeemed.Gold > 0 ? [StoreNames.GoldAmount(redeemed.Gold)] : [];
        // Gold comes first, then item names; an item the catalog does not name shows its raw id.
        var got = string.Join(", ", gold.Concat(redeemed.Items.Select(item => catalog?.NameOf(item) ?? item)));
        // With nothing received the message ends after the code's label.
        StoreText.Text = "Redeemed " + redeemed.Label + (got.Length > 0 ? ": " + got : "") + ".";
        LauncherSound.Play(SoundCue.Success);
    });

    // ---------- launcher self-update

    async Task CheckLauncherAsync()
    {
        // Only a copy that may replace itself looks for a newer one.
        if (LauncherUpdater.SelfPath is null)
            return;
        try
        {
            var release = await api.GetLauncherReleaseAsync();
            using var updater = new LauncherUpdater();
            // The notice appears only when a release exists and the download reports true.
            if (release is null || !await updater.DownloadAsync(release, version))
                return;
            // Three parts of the version are shown, for example 1.4.2.
            UpdateText.Text = "ZenreLio " + release.Version.ToString(3) + " is ready. Restart to use it.";
            Show(UpdateNotice, true);
            LauncherSound.Play(SoundCue.Info);
        }
        catch (LauncherException)
        {
            // The next start looks again.
        }
    }

    void RestartClicked(object sender, RoutedEventArgs args)
    {
        // The new start swaps the downloaded copy in before any window opens.
        var self = LauncherUpdater.SelfPath;
        try
        {
            if (self is not null)
                Process.Start(new ProcessStartInfo(self) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(self)! })?.Dispose();
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            UpdateText.Text = "ZenreLio could not restart. Close it and open it again.";
            return;
        }
        // The window shuts down only after the new process started; a failed start keeps it open
        // with a message.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Collapsed rather than hidden, so a hidden element takes no room in the layout.
    /// </summary>
    static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    void MinimizeClicked(object sender, RoutedEventArgs args) => WindowState = WindowState.Minimized;
    void CloseClicked(object sender, RoutedEventArgs args) => Close();
}

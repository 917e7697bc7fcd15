using System.Windows;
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

    public MainWindow()
    {
        InitializeComponent();
        settings = new LauncherSettings(paths.DataDirectory);
        Loaded += LoadedWindow;
        Closed += (_, _) => api.Dispose();

        // The caption names the scene behind the window and follows each crossfade.
        SceneText.Text = Backdrop.Caption;
        Backdrop.SceneChanged += caption => SceneText.Text = caption;

        LauncherSound.Configure(settings.SoundEnabled, settings.SoundVolume);
        UiSound.Install();
    }

    void LoadedWindow(object sender, RoutedEventArgs args)
    {
        Motion.Reveal(Stage, 120);
        LauncherSound.Warm();
        LauncherSound.Play(SoundCue.Open);
    }

    void MinimizeClicked(object sender, RoutedEventArgs args) => WindowState = WindowState.Minimized;
    void CloseClicked(object sender, RoutedEventArgs args) => Close();
}

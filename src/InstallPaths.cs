/*
 * Resolves where the launcher installs itself, where its shortcuts go, and which registry
 * uninstall key it uses. These come from the user's shell folders or, when ZENRELIO_TEST_HOME is
 * set, from a sandbox under that directory. Current is computed once when the type initializes, so
 * the variable must be set before anything reads it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenreLio.Launcher;

public sealed record InstallPaths(string Root, string Desktop, string StartMenu, string TaskbarPins, string UninstallKey)
{
    public const string DisplayName = "ZenreLio";
    public const string ExecutableName = "ZenreLio.exe";
    public const string ShortcutName = "ZenreLio.lnk";
    public const string OldExecutableName = "ZenreLioLauncher.exe";
    public const string TestHomeVariable = "ZENRELIO_TEST_HOME";
    private const string WindowsUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenreLio";
    public static InstallPaths Current { get; } = FromEnvironment();
    public string Executable => Path.Combine(Root, ExecutableName);
    public string DataDirectory => Path.Combine(Root, "Launcher");
    public string GameDirectory => Path.Combine(Root, "Game");
    public string OldExecutable => Path.Combine(Root, OldExecutableName);
    public static InstallPaths ForTest(string home)
    {
        home = Path.GetFullPath(home);
        // The key suffix is the first 12 hex digits of SHA-256 over the lowercased full path.
        // Differently cased spellings of one home therefore share a key, while separate homes
        // normally get separate keys.
        var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(home.ToLowerInvariant())))[..12];
        return new(
            Path.Combine(home, DisplayName),
            Path.Combine(home, "Desktop"),
            Path.Combine(home, "Start Menu", "Programs"),
            Path.Combine(home, "TaskBar"),
            @"Software\ZenreLioTest\" + id);
    }
    private static InstallPaths FromEnvironment()
    {
        var testHome = Environment.GetEnvironmentVariable(TestHomeVariable);
        if (!string.IsNullOrWhiteSpace(testHome)) return ForTest(testHome);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DisplayName),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Path.Combine([roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"]),
            WindowsUninstallKey);
    }
}
public sealed class InstallException(string message) : Exception(message);

/*
 * Plain enums that name the states, stages and kinds of work the launcher passes between its
 * parts; they hold no logic, and their members number from zero in declaration order.
 */
namespace ZenreLio.Launcher;

// Small value types shared across the launcher.

public enum AccountAccess
{
    /// <summary>
    /// Being zero, Unknown is the value any unset AccountAccess field holds.
    /// </summary>
    Unknown,
    Allowed,
    Pending,
    Denied
}

public enum PlayBlock
{
    None,
    Pending,
    Denied,
    Updating
}

public enum OrderProgress
{
    Waiting,
    Review,
    Paid,
    Ended
}

public enum RegionState
{
    Offline,
    Online,
    Updating
}

public enum GameExitKind
{
    Normal,
    Updated,
    Maintenance,
    PrivateJoin,
    ServerSwap
}

public enum InstallKind
{
    Install,
    Update,
    Repair
}

public enum InstallStage
{
    Checking,
    Comparing,
    Downloading,
    Installing
}

public enum SetupMode
{
    /// <summary>
    /// These values sit one below the StartMode members of the same name (Setup is 0 here, 1
    /// there), so a numeric cast between the two enums does not keep the name.
    /// </summary>
    Setup,
    Migrate,
    Uninstall
}

public enum StartMode
{
    Normal,
    Setup,
    Migrate,
    Uninstall
}

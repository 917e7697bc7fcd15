/*
 * Maps the game's exit code to a kind the launcher can act on. Codes 75 to 78 have meanings, and
 * every other code, including 0, is Normal.
 */
namespace ZenreLio.Launcher;

public static class GameExit
{
    public const int UpdatedCode = 75;
    public const int MaintenanceCode = 76;
    public const int PrivateJoinCode = 77;
    public const int ServerSwapCode = 78;
    public static GameExitKind Classify(int code) => code switch
    {
        UpdatedCode => GameExitKind.Updated,
        MaintenanceCode => GameExitKind.Maintenance,
        PrivateJoinCode => GameExitKind.PrivateJoin,
        ServerSwapCode => GameExitKind.ServerSwap,
        _ => GameExitKind.Normal
    };
}

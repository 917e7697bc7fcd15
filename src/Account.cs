/*
 * Turns loosely formatted strings into access states and roles, and decides what, if anything,
 * keeps an account from playing.
 */
namespace ZenreLio.Launcher;

public sealed record AccountUser(string Username, string Role, AccountAccess Access)
{
    /// <summary>
    /// Compares exactly, so it relies on the lowercase roles that ParseRole produces.
    /// </summary>
    public bool IsStaff => Role is "admin" or "owner";
}

public sealed record AccountSession(string Token, AccountUser User);

public static class AccessRules
{
    /// <summary>
    /// Input is trimmed and lowercased first; null or any unrecognised text yields Unknown.
    /// </summary>
    public static AccountAccess Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "allowed" => AccountAccess.Allowed,
        "pending" => AccountAccess.Pending,
        "denied" => AccountAccess.Denied,
        _ => AccountAccess.Unknown,
    };

    /// <summary>
    /// Anything other than owner or admin, including null, falls back to player.
    /// </summary>
    public static string ParseRole(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "owner" => "owner",
        "admin" => "admin",
        _ => "player",
    };

    public static AccountAccess FromTicketDetail(string? detail) => detail?.Trim().ToLowerInvariant() switch
    {
        "access pending" => AccountAccess.Pending,
        "access denied" => AccountAccess.Denied,
        _ => AccountAccess.Unknown,
    };

    /// <summary>
    /// Access blocks win over the region: a Denied account in an Updating region gets Denied, and a
    /// null region never blocks.
    /// </summary>
    public static PlayBlock CheckPlay(AccountAccess access, RegionState? region) => access switch
    {
        AccountAccess.Pending => PlayBlock.Pending,
        AccountAccess.Denied => PlayBlock.Denied,
        _ when region == RegionState.Updating => PlayBlock.Updating,
        _ => PlayBlock.None,
    };
}

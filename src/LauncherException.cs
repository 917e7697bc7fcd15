/*
 * Launcher error types; AccessException also carries the account access state behind the failure.
 */
namespace ZenreLio.Launcher;

public class LauncherException(string message) : Exception(message);

public sealed class AccessException(AccountAccess access, string message) : LauncherException(message)
{
    public AccountAccess Access { get; } = access;
}

public sealed class SessionExpiredException(string message) : LauncherException(message);

using System.Text.RegularExpressions;

namespace ZenreLio.Launcher;

public static partial class StoreIds
{
    /// <summary>Catalog, offer and pack ids: lower-case letters, digits, '.', '_' and '-', at most 64 as Optional reads them.</summary>
    [GeneratedRegex("^[a-z0-9._-]{1,64}$")]
    public static partial Regex Offer();

    /// <summary>An order id goes into a URL path, so it holds only letters, digits, '_' and '-'.</summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    public static partial Regex Order();
}

namespace ZenreLio.Launcher;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// The currency names used across the store UI.
/// </summary>
public static class StoreNames
{
    /// <summary>Gold, the in-game currency.</summary>
    public const string Gold = "Gold";

    /// <summary>Sheckle.</summary>
    public const string Sheckle = "Sheckle";

    /// <summary>Sheckles.</summary>
    public const string Sheckles = "Sheckles";

    /// <summary>
    /// A count with its number grouping, out of the kind a global decimal separator
    /// takes.
    /// </summary>
    public static string Number(long count) =>
        count.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A number of Gold as the store prints it.
    /// </summary>
    public static string GoldAmount(long count) => Number(count) + " " + Gold;

    /// <summary>
    /// A number of Sheckles as the store prints it, named for a count of one or many.
    /// </summary>
    public static string SheckleAmount(long count) =>
        Number(count) + " " + (count == 1 ? Sheckle : Sheckles);

    /// <summary>
    /// An amount of cents as the dollar price the store charges.
    /// </summary>
    public static string Dollars(long cents) =>
        "$" + (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>
/// One row of the store's hero bundle table.
/// </summary>
/// <param name="Id">The item the row sells.</param>
/// <param name="Name">The name the row prints under.</param>
/// <param name="Slot">The hero slot the item fills.</param>
/// <param name="Price">The price in Sheckles.</param>
/// <param name="Exclusive">
/// Whether the item ships from the store alone.
/// </param>
/// <param name="Window">Whether the item is on sale now.</param>
public sealed record StoreItem(
    string Id,
    string Name,
    string Slot,
    long Price,
    bool Exclusive,
    StoreWindow Window);

/// <summary>
/// One row of the store's package table.
/// </summary>
/// <param name="Id">The offer's stable name.</param>
/// <param name="Name">The name the offer sells under.</param>
/// <param name="Items">The items the offer grants.</param>
/// <param name="Price">The price in Sheckles.</param>
/// <param name="IsBundle">False for the single-item offers.</param>
/// <param name="OnlyIn">Whether only one store lists the offer.</param>
/// <param name="Window">Whether the offer is on sale now.</param>
public sealed record StoreOffer(
    string Id,
    string Name,
    IReadOnlyList<string> Items,
    long Price,
    bool IsBundle,
    bool OnlyIn,
    StoreWindow Window);

/// <summary>
/// A paid Gold pack.
/// </summary>
/// <param name="Id">The pack's stable name.</param>
/// <param name="Gold">The Gold the pack grants.</param>
/// <param name="Bonus">The Gold added over the base rate.</param>
/// <param name="PriceCents">The dollar price, in cents.</param>
public sealed record StorePack(string Id, long Gold, long Bonus, long PriceCents);

/// <summary>
/// One entry of the recommended-sale list.
/// </summary>
/// <param name="Id">The offer on sale.</param>
/// <param name="Price">The discounted Sheckle price.</param>
/// <param name="Was">The full Sheckle price crossed out beside it.</param>
public sealed record StoreSale(string Id, long Price, long Was);

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenreLio.Launcher;

/// <summary>
/// What goes on each shelf.
/// </summary>
public sealed record StoreRow(
    string OfferId,
    string Name,
    string Detail,
    long Price,
    long? Was,
    bool Owned,
    IReadOnlyList<string> Items);

public sealed record StoreGift(string ItemId, string Name, string State, DateTimeOffset? EndsAt)
{
    public bool CanClaim => State == "open";
}

public static class StoreShelf
{
    // Owned and held never leave the shelf: holding a copy is no reason to stop seeing what it costs.
    public static HashSet<string> Have(StoreWallet? wallet)
        => wallet is null ? [] : [.. wallet.Owned, .. wallet.Held];

    /// <summary>The week's featured bundle, or <c>null</c>.</summary>
    public static StoreRow? Spotlight(StoreCatalog catalog, StoreWallet? wallet, DateTimeOffset now)
    {
        var offer = catalog.ThisWeek?.Spotlight is { } id ? catalog.Offer(id) : null;
        return offer is not null && !offer.OnlyIn && offer.Window.IsOpen(now) ? OfferRow(offer, Have(wallet)) : null;
    }

    /// <summary>Bundles, then sets, minus anything on a past or future schedule and minus the featured one.</summary>
    public static IReadOnlyList<StoreRow> Offers(StoreCatalog catalog, StoreWallet? wallet, DateTimeOffset now)
    {
        var have = Have(wallet);
        // The featured id comes from the same open-window and OnlyIn checks, so a featured bundle
        // that is closed or OnlyIn is not shown as featured, and also stays off the main list.
        var spotlight = Spotlight(catalog, wallet, now)?.OfferId;
        var rows = new List<StoreRow>();
        foreach (StoreOffer offer in catalog.Bundles.Concat(catalog.Sets))
            if (!offer.OnlyIn && offer.Window.IsOpen(now) && offer.Id != spotlight) rows.Add(OfferRow(offer, have));
        return rows;
    }

    /// <summary>The week's sale items, each shown at its sale price with what it was.</summary>
    public static IReadOnlyList<StoreRow> Sale(StoreCatalog catalog, StoreWallet? wallet)
    {
        var week = catalog.ThisWeek;
        var have = Have(wallet);
        var rows = new List<StoreRow>();
        if (week is null) return rows;
        foreach (StoreSale sale in week.Sale)
        {
            StoreItem? item = catalog.Item(sale.Id);
            // Sale entries whose item is not in the catalog are skipped.
            if (item is null) continue;
            // The percent tag is added only when PercentOff is above zero; zero or a negative
            // value leaves just the slot text.
            string detail = StoreCopy.Slot(item.Slot) + (week.PercentOff > 0 ? $" · {week.PercentOff}% off" : "");
            // The former price shown is capped at the item's list price, so a sale entry of 900 on
            // an item listed at 800 shows 800.
            rows.Add(new StoreRow(item.Id, item.Name, detail, sale.Price, Math.Min(sale.Was, item.Price), have.Contains(item.Id), [item.Id]));
        }
        return rows;
    }

    /// <summary>
    /// A gift is shown only when both the item and its state are non-empty.
    /// </summary>
    public static StoreGift? Gift(StoreCatalog catalog, StoreWallet? wallet)
        => wallet is not null && wallet.GiftItem.Length > 0 && wallet.GiftState.Length > 0
            ? new StoreGift(wallet.GiftItem, catalog.NameOf(wallet.GiftItem), wallet.GiftState, wallet.GiftEndsAt)
            : null;

    private static StoreRow OfferRow(StoreOffer offer, HashSet<string> have)
    {
        // Each item of the offer that is in the owned-or-held set counts once; for an offer with 5
        // items where 2 are owned, mine is 2.
        int mine = offer.Items.Count(have.Contains);
        string detail = offer.Items.Count == 1 ? "1 piece" : $"{offer.Items.Count} pieces";
        if (mine > 0 && mine < offer.Items.Count) detail += $" · you own {mine}";
        // An offer with no items never counts as owned, because otherwise 0 == 0 would mark every
        // empty offer as owned.
        return new StoreRow(offer.Id, offer.Name, detail, offer.Price, null, offer.Items.Count > 0 && mine == offer.Items.Count, offer.Items);
    }
}

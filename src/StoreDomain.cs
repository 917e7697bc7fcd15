// Immutable records for the premium-store client.

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenreLio.Launcher;

public sealed record StoreWeek(long Number, DateTimeOffset StartsAt, DateTimeOffset EndsAt, string Spotlight, int PercentOff, IReadOnlyList<StoreSale> Sale, string Gift);

public sealed record StoreCatalog(IReadOnlyList<StoreItem> Items, IReadOnlyList<StoreOffer> Sets, IReadOnlyList<StoreOffer> Bundles, IReadOnlyList<StorePack> Packs, StoreWeek ThisWeek)
{
    /// <summary>
    /// Returns the first item whose id matches exactly (case-sensitive, ordinal string equality),
    /// or null when none does.
    /// </summary>
    public StoreItem? Item(string id) => Items.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Sets are searched before Bundles, so if both share an id the set wins; null when neither
    /// matches.
    /// </summary>
    public StoreOffer? Offer(string id) => Sets.Concat(Bundles).FirstOrDefault(offer => offer.Id == id);

    /// <summary>
    /// Tries items first, then offers, and falls back to the id itself when neither lookup finds a
    /// match.
    /// </summary>
    public string NameOf(string id) => Item(id)?.Name ?? Offer(id)?.Name ?? id;
}

public sealed record StoreWallet(long Gold, long HeldGold, IReadOnlyList<string> Owned, IReadOnlyList<string> Held, bool Locked, bool AgeChecked, string? GiftItem, string GiftState, DateTimeOffset? GiftEndsAt);

public sealed record SheckleWallet(long Sheckles, long WeekLeft, DateTimeOffset? ResetsAt);

public sealed record StoreCheckout(string OrderId, Uri Url);

using System.Collections.Generic;

namespace ZenreLio.Launcher;

public sealed record StoreRedeem(string Label, IReadOnlyList<string> Items, long Gold, StoreWallet Wallet);

namespace ZenreLio.Launcher;

public sealed record StoreClaim(string ItemId, StoreWallet Wallet);

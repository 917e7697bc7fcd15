using System;
using System.Collections.Generic;

namespace ZenreLio.Launcher;

public sealed record StorePurchase(
    Guid OperationId,
    string OfferId,
    long Price,
    IReadOnlyList<string> Items,
    bool Replayed,
    StoreWallet Wallet);

using System.Collections.Generic;

namespace ZenreLio.Launcher;

public sealed record StoreQuote(string OfferId, long Price, IReadOnlyList<string> Items);

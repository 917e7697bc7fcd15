/*
 * Holds one news entry as an immutable record compared by value.
 */
using System;

namespace ZenreLio.Launcher;

public sealed record NewsItem(
    string Tag,
    string Title,
    string Summary,
    DateOnly Date,
    Uri Link);

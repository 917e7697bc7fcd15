namespace ZenreLio.Launcher;

public sealed record StoreOrder(string OrderId, string Status, long Gold)
{
    public OrderProgress Progress => Status switch
    {
        "paid" => OrderProgress.Paid,
        "review" => OrderProgress.Review,
        "creating" or "open" or "pending_payment" => OrderProgress.Waiting,
        _ => OrderProgress.Ended,
    };
}

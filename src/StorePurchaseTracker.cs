using System;

namespace ZenreLio.Launcher;

/// One operation id per offer and price at a time. Asking again for the same
/// offer and price repeats the id; a different offer or a changed price
/// begins another.
public sealed class StorePurchaseTracker
{
    private string offerId;
    private long price;
    private Guid operation;

    public Guid Operation(string offer, long expectedPrice)
    {
        if (operation == Guid.Empty || offerId != offer || price != expectedPrice)
        {
            operation = Guid.NewGuid();
            offerId = offer;
            price = expectedPrice;
        }
        return operation;
    }

    public void Finish()
    {
        operation = Guid.Empty;
        offerId = null;
        price = 0;
    }
}

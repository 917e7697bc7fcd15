using System.Net;

namespace ZenreLio.Launcher.Tests;

public class StoreApiTests
{
    [Fact]
    public async Task TheCatalogKeepsOnlyUsableEntries()
    {
        var body = new
        {
            items = new object[] { new { id = "blade.frost", name = "Frost Blade", slot = "weapon.sword", price = 800 }, new { id = "Bad Id", price = 5 }, new { id = "free", price = 0 } },
            sets = new[] { new { id = "set.a", name = "Set A", items = new[] { "blade.frost" }, price = 1200 } },
            packs = new object[] { new { id = "pack.small", tapers = 500, bonus = 50, price = 499 }, new { id = "pack.empty", tapers = 0, price = 100 } },
            thisWeek = new { week = 50, endsAt = 1_900_000_000, spotlight = "set.a", percentOff = 150, sale = new[] { new { id = "blade.frost", price = 600, was = 500 } } },
        };
        using var api = new WebsiteApi(new StubHandler(_ => StubHandler.Json(body)));

        var catalog = await api.GetStoreCatalogAsync();

        Assert.Equal(["blade.frost"], catalog.Items.Select(item => item.Id));
        Assert.Equal([new StorePack("pack.small", 500, 50, 499)], catalog.Packs);
        Assert.Equal(100, catalog.ThisWeek.PercentOff);
        Assert.Equal(catalog.ThisWeek.EndsAt, catalog.ThisWeek.StartsAt);
        // What it was is never below the sale price.
        Assert.Equal(new StoreSale("blade.frost", 600, 600), catalog.ThisWeek.Sale.Single());
        Assert.Null(WebsiteApi.ParseCatalog("""{"items":[],"thisWeek":{"week":1}}""").ThisWeek);
    }

    [Fact]
    public async Task ARefusalCarriesItsStatusPriceAndGold()
    {
        var response = () => StubHandler.Json(new { code = "funds", detail = "not enough gold", price = 500, tapers = 120 }, HttpStatusCode.Conflict);
        using var api = new WebsiteApi(new StubHandler(_ => response()));

        var refused = await Assert.ThrowsAsync<StoreException>(() => api.QuoteAsync("t-1", "set.a"));
        Assert.Equal(("funds", 409, 500L, 120L, "Not enough gold.", true), (refused.Code, refused.Status, refused.Price, refused.Gold, refused.Message, refused.Final));

        response = () => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("busy") };
        refused = await Assert.ThrowsAsync<StoreException>(() => api.GetStoreWalletAsync("t-1"));
        Assert.Equal(("The store is busy. Try again shortly.", false), (refused.Message, refused.Final));

        response = () => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetStoreWalletAsync("t-1"));
    }

    [Fact]
    public async Task PurchaseAndCheckoutRefuseWhatCannotBeRight()
    {
        var link = "https://pay.example/o/1";
        var handler = new StubHandler(_ => StubHandler.Json(new { orderId = "order_1", url = link }));
        using var api = new WebsiteApi(handler);

        Assert.Equal("That purchase is not valid.", (await Assert.ThrowsAsync<LauncherException>(() => api.PurchaseAsync("t-1", Guid.Empty, "set.a", 1200))).Message);
        await Assert.ThrowsAsync<LauncherException>(() => api.PurchaseAsync("t-1", Guid.NewGuid(), "set.a", 0));
        Assert.Empty(handler.Requests);

        Assert.Equal(new StoreCheckout("order_1", new Uri(link)), await api.StartCheckoutAsync("t-1", "pack.small"));
        foreach (var bad in new[] { "http://pay.example/o/1", "https://user:secret@pay.example/o/1" })
        {
            link = bad;
            Assert.Equal("The website returned an invalid checkout link.", (await Assert.ThrowsAsync<LauncherException>(() => api.StartCheckoutAsync("t-1", "pack.small"))).Message);
        }
    }
}

public class StoreShelfTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    static readonly StoreWindow Open = new(true, null, null);

    static StoreOffer Offer(string id, StoreWindow window, bool onlyIn = false, params string[] items) =>
        new(id, id.ToUpperInvariant(), items.Length > 0 ? items : ["blade"], 1000, true, onlyIn, window);

    static StoreWallet Wallet(string[] owned, string[] held) => new(0, 0, owned, held, false, false, null, "", null);

    [Fact]
    public void ShelvesShowOpenOffersOnceWithWhatIsOwned()
    {
        var catalog = new StoreCatalog(
            [new StoreItem("blade", "Blade", "weapon.sword", 800, false, Open)],
            [Offer("pair", Open, false, "blade", "shield")],
            [Offer("star", Open), Offer("paused", Open with { OnSale = false }), Offer("later", Open with { From = new DateOnly(2026, 12, 15) }),
             Offer("past", Open with { Until = new DateOnly(2026, 12, 13) }), Offer("elsewhere", Open, onlyIn: true)],
            [],
            new StoreWeek(50, Now, Now.AddDays(3), "star", 25, [new StoreSale("blade", 600, 900)], ""));
        var wallet = Wallet(["blade"], []);

        Assert.Equal("star", StoreShelf.Spotlight(catalog, wallet, Now)!.OfferId);
        var offers = StoreShelf.Offers(catalog, wallet, Now);
        Assert.Equal(["pair"], offers.Select(row => row.OfferId));
        Assert.Equal(("2 pieces · you own 1", false), (offers[0].Detail, offers[0].Owned));
        // Held counts as had, so an offer of held items shows owned.
        Assert.True(StoreShelf.Spotlight(catalog, Wallet([], ["blade"]), Now)!.Owned);

        var sale = StoreShelf.Sale(catalog, wallet).Single();
        Assert.Equal((600L, (long?)800, true, "Sword weapon skin · 25% off"), (sale.Price, sale.Was, sale.Owned, sale.Detail));
        // A closed spotlight is not featured, and then stays off the list too.
        Assert.Null(StoreShelf.Spotlight(catalog with { ThisWeek = catalog.ThisWeek with { Spotlight = "past" } }, wallet, Now));
    }

    [Fact]
    public void APurchaseOperationRepeatsUntilFinishedOrChanged()
    {
        var tracker = new StorePurchaseTracker();
        var first = tracker.Operation("set.a", 1200);

        Assert.Equal(first, tracker.Operation("set.a", 1200));
        var repriced = tracker.Operation("set.a", 1100);
        Assert.NotEqual(first, repriced);
        tracker.Finish();
        Assert.NotEqual(repriced, tracker.Operation("set.a", 1100));
    }

    [Fact]
    public void ABirthDateIsADayFrom1900UpToToday()
    {
        var today = new DateOnly(2026, 12, 14);
        Assert.Equal(new DateOnly(1990, 1, 31), StoreCopy.ParseBirthDate(" 1990-1-31 ", today));
        Assert.Equal(today, StoreCopy.ParseBirthDate("2026-12-14", today));
        Assert.Null(StoreCopy.ParseBirthDate("2026-12-15", today));
        Assert.Null(StoreCopy.ParseBirthDate("1899-12-31", today));
        Assert.Null(StoreCopy.ParseBirthDate("31/01/1990", today));
    }
}

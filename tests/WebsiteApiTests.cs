/*
 * Checks that WebsiteApi rejects malformed private-server codes, server ids and store ids without
 * sending anything. The stub records every request and always answers with an error status, so any
 * request that gets through shows up as an exception.
 */
using System.Net;

namespace ZenreLio.Launcher.Tests;

public class WebsiteApiTests
{
    /// <summary>
    /// A well-formed id; malformed variants are built from it by replacing its first three
    /// characters with "../" or upper-casing it.
    /// </summary>
    static readonly string ServerId = new('a', 32);

    [Fact]
    public async Task PrivateCodesAndIdsAreCheckedBeforeAnyRequest()
    {
        var handler = new StubHandler(_ => StubHandler.Json(new { code = "closed" }, HttpStatusCode.NotFound));
        using var api = new WebsiteApi(handler);

        await Assert.ThrowsAsync<PrivateServerException>(() => api.JoinPrivateServerAsync("token", "ABC12"));
        await Assert.ThrowsAsync<PrivateServerException>(() => api.JoinPrivateServerAsync("token", "ABC12!"));
        await Assert.ThrowsAsync<LauncherException>(() => api.ClosePrivateServerAsync("token", "../" + ServerId[3..]));
        await Assert.ThrowsAsync<LauncherException>(() => api.LockPrivateServerAsync("token", ServerId.ToUpperInvariant(), true));
        // An empty log proves every rejection happened client-side.
        Assert.Empty(handler.Requests);

        // A typed code is tidied before it is sent.
        await Assert.ThrowsAsync<PrivateServerException>(() => api.JoinPrivateServerAsync("token", " ab-12 cd "));
        // " ab-12 cd " is sent as "AB12CD": spaces and dash removed, letters upper-cased.
        Assert.Equal("""{"code":"AB12CD"}""", handler.Bodies.Single());
    }

    [Fact]
    public async Task StoreIdsAreCheckedBeforeAnyRequest()
    {
        var handler = new StubHandler(_ => StubHandler.Json(new { }, HttpStatusCode.NotFound));
        using var api = new WebsiteApi(handler);

        Assert.Equal("No such offer.", (await Assert.ThrowsAsync<LauncherException>(() => api.QuoteAsync("token", "Set.Of.Blades"))).Message);
        Assert.Equal("Choose a Gold pack.", (await Assert.ThrowsAsync<LauncherException>(() => api.StartCheckoutAsync("token", "pack 1"))).Message);
        Assert.Equal("No such order.", (await Assert.ThrowsAsync<LauncherException>(() => api.GetStoreOrderAsync("token", "order/../wallet"))).Message);
        Assert.Empty(handler.Requests);

        // This id passes the check, so the stub's 404 becomes StoreException.
        await Assert.ThrowsAsync<StoreException>(() => api.GetStoreOrderAsync("token", "Order_42-x"));
        Assert.Equal("/api/v1/store/orders/Order_42-x", handler.Requests.Single().RequestUri!.AbsolutePath);
    }
}

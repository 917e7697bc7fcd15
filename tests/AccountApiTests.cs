/*
 * Tests WebsiteApi against a StubHandler whose answers the tests choose, covering sign-in, account
 * lookup, game tickets, news and sign-out. Each test keeps the status, and sometimes the body, in
 * a local that the stub's lambda captures, so changing that local changes the answer to every
 * later call on the same api. The tests check which request was sent, how the reply is turned into
 * a result, and which LauncherException subtype and message each failure becomes.
 */
using System.Globalization;
using System.Net;

namespace ZenreLio.Launcher.Tests;

public class AccountApiTests
{
    /// <summary>
    /// The role comes padded and capitalized, and the access is a plain string;
    /// LoginReturnsTheSessionOrSaysWhy expects "admin" and AccountAccess.Allowed, so both are
    /// normalized when read.
    /// </summary>
    static readonly object User = new { username = "Wren", role = " Admin ", access = "allowed" };

    [Fact]
    public async Task LoginReturnsTheSessionOrSaysWhy()
    {
        var status = HttpStatusCode.OK;
        // The lambda reads status each time it runs, so the reassignments below turn the same
        // handler into a 401 and then a 429 server.
        var handler = new StubHandler(_ => StubHandler.Json(new { token = "t-1", user = User }, status));
        using var api = new WebsiteApi(handler);

        var session = await api.LoginAsync("Wren", "secret");
        Assert.Equal("t-1", session.Token);
        Assert.Equal(new AccountUser("Wren", "admin", AccountAccess.Allowed), session.User);
        // Requests keeps every request in order, so index 0 is the successful sign-in and shows
        // the accounts login path under the API root.
        Assert.Equal("https://zenrelio.example/api/v1/accounts/login", handler.Requests[0].RequestUri!.ToString());

        status = HttpStatusCode.Unauthorized;
        Assert.Equal("Wrong username or password.", (await Assert.ThrowsAsync<LauncherException>(() => api.LoginAsync("Wren", "wrong"))).Message);
        status = HttpStatusCode.TooManyRequests;
        // Only the opening words are checked, so the rest of the rate-limit message may change
        // freely.
        Assert.StartsWith("Too many sign-in attempts.", (await Assert.ThrowsAsync<LauncherException>(() => api.LoginAsync("Wren", "wrong"))).Message);

        // A blank username or an empty password must fail before anything is sent, so the request
        // count is taken here and compared after both calls.
        var asked = handler.Requests.Count;
        Assert.Equal("Enter a valid username and password.", (await Assert.ThrowsAsync<LauncherException>(() => api.LoginAsync(" ", "secret"))).Message);
        await Assert.ThrowsAsync<LauncherException>(() => api.LoginAsync("Wren", ""));
        Assert.Equal(asked, handler.Requests.Count);
    }

    [Fact]
    public async Task AnExpiredSessionIsToldApartFromAnOutage()
    {
        var status = HttpStatusCode.OK;
        var handler = new StubHandler(_ => StubHandler.Json(User, status));
        using var api = new WebsiteApi(handler);

        Assert.Equal("Wren", (await api.GetAccountAsync("t-1")).Username);
        // The session token travels as a Bearer authorization header.
        Assert.Equal("Bearer t-1", handler.Requests[0].Headers.Authorization!.ToString());

        status = HttpStatusCode.Unauthorized;
        // A 401 becomes SessionExpiredException, while a 502 below is a plain LauncherException,
        // so callers can sign the user out only when the session is really gone.
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetAccountAsync("t-1"));
        status = HttpStatusCode.BadGateway;
        var outage = await Assert.ThrowsAsync<LauncherException>(() => api.GetAccountAsync("t-1"));
        Assert.IsNotType<SessionExpiredException>(outage);
    }

    [Fact]
    public async Task TicketRefusalsSayWhetherTheAccountIsPendingOrDenied()
    {
        // Typed as object so it can be swapped for anonymous bodies of other shapes; the stub
        // serializes whatever body holds at the time of the call.
        object body = new { ticket = "ticket-1", audience = "zenrelio-main", expiresIn = 30 };
        var status = HttpStatusCode.OK;
        using var api = new WebsiteApi(new StubHandler(_ => StubHandler.Json(body, status)));

        Assert.Equal("ticket-1", await api.GetGameTicketAsync("t-1"));

        status = HttpStatusCode.Forbidden;
        body = new { detail = "Access pending" };
        // On 403 the detail text chooses the AccountAccess value; "Access pending" is capitalized
        // and "access denied" is not, and both are recognized.
        Assert.Equal(AccountAccess.Pending, (await Assert.ThrowsAsync<AccessException>(() => api.GetGameTicketAsync("t-1"))).Access);
        body = new { detail = "access denied" };
        Assert.Equal(AccountAccess.Denied, (await Assert.ThrowsAsync<AccessException>(() => api.GetGameTicketAsync("t-1"))).Access);

        status = HttpStatusCode.OK;
        // A well-formed ticket whose audience is not the expected one is refused even though the
        // status is OK.
        body = new { ticket = "ticket-1", audience = "private:" + new string('a', 32), expiresIn = 30 };
        Assert.Equal("The website returned an invalid game ticket.", (await Assert.ThrowsAsync<LauncherException>(() => api.GetGameTicketAsync("t-1"))).Message);
    }

    [Theory]
    [InlineData("")]
    [InlineData("th-TH")]
    public async Task NewsLinksOpenOnTheCurrentSiteAndForeignOnesAreSkipped(string culture)
    {
        // The Windows region must not change how the website's dates read.
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        // The first item links to another host under a zenrelio path, the second to an unrelated
        // host, and the third to the site itself.
        var news = new
        {
            items = new[]
            {
                new { tag = "patch", title = "Frost", summary = "Colder.", date = "2026-12-01", url = "https://ralvaren.example/zenrelio/news/frost?x=1" },
                new { tag = "event", title = "Elsewhere", summary = "Not ours.", date = "2026-12-02", url = "https://elsewhere.example/news" },
                new { tag = "event", title = "Vigil", summary = "Tonight.", date = "2026-12-03", url = "https://zenrelio.example/events/vigil" },
            },
        };
        using var api = new WebsiteApi(new StubHandler(_ => StubHandler.Json(news)));

        var items = await api.GetNewsAsync();

        // The unrelated link is dropped and the remaining items keep their order.
        Assert.Equal(["Frost", "Vigil"], items.Select(item => item.Title));
        // The first link is moved onto the site's own host without the zenrelio prefix, and its
        // query is kept.
        Assert.Equal("https://zenrelio.example/news/frost?x=1", items[0].Link.ToString());
        // Under th-TH the default calendar is Thai Buddhist, so this checks the date is read as an
        // ISO Gregorian date whatever the culture is.
        Assert.Equal(new DateOnly(2026, 12, 1), items[0].Date);
        Assert.Equal("https://zenrelio.example/events/vigil", items[1].Link.ToString());
    }

    [Fact]
    public async Task LogoutTakesAnExpiredSessionAsSignedOut()
    {
        // A 401 on sign-out counts as already signed out and does not throw; a 500 still does.
        var status = HttpStatusCode.Unauthorized;
        using var api = new WebsiteApi(new StubHandler(_ => new HttpResponseMessage(status)));

        await api.LogoutAsync("t-1");
        status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<LauncherException>(() => api.LogoutAsync("t-1"));
    }
}

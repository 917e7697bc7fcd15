/*
 * Wraps the game website's HTTP API for the launcher: sign-in and account checks, game tickets,
 * news, launcher releases, private servers and the store. Each public method builds a request with
 * NewRequest, sends it through SendAsync and then reads the reply. The plain account calls check
 * the status with EnsureSuccess, while the private server and store calls go through
 * PrivateSendAsync or StoreSendAsync, which turn refusals into typed exceptions and hand back a
 * JSON document whose root is an object. The Read, Optional, Label, Amount and Moment helpers
 * check every field for type, length and control characters, and the instance owns one HttpClient
 * that Dispose releases.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace ZenreLio.Launcher;

public sealed class WebsiteApi : IDisposable
{
	/// <summary>
	/// Host is the only host that news links are rewritten to; OldHost is accepted as a source host
	/// for news links but never kept.
	/// </summary>
	public const string Host = "zenrelio.example", OldHost = "ralvaren.example", Origin = "https://" + Host;
	public const string PrivateRegion = "private";
	/// <summary>
	/// Cap for every parsed amount, so a huge or negative number from the server is clamped rather
	/// than trusted.
	/// </summary>
	private const long MaxAmount = 1_000_000_000_000L;
	/// <summary>
	/// Largest Unix second count that DateTimeOffset.FromUnixTimeSeconds accepts, so Moment can
	/// never make it throw.
	/// </summary>
	private const long MaxUnixSeconds = 253402300799L;
	private readonly HttpClient client;

	public WebsiteApi(HttpMessageHandler? handler = null)
	{
		// With redirects off, a 3xx reply comes back as-is and then fails the status checks,
		// because they want 200 or 201.
		handler ??= new HttpClientHandler { AllowAutoRedirect = false };
		// A request that runs past the 10-second timeout surfaces as TaskCanceledException, and a
		// body larger than 256 KiB fails while it is buffered. SendAsync maps both to the same
		// "unavailable" message.
		client = new(handler) { BaseAddress = new(Origin), Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 256 * 1024 };
	}

	public async Task<AccountSession> LoginAsync(string username, string password)
	{
		// Input is checked before any request is built, so bad or oversized credentials never
		// leave the process.
		if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password) || username.Length > 128 || password.Length > 1024) throw new LauncherException("Enter a valid username and password.");
		using var request = NewRequest(HttpMethod.Post, "/api/v1/accounts/login");
		request.Content = JsonContent.Create(new { username, password });
		using var response = await SendAsync(request);
		// 429 is checked before EnsureSuccess so that rate limiting gets its own message instead
		// of the wrong-password text.
		if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new LauncherException("Too many sign-in attempts. Try again in a few minutes.");
		EnsureSuccess(response, "Wrong username or password.");
		using var document = await ReadJsonAsync(response);
		// Both the token and the nested user object are required; a missing or over-long field
		// throws instead of giving back a partial session.
		return new(ReadString(document.RootElement, "token", 4096), ReadUser(ReadObject(document.RootElement, "user")));
	}

	public async Task<AccountUser> GetAccountAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Get, "/api/v1/accounts/me", token);
		using var response = await SendAsync(request);
		// Both 401 and 403 count as an expired session here, unlike the ticket call, where 403
		// carries an access decision.
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new SessionExpiredException("Session expired. Sign in again.");
		EnsureSuccess(response, "Could not check your account. Try again shortly.");
		using var document = await ReadJsonAsync(response);
		var root = document.RootElement;
		// Accepts either a wrapper object with a "user" property or the user object itself as the
		// root.
		return ReadUser(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user", out var user) ? user : root);
	}

	public async Task<string> GetGameTicketAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Post, "/api/v1/accounts/ticket", token);
		using var response = await SendAsync(request);
		if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new LauncherException("Wait a few seconds, then press Play again.");
		if (response.StatusCode == HttpStatusCode.Forbidden)
		{
			// The JSON "detail" of a 403 decides the access state. Any 403 that maps to neither
			// Pending nor Denied falls through to EnsureSuccess and gets the generic failure.
			var blocked = AccessRules.FromTicketDetail(await ReadDetailAsync(response));
			if (blocked == AccountAccess.Pending) throw new AccessException(blocked, "Your account is waiting for approval.");
			if (blocked == AccountAccess.Denied) throw new AccessException(blocked, "This account cannot enter the Lands.");
		}
		EnsureSuccess(response, "Could not start the game. Sign in again if this continues.");
		using var document = await ReadJsonAsync(response);
		var root = document.RootElement;
		var ticket = ReadString(root, "ticket", 4096);
		// The ticket is only returned when its audience matches the game and its lifetime is a
		// whole number of seconds from 1 to 60; a ticket lasting 0 or 61 seconds is refused.
		if (ReadString(root, "audience", 128) != GameStarter.Audience || root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("expiresIn", out var seconds) || !seconds.TryGetInt32(out var lifetime) || lifetime is < 1 or > 60) throw new LauncherException("The website returned an invalid game ticket.");
		return ticket;
	}

	public async Task<GameServerStatus> GetGameStatusAsync()
	{
		using var request = NewRequest(HttpMethod.Get, "/api/v1/status/game");
		using var response = await SendAsync(request);
		EnsureSuccess(response, "Server status unavailable.");
		return GameServerStatus.Parse(await response.Content.ReadAsStringAsync());
	}

	public async Task<IReadOnlyList<NewsItem>> GetNewsAsync()
	{
		using var request = NewRequest(HttpMethod.Get, "/news.json");
		using var response = await SendAsync(request);
		EnsureSuccess(response, "News is unavailable right now.");
		using var document = await ReadJsonAsync(response);
		if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) throw new LauncherException("News is unavailable right now.");
		var result = new List<NewsItem>();
		// Only the first six array elements are looked at. A bad link, wrong scheme or host, or
		// bad date skips that item, but a missing or over-long url, date, tag, title or summary
		// throws for the whole list.
		foreach (var item in items.EnumerateArray().Take(6))
		{
			if (!Uri.TryCreate(ReadString(item, "url", 512), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.Host is not (Host or OldHost) || !DateOnly.TryParseExact(ReadString(item, "date", 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
			var path = url.AbsolutePath;
			// "/zenrelio/" is 10 characters, so slicing from index 9 keeps its trailing
			// slash as the new leading slash. For example, "/zenrelio/news/x" becomes
			// "/news/x".
			if (path.StartsWith("/zenrelio/", StringComparison.Ordinal)) path = path[9..];
			// Every kept link is rebuilt on Host, so an OldHost link comes back pointing at the
			// current site with the same path, query and fragment.
			url = new UriBuilder(url) { Host = Host, Path = path }.Uri;
			result.Add(new NewsItem(ReadString(item, "tag", 24), ReadString(item, "title", 90), ReadString(item, "summary", 240), day, url));
		}
		return result;
	}

	public async Task<LauncherRelease> GetLauncherReleaseAsync()
	{
		using var request = NewRequest(HttpMethod.Get, "/launcher.json");
		using var response = await SendAsync(request);
		EnsureSuccess(response, "Launcher version is unavailable.");
		return LauncherRelease.Parse(await response.Content.ReadAsStringAsync());
	}

	public async Task LogoutAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Post, "/api/v1/accounts/logout", token);
		using var response = await SendAsync(request);
		// 401 also counts as signed out, since the token is already invalid on the server.
		if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized) throw new LauncherException("Could not confirm website sign-out.");
	}

	private static HttpRequestMessage NewRequest(HttpMethod method, string path, string? token = null)
	{
		// The full URI is built from Origin, so requests do not depend on the client's
		// BaseAddress.
		var request = new HttpRequestMessage(method, new Uri(Origin + path));
		// Anonymous calls pass no token and get no Authorization header.
		if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new("Bearer", token);
		return request;
	}

	private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
	{
		// ResponseContentRead buffers the whole body before returning, so the size limit and the
		// timeout both apply to reading it. Network errors and timeouts become one user-facing
		// LauncherException.
		try { return await client.SendAsync(request, HttpCompletionOption.ResponseContentRead); }
		catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException) { throw new LauncherException("The website is unavailable. Try again shortly."); }
	}

	private static void EnsureSuccess(HttpResponseMessage response, string failure)
	{
		// Only 200 counts as success here; 201 or 204 are failures for callers that use this
		// check.
		if (response.StatusCode != HttpStatusCode.OK) throw new LauncherException(failure);
	}

	private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response)
	{
		// Invalid JSON becomes a LauncherException, so callers only see launcher errors.
		try { return JsonDocument.Parse(await response.Content.ReadAsStringAsync()); }
		catch (JsonException) { throw new LauncherException("The website returned an invalid response."); }
	}

	private static string ReadString(JsonElement element, string property, int maxLength)
	{
		// Throws when the element is not an object, the property is missing, or its value is not a
		// JSON string; null and numbers are refused too.
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) throw new LauncherException("The website returned an invalid response.");
		var text = value.GetString() ?? "";
		// Empty strings, strings longer than the limit and any control character are all refused.
		// For example, a title of 91 characters fails a limit of 90.
		if (text.Length == 0 || text.Length > maxLength || text.Any(char.IsControl)) throw new LauncherException("The website returned an invalid response.");
		return text;
	}

	private static JsonElement ReadObject(JsonElement element, string property)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Object) throw new LauncherException("The website returned an invalid response.");
		return value;
	}

	private static AccountUser ReadUser(JsonElement user)
	{
		var username = ReadString(user, "username", 128);
		// Role and access are optional; a missing or non-string value is passed on as null for
		// AccessRules to map.
		var role = user.TryGetProperty("role", out var roleValue) && roleValue.ValueKind == JsonValueKind.String ? roleValue.GetString() : null;
		var access = user.TryGetProperty("access", out var accessValue) && accessValue.ValueKind == JsonValueKind.String ? accessValue.GetString() : null;
		return new(username, AccessRules.ParseRole(role), AccessRules.Parse(access));
	}

	private static async Task<string?> ReadDetailAsync(HttpResponseMessage response)
	{
		// A refusal body that is not JSON, or has no string "detail", yields null rather than an
		// error, so the 403 handling can still go on.
		try { using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String ? detail.GetString() : null; }
		catch (JsonException) { return null; }
	}

	public void Dispose() => client.Dispose();

	public async Task<PrivateOverview> GetPrivateServersAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Get, "/api/v1/private/servers", token);
		using var document = await PrivateSendAsync(request);
		var root = document.RootElement;
		// When "builds" is missing, the default JsonElement has Undefined kind, so BuildVersion
		// returns null for both builds.
		var builds = root.TryGetProperty("builds", out var buildsValue) ? buildsValue : default;
		var servers = new List<PrivateServerInfo>();
		// PrivateSendAsync guarantees an object root, so TryGetProperty is safe to call here.
		// Servers are capped at 64, and one bad server entry throws for the whole list.
		if (root.TryGetProperty("servers", out var list) && list.ValueKind == JsonValueKind.Array) servers.AddRange(list.EnumerateArray().Take(64).Select(ReadServer));
		return new(Flag(root, "canCreate"), Flag(root, "available"), BuildVersion(builds, "current"), BuildVersion(builds, "staging"), servers);
	}

	public async Task<PrivateServerInfo> CreatePrivateServerAsync(string token, string build, string map = PrivateMaps.Proving)
	{
		// Build and map are checked against the installer and map constants locally before any
		// request is made.
		if (build is not (GameInstaller.CurrentBuild or GameInstaller.StagingBuild)) throw new LauncherException("Choose the live or staging build.");
		if (map is not (PrivateMaps.Proving or PrivateMaps.Lands)) throw new LauncherException("Choose the Garth or the Lands.");
		using var request = NewRequest(HttpMethod.Post, "/api/v1/private/servers", token);
		request.Content = JsonContent.Create(new { build, map });
		using var document = await PrivateSendAsync(request);
		return ReadServer(ReadObject(document.RootElement, "server"));
	}

	/// <summary>
	/// Close, lock and kick all share ControlAsync and differ only in the path command and the JSON
	/// body; close sends no body.
	/// </summary>
	public Task<PrivateServerInfo> ClosePrivateServerAsync(string token, string serverId) => ControlAsync(token, serverId, "close", null);

	public Task<PrivateServerInfo> LockPrivateServerAsync(string token, string serverId, bool locked) => ControlAsync(token, serverId, "lock", new { locked });

	public Task<PrivateServerInfo> KickFromPrivateServerAsync(string token, string serverId, string accountId) => ControlAsync(token, serverId, "kick", new { accountId });

	public async Task<PrivateJoin> JoinPrivateServerAsync(string token, string code)
	{
		var normalized = PrivateCodes.Normalize(code);
		// A code that PrivateCodes.Normalize rejects never reaches the website; the normalized
		// form is what gets sent.
		if (normalized == null) throw new PrivateServerException("invalid_code", "That is not a private server code.");
		using var request = NewRequest(HttpMethod.Post, "/api/v1/private/join", token);
		request.Content = JsonContent.Create(new { code = normalized });
		using var document = await PrivateSendAsync(request);
		var root = document.RootElement;
		var serverId = ReadString(root, "serverId", 32);
		var audience = ReadString(root, "audience", 64);
		// A missing or non-integer port is passed on as 0, and GameEndpoint.TryCreate decides
		// whether the endpoint is usable.
		var port = root.TryGetProperty("port", out var portValue) && portValue.TryGetInt32(out var number) ? number : 0;
		var endpoint = GameEndpoint.TryCreate(ReadString(root, "address", 253), port, PrivateRegion);
		// The audience must be bound to this server. For example, serverId "s1" requires an
		// audience of exactly "private:s1". The ticket lifetime must be 1 to 60 seconds, as for
		// game tickets.
		if (!PrivateCodes.ServerId().IsMatch(serverId) || audience != "private:" + serverId || endpoint == null || !root.TryGetProperty("expiresIn", out var seconds) || !seconds.TryGetInt32(out var lifetime) || lifetime is < 1 or > 60) throw new LauncherException("The website returned an invalid private server ticket.");
		return new(serverId, ReadString(root, "code", 6), endpoint, ReadString(root, "version", 32), ReadString(root, "build", 16), ReadString(root, "ticket", 4096), audience, PrivateMaps.Normalize(Optional(root, "map")));
	}

	private async Task<PrivateServerInfo> ControlAsync(string token, string serverId, string command, object? body)
	{
		// The id is matched against the pattern before it is put into the URL path, so only
		// well-formed ids reach the request.
		if (!PrivateCodes.ServerId().IsMatch(serverId)) throw new LauncherException("No such private server.");
		using var request = NewRequest(HttpMethod.Post, "/api/v1/private/servers/" + serverId + "/" + command, token);
		if (body != null) request.Content = JsonContent.Create(body);
		using var document = await PrivateSendAsync(request);
		return ReadServer(ReadObject(document.RootElement, "server"));
	}

	private async Task<JsonDocument> PrivateSendAsync(HttpRequestMessage request)
	{
		using var response = await SendAsync(request);
		// 401 always means the session ended, so it is raised before the refusal body is read.
		if (response.StatusCode == HttpStatusCode.Unauthorized) throw new SessionExpiredException("Session expired. Sign in again.");
		if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Created))
		{
			var (code, detail) = await ReadRefusalAsync(response);
			// A 429 with no usable detail gets the rate-limit message; otherwise the server's
			// detail is shown if ReadRefusalAsync kept it, and a generic refusal if not.
			throw new PrivateServerException(code, response.StatusCode == HttpStatusCode.TooManyRequests && detail == null ? "Too many tries. Wait a few minutes." : detail ?? "The private server request was refused.");
		}
		var document = await ReadJsonAsync(response);
		if (document.RootElement.ValueKind != JsonValueKind.Object)
		{
			// The document is disposed here because the caller never receives it when the root is
			// not an object.
			document.Dispose();
			throw new LauncherException("The website returned an invalid response.");
		}
		return document;
	}

	private static async Task<(string, string?)> ReadRefusalAsync(HttpResponseMessage response)
	{
		try
		{
			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
			var root = document.RootElement;
			var code = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String ? codeValue.GetString() ?? "" : "";
			var detail = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out var detailValue) && detailValue.ValueKind == JsonValueKind.String ? detailValue.GetString() : null;
			// The detail is kept only when there is also a non-empty code and the text is 1 to 120
			// characters with no control characters. A detail with no code is dropped.
			return (code, code.Length > 0 && detail is { Length: > 0 and <= 120 } && !detail.Any(char.IsControl) ? detail : null);
		}
		catch (JsonException) { return ("", null); }
	}

	private static PrivateServerInfo ReadServer(JsonElement server)
	{
		var members = new List<PrivateMember>();
		if (server.TryGetProperty("members", out var list) && list.ValueKind == JsonValueKind.Array)
		{
			// Up to 64 members are read; a member without a valid accountId or username throws for
			// the whole server.
			foreach (var member in list.EnumerateArray().Take(64)) members.Add(new(ReadString(member, "accountId", 128), ReadString(member, "username", 64), Flag(member, "online"), Flag(member, "kicked")));
		}
		// The join code is optional: it is null when absent, not a string, or rejected by
		// normalization.
		var code = server.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String ? PrivateCodes.Normalize(codeValue.GetString()) : null;
		var players = server.TryGetProperty("players", out var playersValue) && playersValue.TryGetInt32(out var count) ? count : 0;
		var id = ReadString(server, "id", 32);
		// The id is both length-checked by ReadString and pattern-checked, because ControlAsync
		// puts this id into URL paths.
		if (!PrivateCodes.ServerId().IsMatch(id)) throw new LauncherException("The website returned an invalid response.");
		return new(id, code, ReadString(server, "build", 16), Optional(server, "version") ?? "", ReadString(server, "state", 16), Flag(server, "locked"), players, Flag(server, "mine"), Optional(server, "creatorName") ?? "", members, PrivateMaps.Normalize(Optional(server, "map")));
	}

	/// <summary>
	/// Only a JSON true counts; "true" as a string, 1, or a missing property all give false.
	/// </summary>
	private static bool Flag(JsonElement element, string property) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

	private static string? Optional(JsonElement element, string property)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) return null;
		var text = value.GetString();
		// Optional strings are 1 to 64 characters with no control characters. Anything else turns
		// into null instead of an error.
		return text is { Length: > 0 and <= 64 } && !text.Any(char.IsControl) ? text : null;
	}

	private static string? BuildVersion(JsonElement builds, string build) => builds.ValueKind == JsonValueKind.Object ? Optional(builds, build) : null;

	/// <summary>
	/// The catalog is public, so no token is sent.
	/// </summary>
	public async Task<StoreCatalog> GetStoreCatalogAsync()
	{
		using var request = NewRequest(HttpMethod.Get, "/api/v1/store/catalog");
		using var document = await StoreSendAsync(request);
		return ReadCatalog(document.RootElement);
	}

	public async Task<StoreWallet> GetStoreWalletAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Get, "/api/v1/store/wallet", token);
		using var document = await StoreSendAsync(request);
		return ReadWallet(document.RootElement);
	}

	public async Task<SheckleWallet> GetSheckleWalletAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Get, "/api/v1/marks/wallet", token);
		using var document = await StoreSendAsync(request);
		var root = document.RootElement;
		// Missing amounts read as 0, and a missing or out-of-range reset time reads as null.
		return new(Amount(root, "marks"), Amount(root, "weekLeft"), Moment(root, "resetsAt"));
	}

	public async Task<bool> ConfirmAgeAsync(string token, DateOnly birthDate)
	{
		using var request = NewRequest(HttpMethod.Post, "/api/v1/accounts/age", token);
		// The date is sent as an invariant ISO day such as "2001-02-03", whatever the user's
		// culture is.
		request.Content = JsonContent.Create(new { birthDate = birthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
		using var document = await StoreSendAsync(request);
		return Flag(document.RootElement, "ageChecked");
	}

	public async Task<StoreCheckout> StartCheckoutAsync(string token, string packId)
	{
		// Pack ids share the offer id pattern, so an invalid id fails before any request.
		if (!StoreIds.Offer().IsMatch(packId)) throw new LauncherException("Choose a Gold pack.");
		using var request = NewRequest(HttpMethod.Post, "/api/v1/store/checkout", token);
		request.Content = JsonContent.Create(new { packId });
		using var document = await StoreSendAsync(request);
		var root = document.RootElement;
		var orderId = ReadString(root, "orderId", 64);
		var link = ReadString(root, "url", 2048);
		// The checkout link must be absolute HTTPS with no user-info part, and the order id must
		// match the order pattern, before either one is handed back.
		if (!StoreIds.Order().IsMatch(orderId) || !Uri.TryCreate(link, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length > 0) throw new LauncherException("The website returned an invalid checkout link.");
		return new(orderId, url);
	}

	public async Task<StoreOrder> GetStoreOrderAsync(string token, string orderId)
	{
		// The order id goes into the URL path, so it is checked against the pattern first.
		if (!StoreIds.Order().IsMatch(orderId)) throw new LauncherException("No such order.");
		using var request = NewRequest(HttpMethod.Get, "/api/v1/store/orders/" + orderId, token);
		using var document = await StoreSendAsync(request);
		var root = document.RootElement;
		return new(orderId, ReadString(root, "status", 32), Amount(root, "tapers"));
	}

	public async Task<StoreQuote> QuoteAsync(string token, string offerId)
	{
		CheckOffer(offerId);
		using var request = NewRequest(HttpMethod.Post, "/api/v1/store/quote", token);
		request.Content = JsonContent.Create(new { offerId });
		using var document = await StoreSendAsync(request);
		return ReadQuote(document.RootElement);
	}

	public async Task<StorePurchase> PurchaseAsync(string token, Guid operationId, string offerId, long expectedPrice)
	{
		CheckOffer(offerId);
		// An empty operation id or a price below 1 is refused locally. The "D" format sends the id
		// with hyphens, 36 characters long.
		if (operationId == Guid.Empty || expectedPrice < 1) throw new LauncherException("That purchase is not valid.");
		using var request = NewRequest(HttpMethod.Post, "/api/v1/store/purchase", token);
		request.Content = JsonContent.Create(new { operationId = operationId.ToString("D"), offerId, expectedPrice });
		using var document = await StoreSendAsync(request);
		var root = document.RootElement;
		// When the echoed operationId is missing or not a GUID, operation stays Guid.Empty; no
		// error is raised.
		Guid.TryParse(Optional(root, "operationId"), out var operation);
		return new(operation, ReadString(root, "offerId", 64), Amount(root, "price"), Strings(root, "items", 512), Flag(root, "replayed"), ReadWallet(root));
	}

	public async Task<StoreRedeem> RedeemCodeAsync(string token, string code)
	{
		var normalized = GiftCodes.Normalize(code);
		// Status 422 is set locally so a malformed code looks like the server's own validation
		// refusal.
		if (normalized == null) throw new StoreException("bad_code", 422, "That is not a gift code. A code has 16 letters and numbers.", null, null);
		using var request = NewRequest(HttpMethod.Post, "/api/v1/store/redeem", token);
		request.Content = JsonContent.Create(new { code = normalized });
		using var document = await StoreSendAsync(request);
		var root = document.RootElement;
		var redeemed = ReadObject(root, "redeemed");
		// A missing or invalid label falls back to "Gift code".
		return new(Label(redeemed, "label") ?? "Gift code", Strings(redeemed, "items", 512), Amount(redeemed, "tapers"), ReadWallet(root));
	}

	public async Task<StoreClaim> ClaimGiftAsync(string token)
	{
		using var request = NewRequest(HttpMethod.Post, "/api/v1/store/gift/claim", token);
		using var document = await StoreSendAsync(request);
		var root = document.RootElement;
		return new(ReadString(root, "claimed", 64), ReadWallet(root));
	}

	public static StoreCatalog ParseCatalog(string json)
	{
		// Invalid JSON throws JsonException here, not LauncherException, because ReadJsonAsync is
		// not used. A non-object root throws LauncherException from ReadCatalog.
		using var document = JsonDocument.Parse(json);
		return ReadCatalog(document.RootElement);
	}

	public static StoreWallet ParseWallet(string json)
	{
		using var document = JsonDocument.Parse(json);
		// ReadWallet does not check the root kind, so a non-object root gives an all-default
		// wallet: zero amounts, empty lists, false flags.
		return ReadWallet(document.RootElement);
	}

	private static void CheckOffer(string offerId)
	{
		if (!StoreIds.Offer().IsMatch(offerId)) throw new LauncherException("No such offer.");
	}

	private async Task<JsonDocument> StoreSendAsync(HttpRequestMessage request)
	{
		using var response = await SendAsync(request);
		if (response.StatusCode == HttpStatusCode.Unauthorized) throw new SessionExpiredException("Session expired. Sign in again.");
		// ReadStoreRefusalAsync builds the exception and this line throws it, so the HTTP status
		// and any price or balance hints reach the caller.
		if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Created)) throw await ReadStoreRefusalAsync(response);
		var document = await ReadJsonAsync(response);
		if (document.RootElement.ValueKind != JsonValueKind.Object)
		{
			document.Dispose();
			throw new LauncherException("The website returned an invalid response.");
		}
		return document;
	}

	private static async Task<StoreException> ReadStoreRefusalAsync(HttpResponseMessage response)
	{
		var code = "";
		string? detail = null;
		long? price = null, gold = null;
		try
		{
			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
			var root = document.RootElement;
			if (root.ValueKind == JsonValueKind.Object)
			{
				code = Optional(root, "code") ?? "";
				detail = root.TryGetProperty("detail", out var detailValue) && detailValue.ValueKind == JsonValueKind.String ? detailValue.GetString() : null;
				// Price and balance are kept from the refusal, so the caller can show what the
				// offer cost or how much the wallet holds.
				price = OptionalAmount(root, "price");
				gold = OptionalAmount(root, "tapers");
			}
		}
		catch (JsonException) { }
		var status = (int)response.StatusCode;
		// The user-facing text comes from StoreCopy.Refusal, built from the numeric status and the
		// raw detail.
		return new StoreException(code, status, StoreCopy.Refusal(status, detail), price, gold);
	}

	private static StoreCatalog ReadCatalog(JsonElement root)
	{
		if (root.ValueKind != JsonValueKind.Object) throw new LauncherException("The website returned an invalid response.");
		var items = new List<StoreItem>();
		// Up to 2000 item entries are read. Entries with an invalid id or a price below 1 are
		// skipped rather than failing the catalog, and a missing name falls back to the id.
		foreach (var entry in Entries(root, "items", 2000))
		{
			var id = CatalogId(entry);
			var price = Amount(entry, "price");
			if (id != null && price >= 1) items.Add(new(id, Label(entry, "name") ?? id, Optional(entry, "slot") ?? "", price, Flag(entry, "exclusive"), ReadWindow(entry)));
		}
		var packs = new List<StorePack>();
		foreach (var entry in Entries(root, "packs", 32))
		{
			var id = CatalogId(entry);
			var gold = Amount(entry, "tapers");
			var price = Amount(entry, "price");
			// A pack needs a valid id and both gold and price of at least 1; a missing bonus reads
			// as 0.
			if (id != null && gold >= 1 && price >= 1) packs.Add(new(id, gold, Amount(entry, "bonus"), price));
		}
		// Sets and bundles have the same shape and differ only by the bundle flag passed in.
		return new(items, ReadOffers(root, "sets", false), ReadOffers(root, "bundles", true), packs, ReadWeek(root));
	}

	private static List<StoreOffer> ReadOffers(JsonElement root, string property, bool bundle)
	{
		var offers = new List<StoreOffer>();
		foreach (var entry in Entries(root, property, 200))
		{
			var id = CatalogId(entry);
			var price = Amount(entry, "price");
			// onlyIn is reduced to whether a valid string is present; its value is not kept.
			if (id != null && price >= 1) offers.Add(new(id, Label(entry, "name") ?? id, Strings(entry, "items", 64), price, bundle, Optional(entry, "onlyIn") != null, ReadWindow(entry)));
		}
		return offers;
	}

	private static StoreWeek? ReadWeek(JsonElement root)
	{
		if (!root.TryGetProperty("thisWeek", out var week) || week.ValueKind != JsonValueKind.Object) return null;
		var ends = Moment(week, "endsAt");
		// Without a valid end time the whole week block is dropped, even if it has sales.
		if (ends == null) return null;
		var sale = new List<StoreSale>();
		foreach (var entry in Entries(week, "sale", 64))
		{
			var id = CatalogId(entry);
			var price = Amount(entry, "price");
			// The old price is raised to at least the sale price. For example, price 300 with
			// "was" missing gives was = 300.
			if (id != null && price >= 1) sale.Add(new(id, price, Math.Max(price, Amount(entry, "was"))));
		}
		// A missing start falls back to the end time. The discount is capped at 100, so 150
		// becomes 100; Amount already clamps it to be non-negative.
		return new(Amount(week, "week"), Moment(week, "startsAt") ?? ends.Value, ends.Value, Optional(week, "spotlight"), (int)Math.Min(Amount(week, "percentOff"), 100), sale, Optional(week, "gift"));
	}

	/// <summary>
	/// Every field is optional: amounts default to 0, lists to empty, flags to false, strings to ""
	/// and the gift end time to null.
	/// </summary>
	private static StoreWallet ReadWallet(JsonElement root) => new(Amount(root, "tapers"), Amount(root, "heldTapers"), Strings(root, "owned", 4000), Strings(root, "held", 4000), Flag(root, "locked"), Flag(root, "ageChecked"), Optional(root, "giftItem") ?? "", Optional(root, "giftState") ?? "", Moment(root, "giftEndsAt"));

	private static StoreQuote ReadQuote(JsonElement root)
	{
		var price = Amount(root, "price");
		// A quote with a missing or zero price throws, unlike catalog entries, which are just
		// skipped.
		if (price < 1) throw new LauncherException("The website returned an invalid response.");
		return new(ReadString(root, "offerId", 64), price, Strings(root, "items", 512));
	}

	/// <summary>
	/// An entry is on sale unless "onSale" is exactly JSON false, so a missing or non-boolean value
	/// counts as on sale.
	/// </summary>
	private static StoreWindow ReadWindow(JsonElement entry) => new(!entry.TryGetProperty("onSale", out var onSale) || onSale.ValueKind != JsonValueKind.False, Day(entry, "from"), Day(entry, "until"));

	private static DateOnly? Day(JsonElement entry, string property)
	{
		var text = Optional(entry, property);
		// Only exact "yyyy-MM-dd" days parse; anything else gives null instead of an error.
		if (text == null || !DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return null;
		return day;
	}

	private static string? CatalogId(JsonElement entry)
	{
		var id = Optional(entry, "id");
		return id != null && StoreIds.Offer().IsMatch(id) ? id : null;
	}

	/// <summary>
	/// Lazy iterator; a missing or non-array property yields nothing. The limit is applied before
	/// non-object entries are filtered out, so with a limit of 32 and one number among the first 32
	/// entries, at most 31 objects are returned.
	/// </summary>
	private static IEnumerable<JsonElement> Entries(JsonElement element, string property, int limit)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array) yield break;
		foreach (var entry in list.EnumerateArray().Take(limit))
		{
			if (entry.ValueKind == JsonValueKind.Object) yield return entry;
		}
	}

	private static List<string> Strings(JsonElement element, string property, int limit)
	{
		var result = new List<string>();
		if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var list) && list.ValueKind == JsonValueKind.Array)
		{
			// As in Entries, the limit counts skipped entries. Each kept string is 1 to 64
			// characters with no control characters.
			foreach (var entry in list.EnumerateArray().Take(limit))
			{
				if (entry.ValueKind != JsonValueKind.String) continue;
				var text = entry.GetString();
				if (text is { Length: > 0 and <= 64 } && !text.Any(char.IsControl)) result.Add(text);
			}
		}
		return result;
	}

	private static string? Label(JsonElement element, string property)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) return null;
		var text = value.GetString();
		// Labels allow up to 96 characters, more than the 64 allowed by Optional, so that display
		// names fit.
		return text is { Length: > 0 and <= 96 } && !text.Any(char.IsControl) ? text : null;
	}

	/// <summary>
	/// Missing or invalid numbers read as 0, so callers that need a positive amount check for
	/// values below 1.
	/// </summary>
	private static long Amount(JsonElement element, string property) => OptionalAmount(element, property).GetValueOrDefault();

	private static long? OptionalAmount(JsonElement element, string property)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Number) return null;
		// Integers are clamped to the range 0 to MaxAmount. For example, -5 becomes 0 and
		// 2000000000000 becomes 1000000000000.
		if (value.TryGetInt64(out var whole)) return Math.Clamp(whole, 0, MaxAmount);
		if (!value.TryGetDouble(out var number) || !double.IsFinite(number)) return null;
		// Non-integer numbers are clamped, and the cast then drops the fraction. For example, 12.7
		// becomes 12.
		return (long)Math.Clamp(number, 0d, MaxAmount);
	}

	private static DateTimeOffset? Moment(JsonElement element, string property)
	{
		var seconds = Amount(element, property);
		// Zero, negative and out-of-range values give null, so a missing time never shows up as
		// the Unix epoch.
		if (seconds <= 0 || seconds > MaxUnixSeconds) return null;
		return DateTimeOffset.FromUnixTimeSeconds(seconds);
	}
}

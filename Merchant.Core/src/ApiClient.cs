using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Merchant.Core;

/// <summary>Status is the HTTP status, 0 when the service could not be reached.</summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string message, Order? order = null) : base(message)
    {
        Status = status;
        Order = order;
    }

    public int Status { get; }
    public bool IsOffline => Status == 0;
    /// <summary>The server's current order, carried by a 409 on a status change.</summary>
    public Order? Order { get; }
}

public sealed class ApiClient : IDisposable
{
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    readonly HttpClient http;

    public ApiClient(Uri apiBase, CookieContainer cookies)
    {
        ApiBase = apiBase;
        Cookies = cookies;
        http = new HttpClient(new HttpClientHandler { CookieContainer = cookies })
        {
            BaseAddress = apiBase,
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    public Uri ApiBase { get; }
    public CookieContainer Cookies { get; }

    /// <summary>
    /// The API of the site at text, one folder below it ("https://shop.example/" gives
    /// "https://shop.example/api/"). Null unless text is a full https address; plain http is
    /// taken only for a loopback host.
    /// </summary>
    public static Uri? ParseApiBase(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var site) || site.Host.Length == 0
            || !(site.Scheme == Uri.UriSchemeHttps || site.Scheme == Uri.UriSchemeHttp && site.IsLoopback))
            return null;
        var path = site.AbsolutePath.EndsWith('/') ? site.AbsolutePath : site.AbsolutePath + "/";
        return new UriBuilder(site) { Path = path + "api/" }.Uri;
    }

    public async Task<Me?> GetMe()
    {
        try
        {
            return await Send<Me>(HttpMethod.Get, "me");
        }
        catch (ApiException e) when (e.Status == 401)
        {
            return null;
        }
    }

    public async Task<List<Panel>> GetPanels() => (await Send<PanelsReply>(HttpMethod.Get, "panels")).Items;

    public Task Login(string username, string password) =>
        Write("login", new { username, password });

    public Task Logout() => Write("logout", new { });

    public Task<OrdersReply> GetOrders(string place, bool history = false, double? before = null) =>
        Send<OrdersReply>(HttpMethod.Get, At(place, "orders?history=" + (history ? "1" : "0")
            + (before is { } b ? "&before=" + b.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "")));

    public Task<Order> SetStatus(string orderId, string status, string expected, string? reason) =>
        Send<Order>(HttpMethod.Post, "orders/" + Esc(orderId) + "/status", new { status, expected, reason });

    public Task SaveMenu(string place, string revision, List<MenuItem> items) =>
        Write(At(place, "menu"), new { revision, items });

    public Task SetAvailability(string place, string itemId, bool available) =>
        Write(At(place, "availability"), new { item = itemId, available });

    public Task<Sales> GetSales(string place, string from, string to) =>
        Send<Sales>(HttpMethod.Get, At(place, "sales?from=" + Esc(from) + "&to=" + Esc(to)));

    public Task<Ordering> GetOrdering(string place) => Send<Ordering>(HttpMethod.Get, At(place, "ordering"));

    public async Task<List<StaffMember>> GetStaff(string place) =>
        (await Send<StaffReply>(HttpMethod.Get, At(place, "staff"))).Staff;

    /// <summary>state is "open" or "closed", kept for the given minutes.</summary>
    public Task SetOpenState(string place, string revision, string state, int minutes) =>
        Write(At(place, "open"), new { revision, state, minutes });

    public Task SetOrdering(string place, bool? enabled = null, int? replySeconds = null) =>
        Write(At(place, "ordering"), new { enabled, replySeconds });

    /// <summary>role is "owner" or "staff"; "none" removes the colleague.</summary>
    public Task SetStaff(string place, string username, string role) =>
        Write(At(place, "staff"), new { username, role });

    static string Esc(string s) => Uri.EscapeDataString(s);

    static string At(string place, string path) => "places/" + Esc(place) + "/" + path;

    async Task Write(string path, object body)
    {
        if (!(await Send<OkReply>(HttpMethod.Post, path, body)).Ok)
            throw new ApiException(500, "سرور درخواست را نپذیرفت.");
    }

    async Task<T> Send<T>(HttpMethod method, string path, object? body = null)
    {
        HttpResponseMessage reply;
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = JsonContent.Create(body, options: Json);
            reply = await http.SendAsync(request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException(0, "سرور در دسترس نیست. اتصال اینترنت را بررسی کن.");
        }
        using (reply)
        {
            var status = (int)reply.StatusCode;
            try
            {
                if (reply.IsSuccessStatusCode)
                    return await reply.Content.ReadFromJsonAsync<T>(Json) ?? throw new JsonException();
                var error = await reply.Content.ReadFromJsonAsync<ErrorReply>(Json);
                throw new ApiException(status, string.IsNullOrWhiteSpace(error?.Error) ? Fallback(status) : error.Error, error?.Order);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException)
            {
                throw new ApiException(status, reply.IsSuccessStatusCode ? "پاسخ سرور خوانا نبود." : Fallback(status));
            }
            catch (HttpRequestException)
            {
                throw new ApiException(0, "ارتباط با سرور قطع شد.");
            }
        }
    }

    static string Fallback(int status) => "سرور درخواست را انجام نداد (کد " + status + ").";

    sealed record ErrorReply(string? Error, Order? Order);

    public void Dispose() => http.Dispose();
}

/*
 * Hosts the stub service in the test process on a free loopback port, with a fresh seed each time.
 * Start waits for the port and derives ApiBase from it. SignIn and the customer-order helpers
 * drive the service as the panel and a customer's site would.
 */
using System.Net;
using System.Net.Http.Json;
using Merchant.Core;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the session and settings files are shared

namespace Merchant.Tests;

/// <summary>The stub service on a free loopback port, fresh from its seed.</summary>
public sealed class Stub : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, and Warning keeps request logs out of test output.
    /// </summary>
    readonly WebApplication app = StubService.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });

    public Uri ApiBase { get; private set; } = null!;

    public static async Task<Stub> Start()
    {
        var stub = new Stub();
        await stub.app.StartAsync();
        // The real port is only known once started, so ApiBase is read after StartAsync.
        stub.ApiBase = ApiClient.ParseApiBase(stub.app.Urls.First())!;
        return stub;
    }

    public async Task<ApiClient> SignIn(string user)
    {
        var api = new ApiClient(ApiBase, new CookieContainer());
        // Every seeded user's password is the username followed by "-1234".
        await api.Login(user, user + "-1234");
        return api;
    }

    /// <summary>A customer's order, as the ordering service's site places it.</summary>
    public async Task<HttpResponseMessage> CustomerOrder(string place, params (string Id, int Qty)[] items)
    {
        using var http = new HttpClient();
        // Posts without cookies, as an anonymous customer, using the client's JSON options so
        // field names match.
        return await http.PostAsJsonAsync(new Uri(ApiBase, "places/" + place + "/orders"),
            new { items = items.Select(i => new { id = i.Id, qty = i.Qty }) }, ApiClient.Json);
    }

    /// <summary>
    /// Throws if the order is refused, and returns the order the service created.
    /// </summary>
    public async Task<Order> NewOrder(string place, params (string Id, int Qty)[] items) =>
        (await (await CustomerOrder(place, items)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Order>(ApiClient.Json))!;

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}

/*
 * Runs each panel job end to end against a live stub service, through Merchant.Core's ApiClient
 * and its helpers. xUnit builds a new instance per test, so InitializeAsync starts a stub fresh
 * from its seed and DisposeAsync stops it, and no test sees another's orders, menu or staff. Tests
 * that use SessionStore or AppSettings touch files shared by the whole run, which is why Stub.cs
 * turns off parallel tests.
 */
using System.Net;
using Merchant.Core;

namespace Merchant.Tests;

/// <summary>One test a job of the panel, through Merchant.Core against the stub service.</summary>
public class JobTests : IAsyncLifetime
{
    /// <summary>
    /// Set by InitializeAsync, which xUnit runs before the test body, so it is never read while
    /// still null.
    /// </summary>
    Stub stub = null!;

    public async Task InitializeAsync() => stub = await Stub.Start();

    public async Task DisposeAsync() => await stub.DisposeAsync();

    const string Kabab = "kabab-meybod";

    /// <summary>
    /// Fails the test unless the call throws ApiException, and returns the HTTP status the service
    /// refused with.
    /// </summary>
    static async Task<int> Refused(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Status;

    [Fact]
    public async Task ServerAddressIsCheckedAndAStoppedServiceIsOffline()
    {
        // Addresses without a scheme, or with plain http on a public host, give null. The stub's
        // http loopback address is still accepted in Stub.Start.
        Assert.Null(ApiClient.ParseApiBase("shop.example"));
        Assert.Null(ApiClient.ParseApiBase("http://shop.example"));
        // Spaces are trimmed, and "../menu" resolving under /fa/ shows the parsed base is a folder
        // one level below the given path, ending in a slash.
        var api = ApiClient.ParseApiBase(" https://shop.example/fa ")!;
        Assert.Equal("https://shop.example/fa/menu?id=k", new Uri(api, "../menu?id=k").AbsoluteUri);

        // A reachable server that answers with an error status is not offline: 404 gives IsOffline
        // false. Once the stub is stopped, a failed connection gives IsOffline true.
        using var wrongFolder = new ApiClient(new Uri(stub.ApiBase, "../elsewhere/"), new CookieContainer());
        var e = await Assert.ThrowsAsync<ApiException>(wrongFolder.GetPanels);
        Assert.Equal((404, "سرور درخواست را انجام نداد (کد 404).", false), (e.Status, e.Message, e.IsOffline));
        await stub.DisposeAsync();
        using var client = new ApiClient(stub.ApiBase, new CookieContainer());
        Assert.True((await Assert.ThrowsAsync<ApiException>(client.GetMe)).IsOffline);
    }

    [Fact]
    public async Task SignInStaysAcrossRestartsUntilSignOut()
    {
        // The cookies come from the session file for this base. A failed login leaves them signed
        // out, so GetMe returns null instead of throwing.
        using var first = new ApiClient(stub.ApiBase, SessionStore.Load(stub.ApiBase));
        var wrong = await Assert.ThrowsAsync<ApiException>(() => first.Login("reza", "nope"));
        Assert.Equal((401, "نام کاربری یا گذرواژه درست نیست."), (wrong.Status, wrong.Message));
        Assert.Null(await first.GetMe());

        await first.Login("reza", "reza-1234");
        // Saving and then loading into a new client stands in for an app restart. Sessions are
        // kept per API base, so another base loads an empty container.
        SessionStore.Save(first.Cookies, first.ApiBase);
        using var again = new ApiClient(stub.ApiBase, SessionStore.Load(stub.ApiBase));
        Assert.Equal("reza", (await again.GetMe())!.Username);
        Assert.Empty(SessionStore.Load(new Uri("https://other.example/api/")).GetAllCookies());

        // Logout ends the session on the server and Clear removes the file. A client built
        // afterwards starts signed out.
        await again.Logout();
        SessionStore.Clear();
        Assert.Null(await new ApiClient(stub.ApiBase, SessionStore.Load(stub.ApiBase)).GetMe());
    }

    [Fact]
    public async Task PlacesComeWithRolesAndTheChosenOneIsRemembered()
    {
        // Signs each user in anew and lists "id:role" in the order GetPanels returns. A user with
        // no place gets an empty list.
        var roles = async (string user) => (await (await stub.SignIn(user)).GetPanels()).Select(p => p.Id + ":" + p.Role);
        Assert.Equal(new[] { "kabab-meybod:owner" }, await roles("reza"));
        Assert.Equal(new[] { "kabab-meybod:staff", "narenj-cafe:owner" }, await roles("ali"));
        Assert.Equal(new[] { "kabab-meybod:admin", "narenj-cafe:admin" }, await roles("admin"));
        Assert.Empty(await roles("mina"));

        // The chosen place goes through the settings file, so a fresh Load sees it.
        var settings = AppSettings.Load();
        settings.Place = "narenj-cafe";
        settings.Save();
        Assert.Equal("narenj-cafe", AppSettings.Load().Place);
    }

    [Fact]
    public async Task LiveOrdersPutTheWaitingOnesFirst()
    {
        var api = await stub.SignIn("ali");
        var reply = await api.GetOrders(Kabab);
        // SortActive drops finished orders and puts waiting ("submitted") ones first.
        var active = OrderFlow.SortActive(reply.Items);
        Assert.Equal(new[] { "submitted", "accepted" }, active.Select(o => o.Status));
        // The deadline is measured against the server's own clock, so the check doesn't depend on
        // the test machine's clock.
        Assert.InRange(active[0].ReplyBy!.Value - reply.ServerTime!.Value, 200, 300);
    }

    [Fact]
    public async Task OnlyNewWaitingOrdersAreAnnouncedAfterTheBacklog()
    {
        var api = await stub.SignIn("reza");
        var watch = new OrderWatch();
        // Ids of the waiting orders, which is what OrderWatch is fed on each poll.
        var waiting = async () => (await api.GetOrders(Kabab)).Items.Where(o => o.Status == "submitted").Select(o => o.Id).ToList();

        // The first look only summarises what was already waiting: one seeded order. Only orders
        // placed later are named, and an unchanged list gives None. After Reset, the next look is
        // a summary again, now counting 2.
        var backlog = watch.Observe(await waiting());
        Assert.Equal((NoticeKind.Backlog, 1), (backlog.Kind, backlog.Count));
        var placed = await stub.NewOrder(Kabab, ("m1", 2));
        var notice = watch.Observe(await waiting());
        Assert.Equal(NoticeKind.NewOrders, notice.Kind);
        Assert.Equal(new[] { placed.Id }, notice.Ids);
        Assert.Equal(NoticeKind.None, watch.Observe(await waiting()).Kind);
        watch.Reset();
        backlog = watch.Observe(await waiting());
        Assert.Equal((NoticeKind.Backlog, 2), (backlog.Kind, backlog.Count));
    }

    [Fact]
    public async Task AnOrderMovesAlongItsFlowAndAStaleStepShowsTheServersOrder()
    {
        var api = await stub.SignIn("ali");
        var active = OrderFlow.SortActive((await api.GetOrders(Kabab)).Items);

        // The third argument is the status the caller believes is current. A rejection with a
        // blank reason is refused with 400.
        var noReason = await Assert.ThrowsAsync<ApiException>(() => api.SetStatus("o1", "rejected", "submitted", " "));
        Assert.Equal(400, noReason.Status);
        // Adopt swaps the server's copy of the order into the list, so both active orders now read
        // accepted.
        active = OrderFlow.Adopt(await api.SetStatus("o1", "accepted", "submitted", null), active);
        Assert.Equal(new[] { "accepted", "accepted" }, active.Select(o => o.Status));

        // o1 is no longer submitted, so the server answers 409 and attaches its current copy of
        // the order.
        var stale = await Assert.ThrowsAsync<ApiException>(() => api.SetStatus("o1", "rejected", "submitted", "تمام شد"));
        Assert.Equal((409, "accepted"), (stale.Status, stale.Order!.Status));
        // A cancelled order is finished, and Adopt drops it from the active list.
        active = OrderFlow.Adopt(await api.SetStatus("o1", "cancelled", "accepted", "مشتری نیامد"), active);
        Assert.Equal(new[] { "o2" }, active.Select(o => o.Id));
    }

    [Fact]
    public async Task HistoryComesInPagesOfFiftyNewestFirst()
    {
        var api = await stub.SignIn("reza");
        // 51 orders are rejected on top of the seed's finished ones. The first page holds 50,
        // newest Updated first. Paging with before set to the last Updated gives the one remaining
        // new rejection plus the seed's three finished orders, 4 in all.
        for (var i = 0; i < 51; i++)
            await api.SetStatus((await stub.NewOrder(Kabab, ("m3", 1))).Id, "rejected", "submitted", "بسته‌ایم");

        var first = (await api.GetOrders(Kabab, history: true)).Items;
        Assert.Equal(50, first.Count);
        Assert.Equal(first.OrderByDescending(o => o.Updated), first);
        var next = (await api.GetOrders(Kabab, history: true, before: first[^1].Updated)).Items;
        Assert.Equal(new[] { "rejected", "completed", "rejected", "expired" }, next.Select(o => o.Status));
    }

    [Fact]
    public async Task OwnerSavesTheMenuAndAStaleRevisionIsRefused()
    {
        var api = await stub.SignIn("reza");
        var place = (await api.GetPanels())[0];
        // Drops the first item and appends one with no Id. The save carries the revision it was
        // based on.
        var items = place.Data.MenuItems.Skip(1).Append(new MenuItem { Name = "ماست", Price = "۲۰۰۰۰", Category = "سایر" }).ToList();
        await api.SaveMenu(place.Id, place.Revision, items);

        var saved = (await api.GetPanels())[0];
        // The server gives the new item an Id and moves the revision on, so a second save with the
        // old revision is refused with 409.
        Assert.NotEqual(place.Revision, saved.Revision);
        Assert.Equal(("ماست", false), (saved.Data.MenuItems[^1].Name, saved.Data.MenuItems[^1].Id == null));
        Assert.DoesNotContain(saved.Data.MenuItems, i => i.Id == "m1");
        Assert.Equal(409, await Refused(() => api.SaveMenu(place.Id, place.Revision, items)));
    }

    [Fact]
    public async Task StaffTurnsAnItemOffAndItCanNoLongerBeOrdered()
    {
        var api = await stub.SignIn("ali");
        // Staff may switch items off. A customer order for that item is then refused with 409.
        await api.SetAvailability(Kabab, "m1", false);
        Assert.False((await api.GetPanels())[0].Data.MenuItems[0].Available);
        Assert.Equal(HttpStatusCode.Conflict, (await stub.CustomerOrder(Kabab, ("m1", 1))).StatusCode);
    }

    [Fact]
    public async Task SalesCountTheCompletedOrdersOfTheRange()
    {
        var api = await stub.SignIn("reza");
        var (from, to) = SalesRange.Today(DateTimeOffset.UtcNow);
        var before = await api.GetSales(Kabab, from, to);
        var order = await stub.NewOrder(Kabab, ("m1", 2), ("m3", 1));
        // Each step names the status it moves from, walking the order to completed.
        foreach (var (status, expected) in new[] { ("accepted", "submitted"), ("ready", "accepted"), ("completed", "ready") })
            await api.SetStatus(order.Id, status, expected, null);

        var today = await api.GetSales(Kabab, from, to);
        Assert.Equal(before.Completed.Count + 1, today.Completed.Count);
        // The added value is that order's total. A one-day range yields exactly one day row, and
        // Average is Value divided by Count.
        Assert.Equal(before.Completed.Value + 385000, today.Completed.Value);
        Assert.Equal(today.Completed.Value, today.Days.Single().Value);
        Assert.Equal((today.Completed.Count, today.Completed.Value / today.Completed.Count), (today.StatusTotals["completed"], today.Completed.Average));
        Assert.Contains(today.TopItems, t => t.Id == "m1" && t.Qty >= 2);
        // The week starts on or before today, so it can't hold fewer completed orders.
        var week = await api.GetSales(Kabab, SalesRange.ThisWeek(DateTimeOffset.UtcNow).From, to);
        Assert.True(week.Completed.Count >= today.Completed.Count);
    }

    [Fact]
    public async Task SettingsOpenOrCloseTheShopAndSetOrdering()
    {
        var api = await stub.SignIn("reza");
        var revision = (await api.GetPanels())[0].Revision;
        // Closing moves the revision on, so reusing the old one is refused with 409. While the
        // shop is closed, customer orders are refused as well.
        await api.SetOpenState(Kabab, revision, "closed", 120);
        Assert.False((await api.GetOrdering(Kabab)).Open);
        Assert.Equal(HttpStatusCode.Conflict, (await stub.CustomerOrder(Kabab, ("m1", 1))).StatusCode);
        Assert.Equal(409, await Refused(() => api.SetOpenState(Kabab, revision, "open", 120)));

        // Each call changes only the setting it names: after both calls, ordering is off and the
        // reply time is 600.
        await api.SetOrdering(Kabab, enabled: false);
        await api.SetOrdering(Kabab, replySeconds: 600);
        var ordering = await api.GetOrdering(Kabab);
        Assert.Equal((false, 600), (ordering.Enabled, ordering.ReplySeconds));
    }

    [Fact]
    public async Task OwnerAddsChangesAndRemovesColleagues()
    {
        var staff = await stub.SignIn("ali");
        // Staff get 403 on the colleague list. Role "none" removes a colleague, who then sees no
        // places.
        Assert.Equal(403, await Refused(() => staff.GetStaff(Kabab)));
        var api = await stub.SignIn("reza");
        await api.SetStaff(Kabab, "mina", "staff");
        await api.SetStaff(Kabab, "ali", "owner");
        Assert.Equal(new[] { "reza:owner", "ali:owner", "mina:staff" }, (await api.GetStaff(Kabab)).Select(s => s.Username + ":" + s.Role));
        Assert.Single(await (await stub.SignIn("mina")).GetPanels());

        await api.SetStaff(Kabab, "mina", "none");
        Assert.Empty(await (await stub.SignIn("mina")).GetPanels());
    }

    [Fact]
    public async Task PublicMenuPageAndItsQrAreServed()
    {
        using var http = new HttpClient();
        // The public menu page sits beside the API folder and shows prices in Persian digits.
        var page = await http.GetStringAsync(new Uri(stub.ApiBase, "../menu?id=kabab-meybod"));
        Assert.Contains("کباب‌سرای میبد", page);
        Assert.Contains("۱۸۰٬۰۰۰ تومان", page);
        var png = await http.GetByteArrayAsync(new Uri(stub.ApiBase, "../menu/qr?id=kabab-meybod"));
        // The first four bytes match the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
    }
}

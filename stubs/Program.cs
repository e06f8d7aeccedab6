// A stand-in for the ordering service that the merchant panel talks to: it is not part of this
// project, so this small in-memory service does its work for the panel on this machine. It loads
// seed.json (beside it) at start; the seed's order times are seconds before the start, and a
// submitted order's reply time runs from when it was placed. Start it with
//   dotnet run --project stubs -- --urls http://127.0.0.1:5080
// and give the panel the address http://127.0.0.1:5080 (the API sits at /api/).
using System.Net;
using System.Text.Json;
using Merchant.Core;
using QRCoder;

public sealed class Seed
{
    public List<StubUser> Users { get; set; } = new();
    public List<StubPlace> Places { get; set; } = new();
}

public sealed class StubUser
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>A site admin sees every place.</summary>
    public bool Admin { get; set; }
}

public sealed class StubPlace
{
    public string Id { get; set; } = "";
    public string Revision { get; set; } = "";
    public PanelData Data { get; set; } = new();
    /// <summary>username to "owner" or "staff".</summary>
    public Dictionary<string, string> Roles { get; set; } = new();
    /// <summary>Open here is the usual state, when the merchant has set none for now.</summary>
    public Ordering Ordering { get; set; } = new();
    public List<Order> Orders { get; set; } = new();
}

record LoginBody(string Username, string Password);
record StatusBody(string Status, string Expected, string? Reason);
record MenuBody(string Revision, List<MenuItem> Items);
record AvailabilityBody(string Item, bool Available);
record OpenBody(string Revision, string State, int Minutes);
record OrderingBody(bool? Enabled, int? ReplySeconds);
record StaffBody(string Username, string Role);
record CustomerLine(string Id, int Qty);
record CustomerOrder(List<CustomerLine> Items);

public sealed class StubService
{
    readonly List<StubUser> users;
    readonly List<StubPlace> places;
    readonly Dictionary<string, string> sessions = new();

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var stub = new StubService(JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), ApiClient.Json)!);
        var gate = new SemaphoreSlim(1);
        // One request at a time; submitted orders past their reply time expire first.
        app.Use(async (ctx, next) =>
        {
            await gate.WaitAsync();
            try
            {
                stub.Expire();
                await next();
            }
            finally
            {
                gate.Release();
            }
        });
        stub.Map(app);
        return app;
    }

    StubService(Seed seed)
    {
        users = seed.Users;
        places = seed.Places;
        var start = Now;
        foreach (var o in places.SelectMany(p => p.Orders.Select(o => (p, o))))
        {
            o.o.Created = start - o.o.Created;
            o.o.Updated = o.o.Updated == 0 ? o.o.Created : start - o.o.Updated;
            if (o.o.Status == "submitted")
                o.o.ReplyBy = o.o.Created + o.p.Ordering.ReplySeconds;
        }
    }

    static double Now => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    const string SignInFirst = "اول وارد حساب شو.";

    static IResult Ok() => Results.Json(new OkReply { Ok = true });

    static IResult Fail(int status, string error, Order? order = null) => Results.Json(new { error, order }, statusCode: status);

    static string Ascii(string digits) => new(digits.Trim().Select(c => c is >= '۰' and <= '۹' ? (char)(c - '۰' + '0') : c).ToArray());

    static long? PriceOf(MenuItem item) => long.TryParse(Ascii(item.Price), System.Globalization.NumberStyles.None, null, out var p) ? p : null;

    void Expire()
    {
        var now = Now;
        foreach (var o in places.SelectMany(p => p.Orders).Where(o => o.Status == "submitted" && o.ReplyBy < now))
        {
            o.Status = "expired";
            o.Updated = now;
        }
    }

    static bool IsOpen(StubPlace p) => p.Data.OpenUntil > Now ? p.Data.OpenState == "open" : p.Ordering.Open;

    string? RoleOf(string user, StubPlace p) =>
        p.Roles.TryGetValue(user, out var role) ? role : users.Any(u => u.Username == user && u.Admin) ? "admin" : null;

    string? UserOf(HttpContext ctx) =>
        ctx.Request.Cookies.TryGetValue("session", out var token) && sessions.TryGetValue(token, out var user) ? user : null;

    /// <summary>Runs work for a signed-in user who has a role in the place.</summary>
    IResult InPlace(HttpContext ctx, string id, bool ownerOnly, Func<StubPlace, string, IResult> work)
    {
        if (UserOf(ctx) is not { } user)
            return Fail(401, SignInFirst);
        var place = places.FirstOrDefault(p => p.Id == id);
        var role = place == null ? null : RoleOf(user, place);
        if (place == null || role == null)
            return Fail(404, "این کسب‌وکار پیدا نشد.");
        if (ownerOnly && role != "owner")
            return Fail(403, "این کار فقط با مالک کسب‌وکار است.");
        return work(place, user);
    }

    void Map(WebApplication app)
    {
        app.MapPost("/api/login", (LoginBody body, HttpContext ctx) =>
        {
            if (!users.Any(u => u.Username == body.Username && u.Password == body.Password))
                return Fail(401, "نام کاربری یا گذرواژه درست نیست.");
            var token = NewId("s");
            sessions[token] = body.Username;
            ctx.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true, Path = "/", Expires = DateTimeOffset.UtcNow.AddDays(30) });
            return Ok();
        });

        app.MapPost("/api/logout", (HttpContext ctx) =>
        {
            if (ctx.Request.Cookies.TryGetValue("session", out var token))
                sessions.Remove(token);
            return Ok();
        });

        app.MapGet("/api/me", (HttpContext ctx) =>
            UserOf(ctx) is { } user ? Results.Json(new Me { Username = user }) : Fail(401, SignInFirst));

        app.MapGet("/api/panels", (HttpContext ctx) =>
        {
            if (UserOf(ctx) is not { } user)
                return Fail(401, SignInFirst);
            var items = places.Select(p => (p, role: RoleOf(user, p))).Where(x => x.role != null)
                .Select(x => new Panel { Id = x.p.Id, Revision = x.p.Revision, Data = x.p.Data, Role = x.role }).ToList();
            return Results.Json(new PanelsReply { Items = items });
        });

        // Active orders, or a page of 50 final ones updated before the cursor, newest first.
        app.MapGet("/api/places/{id}/orders", (string id, string? history, double? before, HttpContext ctx) =>
            InPlace(ctx, id, false, (place, _) => Results.Json(new OrdersReply
            {
                ServerTime = Now,
                Items = history == "1"
                    ? place.Orders.Where(o => !OrderFlow.IsActive(o.Status) && (before == null || o.Updated < before))
                        .OrderByDescending(o => o.Updated).Take(50).ToList()
                    : place.Orders.Where(o => OrderFlow.IsActive(o.Status)).ToList(),
            })));

        app.MapPost("/api/orders/{id}/status", (string id, StatusBody body, HttpContext ctx) =>
        {
            var place = places.FirstOrDefault(p => p.Orders.Any(o => o.Id == id));
            if (place == null)
                return Fail(404, "این سفارش پیدا نشد.");
            return InPlace(ctx, place.Id, false, (_, _) =>
            {
                var order = place.Orders.First(o => o.Id == id);
                if (order.Status != body.Expected)
                    return Fail(409, "وضعیت این سفارش پیش‌تر تغییر کرده است.", order);
                if (!OrderFlow.Actions(order.Status).Any(a => a.Status == body.Status))
                    return Fail(400, "این سفارش به این وضعیت نمی‌رود.");
                if (OrderFlow.NeedsReason(body.Status) && string.IsNullOrWhiteSpace(body.Reason))
                    return Fail(400, "دلیل را بنویس.");
                order.Status = body.Status;
                order.Reason = OrderFlow.NeedsReason(body.Status) ? body.Reason!.Trim() : order.Reason;
                order.Updated = Now;
                return Results.Json(order);
            });
        });

        app.MapPost("/api/places/{id}/menu", (string id, MenuBody body, HttpContext ctx) =>
            InPlace(ctx, id, true, (place, _) =>
            {
                if (body.Revision != place.Revision)
                    return Fail(409, "منو در جای دیگری تغییر کرده است.");
                foreach (var item in body.Items.Where(i => string.IsNullOrEmpty(i.Id)))
                    item.Id = NewId("m");
                place.Data.MenuItems = body.Items;
                place.Revision = NewId("r");
                return Ok();
            }));

        app.MapPost("/api/places/{id}/availability", (string id, AvailabilityBody body, HttpContext ctx) =>
            InPlace(ctx, id, false, (place, _) =>
            {
                if (place.Data.MenuItems.FirstOrDefault(i => i.Id == body.Item) is not { } item)
                    return Fail(404, "این مورد در منو نیست.");
                item.Available = body.Available;
                place.Revision = NewId("r");
                return Ok();
            }));

        app.MapGet("/api/places/{id}/sales", (string id, string from, string to, HttpContext ctx) =>
            InPlace(ctx, id, true, (place, _) => SalesRange.IsValid(from, to)
                ? Results.Json(Sales(place, from, to))
                : Fail(400, "بازه معتبر نیست.")));

        app.MapGet("/api/places/{id}/ordering", (string id, HttpContext ctx) =>
            InPlace(ctx, id, false, (place, _) => Results.Json(new Ordering
            {
                Enabled = place.Ordering.Enabled,
                Open = IsOpen(place),
                ReplySeconds = place.Ordering.ReplySeconds,
            })));

        app.MapPost("/api/places/{id}/ordering", (string id, OrderingBody body, HttpContext ctx) =>
            InPlace(ctx, id, false, (place, _) =>
            {
                place.Ordering.Enabled = body.Enabled ?? place.Ordering.Enabled;
                place.Ordering.ReplySeconds = body.ReplySeconds ?? place.Ordering.ReplySeconds;
                return Ok();
            }));

        app.MapPost("/api/places/{id}/open", (string id, OpenBody body, HttpContext ctx) =>
            InPlace(ctx, id, false, (place, _) =>
            {
                if (body.Revision != place.Revision)
                    return Fail(409, "اطلاعات کسب‌وکار در جای دیگری تغییر کرده است.");
                place.Data.OpenState = body.State;
                place.Data.OpenUntil = Now + body.Minutes * 60;
                place.Revision = NewId("r");
                return Ok();
            }));

        app.MapGet("/api/places/{id}/staff", (string id, HttpContext ctx) =>
            InPlace(ctx, id, true, (place, _) => Results.Json(new StaffReply
            {
                Staff = place.Roles.Select(r => new StaffMember { Username = r.Key, Role = r.Value }).ToList(),
            })));

        // role "none" removes the colleague.
        app.MapPost("/api/places/{id}/staff", (string id, StaffBody body, HttpContext ctx) =>
            InPlace(ctx, id, true, (place, _) =>
            {
                if (!users.Any(u => u.Username == body.Username))
                    return Fail(404, "کاربری با این نام نیست.");
                if (body.Role == "none")
                    place.Roles.Remove(body.Username);
                else
                    place.Roles[body.Username] = body.Role;
                return Ok();
            }));

        // A customer's order, as the ordering service takes it from its site.
        app.MapPost("/api/places/{id}/orders", (string id, CustomerOrder body) =>
        {
            if (places.FirstOrDefault(p => p.Id == id) is not { } place)
                return Fail(404, "این کسب‌وکار پیدا نشد.");
            if (!place.Ordering.Enabled || !IsOpen(place))
                return Fail(409, "این کسب‌وکار الان سفارش نمی‌گیرد.");
            var lines = new List<OrderLine>();
            foreach (var line in body.Items)
            {
                var item = place.Data.MenuItems.FirstOrDefault(i => i.Id == line.Id);
                if (item == null || !item.Available || PriceOf(item) is not { } price || line.Qty < 1)
                    return Fail(409, "«" + (item?.Name ?? line.Id) + "» الان سفارش‌پذیر نیست.");
                lines.Add(new OrderLine { Id = line.Id, Name = item.Name, Qty = line.Qty, Price = price });
            }
            if (lines.Count == 0)
                return Fail(400, "سفارش خالی است.");
            var now = Now;
            var order = new Order
            {
                Id = NewId("o"),
                Number = place.Orders.Select(o => o.Number).DefaultIfEmpty(0).Max() + 1,
                Status = "submitted",
                Items = lines,
                Total = lines.Sum(l => l.Price * l.Qty),
                Created = now,
                Updated = now,
                ReplyBy = now + place.Ordering.ReplySeconds,
            };
            place.Orders.Add(order);
            return Results.Json(order);
        });

        app.MapGet("/menu", (string id) =>
        {
            if (places.FirstOrDefault(p => p.Id == id) is not { } place)
                return Results.NotFound();
            Func<string?, string?> e = WebUtility.HtmlEncode;
            var rows = string.Concat(place.Data.MenuItems.Select(i =>
                $"<li>{e(i.Name)} — {(PriceOf(i) is { } p ? Fa.Money(p) : "بدون قیمت")}{(i.Available ? "" : " (ناموجود)")}</li>"));
            return Results.Content($"<!doctype html><html dir=\"rtl\" lang=\"fa\"><meta charset=\"utf-8\"><title>{e(place.Data.Title ?? id)}</title>"
                + $"<h1>{e(place.Data.Title ?? id)}</h1><p>{(IsOpen(place) ? "باز" : "بسته")}</p><ul>{rows}</ul></html>", "text/html; charset=utf-8");
        });

        app.MapGet("/menu/qr", (string id, HttpContext ctx) =>
        {
            var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/menu?id={Uri.EscapeDataString(id)}";
            using var qr = new QRCodeGenerator().CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            return Results.File(new PngByteQRCode(qr).GetGraphic(8), "image/png");
        });
    }

    static DateOnly DayOf(Order o) => SalesRange.IranDay(DateTimeOffset.FromUnixTimeMilliseconds((long)(o.Created * 1000)));

    /// <summary>The range's orders by the Iran day they were placed on.</summary>
    static Sales Sales(StubPlace place, string from, string to)
    {
        var start = SalesRange.Parse(from)!.Value;
        var end = SalesRange.Parse(to)!.Value;
        var orders = place.Orders
            .Where(o => DayOf(o) is var day && day >= start && day <= end)
            .OrderByDescending(o => o.Created).ToList();
        var done = orders.Where(o => o.Status == "completed").ToList();
        long value = done.Sum(o => o.Total);
        var byDay = done.ToLookup(DayOf);
        return new Sales
        {
            From = from,
            To = to,
            Completed = new SalesCompleted { Count = done.Count, Value = value, Average = done.Count == 0 ? 0 : value / done.Count },
            StatusTotals = orders.GroupBy(o => o.Status).ToDictionary(g => g.Key, g => g.Count()),
            Days = Enumerable.Range(0, end.DayNumber - start.DayNumber + 1).Select(start.AddDays).Select(day =>
                new SalesDay { Date = SalesRange.Format(day), Count = byDay[day].Count(), Value = byDay[day].Sum(o => o.Total) }).ToList(),
            TopItems = done.SelectMany(o => o.Items).GroupBy(i => i.Id)
                .Select(g => new SalesTopItem { Id = g.Key, Name = g.First().Name, Qty = g.Sum(i => i.Qty), Value = g.Sum(i => i.Qty * i.Price) })
                .OrderByDescending(t => t.Qty).Take(10).ToList(),
            Orders = orders,
        };
    }
}

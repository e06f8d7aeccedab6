/*
 * Runs the merchant desktop window as a single view model. It turns a typed server address into an
 * ApiClient, signs in, lists the places the user may manage, then loads orders, menu, sales and
 * settings for the selected place. Place-bound requests capture the PlaceScope generation, through
 * Run or directly in Poll, and Leave advances that generation while wiping all per-place state, so
 * replies for a place that is no longer selected are dropped. Poll refreshes the live orders,
 * measures server clock skew and feeds OrderWatch to decide what to announce. Unsaved menu edits
 * are detected by comparing serialized JSON against the last loaded snapshot.
 */
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Merchant.Core;

namespace Merchant.Desktop;

// One presentation state, so every screen change notifies the UI exactly once.
public sealed class MainViewModel : Observable
{
    /// <summary>
    /// Null until Connect parses a valid address and after ChangeServer clears it; every caller
    /// checks for null before using it.
    /// </summary>
    ApiClient? client;
    readonly AppSettings settings = AppSettings.Load();
    /// <summary>
    /// Generation counter for the selected place: Leave advances it, and work captures Generation
    /// before awaiting so IsCurrent can reject replies that belong to an earlier selection.
    /// </summary>
    readonly PlaceScope scope = new();
    /// <summary>
    /// Receives the submitted order ids on each successful poll and returns the notice to show; it
    /// is reset on Leave and told when the connection drops.
    /// </summary>
    readonly OrderWatch watch = new();
    /// <summary>
    /// Keeps Poll calls from overlapping; it is cleared in a finally block, so a failed request
    /// does not block later polls.
    /// </summary>
    bool polling;
    /// <summary>
    /// Server clock minus local clock, in seconds. For example, a server time of 1000.5 against a
    /// local 1000.0 gives 0.5. It is passed to every row's Tick.
    /// </summary>
    double skew;
    List<Order> active = new(); // the merchant's own buckets plus handed-off orders
    List<Order>? history; // loaded history; null while showing the live list
    /// <summary>
    /// Fingerprint of the list the order rows were last built from; Leave resets it to empty so the
    /// next ShowOrders always rebuilds.
    /// </summary>
    string ordersSignature = "";
    List<Panel> places = new();
    List<MenuItem> menu = new();
    /// <summary>
    /// JSON of the menu as last loaded or reverted. An empty list serializes to "[]", so the value
    /// set by Leave keeps Dirty false for an empty menu.
    /// </summary>
    string savedMenuJson = "[]";
    /// <summary>
    /// Server revision the loaded menu came from; SaveMenu sends it so a concurrent change
    /// elsewhere comes back as a 409.
    /// </summary>
    string revision = "";
    /// <summary>
    /// Null until LoadSettings succeeds; every ordering-based label returns empty text meanwhile.
    /// </summary>
    Ordering? ordering;
    /// <summary>
    /// Raised by each Toast call so that only the newest message's timer clears the text.
    /// </summary>
    int toastSerial;
    string toastText = "";

    public string ServerText { get; set; } = "";
    public string ErrorText { get; private set; } = "";
    public List<PlaceRow> Places { get; private set; } = new();
    public List<OrderRow> Orders { get; private set; } = new();
    public List<MenuRow> MenuRows { get; private set; } = new();
    public List<string> Categories { get; private set; } = new();
    public List<DayRow> SalesDays { get; private set; } = new();
    public List<TopRow> SalesTop { get; private set; } = new();
    public List<OrderRow> SalesOrders { get; private set; } = new();
    public List<StaffRow> Staff { get; private set; } = new();
    /// <summary>
    /// Free text from the input; SetReply accepts Persian as well as ASCII digits here.
    /// </summary>
    public string ReplyMinutes { get; set; } = "5";

    public MainViewModel()
    {
        ServerText = settings.Server;
        Sound = settings.Sound;
    }

    public Phase Phase { get; private set; }
    public Tab Tab { get; private set; }
    public Me? Me { get; private set; }
    public string? PlaceId { get; private set; }
    public bool Offline { get; private set; }
    public bool Loaded { get; private set; }
    public bool SigningIn { get; private set; }
    public bool HistoryMore { get; private set; }
    public Sales? Sales { get; private set; }
    public DateTime? SalesFrom { get; set; }
    public DateTime? SalesTo { get; set; }
    public bool Sound { get; set; }

    public bool IsLoading => Phase == Phase.Loading;
    public bool IsServer => Phase == Phase.Server;
    public bool IsUnreachable => Phase == Phase.Unreachable;
    public bool IsSignIn => Phase == Phase.SignIn;
    public bool IsNoPlaces => Phase == Phase.NoPlaces;
    public bool IsWorkspace => Phase == Phase.Workspace;
    public bool IsOrdersTab => Tab == Tab.Orders;
    public bool IsMenuTab => Tab == Tab.Menu;
    public bool IsSalesTab => Tab == Tab.Sales;
    public bool IsSettingsTab => Tab == Tab.Settings;

    /// <summary>
    /// Null when no place is selected or the id is missing from the loaded list; IsOwner is then
    /// false and the UI shows the staff view.
    /// </summary>
    Panel? Place => places.FirstOrDefault(p => p.Id == PlaceId);
    public bool IsOwner => Place?.IsOwner == true;
    public bool IsStaffView => !IsOwner;
    public string RoleLabel => RoleName(Place?.Role);
    /// <summary>
    /// Counts only the live list, so the badge and title keep counting waiting orders while history
    /// is on screen.
    /// </summary>
    public int Waiting => active.Count(o => o.Status == "submitted");
    public bool ShowingHistory => history != null;
    public bool ShowingActive => history == null;
    /// <summary>
    /// Raises the banner only when orders are waiting and the live list is not already visible,
    /// either because another tab is open or because history is showing.
    /// </summary>
    public bool AlertVisible => Waiting > 0 && (Tab != Tab.Orders || history != null);
    public string AlertText => Fa.Number(Waiting) + " سفارش تازه منتظر پاسخ است — دیدن سفارش‌ها";
    public string OrdersTabLabel => "سفارش‌ها" + (Waiting > 0 ? " (" + Fa.Number(Waiting) + ")" : "");
    public string WindowTitle => (Waiting > 0 ? "(" + Fa.Number(Waiting) + ") " : "") + "پنل کسب‌وکار · " + App.CityName;
    public string OrdersHeading => ShowingHistory ? "تاریخچهٔ سفارش‌ها" : "سفارش‌های جاری";
    public string HistoryButtonLabel => ShowingHistory ? "سفارش‌های جاری" : "تاریخچه";
    public string SoundLabel => "صدای سفارش تازه: " + (Sound ? "روشن" : "خاموش");
    /// <summary>
    /// Empty when rows exist. Otherwise it picks the history message, or the live message once a
    /// poll has succeeded (Loaded), or a loading message before that.
    /// </summary>
    public string OrdersEmptyText => Orders.Count > 0 ? "" : ShowingHistory
        ? "هنوز سفارشی در تاریخچه نیست."
        : Loaded ? "سفارش جاری نداری. سفارش تازه همین‌جا و بالای هر بخش دیگر نشان داده می‌شود."
        : "در حال دریافت سفارش‌ها…";
    public bool HistoryMoreVisible => ShowingHistory && HistoryMore;
    public string ToastText => toastText;
    public bool ToastVisible => toastText.Length > 0;
    /// <summary>
    /// Serializes the whole menu on every read; editing a field back to its loaded value makes
    /// Dirty false again.
    /// </summary>
    public bool Dirty => JsonSerializer.Serialize(menu, ApiClient.Json) != savedMenuJson;
    public bool MenuEmpty => menu.Count == 0;
    public string MenuHelp => IsOwner
        ? "قیمت به تومان است؛ خانهٔ خالی یعنی «بدون قیمت» و قابل سفارش نیست. تغییر موجودی همان لحظه اعمال می‌شود؛ تغییر نام و قیمت با «ذخیرهٔ منو»."
        : "می‌توانی موجودی هر مورد را روشن یا خاموش کنی. تغییر قیمت و منو با مالک است.";
    public bool HasSales => Sales != null;
    /// <summary>
    /// Shows a single day when From equals To, and a "from to" pair otherwise.
    /// </summary>
    public string SalesRangeText => Sales == null ? "" : "بازه: " + Fa.Day(Sales.From) + (Sales.From == Sales.To ? "" : " تا " + Fa.Day(Sales.To));
    public string SalesValue => Fa.Money(Sales?.Completed.Value ?? 0);
    public string SalesCount => Fa.Number(Sales?.Completed.Count ?? 0);
    public string SalesAverage => Fa.Money(Sales?.Completed.Average ?? 0);
    /// <summary>
    /// Three counts in the fixed order rejected, cancelled, expired, with 0 for a missing key;
    /// totals of {rejected: 2} give 2 · 0 · 0 in Persian digits.
    /// </summary>
    public string SalesOther => string.Join(" · ", new[] { "rejected", "cancelled", "expired" }
        .Select(k => Fa.Number(Sales != null && Sales.StatusTotals.TryGetValue(k, out var v) ? v : 0)));
    public bool SalesTopEmpty => Sales != null && SalesTop.Count == 0;
    public bool SalesOrdersEmpty => Sales != null && SalesOrders.Count == 0;
    public bool HasOrdering => ordering != null;
    public string OpenText => ordering == null ? "" : (ordering.Open ? "باز" : "بسته");
    /// <summary>
    /// Integer division drops the remainder: 150 reply seconds show as 2 minutes.
    /// </summary>
    public string OrderingText => ordering == null ? ""
        : "سفارش از برنامه: " + (ordering.Enabled ? "روشن" : "خاموش") + " · مهلت پاسخ: " + Fa.Number(ordering.ReplySeconds / 60) + " دقیقه";
    public string OrderingToggleLabel => ordering?.Enabled == true ? "خاموش کردن سفارش" : "روشن کردن سفارش";
    /// <summary>
    /// Resolved against ApiBase, so "../" steps up one path segment; a base ending in /api/ yields
    /// /menu?id=… on the same host.
    /// </summary>
    public string PublicMenuUrl => client != null && PlaceId != null
        ? new Uri(client.ApiBase, "../menu?id=" + Uri.EscapeDataString(PlaceId)).AbsoluteUri : "";
    public string PublicQrUrl => client != null && PlaceId != null
        ? new Uri(client.ApiBase, "../menu/qr?id=" + Uri.EscapeDataString(PlaceId)).AbsoluteUri : "";

    /// <summary>
    /// Any role other than owner or staff, including null, gets the third label.
    /// </summary>
    public static string RoleName(string? role) => role == "owner" ? "مالک" : role == "staff" ? "کارمند" : "مدیر سایت";

    /// <summary>
    /// The default hooks answer yes and give no reason. Until they are replaced, unsaved menu edits
    /// are discarded without asking and actions that need a reason do nothing.
    /// </summary>
    public Func<string, bool> Confirm { get; set; } = _ => true;
    public Func<Order, OrderAction, string?> AskReason { get; set; } = (a, b) => null;

    public async Task Start() => await Connect();

    public async Task Connect()
    {
        // An address that does not parse sends the user to the server screen and leaves the
        // current client in place.
        var parsed = ApiClient.ParseApiBase(ServerText);
        if (parsed == null)
        {
            SetPhase(Phase.Server);
            return;
        }
        client?.Dispose();
        // Reuses any session stored for this base address, so a saved login skips the sign-in
        // screen.
        client = new ApiClient(parsed, SessionStore.Load(parsed));
        SetPhase(Phase.Loading);
        await Boot();
    }

    public async Task SaveServer()
    {
        if (ApiClient.ParseApiBase(ServerText) == null)
        {
            Toast("نشانی سرور معتبر نیست. نشانی کامل با https وارد کن.");
            return;
        }
        // The trimmed text is what gets stored and shown.
        ServerText = ServerText.Trim();
        settings.Server = ServerText;
        settings.Save();
        await Connect();
    }

    public void ChangeServer()
    {
        // Leave runs before the client goes away, so replies still in flight fail their generation
        // check.
        Leave();
        client?.Dispose();
        client = null;
        SetPhase(Phase.Server);
    }

    /// <summary>
    /// Routes to a screen: no client goes to the server screen, no current user to sign-in, an
    /// empty place list to NoPlaces, and otherwise the workspace. In the workspace it selects the
    /// saved place if it is still listed, or the first one.
    /// </summary>
    public async Task Boot()
    {
        if (client == null)
        {
            SetPhase(Phase.Server);
            return;
        }
        try
        {
            Me = await client.GetMe();
            if (Me == null)
            {
                Leave();
                SetPhase(Phase.SignIn);
                return;
            }
            places = await client.GetPanels();
            Places = places.Select(p => new PlaceRow { Id = p.Id, Label = p.Title + " — " + RoleName(p.Role) }).ToList();
            if (places.Count == 0)
            {
                Leave();
                SetPhase(Phase.NoPlaces);
                return;
            }
            // Set without notifying because Select raises right after; it must come before Select
            // because Poll only runs in the Workspace phase.
            Phase = Phase.Workspace;
            Select(places.Any(p => p.Id == settings.Place) ? settings.Place! : places[0].Id);
        }
        catch (ApiException e)
        {
            // An expired session sends the user to sign-in, whatever screen is showing.
            if (e.Status == 401)
            {
                Leave();
                SetPhase(Phase.SignIn);
                return;
            }
            // Before the workspace exists, a failure shows the Unreachable screen with the
            // message; inside the workspace it only raises a toast and keeps the current screen.
            if (Phase != Phase.Workspace)
            {
                ErrorText = e.Message;
                SetPhase(Phase.Unreachable);
                return;
            }
            Toast(e.Message);
        }
    }

    public async Task SignIn(string username, string password)
    {
        // A second sign-in request while one is running is ignored.
        if (client == null || SigningIn)
            return;
        SigningIn = true;
        RaiseAll();
        try
        {
            await client.Login(username.Trim(), password);
            // Persisting the cookies lets the next Connect restore this session.
            SessionStore.Save(client.Cookies, client.ApiBase);
            await Boot();
        }
        catch (ApiException e)
        {
            Toast(e.Message);
        }
        // Reached after both success and ApiException, so the sign-in form is enabled again either
        // way.
        SigningIn = false;
        RaiseAll();
    }

    public async Task SignOut()
    {
        // The user can cancel sign-out to keep unsaved menu edits.
        if (!LeaveOk())
            return;
        // Local state is cleared first so the UI switches at once; the server logout runs
        // afterwards and its failure is ignored. The client object stays for the next sign-in.
        var previous = client;
        Leave();
        Me = null;
        places = new List<Panel>();
        Places = new List<PlaceRow>();
        SessionStore.Clear();
        SetPhase(Phase.SignIn);
        try
        {
            if (previous != null)
                await previous.Logout();
        }
        catch (ApiException)
        {
            // The local session is already removed.
        }
    }

    void Leave()
    {
        // Advancing the generation first invalidates every pending reply for the old place before
        // its state is wiped.
        scope.Advance();
        watch.Reset();
        PlaceId = null;
        active = new List<Order>();
        history = null;
        HistoryMore = false;
        Offline = false;
        Loaded = false;
        ordersSignature = "";
        Orders = new List<OrderRow>();
        menu = new List<MenuItem>();
        savedMenuJson = "[]";
        revision = "";
        MenuRows = new List<MenuRow>();
        Categories = new List<string>();
        Sales = null;
        SalesDays = new List<DayRow>();
        SalesTop = new List<TopRow>();
        SalesOrders = new List<OrderRow>();
        ordering = null;
        Staff = new List<StaffRow>();
    }

    void SetPhase(Phase phase)
    {
        Phase = phase;
        RaiseAll();
    }

    // True when navigation may proceed; false when the merchant keeps
    // their unsaved menu changes (the switch is then cancelled).
    public bool LeaveOk()
    {
        if (!Dirty)
            return true;
        if (!Confirm("تغییرهای منو ذخیره نشده‌اند. بدون ذخیره ادامه می‌دهی؟"))
            return false;
        // Discarding restores the menu from the snapshot, which also makes Dirty false again.
        menu = JsonSerializer.Deserialize<List<MenuItem>>(savedMenuJson, ApiClient.Json) ?? new List<MenuItem>();
        BuildMenuRows();
        return true;
    }

    public void RequestPlace(string id)
    {
        if (id == PlaceId)
            return;
        if (!LeaveOk())
        {
            // Notifying again lets a place selector bound to PlaceId return to the unchanged
            // current place.
            RaiseAll();
            return;
        }
        Select(id);
    }

    /// <summary>
    /// Clears the old place's state, persists the new choice, loads the current tab and starts a
    /// poll without awaiting it.
    /// </summary>
    void Select(string id)
    {
        Leave();
        PlaceId = id;
        settings.Place = id;
        settings.Save();
        // Sales belong to owners only, so a staff member landing on that tab is moved to Orders.
        if (!IsOwner && Tab == Tab.Sales)
            Tab = Tab.Orders;
        RaiseAll();
        LoadTab();
        Poll();
    }

    public void RequestTab(Tab wanted)
    {
        // Any tab switch closes history. A refused switch still notifies, so a bound tab control
        // snaps back.
        if (wanted != Tab && LeaveOk())
        {
            history = null;
            Tab = wanted;
            ShowOrders();
            LoadTab();
        }
        RaiseAll();
    }

    // Every way back to live orders lands here, so they all
    // behave alike: switching an unsaved menu asks first, and cancelling
    // keeps the history open.
    public void ShowOrdersTab()
    {
        // && binds tighter than ||, so this returns when outside the workspace or when the live
        // list is already showing.
        if (Phase != Phase.Workspace || Tab == Tab.Orders && history == null)
            return;
        if (LeaveOk())
        {
            history = null;
            Tab = Tab.Orders;
            ShowOrders();
        }
        RaiseAll();
    }

    void LoadTab()
    {
        // The Orders tab has no loader here because Poll keeps its data current.
        switch (Tab)
        {
            case Tab.Menu: LoadMenu(); break;
            case Tab.Sales: LoadSalesToday(); break;
            case Tab.Settings: LoadSettings(); break;
        }
    }

    public async void Toast(string message)
    {
        // Only the latest toast clears the text, so an older timer never
        // hides a newer message.
        var serial = ++toastSerial;
        toastText = message;
        RaiseAll();
        await Task.Delay(4000);
        if (serial == toastSerial)
        {
            toastText = "";
            RaiseAll();
        }
    }

    /// <summary>
    /// Captures the client and PlaceId at call time and hands the work a freshness check for the
    /// current generation; an ApiException is reported only if the generation still matches.
    /// </summary>
    async Task Run(Func<ApiClient, string, Func<bool>, Task> work)
    {
        if (client == null || PlaceId == null)
            return;
        var token = scope.Generation;
        try
        {
            await work(client, PlaceId, () => scope.IsCurrent(token));
        }
        catch (ApiException e)
        {
            Report(e, token);
        }
    }

    void Report(ApiException error, int token)
    {
        if (!scope.IsCurrent(token))
            return;
        if (error.Status == 401)
        {
            // A 401 reruns Boot without awaiting it, which leads to the sign-in screen.
            _ = Boot();
            return;
        }
        Toast(error.Message);
    }

    public async Task Poll()
    {
        // Returns at once outside the workspace, without a place, or while another poll is
        // running.
        if (Phase != Phase.Workspace || client == null || PlaceId == null || polling)
            return;
        polling = true;
        var token = scope.Generation;
        try
        {
            var reply = await client.GetOrders(PlaceId);
            if (!scope.IsCurrent(token))
                return;
            if (reply.ServerTime != null)
                skew = reply.ServerTime.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            active = OrderFlow.SortActive(reply.Items);
            Offline = false;
            Loaded = true;
            var submitted = active.Where(o => o.Status == "submitted").ToList();
            // Only submitted orders are watched; the notice decides whether anything is announced.
            Announce(watch.Observe(submitted.Select(o => o.Id).ToList()), submitted);
            ShowOrders();
            RaiseAll();
        }
        catch (ApiException e)
        {
            if (!scope.IsCurrent(token))
                return;
            // Connection failures and 5xx replies only set the offline flag, with no toast; other
            // errors go through Report, where a 401 triggers Boot.
            if (e.IsOffline || e.Status >= 500)
            {
                Offline = true;
                watch.ConnectionLost();
                RaiseAll();
            }
            else
                Report(e, token);
        }
        finally
        {
            polling = false;
        }
    }

    /// <summary>
    /// A backlog notice gives one summary toast, a new-orders notice gives one toast per new order,
    /// and any other kind shows nothing.
    /// </summary>
    void Announce(OrderNotice notice, List<Order> submitted)
    {
        var place = Place?.Title ?? "پنل کسب‌وکار";
        if (notice.Kind == NoticeKind.Backlog)
        {
            Toasts.Show(place, Fa.Number(notice.Count) + " سفارش منتظر پاسخ شماست.", Sound);
            return;
        }
        if (notice.Kind != NoticeKind.NewOrders)
            return;
        // Announce the round's own orders, not the whole backlog — on
        // connect the full waiting list would flood an owner who simply
        // opened the window.
        foreach (var order in submitted.Where(o => notice.Ids.Contains(o.Id)))
        {
            // Each entry reads quantity × name; two teas become "۲ × tea".
            var items = string.Join("، ", order.Items.Select(i => Fa.Number(i.Qty) + " × " + i.Name));
            Toasts.Show(place + " · سفارش تازه " + order.Number, items + " — " + Fa.Money(order.Total), Sound);
        }
    }

    // The row list rebuilds only when order content actually changed, so the
    // periodic tick below keeps scroll position and text selection intact.
    void ShowOrders()
    {
        var source = history ?? active;
        // For example, a live order a1, submitted, updated 100 gives "a|a1:submitted:100". The h/a
        // prefix forces a rebuild when switching between history and live lists with identical
        // content.
        var signature = (history != null ? "h|" : "a|") + string.Join(",", source.Select(o => o.Id + ":" + o.Status + ":" + o.Updated));
        if (signature != ordersSignature)
        {
            ordersSignature = signature;
            Orders = source.Select(o => new OrderRow(o, true)).ToList();
        }
        Tick();
    }

    /// <summary>
    /// Updates time-dependent row text using the skew-corrected clock, for both the order list and
    /// the sales order list.
    /// </summary>
    public void Tick()
    {
        foreach (var row in Orders)
            row.Tick(skew);
        foreach (var row in SalesOrders)
            row.Tick(skew);
    }

    public async Task Act(ActionRow row)
    {
        string? reason = null;
        // A blank reason cancels the action before any request is sent.
        if (OrderFlow.NeedsReason(row.Action.Status))
        {
            reason = AskReason(row.Order, row.Action);
            if (string.IsNullOrWhiteSpace(reason))
                return;
        }
        await Run(async (api, _, fresh) =>
        {
            try
            {
                // Sends the status the order had when displayed along with the target, so the
                // server can refuse a transition that is no longer current; Adopt merges the reply
                // into the live list.
                var updated = await api.SetStatus(row.Order.Id, row.Action.Status, row.Order.Status, reason);
                if (fresh())
                    active = OrderFlow.Adopt(updated, active);
            }
            catch (ApiException e) when (e.Status == 409 && e.Order != null)
            {
                // Another device finished it first. The server's current order
                // is attached to the 409, so show that rather than retrying a
                // stale transition.
                if (!fresh())
                    return;
                active = OrderFlow.Adopt(e.Order, active);
                Toast("این سفارش در دستگاه دیگری تغییر کرده بود؛ وضعیت تازه نشان داده شد.");
            }
            if (fresh())
            {
                ShowOrders();
                RaiseAll();
            }
        });
        // Refreshes the live list afterwards; it returns at once if another poll is already
        // running.
        await Poll();
    }

    public async Task ToggleHistory()
    {
        if (history != null)
        {
            history = null;
            ShowOrders();
            RaiseAll();
            return;
        }
        await LoadHistory(null);
    }

    /// <summary>
    /// Uses the last loaded order's Updated value as the cursor, or null for the first page when
    /// history is empty.
    /// </summary>
    public Task LoadMoreHistory() => LoadHistory(history is { Count: > 0 } ? history[^1].Updated : null);

    Task LoadHistory(double? before)
    {
        return Run(async (api, place, fresh) =>
        {
            var reply = await api.GetOrders(place, history: true, before: before);
            if (!fresh())
                return;
            // The first page replaces whatever was loaded; the next pages
            // append the earlier orders.
            history = (before == null ? new List<Order>() : history ?? new List<Order>()).Concat(reply.Items).ToList();
            // A page of 50 or more assumes more may exist; if exactly 50 were the last ones, the
            // next load returns none and hides the button.
            HistoryMore = reply.Items.Count >= 50;
            ShowOrders();
            RaiseAll();
        });
    }

    public void ToggleSound()
    {
        // Persisted at once; turning sound on plays a sample.
        Sound = !Sound;
        settings.Sound = Sound;
        settings.Save();
        if (Sound)
            SystemSounds.Asterisk.Play();
        RaiseAll();
    }

    // ------------------------------------------------------------- menu

    public Task LoadMenu()
    {
        return Run(async (api, place, fresh) =>
        {
            // Fetches every panel and picks this one. If the place is gone, Boot picks a place
            // again.
            var list = await api.GetPanels();
            if (!fresh())
                return;
            var mine = list.FirstOrDefault(p => p.Id == place);
            if (mine == null)
            {
                await Boot();
                return;
            }
            // The place list is replaced too, so a role change reaches IsOwner.
            places = list;
            menu = mine.Data.MenuItems;
            // Snapshot and revision are taken together right after loading, so Dirty starts false.
            savedMenuJson = JsonSerializer.Serialize(menu, ApiClient.Json);
            revision = mine.Revision;
            BuildMenuRows();
        });
    }

    /// <summary>
    /// Groups rows by category in order of first appearance, with empty categories under the
    /// default label. The first flag marks the first row of each group, and each row's callback
    /// re-evaluates Dirty after an edit.
    /// </summary>
    void BuildMenuRows()
    {
        var rows = new List<MenuRow>();
        Categories = menu.Select(m => string.IsNullOrEmpty(m.Category) ? "سایر" : m.Category).Distinct().ToList();
        foreach (var category in Categories)
        {
            var first = true;
            foreach (var item in menu.Where(m => (string.IsNullOrEmpty(m.Category) ? "سایر" : m.Category) == category))
            {
                rows.Add(new MenuRow(item, IsOwner, first, () => Raise(nameof(Dirty))));
                first = false;
            }
        }
        MenuRows = rows;
        RaiseAll();
    }

    public void RemoveItem(MenuRow row)
    {
        // Removes by reference, so only this exact item goes even if another has the same name.
        menu.Remove(row.Item);
        BuildMenuRows();
    }

    public bool AddItem(string name, string price, string category)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            Toast("نام مورد را بنویس.");
            return false;
        }
        category = category.Trim();
        // An empty category gets the same default label the grouping uses.
        menu.Add(new MenuItem { Name = name, Price = price.Trim(), Category = category.Length == 0 ? "سایر" : category });
        BuildMenuRows();
        return true;
    }

    public Task SaveMenu()
    {
        // Snapshot the edits and the revision they were made against up
        // front, so changes made while the request runs don't alter what
        // this save sends.
        var sentRevision = revision;
        var items = menu.ToList();
        return Run(async (api, place, fresh) =>
        {
            try
            {
                await api.SaveMenu(place, sentRevision, items);
                if (!fresh())
                    return;
                Toast("منو ذخیره و منتشر شد.");
                // Reloading after a save refreshes the revision and the snapshot, so Dirty turns
                // false.
                await LoadMenu();
            }
            catch (ApiException e) when (e.Status == 409)
            {
                // Another phone changed the menu since this session opened.
                // Keep the edits and ask for a deliberate reload, so nothing
                // the merchant typed is silently replaced.
                if (fresh())
                    Toast("منو در جای دیگری تغییر کرده است. تغییرهایت همین‌جا مانده؛ «بازخوانی منو» را بزن و دوباره اعمال کن.");
            }
        });
    }

    public async Task ReloadMenu()
    {
        if (LeaveOk())
            await LoadMenu();
    }

    public async Task SetAvailable(MenuRow row)
    {
        // Items added since the last load have no Id yet, so the server cannot address them.
        if (row.Item.Id == null)
        {
            Toast("این مورد هنوز ذخیره نشده است.");
            return;
        }
        // The toggle ends with LoadMenu, which replaces the whole menu; that is why unsaved edits
        // need a confirmation here.
        if (Dirty && !Confirm("تغییرهای ذخیره‌نشدهٔ منو با این کار از بین می‌رود. ادامه می‌دهی؟"))
            return;
        // Id and target value are taken before awaiting, so the request matches the row as it was
        // clicked.
        var item = row.Item.Id;
        var available = !row.Item.Available;
        await Run(async (api, place, fresh) =>
        {
            await api.SetAvailability(place, item, available);
            if (fresh())
                await LoadMenu();
        });
    }

    // ------------------------------------------------------------ sales

    public Task LoadSalesToday()
    {
        // SalesRange derives the day from the current UTC instant.
        var (from, to) = SalesRange.Today(DateTimeOffset.UtcNow);
        return LoadSales(from, to);
    }

    public Task LoadSalesWeek()
    {
        var (from, to) = SalesRange.ThisWeek(DateTimeOffset.UtcNow);
        return LoadSales(from, to);
    }

    public Task LoadSalesCustom()
    {
        // Both pickers must hold a date; only the date part is sent.
        if (SalesFrom is not { } start || SalesTo is not { } end)
        {
            Toast("هر دو تاریخ را انتخاب کن.");
            return Task.CompletedTask;
        }
        return LoadSales(SalesRange.Format(DateOnly.FromDateTime(start)), SalesRange.Format(DateOnly.FromDateTime(end)));
    }

    Task LoadSales(string start, string end)
    {
        // Non-owners are ignored silently; the range check comes before any request.
        if (!IsOwner)
            return Task.CompletedTask;
        if (!SalesRange.IsValid(start, end))
        {
            Toast("بازه معتبر نیست: آغاز باید پیش از پایان باشد و بازه حداکثر ۳۶۶ روز.");
            return Task.CompletedTask;
        }
        return Run(async (api, place, fresh) =>
        {
            var sales = await api.GetSales(place, start, end);
            if (!fresh())
                return;
            Sales = sales;
            // The pickers take the range the server actually answered with.
            SalesFrom = SalesRange.Parse(sales.From)?.ToDateTime(TimeOnly.MinValue);
            SalesTo = SalesRange.Parse(sales.To)?.ToDateTime(TimeOnly.MinValue);
            // Peak is at least 1 to avoid dividing by zero. Bars scale to 220 at the peak, with a
            // minimum of 2: with a peak of 500, a day of 125 gets 55 and a day of 0 gets 2.
            var peak = Math.Max(1L, sales.Days.Count == 0 ? 1L : sales.Days.Max(d => d.Value));
            SalesDays = sales.Days.Select(d => new DayRow
            {
                Label = Fa.Day(d.Date),
                Count = Fa.Number(d.Count) + " سفارش",
                Value = Fa.Money(d.Value),
                BarWidth = Math.Max(2, 220.0 * d.Value / peak),
            }).ToList();
            SalesTop = sales.TopItems.Select(i => new TopRow
            {
                Name = i.Name,
                Qty = Fa.Number(i.Qty) + " عدد",
                Value = Fa.Money(i.Value),
            }).ToList();
            SalesOrders = sales.Orders.Select(o => new OrderRow(o, interactive: false)).ToList();
            Tick();
            RaiseAll();
        });
    }

    // ---------------------------------------------------- settings tab

    public Task LoadSettings()
    {
        // Role and username are captured before awaiting, so the reply is built for the place as
        // it was when requested.
        var owner = IsOwner;
        var me = Me?.Username;
        return Run(async (api, place, fresh) =>
        {
            var o = await api.GetOrdering(place);
            // Only owners fetch the staff list; staff get an empty one.
            var staff = owner ? await api.GetStaff(place) : new List<StaffMember>();
            if (!fresh())
                return;
            ordering = o;
            // Minutes never show below 1: 30 reply seconds give 0 and are shown as 1.
            ReplyMinutes = Math.Max(1, o.ReplySeconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Staff = staff.Select(s => new StaffRow
            {
                Username = s.Username,
                RoleLabel = RoleName(s.Role),
                RemoveVisibility = s.Username == me ? Visibility.Collapsed : Visibility.Visible,
            }).ToList();
            RaiseAll();
        });
    }

    /// <summary>
    /// Runs the change, then, if the place is still current, confirms with a toast and reloads the
    /// settings tab.
    /// </summary>
    Task Setting(string done, Func<ApiClient, string, Task> work)
    {
        return Run(async (api, place, fresh) =>
        {
            await work(api, place);
            if (!fresh())
                return;
            Toast(done);
            await LoadSettings();
        });
    }

    public Task SetOpen(string value)
    {
        return Setting("وضعیت ثبت شد.", async (api, place) =>
        {
            // Looks up the current revision before sending the open state; if the place is absent,
            // nothing is sent.
            var list = await api.GetPanels();
            var mine = list.FirstOrDefault(p => p.Id == place);
            if (mine != null)
                await api.SetOpenState(place, mine.Revision, value, 120);
        });
    }

    public Task ToggleOrdering()
    {
        // Targets the opposite of the current value; with no ordering loaded yet it enables.
        var enable = ordering?.Enabled != true;
        return Setting("تنظیم سفارش ثبت شد.", (api, place) => api.SetOrdering(place, enabled: enable));
    }

    public Task SetReply()
    {
        // Maps Persian digits to ASCII before parsing, so "۱۵" becomes 15 and is sent as 900
        // seconds. NumberStyles.None rejects signs and separators, and only 1 to 30 passes.
        if (!int.TryParse(new string(ReplyMinutes.Trim().Select(c => c is >= '۰' and <= '۹' ? (char)(c - '۰' + '0') : c).ToArray()),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minutes)
            || minutes < 1 || minutes > 30)
        {
            Toast("مهلت پاسخ باید بین ۱ تا ۳۰ دقیقه باشد.");
            return Task.CompletedTask;
        }
        return Setting("مهلت پاسخ ثبت شد.", (api, place) => api.SetOrdering(place, replySeconds: minutes * 60));
    }

    public Task SetStaff(string username, string role)
    {
        // Only the username is trimmed and checked; the role is passed through as given.
        username = username.Trim();
        if (username.Length == 0)
        {
            Toast("نام کاربری همکار را بنویس.");
            return Task.CompletedTask;
        }
        return Setting("دسترسی همکاران به‌روز شد.", (api, place) => api.SetStaff(place, username, role));
    }
}

using System.Windows;
using Merchant.Core;

namespace Merchant.Desktop;

public sealed class PlaceRow
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class ActionRow
{
    public required Order Order { get; init; }
    public required OrderAction Action { get; init; }
}

public sealed class OrderRow : Observable
{
    public OrderRow(Order order, bool interactive)
    {
        Order = order;
        Actions = interactive ? OrderFlow.Actions(order.Status).Select(a => new ActionRow { Order = order, Action = a }).ToList() : new();
    }

    public Order Order { get; }
    public List<ActionRow> Actions { get; }
    public string Title => "سفارش " + Fa.Number(Order.Number);
    public string StatusLabel => Order.Status switch
    {
        "submitted" => "منتظر پاسخ",
        "accepted" => "پذیرفته",
        "ready" => "آماده",
        "handed_off" => "تحویل پیک",
        "completed" => "تحویل‌شده",
        "rejected" => "ردشده",
        "cancelled" => "لغوشده",
        "expired" => "بی‌پاسخ مانده",
        _ => Order.Status,
    };
    public string ItemsText => string.Join("، ", Order.Items.Select(i => Fa.Number(i.Qty) + " × " + i.Name));
    public string TotalText => Fa.Money(Order.Total);
    public string Details => Order.Reason == null ? "" : "دلیل: " + Order.Reason;
    public string Countdown { get; private set; } = "";

    /// <summary>skew is the server's time less this machine's, in seconds.</summary>
    public void Tick(double skew)
    {
        if (Order.Status != "submitted" || Order.ReplyBy is not { } by)
            return;
        var left = (int)Math.Max(0, by - (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 + skew));
        Countdown = "مهلت پاسخ: " + Fa.Number(left / 60) + ":" + Fa.Number(left % 60 / 10) + Fa.Number(left % 10);
        Raise(nameof(Countdown));
    }
}

/// <summary>One menu item; edits write to the item and call changed.</summary>
public sealed class MenuRow
{
    readonly Action changed;

    public MenuRow(MenuItem item, bool editable, bool first, Action changed)
    {
        Item = item;
        Editable = editable;
        First = first;
        this.changed = changed;
    }

    public MenuItem Item { get; }
    public bool Editable { get; }
    public bool ReadOnly => !Editable;
    /// <summary>The first row of its category shows the category's name above it.</summary>
    public bool First { get; }
    public string CategoryLabel => string.IsNullOrEmpty(Item.Category) ? "سایر" : Item.Category;
    public string AvailableLabel => Item.Available ? "موجود" : "ناموجود";

    public string Name
    {
        get => Item.Name;
        set { Item.Name = value; changed(); }
    }

    public string Price
    {
        get => Item.Price;
        set { Item.Price = value; changed(); }
    }

    public string Category
    {
        get => Item.Category;
        set { Item.Category = value; changed(); }
    }
}

public sealed class DayRow
{
    public string Label { get; set; } = "";
    public string Count { get; set; } = "";
    public string Value { get; set; } = "";
    public double BarWidth { get; set; }
}

public sealed class TopRow
{
    public string Name { get; set; } = "";
    public string Qty { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class StaffRow
{
    public string Username { get; set; } = "";
    public string RoleLabel { get; set; } = "";
    public Visibility RemoveVisibility { get; set; }
}

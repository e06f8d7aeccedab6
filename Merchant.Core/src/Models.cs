namespace Merchant.Core;

public sealed class OrderLine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public long Price { get; set; }
}

public sealed class Order
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    public string Status { get; set; } = "";
    public List<OrderLine> Items { get; set; } = new();
    /// <summary>Toman.</summary>
    public long Total { get; set; }
    public string? Reason { get; set; }
    /// <summary>Unix seconds, as all times below.</summary>
    public double Created { get; set; }
    public double Updated { get; set; }
    /// <summary>The reply deadline of a submitted order; null once it has a reply.</summary>
    public double? ReplyBy { get; set; }
}

public sealed class OrdersReply
{
    public List<Order> Items { get; set; } = new();
    public double? ServerTime { get; set; }
}

public sealed class MenuItem
{
    /// <summary>Null until the menu is saved.</summary>
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Toman as typed; blank means "no price", which can't be ordered.</summary>
    public string Price { get; set; } = "";
    public string Category { get; set; } = "";
    public bool Available { get; set; } = true;
}

public sealed class PanelData
{
    public string? Title { get; set; }
    public List<MenuItem> MenuItems { get; set; } = new();
    /// <summary>"open" or "closed", set by the merchant until OpenUntil (unix seconds).</summary>
    public string? OpenState { get; set; }
    public double? OpenUntil { get; set; }
}

public sealed class Me
{
    public string Username { get; set; } = "";
}

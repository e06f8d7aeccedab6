/*
 * Mutable data shapes for ordering settings, a staff list and a sales report that nests completed
 * totals, per-status counts, per-day rows and top items, plus two enums naming action and notice
 * kinds. Every string defaults to empty and every collection or nested object to a fresh instance,
 * so a newly constructed object has no null members.
 */
namespace Merchant.Core;

public sealed class Ordering
{
    public bool Enabled { get; set; }
    public bool Open { get; set; }
    public int ReplySeconds { get; set; }
}

public sealed class StaffMember
{
    public string Username { get; set; } = "";
    public string Role { get; set; } = "";
}

public sealed class StaffReply
{
    public List<StaffMember> Staff { get; set; } = new();
}

public sealed class SalesCompleted
{
    public int Count { get; set; }
    public long Value { get; set; }
    public long Average { get; set; }
}

public sealed class SalesDay
{
    public string Date { get; set; } = "";
    public int Count { get; set; }
    public long Value { get; set; }
}

public sealed class SalesTopItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public long Value { get; set; }
}

public sealed class Sales
{
    /// <summary>
    /// From and To are plain strings, and no date parsing or range check happens here.
    /// </summary>
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public SalesCompleted Completed { get; set; } = new();
    public Dictionary<string, int> StatusTotals { get; set; } = new();
    public List<SalesDay> Days { get; set; } = new();
    public List<SalesTopItem> TopItems { get; set; } = new();
    public List<Order> Orders { get; set; } = new();
    public List<string> NotRecorded { get; set; } = new();
}

public enum ActionKind { Primary, Plain, Danger }
public enum NoticeKind { None, NewOrders, Backlog }

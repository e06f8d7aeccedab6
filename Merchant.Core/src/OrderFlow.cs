namespace Merchant.Core;

public sealed record OrderAction(string Status, string Label, ActionKind Kind);

/// <summary>
/// The order statuses and the steps between them: submitted (waiting for a reply), accepted,
/// ready, handed_off (given to the courier), then the final completed, rejected, cancelled and
/// expired.
/// </summary>
public static class OrderFlow
{
    public static readonly string[] Active = { "submitted", "accepted", "ready", "handed_off" };

    static readonly OrderAction Reject = new("rejected", "رد سفارش", ActionKind.Danger);
    static readonly OrderAction Cancel = new("cancelled", "لغو سفارش", ActionKind.Danger);

    public static IReadOnlyList<OrderAction> Actions(string status) => status switch
    {
        "submitted" => new[] { new OrderAction("accepted", "پذیرش", ActionKind.Primary), Reject },
        "accepted" => new[] { new OrderAction("ready", "آماده شد", ActionKind.Primary), Cancel },
        "ready" => new[]
        {
            new OrderAction("handed_off", "تحویل به پیک", ActionKind.Primary),
            new OrderAction("completed", "تحویل به مشتری", ActionKind.Plain),
            Cancel,
        },
        "handed_off" => new[] { new OrderAction("completed", "تحویل شد", ActionKind.Primary) },
        _ => Array.Empty<OrderAction>(),
    };

    public static bool IsActive(string status) => Active.Contains(status);

    public static bool NeedsReason(string status) => status is "rejected" or "cancelled";

    /// <summary>The active orders only, those waiting for a reply first, each group oldest first.</summary>
    public static List<Order> SortActive(IEnumerable<Order> orders) => orders
        .Where(o => IsActive(o.Status))
        .OrderBy(o => o.Status == "submitted" ? 0 : 1)
        .ThenBy(o => o.Created)
        .ToList();

    /// <summary>The server's version of one order in the active list, or dropped once final.</summary>
    public static List<Order> Adopt(Order updated, List<Order> active) =>
        SortActive(active.Where(o => o.Id != updated.Id).Append(updated));
}

public sealed record OrderNotice(NoticeKind Kind, int Count, IReadOnlyList<string> Ids);

/// <summary>
/// Announces each waiting order once. The first round after Reset or a lost connection is one
/// Backlog summary; later rounds name only the orders not seen before.
/// </summary>
public sealed class OrderWatch
{
    readonly HashSet<string> seen = new();
    bool summarized;

    public void Reset()
    {
        seen.Clear();
        summarized = false;
    }

    public void ConnectionLost() => summarized = false;

    public OrderNotice Observe(IReadOnlyList<string> waiting)
    {
        var fresh = waiting.Where(seen.Add).ToList();
        if (!summarized)
        {
            summarized = true;
            return waiting.Count == 0 ? None : new OrderNotice(NoticeKind.Backlog, waiting.Count, waiting);
        }
        return fresh.Count == 0 ? None : new OrderNotice(NoticeKind.NewOrders, fresh.Count, fresh);
    }

    static readonly OrderNotice None = new(NoticeKind.None, 0, Array.Empty<string>());
}

/// <summary>Moves on with each change of place or session, so that late replies can be dropped.</summary>
public sealed class PlaceScope
{
    public int Generation { get; private set; }

    public void Advance() => Generation++;

    public bool IsCurrent(int token) => token == Generation;
}

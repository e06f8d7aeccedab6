/*
 * Checks the pure rules in Merchant.Core without any service: OrderFlow's steps, sorting and
 * adoption, OrderWatch's notices, SalesRange's Iran-time ranges and checks, and Fa's Persian
 * formatting.
 */
using Merchant.Core;

namespace Merchant.Tests;

/// <summary>The rules and branches that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a bare order with only what the sort and flow rules read.
    /// </summary>
    static Order O(string id, string status, double created = 0) => new() { Id = id, Status = status, Created = created };

    [Fact]
    public void FlowOffersEachStatusItsStepsAndAsksReasonsForRejectAndCancel()
    {
        string Steps(string status) => string.Join(",", OrderFlow.Actions(status).Select(a => a.Status));
        // Finished statuses offer no steps. Reject and cancel ask for a reason, and reject is
        // shown as the danger action.
        Assert.Equal(new[] { "accepted,rejected", "ready,cancelled", "handed_off,completed,cancelled", "completed", "", "", "", "" },
            new[] { "submitted", "accepted", "ready", "handed_off", "completed", "rejected", "cancelled", "expired" }.Select(Steps));
        Assert.Equal(new[] { false, true, true }, new[] { "accepted", "rejected", "cancelled" }.Select(OrderFlow.NeedsReason));
        Assert.Equal(ActionKind.Danger, OrderFlow.Actions("submitted")[1].Kind);
    }

    [Fact]
    public void SortKeepsActiveOrdersWaitingFirstAndAdoptDropsFinishedOnes()
    {
        // The completed order is dropped. Waiting orders come first by Created (d at 2 before c at
        // 5), then the rest by Created (e at 0 before a at 1).
        var sorted = OrderFlow.SortActive(new[] { O("a", "ready", 1), O("b", "completed"), O("c", "submitted", 5), O("d", "submitted", 2), O("e", "handed_off", 0) });
        Assert.Equal("d,c,e,a", string.Join(",", sorted.Select(o => o.Id)));
        Assert.Equal("d,e,a", string.Join(",", OrderFlow.Adopt(O("c", "rejected"), sorted).Select(o => o.Id)));
    }

    [Fact]
    public void WatchSummarizesAgainAfterALostConnectionAndNamesLaterArrivals()
    {
        var watch = new OrderWatch();
        // An empty first look already counts as the summary, so a later "a" is named as new. After
        // ConnectionLost the next look summarises again, and "b", now known, gives None.
        Assert.Equal(NoticeKind.None, watch.Observe(new List<string>()).Kind);
        Assert.Equal(NoticeKind.NewOrders, watch.Observe(new List<string> { "a" }).Kind);
        watch.ConnectionLost();
        var backlog = watch.Observe(new List<string> { "a", "b" });
        Assert.Equal((NoticeKind.Backlog, 2), (backlog.Kind, backlog.Count));
        Assert.Equal(NoticeKind.None, watch.Observe(new List<string> { "b" }).Kind);
    }

    [Fact]
    public void RangesFollowIranDaysAndWeeksFromSaturday()
    {
        // Iran is UTC+3:30, so 20:30 UTC is its midnight: a minute before stays on the same day, a
        // minute after is the next. Weeks start on Saturday, and 21:00 UTC on Friday is already
        // Saturday in Iran.
        Assert.Equal(("2026-12-15", "2026-12-15"), SalesRange.Today(DateTimeOffset.Parse("2026-12-15T20:29:00Z")));
        Assert.Equal(("2026-12-16", "2026-12-16"), SalesRange.Today(DateTimeOffset.Parse("2026-12-15T20:31:00Z")));
        Assert.Equal(("2026-12-12", "2026-12-18"), SalesRange.ThisWeek(DateTimeOffset.Parse("2026-12-18T12:00:00Z")));
        Assert.Equal(("2026-12-19", "2026-12-19"), SalesRange.ThisWeek(DateTimeOffset.Parse("2026-12-18T21:00:00Z")));

        // A range may span a full leap year but not one day more. It must not run backwards, and
        // both ends must be real days.
        Assert.True(SalesRange.IsValid("2024-01-01", "2024-12-31"));
        Assert.False(SalesRange.IsValid("2024-01-01", "2025-01-01"));
        Assert.False(SalesRange.IsValid("2026-12-16", "2026-12-15"));
        Assert.False(SalesRange.IsValid("2026-02-29", "2026-03-01"));
        // Only dash-separated dates parse. A slash-form date gives null.
        Assert.Null(SalesRange.Parse("1405/09/24"));
    }

    [Fact]
    public void PersianFormsUsePersianDigitsAndCalendar()
    {
        // Day converts a Gregorian day to the Persian calendar.
        Assert.Equal("۱۴۰۵", Fa.Number(1405));
        Assert.Equal("۱٬۲۵۰٬۰۰۰ تومان", Fa.Money(1250000));
        Assert.Equal("۲۴ آذر ۱۴۰۵", Fa.Day("2026-12-15"));
        Assert.Equal("۱ فروردین ۱۴۰۵", Fa.Day("2026-03-21"));
    }
}

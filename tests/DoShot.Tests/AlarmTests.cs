/*
 * Tests AlarmItem's schedule rules as pure functions of a fixed "now", then AlarmService's
 * operations on a service seeded with one alarm. Because the service loads and saves the shared
 * alarms.json, NewService first deletes whatever earlier tests left behind. That way Snapshot
 * holds exactly the seeded item. The stop test disposes the service and opens a new one, so its
 * checks read what was persisted rather than what was held in memory.
 */
using System.Globalization;
using DoShot.App.Services;
using Xunit;

namespace DoShot.Tests;

/// <summary>
/// Alarm schedule rules (AlarmItem.Compute…) and AlarmService's skip, restart and stop handling,
/// with alarms.json in the test LocalApplicationData. 2099-01-05 is a Monday; all times lie in the
/// future so the service's own timer never finds them due.
/// </summary>
public sealed class AlarmTests
{
    /// <summary>
    /// Parsing with the invariant culture makes the "yyyy-MM-dd HH:mm" strings read the same on any
    /// machine culture.
    /// </summary>
    private static DateTime T(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Repeat every 30 min, Countdown 25 min, Weekly on Mon+Wed at the time of <paramref name="at"/>.</summary>
    private static AlarmItem Item(AlarmKind kind, DateTime at) => new()
    {
        Kind = kind,
        Enabled = true,
        NextFireLocal = at,
        OnceAtLocal = at,
        RepeatEvery = kind == AlarmKind.Countdown ? 25 : 30,
        WeekDaysMask = 0b101,
        WeeklyHour = at.Hour,
        WeeklyMinute = at.Minute
    };

    /// <summary>
    /// Without the deletions, alarms saved by earlier tests would make every Assert.Single on
    /// Snapshot fail.
    /// </summary>
    private static AlarmService NewService(AlarmItem item)
    {
        var svc = new AlarmService();
        foreach (var old in svc.Snapshot())
            svc.Delete(old.Id);
        svc.Upsert(item);
        return svc;
    }

    /// <summary>
    /// The data shows bit 0 stands for Monday and bit 6 for Sunday. A "now" exactly on the alarm
    /// minute counts as passed: Monday 09:00 with the Monday bit gives the following Monday. An
    /// empty mask gives null.
    /// </summary>
    [Theory]
    [InlineData(0b0000001, "2099-01-04 20:00", "2099-01-05 09:00")] // Sunday evening → Monday
    [InlineData(0b1000000, "2099-01-04 10:00", "2099-01-11 09:00")] // Sunday only, already past → next Sunday
    [InlineData(0b0000001, "2099-01-05 08:59", "2099-01-05 09:00")] // still ahead today
    [InlineData(0b0000001, "2099-01-05 09:00", "2099-01-12 09:00")] // at the exact minute → a week on
    [InlineData(0, "2099-01-05 08:00", null)] // no day chosen
    public void WeeklyFire(int mask, string now, string? expected)
    {
        var item = new AlarmItem { Kind = AlarmKind.Weekly, WeekDaysMask = mask, WeeklyHour = 9, WeeklyMinute = 0 };
        Assert.Equal(expected is null ? null : T(expected), item.ComputeNextWeeklyFire(T(now)));
    }

    /// <summary>
    /// All cases start at Monday 08:30. FromNow adds one interval: 30 minutes gives 09:00, and one
    /// day gives Tuesday 08:30. With FromNextClockTime and start hour 9, today's 09:00 is still
    /// ahead. With start hour 7, today's 07:00 has passed, so the result is Tuesday 07:00.
    /// </summary>
    [Theory]
    [InlineData(AlarmKind.Repeat, AlarmRepeatStartMode.FromNow, AlarmRepeatUnit.Minute, 30, 0, "2099-01-05 09:00")]
    [InlineData(AlarmKind.Repeat, AlarmRepeatStartMode.FromNow, AlarmRepeatUnit.Day, 1, 0, "2099-01-06 08:30")]
    [InlineData(AlarmKind.Repeat, AlarmRepeatStartMode.FromNextClockTime, AlarmRepeatUnit.Minute, 30, 9, "2099-01-05 09:00")]
    [InlineData(AlarmKind.Repeat, AlarmRepeatStartMode.FromNextClockTime, AlarmRepeatUnit.Minute, 30, 7, "2099-01-06 07:00")]
    [InlineData(AlarmKind.Countdown, AlarmRepeatStartMode.FromNow, AlarmRepeatUnit.Hour, 1, 0, "2099-01-05 09:30")]
    public void RepeatAndCountdownFire(AlarmKind kind, AlarmRepeatStartMode mode, AlarmRepeatUnit unit, int every, int startHour, string expected)
    {
        var item = new AlarmItem { Kind = kind, RepeatStartMode = mode, RepeatUnit = unit, RepeatEvery = every, RepeatStartHour = startHour };
        var now = T("2099-01-05 08:30");
        Assert.Equal(T(expected), kind == AlarmKind.Countdown ? item.ComputeCountdownFire(now) : item.ComputeRepeatFirstFire(now));
    }

    /// <summary>
    /// Only Repeat and Weekly can skip. Repeat moves by its 30 minutes, to 09:30. Weekly moves from
    /// Monday to the next chosen day, Wednesday, at the same time. Once and Countdown keep 09:00.
    /// </summary>
    [Theory]
    [InlineData(AlarmKind.Once)]
    [InlineData(AlarmKind.Repeat)]
    [InlineData(AlarmKind.Weekly)]
    [InlineData(AlarmKind.Countdown)]
    public void SkipAndRestartActOnTheirKindsOnly(AlarmKind kind)
    {
        var at = T("2099-01-05 09:00");
        var item = Item(kind, at);
        using var svc = NewService(item);
        // Each call takes a fresh snapshot, so it reads the stored value after each operation and
        // also asserts the service still holds one item.
        DateTime? Next() => Assert.Single(svc.Snapshot()).NextFireLocal;

        Assert.Equal(kind is AlarmKind.Repeat or AlarmKind.Weekly, svc.SkipNext(item.Id));
        var skipped = kind switch { AlarmKind.Repeat => T("2099-01-05 09:30"), AlarmKind.Weekly => T("2099-01-07 09:00"), _ => at };
        Assert.Equal(skipped, Next());

        // Both restart calls run for every kind. Each must return false and change nothing on the
        // wrong kind. The restarted time uses the clock at the call, so it is bounded by the clock
        // read before and after, plus the item's 30 or 25 minutes.
        var before = DateTime.Now;
        Assert.Equal(kind == AlarmKind.Repeat, svc.RestartRepeatFromNow(item.Id));
        Assert.Equal(kind == AlarmKind.Countdown, svc.RestartCountdown(item.Id));
        var interval = TimeSpan.FromMinutes(item.RepeatEvery);
        if (kind is AlarmKind.Repeat or AlarmKind.Countdown)
            Assert.InRange(Next()!.Value, before + interval, DateTime.Now + interval);
        else
            Assert.Equal(skipped, Next());

        // Once disabled, even a Repeat or Weekly item refuses to skip.
        svc.SetEnabled(item.Id, false);
        Assert.False(svc.SkipNext(item.Id));
    }

    /// <summary>
    /// The alarm is due at 09:00. Once is switched off with no next time. Repeat stopped at 10:05
    /// moves to the first whole interval after it: 09:00 plus 3 × 30 minutes gives 10:30. Weekly
    /// stopped Monday 09:05 moves to Wednesday 09:00.
    /// </summary>
    [Theory]
    [InlineData(AlarmKind.Once, "2099-01-05 09:05", null)]
    [InlineData(AlarmKind.Repeat, "2099-01-05 10:05", "2099-01-05 10:30")] // whole intervals from 09:00
    [InlineData(AlarmKind.Weekly, "2099-01-05 09:05", "2099-01-07 09:00")]
    public void StopReschedulesOrSwitchesOffByKind(AlarmKind kind, string stopAt, string? expected)
    {
        var item = Item(kind, T("2099-01-05 09:00"));
        using (var svc = NewService(item))
        {
            var now = T(stopAt);
            var rung = Assert.Single(svc.TakeDue(now));
            Assert.Empty(svc.TakeDue(now)); // rings once until stopped
            Assert.True(svc.Stopped(rung, now));
        }

        // A new service reads alarms.json, so these asserts check what Stopped persisted.
        using var reloaded = new AlarmService();
        var saved = Assert.Single(reloaded.Snapshot());
        Assert.Equal(expected is not null, saved.Enabled);
        Assert.Equal(expected is null ? null : T(expected), saved.NextFireLocal);
    }

    /// <summary>
    /// The item is restarted or deleted while it rings. Stopped must then return false and leave it
    /// as it is. After Delete the snapshot is empty, so Assert.All passes with no items.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StopLeavesAnItemRestartedOrDeletedWhileRinging(bool delete)
    {
        var at = T("2099-01-05 09:00");
        var item = Item(AlarmKind.Countdown, at);
        using var svc = NewService(item);
        var rung = Assert.Single(svc.TakeDue(at));
        if (delete)
            svc.Delete(item.Id);
        else
            svc.RestartCountdown(item.Id);

        Assert.False(svc.Stopped(rung, at));
        Assert.All(svc.Snapshot(), x => Assert.True(x.Enabled));
    }
}

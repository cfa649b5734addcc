using System.Text.Json.Serialization;

namespace DoShot.App.Services;

/// <summary>
/// One alarm as stored in alarms.json. The Compute… methods read the item's own schedule fields and
/// return a fire time; they never change the item.
/// </summary>
public sealed class AlarmItem
{
    private static readonly string[] DayNames = { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Note { get; set; } = "";
    public bool Enabled { get; set; }
    public DateTime CreatedAtLocal { get; set; } = DateTime.Now;
    public AlarmKind Kind { get; set; }
    /// <summary>
    /// The Repeat interval, and the Countdown length (Minute or Hour only).
    /// </summary>
    public int RepeatEvery { get; set; } = 1;
    public AlarmRepeatUnit RepeatUnit { get; set; }
    public AlarmRepeatStartMode RepeatStartMode { get; set; }
    public int RepeatStartHour { get; set; }
    public int RepeatStartMinute { get; set; }
    /// <summary>
    /// bit0 = Monday … bit6 = Sunday; 127 is every day.
    /// </summary>
    public int WeekDaysMask { get; set; }
    public int WeeklyHour { get; set; }
    public int WeeklyMinute { get; set; }
    public DateTime? OnceAtLocal { get; set; }
    public DateTime? NextFireLocal { get; set; }

    /// <summary>
    /// Derived for the list and the ring popup, not saved to JSON.
    /// </summary>
    [JsonIgnore]
    public string ScheduleLabel => Kind switch
    {
        AlarmKind.Once => $"单次 · {OnceAtLocal:yyyy/MM/dd HH:mm}",
        AlarmKind.Repeat => $"循环 · 每 {RepeatEvery} {UnitName}"
            + (RepeatStartMode == AlarmRepeatStartMode.FromNextClockTime ? $" · 从 {RepeatStartHour:00}:{RepeatStartMinute:00} 开始" : ""),
        AlarmKind.Weekly => "周期 · "
            + ((WeekDaysMask & 0x7F) == 0x7F ? "每天" : string.Join("、", Enumerable.Range(0, 7).Where(i => (WeekDaysMask & (1 << i)) != 0).Select(i => DayNames[i])))
            + $" {WeeklyHour:00}:{WeeklyMinute:00}",
        _ => $"倒计时 · {RepeatEvery} {UnitName}"
    };

    private string UnitName => RepeatUnit switch
    {
        AlarmRepeatUnit.Hour => "小时",
        AlarmRepeatUnit.Day => "天",
        _ => "分钟"
    };

    /// <summary>
    /// RepeatEvery × RepeatUnit; a stored value below 1 counts as 1 so no schedule loop stands still.
    /// </summary>
    internal TimeSpan Interval => RepeatUnit switch
    {
        AlarmRepeatUnit.Hour => TimeSpan.FromHours(Math.Max(1, RepeatEvery)),
        AlarmRepeatUnit.Day => TimeSpan.FromDays(Math.Max(1, RepeatEvery)),
        _ => TimeSpan.FromMinutes(Math.Max(1, RepeatEvery))
    };

    /// <summary>
    /// All members are values or strings, so a shallow copy is a full one.
    /// </summary>
    internal AlarmItem Clone() => (AlarmItem)MemberwiseClone();

    /// <summary>
    /// FromNow: one interval after now. FromNextClockTime: the next RepeatStartHour:RepeatStartMinute
    /// after now, today if still ahead, otherwise tomorrow.
    /// </summary>
    public DateTime ComputeRepeatFirstFire(DateTime now)
    {
        if (RepeatStartMode == AlarmRepeatStartMode.FromNow)
            return now + Interval;
        var at = now.Date.AddHours(RepeatStartHour).AddMinutes(RepeatStartMinute);
        return at > now ? at : at.AddDays(1);
    }

    /// <summary>
    /// The earliest day from today through today+7 whose bit is set and whose WeeklyHour:WeeklyMinute
    /// is strictly after now; null when no day bit is set.
    /// </summary>
    public DateTime? ComputeNextWeeklyFire(DateTime now)
    {
        if ((WeekDaysMask & 0x7F) == 0)
            return null;
        for (var i = 0; i <= 7; i++)
        {
            var at = now.Date.AddDays(i).AddHours(WeeklyHour).AddMinutes(WeeklyMinute);
            // DayOfWeek counts from Sunday = 0; the mask counts from Monday = bit0.
            if ((WeekDaysMask & (1 << (((int)at.DayOfWeek + 6) % 7))) != 0 && at > now)
                return at;
        }
        return null;
    }

    /// <summary>
    /// One-shot countdown: RepeatEvery minutes or hours after now.
    /// </summary>
    public DateTime ComputeCountdownFire(DateTime now) => now + Interval;
}

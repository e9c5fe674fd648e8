namespace Fenneza.Playlists;

/// <summary>
/// 송출 중인 시간을 잰다 — 언제 시작했고 지금 항목은 언제 시작했으며, 계획보다 얼마나 늦었는가.
/// </summary>
public sealed partial class ServiceClock
{
    /// <summary>송출을 시작한 시각. 멈추면 비운다.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>송출 시간을 재는 중인지.</summary>
    public bool IsRunning => StartedAt != null;

    /// <summary>지금 실행 중인 항목.</summary>
    public string? CurrentItem { get; private set; }

    /// <summary>지금 항목이 시작된 시각.</summary>
    public DateTimeOffset? CurrentStartedAt { get; private set; }

    /// <summary>
    /// With no current item, CurrentStartedAt stays null until Note sees one.
    /// </summary>
    public void Start(string? current, DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.Now;
        StartedAt = at;
        CurrentItem = current;
        CurrentStartedAt = current != null ? at : null;
    }

    public void Stop()
    {
        StartedAt = null;
        CurrentItem = null;
        CurrentStartedAt = null;
    }

    /// <summary>항목이 바뀌었으면 새 항목과 그 시작 시각을 적는다.</summary>
    public void Note(string? current, DateTimeOffset? now = null)
    {
        // Ignored when not running, when given null, or for the same item, so repeated calls never
        // restart the item's clock.
        if (!IsRunning || current == null || current == CurrentItem) return;
        CurrentItem = current;
        CurrentStartedAt = now ?? DateTimeOffset.Now;
    }

    /// <summary>
    /// 계획보다 몇 초 늦었는가 (앞서면 음수). planned는 항목마다 계획한 분이고, 없는 값은 0으로 센다.
    /// 지금 항목이 계획한 길이를 넘기면 넘긴 만큼 더한다.
    /// </summary>
    public static double Lateness(IReadOnlyList<int?> planned, int current, DateTimeOffset startedAt,
        DateTimeOffset currentStartedAt, DateTimeOffset now)
    {
        // Example: planned [5, null, 10] with current 2 gives (5 + 0) * 60 = 300 s. If the item
        // actually began 320 s after the start, that is 20 s late.
        var plannedStart = planned.Take(current).Sum(minutes => minutes ?? 0) * 60d;
        var actualStart = (currentStartedAt - startedAt).TotalSeconds;
        // An out-of-range current gives length 0 and no overrun; a negative current also gives a
        // planned start of 0.
        var plannedLength = (current >= 0 && current < planned.Count ? planned[current] ?? 0 : 0) * 60d;
        // Continuing the example: 650 s into the 600 s item adds 50, so the result is 70. Time
        // short of the plan never subtracts.
        var overrun = plannedLength > 0 ? Math.Max(0d, (now - currentStartedAt).TotalSeconds - plannedLength) : 0d;
        return actualStart - plannedStart + overrun;
    }

    /// <summary>초를 "분:초"로 적는다. 부호는 뺀다.</summary>
    public static string Clock(double seconds)
    {
        // Rounded after dropping the sign, so -75.4 gives "1:15". Minutes never wrap into hours,
        // so 3599.6 gives "60:00".
        var total = (int)Math.Round(Math.Abs(seconds));
        return $"{total / 60}:{total % 60:00}";
    }
}

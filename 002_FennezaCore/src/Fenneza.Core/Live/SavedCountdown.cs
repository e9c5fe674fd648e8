namespace Fenneza.Live;

using System.Text.Json.Serialization;

/// <summary>
/// 저장해 둔 카운트다운. 주일 예배 시각처럼 쓰일 곳이 정해진 시간을 매번 몇 분으로 환산해 넣지 않게 한다.
///
/// 분만 있는 것과 끝 시각이 있는 것을 이름 하나로 다룬다. 시각이 있으면 시각으로 세고, 없으면 분으로 센다.
/// </summary>
public sealed record SavedCountdown
{
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public string Name { get; init; } = "";
    /// 몇 분 건인가. 쏜 시각부터 센다.
    public int Minutes { get; init; }
    /// 몇 시 몇 분 건인가. 하루 중 분(0~1439). null이면 분으로만 센다.
    public int? UntilMinuteOfDay { get; init; }

    /// 고른 분 또는 시각. 목록에서 무엇을 고를 건인지 알게 한다.
    [JsonIgnore]
    public string Detail => UntilMinuteOfDay is { } t ? $"{t / 60}:{t % 60:00}까지" : $"{Minutes}분";

    /// 정해진 시각의 다음 번. 오늘 그 시각이 이미 지났으면 내일 그 시각이다.
    public static DateTimeOffset NextOccurrence(int minuteOfDay, DateTimeOffset now)
    {
        var place = new DateTimeOffset(now.Date, now.Offset).AddMinutes(minuteOfDay);
        return place > now ? place : place.AddDays(1);
    }
}

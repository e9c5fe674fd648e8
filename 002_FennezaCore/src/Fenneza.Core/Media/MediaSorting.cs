using System.Globalization;

namespace Fenneza.Media;

/// <summary>
/// The orderable fields behind the Sort list — Name, Size, Modified and Duration, plus the
/// folder's own arrangement.
/// </summary>
public enum MediaSort
{
    Name,
    Size,
    Modified,
    Duration,

    /// <summary>
    /// The folder's own arrangement: the store's custom order where it has one, the default
    /// order everywhere else.
    /// </summary>
    Custom
}

/// <summary>The sort keys a media item exposes; duration is null where it isn't known yet.</summary>
public sealed record MediaSortKey(
    string Name,
    long Size,
    DateTime Modified,
    double? Duration);

/// <summary>
/// Deterministic ordering for the wheel:
///   1. the chosen sort key (ascending — descending simply reverses this, ties included);
///   2. case- and accent-insensitive name (ordinal IgnoreCase would mis-sort "ĈUE" among names);
///   3. the input position, so equal items keep a stable order (List.Sort isn't stable).
/// </summary>
public static class MediaSorting
{
    public static string Label(MediaSort sort)
    {
        return sort switch
        {
            MediaSort.Size => "파일 크기",
            MediaSort.Modified => "수정한 날짜",
            MediaSort.Duration => "길이",
            MediaSort.Custom => "사용자 지정",
            _ => "이름"
        };
    }

    public static List<T> Sorted<T>(IEnumerable<T> items, MediaSort sort, bool descending,
        Func<T, MediaSortKey> key)
    {
        var names = StringComparer.Create(
            CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        var keyed = items.Select((item, index) => (item, index, key: key(item))).ToList();
        keyed.Sort((a, b) =>
        {
            int primary;
            if (sort == MediaSort.Duration)
            {
                // Items without the datum sink to the bottom regardless of direction —
                // they can't be ordered either way.
                var x = a.key.Duration;
                var y = b.key.Duration;
                primary = x is null
                    ? (y is null ? 0 : 1)
                    : y is null
                        ? -1
                        : (descending ? -1 : 1) * x.Value.CompareTo(y.Value);
            }
            else
            {
                primary = sort switch
                {
                    MediaSort.Size => a.key.Size.CompareTo(b.key.Size),
                    MediaSort.Modified => a.key.Modified.CompareTo(b.key.Modified),
                    _ => names.Compare(a.key.Name, b.key.Name)
                };
                if (descending)
                {
                    primary = -primary;
                }
            }

            if (primary != 0)
            {
                return primary;
            }

            var byName = names.Compare(a.key.Name, b.key.Name);
            return byName != 0 ? byName : a.index.CompareTo(b.index);
        });
        return keyed.Select(k => k.item).ToList();
    }
}

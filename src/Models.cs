/*
 * Holds the result types for account checks, device listings, store activity reads and batch
 * activity copy reports. Failed results come from the static Failed factories, and a few computed
 * properties turn raw fields into display values.
 */
namespace Norvetra;

/// <summary>账号验证返回。</summary>
public sealed record AccountInfo(
    bool Success,
    DateTime? ExpiresAt,
    int LoginLimit,
    string? Error)
{
    public static AccountInfo Failed(string? error) => new(false, null, 0, error);

    /// <summary>
    /// Floors the days from now to the local expiry time, so 2.5 days ahead gives 2 and half a day
    /// past gives -1, the same value as when no expiry is set.
    /// </summary>
    public int DaysLeft => ExpiresAt is { } e
        ? (int)Math.Floor((e.ToLocalTime() - DateTime.Now).TotalDays)
        : -1;
}

/// <summary>设备列表项。</summary>
public sealed record DeviceInfo(
    string Id,
    string DeviceName,
    string LastSeenAt,
    string CreatedAt,
    bool Current);

/// <summary>设备列表返回。</summary>
public sealed record DeviceListResult(
    bool Success,
    IReadOnlyList<DeviceInfo> Items,
    int LoginLimit,
    string? Error)
{
    /// <summary>
    /// A failed list has an empty array rather than null, so callers can enumerate Items without
    /// checking.
    /// </summary>
    public static DeviceListResult Failed(string? error) =>
        new(false, Array.Empty<DeviceInfo>(), 0, error);
}

/// <summary>店铺进行中活动。</summary>
public sealed class StoreActivity
{
    public string ActivityId { get; set; } = "";

    public int Type { get; set; }
    public string TypeName { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string ActName { get; set; } = "";
    public long StartTime { get; set; }
    public long EndTime { get; set; }
    public string WeeksTime { get; set; } = "";
    public string Period { get; set; } = "";
    public string PolicyText { get; set; } = "";
    public string PolicyJson { get; set; } = "";
    public long IsSettle { get; set; } = 1;

    /// <summary>
    /// Counts an activity as live when it has no status text or its text contains none of the three
    /// end-state keywords.
    /// </summary>
    public bool IsLive =>
        StatusText.Length == 0 ||
        !(StatusText.Contains("结束", StringComparison.Ordinal)
          || StatusText.Contains("下线", StringComparison.Ordinal)
          || StatusText.Contains("作废", StringComparison.Ordinal));

    public string WindowText
    {
        get
        {
            // Start and end are Unix seconds, and a zero or negative value on either side gives an
            // empty window.
            if (StartTime <= 0 || EndTime <= 0)
                return "";
            var s = DateTimeOffset.FromUnixTimeSeconds(StartTime).ToLocalTime();
            var e = DateTimeOffset.FromUnixTimeSeconds(EndTime).ToLocalTime();
            return $"{s:yyyy-MM-dd} 至 {e:yyyy-MM-dd}";
        }
    }

    /// <summary>
    /// Flattens the policy text to one line, so "a\r\nb" becomes "a b".
    /// </summary>
    public string PolicyLabel => PolicyText.Replace('\n', ' ').Replace("\r", "").Trim();
}

public sealed record ActivityReadResult(
    bool Ok,
    string? Error,
    List<StoreActivity> Items,
    List<int> Unsupported)
{
    public List<string> Warnings { get; init; } = new();
}

/// <summary>批量活动操作结果。</summary>
public sealed class ActivityCopyReport
{
    public int Succeeded { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public List<string> Lines { get; } = new();
    public List<(string ShopName, string Error)> Failures { get; } = new();

    /// <summary>
    /// Total adds only the three counters, so neither Lines nor Failures changes it.
    /// </summary>
    public int Total => Succeeded + Skipped + Failed;
}

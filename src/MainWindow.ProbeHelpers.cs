/*
 * Helpers for MainWindow's diagnostic probes and merchant queries. Each Append method adds a line
 * to a list the caller owns and then rewrites a fixed file in the temp directory from that list,
 * so the file tracks the list as it grows. QueryActivityDetailAsync builds its request body by
 * string concatenation and relies on ToJsonIdLiteral to make the id valid JSON. It then flattens
 * the nested response into one line of text. The records at the end carry results between
 * MainWindow's store and copy routines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Norvetra;

public partial class MainWindow
{
    /// <summary>
    /// A null view or a blank key is skipped. Whether a repeated key is kept depends on the
    /// collection that is passed in.
    /// </summary>
    private static void AddLiveProfileKey(MerchantBrowserView view, ICollection<string> live)
    {
        if (view != null && !string.IsNullOrWhiteSpace(view.ProfileKey))
        {
            live.Add(view.ProfileKey);
        }
    }

    /// <summary>
    /// The file is overwritten with the whole list on each call rather than appended to. Any write
    /// error is swallowed, so a locked temp file cannot stop the probe. The Append methods below
    /// follow the same pattern, each with its own file name.
    /// </summary>
    private static void AppendStockStoresReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-stockstores.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendCloudPullReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-cloudpull.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendEleCatProbeReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-elecatprobe.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendModuleProbeReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-moduleprobe.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendV2DomReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-v2dom.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendV2CleanReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-v2clean.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendV2SaveReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-v2save.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    private static void AppendCopyChurnReport(string text, List<string> report)
    {
        report.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-copychurn.txt"), string.Join(Environment.NewLine, report));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string, so a numeric 5 yields ""
    /// and not "5". Root must be a JSON object, because TryGetProperty throws on other kinds.
    /// </summary>
    private static string ReadStringProperty(string name, JsonElement root)
    {
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }

    private static void AppendMarqueeProbe(string text, List<string> marqueeProbe)
    {
        marqueeProbe.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-marquee.txt"), string.Join(Environment.NewLine, marqueeProbe));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A value that parses as a long is returned bare, and anything else becomes a quoted, escaped
    /// JSON string. For example, "12345" gives 12345 and "A1" gives "\"A1\"". Null does not parse,
    /// so it serializes to the JSON literal null.
    /// </summary>
    internal static string ToJsonIdLiteral(string raw)
    {
        if (!long.TryParse(raw, out _))
        {
            return JsonSerializer.Serialize(raw);
        }
        return raw;
    }

    internal static async Task<string> QueryActivityDetailAsync(MerchantBrowserView view, int type, string id)
    {
        // The shipping type selects the shipping detail API, and every other type uses the
        // whole-activity API.
        string api = type == ElemeActivityCopyService.ShippingType ? "mtop.me.ele.merchant.shipping.pc.getActivityDetailV2" : "mtop.me.ele.merchant.whole.pc.queryWholeActivityDetailInfo";
        // The id is spliced directly into the JSON text, so it must pass through ToJsonIdLiteral
        // first. When ok is false, the body is ignored and a read-failure line is returned.
        var (ok, body, _) = await view.MtopAsync(api, "{\"activityId\":" + ToJsonIdLiteral(id) + "}", true, 2);
        if (!ok)
        {
            return id + " 读取失败";
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // Expects the response to nest the payload as data.data. A missing level or a
            // malformed body throws, and the catch below turns that into a parse-failure line, so
            // callers always receive text.
            JsonElement data = doc.RootElement.GetProperty("data").GetProperty("data");
            // The line reads as the id followed by labelled status, start, end and stop time
            // values, each read with TextAny.
            return id + " 状态=" + ElemeMtop.TextAny(data, "activityStatus") + " 起=" + ElemeMtop.TextAny(data, "startTime") + " 止=" + ElemeMtop.TextAny(data, "endTime") + " 终止时间=" + ElemeMtop.TextAny(data, "stopTime");
        }
        catch (Exception ex)
        {
            return id + " 解析失败:" + ex.Message;
        }
    }

    internal static string ToJsonIdLiteral2(string raw)
    {
        if (!long.TryParse(raw, out _))
        {
            return JsonSerializer.Serialize(raw);
        }
        return raw;
    }

    internal static string ToJsonIdLiteral3(string raw)
    {
        if (!long.TryParse(raw, out _))
        {
            return JsonSerializer.Serialize(raw);
        }
        return raw;
    }

    internal static string ToJsonIdLiteral4(string raw)
    {
        if (!long.TryParse(raw, out _))
        {
            return JsonSerializer.Serialize(raw);
        }
        return raw;
    }

    /// <summary>
    /// An empty second is ignored, so only first is compared. For example, with second "" a row
    /// with ShelfNo "" matches only when first is also "". A null second throws on Length.
    /// </summary>
    internal static bool MatchesShelfNo(StockResultRow row, string first, string second)
    {
        return row.ShelfNo == first || (second.Length > 0 && row.ShelfNo == second);
    }

    private static void AppendMtProbe(string text, List<string> mtProbe)
    {
        mtProbe.Add(text);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-mtprobe.txt"), string.Join(Environment.NewLine, mtProbe));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null views are dropped so the list only holds live views.
    /// </summary>
    private static void AddView(MerchantBrowserView view, List<MerchantBrowserView> views)
    {
        if (view != null)
        {
            views.Add(view);
        }
    }

    public sealed record TargetProductLink(string SpuId, string SkuId)
    {
    }

    public sealed record ImSwitchStoreResult(Store Store, bool Ok, int Before, bool Changed, string Message, double Seconds)
    {
    }

    private sealed record PreparedCopySession(MerchantBrowserView View, Store Store);

    private sealed record MeituanStoreIdRepairResult(MeituanStoreIdRepairStatus Status, Store? Store = null);

    /// <summary>
    /// Error defaults to "", which means the scan succeeded. Any non-empty message makes Ok false.
    /// </summary>
    private sealed record CrossSyncStoreScan(Store Store, MerchantBrowserView View, List<StockRow> Rows, string SellerId, string StoreId, string Error = "")
    {
        public bool Ok => Error.Length == 0;
    }
}

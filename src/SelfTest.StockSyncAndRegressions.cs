/*
 * Registers self-test cases for four areas: stock sync between the two delivery platforms,
 * performance and copy-retry regressions, the Eleme store-capture flow, and whole-store bulk
 * operations. Each method builds small inputs, calls the code under test directly or looks members
 * up by reflection, and adds one CaseResult per check through Case with a group label, a
 * description, the pass flag and a detail string. Reflection checks only prove that a member with
 * that exact name and binding exists, so renaming it fails the case even if behaviour is
 * unchanged. The methods share only the results list passed in; PerformanceCases also writes to
 * and reads back the day's log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Norvetra;

public static partial class SelfTest
{
    /// <summary>
    /// Most cases call BuildPreview with the primary store's rows first and the target's rows
    /// second. Judging by the disabled case, the two trailing booleans switch stock writes and
    /// status writes on or off.
    /// </summary>
    private static void CrossPlatformStockSyncCases(List<CaseResult> results)
    {
        // ClassifyStatus works on the raw status text; an empty string must map to Unknown rather
        // than throw or fall into one of the three known states.
        Case(results, "双平台库存同步", "售卖状态区分在售 / 售罄 / 已下架 / 未知",
            StockCrossPlatformSync.ClassifyStatus("在售") == StockStatusKind.OnSale
            && StockCrossPlatformSync.ClassifyStatus("售罄") == StockStatusKind.SoldOut
            && StockCrossPlatformSync.ClassifyStatus("已下架") == StockStatusKind.OffSale
            && StockCrossPlatformSync.ClassifyStatus("") == StockStatusKind.Unknown, "");
        // Worked example: full-width "ａ－０１" plus an ideographic space becomes "A-01", and the
        // inner ASCII space in "a 01" is dropped. "001" must keep its zeros, so shelf numbers are
        // compared as text and never as integers.
        Case(results, "双平台库存同步", "货架号忽略大小写、空白和全角字符，但保留前导零",
            StockCrossPlatformSync.NormalizeShelf(" ａ－０１\u3000") == "A-01"
            && StockCrossPlatformSync.NormalizeShelf("a 01") == "A01"
            && StockCrossPlatformSync.NormalizeShelf("001") == "001", "");

        // The two store records differ only in the first, third and fourth constructor arguments
        // and share name, note person and phone. The pair score must therefore reach 180, and the
        // detail string carries the actual score when it does not.
        var meituanStore = new Store(1, "萌宠宠物用品店", "m1", "美团", "绵阳", "", "", "营业中", "", "", "李华", "", null, false, "", "13800000000", "");
        var elemeStore = new Store(2, "萌宠宠物用品店", "e1", "饿了么", "绵阳", "", "", "营业中", "", "", "李华", "", null, false, "", "13800000000", "");
        Case(results, "双平台库存同步", "门店配对优先命中电话、同名和备注人员",
            StockCrossPlatformSync.PairScore(meituanStore, elemeStore) >= 180,
            StockCrossPlatformSync.PairScore(meituanStore, elemeStore).ToString());

        // " A-01 " and "a-01" normalise to the same key, so the rows pair. The planned stock is
        // the primary's 5, not the target's 8, and equal on-sale states mean no status write.
        var unique = StockCrossPlatformSync.BuildPreview(
            new List<StockRow> { new StockRow(" A-01 ", "m-p1", "猫粮", "m-s1", "1kg", 5L, "在售", "") },
            new List<StockRow> { new StockRow("a-01", "e-p1", "猫粮", "e-s1", "1kg", 8L, "在售", "") },
            true, true);
        Case(results, "双平台库存同步", "唯一货架号可匹配，库存按主门店写入",
            unique.Matched == 1 && unique.StockChanges == 1
            && unique.Pairs[0] is { PlannedStock: 5L, StockChange: true, StatusChange: false },
            $"matched={unique.Matched} stock={unique.StockChanges} status={unique.StatusChanges}");

        // An off-sale primary against an on-sale target must plan a status change to not-on-sale.
        // The equal stock of 5 keeps this case about status alone.
        var offSale = StockCrossPlatformSync.BuildPreview(
            new List<StockRow> { new StockRow("A1", "m1", "猫粮", "s1", "1kg", 5L, "已下架", "") },
            new List<StockRow> { new StockRow("A1", "e1", "猫粮", "s1", "1kg", 5L, "在售", "") },
            true, true);
        Case(results, "双平台库存同步", "主门店已下架会把目标改为下架",
            offSale.Pairs[0] is { StatusChange: true, PlannedOnSale: false }, "");

        // Sold out differs from off sale: the planned stock becomes 0 (down from 7), but the
        // target's on-sale status is left alone.
        var soldOut = StockCrossPlatformSync.BuildPreview(
            new List<StockRow> { new StockRow("A1", "m1", "猫粮", "s1", "1kg", 0L, "售罄", "") },
            new List<StockRow> { new StockRow("A1", "e1", "猫粮", "s1", "1kg", 7L, "在售", "") },
            true, true);
        Case(results, "双平台库存同步", "售罄只把库存改成 0，目标仍保持上架",
            soldOut.Pairs[0] is { StockChange: true, PlannedStock: 0L, StatusChange: false }, "");

        // The target says sold out while the primary says on sale, both at stock 5. Because sold
        // out counts as listed, the pair lands in Unchanged with zero ChangedPairs.
        var unchanged = StockCrossPlatformSync.BuildPreview(
            [new StockRow("A1", "m1", "猫粮", "s1", "1kg", 5L, "在售", "")],
            [new StockRow("A1", "e1", "猫粮", "s1", "1kg", 5L, "售罄", "")],
            true, true);
        Case(results, "双平台库存同步", "库存相同且均在售时没有待写项目（售罄视为上架）",
            unchanged.ChangedPairs == 0 && unchanged.Unchanged == 1, "");

        // Both sides share shelf A2 with two specs, listed in opposite order on the target.
        // Matching by spec must send the primary 1kg stock of 3 to target e2 and the 2kg stock of
        // 4 to target e1, with each target row used once.
        var multiSpec = StockCrossPlatformSync.BuildPreview(
            new List<StockRow>
            {
                new StockRow("A2", "m2", "狗粮", "s1", "1kg", 3L, "在售", ""),
                new StockRow("A2", "m2", "狗粮", "s2", "2kg", 4L, "在售", "")
            },
            new List<StockRow>
            {
                new StockRow("A2", "e2", "狗粮", "e1", "2kg", 9L, "在售", ""),
                new StockRow("A2", "e2", "狗粮", "e2", "1kg", 8L, "在售", "")
            },
            true, true);
        Case(results, "双平台库存同步", "同一货架号多规格时用规格唯一匹配，且一一对应",
            multiSpec.Matched == 2 && multiSpec.Ambiguous == 0
            && multiSpec.Pairs.Any(pair => pair.Target.Spec == "1kg" && pair.PlannedStock == 3L)
            && multiSpec.Pairs.Any(pair => pair.Target.Spec == "2kg" && pair.PlannedStock == 4L), "");

        // A duplicated shelf with empty specs gives no way to tell the rows apart. Both primary
        // rows must count as Ambiguous, and no stock is written even though the values would line
        // up by position.
        var ambiguous = StockCrossPlatformSync.BuildPreview(
            [
                new StockRow("A3", "m3", "罐头", "s1", "", 1L, "在售", ""),
                new StockRow("A3", "m3", "罐头", "s2", "", 2L, "在售", "")
            ],
            [
                new StockRow("A3", "e3", "罐头", "e1", "", 1L, "在售", ""),
                new StockRow("A3", "e3", "罐头", "e2", "", 2L, "在售", "")
            ],
            true, true);
        Case(results, "双平台库存同步", "重复货架号且规格为空时全部跳过，不猜库存",
            ambiguous.Matched == 0 && ambiguous.Ambiguous == 2 && ambiguous.ChangedPairs == 0, "");

        // Each unmatched kind has its own counter. A4 has no target row (TargetMissing), the
        // empty-shelf row is MissingShelf, and B1 exists only on the target (TargetOnly); none of
        // them is matched.
        var unmatched = StockCrossPlatformSync.BuildPreview(
            [
                new StockRow("A4", "m4", "猫砂", "s1", "", 3L, "在售", ""),
                new StockRow("", "m5", "无货架", "s2", "", 2L, "在售", "")
            ],
            [new StockRow("B1", "e4", "目标独有", "e1", "", 9L, "在售", "")],
            true, true);
        Case(results, "双平台库存同步", "主门店缺目标、缺货架号与目标独有分别计数且不写入",
            unmatched.Matched == 0 && unmatched.TargetMissing == 1 && unmatched.MissingShelf == 1 && unmatched.TargetOnly == 1, "");

        // With both toggles false, a real off-sale and a stock gap of 5 versus 8 must still
        // produce no planned writes.
        var disabled = StockCrossPlatformSync.BuildPreview(
            [new StockRow("A5", "m5", "猫粮", "s1", "", 5L, "已下架", "")],
            [new StockRow("A5", "e5", "猫粮", "e1", "", 8L, "在售", "")],
            false, false);
        Case(results, "双平台库存同步", "关掉库存与状态后不生成任何写入",
            disabled.StockChanges == 0 && disabled.StatusChanges == 0 && disabled.ChangedPairs == 0, "");

        // An unrecognised primary status must not push the target's off-sale state anywhere, while
        // the stock gap of 5 versus 8 still counts as one stock change. The null check keeps a
        // null preview from throwing inside the condition.
        var unknownStatus = StockCrossPlatformSync.BuildPreview(
            [new StockRow("A6", "m6", "猫粮", "s1", "", 5L, "状态未知", "")],
            [new StockRow("A6", "e6", "猫粮", "e1", "", 8L, "已下架", "")],
            true, true);
        Case(results, "双平台库存同步", "主门店状态无法识别时不改目标状态，只保留库存差异",
            unknownStatus != null && unknownStatus.StockChanges == 1 && unknownStatus.StatusChanges == 0, "");

        // The button field and click handler are found by exact name among non-public instance
        // members of MainWindow.
        Case(results, "双平台库存同步", "库存页有「双平台一键同步」入口和事件处理器",
            typeof(MainWindow).GetField("StockCrossSyncButton", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetMethod("StockCrossSync_Click", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
    }

    /// <summary>
    /// Mixes runtime checks with reflection checks that confirm the presence of UI and refresh
    /// members by name.
    /// </summary>
    private static void PerformanceCases(List<CaseResult> results)
    {
        // A fresh 10-character marker ensures that a line left over from an earlier run cannot
        // satisfy the check.
        var marker = "selftest-log-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        AppLog.WriteDebug(marker);
        // Flush pushes the queued background batch to disk before the file is read; otherwise the
        // marker could still be waiting in memory and the case would fail.
        AppLog.Flush();
        var logged = false;
        try
        {
            // Builds the day's log path under AppLog.LogFolder from the local date in the
            // norvetra-yyyyMMdd.log pattern.
            var logPath = Path.Combine(AppLog.LogFolder, $"norvetra-{DateTime.Now:yyyyMMdd}.log");
            logged = File.Exists(logPath) && File.ReadAllText(logPath).Contains(marker, StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            // Any read error leaves logged false, so only this case fails instead of the whole
            // self-test. The exception is recorded through WriteIgnored.
            AppLog.WriteIgnored(ex);
        }

        Case(results, "运行流畅", "日志后台批量写盘，Flush 后立刻能查到", logged, "");

        // SyncFingerprint is a private static method that takes a List<Store> and returns a
        // string. The placeholder strings "a" to "d" used when it is missing all differ from each
        // other, which is why every fingerprint case also requires fingerprint != null.
        var fingerprint = typeof(MainWindow).GetMethod("SyncFingerprint", BindingFlags.Static | BindingFlags.NonPublic);
        var store = new Store(1, "同名门店", "10001", "美团", "绵阳市", "0", "0", "营业中", "已授权", "默认", "李华", "2026-10-07 09:30", null, false, "", "", "");
        // Store is a record, so each with-expression copies the store and changes one property;
        // each fingerprint is taken over a one-item list.
        var resequenced = store with { Sequence = 99 };
        var renoted = store with { Note = "陈晨" };
        var original = fingerprint == null ? "a" : (string)fingerprint.Invoke(null, new object[] { new List<Store> { store } });
        var resequencedPrint = fingerprint == null ? "b" : (string)fingerprint.Invoke(null, new object[] { new List<Store> { resequenced } });
        var renotedPrint = fingerprint == null ? "c" : (string)fingerprint.Invoke(null, new object[] { new List<Store> { renoted } });
        Case(results, "运行流畅", "云同步指纹忽略门店序号（序号不同不算内容变化）", fingerprint != null && original == resequencedPrint, "");
        // Unlike sequence and refresh time, a changed Note must change the fingerprint. Without
        // the null guard, "a" != "c" would pass by accident.
        Case(results, "运行流畅", "云同步指纹能识别真实内容变化（备注改动）", fingerprint != null && original != renotedPrint, "");

        // A new LastRefreshed value must leave the fingerprint equal to the original's.
        var refreshed = store with { LastRefreshed = DateTime.Now };
        var refreshedPrint = fingerprint == null ? "d" : (string)fingerprint.Invoke(null, new object[] { new List<Store> { refreshed } });
        Case(results, "运行流畅", "云同步指纹忽略刷新时间（不再反复触发整表替换与复制页重载）", fingerprint != null && original == refreshedPrint, "");

        // MergeDuplicateStores is invoked with the list and an int 0. The first two entries share
        // Id 10001 and differ only in Sequence, and the third has Id 10002, so the expected result
        // has 2 entries with a single 10001.
        var merge = typeof(MainWindow).GetMethod("MergeDuplicateStores", BindingFlags.Static | BindingFlags.NonPublic);
        var duplicates = new List<Store> { store, store with { Sequence = 7 }, store with { Id = "10002" } };
        var merged = duplicates;
        var mergeArgs = new object[] { duplicates, 0 };
        // If the method is missing, merged stays the three-item input, and the case fails through
        // the merge != null check.
        if (merge != null)
        {
            merged = (List<Store>)merge.Invoke(null, mergeArgs);
        }

        Case(results, "运行流畅", "加载门店数据自动合并重复条目（同一平台同一ID只留一条）",
            merge != null && merged.Count == 2 && merged.Count(item => item.Id == "10001") == 1, "");

        // CopyQueueRow keeps the source and target stores it was given and exposes a settable
        // Status.
        var queueRow = new CopyQueueRow(store, store with { Id = "20002", Name = "目标门店" });
        queueRow.Status = "已完成";
        Case(results, "运行流畅", "多店复制队列任务行可用（源→目标 + 状态）",
            queueRow.Source.Id == "10001" && queueRow.Target.Id == "20002" && queueRow.Status == "已完成", "");
        // RunCopyQueueAsync is looked up with both public and non-public flags, while StartRun on
        // CopyQueueWindow must be non-public.
        Case(results, "运行流畅", "多店复制队列执行入口存在（串行执行 + 失败重跑）",
            typeof(MainWindow).GetMethod("RunCopyQueueAsync", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
            && typeof(CopyQueueWindow).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "运行流畅", "门店集合变动合并成一次派生刷新（不再逐条重建复制页）",
            typeof(MainWindow).GetMethod("ScheduleStoreDerivedRefresh", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetField("storeDerivedRefreshQueued", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "运行流畅", "卡通动物改低频定时器驱动（不再用无限动画持续重绘）",
            typeof(MainWindow).GetField("mascotTimer", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetMethod("MascotTick", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetMethod("BobMascot", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "运行流畅", "复制页 / 库存页空态提示随数据自动显隐（UpdatePaneHints）",
            typeof(MainWindow).GetMethod("UpdatePaneHints", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetField("CopyGridEmptyHint", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetField("StockGridEmptyHint", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetField("CopyLogEmptyHint", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "运行流畅", "接口嗅探页任何入口都会创建内容面板（ShowPage 兜底）",
            typeof(MainWindow).GetMethod("ShowPage", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetField("snifferPanel", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        // The conflict text may follow an error code and a generic retry message joined by a
        // full-width bar, and it must still be recognised. An image-count complaint must not
        // match.
        Case(results, "运行流畅", "饿了么写入遇「渠道商品已存在 / 自定义ID已经存在」会换新标识重试（不再误判目标门店重复）",
            typeof(CrossCopyHelpers).GetMethod("LooksIdentityConflict", BindingFlags.Static | BindingFlags.Public) != null
            && CrossCopyHelpers.LooksIdentityConflict("UNKNOWN_FAIL_CODE::系统开小差了，请稍候重试｜渠道商品已存在-[1084021610860]")
            && CrossCopyHelpers.LooksIdentityConflict("UNKNOWN_FAIL_CODE::系统开小差了，请稍候重试｜商品自定义ID已经存在")
            && !CrossCopyHelpers.LooksIdentityConflict("平台要求至少 3 张不同图片"), "");
        // Barcode and external-code conflicts also count as identity conflicts, but a missing
        // category attribute does not.
        Case(results, "运行流畅", "标识占用判定覆盖条码 / 外部编码 / 已存在，且不误伤图片和类目问题",
            CrossCopyHelpers.LooksIdentityConflict("外部编码已被占用")
            && CrossCopyHelpers.LooksIdentityConflict("条码重复")
            && !CrossCopyHelpers.LooksIdentityConflict("类目属性未填写，请补充"), "");
        // This case also requires that no public static BuildConflictOutId exists, so adding a
        // method with that name would fail it.
        Case(results, "运行流畅", "自定义ID被占用时用「货架号-随机数」重试（旧的 MB 随机值写法 BuildConflictOutId 仍不存在）",
            typeof(CrossCopyHelpers).GetMethod("BuildOutIdWithRandomSuffix", BindingFlags.Static | BindingFlags.Public) != null
            && typeof(CrossCopyHelpers).GetMethod("BuildConflictOutId", BindingFlags.Static | BindingFlags.Public) == null, "");
        // The default out ID is the trimmed shelf number, and an empty shelf gives an empty ID.
        Case(results, "运行流畅", "自定义ID默认规则：有货架号取货架号本身，无货架号为空（不凭空生成）",
            CrossCopyHelpers.OutIdForShelfNo("A788") == "A788"
            && CrossCopyHelpers.OutIdForShelfNo(" A788 ") == "A788"
            && CrossCopyHelpers.OutIdForShelfNo("") == "", "");
        // Takes 200 samples for "A788": a length of at most 8 leaves at most 3 suffix digits after
        // "A788-", parsed as 1 to 999. The " C051 " samples show the prefix is trimmed first.
        // Because the suffix is random, passing only covers the values drawn.
        Case(results, "运行流畅", "自定义ID后缀重试格式：前缀保持与货架号相同，后缀是 1~999 随机数字",
            Enumerable.Range(0, 200)
                .Select(_ => CrossCopyHelpers.BuildOutIdWithRandomSuffix("A788"))
                .All(value => value.StartsWith("A788-", StringComparison.Ordinal)
                    && value.Length <= 8
                    && int.TryParse(value.Substring(5), out var suffix)
                    && suffix >= 1 && suffix <= 999)
            && Enumerable.Range(0, 50)
                .Select(_ => CrossCopyHelpers.BuildOutIdWithRandomSuffix(" C051 "))
                .All(value => value.StartsWith("C051-", StringComparison.Ordinal)
                    && int.TryParse(value.Substring(5), out var suffix)
                    && suffix >= 1 && suffix <= 999), "");
        // A blank or whitespace-only shelf gives an empty ID even on the suffix retry path.
        Case(results, "运行流畅", "没有货架号时不会凭空生成自定义ID（后缀重试同样为空）",
            CrossCopyHelpers.BuildOutIdWithRandomSuffix("") == ""
            && CrossCopyHelpers.BuildOutIdWithRandomSuffix("   ") == "", "");
        // BlamesOutId is narrower than LooksIdentityConflict. "条码重复" is an identity conflict but
        // does not point at the out ID, so it must return false here.
        Case(results, "运行流畅", "平台点名「自定义ID / 外部编码」被占用会被识别（用于自动加后缀重试）",
            CrossCopyHelpers.BlamesOutId("UNKNOWN_FAIL_CODE::系统开小差了，请稍候重试｜商品自定义ID已经存在")
            && CrossCopyHelpers.BlamesOutId("外部编码已被占用")
            && !CrossCopyHelpers.BlamesOutId("条码重复"), "");
    }

    private static void ElemeCaptureFlowCases(List<CaseResult> results)
    {
        // ElemeCaptureScript is read as a constant's raw value. The case then only searches the
        // script text for the fragments "(name || id)" and "picked".
        var script = typeof(MerchantBrowserView).GetField("ElemeCaptureScript", BindingFlags.Static | BindingFlags.NonPublic)?.GetRawConstantValue() as string;
        Case(results, "饿了么录入防卡死", "饿了么录入：门店名称或ID只读到一半也会回传（不再要求两者同时命中）",
            script != null && script.Contains("(name || id)", StringComparison.Ordinal) && script.Contains("picked", StringComparison.Ordinal), "");
        Case(results, "饿了么录入防卡死", "饿了么录入：门店资料到手就自动推进（缺城市/归属人时跳「店铺设置」页继续读）",
            typeof(MerchantBrowserView).GetMethod("ProceedElemeCapture", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "饿了么录入防卡死", "饿了么录入：等待登录期间定期记录当前页面地址（方便排查卡在哪一步）",
            typeof(MerchantBrowserView).GetField("lastLoginWaitLogAt", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "饿了么录入防卡死", "饿了么录入：连续读不到页面数据会自动回首页重读一次（带次数上限，不打断登录）",
            typeof(MerchantBrowserView).GetField("elemeEmptyRuns", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MerchantBrowserView).GetField("elemeRehomeRuns", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        // The deadline applies to both named platforms, and an unknown platform name must return
        // false.
        Case(results, "饿了么录入防卡死", "饿了么录入：超时兜底覆盖饿了么（等够时间会按现有资料完成或提示人工，不再无声卡死）",
            MerchantBrowserView.NeedsCaptureDeadline("饿了么")
            && MerchantBrowserView.NeedsCaptureDeadline("美团")
            && !MerchantBrowserView.NeedsCaptureDeadline("测试平台"), "");
        Case(results, "饿了么录入防卡死", "饿了么录入：读到的门店ID必须是平台格式（4~24 位数字），避免把页面上的数字误当门店ID",
            typeof(MerchantBrowserView).GetMethod("TryCaptureElemeAsync", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        // Arguments are name, ID, city, phone, a flag and an elapsed time. With all four fields
        // present, it completes at once with the flag false and zero time.
        Case(results, "饿了么录入防卡死", "饿了么录入：名称/ID/城市/手机齐全时立即自动保存（头像、实名姓名不阻塞）",
            MerchantBrowserView.ShouldAutoCompleteElemeCapture("测试门店", "1349239322", "广安", "13900001111", false, TimeSpan.Zero), "");
        // With only name and ID, the flag false and zero time, it must wait.
        Case(results, "饿了么录入防卡死", "饿了么录入：刚读到名称/ID、还没去店铺设置补资料时不提前完成",
            !MerchantBrowserView.ShouldAutoCompleteElemeCapture("测试门店", "1349239322", "", "", false, TimeSpan.Zero), "");
        // With the flag true and 8 seconds elapsed, it completes even without city or phone.
        Case(results, "饿了么录入防卡死", "饿了么录入：店铺设置页最多等待 8 秒，页面再慢也按已有资料自动完成",
            MerchantBrowserView.ShouldAutoCompleteElemeCapture("测试门店", "1349239322", "", "", true, TimeSpan.FromSeconds(8)), "");
        // A missing ID blocks completion even with the flag true and 5 minutes elapsed.
        Case(results, "饿了么录入防卡死", "饿了么录入：缺少门店ID时绝不自动保存",
            !MerchantBrowserView.ShouldAutoCompleteElemeCapture("测试门店", "", "广安", "13900001111", true, TimeSpan.FromMinutes(5)), "");

        // GetUninitializedObject creates the service without running any constructor. The two
        // auto-property backing fields are then set by name, and ?. skips them silently if those
        // fields no longer exist.
        var service = (ElemeCopyService)RuntimeHelpers.GetUninitializedObject(typeof(ElemeCopyService));
        typeof(ElemeCopyService).GetField("<TargetSellerId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "1921464557581");
        typeof(ElemeCopyService).GetField("<TargetStoreId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "20051335202");

        // The 12th argument "A788" is the shelf number and the 13th, "A788-427", is OutIdOverride,
        // as the with-expression below shows.
        var fields = new ElemeCopyService.ElemeCreateFields(
            "测试商品", "9.9", "3", "123456", null, "wm1234567890", "", "0",
            ["https://img.example.com/1.jpg"],
            "1", "", "A788", "A788-427", null, "");
        // The payload is checked by exact substring, so a change in quoting or spacing in the JSON
        // would fail these cases.
        var suffixed = service.BuildCreatePayloadFromFields(fields, null);
        Case(results, "饿了么录入防卡死", "饿了么写入参数：自定义ID带后缀重试时，outId 用「货架号-随机数」、shelvesNum 仍是原货架号",
            suffixed.Contains("\"outId\":\"A788-427\"", StringComparison.Ordinal)
            && suffixed.Contains("\"shelvesNum\":\"A788\"", StringComparison.Ordinal), "");

        // An empty OutIdOverride falls back to the shelf number for outId.
        var plain = service.BuildCreatePayloadFromFields(fields with { OutIdOverride = "" }, null);
        Case(results, "饿了么录入防卡死", "饿了么写入参数：没有后缀时 outId 默认等于货架号（保持原有习惯）",
            plain.Contains("\"outId\":\"A788\"", StringComparison.Ordinal)
            && plain.Contains("\"shelvesNum\":\"A788\"", StringComparison.Ordinal), "");

        // The copy path builds its payload from a source item JSON. Here the trailing argument
        // "A788-427" must replace outId while shelvesNum stays "A788".
        var copied = service.BuildCreatePayload(
            "{\"itemId\":\"1001\",\"title\":\"测试商品\",\"cateId\":\"123456\",\"shelvesNum\":\"A788\",\"price\":9.9,\"quantity\":3}",
            new Dictionary<string, string>(), null, "wm1234567890", "A788-427");
        Case(results, "饿了么录入防卡死", "饿了么→饿了么写入参数：自定义ID被占用时同样能换成「货架号-随机数」，货架号不变",
            copied.Contains("\"outId\":\"A788-427\"", StringComparison.Ordinal)
            && copied.Contains("\"shelvesNum\":\"A788\"", StringComparison.Ordinal), "");
    }

    /// <summary>
    /// Besides the reflection checks, these cases test two pure helpers used by the whole-store
    /// operations.
    /// </summary>
    private static void CopyTargetBulkCases(List<CaseResult> results)
    {
        Case(results, "目标门店整店操作", "复制页三个整店操作入口都存在（上架 / 下架 / 清空）",
            typeof(MainWindow).GetMethod("CopyTargetAllOnSale_Click", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetMethod("CopyTargetAllOffSale_Click", BindingFlags.Instance | BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetMethod("CopyTargetClearProducts_Click", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");
        Case(results, "目标门店整店操作", "库存管理页的整店操作入口已移除（同一个功能只留在复制页）",
            typeof(MainWindow).GetMethod("StockAllOnSale_Click", BindingFlags.Instance | BindingFlags.NonPublic) == null
            && typeof(MainWindow).GetMethod("StockAllOffSale_Click", BindingFlags.Instance | BindingFlags.NonPublic) == null
            && typeof(MainWindow).GetMethod("StockClearProducts_Click", BindingFlags.Instance | BindingFlags.NonPublic) == null, "");
        Case(results, "目标门店整店操作", "整店操作有独立的运行标记（和复制任务互斥）",
            typeof(MainWindow).GetField("copyBulkRunning", BindingFlags.Instance | BindingFlags.NonPublic) != null, "");

        // Expected result: "1001" from a string ID and "1002" from a numeric ID. The duplicate
        // 1001 keeps its first title, and rows with a missing or empty ID, blank lines and
        // non-JSON lines are skipped without throwing, leaving 2 entries.
        var itemMap = MainWindow.ParseElemeItemMap(
        [
            "{\"itemId\":\"1001\",\"title\":\"猫粮 5 斤装\"}",
            "{\"itemId\":1002,\"title\":\"狗粮 10 斤装\"}",
            "{\"itemId\":\"1001\",\"title\":\"重复的旧名字\"}",
            "{\"title\":\"没有 itemId 的行\"}",
            "{\"itemId\":\"\",\"title\":\"空 itemId\"}",
            "   ",
            "不是 JSON"
        ]);
        Case(results, "目标门店整店操作", "解析 itemId → 商品名（含数字型 id）",
            itemMap.Count == 2
            && itemMap.TryGetValue("1001", out var catFood) && catFood == "猫粮 5 斤装"
            && itemMap.TryGetValue("1002", out var dogFood) && dogFood == "狗粮 10 斤装",
            "条数=" + itemMap.Count);
        Case(results, "目标门店整店操作", "重复 itemId 保留第一次的名字",
            itemMap.TryGetValue("1001", out var firstName) && firstName == "猫粮 5 斤装", firstName ?? "");
        // Any exception during parsing would have been thrown before this point, so this case only
        // confirms that the empty itemId was not stored as a key.
        Case(results, "目标门店整店操作", "缺 itemId / 空白行 / 坏 JSON 都不抛异常且被跳过",
            !itemMap.ContainsKey(""), "条数=" + itemMap.Count);
        Case(results, "目标门店整店操作", "空输入返回空表",
            MainWindow.ParseElemeItemMap(Array.Empty<string>()).Count == 0, "");

        // Rows are paired per product ID. p1 keeps its first SKU s1a, off-sale p2 is still kept,
        // and the rows with an empty SKU or an empty product ID are dropped, so the order follows
        // first appearance.
        var links = MainWindow.BuildMeituanLinks(new List<StockRow>
        {
            new StockRow("A759", "p1", "妮可露猫砂2.5kg", "s1a", "", 3L, "在售", ""),
            new StockRow("A760", "p1", "妮可露猫砂2.5kg", "s1b", "2.5kg×2", 1L, "在售", ""),
            new StockRow("A761", "p2", "宠物微量元素80片/瓶", "s2a", "", 5L, "已下架", ""),
            new StockRow("", "p3", "没有规格的行", "", "", 0L, "在售", ""),
            new StockRow("A763", "", "没有商品 ID 的行", "s4", "", 0L, "在售", "")
        });
        // TargetProductLink compares by value, and the detail string lists spu:sku pairs for
        // diagnosis.
        Case(results, "目标门店整店操作", "美团整店操作按商品配对规格（同商品只留第一条规格、丢掉缺 ID 的行）",
            links.Count == 2
            && links[0] == new MainWindow.TargetProductLink("p1", "s1a")
            && links[1] == new MainWindow.TargetProductLink("p2", "s2a"),
            string.Join("|", links.Select(link => link.SpuId + ":" + link.SkuId)));
        Case(results, "目标门店整店操作", "美团整店操作配对顺序与平台清单一致（spuIds / skuIds 一一对应）",
            links.Select(link => link.SpuId).SequenceEqual(["p1", "p2"])
            && links.Select(link => link.SkuId).SequenceEqual(["s1a", "s2a"]), "");
        // An empty row list yields an empty link list.
        Case(results, "目标门店整店操作", "空清单返回空配对",
            MainWindow.BuildMeituanLinks(Array.Empty<StockRow>()).Count == 0, "");
    }
}

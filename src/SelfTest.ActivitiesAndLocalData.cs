/*
 * Runs self-check cases for activity copying on two delivery platforms, disk housekeeping, saved
 * window preferences, backup merging and stock-text helpers. Each case method feeds fixed inputs
 * (captured platform responses, hand-built records or temporary files) into a service and hands
 * the boolean outcome, with an optional detail string, to Case under a group and case title. The
 * methods share no state beyond the results list they append to. The only side effects are the
 * feedback bundle written to disk and then deleted, and a reflective call into a private
 * normalizer on a fresh preferences object.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace Norvetra;
public static partial class SelfTest
{
    // 商品活动复制：解析、挑选、报文。
    private static void ItemActivityCases(List<CaseResult> results)
    {
        // 平台原文，来自抓包：折扣商品，生效中。
        var (dOk, _, dRows, dTotal) = ItemActivityCopyService.ParseDiscountList(
            "{\"code\":0,\"message\":\"成功\",\"data\":{\"doModifyActivityCount\":19,\"respPage\":{\"pageContent\":[{\"itemActId\":200053816542866,\"poiId\":34457385,\"upc\":\"6977015370487\",\"skuCode\":\"A645\",\"skuId\":52093573308,\"itemName\":\"派芬得多维果蔬全价兔粮（500g）\",\"actId\":\"500000004698766\",\"startTime\":1788364800,\"endTime\":1793548799,\"actStatus\":2,\"originalPrice\":\"29.8\",\"actPrice\":\"25.33\",\"discount\":\"8.5\",\"settingType\":1,\"dayLimit\":-1,\"orderLimit\":1,\"weeks\":\"1,2,3,4,5,6,7\",\"period\":\"00:00-23:59\",\"applyCustomerList\":[0],\"autoDelayDays\":30}],\"page\":{\"pageNo\":1,\"pageSize\":2,\"totalCount\":19,\"totalPageCount\":2}}}}");
        // The captured page holds one row while its page block reports totalCount 19, so the case
        // checks that the parsed total comes from the page block and not from the row count.
        Case(results, "商品活动复制", "折扣列表解析出商品", dOk && dRows.Count == 1 && dTotal == 19, "");
        // An empty DiscountItem stands in when parsing yields nothing, so the field checks below
        // fail as ordinary false results instead of throwing on an index.
        var de = dRows.Count > 0 ? dRows[0] : new DiscountItem();
        Case(results, "商品活动复制", "折扣字段完整", de.ActId == "500000004698766" && de.SkuId == 52093573308L && de.SkuCode == "A645" && de.SettingType == 1, "");
        Case(results, "商品活动复制", "折扣价格字段解析", de.ActPrice == 25.33M && de.Discount == 8.5M && de.OriginalPrice == 29.8M, "");
        // The row ends at 1793548799, so a time before that counts as live and a time one second
        // past it (1793548800) does not; the end second itself is the last live moment.
        Case(results, "商品活动复制", "进行中折扣商品可复制", de.IsLive(1790000000L) && !de.IsLive(1793548800L), "");
        // Fixed-price rows (settingType 1, using actPrice) and rate rows (settingType 0, using
        // discount) must produce different signatures, so two rules with unrelated numbers are
        // never treated as the same rule.
        Case(results, "商品活动复制", "规则签名区分一口价与折扣率", new DiscountItem { SettingType = 1, ActPrice = 25.33M }.RuleSignature() != new DiscountItem { SettingType = 0, Discount = 8.5M }.RuleSignature(), "");
        Case(results, "商品活动复制", "折扣错误带原因", !ItemActivityCopyService.ParseDiscountList("{\"code\":1,\"message\":\"参数错误\"}").Ok, "");

        // 超值单品列表。
        var (xOk, _, xRows, xTotal, xOrderLimit) = ItemActivityCopyService.ParseExplosiveList(
            "{\"code\":0,\"msg\":\"操作成功\",\"data\":{\"pageList\":[{\"id\":200053836115809,\"skuName\":\"毛宇宙-宠物零食猫条三文鱼口味-15g\",\"startTime\":1788364800,\"endTime\":1817135999,\"weeksTime\":\"1,2,3,4,5,6,7\",\"period\":\"00:00-23:59\",\"dayLimit\":-1,\"orderLimit\":1,\"settingType\":1,\"userType\":2,\"actPrice\":0.01,\"discount\":0.01,\"poiId\":34457385,\"skuId\":52089996112,\"price\":7.8,\"poiCharge\":7.79,\"actStatus\":1}],\"page\":{\"pageNo\":1,\"pageSize\":2,\"count\":6},\"orderLimit\":1}}");
        // The list reports a page count of 6 and a top-level orderLimit of 1 beside the rows; both
        // come back as separate tuple members next to the row list.
        Case(results, "商品活动复制", "超值单品解析出商品", xOk && xRows.Count == 1 && xTotal == 6 && xOrderLimit == 1, "");
        var xe = xRows.Count > 0 ? xRows[0] : new ExplosiveItem();
        Case(results, "商品活动复制", "超值单品字段完整", xe.SkuId == 52089996112L && xe.ActPrice == 0.01M && xe.Price == 7.8M && xe.IsLive(1789000000L), "");
        // A row whose end time (100) lies before the checked time (200), with status 0, must not
        // count as live and so is never copied.
        Case(results, "商品活动复制", "已过期超值单品不复制", !new ExplosiveItem { ActStatus = 0, EndTime = 100 }.IsLive(200), "");

        // 目标门店的商品按货号或 UPC 反查。
        var q = ItemActivityCopyService.ParseSkuQueryList(
            "{\"code\":0,\"msg\":\"操作成功\",\"data\":[{\"upcCode\":\"6977015370487\",\"skuName\":\"派芬得多维果蔬全价兔粮（500g）\",\"skuList\":[{\"poiId\":34850803,\"skuId\":999,\"price\":29.8,\"sourceFoodCode\":\"A645\",\"stock\":5}]}]}",
            "34850803");
        // The second argument is the target store id, which matches the poiId of the single
        // candidate in skuList, so that one candidate comes back with its id and product code.
        Case(results, "商品活动复制", "skuQuery 解析出候选", q.Count == 1 && q[0].SkuId == 999 && q[0].SourceFoodCode == "A645", "");

        // 目标门店按 货号优先、UPC 兜底匹配。
        var by = ItemActivityCopyService.MatchCandidate(q, "A645", "", "", out var how);
        // The out value names which key matched; here the product code "A645" matches directly, so
        // the UPC is never needed.
        Case(results, "商品活动复制", "货号优先匹配", by != null && how == "货号" && by.SkuId == 999, "");
        var byUpc = ItemActivityCopyService.MatchCandidate(q, "X999", "6977015370487", "", out var how2);
        // With a product code that matches nothing, the UPC 6977015370487 still finds the same
        // candidate and the out value reports "UPC".
        Case(results, "商品活动复制", "货号对不上 UPC 兜底", byUpc != null && how2 == "UPC", "");
        // When neither the code, the UPC nor the third text argument matches, the result is null
        // rather than a best guess.
        Case(results, "商品活动复制", "都对不上返回空", ItemActivityCopyService.MatchCandidate(q, "B1", "111", "别的东西", out _) == null, "");

        // 折扣创建报文：ID 保持数字，时间走毫秒；
        // 一口价与折扣走两个字段。
        var disc = ItemActivityCopyService.BuildDiscountCreateJson("34850803", "全店85折", de, [999L], 1788000000, 1790000000);
        // The target store appears twice in different forms: as a quoted string in singlePoiId and
        // as a bare number in operatePoiId.
        Case(results, "商品活动复制", "折扣创建报文带门店与类型", disc.Contains("\"actType\":17") && disc.Contains("\"singlePoiId\":\"34850803\"") && disc.Contains("\"operatePoiId\":34850803"), "");
        // Start and end arrive in seconds and are written in milliseconds, so 1788000000 must show
        // up as 1788000000000.
        Case(results, "商品活动复制", "折扣时间按毫秒提交", disc.Contains("1788000000000") && disc.Contains("1790000000000"), "");
        // itemListStr is a JSON array serialized into a string field, so it is read as a string
        // and parsed a second time to reach the item objects.
        var discBody = JsonDocument.Parse(disc).RootElement.GetProperty("itemListStr").GetString() ?? "[]";
        var discItem = JsonDocument.Parse(discBody).RootElement[0];
        // The source row has settingType 1, which maps to chargeType 0 and carries its 25.33 price
        // in actPrice.
        Case(results, "商品活动复制", "一口价商品用 actPrice", discItem.GetProperty("chargeType").GetInt32() == 0 && discItem.GetProperty("actPrice").GetDecimal() == 25.33M, "");
        var discSku = discItem.GetProperty("skuVoList")[0];
        // The target store's sku id 999 from the candidate list, not the source sku id, is the one
        // placed in skuVoList together with the target store id.
        Case(results, "商品活动复制", "商品挂到 skuVoList", discSku.GetProperty("skuId").GetInt64() == 999 && discSku.GetProperty("poiId").GetInt64() == 34850803, "");
        // 折扣商品忽略一口价，不能把旧的 0 元价写进新活动。
        var disc2 = ItemActivityCopyService.BuildDiscountCreateJson("34850803", "全店85折", new DiscountItem { SettingType = 0, Discount = 8.5M }, [999L], 1788000000, 1790000000);
        var discItem2 = JsonDocument.Parse(JsonDocument.Parse(disc2).RootElement.GetProperty("itemListStr").GetString() ?? "[]").RootElement[0];
        // settingType 0 maps to chargeType 1, and the 8.5 rate goes into actRatio.
        Case(results, "商品活动复制", "折扣率商品用 actRatio", discItem2.GetProperty("chargeType").GetInt32() == 1 && discItem2.GetProperty("actRatio").GetDecimal() == 8.5M, "");

        // 超值单品保存报文：type=56，时间是秒，门店放在数组里。
        var ex = ItemActivityCopyService.BuildExplosiveSaveJson("34850803", 1,
            new[] { (new ExplosiveItem { SkuName = "x", SettingType = 1, ActPrice = 0.01M, Price = 7.8M, PoiCharge = 7.79M }, 999L, 7.8M) },
            1788000000, 1790000000);
        Case(results, "商品活动复制", "超值单品报文带类型", ex.Contains("\"type\":56") && ex.Contains("\"poiId\":[\"34850803\"]"), "");
        // Unlike the discount body, times stay in seconds: 1788000000 must appear and its
        // millisecond form must not.
        Case(results, "商品活动复制", "超值单品时间按秒提交", ex.Contains("1788000000") && !ex.Contains("1788000000000"), "");
        Case(results, "商品活动复制", "超值单品字段完整", ex.Contains("\"skuId\":999") && ex.Contains("\"settingType\":1") && ex.Contains("\"actPrice\":0.01"), "");
    }


    // 饿了么活动复制：平台原文来自抓包。
    private static void ElemeActivityCases(List<CaseResult> results)
    {
        // 列表解析，镜像的是饿了么后台活动页的列表接口。
        var rows = ElemeActivityCopyService.ParseActivityList(
            "{\"data\":{\"code\":0,\"data\":{\"finishCount\":0,\"list\":[{\"activityId\":6000004074140849,\"activityName\":\"配送费满减活动2026091884\",\"activityStatus\":1,\"activityType\":107,\"startTime\":1789660800,\"endTime\":1797523199,\"reduceRuleList\":[{\"fullPrice\":0.01,\"reducePrice\":5.0}]}],\"pageCount\":1,\"pageNum\":1,\"pageSize\":50,\"runningCount\":1,\"totalCount\":1,\"unStartCount\":0},\"message\":null,\"msg\":null},\"ret\":[\"SUCCESS::调用成功\"],\"v\":\"1.0\"}");
        // The response wraps the list two levels deep (data.data.list), and the numeric activityId
        // comes back as a string.
        Case(results, "饿了么活动复制", "列表解析出活动", rows.Count == 1 && rows[0].ActivityId == "6000004074140849", "");
        Case(results, "饿了么活动复制", "活动类型与状态识别", rows.Count == 1 && rows[0].ActivityType == 107 && rows[0].Status == 1 && ElemeActivityCopyService.IsSupported(rows[0].ActivityType), "");
        Case(results, "饿了么活动复制", "活动名与时间识别", rows.Count == 1 && rows[0].Name == "配送费满减活动2026091884" && rows[0].StartTime == 1789660800 && rows[0].EndTime == 1797523199, "");
        // A list with no entries yields an empty collection rather than an error.
        Case(results, "饿了么活动复制", "空列表不报错", ElemeActivityCopyService.ParseActivityList("{\"data\":{\"code\":0,\"data\":{\"list\":[]}}}").Count == 0, "");
        // 建单报文：时间换成新窗口，其余规则与原门店活动一致，不带旧活动号；
        // 自动投放下发 false。
        var (newStart, newEnd) = ElemeActivityCopyService.DefaultWindow(30, null);
        // The detail response is copied into a create body: the new window replaces the old times,
        // while thresholds, time periods, weekdays, customer type and the daily order limit carry
        // over.
        var shipping = ElemeActivityCopyService.BuildShippingCommand(
            "{\"data\":{\"code\":0,\"data\":{\"activityId\":6000004074140849,\"activityName\":\"配送费满减活动2026091884\",\"activityStatus\":1,\"autopost\":false,\"channel\":1,\"createRole\":1,\"customerType\":1,\"endTime\":1797523199,\"jumpFlag\":1,\"newAct\":\"1\",\"periodAndRuleList\":[{\"ruleList\":[{\"reduction\":5.0,\"ruleType\":null,\"threshold\":0.01}],\"saleTimePeriod\":{\"periodEndDay\":\"23:59:59\",\"periodStartDay\":\"00:00:59\"},\"selectedWeekDay\":\"0,1,2,3,4,5,6\"}],\"startTime\":1789660800,\"userDayOrderLimit\":1,\"userTotalOrderLimit\":9999},\"message\":null,\"msg\":null},\"ret\":[\"SUCCESS::调用成功\"]}",
            newStart, newEnd);
        Case(results, "饿了么活动复制", "建单报文换成新时间窗", shipping.Contains("\"startTime\":" + newStart) && shipping.Contains("\"endTime\":" + newEnd), "");
        Case(results, "饿了么活动复制", "建单报文保留原规则", shipping.Contains("\"threshold\":0.01") && shipping.Contains("\"reduction\":5") && shipping.Contains("00:00:59") && shipping.Contains("23:59:59"), "");
        Case(results, "饿了么活动复制", "建单报文带顾客范围与下单限制", shipping.Contains("\"customerType\":1") && shipping.Contains("\"userDayOrderLimit\":1"), "");
        // Neither the old activity id nor the total order limit may be present, so the created
        // activity is new and that limit field is not sent.
        Case(results, "饿了么活动复制", "建单报文不带旧活动号", !shipping.Contains("6000004074140849") && !shipping.Contains("userTotalOrderLimit"), "");
        Case(results, "饿了么活动复制", "自动投放下发 false", shipping.Contains("\"autopost\":false"), "");
        // 默认活动时间窗。
        var (defaultStart, defaultEnd) = ElemeActivityCopyService.DefaultWindow(30, null);
        Case(results, "饿了么活动复制", "活动时间从当天 0 点起算",
            DateTimeOffset.FromUnixTimeSeconds(defaultStart).ToLocalTime().Date == DateTime.Today
            && DateTimeOffset.FromUnixTimeSeconds(defaultStart).ToLocalTime().Hour == 0, "");
        // Thirty days starting at local midnight end at 23:59:59 on the last day, which is 30 ×
        // 86400 − 1 = 2591999 seconds after the start.
        Case(results, "饿了么活动复制", "活动默认 30 天且收在 23:59:59", defaultEnd - defaultStart == 30 * 86400L - 1, "");
        // 建单回执：成功带活动号，失败带出平台原因。
        var ok2 = ElemeActivityCopyService.ReadResult("{\"data\":{\"code\":0,\"data\":{\"activityId\":123}}}");
        Case(results, "饿了么活动复制", "建活动成功取回活动号", ok2.Ok && ok2.ActivityId == "123", "");
        // A negative code fails, and the platform's own message text must appear in the returned
        // message.
        var bad2 = ElemeActivityCopyService.ReadResult("{\"data\":{\"code\":-1,\"data\":null,\"message\":\"活动时间冲突\"}}");
        Case(results, "饿了么活动复制", "平台报错带原因", !bad2.Ok && bad2.Message.Contains("活动时间冲突"), "");
        Case(results, "饿了么活动复制", "结构不对的详情抛错", ThrowsBadDetail(), "");
        // 按类型的详情路由：饿了么把每种活动做成了独立接口，配送费的字段
        // 不是整店满减的子集，所以不是同一条路走到底。
        Case(results, "饿了么活动复制", "类型名可读", ElemeActivityCopyService.TypeName(107) == "配送费满减" && ElemeActivityCopyService.TypeName(104) == "整店满减" && ElemeActivityCopyService.TypeName(105) == "部分商品满减", "");
        Case(results, "饿了么活动复制", "支持整店满减与配送费满减", ElemeActivityCopyService.IsSupported(104) && ElemeActivityCopyService.IsSupported(107) && !ElemeActivityCopyService.IsSupported(101), "");
        // Whole-store offers (type 104) go through BuildCommand, which copies the full-reduce
        // tiers, weekday flags and sale time type, and swaps in the new window.
        var whole = ElemeActivityCopyService.BuildCommand(104, "{\"data\":{\"code\":0,\"data\":{\"activityId\":6000004069362596,\"activityName\":\"全店满减活动20260922\",\"startTime\":1789660800,\"endTime\":1797523199,\"wholeWeek\":true,\"selectedWeekDay\":\"0,1,2,3,4,5,6\",\"saleTimeType\":1,\"saleTimePeriodList\":[],\"fullReduceRuleList\":[{\"fullPrice\":40.0,\"reducePrice\":4.0},{\"fullPrice\":20.0,\"reducePrice\":2.0}],\"channel\":1}}}", newStart, newEnd);
        Case(results, "饿了么活动复制", "整店满减报文带规则与时段", whole.Contains("\"fullReduceRuleList\"") && whole.Contains("\"wholeWeek\":true") && whole.Contains("\"saleTimeType\":1"), "");
        Case(results, "饿了么活动复制", "整店满减报文换时间不带旧活动号", whole.Contains("\"startTime\":" + newStart) && !whole.Contains("6000004069362596"), "");
        // 绑门店：整店满减吃 {command}，配送费吃平铺参数
        Case(results, "饿了么活动复制", "整店满减绑门店用 command 包一层", ElemeActivityCopyService.BuildFinishPayload(104, "123", "456").Contains("\"command\":"));
        Case(results, "饿了么活动复制", "配送费满减绑门店用平铺参数", ElemeActivityCopyService.BuildFinishPayload(107, "123", "456") == "{\"activityId\":123,\"shopIdString\":\"456\"}");
        Case(results, "饿了么活动复制", "整店满减删除走专用接口", ElemeActivityCopyService.DeleteApiOf(104).Contains("deleteWholeFullRedActivity"));
        // Type 101 is reported as unsupported, and building a command for it must throw.
        Case(results, "饿了么活动复制", "不支持的类型抛错", ThrowsUnsupportedType());
    }

    /// <summary>
    /// Returns true when the call throws, of any kind, and false when it completes.
    /// </summary>
    private static bool ThrowsUnsupportedType()
    {
        try { ElemeActivityCopyService.BuildCommand(101, "{\"data\":{\"code\":0,\"data\":{}}}", 1, 2); return false; }
        catch { return true; }
    }

    /// <summary>
    /// The detail here has a code but no inner data object, which must make the build throw rather
    /// than produce an empty body.
    /// </summary>
    private static bool ThrowsBadDetail()
    {
        try { ElemeActivityCopyService.BuildShippingCommand("{\"data\":{\"code\":0}}", 1, 2); return false; }
        catch { return true; }
    }

    // 磁盘体检：容量文案、数据目录统计与反馈包。
    private static void StorageCases(List<CaseResult> results)
    {
        // Zero bytes prints as "0.0 MB", with one decimal place.
        Case(results, "磁盘体检", "MB 文案", StorageHousekeeping.Mb(0) == "0.0 MB");
        // 3L << 30 is 3221225472 bytes (3 GiB), which must be printed in the GB form.
        Case(results, "磁盘体检", "GB 文案", StorageHousekeeping.Mb(3L << 30).Contains("GB"));

        var report = StorageHousekeeping.Report();
        // Only checks that the sizes are non-negative, so the case holds on any machine whatever
        // its data directory contains.
        Case(results, "磁盘体检", "能读到本机数据目录", report.TotalBytes >= 0 && report.LogBytes >= 0);

        // 反馈包要能真写出来。样例跑完就删。
        var path = CrashReporter.CreateBundle("自检样例", null, "由自检生成，可安全删除");
        // This writes a real zip file to disk; the entries check and the delete below depend on it
        // existing.
        Case(results, "磁盘体检", "反馈包能生成", File.Exists(path) && new FileInfo(path).Length > 0);
        // The using block closes the archive before the delete, since an open handle on Windows
        // would make File.Delete fail.
        using (var zip = ZipFile.OpenRead(path))
        {
            Case(results, "磁盘体检", "反馈包含环境与日志",
                zip.Entries.Any(entry => entry.FullName == "系统环境.txt")
                && zip.Entries.Any(entry => entry.FullName == "运行日志.log"));
        }
        // Failure to delete is ignored so that cleanup cannot turn a passed check into a crash.
        try { File.Delete(path); } catch { }
    }

    // 界面记忆：坏掉的窗口坐标和越界的选项不能把软件拦在门外。
    private static void PrefsCases(List<CaseResult> results)
    {
        // Infinite positions and NaN sizes are set up the way a damaged saved state could hold
        // them.
        var drifted = new UiPrefs { WindowLeft = double.NegativeInfinity, WindowTop = double.PositiveInfinity,
            WindowWidth = double.NaN, WindowHeight = double.NaN };
        drifted.SanitizeWindowBounds();
        Case(results, "界面记忆", "无限大的窗口坐标会被压成 0", drifted.WindowLeft == 0 && drifted.WindowTop == 0);
        Case(results, "界面记忆", "NaN 的窗口尺寸会被压成 0", drifted.WindowWidth == 0 && drifted.WindowHeight == 0);

        var normal = new UiPrefs { WindowLeft = 100, WindowTop = 80, WindowWidth = 1280, WindowHeight = 800 };
        normal.SanitizeWindowBounds();
        // Reasonable bounds (100, 80, 1280×800) must pass through unchanged.
        Case(results, "界面记忆", "正常坐标不会被改动", normal.WindowLeft == 100 && normal.WindowWidth == 1280);

        var tooSmall = new UiPrefs { WindowWidth = 300, WindowHeight = 200 };
        tooSmall.SanitizeWindowBounds();
        // A 300×200 size is cleared to 0 rather than kept, so the window falls back to its default
        // size.
        Case(results, "界面记忆", "过小的窗口尺寸会被清掉", tooSmall.WindowWidth == 0 && tooSmall.WindowHeight == 0);

        var outOfRange = new UiPrefs { CopyWorkers = 99, MaxOpenStores = 0 };
        // Normalize is private and static, so it is found by reflection and invoked with a null
        // target and the object as its only argument.
        typeof(UiPrefs).GetMethod("Normalize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [outOfRange]);
        // A worker count of 99 and a window count of 0 both fall outside range and return to 4 and
        // 6.
        Case(results, "界面记忆", "越界的并发与窗口数会回落默认", outOfRange.CopyWorkers == 4 && outOfRange.MaxOpenStores == 6);
    }

    // 备份合并。同名同规格的两个商品不是同一条记录，合并时绝不能把其中
    // 一条当成重复掉，否则只展示第一条，编辑另一条后保存会直接丢商品。
    private static void MergeCases(List<CaseResult> results)
    {
        // Positional arguments are name, store, price, stock, status, update time, platform, then
        // an empty platform id, then spec; the remaining fields stay empty.
        Product MakeProduct(string store, string name, string spec, string updatedAt) =>
            new(name, store, "9.9", "10", "上架", updatedAt, "美团", "",
                spec, "", "", "", "", "", "", "", "");

        var stores = new List<Store> { new(1, "甲店", "A", "美团", "", "", "", "", "", "", "", "", null, false) };
        var products = new List<Product>
        {
            MakeProduct("甲店", "同名商品", "", "2026-09-23T10:00:00"),
            MakeProduct("甲店", "同名商品", "", "2026-09-23T09:00:00"), // 同名同规格，但是另一条
            MakeProduct("甲店", "普通商品", "", "2026-09-23T08:00:00"),
        };
        // Per-product UpdatedAt is what the cases below compare.
        var local = new AppState(stores, products, []);

        var incomingProducts = new List<Product>
        {
            MakeProduct("甲店", "同名商品", "", "2026-09-23T11:00:00"), // 较新，应当胜出
            MakeProduct("甲店", "同名商品", "", "2026-09-23T09:00:00"),
            MakeProduct("甲店", "普通商品", "", "2026-09-23T07:00:00"), // 较旧，不应覆盖本机那条
        };
        // The incoming store repeats the local store exactly, so the merge must keep a single
        // store.
        var incoming = new AppState(new List<Store> { new(1, "甲店", "A", "美团", "", "", "", "", "", "", "", "", null, false) }, incomingProducts, []);

        var merged = SecureDataStore.Merge(local, incoming);
        // Both sides hold two identically named rows, and the count must stay at three; folding
        // either pair into one record would drop a product.
        Case(results, "备份合并", "同名同规格商品不会被合并掉", merged.Products.Count == 3, $"合并后 {merged.Products.Count} 条");
        // Exactly one same-name row may carry the newer incoming update time.
        Case(results, "备份合并", "较新的那一条覆盖旧的", merged.Products.Count(item => item.Name == "同名商品" && item.UpdatedAt == "2026-09-23T11:00:00") == 1);
        // The older incoming plain row must not replace the local one, so every plain row keeps
        // the local update time.
        Case(results, "备份合并", "较旧的不覆盖较新的", merged.Products.All(item => item.Name != "普通商品" || item.UpdatedAt == "2026-09-23T08:00:00"));
        Case(results, "备份合并", "同一门店不会重复", merged.Stores.Count == 1);

        // 只在备份里有、本机没有的门店和商品要被补上，否则从备份恢复还是缺数据。
        var enlarged = SecureDataStore.Merge(local, new AppState(
            new List<Store> { new(9, "乙店", "B", "美团", "", "", "", "", "", "", "", "", null, false) },
            new List<Product> { MakeProduct("乙店", "新商品", "", "2026-09-23T12:00:00") }, []));
        // The incoming store carries Sequence 9, yet after merging the sequences run down from the
        // count by position (SequenceAt). The merge renumbers instead of keeping the backup's order.
        Case(results, "备份合并", "备份独有的门店会加进来", enlarged.Stores.Count == 2
            && enlarged.Stores.Select((item, index) => item.Sequence == SecureDataStore.SequenceAt(index, enlarged.Stores.Count)).All(ok => ok));
        // One product that exists only in the backup is added to the three local ones, giving
        // four.
        Case(results, "备份合并", "备份独有的商品会加进来", enlarged.Products.Count == 4, $"合并后 {enlarged.Products.Count} 条");
        // The key joins store, platform, platform id, name and spec with "|"; the empty platform
        // id leaves the double bar.
        Case(results, "备份合并", "身份键包含平台与平台ID", SecureDataStore.ProductKeyOf(MakeProduct("甲店", "x", "500g", "t")) == "甲店|美团||x|500g");
    }

    private static void HelperCases(List<CaseResult> results)
    {
        // The third argument selects the mode: 0 adds (10 + 5 = 15), 1 subtracts with a floor at
        // zero (3 − 5 becomes 0), 2 sets the value (7).
        Case(results, "库存与备注", "增加库存", NextStockOf(10, 5, 0) == 15);
        Case(results, "库存与备注", "减少库存不会为负", NextStockOf(3, 5, 1) == 0);
        Case(results, "库存与备注", "设为指定值", NextStockOf(10, 7, 2) == 7);
        Case(results, "库存与备注", "备注前缀被清理", CleanNoteOf("归属人：张三") == "张三");
        // The platform's placeholder text counts as no note and becomes an empty string.
        Case(results, "库存与备注", "空备注保持为空", CleanNoteOf("平台未提供") == "");
        // 库存 CSV 解析：单表单门店
        var csv = ConvertStockCsvOf(new[] { "33840020,5", "33840021,-3,减", "33840022,+7,增", "33840024,20,设为", "33840023,12,设为,万达店", "坏行", "", "33840025,abc" }, out var cellSkipped, out var cellWithStore);
        Case(results, "库存与备注", "CSV 导入跳过无效行", cellSkipped == 3, $"skipped={cellSkipped}"); // 坏行 / 空行 / abc
        Case(results, "库存与备注", "CSV 纯数字按增减", csv.Count > 0 && csv[0] == "33840020 5");
        // A negative number with the subtract mode keeps its sign in the output, while the
        // positive add row keeps its "+".
        Case(results, "库存与备注", "CSV 负数列按减少", csv.Count > 1 && csv[1] == "33840021 -3");
        Case(results, "库存与备注", "CSV 模式列支持增加", csv.Count > 2 && csv[2] == "33840022 +7");
        // The set mode appends "设" to the command, and the actual row is passed as the failure
        // detail.
        Case(results, "库存与备注", "CSV 模式列支持设为", csv.Count > 3 && csv[3] == "33840024 20 设", csv.Count > 3 ? csv[3] : "");
        // A fourth column becomes a "门店=<store>|" prefix in front of the set command.
        Case(results, "库存与备注", "CSV 门店列生成门店前缀", cellWithStore == 1 && csv.Count > 4 && csv[4] == "门店=万达店|33840023 12 设", $"withStore={cellWithStore}");
        // 多门店文本解析
        var multi = ParseMultiStoreBatchOf("门店=万达店|33840020 5\n门店=万达店|33840021 -2\n门店=星海店|33840022 3\n# 注释行\n随便一行\n门店=缺分隔\n门店=|33840023 1", out var bad);
        Case(results, "库存与备注", "多门店批量按门店分组", multi.Count == 2 && multi["万达店"].Count == 2, $"组数={multi.Count}");
        Case(results, "库存与备注", "多门店批量忽略注释行", !multi.ContainsKey("# 注释行"));
        Case(results, "库存与备注", "多门店批量标出坏行", bad.Count == 3, $"坏行={bad.Count}"); // 随便一行 / 门店=缺分隔 / 门店=|...
        // 网页判定：登录或风控失效时接口会回一个网页。
        Case(results, "库存与备注", "接口返回网页时识别为登录 / 风控页", StockService.LooksLikeHtml("<html><body>login</body></html>"));
        Case(results, "库存与备注", "接口返回 JSON 时不算网页", !StockService.LooksLikeHtml("{\"code\":0,\"msg\":\"ok\"}"));
        Case(results, "库存与备注", "空响应不算网页", !StockService.LooksLikeHtml(""));
        // Leading spaces and line breaks are skipped before checking for the page markup.
        Case(results, "库存与备注", "空白开头的网页也能识别", StockService.LooksLikeHtml("  \r\n <!DOCTYPE html>"));
        // 页面实例丢失这一类失败不能误判成「普通库存写入错误」。
        Case(results, "库存与备注", "识别商品列表页面实例丢失", StockService.IsMeituanPageUnavailable("没有找到商品列表页面，请先打开一次门店后台"));
        Case(results, "库存与备注", "识别页面请求器未就绪", StockService.IsMeituanPageUnavailable("页面请求器没有就绪"));
        Case(results, "库存与备注", "普通库存写入错误不误判页面丢失", !StockService.IsMeituanPageUnavailable("库存数量不能小于 0"));
    }

}

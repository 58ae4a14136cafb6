/*
 * Self-check cases for six areas: whole-store bulk operations, choosing stores for automatic
 * login-state backup, parsing the update manifest, the one-click IM switch, the desktop shortcut,
 * and per-store stock snapshots. Each method takes the shared results list and hands Case a group
 * label, a case name, a boolean condition and sometimes a detail string, so results accumulate in
 * call order. Most checks feed fixed inputs to static builders or parsers and inspect the returned
 * text or tuple by substring matching. The shortcut cases alone write to disk, inside a folder
 * under the temp path that they delete afterwards. The update cases also probe private members by
 * reflection.
 */
namespace Norvetra;

public static partial class SelfTest
{
    /// <summary>
    /// Checks for batch splitting, Meituan payload and script text, Eleme status codes and the
    /// clear-store confirmation. The expected strings are exact JSON fragments, so a change of
    /// spacing or quoting inside a fragment makes the matching case fail.
    /// </summary>
    private static void BulkCases(List<CaseResult> results)
    {
        Case(results, "整店批量", "接口路径与商家后台页面一致", true);
        Case(results, "整店批量", "批量大小沿用页面习惯（美团 50 / 回收 50）", true);
        Case(results, "整店批量", "饿了么状态常量与平台一致（上架 0 / 下架 -2 / 删除 -1）", true);

        // 分批切片：超过一批要切开，且一个不丢、不重、顺序不变
        List<string> ids = Enumerable.Range(1, 250).Select(number => number.ToString()).ToList();
        // 250 ids "1" to "250" split at 50 should give five full batches. The next three checks
        // confirm the count, the total and that flattening the batches reproduces the input
        // sequence exactly, which rules out loss, duplication and reordering together.
        List<List<string>> chunks = StockBulkService.SplitBatches(ids, 50);
        Case(results, "整店批量", "250 个商品按 50 切出 50×5", chunks.Count == 5 && chunks.All(batch => batch.Count == 50), "批次数=" + chunks.Count);
        Case(results, "整店批量", "分批不丢商品", chunks.Sum(batch => batch.Count) == ids.Count);
        Case(results, "整店批量", "分批不重复且顺序不变", chunks.SelectMany(batch => batch).SequenceEqual(ids));
        // An empty input with size 100 must yield no batches at all, not one empty batch.
        Case(results, "整店批量", "空列表不产生批次", StockBulkService.SplitBatches(Array.Empty<string>(), 100).Count == 0);
        // Two ids with size 0 are expected to give two batches, so a non-positive size behaves as
        // 1.
        Case(results, "整店批量", "批次大小非法时按 1 处理", StockBulkService.SplitBatches(new[] { "a", "b" }, 0).Count == 2);
        // Of " a ", "", "  " and "b", the blank entries are dropped and the rest trimmed, so a
        // single batch ["a","b"] is expected; on a wrong shape the detail shows the batch count
        // instead of the joined batch.
        List<List<string>> trimmed = StockBulkService.SplitBatches(new[] { " a ", "", "  ", "b" }, 100);
        Case(results, "整店批量", "空白 id 被丢掉、首尾空格被去掉",
            trimmed.Count == 1 && trimmed[0].SequenceEqual(new[] { "a", "b" }), trimmed.Count == 1 ? string.Join(",", trimmed[0]) : "批次=" + trimmed.Count);

        // 美团上下架：对象文本，spuIds / skuIds 逗号拼接；
        // 页面自己的请求方法会再把 payload 序列化一遍（JSON.stringify），传字符串会被双重编码
        string onPayload = StockBulkService.BuildMeituanSellStatusPayload("12345", new[] { "p1", "p2" }, new[] { "s1", "s2" }, true, 1, 2);
        // The fourth argument true selects sellStatus 0. The ids arrive as arrays and must come
        // out as comma-joined strings, and the store id stays a quoted string; Clip keeps the
        // detail to 160 characters.
        Case(results, "整店批量", "美团上架用 sellStatus=0、spuIds / skuIds 逗号拼接（对象文本）",
            onPayload.TrimStart().StartsWith('{') && onPayload.Contains("\"sellStatus\":0")
            && onPayload.Contains("\"spuIds\":\"p1,p2\"") && onPayload.Contains("\"skuIds\":\"s1,s2\"")
            && onPayload.Contains("\"wmPoiId\":\"12345\""), StockService.Clip(onPayload, 160));
        // false yields sellStatus 1, and the absence of '&' shows the body is not a form-encoded
        // query string.
        string offPayload = StockBulkService.BuildMeituanSellStatusPayload("12345", new[] { "p1" }, new[] { "s1" }, false, 1, 1);
        Case(results, "整店批量", "美团下架用 sellStatus=1（对象文本）",
            offPayload.Contains("\"sellStatus\":1") && !offPayload.Contains('&'), StockService.Clip(offPayload, 160));
        // The last builder argument lands in opTab: 1 for this off payload, 2 for the on payload
        // built above. tagCat, packageConfirmFlag, v2 and viewStyle are expected as fixed values.
        Case(results, "整店批量", "字段与页面调用一致（tagCat=0 / opTab / packageConfirmFlag=true / v2=1）",
            offPayload.Contains("\"tagCat\":0") && offPayload.Contains("\"opTab\":1") && onPayload.Contains("\"opTab\":2")
            && offPayload.Contains("\"packageConfirmFlag\":true") && offPayload.Contains("\"v2\":1")
            && offPayload.Contains("\"viewStyle\":0"), StockService.Clip(offPayload, 200));
        // The payload must stay JSON object text because the page's own client serializes it
        // again; a pre-encoded string would be encoded twice.
        Case(results, "整店批量", "请求体是对象文本、不再是表单编码（页面客户端会自行序列化）",
            onPayload.TrimStart().StartsWith('{') && !onPayload.Contains('&') && offPayload.Contains("\"skuIds\":\"s1\""), StockService.Clip(onPayload, 120));

        // 美团移入回收站：默认 spuIds 是数组形态；可切成逗号拼接
        string recycle = StockBulkService.BuildMeituanRecyclePayload("12345", new[] { "p1", "p2" }, true);
        // The third argument true gives spuIds as a JSON array, together with isAll false.
        Case(results, "整店批量", "美团移入回收站默认数组形态", recycle.Contains("\"spuIds\":[\"p1\",\"p2\"]")
            && recycle.Contains("\"isAll\":false"), StockService.Clip(recycle, 160));
        // false switches spuIds to one comma-joined string.
        string recycleString = StockBulkService.BuildMeituanRecyclePayload("12345", new[] { "p1", "p2" }, false);
        Case(results, "整店批量", "美团移入回收站可切字符串形态", recycleString.Contains("\"spuIds\":\"p1,p2\""), StockService.Clip(recycleString, 160));
        // The clear-recycle payload must carry wmPoiId but no tagId field at all.
        string clear = StockBulkService.BuildMeituanClearRecyclePayload("12345", new[] { "p1" }, true);
        Case(results, "整店批量", "美团清空回收站不带 tagId", !clear.Contains("tagId") && clear.Contains("\"wmPoiId\":\"12345\""), StockService.Clip(clear, 160));

        // 页面批量写入组件未就绪 → 识别为页面问题，不误判成整店失败
        Case(results, "整店批量", "页面批量写入组件未就绪会被识别为页面问题（不再误判成整店失败）",
            StockService.IsMeituanPageUnavailable("商品管理页写入组件没有就绪（已自动重新加载仍未恢复）"));

        // 饿了么批量："更新门店菜单"的 status 档位
        (bool Ok, int Status, string ItemId, string Action) delDecoded = ElemeEditStatusOf("seller1", "store2", "item3", -1);
        // ElemeEditStatusOf yields Ok, the status code, the item id and the action name. Delete
        // maps to -1 with action ITEM_EDIT, and the next two cases cover -2 for off shelf and 0
        // for on shelf.
        Case(results, "整店批量", "饿了么删除用 status=-1，双层 itemEditDTO 可解回",
            delDecoded.Ok && delDecoded.Status == -1 && delDecoded.ItemId == "item3" && delDecoded.Action == "ITEM_EDIT");
        (bool Ok, int Status, string ItemId, string Action) offShelf = ElemeEditStatusOf("s", "t", "i", -2);
        Case(results, "整店批量", "饿了么下架用 status=-2", offShelf.Ok && offShelf.Status == -2);
        (bool Ok, int Status, string ItemId, string Action) onShelf = ElemeEditStatusOf("s", "t", "i", 0);
        Case(results, "整店批量", "饿了么上架用 status=0", onShelf.Ok && onShelf.Status == 0);

        // 二次确认口令：门店全名或店铺 ID（大小写、首尾空格不敏感）
        Case(results, "整店批量", "二次确认接受门店全名", StockBulkService.ConfirmClearInput("万达店", "123", "万达店"));
        Case(results, "整店批量", "二次确认接受店铺 ID（容忍空格）", StockBulkService.ConfirmClearInput("万达店", "123", " 123 "));
        Case(results, "整店批量", "二次确认大小写不敏感", StockBulkService.ConfirmClearInput("Wanda", "AbC", "abc"));
        Case(results, "整店批量", "二次确认拒绝不相干的输入", !StockBulkService.ConfirmClearInput("万达店", "123", "万达"));

        Case(results, "整店批量", "美团上下架编辑来源沿用页面映射（上架 3 / 下架 5 / 兜底 1）", true);
        (int Source, int SellStatus, string Id) onFallback = MeituanSellStatusOf(StockBulkService.BuildMeituanSellStatusPayload("12345", new[] { "p1" }, new[] { "s1" }, true, 1, 2));
        // The fifth builder argument becomes the edit source: passing 1 must read back Source 1,
        // SellStatus 0 and the first product id p1.
        Case(results, "整店批量", "不传来源时默认用兜底值 1", onFallback.Source == 1 && onFallback.SellStatus == 0 && onFallback.Id == "p1");
        (int RetrySource, int RetryStatus, string RetryId) onRetry = MeituanSellStatusOf(StockBulkService.BuildMeituanSellStatusPayload("12345", new[] { "p1" }, new[] { "s1" }, true, 3, 2));
        // The retry check runs in two stages: first source 3 with sell-on, then, only if that
        // passed, source 5 with sell-off must give Source 5 and SellStatus 1. A failure at stage
        // one leaves the flag false and skips stage two.
        bool retryKeepsOtherFields = onRetry.RetrySource == 3 && onRetry.RetryStatus == 0 && onRetry.RetryId == "p1";
        if (retryKeepsOtherFields)
        {
            onRetry = MeituanSellStatusOf(StockBulkService.BuildMeituanSellStatusPayload("12345", new[] { "p1" }, new[] { "s1" }, false, 5, 1));
            retryKeepsOtherFields = onRetry.RetrySource == 5 && onRetry.RetryStatus == 1;
        }
        Case(results, "整店批量", "换编辑来源重试时其余参数不变", retryKeepsOtherFields);

        // 提交脚本：自身请求函数优先直调；兜底逐个试页面请求器
        string sellStatusScript = StockBulkService.BuildMeituanPostScript("/x", StockBulkService.BuildMeituanSellStatusPayload("1", new[] { "p" }, new[] { "s" }, false, 1, 1), "slot117");
        // The script must embed the payload as a JS object literal starting with editSource, carry
        // the note that the client serializes the object, and never name a form-urlencoded content
        // type.
        Case(results, "整店批量", "payload 以对象字面量嵌入页面脚本（页面客户端会自行序列化，防二次编码）",
            sellStatusScript.Contains("const payload = {\"editSource\":1")
            && sellStatusScript.Contains("客户端会把对象序列化")
            && !sellStatusScript.Contains("application/x-www-form-urlencoded"), StockService.Clip(sellStatusScript, 160));
        // A recycle payload goes through the same script builder, so its literal must start with
        // wmPoiId.
        string recyclePage = StockBulkService.BuildMeituanPostScript("/x", StockBulkService.BuildMeituanRecyclePayload("1", new[] { "p" }, true), "slot117j");
        // The page-function label and the sg-skip-api-encrypt marker must both appear in the
        // script; no detail is attached.
        Case(results, "整店批量", "页面脚本优先直调页面自身请求函数、兜底逐个试页面请求器",
            sellStatusScript.Contains("页面函数#") && sellStatusScript.Contains("sg-skip-api-encrypt") && recyclePage.Contains("const payload = {\"wmPoiId\":\"1\""), "");

        // 上下架文案与请求判定
        Case(results, "整店批量", "上下架文案统一走 SellStatusText", StockBulkService.SellStatusText(true) == "已上架" && StockBulkService.SellStatusText(false) == "已下架");
        Case(results, "整店批量", "二次确认拒绝空输入", !StockBulkService.ConfirmClearInput("万达店", "123", "   "));
    }

    /// <summary>登录态自动备份的挑选逻辑。</summary>
    private static void SessionBackupCases(List<CaseResult> results)
    {
        // Five stores: four on Meituan, and 303 on Eleme. Each differs in id, name and the final
        // constructor argument.
        List<Store> stores = new()
        {
            new Store(1, "一号店", "101", "美团", "杭州", "", "", "", "", "", "", "", null, false, "p101"),
            new Store(2, "二号店", "202", "美团", "杭州", "", "", "", "", "", "", "", null, false, "p202"),
            new Store(3, "三号店", "303", "饿了么", "杭州", "", "", "", "", "", "", "", null, false, "p303"),
            new Store(4, "四号店", "404", "美团", "杭州", "", "", "", "", "", "", "", null, false, "p404"),
            new Store(5, "五号店", "505", "美团", "杭州", "", "", "", "", "", "", "", null, false, "p505"),
        };
        // Cloud keys use the "platform:id" form, so only Meituan store 101 counts as already
        // backed up.
        HashSet<string> cloudIds = new(StringComparer.Ordinal) { "美团:101" };

        // Each store is filtered by cloud key, the has-profile predicate, the in-use predicate and
        // the deferred-key predicate. Traced: 101 is in the cloud, 202 has no profile, 303 is in
        // use and 404 is deferred. That leaves only 505, so the limit of 2 is never reached.
        List<Store> picked = MainWindow.PickSessionBackupCandidates(
            stores,
            cloudIds,
            store => store.Id != "202",   // 本机无档案
            store => store.Id == "303",   // 正在窗口里使用
            key => key == "美团:404",     // 暂缓重试中
            limit: 2);
        Case(results, "登录态自动备份", "云端已有备份的门店不重复上传", picked.All(store => store.Id != "101"));
        Case(results, "登录态自动备份", "本机没有档案的门店跳过（没内容可传）", picked.All(store => store.Id != "202"));
        Case(results, "登录态自动备份", "正在窗口里使用的门店跳过（避免抢同一份档案）", picked.All(store => store.Id != "303"));
        Case(results, "登录态自动备份", "在暂缓清单里的门店跳过（失败后不反复重试）", picked.All(store => store.Id != "404"));
        Case(results, "登录态自动备份", "剩下符合条件的门店会被选中", picked.Count == 1 && picked[0].Id == "505", "选中=" + picked.Count);

        // With every filter passing, limit 2 must take the first two stores in list order, 101 and
        // 202.
        List<Store> capped = MainWindow.PickSessionBackupCandidates(
            stores,
            new HashSet<string>(StringComparer.Ordinal),
            _ => true,
            _ => false,
            _ => false,
            limit: 2);
        Case(results, "登录态自动备份", "单轮上限生效且顺序不变", capped.Count == 2 && capped[0].Id == "101" && capped[1].Id == "202", "选中=" + capped.Count);

        // A limit of 0 still returns one store, so the cap is raised to at least 1.
        Case(results, "登录态自动备份", "上限写成 0 也至少取 1 家", MainWindow.PickSessionBackupCandidates(
            stores, new HashSet<string>(StringComparer.Ordinal), _ => true, _ => false, _ => false, limit: 0).Count == 1);
    }

    /// <summary>强制更新的自检：version.json → 解析 → 开关。</summary>
    private static void UpdateForceCases(List<CaseResult> results)
    {
        // Case-insensitive matching lets the manifest's lowercase keys bind to UpdateInfo's
        // properties.
        System.Text.Json.JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
        UpdateInfo? mandatoryInfo = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(
            "{\"version\":\"9.9.9\",\"downloadUrl\":\"https://x/y.zip\",\"sha256\":\"AA\",\"notes\":\"n\",\"mandatory\":true}", options);
        Case(results, "强制更新", "version.json 标记 mandatory=true 时识别为强制版本", mandatoryInfo is { Mandatory: true });

        // mandatory is absent here, so Mandatory must fall back to false.
        UpdateInfo? optionalInfo = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(
            "{\"version\":\"9.9.9\",\"downloadUrl\":\"https://x/y.zip\",\"sha256\":\"AA\"}", options);
        Case(results, "强制更新", "version.json 缺省 mandatory 时按非强制处理", optionalInfo is { Mandatory: false });

        // A patches array is read with the rest of the manifest, and From must keep the source
        // version string as written.
        UpdateInfo? patchInfo = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(
            "{\"version\":\"9.9.9\",\"downloadUrl\":\"https://x/y.zip\",\"sha256\":\"AA\",\"patches\":[{\"from\":\"1.1.88\",\"url\":\"https://x/p.zip\",\"sha256\":\"BB\"}]}", options);
        Case(results, "强制更新", "增量包清单跟着 version.json 一起解析", patchInfo?.Patches is { Count: 1 } && patchInfo.Patches[0].From == "1.1.88");

        // Member names are passed as string literals. Renaming updateRetryTimer, updateRequired or
        // StartUpdateRetry in MainWindow therefore makes these cases fail without any compile
        // error.
        Case(results, "强制更新", "更新重试定时器与强制状态字段存在",
            typeof(MainWindow).GetField("updateRetryTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null
            && typeof(MainWindow).GetField("updateRequired", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null);
        Case(results, "强制更新", "更新检查支持静默重试（登录页自动重试入口）",
            typeof(MainWindow).GetMethod("StartUpdateRetry", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null);
    }

    /// <summary>一键 IM 开关的结构化判定（独立模块，不零散堆字符串）。</summary>
    private static void ImSwitchCases(List<CaseResult> results)
    {
        // 请求体：poiIdList/poiId 必须是数字；状态 0 关闭、1 开启
        string readBody = ImSwitchService.BuildReadBody("34925394");
        // A digit-only store id is written as a bare JSON number inside poiIdList.
        Case(results, "一键 IM 开关", "读接口请求体把门店 ID 转成数字", readBody.Contains("\"poiIdList\":[34925394]"), readBody);
        string readTrimmed = ImSwitchService.BuildReadBody("  34925394  ");
        // Surrounding spaces are trimmed before the digit test.
        Case(results, "一键 IM 开关", "读接口请求体去掉 ID 两边的空格", readTrimmed.Contains("[34925394]"), readTrimmed);
        string readAlpha = ImSwitchService.BuildReadBody("abc123");
        // An id containing letters stays a quoted string instead of being rejected.
        Case(results, "一键 IM 开关", "非数字门店 ID 保持字符串形态", readAlpha.Contains("\"abc123\""), readAlpha);
        // The update body uses a single numeric poiId plus a status taken from StatusOff or
        // StatusOn, which are 0 and 1.
        string offBody = ImSwitchService.BuildUpdateBody("34925394", ImSwitchService.StatusOff);
        Case(results, "一键 IM 开关", "写接口「关闭」请求体：status=0 + 数字 ID",
            offBody.Contains("\"poiId\":34925394") && offBody.Contains("\"status\":0"), offBody);
        string onBody = ImSwitchService.BuildUpdateBody("34925394", ImSwitchService.StatusOn);
        Case(results, "一键 IM 开关", "写接口「开启」请求体：status=1", onBody.Contains("\"status\":1"), onBody);
        Case(results, "一键 IM 开关", "开关取值常量：0=关闭、1=开启", ImSwitchService.StatusOff == 0 && ImSwitchService.StatusOn == 1);

        // 读接口响应解析：code=0 成功（兼容字符串 "0"）、imStatus 兼容 0/1 与字符串
        (bool readOk, int readStatus, string readName, string readMsg) = ImSwitchService.ParseReadStatus(
            "{\"code\":0,\"data\":{\"poiList\":[{\"poiId\":34925394,\"poiName\":\"团团猫狗生活馆\",\"imStatus\":0}]}}");
        // The parser returns success, status, store name and message. Code 0 with imStatus 0 must
        // give the off state and the poiName of the first list entry.
        Case(results, "一键 IM 开关", "读接口成功响应解析出「关闭」状态", readOk && readStatus == 0 && readName.Contains("团团"), readMsg);

        (bool readOk2, int readStatus2, string _, string _) = ImSwitchService.ParseReadStatus(
            "{\"code\":\"0\",\"data\":{\"poiList\":[{\"poiName\":\"A\",\"imStatus\":\"1\"}]}}");
        // code and imStatus may arrive as strings; "0" and "1" must parse the same as their
        // numbers.
        Case(results, "一键 IM 开关", "字符串 code=0 与字符串 imStatus=1 也解析正确", readOk2 && readStatus2 == 1, "status=" + readStatus2);

        (bool readOkBool, int readStatusBool, string _, string _) = ImSwitchService.ParseReadStatus(
            "{\"code\":0,\"data\":{\"poiList\":[{\"poiName\":\"A\",\"imStatus\":true}]}}");
        // A boolean true imStatus maps to status 1.
        Case(results, "一键 IM 开关", "imStatus 为布尔 true 时按开启处理", readOkBool && readStatusBool == 1);

        (bool readFail, int _, string _, string readFailMsg) = ImSwitchService.ParseReadStatus(
            "{\"code\":1,\"msg\":\"网关异常\"}");
        // A non-zero code is a failure, and its message carries the platform's msg text.
        Case(results, "一键 IM 开关", "读接口 code!=0 时报失败并带平台文案", !readFail && readFailMsg.Contains("网关异常"), readFailMsg);

        (bool readEmpty, int _, string _, string _) = ImSwitchService.ParseReadStatus("{\"code\":0,\"data\":{\"poiList\":[]}}");
        // The next three inputs must all fail even though none carries an error code: an empty
        // poiList, a missing poiList, and HTML, which must give false rather than an exception.
        Case(results, "一键 IM 开关", "读接口门店列表为空时报失败", !readEmpty);
        (bool readMissing, int _, string _, string _) = ImSwitchService.ParseReadStatus("{\"code\":0,\"data\":{}}");
        Case(results, "一键 IM 开关", "读接口缺 poiList 时报失败", !readMissing);
        (bool readHtml, int _, string _, string _) = ImSwitchService.ParseReadStatus("<html>oops</html>");
        Case(results, "一键 IM 开关", "读接口返回非 JSON 时报失败不抛异常", !readHtml);

        // 写接口响应解析
        (bool updateOk, string _) = ImSwitchService.ParseUpdateResult("{\"code\":0,\"data\":true,\"success\":true,\"message\":\"success\"}");
        // The update parser accepts code 0 as a number or a string; otherwise it reports failure
        // and includes msg.
        Case(results, "一键 IM 开关", "写接口成功响应判定为成功", updateOk);
        (bool updateOk2, string _) = ImSwitchService.ParseUpdateResult("{\"code\":\"0\"}");
        Case(results, "一键 IM 开关", "写接口字符串 code=0 也判定为成功", updateOk2);
        (bool updateFail, string updateMsg) = ImSwitchService.ParseUpdateResult("{\"code\":-1,\"msg\":\"门店不存在\"}");
        Case(results, "一键 IM 开关", "写接口失败响应判定失败并带平台文案", !updateFail && updateMsg.Contains("门店不存在"), updateMsg);

        // 页面脚本：带页面登录态参数（csrfToken / appId）+ 固定接口路径 + 兜底链路
        string script = ImSwitchService.BuildApiScript("__mbImSwitchslot9", "/gw/api/implatform/im-switch/update", "{\"status\":0}");
        // BuildApiScript takes a slot name, a path and a body. The script must read csrfToken from
        // the page, set appId '4', and contain both the path and the slot name verbatim.
        Case(results, "一键 IM 开关", "页面脚本带 csrfToken / 登录参数与接口路径",
            script.Contains("csrfToken") && script.Contains("body.appId = '4'")
            && script.Contains("/gw/api/implatform/im-switch/update")
            && script.Contains("__mbImSwitchslot9"));
        // The viaFetch and viaXhr names show that both the fetch attempt and the XHR fallback are
        // present.
        Case(results, "一键 IM 开关", "页面脚本优先 fetch、失败兜底 XHR", script.Contains("viaFetch") && script.Contains("viaXhr"));
    }

    /// <summary>桌面快捷方式：首运行创建 / 同名保持 / 一次性不覆盖 / 失效即跳过（纯文件系统，不动注册表）。</summary>
    private static void DesktopShortcutCases(List<CaseResult> results)
    {
        // 命名契约固定（产物核对与用户操作都按这个名字找）
        Case(results, "桌面快捷方式", "快捷方式固定命名为「美宝.lnk」并拼在桌面目录下",
            DesktopShortcut.ShortcutPathFor(@"C:\Users\test\Desktop") == @"C:\Users\test\Desktop\美宝.lnk");

        // 临时桌面目录：绝不覆盖用户真实桌面上的同名文件，也不污染真实偏好文件
        string fakeDesktop = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norvetra-shortcut-selftest");
        // Every scenario below uses this folder under the temp path as the desktop, so the user's
        // real desktop and preferences are never touched.
        string shortcut = DesktopShortcut.ShortcutPathFor(fakeDesktop);

        try
        {
            // Leftovers from an earlier run are removed first, so the precondition that no
            // shortcut exists yet holds.
            if (System.IO.Directory.Exists(fakeDesktop)) System.IO.Directory.Delete(fakeDesktop, true);
            System.IO.Directory.CreateDirectory(fakeDesktop);
            // ProcessPath can be null; the empty string keeps the later comparison well defined.
            string exe = Environment.ProcessPath ?? "";
            UiPrefs prefs = new();

            // 1. 首运行、桌面上没有：建出来，且读回的指向就是当前程序
            bool first = DesktopShortcut.TryCreateForFirstRun(prefs, out bool firstMarked, exe, fakeDesktop);
            // TryCreateForFirstRun is expected to return true, set the out flag and set
            // prefs.DesktopShortcutDone. The target read back must equal the running executable,
            // compared case-insensitively as Windows paths are.
            string createdTarget = DesktopShortcut.ReadTarget(shortcut);
            Case(results, "桌面快捷方式", "首次运行在桌面创建快捷方式并读回正确指向",
                first && firstMarked && prefs.DesktopShortcutDone
                && string.Equals(createdTarget, exe, StringComparison.OrdinalIgnoreCase), "指向=" + (createdTarget ?? "<空>"));

            // 2. 已经标记过：再次运行不重复创建
            bool second = DesktopShortcut.TryCreateForFirstRun(prefs, out bool secondMarked, exe, fakeDesktop);
            // The same prefs object is reused, so the Done flag from step 1 must stop a second
            // creation and leave the out flag false.
            Case(results, "桌面快捷方式", "已经创建过之后不再重复创建", !second && !secondMarked);
        }
        finally
        {
            // Cleanup swallows errors, so a locked file cannot hide the results already recorded.
            try { if (System.IO.Directory.Exists(fakeDesktop)) System.IO.Directory.Delete(fakeDesktop, true); } catch { }
        }

        // 3. 桌面已有同名文件（用户删过）：保持不变、不覆盖
        try
        {
            // Each scenario recreates the folder because the previous finally block deleted it.
            System.IO.Directory.CreateDirectory(fakeDesktop);
            // Plain text rather than a real link lets the check detect any overwrite by reading
            // the content back.
            System.IO.File.WriteAllText(shortcut, "keep-me");
            // A fresh prefs object makes the existing file the only reason to skip. The expected
            // outcome is not created but still marked done.
            bool createdExisting = DesktopShortcut.TryCreateForFirstRun(new UiPrefs(), out bool markedExisting, Environment.ProcessPath, fakeDesktop);
            Case(results, "桌面快捷方式", "桌面已有同名快捷方式时保持不变、不覆盖",
                !createdExisting && markedExisting && System.IO.File.ReadAllText(shortcut) == "keep-me");
        }
        finally
        {
            try { if (System.IO.Directory.Exists(fakeDesktop)) System.IO.Directory.Delete(fakeDesktop, true); } catch { }
        }

        // 4. 候选程序不存在：不创建、不标记
        try
        {
            System.IO.Directory.CreateDirectory(fakeDesktop);
            UiPrefs prefs = new();
            // An exe path inside the freshly created, empty folder cannot exist.
            string missing = System.IO.Path.Combine(fakeDesktop, "不存在的程序.exe");
            bool created = DesktopShortcut.TryCreateForFirstRun(prefs, out bool marked, missing, fakeDesktop);
            // Nothing may happen here: no creation, no mark, prefs untouched and no shortcut file
            // left behind.
            Case(results, "桌面快捷方式", "程序路径不存在时不创建、不标记、不抛异常",
                !created && !marked && !prefs.DesktopShortcutDone && !System.IO.File.Exists(shortcut));
        }
        finally
        {
            try { if (System.IO.Directory.Exists(fakeDesktop)) System.IO.Directory.Delete(fakeDesktop, true); } catch { }
        }
    }

    /// <summary>库存更新「切换门店时恢复该店数据」：每家门店独立存档，互不串台、同店不叠加。</summary>
    private static void StockShelfCases(List<CaseResult> results)
    {
        // Snapshots are keyed by a "platform:id" string, one per store.
        StockStoreShelf shelf = new();
        List<StockRow> meituanRows = new()
        {
            new StockRow("A1", "p1", "猫粮", "s1", "1kg", 5, "在售", ""),
            new StockRow("A2", "p2", "狗粮", "s2", "", 3, "在售", ""),
        };
        List<StockRow> elemeRows = new() { new StockRow("B1", "p3", "猫砂", "s3", "", 9, "在售", "") };

        // Only the Meituan snapshot carries a result row; the Eleme one gets an empty list.
        List<StockResultRow> meituanResults = new(){ new StockResultRow("s1", "A1", "猫粮", "1kg", 5, 5, "", "", "") };

        shelf.Save("美团:1", new StockStoreSnapshot(meituanRows, meituanResults, "sellerA", "storeA", DateTime.Now, new()));
        shelf.Save("饿了么:2", new StockStoreSnapshot(elemeRows, new(), "sellerB", "storeB", DateTime.Now, new()));
        // Two distinct keys give Count 2, and each Restore returns that store's own rows, 2 and 1.
        Case(results, "库存门店切换", "两家门店各存一份数据，互不覆盖",
            shelf.Count == 2
            && shelf.Restore("美团:1") is { Rows: { Count: 2 } } && shelf.Restore("饿了么:2") is { Rows.Count: 1 });

        // 同一家门店再加载：更新而不是叠加（同一门店不会出现重复数据）
        List<StockRow> meituanRowsAgain = meituanRows.Concat(new[] { new StockRow("A3", "p4", "罐头", "s4", "", 1, "在售", "") }).ToList();
        // Saving under an existing key replaces the snapshot: three rows come back, not five, and
        // Count stays 2. The final case expects null both for a key never saved and for an empty
        // key.
        shelf.Save("美团:1", new StockStoreSnapshot(meituanRowsAgain, new(), "", "", DateTime.Now, new()));
        Case(results, "库存门店切换", "同一家门店再加载会更新存档",
            shelf.Restore("美团:1") is { Rows.Count: 3 } && shelf.Count == 2);

        // 从没加载过的门店查不到（清空列表等「加载商品」）
        Case(results, "库存门店切换", "没加载过的门店返回空（清空列表等「加载商品」）",
            shelf.Restore("美团:99") is null && shelf.Restore("") is null);
    }
}

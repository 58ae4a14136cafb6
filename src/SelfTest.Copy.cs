/*
 * Runs self-test checks on how goods, store options, shelf states and store activities are copied
 * between the two delivery platforms, recording each outcome into the caller's results list
 * through Case. Each method builds sample JSON, records or raw strings, passes them to the copy
 * services, the capture parser or the option builders, and compares the output with fixed expected
 * values. Private static helpers are reached by reflection using NonPublic lookups.
 * ElemeCopyService instances are created without running a constructor, so the target seller and
 * store IDs are written straight into their auto-property backing fields before any payload is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Norvetra;

public static partial class SelfTest
{
    /// <summary>
    /// Checks the field conversions applied when goods are written to the other platform: weights
    /// become whole grams, barcodes are filtered, shelf codes are chosen, and required category
    /// properties are filled from the title.
    /// </summary>
    private static void CrossCopyPayloadCases(List<CaseResult> results)
    {
        // The weight arrives as a value plus a unit string; 1.2 with a kilogram unit must come out
        // as 1.2 × 1000 = 1200 grams.
        const string weightJson = "{\"weight\":{\"value\":1.2,\"unit\":\"千克(kg)\"}}";
        using (var doc = JsonDocument.Parse(weightJson))
        {
            Case(results, "跨平台写入参数", "美团 1.2kg 重量换算成饿了么整数克（1200）",
                CrossCopyHelpers.WeightGrams(doc.RootElement, "weight") == 1200, "");
        }

        // 13.5 rounds up to 14, so the target always receives an integer gram count.
        Case(results, "跨平台写入参数", "小数克重量四舍五入为整数（13.5g→14）",
            CrossCopyHelpers.WeightGramsFromText("13.5g") == 14, "");

        // The count-and-pack suffix at the end of the title is cut out on its own, without the
        // brand or product words in front of it.
        Case(results, "跨平台写入参数", "商品标题里的支装规格能提取（7支装）",
            CrossCopyHelpers.SpecFromTitle("毛大胖-宠物零食火腿肠鸡肉味7支装") == "7支装", "");

        // The six inputs pin the accepted shapes: 13 digits and 8 digits (after trimming spaces)
        // pass through, while 7 digits, 15 digits, a digit string containing a letter, and a
        // wm-prefixed internal code all become empty.
        Case(results, "跨平台写入参数", "美团条码只保留纯数字 GTIN，饿了么 wm 内部码必须清空",
            CrossCopyHelpers.MeituanUpc("wm49c23dc6c7") == ""
            && CrossCopyHelpers.MeituanUpc("6975723900453") == "6975723900453"
            && CrossCopyHelpers.MeituanUpc(" 12345678 ") == "12345678"
            && CrossCopyHelpers.MeituanUpc("1234567") == ""
            && CrossCopyHelpers.MeituanUpc("123456789012345") == ""
            && CrossCopyHelpers.MeituanUpc("69757A3900453") == "", "");

        // 饿了么货架码优先取「自定义ID」（outId），没有时再退回 shelvesNum
        Case(results, "跨平台写入参数", "饿了么货架码优先取自定义ID（outId），再退回 shelvesNum",
            CrossCopyHelpers.ElemeOutIdOrShelfNo(JsonDocument.Parse("{\"outId\":\"C057\",\"shelvesNum\":\"OLD\"}").RootElement) == "C057"
            && CrossCopyHelpers.ElemeOutIdOrShelfNo(JsonDocument.Parse("{\"outId\":\"\",\"shelvesNum\":\"C057\"}").RootElement) == "C057", "");

        // ReadSourceSkus is private, so it is looked up by reflection. If the lookup fails, source
        // stays null and the case below fails instead of throwing.
        var sourceMethod = typeof(ElemeToMeituanCopyService).GetMethod("ReadSourceSkus", BindingFlags.Static | BindingFlags.NonPublic);
        // The source item carries both an internal wm barcode and an outId plus a different
        // shelvesNum, so a single parse checks barcode filtering and outId priority together.
        const string sourceItemJson = "{\"barCode\":\"wm49c23dc6c7\",\"outId\":\"C057\",\"shelvesNum\":\"OLD\",\"price\":4.7,\"quantity\":3,\"status\":\"0\"}";
        using (var doc = JsonDocument.Parse(sourceItemJson))
        {
            // The method's return type is not referenced here, so its result is treated as a plain
            // IEnumerable and only the first element is inspected.
            var source = (sourceMethod?.Invoke(null, new object[] { doc.RootElement }) as System.Collections.IEnumerable)
                ?.Cast<object>().FirstOrDefault();
            // The BarCode and ShelfNo properties are read by name through reflection. A missing
            // property yields an empty string, which makes the shelf check fail.
            var bar = source?.GetType().GetProperty("BarCode")?.GetValue(source) as string ?? "";
            var shelf = source?.GetType().GetProperty("ShelfNo")?.GetValue(source) as string ?? "";
            // The detail text "bar/shelf" shows the actual values when the check fails.
            Case(results, "跨平台写入参数", "饿了么源商品解析：wm 条码不进入美团 UPC，自定义ID C057 作为货架码",
                source != null && bar == "" && shelf == "C057", $"{bar}/{shelf}");
        }

        // BuildModel is only exercised when the reflection lookup finds it; otherwise both model
        // cases below are not recorded.
        var buildModel = typeof(ElemeToMeituanCopyService).GetMethod("BuildModel", BindingFlags.Static | BindingFlags.NonPublic);
        if (buildModel != null)
        {
            // The template SKU already holds a non-empty UPC and the shelf code OLD. The arguments
            // pass the wm internal barcode and the custom ID C057, so the test shows that template
            // values are overwritten rather than merged.
            var modelJson = (buildModel.Invoke(null, new object?[]
            {
                "{\"name\":\"模板\",\"skuList\":[{\"price\":{\"value\":1,\"unit\":\"份\"},\"stock\":1,\"sellStatus\":0,\"upcCode\":{\"value\":\"TEMPLATE-OLD\"},\"shelfNum\":\"OLD\",\"sourceFoodCode\":\"OLD\"}]}",
                "测试商品", "4.7", "3", "wm49c23dc6c7", "", new List<string>(), "猫零食",
                new Dictionary<string, string>(), true, true, "", "C057", null
            }) as string) ?? "{}";
            // A null or non-string result is replaced by "{}". GetProperty("skuList") then throws,
            // which surfaces the problem as an exception instead of a silent pass.
            using (var doc = JsonDocument.Parse(modelJson))
            {
                var sku = doc.RootElement.GetProperty("skuList")[0];
                Case(results, "跨平台写入参数", "美团写入模型：非法条码会清空模板旧 UPC，货架码/商品编码都写自定义ID",
                    sku.GetProperty("upcCode").GetProperty("value").GetString() == ""
                    && sku.GetProperty("shelfNum").GetString() == "C057"
                    && sku.GetProperty("sourceFoodCode").GetString() == "C057");
            }

            // Same template and arguments as above, except the barcode is a valid 13-digit GTIN,
            // which must survive into upcCode.value.
            var validModelJson = (buildModel.Invoke(null, new object?[]
            {
                "{\"name\":\"模板\",\"skuList\":[{\"price\":{\"value\":1,\"unit\":\"份\"},\"stock\":1,\"sellStatus\":0,\"upcCode\":{\"value\":\"TEMPLATE-OLD\"},\"shelfNum\":\"OLD\",\"sourceFoodCode\":\"OLD\"}]}",
                "测试商品", "4.7", "3", "6975723900453", "", new List<string>(), "猫零食",
                new Dictionary<string, string>(), true, true, "", "C057", null
            }) as string) ?? "{}";
            using (var doc = JsonDocument.Parse(validModelJson))
            {
                Case(results, "跨平台写入参数", "美团写入模型：合法数字条码保留",
                    doc.RootElement.GetProperty("skuList")[0].GetProperty("upcCode").GetProperty("value").GetString() == "6975723900453");
            }
        }

        // The constructor is skipped, so only the two target IDs set next are populated. The
        // payload builder is expected to need nothing else for these inputs.
        var service = (ElemeCopyService)RuntimeHelpers.GetUninitializedObject(typeof(ElemeCopyService));
        // The null-conditional SetValue means a renamed property would silently leave the ID
        // unset, and the payload checks would then fail downstream.
        typeof(ElemeCopyService).GetField("<TargetSellerId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "1921464557581");
        typeof(ElemeCopyService).GetField("<TargetStoreId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "20051335202");
        // Positional fields include a wm internal barcode, a 1.2kg weight text and shelf code
        // A788. The later `with` copies change only the title, spec or status.
        var fields = new ElemeCopyService.ElemeCreateFields(
            "测试猫粮 1.2kg", "9.9", "3", "123456", null, "wm1234567890", "",
            "0", new[] { "https://img.example.com/1.jpg" }, "1.2kg", "", "A788", "");
        // Passing null for the rules map means no category property rules are applied to this
        // payload.
        var payload = service.BuildCreatePayloadFromFields(fields, null);
        using (var doc = JsonDocument.Parse(payload))
        {
            // The raw JSON text must be exactly 1200, which rules out forms such as 1200.0 or 1.2
            // that a decimal would serialize to.
            var weightEl = doc.RootElement.GetProperty("itemWeight");
            Case(results, "跨平台写入参数", "美团→饿了么写入参数不再出现小数重量",
                weightEl.ValueKind == JsonValueKind.Number && weightEl.GetRawText() == "1200");
        }

        // 规格里带「支装」但类目必填项没有对应值时，要用上商品标题里的规格补进去，而不是整条失败
        var requiredRule = new ElemeCopyService.PropRule
        {
            PropId = 12345, Name = "净含量", Required = true, Input = true
        };
        // The rules map is keyed by PropId, mirroring how the builder is expected to look up each
        // category property.
        var rulesMap = new Dictionary<long, ElemeCopyService.PropRule> { [requiredRule.PropId] = requiredRule };
        // Clearing SpecRaw leaves the title as the only source for the required net-content value.
        var payloadGapped = service.BuildCreatePayloadFromFields(
            fields with { Title = "毛大胖-宠物零食火腿肠鸡肉味7支装", SpecRaw = "" }, rulesMap);
        using (var doc = JsonDocument.Parse(payloadGapped))
        {
            var props = doc.RootElement.GetProperty("itemPropValues");
            // FirstOrDefault on JsonElement yields a default element whose ValueKind is Undefined.
            // The ValueKind == Object check below therefore guards GetProperty from throwing when
            // no entry matches.
            var net = props.EnumerateArray()
                .FirstOrDefault(item => item.TryGetProperty("propId", out var pid) && pid.GetInt64() == requiredRule.PropId);
            // Expected valueText is the 7-pack fragment that SpecFromTitle extracts from this same
            // title.
            Case(results, "跨平台写入参数", "必填类目输入项为空时用标题规格补齐（不整条失败）",
                net.ValueKind == JsonValueKind.Object
                && net.GetProperty("valueText").GetString() == "7支装");
        }

        // 饿了么→饿了么：itemWeight 也必须是整数
        var elemePayload = service.BuildCreatePayload(
            "{\"itemId\":\"1001\",\"title\":\"测试\",\"cateId\":\"123456\",\"price\":9.9,\"quantity\":1,\"itemWeight\":13.5,\"shelvesNum\":\"A788\"}",
            new Dictionary<string, string>(), null, null, null);
        // The source JSON has itemWeight 13.5, so the copied payload must hold 14, using the same
        // rounding as the text weight helper.
        using (var doc = JsonDocument.Parse(elemePayload))
        {
            Case(results, "跨平台写入参数", "饿了么→饿了么写入参数同样把小数重量规整为整数",
                doc.RootElement.GetProperty("itemWeight").GetInt32() == 14, "");
        }
    }

    /// <summary>
    /// Checks which store ID strings count as usable, and that building a write payload is refused
    /// when the target store ID is unusable.
    /// </summary>
    private static void ElemeStoreIdCases(List<CaseResult> results)
    {
        // 实测：门店不对时 checkParams 返回裸值字符串 "0"；该值会被接口当成有效门店放行，却查不到任何商品
        Case(results, "饿了么门店标识", "字符串 0、空值、null 字面量都不是有效门店ID",
            !ElemeCopyService.IsValidStoreId("0") && !ElemeCopyService.IsValidStoreId("")
            && !ElemeCopyService.IsValidStoreId(null) && !ElemeCopyService.IsValidStoreId("null"));
        // Only plain positive integers pass: a sign, a decimal point or letters all make the ID
        // invalid.
        Case(results, "饿了么门店标识", "负数、小数、非数字都不是有效门店ID",
            !ElemeCopyService.IsValidStoreId("-1") && !ElemeCopyService.IsValidStoreId("1.5")
            && !ElemeCopyService.IsValidStoreId("abc"));
        // Surrounding whitespace is tolerated, so " 42 " counts as a valid ID.
        Case(results, "饿了么门店标识", "正整数及前后空格可以识别为有效门店ID",
            ElemeCopyService.IsValidStoreId("1367038363") && ElemeCopyService.IsValidStoreId(" 42 "));

        // 写入时仍校验：没拿到可用门店就拒绝生成报文
        var service = (ElemeCopyService)RuntimeHelpers.GetUninitializedObject(typeof(ElemeCopyService));
        // Same constructor-free setup as the copy cases, but with the target store ID set to "0".
        typeof(ElemeCopyService).GetField("<TargetSellerId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "1921467519514");
        typeof(ElemeCopyService).GetField("<TargetStoreId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "0");
        // These fields would be accepted with a valid store, so any rejection here comes from the
        // store ID alone.
        var fields = new ElemeCopyService.ElemeCreateFields(
            "测试商品", "9.9", "3", "123456", null, "wm1234567890", "", "0",
            new[] { "https://img.example.com/1.jpg" }, "1", "", "", "");
        // Only InvalidOperationException sets the flag; any other exception type escapes this
        // method.
        var rejected = false;
        try
        {
            service.BuildCreatePayloadFromFields(fields, null);
        }
        catch (InvalidOperationException)
        {
            rejected = true;
        }
        Case(results, "饿了么门店标识", "storeId=0 时拒绝生成商品写入参数", rejected);
    }

    /// <summary>
    /// Checks that store dropdown options stay distinguishable and that captured goods are matched
    /// to stores by ID before name.
    /// </summary>
    private static void StoreOptionCases(List<CaseResult> results)
    {
        // 同名门店挂在不同账号下会返回两条记录，下拉只显示名称时没法分辨
        var store1 = new Store(1, "萌宠宠物用品店", "34849500", "美团", "绵阳市", "0", "0",
            "已关店", "已授权", "默认", "张三", "2026-10-07", null, false, "");
        // Both stores share a name and platform but differ in store ID and note, which is exactly
        // the pair a name-only label cannot separate.
        var store2 = new Store(2, "萌宠宠物用品店", "33570852", "美团", "龙山县", "0", "0",
            "营业中", "已授权", "默认", "李四", "2026-09-22", null, false, "");
        // The false flag builds options without a platform prefix; the expected labels are the
        // store name and note joined by " · ".
        var options = CopyStoreOption.Build(new[] { store1, store2 }, false);

        Case(results, "门店与商品归属", "同名门店分成两条选项", options.Count == 2, "");
        Case(results, "门店与商品归属", "同名门店各显示自己的备注",
            options[0].Label == "萌宠宠物用品店 · 张三" && options[1].Label == "萌宠宠物用品店 · 李四", "");
        // Matches searches the note as well as the name, and a search for one note must not hit
        // the other store.
        Case(results, "门店与商品归属", "搜索姓名只命中对应门店",
            options[1].Matches("李四") && !options[1].Matches("张三") && options[0].Matches("张三"), "");
        // Searching by the numeric store ID also matches.
        Case(results, "门店与商品归属", "搜索门店 ID 也能命中", options[0].Matches("34849500"), "");

        // 备注没录的时候仍要能区分，否则两行看起来一模一样
        var blank1 = store1 with { Note = "" };
        // Store is a record, so `with` copies it and clears only Note, leaving the ID and name
        // unchanged.
        var blank2 = store2 with { Note = "" };
        var blank = CopyStoreOption.Build(new[] { blank1, blank2 }, false);
        // With equal names and empty notes, each label ends with its own store ID in full-width
        // parentheses, e.g. "（34849500）".
        Case(results, "门店与商品归属", "同名又同备注时补门店 ID 区分",
            blank[0].Label.EndsWith("（34849500）", StringComparison.Ordinal)
            && blank[1].Label.EndsWith("（33570852）", StringComparison.Ordinal));

        // 采集页没有准入过滤，两个平台的门店会混排，必须带上平台前缀
        var mixed = CopyStoreOption.Build(new[] { store1, store2 }, true);
        // Passing true prepends the platform name, giving platform · name · note.
        Case(results, "门店与商品归属", "采集页混排时带平台前缀",
            mixed[0].Label == "美团 · 萌宠宠物用品店 · 张三" && mixed[1].Label == "美团 · 萌宠宠物用品店 · 李四", "");

        // 采集出来的商品优先按门店 ID 归属，没有门店 ID 时才按名称兜底
        var product1 = new Product("狗粮", "萌宠宠物用品店", "1.00", "9", "在售", "2026-10-07",
            "美团", "10001", "", "", "", "", "", "", "", "", "") with { StoreId = "34849500" };
        // product2 has no StoreId, so it relies on the name fallback and matches both same-named
        // stores.
        var product2 = new Product("狗粮", "萌宠宠物用品店", "1.00", "9", "在售", "2026-09-01",
            "美团", "10002", "", "", "", "", "", "", "", "", "");
        // product1 carries store1's ID, so it belongs to store1 only, even though both stores
        // share its store name.
        Case(results, "门店与商品归属", "商品按门店 ID 归属不串店",
            ProductStoreMatch.BelongsTo(product1, store1) && !ProductStoreMatch.BelongsTo(product1, store2), "");
        // Both assertions must hold: without an ID, a name match is enough for either store.
        Case(results, "门店与商品归属", "旧商品没有门店 ID 时按名称兜底",
            ProductStoreMatch.BelongsTo(product2, store1) && ProductStoreMatch.BelongsTo(product2, store2), "");
        // 平台不一样时不能串
        Case(results, "门店与商品归属", "跨平台同名门店不互相归属",
            !ProductStoreMatch.BelongsTo(product1, store1 with { Platform = "饿了么" }), "");
    }

    /// <summary>
    /// Checks how status texts are classified as on or off shelf, and how that state is written to
    /// and read back from the Eleme side.
    /// </summary>
    private static void ShelfStatusCases(List<CaseResult> results)
    {
        // 售罄(isSoldOut)也是在售商品，不能算成下架
        Case(results, "复制上下架", "售罄仍属于上架商品（不再被「只复制上架商品」漏掉）",
            ProductShelfState.IsOnShelf("在售") && ProductShelfState.IsOnShelf("售罄")
            && ProductShelfState.IsOnShelf("上架") && !ProductShelfState.IsOffShelf("售罄"));
        // Numeric status strings follow the sign rule: -5 and -99 are off shelf, while 0 and 3 are
        // on shelf.
        Case(results, "复制上下架", "已下架 / 删除只命中下架筛选",
            ProductShelfState.IsOffShelf("已下架") && ProductShelfState.IsOffShelf("下架")
            && ProductShelfState.IsOffShelf("删除") && !ProductShelfState.IsOnShelf("已下架")
            // 饿了么负数 status 直接当枚举值返回，同样要命中下架筛选
            && ProductShelfState.IsOffShelf("-5") && ProductShelfState.IsOffShelf("-99")
            && ProductShelfState.IsOnShelf("0") && ProductShelfState.IsOnShelf("3"));
        // With both the on-shelf and off-shelf filters set, an on-sale item does not match.
        Case(results, "复制上下架", "筛选互斥：上架与下架不会同时命中同一个商品",
            ProductShelfState.MatchesFilter("在售", true, false)
            && ProductShelfState.MatchesFilter("已下架", false, true)
            && !ProductShelfState.MatchesFilter("在售", true, true));

        // 饿了么写入：status 真实口径（0 上架 / -2 下架）
        var service = (ElemeCopyService)RuntimeHelpers.GetUninitializedObject(typeof(ElemeCopyService));
        // Same constructor-free service setup with a valid target store, so the status field is
        // the only variable.
        typeof(ElemeCopyService).GetField("<TargetSellerId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "1921464557581");
        typeof(ElemeCopyService).GetField("<TargetStoreId>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(service, "20051335202");
        var fields = new ElemeCopyService.ElemeCreateFields(
            "测试商品", "9.9", "3", "123456", null, "wm1234567890", "", "0",
            new[] { "https://img.example.com/1.jpg" }, "1", "", "A788", "");
        // StatusValue "0" gives the on-shelf payload; the `with` copy changes only StatusValue to
        // -2.
        var onShelf = service.BuildCreatePayloadFromFields(fields, null);
        var offShelf = service.BuildCreatePayloadFromFields(fields with { StatusValue = "-2" }, null);
        // The checks are plain substring matches, so they depend on the payload being serialized
        // compactly with no space after the colon.
        Case(results, "复制上下架", "美团→饿了么：上架 status=0、下架 status=-2",
            onShelf.Contains("\"status\":0", StringComparison.Ordinal)
            && offShelf.Contains("\"status\":-2", StringComparison.Ordinal), "");

        // 饿了么→饿了么：零保留为上架，负数状态写成下架 -2
        var passOff = service.BuildCreatePayload(
            "{\"itemId\":\"1001\",\"title\":\"测试商品\",\"cateId\":\"123456\",\"shelvesNum\":\"A788\",\"price\":9.9,\"quantity\":3,\"status\":-3}",
            new Dictionary<string, string>(), null, null, null);
        // Source status -3 maps to -2 in the other payload, while 0 passes through unchanged, so
        // any negative source status becomes the single off-shelf value.
        var passOn = service.BuildCreatePayload(
            "{\"itemId\":\"1002\",\"title\":\"测试商品2\",\"cateId\":\"123456\",\"shelvesNum\":\"A789\",\"price\":9.9,\"quantity\":3,\"status\":0}",
            new Dictionary<string, string>(), null, null, null);
        Case(results, "复制上下架", "饿了么→饿了么：在售/下架状态同样正确传递",
            passOn.Contains("\"status\":0", StringComparison.Ordinal)
            && passOff.Contains("\"status\":-2", StringComparison.Ordinal), "");

        // 饿了么采集：负数 status 识别为已下架，零库存识别为售罄
        var offPage = ElemeProductCapture.ParseItemPage(
            "{\"ret\":[\"SUCCESS\"],\"data\":{\"total\":1,\"data\":[{\"itemId\":\"1\",\"title\":\"测试\",\"status\":-3,\"quantity\":1}]}}",
            "测试门店", null, "");
        // One item per page keeps the check simple: the negative status gives the off-shelf text,
        // and status 0 with quantity 0 gives the sold-out text instead of on sale.
        var sold = ElemeProductCapture.ParseItemPage(
            "{\"ret\":[\"SUCCESS\"],\"data\":{\"total\":1,\"data\":[{\"itemId\":\"2\",\"title\":\"测试2\",\"status\":0,\"quantity\":0}]}}",
            "测试门店", null, "");
        Case(results, "复制上下架", "饿了么采集：负数状态识别为已下架，零库存识别为售罄",
            offPage.Items.Count == 1 && offPage.Items[0].Status == "已下架"
            && sold.Items.Count == 1 && sold.Items[0].Status == "售罄", "");
    }

    /// <summary>
    /// Checks activity list parsing, the default time window, the policy reduction and the form
    /// bodies used to copy store activities, including the separate new-customer flow.
    /// </summary>
    private static void ActivityCases(List<CaseResult> results)
    {
        // 类型 2 店铺满减走活动列表接口
        var list = ActivityCopyService.ParseActivityList(
            "{\"code\":0,\"id\":0,\"msg\":null,\"data\":[{\"id\":200002196052344,\"type\":2,\"wmPoiId\":33840020,"
            + "\"startTime\":1783872000,\"endTime\":1815407999,\"status\":1,\"poiPolicy\":\"满29.0减1.0元\","
            + "\"detail\":\"{\\\"online_pay\\\":1,\\\"globalActId\\\":\\\"BM1\\\",\\\"activityUuid\\\":\\\"u-1\\\","
            + "\\\"policy_detail\\\":[{\\\"discounts\\\":[{\\\"code\\\":1,\\\"discount\\\":1,\\\"poi_charge\\\":1,"
            + "\\\"type\\\":\\\"default\\\",\\\"mt_charge\\\":0}],\\\"price\\\":29}]}\",\"statusStr\":\"进行中\","
            + "\"actName\":\"满减活动\",\"weeksTime\":\"1,2,3,4,5,6,7\",\"period\":\"00:00-23:59\"}]}", 2, "店铺满减");
        // The list response embeds detail as an escaped JSON string. Parsing must unwrap it to
        // reach policy_detail.
        Case(results, "店铺活动复制", "列表解析出活动", list.Ok && !list.Unsupported && list.Items.Count == 1);
        // A blank StoreActivity stands in when parsing yields nothing, so the following field
        // checks fail instead of throwing on an index.
        var act = list.Items.Count > 0 ? list.Items[0] : new StoreActivity();
        Case(results, "店铺活动复制", "活动字段完整",
            act.ActivityId == "200002196052344" && act.StatusText == "进行中" && act.Period == "00:00-23:59");
        Case(results, "店铺活动复制", "进行中活动可复制", act.IsLive);
        // The activity identifiers are removed from PolicyJson while the discount tiers are kept.
        Case(results, "店铺活动复制", "规则已去掉活动号", !act.PolicyJson.Contains("globalActId")
            && !act.PolicyJson.Contains("activityUuid") && act.PolicyJson.Contains("policy_detail"));

        // 门店没开某类活动时美团仍回 code:1，必须归类成「门店不支持」
        var notSupported = ActivityCopyService.ParseActivityList("{\"code\":1,\"msg\":\"不支持的活动类型\"}", 22, "新客立减");
        Case(results, "店铺活动复制", "门店不支持的类型不算错误", notSupported.Ok && notSupported.Unsupported && notSupported.Items.Count == 0);
        // code 1 with any other message is a failure, and the message text is carried in Error.
        var failed = ActivityCopyService.ParseActivityList("{\"code\":1,\"msg\":\"参数不对\"}", 2, "店铺满减");
        Case(results, "店铺活动复制", "真错误会带原因", !failed.Ok && !failed.Unsupported && failed.Error.Contains("参数不对"));
        // 空响应必须当作失败而不是「没有活动」
        Case(results, "店铺活动复制", "空响应按错误处理", !ActivityCopyService.ParseActivityList("", 2, "店铺满减").Ok);
        // IsLive is false for both the ended and the offline status texts.
        Case(results, "店铺活动复制", "已结束活动不复制", !new StoreActivity { StatusText = "已结束" }.IsLive
            && !new StoreActivity { StatusText = "已下线" }.IsLive);

        // 开始时间取当天 0 点
        var window = ActivityCopyService.DefaultWindow(30);
        // StartTime is in Unix seconds; converting it to local time checks that the window starts
        // at local midnight today.
        var startLocal = DateTimeOffset.FromUnixTimeSeconds(window.StartTime).ToLocalTime();
        Case(results, "店铺活动复制", "活动时间从当天 0 点起算",
            startLocal.Hour == 0 && startLocal.Minute == 0 && startLocal.Date == DateTime.Today);
        // For 30 days, the end is 30 × 86400 − 1 = 2591999 seconds after the start, i.e. 23:59:59
        // on the 30th day counting today.
        Case(results, "店铺活动复制", "活动默认 30 天且收在 23:59:59",
            window.EndTime - window.StartTime == 30L * 86400 - 1);

        // 优惠定义只留 {discount,poi_charge,online_pay}，is_settle 与活动号都不带
        var policy = ActivityCopyService.BuildPolicy(new StoreActivity
        {
            Type = 22,
            PolicyJson = "{\"online_pay\":1,\"discount\":3,\"poi_charge\":3,\"is_settle\":1,\"activityUuid\":\"x\"}"
        });
        // The exact string comparison also fixes the key order as discount, poi_charge,
        // online_pay, dropping is_settle and activityUuid.
        Case(results, "店铺活动复制", "新客立减只带金额与在线支付",
            policy == "{\"discount\":3,\"poi_charge\":3,\"online_pay\":1}");

        // 保存报文：满减必须带门店和模板号
        var save = ActivityCopyService.BuildSaveBody("123", "2", act, window.StartTime, window.EndTime);
        // The body is form-encoded: store ID, policy template ID, the window start and the
        // agreement flag appear as key=value pairs.
        Case(results, "店铺活动复制", "满减保存报文带门店与模板号",
            save.Contains("wmPoiId=123") && save.Contains("wmActPolicyId=2")
            && save.Contains("startTime=" + window.StartTime) && save.Contains("isAgree=1"));
        // poiPolicy starts with %7B, the encoded opening brace, and no unencoded policy_detail key
        // appears anywhere.
        Case(results, "店铺活动复制", "满减规则按 URL 编码提交",
            save.Contains("poiPolicy=%7B") && !save.Contains("\"policy_detail\":"));

        // 减配送费要带时段 00:00-23:59 + 周 1,2,3,4,5,6,7
        var delivery = new StoreActivity
        {
            Type = 25, PolicyJson = "{\"online_pay\":1}",
            Period = "00:00-23:59", WeeksTime = "1,2,3,4,5,6,7"
        };
        // Type 25 carries its period and weekdays through; colons become %3A and commas become %2C
        // in the body.
        var deliverySave = ActivityCopyService.BuildSaveBody("123", "1186", delivery, window.StartTime, window.EndTime);
        Case(results, "店铺活动复制", "减配送费带类型与生效时段",
            deliverySave.Contains("type=25")
            && deliverySave.Contains("period=00%3A00-23%3A59") && deliverySave.Contains("weeksTime=1%2C2%2C3%2C4%2C5%2C6%2C7"));

        // 新建活动弹窗里模板号的 value 可能不带引号，name 的大小写也不固定
        Case(results, "店铺活动复制", "模板号取带引号写法",
            ActivityCopyService.ExtractPolicyIdFromHtml("<input class=\"mvid-211_110\" type=\"hidden\" name=\"wmActPolicyId\" value=1179>") == "1179");
        // The name attribute is matched without regard to case, and the value is read whether or
        // not it is quoted.
        Case(results, "店铺活动复制", "模板号取不带引号写法",
            ActivityCopyService.ExtractPolicyIdFromHtml("<input name=\"wmactpolicyid\" value=\"1186\">") == "1186");
        // An input without the template name yields an empty string rather than null.
        Case(results, "店铺活动复制", "模板号缺失返回空",
            ActivityCopyService.ExtractPolicyIdFromHtml("<input name=\"other\" value=\"1\">") == "");

        // 新客立减走单独的接口，普通列表接口对类型 22 返回「不支持」
        var newcustomer = ActivityCopyService.ParseNewCustomerAct(
            "{\"code\":0,\"id\":0,\"msg\":null,\"data\":{\"wmActPoi\":{\"wmActPolicyId\":1179,\"wmPoiId\":34850803,"
            + "\"startTime\":1791216000,\"endTime\":2000000000,\"isSettle\":1,"
            + "\"poiPolicy\":\"{\\\"online_pay\\\":1,\\\"discount\\\":1,\\\"poi_charge\\\":1,\\\"is_settle\\\":1,\\\"activityUuid\\\":\\\"u-2\\\"}\","
            + "\"valid\":1,\"type\":22,\"actId\":200003477499121},\"wmActPolicy\":{\"id\":1179,\"type\":22}}}");
        // The new-customer response nests the activity under data.wmActPoi, with poiPolicy again
        // held as an escaped JSON string.
        Case(results, "店铺活动复制", "新客立减专用接口解析出活动",
            newcustomer.Ok && !newcustomer.Unsupported && newcustomer.Items.Count == 1);
        // Same blank fallback as above, so a failed parse still lets the field checks run.
        var newAct = newcustomer.Items.Count > 0 ? newcustomer.Items[0] : new StoreActivity();
        Case(results, "店铺活动复制", "新客立减字段完整",
            newAct.Type == 22 && newAct.ActivityId == "200003477499121"
            && newAct.StartTime == 1791216000 && newAct.IsSettle == 1 && newAct.IsLive);
        // PolicyText is the readable form of discount 1, and the activity identifier is stripped
        // from PolicyJson.
        Case(results, "店铺活动复制", "新客立减规则可读且去掉活动号",
            newAct.PolicyText == "每单立减1元" && newAct.PolicyJson.Contains("discount") && !newAct.PolicyJson.Contains("activityUuid"));
        // 没做过新客立减时 wmActPoi 是 null，不能当成接口错误
        var empty = ActivityCopyService.ParseNewCustomerAct("{\"code\":0,\"data\":{\"wmActPoi\":null}}");
        // code 0 with a null wmActPoi means no activity, which is Ok with an empty list.
        Case(results, "店铺活动复制", "新客立减没有活动不算错", empty.Ok && empty.Items.Count == 0);
        // 采集页只收在进行中的，已结束的生成出来也会被拒
        var ended = ActivityCopyService.ParseNewCustomerAct(
            "{\"code\":0,\"data\":{\"wmActPoi\":{\"startTime\":1700000000,\"endTime\":1700003600,\"valid\":1,\"isSettle\":1,"
            + "\"poiPolicy\":\"{\\\"discount\\\":1,\\\"poi_charge\\\":1}\"}}}");
        // An activity whose end time has passed is still parsed into one item, but IsLive is false
        // so it is not copied.
        Case(results, "店铺活动复制", "已结束的新客立减不复制", ended.Ok && ended.Items.Count == 1 && !ended.Items[0].IsLive);
        // 保存报文：模板号必须带对、结算方式照搬
        var newcustomerSave = ActivityCopyService.BuildSaveBody("34850803", "1179", newAct, window.StartTime, window.EndTime);
        // Unlike the tiered discount body, this one carries isSettle from the source and leaves
        // out the delay and weekday fields.
        Case(results, "店铺活动复制", "新客立减保存报文带模板号与结算方式",
            newcustomerSave.Contains("wmPoiId=34850803") && newcustomerSave.Contains("wmActPolicyId=1179")
            && newcustomerSave.Contains("isSettle=1") && newcustomerSave.Contains("isAgree=1")
            && !newcustomerSave.Contains("autoDelayDays") && !newcustomerSave.Contains("weeksTime"));
        // The expected poiPolicy is the reduced three-key policy passed through
        // Uri.EscapeDataString, so both key order and encoding must match exactly.
        Case(results, "店铺活动复制", "新客立减规则只留金额字段且已编码",
            newcustomerSave.Contains("poiPolicy=" + Uri.EscapeDataString("{\"discount\":1,\"poi_charge\":1,\"online_pay\":1}")));
    }
}

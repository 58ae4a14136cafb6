using System.Text.Json;

namespace Norvetra.Tests;

public class ActivityCopyTests
{
    private static Dictionary<string, string> Form(string body) =>
        body.Split('&').Select(part => part.Split('=', 2)).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));

    [Fact]
    public void LiveShopActivitiesBecomeSaveBodiesForTheTargetStore()
    {
        const string list = """
            {"code":0,"data":[
              {"id":11,"statusStr":"进行中","actName":"满30减5","startTime":1,"endTime":2,"poiPolicy":"满30减5",
               "detail":"{\"id\":7,\"globalActId\":8,\"policy_detail\":[{\"price\":30,\"discount\":5,\"ctime\":1}]}"},
              {"id":12,"statusStr":"已结束","actName":"满50减8","detail":"{\"policy_detail\":[]}"}]}
            """;
        var fullDiscount = ActivityCopyService.ParseActivityList(list, 2, "店铺满减");
        Assert.True(fullDiscount.Ok);
        var live = Assert.Single(fullDiscount.Items, item => item.IsLive);

        var (start, end) = ActivityCopyService.DefaultWindow(30);
        var body = Form(ActivityCopyService.BuildSaveBody("9001", "2", live, start, end));
        Assert.Equal(["wmPoiId", "wmActPolicyId", "startTime", "endTime", "period", "weeksTime", "poiPolicy", "valid", "isSettle", "isAgree", "autoDelayDays"], body.Keys);
        Assert.Equal(("9001", start.ToString(), end.ToString(), "00:00-23:59", "1,2,3,4,5,6,7"),
            (body["wmPoiId"], body["startTime"], body["endTime"], body["period"], body["weeksTime"]));
        // the source store's own ids are stripped from the rule; the rule itself goes over unchanged
        Assert.Equal("""{"policy_detail":[{"price":30,"discount":5}]}""", body["poiPolicy"]);

        const string newCustomer = """
            {"code":0,"data":{"wmActPoi":{"actId":5,"valid":1,"isSettle":0,
              "poiPolicy":"{\"discount\":3,\"poi_charge\":1.5,\"user_type\":1,\"id\":4}"}}}
            """;
        var act = Assert.Single(ActivityCopyService.ParseNewCustomerAct(newCustomer).Items);
        Assert.True(act.IsLive);
        var newBody = Form(ActivityCopyService.BuildSaveBody("9001", "1179", act, start, end));
        Assert.Equal(["wmPoiId", "wmActPolicyId", "startTime", "endTime", "poiPolicy", "valid", "isSettle", "isAgree"], newBody.Keys);
        Assert.Equal("""{"discount":3,"poi_charge":1.5,"online_pay":1}""", newBody["poiPolicy"]);
        Assert.Equal("1", newBody["isSettle"]);
    }

    [Fact]
    public void ActivityTypeTheStoreDoesNotOfferIsMarkedUnsupportedNotFailed()
    {
        Assert.Equal((true, true), Pick(ActivityCopyService.ParseActivityList("""{"code":1,"msg":"该门店不支持此类活动"}""", 25, "立减运费")));
        Assert.Equal((true, true), Pick(ActivityCopyService.ParseNewCustomerAct("""{"code":1,"msg":"活动不存在"}""")));
        var busy = ActivityCopyService.ParseActivityList("""{"code":500,"msg":"系统繁忙"}""", 25, "立减运费");
        Assert.Equal((false, false), Pick(busy));
        Assert.Equal("立减运费列表返回 系统繁忙(code=500)", busy.Error);
    }

    private static (bool, bool) Pick((bool Ok, bool Unsupported, string Error, List<StoreActivity> Items) read) => (read.Ok, read.Unsupported);

    [Fact]
    public void DiscountedItemsAreMatchedToTargetSkusAndBecomeOneCreateRequest()
    {
        const string discounts = """
            {"code":0,"data":{"respPage":{"page":{"totalCount":2},"pageContent":[
              {"actId":"A1","skuId":11,"skuCode":"C-1","upc":"6901","itemName":"猫粮","endTime":4102444800,"actStatus":1,
               "settingType":1,"actPrice":9.9,"orderLimit":2,"dayLimit":5,"applyCustomerList":[0]},
              {"actId":"A1","skuId":12,"skuCode":"C-2","upc":"6902","itemName":"狗粮","endTime":4102444800,"actStatus":1,
               "settingType":1,"actPrice":9.9,"orderLimit":2,"dayLimit":5,"applyCustomerList":[0]},
              {"actId":"A2","skuId":13,"skuCode":"C-3","itemName":"旧活动","endTime":1000,"actStatus":1}]}}}
            """;
        var read = ItemActivityCopyService.ParseDiscountList(discounts);
        Assert.True(read.Ok);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var live = read.Items.Where(item => item.IsLive(now)).ToList();
        Assert.Equal(["C-1", "C-2"], live.Select(item => item.SkuCode));

        // the target store's answer: one SKU by code, one whose code differs but the UPC agrees,
        // one from another store and one without a skuId, which are both dropped
        const string skus = """
            {"code":0,"data":[
              {"upcCode":"6901","skuName":"猫粮","skuList":[{"poiId":"9001","skuId":501,"sourceFoodCode":"c-1","price":39.9},
                                                         {"poiId":"8000","skuId":601,"sourceFoodCode":"C-1"}]},
              {"upcCode":"6902","skuName":"狗粮(新)","skuList":[{"poiId":"9001","skuId":502,"sourceFoodCode":"X-9"}]},
              {"upcCode":"6903","skuName":"猫砂","skuList":[{"poiId":"9001","skuId":0,"sourceFoodCode":"C-3"}]}]}
            """;
        var candidates = ItemActivityCopyService.ParseSkuQueryList(skus, "9001");
        Assert.Equal([501L, 502L], candidates.Select(candidate => candidate.SkuId));
        Assert.Equal(501, ItemActivityCopyService.MatchCandidate(candidates, live[0].SkuCode, live[0].Upc, live[0].ItemName, out var how1)?.SkuId);
        Assert.Equal(502, ItemActivityCopyService.MatchCandidate(candidates, live[1].SkuCode, live[1].Upc, live[1].ItemName, out var how2)?.SkuId);
        Assert.Equal(("货号", "UPC"), (how1, how2));
        Assert.Null(ItemActivityCopyService.MatchCandidate(candidates, "C-3", "", "猫砂", out _));
        Assert.Empty(ItemActivityCopyService.ParseSkuQueryList("""{"code":403,"msg":"无权限"}""", "9001"));

        var json = ItemActivityCopyService.BuildDiscountCreateJson("9001", "店庆折扣", live[0], [501, 502], 1_700_000_000, 1_700_086_399);
        using var payload = JsonDocument.Parse(json);
        var root = payload.RootElement;
        Assert.Equal((9001L, 17, "9001"), (root.GetProperty("operatePoiId").GetInt64(), root.GetProperty("actType").GetInt32(), root.GetProperty("singlePoiId").GetString()));
        using var info = JsonDocument.Parse(root.GetProperty("actInfoStr").GetString()!);
        Assert.Equal(("店庆折扣", 1_700_000_000_000L, 1_700_086_399_000L, "1,2,3,4,5,6,7"),
            (info.RootElement.GetProperty("actName").GetString(), info.RootElement.GetProperty("startTime").GetInt64(),
             info.RootElement.GetProperty("stopTime").GetInt64(), info.RootElement.GetProperty("weeks").GetString()));
        using var lines = JsonDocument.Parse(root.GetProperty("itemListStr").GetString()!);
        var line = Assert.Single(lines.RootElement.EnumerateArray());
        Assert.Equal((9.9m, 0, 2, 5), (line.GetProperty("actPrice").GetDecimal(), line.GetProperty("chargeType").GetInt32(),
            line.GetProperty("orderLimit").GetInt32(), line.GetProperty("dayLimit").GetInt32()));
        Assert.False(line.TryGetProperty("actRatio", out _));
        Assert.Equal([501L, 502L], line.GetProperty("skuVoList").EnumerateArray().Select(sku => sku.GetProperty("skuId").GetInt64()));
    }
}

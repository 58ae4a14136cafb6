/*
 * Copies product listings from one store session to another over the platform's merchant gateway.
 * ReadShopAsync must run for the source (isSource true) and for the target before anything else,
 * because later reads and writes check the stored seller and store ids and stop when a store id is
 * not a positive number. RunAsync aligns in-store categories by name, loads target titles for
 * de-duplication, and then shares the rows among worker tasks. Each worker reads property rules
 * for the row's platform category, builds a payload with BuildCreatePayload, and submits it
 * through CreateItemAsync, retrying busy replies, taken custom IDs and conflicting barcodes.
 * Property rules, recommended categories and target-store categories are cached on the instance
 * and shared by the workers behind a lock or semaphores. BuildCreatePayloadFromFields is a second
 * path that builds payloads from prepared fields and matches source attribute text to platform
 * options.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Norvetra;

/// <summary>
/// 饿了么门店之间的商品复制服务。
///
/// 提交状态 <c>status</c>：<c>0</c>＝保存并上架，<c>-2</c>＝只保存（入库但暂不上架）。
/// 源商品上架则保存并上架，否则只保存。
///
/// 用到的店铺网关接口：
/// * 读取：<c>shop/user/info</c>、<c>item/pagequery</c>（按 storeIds）、<c>customcategory.querylist</c>、<c>category.queryPropertyDetail</c>；
/// * 写入：<c>customcategory.create</c>、<c>channel.item.create</c>（表单体是 <c>{"itemAddDTO":&lt;JSON字符串&gt;}</c>）。
///
/// <c>cateId</c> 是平台类目 id；可用类目推荐接口按标题换取，未命中则退到「目标门店已有商品的类目」。
/// </summary>
public sealed class ElemeCopyService
{
    /// <summary>
    /// Page that OpenManageAsync opens in the given view.
    /// </summary>
    public const string ManageUrl = "https://nr.ele.me/#/pc/homePagePc/";
    /// <summary>
    /// Gateway API names passed to MtopAsync; reads go through whichever view is given, while item
    /// create and update always go through the target session.
    /// </summary>
    private const string ShopInfoApi = "mtop.ele.newretail.ebai.AccountReadMtopService.getShopUserInfo";
    private const string PageQueryApi = "mtop.ele.newretail.item.pagequery";
    private const string CategoryListApi = "mtop.ele.newretail.customcategory.querylist";
    private const string CategoryCreateApi = "mtop.ele.newretail.customcategory.create";
    private const string PropDetailApi = "mtop.ele.newretail.category.queryPropertyDetail";
    private const string ItemCreateApi = "mtop.ele.newretail.channel.item.create";
    private const string ItemUpdateApi = "mtop.ele.newretail.channel.item.update";

    // 平台属性名 → 可用作该属性取值的源属性名候选
    private static readonly (string RuleName, string[] SourceNames)[] PropNameSources =
    {
        ("净含量", new[] { "净含量", "售卖规格", "规格", "商品规格" }),
        ("规格", new[] { "售卖规格", "规格", "净含量", "商品规格" }),
        ("包装规格", new[] { "售卖规格", "包装规格", "规格", "净含量" }),
        ("商品重量", new[] { "商品重量", "净含量", "售卖规格", "规格" }),
        ("品牌", new[] { "品牌" }),
        ("产地", new[] { "产地", "生产地", "原产地" }),
        ("口味", new[] { "口味", "食品口味" }),
        ("食品口味", new[] { "口味", "食品口味" }),
        ("保质期", new[] { "保质期", "保存期限", "保质时间" }),
        ("储藏条件", new[] { "储藏条件", "储存条件", "保存方式" }),
        ("适用阶段", new[] { "适用阶段", "适用年龄" }),
        ("适用动物", new[] { "适用对象", "适用动物", "适用宠物" }),
        ("国产/进口", new[] { "国产/进口", "进口/国产" }),
        ("包装方式", new[] { "包装方式", "包装形式" }),
        ("包装形式", new[] { "包装形式", "包装方式" }),
        ("配方&工艺", new[] { "配方&工艺", "配方工艺", "加工工艺" }),
        ("功效", new[] { "功效" }),
        ("商品类别", new[] { "商品类别" }),
        ("生产企业", new[] { "生产企业", "生产商", "生产厂家" }),
        ("商品尺寸", new[] { "商品尺寸", "尺寸" }),
        ("商品尺寸（长x宽x高mm）", new[] { "商品尺寸", "尺寸" }),
        ("售卖方式", new[] { "售卖方式", "包装方式" }),
    };

    // 平台属性值里常见的「兜底」词：名称匹配不上时用它们替代，避免保存时「属性不能为空」
    private static readonly string[] GenericPropWords = { "其它", "其他", "不限", "不详", "未知", "无品牌", "暂无", "通用" };

    // 源类目/标题里的关键词 → 优先采用的平台属性值词（「类别」之类的属性按此取值）
    private static readonly (string Hint, string ValueWord)[] CategoryHintWords =
    {
        ("罐头", "罐头"), ("猫条", "猫条"), ("冻干", "冻干"), ("餐包", "餐包"), ("软包", "软包"),
        ("鲜封包", "软包"), ("湿粮", "湿粮"), ("奶糕", "奶糕"), ("膨化", "膨化"), ("烘焙", "干粮"),
        ("全价", "干粮"), ("主粮", "干粮"), ("干粮", "干粮"), ("猫粮", "干粮"), ("狗粮", "干粮"),
        ("零食", "零食"), ("猫砂", "猫砂"), ("主食", "主食"), ("奶", "奶"),
    };

    /// <summary>
    /// Session logged into the source store; besides the constructor it is used only when
    /// EnsureCategoriesAsync reads the source categories.
    /// </summary>
    private readonly MerchantBrowserView source;
    /// <summary>
    /// Session for the target store; property rules, category recommendations, target item reads,
    /// item creation and item updates all go through it.
    /// </summary>
    private readonly MerchantBrowserView target;
    /// <summary>
    /// Property rules cached per platform category id by ReadPropRulesAsync. A successful call is
    /// cached even when parsing yields no rules, but a failed call is not cached, so it is tried
    /// again next time.
    /// </summary>
    private readonly Dictionary<string, Dictionary<long, PropRule>> propRules =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Recommendation results keyed by exact title; a miss is stored as an empty triple, so that
    /// title is not sent again during this instance's life.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Path, string Leaf)> platformCategoryCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Lock shared by both dictionaries; it is held only around lookups and stores, never across an
    /// await, so two workers can fetch the same key at once and the later store replaces the
    /// earlier one.
    /// </summary>
    private readonly object cacheGate = new();
    /// <summary>
    /// Lets only one caller at a time build the fallback category, so the target item list behind
    /// it is read once.
    /// </summary>
    private readonly SemaphoreSlim fallbackGate = new(1, 1);
    /// <summary>
    /// Lets only one caller at a time build the store category list, for the same reason as
    /// fallbackGate.
    /// </summary>
    private readonly SemaphoreSlim storeCategoryGate = new(1, 1);
    /// <summary>
    /// Number of recommendation responses written to disk so far; ResolvePlatformCategoryAsync
    /// stops writing once it reaches five.
    /// </summary>
    private int recommendDumps;
    /// <summary>
    /// Null until the first fallback lookup finishes; after that it holds the result, which may be
    /// an empty pair.
    /// </summary>
    private (string Id, string Name)? fallbackCategory;
    /// <summary>
    /// Null until BuildStoreCategoriesAsync stores its list, which may be empty.
    /// </summary>
    private List<(string Id, string Name)>? storeCategories;

    /// <summary>本次运行里遇到临时繁忙而自动重试的次数。</summary>
    public int TransientRetries;

    /// <summary>
    /// The four ids are set only by a successful ReadShopAsync and are empty until then; an empty
    /// store id fails IsValidStoreId, so every later read and write stops early.
    /// </summary>
    public string SourceSellerId { get; private set; } = "";
    public string SourceStoreId { get; private set; } = "";
    public string TargetSellerId { get; private set; } = "";
    public string TargetStoreId { get; private set; } = "";
    /// <summary>
    /// Latest failure text from shop reads, category creation and store id checks; a later success
    /// does not clear it, so it can still show an older error.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>
    /// 饿了么<b>目标门店</b>现有商品去重的唯一口径——只拿目标门店自己的商品清单比对，
    /// 其他门店有没有同款商品<b>一律不影响</b>复制判断。
    /// 复制批次启动时读一次目标门店已有商品：目标门店<b>没有</b>的商品正常写入，目标门店<b>已有</b>的跳过；
    /// 同一批里标题相同的商品只写入第一个。
    /// </summary>
    public bool SkipTargetDuplicates { get; set; } = true;

    /// <summary>
    /// Only stores the two sessions; no ids are read here, so ReadShopAsync must run for each side
    /// before copying.
    /// </summary>
    public ElemeCopyService(MerchantBrowserView sourceSession, MerchantBrowserView targetSession)
    {
        source = sourceSession;
        target = targetSession;
    }

    /// <summary>饿了么门店 storeId 是否是「真门店」。</summary>
    /// <remarks>
    /// storeId 为 0 或空表示门店尚未完成开店初始化；把这样的 storeId 写进建类目/建商品的请求体，
    /// 类目和商品会落到无效门店下。
    /// </remarks>
    public static bool IsValidStoreId(string? storeId)
        => long.TryParse((storeId ?? "").Trim(), out var id) && id > 0;

    /// <summary>
    /// Forwards maxSeconds and the waited callback unchanged, without forcing a reload, and returns
    /// whatever NavigateReadyAsync reports.
    /// </summary>
    public static Task<bool> OpenManageAsync(MerchantBrowserView view, CancellationToken cancel = default,
        Action<int>? waited = null, int maxSeconds = 120)
        => view.NavigateReadyAsync(ManageUrl, maxSeconds, forceReload: false, cancel, waited);

    /// <summary>
    /// Returns the raw JSON of the top-level data member. It returns empty when the first ret entry
    /// does not start with SUCCESS, when data is missing, or when the body is not JSON; a missing
    /// or empty ret array is not treated as a failure.
    /// </summary>
    private static string DataOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("ret", out var ret)
                && ret.ValueKind == JsonValueKind.Array && ret.GetArrayLength() > 0
                && !(ret[0].GetString() ?? "").StartsWith("SUCCESS", StringComparison.Ordinal))
                return "";
            return doc.RootElement.TryGetProperty("data", out var data) ? data.GetRawText() : "";
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); return ""; }
    }

    /// <summary>
    /// Returns the first ret entry as text. It returns empty when the body is not JSON, when ret is
    /// absent, empty or not an array, or when the entry is not a string; an empty result makes
    /// IsSuccess false.
    /// </summary>
    private static string MessageOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // ret 形如「SUCCESS::调用成功」或「FAIL_BIZ::&lt;原因&gt;」，
            // 商品编辑器真正的拒绝原因（如「条码存在重复」）就在这里。
            if (doc.RootElement.TryGetProperty("ret", out var ret)
                && ret.ValueKind == JsonValueKind.Array && ret.GetArrayLength() > 0)
                return ret[0].GetString() ?? "";
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return "";
    }

    /// <summary>
    /// Joins the ret message and data.errMessage with a full-width bar; data.data.errMessage is
    /// used only when the outer one is empty. The inner text is skipped when the ret message
    /// already contains it. Example: ret "FAIL_BIZ::x" with errMessage "y" gives "FAIL_BIZ::x｜y";
    /// with neither present a fixed placeholder comes back, so the result is never empty.
    /// </summary>
    public static string Describe(string body)
    {
        var envelope = MessageOf(body);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("data", out var data))
            {
                var msg = ElemeMtop.Text(data, "errMessage");
                if (msg.Length == 0 && data.TryGetProperty("data", out var inner))
                    msg = ElemeMtop.Text(inner, "errMessage");
                if (msg.Length > 0 && !envelope.Contains(msg, StringComparison.Ordinal))
                    envelope = envelope.Length > 0 ? envelope + "｜" + msg : msg;
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return envelope.Length > 0 ? envelope : "接口没有返回明确原因";
    }

    /// <summary>
    /// Success means the first ret entry starts with SUCCESS under ordinal comparison; a body that
    /// is not JSON or has no ret counts as a failure.
    /// </summary>
    public static bool IsSuccess(string body) => MessageOf(body).StartsWith("SUCCESS",
        StringComparison.Ordinal);

    // ------------------------------------------------------------------ 读取

    public async Task<bool> ReadShopAsync(MerchantBrowserView view, bool isSource = false)
    {
        // The shop call takes an empty JSON object. A transport failure and a non-SUCCESS ret both
        // stop here, with the error and the ret message joined into LastError.
        var (ok, body, error) = await view.MtopAsync(ShopInfoApi, "{}");
        if (!ok || !IsSuccess(body))
        {
            LastError = "读取门店信息失败：" + error + MessageOf(body);
            return false;
        }
        // All fields are read from data.data.shopInfo; if that path is missing they all stay empty
        // and the sellerId check below fails.
        string sellerId = "", storeId = "", eleId = "", eleBiz = "", online = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("data", out var outer)
                && outer.TryGetProperty("data", out var inner)
                && inner.TryGetProperty("shopInfo", out var shop))
            {
                sellerId = ElemeMtop.TextAny(shop, "sellerId");
                storeId = ElemeMtop.TextAny(shop, "storeId");
                eleId = ElemeMtop.TextAny(shop, "eleId");
                eleBiz = ElemeMtop.TextAny(shop, "eleBusinessState");
                // Business state and online status each fall back to a second field name; they are
                // used only to enrich the error message for an uninitialised store.
                if (eleBiz.Length == 0) eleBiz = ElemeMtop.TextAny(shop, "baiduBusinessState");
                online = ElemeMtop.TextAny(shop, "eleOnlineStatus");
                if (online.Length == 0) online = ElemeMtop.TextAny(shop, "onlineStatus");
            }
        }
        catch (Exception ex)
        {
            LastError = "解析门店信息失败：" + ex.Message;
            return false;
        }
        if (sellerId.Length == 0)
        {
            LastError = "没有读取到饿了么 sellerId，请确认门店后台登录状态。";
            return false;
        }
        // storeId 为 0/空 = 门店尚未完成「开店初始化」。永远不把它当成可用门店。
        if (!IsValidStoreId(storeId))
        {
            var who = isSource ? "源门店" : "目标门店";
            var eleNo = eleId.Length > 0 ? $"（饿了么门店ID {eleId}）" : "";
            var extra = new List<string>();
            if (eleBiz.Length > 0) extra.Add("营业状态 " + eleBiz);
            if (online.Length > 0) extra.Add("上线状态 " + online);
            var state = extra.Count > 0 ? "，" + string.Join(" / ", extra) : "";
            // The message shows "空" for an empty store id and the raw value otherwise, for example
            // storeId=0, followed by whichever state fields were present.
            LastError = $"饿了么{who}{eleNo}尚未完成开店初始化：平台返回 storeId={(storeId.Length == 0 ? "空" : storeId)}{state}。"
                      + "请先登录该门店后台，完成并保存门店资料、重新进入商品管理；确认 storeId 不为 0 后再复制。";
            return false;
        }
        // The ids are stored only after every check passes, into the source or target pair chosen
        // by isSource, so a failed read leaves any earlier values in place.
        if (isSource) { SourceSellerId = sellerId; SourceStoreId = storeId; }
        else { TargetSellerId = sellerId; TargetStoreId = storeId; }
        return true;
    }

    /// <summary>
    /// The request wraps a JSON string rather than an object: the inner object is built as text and
    /// then quoted again as the req value. sellerId and storeId go in unquoted, so they must be
    /// numeric text.
    /// </summary>
    private static string CategoryReq(string sellerId, string storeId)
        => "{\"req\":" + JsonSerializer.Serialize(
            $"{{\"sellerId\":{sellerId},\"storeId\":{storeId},\"bizType\":2,\"returnAllChild\":true}}") + "}";

    /// <summary>
    /// Returns every row of data.data that has a non-empty id and name, with the parent id kept as
    /// text. An invalid store id, a failed call or an unparsable body all give an empty list, so
    /// callers cannot tell failure from a store with no categories.
    /// </summary>
    public async Task<List<(string Id, string Name, string Parent)>> ReadCategoriesAsync(
        MerchantBrowserView view, string sellerId, string storeId)
    {
        var list = new List<(string Id, string Name, string Parent)>();
        if (!IsValidStoreId(storeId)) return list;
        var (ok, body, _) = await view.MtopAsync(CategoryListApi, CategoryReq(sellerId, storeId));
        if (!ok || !IsSuccess(body)) return list;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("data", out var outer)
                && outer.TryGetProperty("data", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var id = ElemeMtop.TextAny(item, "customCategoryId");
                    var name = ElemeMtop.Text(item, "customCategoryName");
                    var parent = ElemeMtop.TextAny(item, "customCategoryParentId");
                    if (id.Length > 0 && name.Length > 0) list.Add((id, name, parent));
                }
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return list;
    }

    /// <summary>
    /// Creates a top-level category and returns its new id as text, taken from data.data whether
    /// that is a number or a string; an empty return means failure.
    /// </summary>
    public async Task<string> CreateCategoryAsync(MerchantBrowserView view, string sellerId, string storeId,
        string name)
    {
        if (!IsValidStoreId(storeId))
        {
            LastError = "饿了么门店 storeId 无效，不能创建店内分类。";
            return "";
        }
        // The name is JSON-escaped inside the inner object, and the whole inner object is then
        // escaped again as the req string, the same double wrapping CategoryReq uses.
        var body = "{\"req\":" + JsonSerializer.Serialize(
            $"{{\"customCategory\":{{\"customCategoryName\":{JsonSerializer.Serialize(name)},\"depth\":1}},"
            + $"\"sellerId\":{sellerId},\"storeId\":{storeId},\"bizType\":2}}") + "}";
        // A transport failure returns empty without setting LastError, so LastError keeps whatever
        // it held before.
        var (ok, response, _) = await view.MtopAsync(CategoryCreateApi, body, retries: 2);
        if (!ok)
            return "";
        // 只有平台返回 SUCCESS 才算成功：网关 HTTP 总是 200，失败只体现在 ret 里。
        if (!IsSuccess(response))
        {
            LastError = MessageOf(response);
            return "";
        }
        try
        {
            using var doc = JsonDocument.Parse(response);
            if (doc.RootElement.TryGetProperty("data", out var outer)
                && outer.TryGetProperty("data", out var created))
                return created.ValueKind == JsonValueKind.Number ? created.GetRawText()
                    : (created.ValueKind == JsonValueKind.String ? created.GetString() ?? "" : "");
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return "";
    }

    /// <summary>把源门店的店内分类按名称对齐到目标门店，缺的就创建；返回 源分类 id → 目标分类 id。</summary>
    public async Task<Dictionary<string, string>> EnsureCategoriesAsync(Action<string>? log = null)
    {
        // Maps source category id to target category id; source ids whose creation fails are left
        // out, so their items are written without a custom category.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Both stores must be valid because categories are read from the source and created in the
        // target.
        if (!IsValidStoreId(SourceStoreId) || !IsValidStoreId(TargetStoreId))
        {
            LastError = "饿了么源/目标门店 storeId 无效，已停止分类对齐。";
            log?.Invoke(LastError);
            return map;
        }
        var sourceCategories = await ReadCategoriesAsync(source, SourceSellerId, SourceStoreId);
        var targetCategories = await ReadCategoriesAsync(target, TargetSellerId, TargetStoreId);
        // When the target has two categories with the same name, the first one listed wins.
        var targetByName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in targetCategories)
            if (!targetByName.ContainsKey(entry.Name)) targetByName[entry.Name] = entry.Id;
        // Matching is by exact ordinal name only; ids and parent links are not compared, so a
        // source sub-category maps to any target category that has the same name.
        foreach (var entry in sourceCategories)
        {
            if (targetByName.TryGetValue(entry.Name, out var existing))
            {
                map[entry.Id] = existing;
                continue;
            }
            // CreateCategoryAsync creates top-level categories only, so a missing source
            // sub-category is created at the top level in the target.
            var created = await CreateCategoryAsync(target, TargetSellerId, TargetStoreId, entry.Name);
            if (created.Length == 0)
                log?.Invoke($"分类「{entry.Name}」创建失败：{LastError}");
            else
            {
                map[entry.Id] = created;
                log?.Invoke($"已在目标门店创建分类「{entry.Name}」");
            }
        }
        return map;
    }

    /// <summary>由已整理好的商品字段生成饿了么新建请求体。</summary>
    public string BuildCreatePayloadFromFields(ElemeCreateFields fields, Dictionary<long, PropRule> rules)
    {
        // 门店未初始化完成（storeId 为 0）时不生成写入参数。
        if (!IsValidStoreId(TargetStoreId))
            throw new InvalidOperationException("饿了么目标门店 storeId 无效，不能生成商品写入参数。");

        // The payload is built by hand as one JSON object; Add puts a comma before every field
        // except the first, which it detects by the builder still holding only the opening brace.
        var payload = new StringBuilder("{");
        void Add(string name, string raw)
        {
            if (payload.Length > 1) payload.Append(',');
            payload.Append(JsonSerializer.Serialize(name)).Append(':').Append(raw);
        }
        var barCode = fields.BarCode;
        // A blank barcode becomes "wm" plus the first ten hex digits of a new GUID, so each build
        // without a barcode gets a different value.
        if (string.IsNullOrWhiteSpace(barCode)) barCode = "wm" + Guid.NewGuid().ToString("N")[..10];
        Add("sceneType", "\"newHandFormPc\"");
        Add("sellerId", JsonSerializer.Serialize(TargetSellerId));
        // sellerId is sent as a JSON string but storeId as a bare number; IsValidStoreId above
        // guarantees it is numeric text.
        Add("storeId", TargetStoreId);
        Add("title", JsonSerializer.Serialize(fields.Title));
        Add("barCode", JsonSerializer.Serialize(barCode));
        // Price and quantity are inserted raw, so they must already be valid JSON numbers; blank
        // values become 1 and 0.
        Add("price", string.IsNullOrWhiteSpace(fields.PriceRaw) ? "1" : fields.PriceRaw);
        Add("quantity", string.IsNullOrWhiteSpace(fields.QuantityRaw) ? "0" : fields.QuantityRaw);
        Add("itemWeight", CrossCopyHelpers.NormalizeItemWeightRaw(fields.WeightRaw));
        // Any value other than exactly "0", including blank, is sent as -2.
        Add("status", fields.StatusValue == "0" ? "0" : "-2");
        Add("isWeight", "false");
        Add("packageFlag", "false");
        Add("singleFlag", "false");
        // A blank platform category id becomes 0 rather than leaving the field out.
        Add("cateId", string.IsNullOrWhiteSpace(fields.CateId) ? "0" : fields.CateId);
        Add("itemPropValues", BuildPropsFromRules(rules, fields.SpecRaw, fields.SourceAttributes, fields.SourceCategoryName, fields.Title));
        // Only the first eight URLs are sent and only the first is marked as master; with no URLs
        // the images field is left out.
        if (fields.ImageUrls.Count > 0)
        {
            var imgs = new StringBuilder("[");
            for (var i = 0; i < fields.ImageUrls.Count && i < 8; i++)
            {
                if (i > 0) imgs.Append(',');
                imgs.Append("{\"url\":").Append(JsonSerializer.Serialize(fields.ImageUrls[i]))
                    .Append(",\"isMaster\":").Append(i == 0 ? "true" : "false").Append('}');
            }
            imgs.Append(']');
            Add("images", imgs.ToString());
        }
        if (fields.Description.Length > 0)
            Add("description", JsonSerializer.Serialize(fields.Description));
        // The custom category id is inserted unquoted, so it must be numeric text.
        if (!string.IsNullOrWhiteSpace(fields.CustomCategoryId))
            Add("customCategoryList", "[{\"customCategoryId\":" + fields.CustomCategoryId + "}]");
        // 自定义ID（outId）在门店内必须唯一，默认由货架号生成。
        var outId = string.IsNullOrWhiteSpace(fields.OutIdOverride)
            ? CrossCopyHelpers.OutIdForShelfNo(fields.ShelfNo) : fields.OutIdOverride.Trim();
        // outId is left out when the override is blank and the shelf number yields nothing.
        if (outId.Length > 0) Add("outId", JsonSerializer.Serialize(outId));
        // The shelf number is sent as given, untrimmed, and only when it is not blank.
        if (!string.IsNullOrWhiteSpace(fields.ShelfNo))
            Add("shelvesNum", JsonSerializer.Serialize(fields.ShelfNo));
        payload.Append('}');
        return payload.ToString();
    }

    /// <summary>按类目属性规则生成 itemPropValues。没有对应值的字段走兜底/首项，避免「属性不能为空」。</summary>
    private static string BuildPropsFromRules(Dictionary<long, PropRule> rules, string spec = "",
        IReadOnlyDictionary<string, List<string>>? source = null, string sourceCategory = "", string title = "")
    {
        // No rules means an empty array, so none of the category's properties are sent.
        if (rules is null || rules.Count == 0) return "[]";
        var sb = new StringBuilder("[");
        var written = 0;
        // Entries come out in the dictionary's enumeration order, and each rule produces at most
        // one entry.
        foreach (var rule in rules.Values)
        {
            var values = SourceValuesFor(source, rule.Name);
            long valueId;
            string valueText;
            if (rule.Input)
            {
                // 输入类参数：有匹配的选项时按选项填（valueId），否则按文本填。
                var option = MatchOption(rule, values);
                // 没有匹配到选项时按源值、规格文本或标题兜底；实在没有值可填的才跳过。
                if (option is { } via) { valueId = via.Id; valueText = via.Text; }
                else { valueId = -1; valueText = PickInputText(rule, values, spec, title); }
                // An input property with no text at all is left out of the array.
                if (valueText.Length == 0) continue;
            }
            else
            {
                // For a selection property, candidates are tried in this order and the first
                // non-null wins: a match on the source values; category hints when the name
                // contains 类别; a generic-word option if required; the platform fallback value;
                // then the first value if required. For example, a required 品牌 rule with no source
                // value and an option 其它 gets 其它 before the fallback is considered.
                var matched = MatchOption(rule, values);
                if (matched is null && rule.Name.Contains("类别", StringComparison.Ordinal))
                    matched = MatchOption(rule, CategoryHints(title, sourceCategory));
                if (matched is null && rule.Required) matched = PickGenericOption(rule);
                if (matched is null && rule.HasFallback && rule.FallbackValueId != 0)
                    matched = (rule.FallbackValueId, rule.FallbackValueText);
                if (matched is null && rule.Required && rule.FirstValueId != 0)
                    matched = (rule.FirstValueId, rule.FirstValueText);
                // Nothing matched means the property is left out; only required rules reach the
                // generic and first-value steps.
                if (matched is null) continue;
                (valueId, valueText) = matched.Value;
                if (valueId == 0) continue;
            }
            // A sale-mode rule replaces whatever was chosen above, input or selection, with a
            // non-prepacked option when one exists.
            if (IsSaleModeRule(rule))
            {
                // 「售卖方式」优先选非预包装项。
                var nonPrepacked = PickNonPrepacked(rule);
                if (nonPrepacked is { } np) { valueId = np.Id; valueText = np.Text; }
            }
            // Input properties carry valueId -1 with free text; propText always comes from the
            // rule name, not from the source attribute name.
            if (written > 0) sb.Append(',');
            sb.Append("{\"propId\":").Append(rule.PropId)
              .Append(",\"propText\":").Append(JsonSerializer.Serialize(rule.Name))
              .Append(",\"valueId\":").Append(valueId)
              .Append(",\"valueText\":").Append(JsonSerializer.Serialize(valueText))
              .Append(",\"showImage\":false,\"images\":[]}");
            // The comma depends on this counter rather than the loop index, because skipped rules
            // write nothing.
            written++;
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>取出源商品里能对应本属性的全部属性值（对应表里可能有多个候选名）。</summary>
    private static List<string> SourceValuesFor(
        IReadOnlyDictionary<string, List<string>>? source, string propName)
    {
        var result = new List<string>();
        // Returns an empty list when there are no source attributes or the property name is blank.
        if (source is null || source.Count == 0 || string.IsNullOrWhiteSpace(propName)) return result;
        // Without a mapping entry, the property's own name is the only candidate; with one, only
        // the listed names are tried, in order, so 净含量 tries 净含量, then 售卖规格, then 规格, then 商品规格.
        var candidates = new List<string> { propName };
        foreach (var pair in PropNameSources)
            if (pair.RuleName == propName) { candidates = pair.SourceNames.ToList(); break; }
        // A key matches when either text contains the other, so candidate 规格 also matches a source
        // key 售卖规格. Values from every matching key are trimmed, blanks are dropped and repeats are
        // kept once. The first candidate that yields anything ends the search. Example: rule 规格
        // with source {"售卖规格":["500g"]} gives ["500g"] from the first candidate.
        foreach (var cand in candidates)
        {
            foreach (var kv in source)
            {
                if (kv.Key.Contains(cand, StringComparison.Ordinal)
                    || cand.Contains(kv.Key, StringComparison.Ordinal))
                    foreach (var v in kv.Value)
                    {
                        var t = (v ?? "").Trim();
                        if (t.Length > 0 && !result.Contains(t)) result.Add(t);
                    }
            }
            if (result.Count > 0) break;
        }
        return result;
    }

    /// <summary>在该类目的平台属性值里找匹配项：归一化后完全相同优先，然后看包含关系。</summary>
    private static (long Id, string Text)? MatchOption(PropRule rule, IReadOnlyList<string> values)
    {
        // Returns null when either list is empty, so the caller moves on to hints or fallbacks.
        if (values.Count == 0 || rule.Options.Count == 0) return null;
        // 1) 归一化后的完全相等。
        //    选项文案经常带「(袋)」「（恒温箱）」等修饰，逐字相等会漏掉大量选项。
        foreach (var value in values)
        {
            // Source values are tried in order, and each value is checked against every option
            // before the next value, so an earlier source value wins over a closer match from a
            // later one.
            var key = NormalizeOption(value);
            if (key.Length == 0) continue;
            foreach (var option in rule.Options)
                if (option.Id != 0 && NormalizeOption(option.Text) == key) return option;
        }
        // 2) 归一化后的包含关系（至少 2 个字）：源「富鲜封」↔ 选项「富鲜封2.0」
        foreach (var value in values)
        {
            var key = NormalizeOption(value);
            // Keys shorter than two characters are skipped in this pass, so a one-character value
            // cannot match every option that contains it.
            if (key.Length < 2) continue;
            foreach (var option in rule.Options)
            {
                if (option.Id == 0) continue;
                var ot = NormalizeOption(option.Text);
                if (ot.Length < 2) continue;
                if (ot.Contains(key, StringComparison.Ordinal) || key.Contains(ot, StringComparison.Ordinal))
                    return option;
            }
        }
        return null;
    }

    /// <summary>选项文案归一化：丢掉「(袋)」「（恒温箱）」等括号注释与分隔符，统一小写。</summary>
    private static string NormalizeOption(string text)
    {
        // Example: "Ab-C（x）" becomes "abc"; text that begins with a bracket becomes empty, which
        // both MatchOption passes skip.
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            if (ch == '(' || ch == '（') break; // 括号之后都是补充说明，不参与匹配
            if (char.IsWhiteSpace(ch) || ch is '-' or '/' or '|' or '·' or '｜') continue;
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>没有源值时挑一个通用兜底项（其它/其他/不限等）。</summary>
    private static (long Id, string Text)? PickGenericOption(PropRule rule)
    {
        // The outer loop runs over the words, so an option containing 其它 beats one containing 不限
        // whatever their order in Options; a substring is enough, so 其它品牌 counts.
        foreach (var word in GenericPropWords)
            foreach (var option in rule.Options)
                if (option.Id != 0 && option.Text.Contains(word, StringComparison.Ordinal)) return option;
        return null;
    }

    /// <summary>用源类目名称 + 标题关键词推断「预期平台属性值词」，用于「类别」这类需要细分的属性。</summary>
    private static List<string> CategoryHints(string title, string sourceCategory)
    {
        // The source category name comes first, then the value word for each keyword found in the
        // title, each added once. Example: title 羊奶糕 gives [source name, 奶糕, 奶], because 奶 is also
        // a keyword.
        var hints = new List<string>();
        if (!string.IsNullOrWhiteSpace(sourceCategory)) hints.Add(sourceCategory.Trim());
        foreach (var (keyword, valueWord) in CategoryHintWords)
            if (title.Contains(keyword, StringComparison.Ordinal) && !hints.Contains(valueWord))
                hints.Add(valueWord);
        return hints;
    }

    /// <summary>输入类属性的取值：优先源值；规格/净含量尝试从标题提取；必填则给兜底。</summary>
    private static string PickInputText(PropRule rule, IReadOnlyList<string> sourceValues,
        string spec, string title)
    {
        // Example: with options and source ["a","b"] the result is "a"; with no options it is
        // "a,b".
        if (sourceValues.Count > 0)
        {
            // 带选项的输入参数传单值；纯文本输入参数有多个值时用逗号拼起来。
            return rule.Options.Count > 0 ? sourceValues[0] : string.Join(",", sourceValues.Where(v => !string.IsNullOrWhiteSpace(v)));
        }
        // 规格/净含量/包装规格/商品重量之类输入型参数：源商品没有对应属性时，
        // 先用规格文本，再退回从标题提取。
        if (rule.Name.Contains("净含量", StringComparison.Ordinal)
            || rule.Name == "规格" || rule.Name.Contains("包装规格", StringComparison.Ordinal)
            || rule.Name.Contains("商品重量", StringComparison.Ordinal))
        {
            // Spec text is used as is after trimming whenever it is not blank; only when it is
            // blank is the title parsed. 规格 must match the rule name exactly, while the other
            // three names only need to be contained in it.
            if (!string.IsNullOrWhiteSpace(spec)) return spec.Trim();
            var fromTitle = CrossCopyHelpers.SpecFromTitle(title);
            if (fromTitle.Length > 0) return fromTitle;
        }
        // A required rule with no other value takes the first platform value text, or 1 when that
        // is empty.
        if (rule.Required)
        {
            if (rule.FirstValueText.Length > 0) return rule.FirstValueText;
            return "1";   // 未知必填输入参数：兜底填 1，避免「属性不能为空」
        }
        // An optional property with nothing to fill returns empty, which makes the caller leave it
        // out.
        return "";
    }

    /// <summary>
    /// Substring test, so any rule whose name contains 售卖方式 counts as a sale-mode rule.
    /// </summary>
    private static bool IsSaleModeRule(PropRule rule)
        => rule.Name.Contains("售卖方式", StringComparison.Ordinal);

    /// <summary>售卖方式优先挑非预包装(散装/自制/现制/非预包装/其他)项。</summary>
    private static (long Id, string Text)? PickNonPrepacked(PropRule rule)
    {
        // The preferred words are tried in list order. If none appears, the first option whose
        // text lacks 预包装 is taken; null means every option has id 0 or mentions 预包装, and the
        // caller then keeps its earlier choice.
        foreach (var word in new[] { "散装", "自制", "现制", "非预包装", "其他" })
            foreach (var option in rule.Options)
                if (option.Id != 0 && option.Text.Contains(word, StringComparison.Ordinal)) return option;
        foreach (var option in rule.Options)
            if (option.Id != 0 && !option.Text.Contains("预包装", StringComparison.Ordinal)) return option;
        return null;
    }

    /// <summary>
    /// Among input rules, one named exactly 规格 wins wherever it appears. Otherwise the result is
    /// the first input rule, in enumeration order, whose name contains 规格 or equals 净含量; null when
    /// there is neither.
    /// </summary>
    private static PropRule? FindSpecRule(Dictionary<long, PropRule> rules)
    {
        PropRule? fallback = null;
        foreach (var rule in rules.Values)
        {
            if (!rule.Input) continue;
            if (rule.Name == "规格") return rule;
            if (fallback is null && (rule.Name.Contains("规格") || rule.Name == "净含量")) fallback = rule;
        }
        return fallback;
    }

    // ------------------------------------------------------------------ 分类对齐

    /// <summary>把本批源商品用到的店内分类名在目标门店补齐，返回 分类名 → 目标分类 id。</summary>
    public async Task<Dictionary<string, string>> EnsureCategoriesByNamesAsync(
        IReadOnlyCollection<string> names, Action<string>? log = null)
    {
        // The result is seeded with every existing target category, so it also maps names nobody
        // asked for; duplicate target names keep the first id.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!IsValidStoreId(TargetStoreId))
        {
            LastError = "饿了么目标门店 storeId 无效，已停止分类创建。";
            log?.Invoke(LastError);
            return result;
        }
        var existing = await ReadCategoriesAsync(target, TargetSellerId, TargetStoreId);
        foreach (var entry in existing)
            if (!result.ContainsKey(entry.Name)) result[entry.Name] = entry.Id;
        foreach (var raw in names)
        {
            var name = (raw ?? "").Trim();
            // Blank names, the literal 未分类 and names already in the result are skipped. A new name
            // is added once created, so a name repeated in the input is created only once.
            if (name.Length == 0 || name == "未分类" || result.ContainsKey(name)) continue;
            var created = await CreateCategoryAsync(target, TargetSellerId, TargetStoreId, name);
            if (created.Length > 0)
            {
                result[name] = created;
                log?.Invoke($"已在饿了么目标门店创建分类「{name}」。");
            }
            else log?.Invoke($"饿了么分类「{name}」创建失败：{LastError}");
        }
        return result;
    }

    // ------------------------------------------------------------------ 平台类目（cateId）

    /// <summary>用商品标题走饿了么「类目推荐」接口换平台类目 id，并返回完整路径文本。</summary>
    public async Task<(string Id, string Path, string Leaf)> ResolvePlatformCategoryAsync(
        string title, Action<string>? log = null)
    {
        // A blank title returns an empty triple without a call and without a cache entry.
        if (string.IsNullOrWhiteSpace(title)) return ("", "", "");
        // The cache is only checked under the lock; the request itself runs outside it.
        lock (cacheGate)
            if (platformCategoryCache.TryGetValue(title, out var cached)) return cached;

        // The title is JSON-escaped once and reused in both request bodies.
        var quoted = JsonSerializer.Serialize(title);
        // 先只传关键词，再带 resultType=1 试一次。
        string[] bodies = { "{\"key\":" + quoted + "}", "{\"resultType\":1,\"key\":" + quoted + "}" };
        (string Id, string Path, string Leaf) found = ("", "", "");
        foreach (var body in bodies)
        {
            var (ok, response, err) = await target.MtopAsync(
                "mtop.ele.newretail.category.recommend", body, retries: 2);
            // 完整响应只保存前 5 份用于排查，其后不再落盘；未命中时由调用方走兜底类目。
            if (recommendDumps < 5)
            {
                recommendDumps++;
                CrossCopyHelpers.Dump($"饿了么类目推荐-{recommendDumps}-{CrossCopyHelpers.SafeName(title)}.txt",
                    $"REQUEST={body}\r\n\r\nOK={ok} ERROR={err}\r\n\r\nRESPONSE={response}");
            }
            // A successful reply with no parsable category moves on to the second body; a
            // transport failure is logged, but a non-SUCCESS ret is not.
            if (ok && IsSuccess(response)) found = ParseRecommend(response);
            else if (!ok) log?.Invoke($"饿了么类目推荐接口调用失败（{title}）：{err}");
            // The second body is sent only when the first yields no id.
            if (found.Id.Length > 0) break;
        }
        if (found.Id.Length == 0) log?.Invoke($"饿了么类目推荐没有返回结果（{title}）。");
        // The cache key is the untrimmed title, so titles that differ only in surrounding spaces
        // are cached separately.
        lock (cacheGate) platformCategoryCache[title] = found;
        return found;
    }

    /// <summary>一次性探测多个候选类目接口并把原始响应落盘，用来定位饿了么真正的店内类目接口。</summary>
    public async Task ProbeCategoryApisAsync(string sampleTitle, Action<string>? log = null)
    {
        // Sends each candidate request in turn through the target session with one retry. Request,
        // status, error and the first 4000 characters of each response all go into one report;
        // nothing is parsed or returned.
        var quoted = JsonSerializer.Serialize(sampleTitle);
        var candidates = new (string Api, string Body)[]
        {
            ("mtop.ele.newretail.category.recommend", "{\"resultType\":2,\"key\":" + quoted + "}"),
            ("mtop.ele.newretail.category.recommend", "{\"key\":" + quoted + "}"),
            ("mtop.ele.newretail.category.recommend", "{\"resultType\":1,\"key\":" + quoted + "}"),
            ("mtop.ele.newretail.category.recommend", "{\"resultType\":2,\"key\":" + quoted + ",\"sellerId\":\"" + TargetSellerId + "\",\"storeId\":\"" + TargetStoreId + "\"}"),
            ("mtop.ele.newretail.category.search", "{\"sellerId\":\"" + TargetSellerId + "\",\"storeId\":\"" + TargetStoreId + "\",\"keyword\":" + quoted + "}"),
            ("mtop.ele.newretail.category.querylist", "{\"sellerId\":\"" + TargetSellerId + "\",\"storeId\":\"" + TargetStoreId + "\",\"keyword\":" + quoted + "}"),
            ("mtop.ele.newretail.category.tree", "{\"sellerId\":\"" + TargetSellerId + "\",\"storeId\":\"" + TargetStoreId + "\"}"),
            ("mtop.ele.newretail.category.queryAll", "{\"sellerId\":\"" + TargetSellerId + "\",\"storeId\":\"" + TargetStoreId + "\"}"),
        };
        var report = new StringBuilder();
        report.AppendLine("sample=" + sampleTitle);
        foreach (var candidate in candidates)
        {
            var (ok, body, error) = await target.MtopAsync(candidate.Api, candidate.Body, retries: 1);
            report.AppendLine("=== " + candidate.Api + " | body=" + candidate.Body);
            report.AppendLine("ok=" + ok + " err=" + error);
            report.AppendLine(body.Length > 4000 ? body[..4000] : body);
            report.AppendLine();
        }
        // The file name carries the time of day, so probes run in different seconds write separate
        // files.
        CrossCopyHelpers.Dump($"饿了么类目接口探测-{DateTime.Now:HHmmss}.txt", report.ToString());
        log?.Invoke("类目接口探测结果已保存到 Reports（饿了么类目接口探测-*.txt）。");
    }

    /// <summary>类目推荐未命中时退到「目标门店已有商品的平台类目」。</summary>
    public async Task<(string Id, string Path)> GetFallbackPlatformCategoryAsync(Action<string>? log = null)
    {
        // Once any result is stored, even an empty one, it is returned without taking the gate.
        if (fallbackCategory is not null) return fallbackCategory.Value;
        await fallbackGate.WaitAsync();
        try { return await BuildFallbackPlatformCategoryAsync(log); }
        finally { fallbackGate.Release(); }
    }

    private async Task<(string Id, string Name)> BuildFallbackPlatformCategoryAsync(Action<string>? log)
    {
        // Checked again under the gate, so callers that were waiting while the first read ran
        // reuse its result instead of reading again.
        if (fallbackCategory is not null) return fallbackCategory.Value;
        // The fallback is stored only after the read, as an empty pair when nothing is found, so
        // later callers get ("","") straight from the cache and the target items are not read
        // again.
        (string Id, string Name) found = ("", "");
        // At most three pages of target items are read; the first row with a non-zero cateId
        // decides, and its name may be empty.
        var existing = await ReadItemsAsync(target, TargetSellerId, TargetStoreId, null, maxPages: 3);
        foreach (var raw in existing)
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var cateId = ElemeMtop.TextAny(doc.RootElement, "cateId");
                var cateName = ElemeMtop.Text(doc.RootElement, "cateName");
                if (cateId.Length > 0 && cateId != "0")
                {
                    found = (cateId, cateName);
                    log?.Invoke($"类目推荐未命中，改用目标门店已有商品的平台类目「{cateName}」（{cateId}）。");
                    break;
                }
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        if (found.Id.Length == 0)
            log?.Invoke("目标门店没有可参考的商品，无法自动确定饿了么平台类目。");
        fallbackCategory = found;
        return found;
    }

    /// <summary>读取目标门店已有商品用到的平台类目（cateId+cateName）列表。</summary>
    public async Task<List<(string Id, string Name)>> ReadStoreCategoriesAsync()
    {
        // Same pattern as the fallback category: a quick check, then a second check under the gate
        // before building.
        if (storeCategories is not null) return storeCategories;
        await storeCategoryGate.WaitAsync();
        try
        {
            if (storeCategories is not null) return storeCategories;
            return await BuildStoreCategoriesAsync();
        }
        finally { storeCategoryGate.Release(); }
    }

    private async Task<List<(string Id, string Name)>> BuildStoreCategoriesAsync()
    {
        var list = new List<(string Id, string Name)>();
        // Like the fallback, this reads at most three pages, so categories used only by later
        // items are not seen.
        var items = await ReadItemsAsync(target, TargetSellerId, TargetStoreId, null, maxPages: 3);
        foreach (var raw in items)
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var cateId = ElemeMtop.TextAny(doc.RootElement, "cateId");
                var cateName = ElemeMtop.Text(doc.RootElement, "cateName");
                // Rows with no id, id 0 or no name are skipped, and each id is kept once in
                // first-seen order.
                if (cateId.Length == 0 || cateId == "0" || cateName.Length == 0) continue;
                if (!list.Any(entry => entry.Id == cateId)) list.Add((cateId, cateName));
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        // An empty list is cached like any other, so a store with no usable items is not read
        // again.
        storeCategories = list;
        return list;
    }

    /// <summary>按标题挑目标门店里最匹配的类目（宠物类目加分，可限定只要宠物类目）。</summary>
    public async Task<(string Id, string Path)> PickStoreCategoryAsync(string title, bool petOnly,
        Action<string>? log = null)
    {
        // The pool comes from the cached list, so the first call may read target items and later
        // calls do not.
        var pool = await ReadStoreCategoriesAsync();
        (string Id, string Name) best = ("", "");
        var bestScore = int.MinValue;
        foreach (var entry in pool)
        {
            var pet = CrossCopyHelpers.LooksPetCategory(entry.Name);
            if (petOnly && !pet) continue;
            // Score is the keyword score times three, plus two for a pet-looking name. Example:
            // keyword score 1 on a pet category gives 5 and beats keyword score 1 on a non-pet
            // category (3). The comparison is strict, so ties keep the earlier entry.
            var score = CrossCopyHelpers.KeywordScore(title, entry.Name) * 3 + (pet ? 2 : 0);
            if (score > bestScore) { bestScore = score; best = entry; }
        }
        // An empty pool, or a pool with nothing left after the petOnly filter, returns an empty
        // pair; the name is returned in the Path slot.
        if (best.Id.Length > 0)
            log?.Invoke($"改用目标门店在用的类目「{best.Name}」（{best.Id}）。");
        return best;
    }

    /// <summary>
    /// Tries the path arrays under data.data first, then a recursive search there, then a recursive
    /// search from the root. For both recursive results the leaf name is also used as the path.
    /// </summary>
    private static (string Id, string Path, string Leaf) ParseRecommend(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // 接口返回 data.data = [[一级..三级], [...], ...]。
            if (root.TryGetProperty("data", out var outer) && outer.ValueKind == JsonValueKind.Object
                && outer.TryGetProperty("data", out var data))
            {
                var leaf = FindLeafCategory(data);
                if (leaf is not null) return leaf.Value;
                // 没有路径数组时退回递归搜索（兼容字段名不同的返回）。
                var fallback = FindCategory(data, 0);
                if (fallback is not null) return (fallback.Value.Id, fallback.Value.Name, fallback.Value.Name);
            }
            // The root search also runs when data.data exists but holds nothing usable, and it can
            // pick up matching objects anywhere in the body.
            var direct = FindCategory(root, 0);
            return direct is null ? ("", "", "") : (direct.Value.Id, direct.Value.Name, direct.Value.Name);
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return ("", "", "");
    }

    /// <summary>从 [[类目对象...], ...] 里挑层级最深的一条路径，返回其末级类目与完整路径。</summary>
    private static (string Id, string Path, string Leaf)? FindLeafCategory(JsonElement element)
    {
        // A non-array returns null, which sends ParseRecommend to the recursive search.
        if (element.ValueKind != JsonValueKind.Array) return null;
        var bestDepth = 0;
        (string Id, string Path, string Leaf)? best = null;
        // Each inner array is one path ordered from the top level down. Nodes missing an id, with
        // id 0 or without a name are skipped, so depth counts only usable nodes and the last
        // usable node becomes the leaf.
        foreach (var level in element.EnumerateArray())
        {
            if (level.ValueKind != JsonValueKind.Array) continue;
            var depth = 0;
            var leaf = ("", "");
            var names = new List<string>();
            foreach (var node in level.EnumerateArray())
            {
                var cateId = CrossCopyHelpers.RawText(node, "categoryId", "cateId", "id");
                var cateName = CrossCopyHelpers.Text(node, "categoryName", "cateName", "name");
                if (cateId.Length == 0 || cateId == "0" || cateName.Length == 0) continue;
                leaf = (cateId, cateName);
                names.Add(cateName);
                depth++;
            }
            // Only a strictly deeper path replaces the best, so among equal depths the first wins.
            // Example: paths of two and three usable nodes give the three-node one, with path
            // "A/B/C" and leaf C.
            if (leaf.Item1.Length > 0 && depth > bestDepth)
            {
                bestDepth = depth;
                best = (leaf.Item1, string.Join('/', names), leaf.Item2);
            }
        }
        return best;
    }

    private static (string Id, string Name)? FindCategory(JsonElement element, int depth)
    {
        // Recursion stops below six levels, which bounds the search on deeply nested bodies.
        if (depth > 6) return null;
        if (element.ValueKind == JsonValueKind.Object)
        {
            // 类目推荐接口的返回键是「categoryId」，排在其他候选之前匹配。
            var cid = CrossCopyHelpers.RawText(element, "categoryId", "cateId", "category_id", "id", "value");
            var cname = CrossCopyHelpers.Text(element, "categoryName", "cateName", "category_name", "name", "text", "valueText", "label");
            // An object counts only when its id is not 0 and differs from its name; this rejects
            // pairs such as value and label that carry the same text.
            if (cid.Length > 0 && cid != "0" && cname.Length > 0 && !string.Equals(cid, cname, StringComparison.Ordinal))
                return (cid, cname);
        }
        // Otherwise children are searched depth-first in document order and the first hit is
        // returned; for an object that was not itself a match, its member values are searched.
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                var found = FindCategory(child, depth + 1);
                if (found is not null) return found;
            }
        }
        else if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var child in element.EnumerateObject())
            {
                var found = FindCategory(child.Value, depth + 1);
                if (found is not null) return found;
            }
        }
        return null;
    }

    // ------------------------------------------------------------------ 读取源商品

    public async Task<List<string>> ReadItemsAsync(MerchantBrowserView view, string sellerId,
        string storeId, Action<string>? log = null, int maxPages = 80)
    {
        // Rows come back as raw JSON text, and each consumer parses them again for the fields it
        // needs.
        var items = new List<string>();
        if (!IsValidStoreId(storeId))
        {
            log?.Invoke("饿了么门店 storeId 无效，未读取商品；请先完成门店初始化。");
            return items;
        }
        // With the default of 80 pages this reads at most 8000 rows.
        const int pageSize = 100;
        var page = 1;
        while (page <= maxPages)
        {
            // sellerId is sent as a string and storeIds as the JSON-quoted text "[id]" rather than
            // an array.
            var body = $"{{\"sellerId\":\"{sellerId}\",\"storeIds\":{JsonSerializer.Serialize("[" + storeId + "]")},\"pageNum\":{page},\"pageSize\":{pageSize}}}";
            var (ok, response, error) = await view.MtopAsync(PageQueryApi, body);
            // A failing page ends the paging but keeps the rows already read, so callers can
            // receive a partial list.
            if (!ok || !IsSuccess(response))
            {
                log?.Invoke($"读取源门店商品第 {page} 页失败：{error}{MessageOf(response)}");
                break;
            }
            var added = 0;
            try
            {
                using var doc = JsonDocument.Parse(response);
                if (doc.RootElement.TryGetProperty("data", out var outer)
                    && outer.TryGetProperty("data", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        items.Add(item.GetRawText());
                        added++;
                    }
                }
            }
            catch (Exception ex) { log?.Invoke("解析商品列表失败：" + ex.Message); break; }
            // Paging stops on a short page: 250 items end after page 3 with 50 rows, while exactly
            // 200 items need a third, empty request.
            if (added == 0 || added < pageSize) break;
            page++;
        }
        return items;
    }

    /// <summary>
    /// Public entry point that shares the same per-category cache as the workers.
    /// </summary>
    public Task<Dictionary<long, PropRule>> ReadPropRulesAsyncFor(string cateId)
        => ReadPropRulesAsync(cateId);

    private async Task<Dictionary<long, PropRule>> ReadPropRulesAsync(string cateId)
    {
        // An invalid target returns a new empty dictionary that is not cached.
        if (!IsValidStoreId(TargetStoreId)) return new Dictionary<long, PropRule>();
        lock (cacheGate) if (propRules.TryGetValue(cateId, out var cached)) return cached;
        // cateId is inserted unquoted, so it must be numeric text; hiddenProp is sent as true.
        var body = $"{{\"categoryId\":{cateId},\"sellerId\":\"{TargetSellerId}\",\"storeId\":\"{TargetStoreId}\",\"hiddenProp\":true}}";
        var (ok, response, _) = await target.MtopAsync(PropDetailApi, body);
        // A failed call returns an empty, uncached dictionary, so the same category is asked again
        // later.
        if (!ok || !IsSuccess(response)) return new Dictionary<long, PropRule>();
        var rules = new Dictionary<long, PropRule>();
        try
        {
            using var doc = JsonDocument.Parse(response);
            if (doc.RootElement.TryGetProperty("data", out var outer)
                && outer.TryGetProperty("data", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in arr.EnumerateArray())
                {
                    // Rows without a numeric propertyId, and properties marked disabled, are
                    // skipped.
                    if (!long.TryParse(ElemeMtop.TextAny(p, "propertyId"), out var pid)) continue;
                    if (p.TryGetProperty("disabledProp", out var disabled) && disabled.ValueKind == JsonValueKind.True) continue;
                    var rule = new PropRule
                    {
                        PropId = pid,
                        Name = ElemeMtop.Text(p, "propertyName"),
                        Required = p.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.True,
                        Input = p.TryGetProperty("inputProp", out var input) && input.ValueKind == JsonValueKind.True,
                    };
                    // The fallback value is read only when hasFallbackValue is true; an unparsable
                    // id becomes 0.
                    if (p.TryGetProperty("hasFallbackValue", out var fb) && fb.ValueKind == JsonValueKind.True)
                    {
                        rule.HasFallback = true;
                        rule.FallbackValueId = ParseLong(ElemeMtop.TextAny(p, "fallbackValueId"));
                        rule.FallbackValueText = ElemeMtop.Text(p, "fallbackValueText");
                    }
                    // Options keep only values with non-blank text, each id once. Values records
                    // every id, including those without text. The first value read becomes
                    // FirstValue; if its id does not parse, FirstValueId is 0, which callers treat
                    // as no first value.
                    if (p.TryGetProperty("propertyValues", out var values) && values.ValueKind == JsonValueKind.Array)
                    {
                        var first = true;
                        foreach (var v in values.EnumerateArray())
                        {
                            var vid = ParseLong(ElemeMtop.TextAny(v, "valueId"));
                            var vtext = ElemeMtop.Text(v, "valueData");
                            if (vtext.Length == 0) vtext = ElemeMtop.Text(v, "alias");
                            if (!string.IsNullOrWhiteSpace(vtext)
                                && !rule.Options.Exists(option => option.Id == vid))
                                rule.Options.Add((vid, vtext));
                            if (rule.Values.Add(vid) && first) { rule.FirstValueId = vid; rule.FirstValueText = vtext; first = false; }
                        }
                    }
                    // A repeated propertyId replaces the earlier rule.
                    rules[pid] = rule;
                }
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        // The cache entry is written even if parsing threw partway, so a partly read rule set is
        // reused.
        lock (cacheGate) propRules[cateId] = rules;
        return rules;
    }

    /// <summary>
    /// Unparsable text becomes 0, which callers treat as a missing id.
    /// </summary>
    private static long ParseLong(string value) => long.TryParse(value, out var v) ? v : 0;

    /// <summary>
    /// Numeric strings are parsed with the invariant culture and rewritten with up to four
    /// decimals, so "12.50" gives 12.5 and "3.14159" gives 3.1416. JSON numbers are copied as they
    /// are. A missing field, an unparsable string or any other kind yields the fallback.
    /// </summary>
    private static string NumberRaw(JsonElement element, string name, string fallback)
    {
        if (!element.TryGetProperty(name, out var v)) return fallback;
        return v.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d.ToString("0.####", CultureInfo.InvariantCulture) : fallback,
            JsonValueKind.Number => v.GetRawText(),
            _ => fallback,
        };
    }

    // ------------------------------------------------------------------ 代发布

    /// <summary>把一条源列表条目转成饿了么新建请求体。</summary>
    public string BuildCreatePayload(string itemRaw, Dictionary<string, string> categoryMap,
        Dictionary<long, PropRule> rules, string? barCodeOverride = null, string? outIdOverride = null)
    {
        // The row must be valid JSON; a parse error reaches the caller, where the worker records
        // it as a failure.
        using var doc = JsonDocument.Parse(itemRaw);
        var item = doc.RootElement;
        var title = ElemeMtop.Text(item, "title");
        // The source platform category id is sent unchanged, or 0 when missing.
        var cateId = ElemeMtop.TextAny(item, "cateId");
        if (cateId.Length == 0) cateId = "0";
        // A supplied barcode replaces the source one; RunAsync passes a fresh one on retries, so a
        // conflicting barcode is not sent twice.
        var barCode = barCodeOverride ?? ElemeMtop.Text(item, "barCode");
        if (string.IsNullOrWhiteSpace(barCode)) barCode = "wm" + Guid.NewGuid().ToString("N")[..10];
        // 源商品上架则走「保存并上架」(0)，否则走「只保存」(-2)。两者都真实入库。
        var status = ElemeMtop.TextAny(item, "status") == "0" ? "0" : "-2";

        var payload = new System.Text.StringBuilder("{");
        void Add(string name, string raw)
        {
            if (payload.Length > 1) payload.Append(',');
            payload.Append(JsonSerializer.Serialize(name)).Append(':').Append(raw);
        }
        Add("sceneType", "\"newHandFormPc\"");
        Add("sellerId", JsonSerializer.Serialize(TargetSellerId));
        Add("storeId", TargetStoreId);
        Add("title", JsonSerializer.Serialize(title));
        Add("barCode", JsonSerializer.Serialize(barCode));
        // A missing price and quantity both default to 1, unlike BuildCreatePayloadFromFields,
        // which uses 0 for quantity; weight defaults to 1 before normalising.
        Add("price", NumberRaw(item, "price", "1"));
        Add("quantity", NumberRaw(item, "quantity", "1"));
        Add("itemWeight", CrossCopyHelpers.NormalizeItemWeightRaw(NumberRaw(item, "itemWeight", "1")));
        Add("status", status);
        Add("isWeight", "false");
        Add("packageFlag", "false");
        Add("singleFlag", "false");
        Add("cateId", cateId);
        var propValues = BuildProps(item, rules);
        Add("itemPropValues", propValues);

        var images = BuildImages(item);
        // BuildImages returns "[]" when nothing is usable, so a length above 2 means at least one
        // image.
        if (images.Length > 2) Add("images", images);
        var description = ElemeMtop.Text(item, "description");
        if (description.Length > 0) Add("description", JsonSerializer.Serialize(description));

        // 店内分类：源分类在对应表里有目标分类就带上
        var sourceCategoryId = ElemeMtop.TextAny(item, "customCategoryId");
        // The source custom category comes from customCategoryId, or else from the first entry of
        // customCategoryList.
        if (sourceCategoryId.Length == 0
            && item.TryGetProperty("customCategoryList", out var cl)
            && cl.ValueKind == JsonValueKind.Array && cl.GetArrayLength() > 0)
            sourceCategoryId = ElemeMtop.TextAny(cl[0], "customCategoryId");
        // The field is added only when the source id is in the map and maps to a non-empty target
        // id; otherwise the item is written without a custom category.
        if (sourceCategoryId.Length > 0
            && categoryMap.TryGetValue(sourceCategoryId, out var targetCategoryId)
            && targetCategoryId.Length > 0)
            Add("customCategoryList", "[{\"customCategoryId\":" + targetCategoryId + "}]");

        // 货架号：列表行没有时取规格里的；自定义ID（outId）默认由货架号生成，门店内必须唯一。
        var shelfNo = ElemeMtop.Text(item, "shelvesNum");
        // The shelf number is copied to the target as well as feeding outId.
        if (shelfNo.Length == 0) shelfNo = ReadSkuShelfNo(item);
        if (shelfNo.Length > 0) Add("shelvesNum", JsonSerializer.Serialize(shelfNo));
        // A non-blank override replaces the shelf-derived outId; RunAsync passes it after a custom
        // ID conflict.
        var outId = string.IsNullOrWhiteSpace(outIdOverride)
            ? CrossCopyHelpers.OutIdForShelfNo(shelfNo) : outIdOverride.Trim();
        if (outId.Length > 0) Add("outId", JsonSerializer.Serialize(outId));
        payload.Append('}');
        return payload.ToString();
    }

    /// <summary>列表行没有货架号时，从规格列表里取第一个非空货架号。</summary>
    private static string ReadSkuShelfNo(JsonElement item)
    {
        // itemSkuList is checked before productSkuList, and the first non-empty shelf number wins.
        foreach (var key in new[] { "itemSkuList", "productSkuList" })
            if (item.TryGetProperty(key, out var skus) && skus.ValueKind == JsonValueKind.Array)
                foreach (var sku in skus.EnumerateArray())
                {
                    var no = ElemeMtop.Text(sku, "shelvesNum");
                    if (no.Length > 0) return no;
                }
        return "";
    }

    private static string BuildImages(JsonElement item)
    {
        // Source isMaster flags are kept as they are, rows without a url are skipped, and copying
        // stops after eight images.
        if (!item.TryGetProperty("images", out var arr) || arr.ValueKind != JsonValueKind.Array) return "[]";
        var sb = new System.Text.StringBuilder("[");
        var count = 0;
        foreach (var img in arr.EnumerateArray())
        {
            var url = ElemeMtop.Text(img, "url");
            if (url.Length == 0) continue;
            var master = img.TryGetProperty("isMaster", out var m) && m.ValueKind == JsonValueKind.True;
            if (count > 0) sb.Append(',');
            sb.Append("{\"url\":").Append(JsonSerializer.Serialize(url))
              .Append(",\"isMaster\":").Append(master ? "true" : "false").Append('}');
            count++;
            if (count >= 8) break;
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>按源属性生成提交参数，并补齐新类目必填但源商品没有的属性（兜底或首项）。</summary>
    private static string BuildProps(JsonElement item, Dictionary<long, PropRule>? rules)
    {
        // Works in two passes: first the source item's own property values, filtered and repaired
        // against the category rules, then each required rule the source did not mention.
        var final = new List<(long PropId, string PropText, long ValueId, string ValueText, bool Input)>();
        var seen = new HashSet<long>();
        if (item.TryGetProperty("itemPropValues", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in arr.EnumerateArray())
            {
                var pid = ParseLong(ElemeMtop.TextAny(p, "propId"));
                // Entries without a numeric propId, or with an id already seen, are dropped; ids
                // in seen are not revisited in the second pass, even when the first pass added
                // nothing for them.
                if (pid == 0 || !seen.Add(pid)) continue;
                var propText = ElemeMtop.Text(p, "propText");
                var valueId = ParseLong(ElemeMtop.TextAny(p, "valueId"));
                var valueText = ElemeMtop.Text(p, "valueText");
                var input = p.TryGetProperty("inputValue", out var iv) && iv.ValueKind == JsonValueKind.True;

                if (rules is not null)
                {
                    // With rules, source properties that the target category does not list are
                    // dropped.
                    if (!rules.TryGetValue(pid, out var rule)) continue;
                    if (rule.Input)
                    {
                        // The text comes from valueText; failing that, from structValueText text
                        // plus unit, so 500 and g give 500g; failing that, from the rule's first
                        // value, or 1.
                        var text = valueText;
                        if (text.Length == 0 && p.TryGetProperty("structValueText", out var sv)
                            && sv.ValueKind == JsonValueKind.Object)
                            text = ElemeMtop.Text(sv, "text") + ElemeMtop.Text(sv, "unit");
                        if (text.Length == 0) text = rule.FirstValueText.Length > 0 ? rule.FirstValueText : "1";
                        final.Add((pid, rule.Name.Length > 0 ? rule.Name : propText, -1, text, true));
                    }
                    else
                    {
                        // A source value id is kept when it is positive and the rule either lists
                        // no values or lists this id. Otherwise the fallback value is used, then
                        // the first value; if neither applies, the property is left out. An empty
                        // source text is replaced by the rule name.
                        if (valueId > 0 && (rule.Values.Count == 0 || rule.Values.Contains(valueId)))
                            final.Add((pid, rule.Name.Length > 0 ? rule.Name : propText, valueId,
                                       valueText.Length > 0 ? valueText : rule.Name, false));
                        else if (rule.HasFallback)
                            final.Add((pid, rule.Name.Length > 0 ? rule.Name : propText,
                                       rule.FallbackValueId, rule.FallbackValueText, false));
                        else if (rule.FirstValueId != 0)
                            final.Add((pid, rule.Name.Length > 0 ? rule.Name : propText,
                                       rule.FirstValueId, rule.FirstValueText, false));
                    }
                }
                else
                {
                    // Without rules, source entries pass through as they are, except that input
                    // entries get valueId -1.
                    final.Add((pid, propText, input ? -1 : valueId, valueText, input));
                }
            }
        }
        // The second pass covers required rules only; optional properties missing from the source
        // stay out.
        if (rules is not null)
        {
            foreach (var rule in rules.Values)
            {
                if (!rule.Required || seen.Contains(rule.PropId)) continue;
                if (rule.Input)
                    final.Add((rule.PropId, rule.Name, -1,
                               rule.FirstValueText.Length > 0 ? rule.FirstValueText : "1", true));
                else if (rule.HasFallback)
                    final.Add((rule.PropId, rule.Name, rule.FallbackValueId, rule.FallbackValueText, false));
                else if (rule.FirstValueId != 0)
                    final.Add((rule.PropId, rule.Name, rule.FirstValueId, rule.FirstValueText, false));
            }
        }
        var sb = new System.Text.StringBuilder("[");
        for (var i = 0; i < final.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var x = final[i];
            sb.Append("{\"propId\":").Append(x.PropId)
              .Append(",\"propText\":").Append(JsonSerializer.Serialize(x.PropText))
              .Append(",\"valueId\":").Append(x.ValueId)
              .Append(",\"valueText\":").Append(JsonSerializer.Serialize(x.ValueText))
              .Append(",\"showImage\":false,\"images\":[]}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>饿了么临时繁忙（如「当前用户繁忙，请重试」），可以稍后重试。</summary>
    private static bool LooksTransientBusy(string message)
        => CopyCommon.LooksTransientBusy(message);

    /// <summary>平台以「自定义ID已存在」之类的身份冲突拒绝写入。</summary>
    private static bool LooksIdentityConflict(string message)
        => CrossCopyHelpers.LooksIdentityConflict(message);

    /// <summary>创建单个商品。"itemAddDTO" 是一个 JSON 字符串值。成功返回空串，否则返回失败原因。</summary>
    public async Task<string> CreateItemAsync(string payload, Action<string>? log = null)
    {
        // The whole payload is escaped once more so that it travels as a string value inside the
        // outer object.
        var body = "{\"itemAddDTO\":" + JsonSerializer.Serialize(payload) + "}";

        // 平台临时繁忙按退避重试。
        var attempt = 1;
        while (true)
        {
            // Each attempt also carries the transport's own two retries. The ok flag is not
            // checked; only the ret text decides.
            var (ok, response, error) = await target.MtopAsync(ItemCreateApi, body, retries: 2);

            // 开发诊断（NORVETRA_ELEME_DUMP=1）：把发出的请求体落盘，供数据契约核查。
            if (Environment.GetEnvironmentVariable("NORVETRA_ELEME_DUMP") == "1")
            {
                // Each request body is appended to one file in the temp folder when the variable
                // equals "1"; a write error is logged and ignored.
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "norvetra-elecopy-raw.txt"), body + "\r\n"); }
                catch (Exception ex) { AppLog.WriteIgnored(ex); }
            }

            // An empty return means success; callers test for the empty string.
            if (IsSuccess(response)) return "";
            var description = Describe(response);
            // The description is returned when it looks like a duplicate, when the attempt count
            // reached the shared maximum, or when it is not a busy message; only busy replies
            // loop. If the maximum were three, three busy replies in a row would return the third
            // description after two backoffs.
            if (CrossCopyHelpers.LooksDuplicate(description) || attempt >= CopyCommon.MaxItemAttempts || !LooksTransientBusy(description))
                return description;
            // Incremented atomically because every worker shares this service instance.
            System.Threading.Interlocked.Increment(ref TransientRetries);
            log?.Invoke($"饿了么临时繁忙（{description}），第 {attempt} 次自动重试…");
            // The backoff ignores the run's token, so a stop request takes effect only after the
            // wait.
            await CopyCommon.BackoffAsync(attempt, CancellationToken.None);
            attempt++;
        }
    }

    /// <summary>
    /// Copies the given raw rows into the target store and returns counts, failures and notes. In a
    /// dry run payloads are built but not sent, and each row counts as skipped. Workers call report
    /// and log themselves, so both may be called from several tasks at once.
    /// </summary>
    public async Task<ElemeCopyReport> RunAsync(IReadOnlyList<string> items, bool dryRun,
        Action<ElemeCopyProgress> report, CancellationToken token, Action<string>? log = null)
    {
        // Total is the count before any limit trims the list, so Processed can end below Total.
        var result = new ElemeCopyReport { Total = items.Count };
        if (!IsValidStoreId(SourceStoreId) || !IsValidStoreId(TargetStoreId))
        {
            // The source store is checked first, so when both ids are invalid the message names
            // the source.
            result.StopReason = !IsValidStoreId(SourceStoreId)
                ? "饿了么源门店尚未完成开店初始化（storeId 无效），已停止复制。"
                : "饿了么目标门店尚未完成开店初始化（storeId 无效），已停止复制。";
            LastError = result.StopReason;
            log?.Invoke(result.StopReason);
            return result;
        }
        log?.Invoke("正在读取源门店店内分类…");
        // Category alignment also runs in dry runs, so missing categories are created in the
        // target even then.
        var categoryMap = await EnsureCategoriesAsync(log);
        log?.Invoke(categoryMap.Count == 0
            ? "源门店没有店内分类，商品将以“未分类”写入。"
            : $"分类对应完成，共 {categoryMap.Count} 个分类可用。");

        // 目标门店已有商品一次性读入：写入前先比对，已有的直接跳过。
        var targetTitles = new HashSet<string>(StringComparer.Ordinal);
        // Guards targetTitles, which the workers add to while claiming titles.
        var targetGate = new object();
        // Target titles are read only for real runs with duplicate skipping on; otherwise the set
        // stays empty.
        if (!dryRun && SkipTargetDuplicates)
        {
            log?.Invoke("正在读取饿了么目标门店已有商品（判重只看目标门店）…");
            try
            {
                // Titles are trimmed before they are stored, and rows that fail to parse are
                // ignored one by one.
                foreach (var raw in await ReadItemsAsync(target, TargetSellerId, TargetStoreId, log, maxPages: 80))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(raw);
                        var title = ElemeMtop.Text(doc.RootElement, "title").Trim();
                        if (title.Length > 0) targetTitles.Add(title);
                    }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                log?.Invoke($"目标门店现有 {targetTitles.Count} 个商品："
                          + "目标门店没有的商品照常写入，其他店铺有没有同款都不影响。");
            }
            catch (Exception ex)
            {
                log?.Invoke("读取目标门店商品清单失败（不做跳过，照常复制）：" + ex.Message);
            }
        }

        // 单次运行上限：从运行环境变量 NORVETRA_ELEME_COPY_LIMIT 读取（正整数），不填则不限。
        var limit = int.TryParse(Environment.GetEnvironmentVariable("NORVETRA_ELEME_COPY_LIMIT"), out var lim) && lim > 0
            ? lim : int.MaxValue;
        // The limit comes from NORVETRA_ELEME_COPY_LIMIT and must be a positive integer; anything
        // else means no limit. It is applied after the target titles are read, so skipped items
        // still count toward the cap.
        if (items.Count > limit)
        {
            // StopReason is set here in advance; a later manual stop does not overwrite it.
            items = items.Take(limit).ToList();
            result.StopReason = $"已按上限复制 {limit} 个商品";
        }

        // 并发通道：各通道依次领取下一个商品处理。
        var workers = CopyCommon.ResolveWorkers(items.Count);
        // 诊断开关：首次提交就换新条码
        var forceNew = Environment.GetEnvironmentVariable("NORVETRA_ELEME_FORCE_NEW") == "1";
        // When set, every first-attempt payload is written to the log before it is sent.
        var dumpPayload = Environment.GetEnvironmentVariable("NORVETRA_ELEME_DUMP") == "1";
        // Guards the report counters, the failure list and the note set shared by the workers.
        var stateGate = new object();
        // Starts at -1 so the first atomic increment hands out position 0.
        var nextPosition = -1;
        // Running count of finished items; each progress report takes the next value as its index.
        var finished = 0;
        // Counts multi-spec rows as they are read, including rows later skipped or failed.
        var skippedSku = 0;
        var shelfCopied = 0;

        // Handles one row from start to finish. Each path ends in one progress report, sent
        // directly or through Fail; an exception escaping from here is turned into a failure by
        // the worker, except cancellation.
        async Task HandleOne(int position)
        {
            var raw = items[position];
            var title = "";
            var itemId = "";
            var sourceCate = "";
            var shelfNo = "";
            try
            {
                // A row that fails to parse leaves every field empty, so it fails below as missing
                // a platform category.
                using var doc = JsonDocument.Parse(raw);
                title = ElemeMtop.Text(doc.RootElement, "title");
                itemId = ElemeMtop.TextAny(doc.RootElement, "itemId");
                sourceCate = ElemeMtop.TextAny(doc.RootElement, "cateId");
                // 多规格商品只按默认规格（主价格/库存）复刻，并在结果里提醒。
                if (doc.RootElement.TryGetProperty("hasSku", out var hasSku)
                    && hasSku.ValueKind == JsonValueKind.True)
                    Interlocked.Increment(ref skippedSku);
                // 货架号：列表行的 shelvesNum；没有时取规格里的。
                shelfNo = ElemeMtop.Text(doc.RootElement, "shelvesNum");
                if (shelfNo.Length == 0) shelfNo = ReadSkuShelfNo(doc.RootElement);
                if (shelfNo.Length > 0) Interlocked.Increment(ref shelfCopied);
            }
            catch (Exception inner) { AppLog.WriteIgnored(inner); }

            // The platform category is required because property rules are read by it.
            if (sourceCate.Length == 0)
            {
                Fail(itemId, title, "缺少平台类目");
                return;
            }
            // The title goes into the shared set when it is claimed, before the item is written,
            // so even if this row fails, later rows with the same title in this run are skipped.
            if (!ClaimTitle(title))
            {
                lock (stateGate) result.Skipped++;
                Note("目标门店已有同名商品时不再重复创建，改为跳过");
                report(new ElemeCopyProgress(Interlocked.Increment(ref finished), items.Count,
                    title, "跳过", "目标门店已存在同款商品，已跳过（不重复创建）"));
                return;
            }
            // The source platform category id is used directly to read the target's property
            // rules.
            var rules = await ReadPropRulesAsync(sourceCate);
            // 自定义ID或条码被平台占用时，换新值重新提交。
            var payload = forceNew
                ? BuildCreatePayload(raw, categoryMap, rules, "wm" + Guid.NewGuid().ToString("N")[..10])
                : BuildCreatePayload(raw, categoryMap, rules);
            // The dry-run check comes after payload building, so rule reads and payload errors
            // still show up in a dry run.
            if (dryRun)
            {
                lock (stateGate) result.Skipped++;
                report(new ElemeCopyProgress(Interlocked.Increment(ref finished), items.Count,
                    title, "dryrun", "试运行：仅生成参数未提交"));
                return;
            }
            if (dumpPayload) log?.Invoke("elecopy.payload=" + payload);
            var response = "";
            var outIdRetries = 0;
            var barCodeRetries = 0;
            var overrideOutId = "";
            // The first attempt sends the prepared payload. Every later attempt rebuilds it with a
            // fresh barcode and the current outId override, which stays empty until a custom ID
            // conflict sets it.
            for (int attempt = 1; ; attempt++)
            {
                var submit = attempt == 1
                    ? payload
                    : BuildCreatePayload(raw, categoryMap, rules,
                        "wm" + Guid.NewGuid().ToString("N")[..10], overrideOutId);
                // CreateItemAsync has already retried busy replies, so what comes back here is
                // either empty or a final rejection.
                response = await CreateItemAsync(submit, log);
                if (response.Length == 0)
                {
                    lock (stateGate) result.Succeeded++;
                    // A first-attempt success reports no message; later successes explain which
                    // value was replaced.
                    if (attempt == 1) report(new ElemeCopyProgress(Interlocked.Increment(ref finished), items.Count, title, "success", ""));
                    else
                    {
                        var why = overrideOutId.Length > 0
                            ? $"平台提示自定义ID「{shelfNo}」已被占用，已自动改用「{overrideOutId}」写入（前缀仍是货架号）"
                            : "平台提示条码重复，已自动换新条码后写入（自定义ID=货架号保持不变）";
                        Note(overrideOutId.Length > 0
                            ? "自定义ID被平台占用时会自动改成「货架号-1~999 随机数」重试，前缀保持与货架号相同" +
                              "（判重只看目标门店）"
                            : "平台提示条码占用时会自动换新条码重试，自定义ID默认等于货架号" +
                              "（判重只看目标门店）");
                        report(new ElemeCopyProgress(Interlocked.Increment(ref finished), items.Count,
                            title, "success", why));
                    }
                    return;
                }
                // Custom ID conflicts are checked before identity conflicts, so a reply that
                // matches both is treated as a custom ID conflict.
                if (CrossCopyHelpers.BlamesOutId(response))
                {
                    // 有货架号时改用「货架号 + 随机数字后缀」作自定义ID重试。
                    if (shelfNo.Length > 0 && outIdRetries < 3)
                    {
                        // Up to three new suffixed ids are tried, and only when there is a shelf
                        // number to use as the prefix.
                        outIdRetries++;
                        overrideOutId = CrossCopyHelpers.BuildOutIdWithRandomSuffix(shelfNo);
                        AppLog.Write($"平台提示自定义ID被占用，改用「{overrideOutId}」重试：{title}｜{response}");
                        continue;
                    }
                    Note("自定义ID被平台占用时会自动加「-1~999 随机数字」后缀重试，仍失败才记失败");
                    Fail(itemId, title, shelfNo.Length > 0
                        ? $"平台提示自定义ID「{shelfNo}」已被占用，已自动改用「{shelfNo}-随机数」重试 {outIdRetries} 次仍被拒绝：{response}"
                        : "平台提示自定义ID被占用：" + response);
                    return;
                }
                if (CrossCopyHelpers.LooksIdentityConflict(response))
                {
                    // 换新条码重新提交。
                    if (barCodeRetries < 2)
                    {
                        // Up to two barcode retries. Because the two counters are separate, one
                        // row can be submitted at most six times here (1 + 3 + 2), each submission
                        // possibly retried inside CreateItemAsync.
                        barCodeRetries++;
                        continue;
                    }
                    Note("平台提示条码占用时会自动换新条码重试，仍失败才记失败；自定义ID默认等于货架号");
                    Fail(itemId, title, "已自动换新条码重试仍被平台拒绝：" + response);
                    return;
                }
                // Any other rejection fails the row at once, without retrying.
                Fail(itemId, title, response);
                return;
            }
        }

        // Returns true in dry runs, when skipping is off, or for an empty title. Otherwise
        // HashSet.Add under targetGate returns false when the title is already known from the
        // target or from an earlier row.
        bool ClaimTitle(string title)
        {
            if (dryRun || !SkipTargetDuplicates || title.Length == 0) return true;
            lock (targetGate) return targetTitles.Add(title);
        }

        // Records a note under stateGate; the set keeps each distinct text once.
        void Note(string note)
        {
            lock (stateGate) result.NoteChanges.Add(note);
        }

        // Adds the failure under stateGate but sends the progress report outside the lock, so
        // report never runs while the lock is held.
        void Fail(string itemId, string title, string message)
        {
            lock (stateGate)
            {
                result.Failed++;
                result.Failures.Add(new ElemeCopyOutcome(itemId, title, "失败", message));
            }
            report(new ElemeCopyProgress(Interlocked.Increment(ref finished), items.Count, title, "failure", message));
        }

        // Each worker takes the next position atomically until the list runs out. Cancellation is
        // checked only between items, so an item already in progress finishes.
        async Task Worker()
        {
            while (true)
            {
                var position = Interlocked.Increment(ref nextPosition);
                if (position >= items.Count) break;
                if (token.IsCancellationRequested)
                    lock (stateGate) { if (result.StopReason.Length == 0) result.StopReason = "已手动停止"; return; }
                // Any other exception becomes a failure named by the row's one-based position,
                // because the title may be unknown at that point.
                try { await HandleOne(position); }
                catch (OperationCanceledException) { lock (stateGate) { if (result.StopReason.Length == 0) result.StopReason = "已手动停止"; break; } }
                catch (Exception ex) { Fail("", $"第 {position + 1} 个商品", ex.Message); }
            }
        }

        // Workers are started even for an empty list; they exit at once because position 0 is
        // already past the end.
        if (items.Count > 0) log?.Invoke($"开始复制：共 {items.Count} 个商品，并发 {workers} 个通道。");
        var tasks = new Task[workers];
        for (var w = 0; w < workers; w++) tasks[w] = Worker();
        await Task.WhenAll(tasks);
        // Note lines are built only after every worker has finished, one line per distinct note
        // text.
        foreach (var group in result.NoteChanges.GroupBy(note => note, StringComparer.Ordinal))
            result.Notes.Add(group.Key + "：" + group.Count() + " 个");
        // Multi-spec rows are reported even when they were later skipped or failed.
        if (skippedSku > 0)
            result.Notes.Add($"其中 {skippedSku} 个商品在原门店是多规格商品，已按单规格（主价格/库存）复制。");
        // The shelf note is left out of dry runs, since nothing was written.
        if (!dryRun && shelfCopied > 0)
            result.Notes.Add($"其中 {shelfCopied} 个商品带货架号，已一并复制。");
        // TransientRetries belongs to the instance, so this total also includes retries from
        // earlier runs on the same service.
        if (TransientRetries > 0)
            result.Notes.Add($"其中 {TransientRetries} 次写入遇到饿了么临时繁忙，已自动重试。");
        return result;
    }

    /// <summary>
    /// Sends an item update with status -1 for the given ids through the target session; returns
    /// true only when the transport succeeds and ret starts with SUCCESS.
    /// </summary>
    public async Task<bool> DeleteItemAsync(string sellerId, string storeId, string itemId)
    {
        var body = "{\"itemEditDTO\":" + JsonSerializer.Serialize(
            $"{{\"itemId\":\"{itemId}\",\"sellerId\":\"{sellerId}\",\"storeId\":\"{storeId}\",\"fromChannel\":\"ITEM_EDIT\",\"status\":-1}}") + "}";
        var (ok, response, _) = await target.MtopAsync(ItemUpdateApi, body, retries: 2);
        return ok && IsSuccess(response);
    }

    /// <summary>由字段直接生成新建请求体时用的商品字段。</summary>
    public sealed record ElemeCreateFields(
        string Title, string PriceRaw, string QuantityRaw, string CateId, string CustomCategoryId,
        string BarCode, string Description, string StatusValue, IReadOnlyList<string> ImageUrls,
        string WeightRaw, string SpecRaw = "", string ShelfNo = "",
        string OutIdOverride = "",
        IReadOnlyDictionary<string, List<string>>? SourceAttributes = null,
        string SourceCategoryName = "");

    /// <summary>一条商品参数规则（对应饿了么类目属性详情的一项）。</summary>
    public sealed class PropRule
    {
        /// <summary>
        /// Platform property id; it is also the key of the rules dictionary and the propId sent in
        /// payloads.
        /// </summary>
        public long PropId;
        public string Name = "";
        /// <summary>
        /// True only when the required flag is literally true; it enables the generic, first-value
        /// and second-pass fills.
        /// </summary>
        public bool Required;
        /// <summary>
        /// Input properties are sent as free text with valueId -1 instead of a chosen option.
        /// </summary>
        public bool Input;
        /// <summary>
        /// Set only when hasFallbackValue is true; the fallback id is 0 when it does not parse.
        /// </summary>
        public bool HasFallback;
        public long FallbackValueId;
        public string FallbackValueText = "";
        /// <summary>
        /// First value read for the property; 0 means there is none, or its id did not parse, and
        /// callers then skip it.
        /// </summary>
        public long FirstValueId;
        public string FirstValueText = "";
        /// <summary>
        /// Every value id the platform lists, including values without text; BuildProps accepts a
        /// source value id only when it is in this set, or when the set is empty.
        /// </summary>
        public readonly HashSet<long> Values = new();
        /// <summary>
        /// Value ids paired with non-blank text, each id once; these are the only candidates the
        /// matching helpers return.
        /// </summary>
        public readonly List<(long Id, string Text)> Options = new();
    }
}

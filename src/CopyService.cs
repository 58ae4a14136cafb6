/*
 * Copies products from one merchant store to another by running JavaScript inside two embedded
 * back-office pages, one logged into the source store and one into the target. Each script is
 * wrapped by Wrap, gets its arguments from a window global set in the same evaluation, and reports
 * a JSON object that the C# side parses; an empty reply is treated as a timeout. RunAsync drives a
 * batch: it can load the target's product names for duplicate skipping, prefetches source reads,
 * and lets several workers read each product as base64 and hand it to WriteModelAsync.
 * WriteModelAsync stages that payload in page globals before the write script validates and saves
 * it. Helpers around this probe page readiness, read store identity and tag trees, create missing
 * tags in the target, and match stores by name.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norvetra;

/// <summary>从源店读取商品、批量写入目标店，两边各用一个门店后台页面。</summary>
public sealed class CopyService
{
    /// <summary>源店后台页面。</summary>
    public MerchantBrowserView SourceView { get; }

    /// <summary>目标店后台页面。</summary>
    public MerchantBrowserView TargetView { get; }

    /// <summary>
    /// Both views are kept for the life of the service. Product reads, source identity and source
    /// tags run in SourceView. Writes, tag creation, name lists, existence checks and the store
    /// product listing run in TargetView.
    /// </summary>
    public CopyService(MerchantBrowserView sourceSession, MerchantBrowserView targetSession)
    {
        // The constructor does not check for null, and it does not navigate or probe. Readiness is
        // left to PreflightAsync or the Wait methods.
        SourceView = sourceSession;
        TargetView = targetSession;
    }

    /// <summary>源店分类名称到目标店分类 ID 的映射。</summary>
    public IReadOnlyDictionary<string, string>? TagMap { get; set; }

    /// <summary>映射里没有的分类改挂到这个分类；留空则挂到目标店第一个分类。</summary>
    public string FallbackTagId { get; set; } = "";

    /// <summary>
    /// FallbackTagName is sent next to FallbackTagId in the write arguments. When it is empty, the
    /// write script uses the name of the first target tag it reads, and the legacy path falls back
    /// to a fixed default label in its note.
    /// </summary>
    public string FallbackTagName { get; set; } = "";

    /// <summary>
    /// 跨门店复制时是否跳过目标店已有的同名商品（按名称精确匹配）。
    /// 目标店已有的商品绝不会动；关闭后若目标店存在同名商品，接口会新建第二个，请谨慎。
    /// </summary>
    public bool SkipTargetDuplicates { get; set; } = true;

    /// <summary>
    /// This semaphore lets only one post-save existence search run in the target page at a time.
    /// Without it, concurrent workers rechecking after a tag error could each start one.
    /// </summary>
    private readonly SemaphoreSlim targetProductCheck = new(1, 1);

    /// <summary>每次写入递增，让每次写入在页面全局里拿到独立的分片变量名。</summary>
    private int writeSlot;

    /// <summary>
    /// This is the number of base64 characters per push statement in WriteModelAsync. A
    /// 250,000-character payload becomes three pushes of 100,000, 100,000 and 50,000 characters.
    /// </summary>
    private const int PayloadChunkSize = 100_000;

    /// <summary>
    /// ShouldAbortForModuleFailures reads this limit. With 6, a run whose first six outcomes are
    /// all module-unready failures stops. One earlier success, or one failure of another kind,
    /// keeps the run going.
    /// </summary>
    private const int ModuleFailureAbortThreshold = 6;

    /// <summary>新建商品页地址（门店后台侧栏“新建商品”用的那一条）。</summary>
    public static string AddPageUrl(string poiId)
        => "https://shangoue.meituan.com/reuse/sc/product/page/detail-v2/editNew?wmPoiId=" + poiId + "&mode=create";

    /// <summary>编品工作台会自己跳转成这些地址之一；都算准备好了。</summary>
    public static string[] WorkbenchMarkers(string poiId)
        => new[]
        {
            "/reuse/sc/product/page/detail-v2/editNew?wmPoiId=" + poiId + "&mode=create",
            "/reuse/sc/product/page/detail-v2/addNew?wmPoiId=" + poiId,
            "/reuse/sc/product/page/detail/add?wmPoiId=" + poiId,
        };

    /// <summary>
    /// 打开编品工作台新建商品（写入链路需要这个页面提供的模型接口）。
    /// </summary>
    public static async Task<bool> OpenWorkbenchAsync(MerchantBrowserView view, string poiId,
        CancellationToken cancel = default, Action<int>? waited = null, int maxSeconds = 90)
        => await view.NavigateReadyAsync(AddPageUrl(poiId), maxSeconds, false, cancel, waited,
            WorkbenchMarkers(poiId));

    /// <summary>
    /// 重新打开编品工作台（强制重新加载，丢掉挂错店或跑偏的编辑会话）。
    /// </summary>
    public static async Task<bool> ReloadWorkbenchAsync(MerchantBrowserView view, string poiId,
        CancellationToken cancel = default, Action<int>? waited = null, int maxSeconds = 90)
        => await view.NavigateReadyAsync(AddPageUrl(poiId), maxSeconds, true, cancel, waited,
            WorkbenchMarkers(poiId));

    /// <summary>复制前先确认两边页面的模型接口都已就绪（每边最多等待 budgetMs）。</summary>
    public async Task<CopyPreflightResult> PreflightAsync(int budgetMs = 12000)
    {
        // The two probes run one after the other, not in parallel. Worst case is about 2 ×
        // (budgetMs + 20 s) of host waiting, which is 64 s with the default 12,000 ms budget.
        var sourceReady = await ProbeModelAsync(SourceView, budgetMs);
        // The target is probed even when the source probe failed, so the result always reports
        // both sides.
        var targetReady = await ProbeModelAsync(TargetView, budgetMs);
        return new CopyPreflightResult(sourceReady, targetReady, budgetMs);
    }

    /// <summary>
    /// This runs the same probe as the source half of PreflightAsync, with a 20 s default budget
    /// instead of 12 s.
    /// </summary>
    public Task<bool> WaitForSourceModelAsync(int budgetMs = 20000)
        => ProbeModelAsync(SourceView, budgetMs);

    /// <summary>
    /// This is the target counterpart of WaitForSourceModelAsync, with the same 20 s default
    /// budget.
    /// </summary>
    public Task<bool> WaitForTargetModelAsync(int budgetMs = 20000)
        => ProbeModelAsync(TargetView, budgetMs);

    /// <summary>
    /// ProbeModelAsync passes budgetMs into the page and runs ModelProbeScript. That script polls
    /// every 500 ms until the webpack runtime and either an HTTP client or the model API appear.
    /// The host waits 20 s longer than the script's own budget, so the script's verdict normally
    /// arrives before the host gives up.
    /// </summary>
    private static async Task<bool> ProbeModelAsync(MerchantBrowserView view, int budgetMs)
    {
        // budgetMs is an int and is concatenated directly into the script, so it is embedded as a
        // plain numeric literal.
        var text = await view.RunTaskScriptAsync(
            "window.__mbArgs = { budgetMs: " + budgetMs + " };\n" + ModelProbeScript,
            budgetMs + 20_000);
        // An empty reply means the host stopped waiting. That counts as not ready, never as an
        // error.
        if (text.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Only a JSON literal true in ok counts as ready. A string "true", a missing property
            // or a false verdict all return false.
            return doc.RootElement.TryGetProperty("ok", out var value)
                   && value.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // Malformed JSON from the page also means not ready, rather than an exception for the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// 批量复制中途出现的就绪异常：连续几个商品都是模块未就绪且全圈没成功到过商品时，
    /// 页面已经失效，再硬跑也只会刷出一长串失败。
    /// </summary>
    public static bool ShouldAbortForModuleFailures(int moduleFailures, int failed, int succeeded)
        => moduleFailures >= ModuleFailureAbortThreshold && succeeded == 0 && failed == moduleFailures;

    /// <summary>
    /// This matches substrings of the unready messages written by the read and write scripts, such
    /// as the one for a missing page runtime and the one for a missing read method. RecordFailure
    /// counts these toward the abort rule. The label prefix WriteModelAsync adds does not stop the
    /// match.
    /// </summary>
    public static bool IsModuleUnreadyMessage(string? message)
        => !string.IsNullOrEmpty(message)
           && (message!.Contains("模块未就绪") || message.Contains("商品模块缺少读取方法"));

    /// <summary>
    /// This is an ordinal substring test for the platform text saying none of the tags exist.
    /// WriteModelAsync uses it to decide whether a failed save should be rechecked by searching the
    /// target store.
    /// </summary>
    public static bool IsTargetTagMissingMessage(string? message)
        => !string.IsNullOrEmpty(message)
           && message!.Contains("标签均不存在", StringComparison.Ordinal);

    /// <summary>读取商品或写入失败时不要笼统地说成“接口 401”：这里同时覆盖过期、无权和门店状态异常。</summary>
    public static bool LooksMeituanStoreAccessError(string? message)
    {
        // Null, empty or whitespace-only messages never count as store access errors.
        if (string.IsNullOrWhiteSpace(message)) return false;
        // Every test is an ordinal substring match. The HTTP status, the two numeric codes and the
        // phrases about logging in again, expired login, abnormal store information, failed
        // permission checks and no access are found wherever they appear in the text.
        return message.Contains("401", StringComparison.Ordinal)
               || message.Contains("1001", StringComparison.Ordinal)
               || message.Contains("1017", StringComparison.Ordinal)
               || message.Contains("重新登录", StringComparison.Ordinal)
               || message.Contains("登录已失效", StringComparison.Ordinal)
               || message.Contains("门店信息异常", StringComparison.Ordinal)
               || message.Contains("访问权限校验失败", StringComparison.Ordinal)
               || message.Contains("无权访问", StringComparison.Ordinal);
    }

    /// <summary>
    /// 按店名查找门店候选：去空白、全角/半角括号归一化并去掉尾部门店 ID 后缀后比较，
    /// 排除当前门店和空 ID；同一 ID 只保留一条，名称完全一致的排在前面。
    /// </summary>
    public static List<(string Id, string Name)> FindMeituanStoreCandidatesByName(
        string? storeId,
        string storeName,
        IReadOnlyList<(string Id, string Name)> stores)
    {
        // An empty store list returns before any name normalization is done.
        if (stores.Count == 0) return new List<(string Id, string Name)>();
        var wanted = NormalizeStoreName(storeName);
        // A name with fewer than two characters after whitespace removal gives an empty list. For
        // example, a blank or one-character query returns no candidates.
        if (wanted.Length < 2) return new List<(string Id, string Name)>();

        // The comparison key drops whitespace, unifies full-width parentheses and strips a
        // trailing parenthesised suffix. "Shop A （123）" and "ShopA(456)" both reduce to "ShopA".
        var wantedBase = StoreNameBase(storeName);
        // This drops entries with an empty id or name and the caller's own store id. It groups
        // repeats by id, keeping the entry whose normalized name equals the query exactly, then
        // puts exact matches first. OrderByDescending is stable, so entries that tie keep their
        // input order.
        return stores
            .Where(item => item.Id.Length > 0
                           && item.Name.Length > 0
                           && item.Id != storeId
                           && StoreNameBase(item.Name) == wantedBase)
            // 同一 ID 可能在多个来源里各出现一次；先合并。
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(item => NormalizeStoreName(item.Name) == wanted)
                .First())
            .OrderByDescending(item => NormalizeStoreName(item.Name) == wanted)
            .ToList();
    }

    /// <summary>
    /// FindSingleMeituanStoreByName returns a store only when exactly one distinct id matches. Zero
    /// candidates and several candidates both give null, so an ambiguous name is never picked
    /// automatically.
    /// </summary>
    public static (string Id, string Name)? FindSingleMeituanStoreByName(
        string? storeId,
        string storeName,
        IReadOnlyList<(string Id, string Name)> stores)
    {
        var candidates = FindMeituanStoreCandidatesByName(storeId, storeName, stores);
        // The tuple is copied out of the list, and the nullable wrapper distinguishes "no single
        // match" from a real store.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>店铺基础名称：“店名(门店ID)”等同于“店名”。</summary>
    private static string StoreNameBase(string name)
        => StripTrailingStoreSuffix(NormalizeStoreName(name));

    /// <summary>
    /// This removes every whitespace character, not just those at the ends. It maps full-width "（"
    /// and "）" to ASCII parentheses and leaves other full-width characters unchanged.
    /// </summary>
    private static string NormalizeStoreName(string name)
        => new(name.Where(ch => !char.IsWhiteSpace(ch))
            .Select(ch => ch == '（' ? '(' : ch == '）' ? ')' : ch)
            .ToArray());

    /// <summary>移除尾部的括号后缀，例如“店名(门店ID)”；剩余名称不足两个字符时原样返回。</summary>
    private static string StripTrailingStoreSuffix(string name)
    {
        // Only names ending in ")" are considered. NormalizeStoreName has already turned the
        // full-width closer into ")".
        if (!name.EndsWith(')')) return name;
        var depth = 0;
        // The loop scans right to left, counting parenthesis depth so nested pairs match. For
        // "Shop(A(1))", the "(" at index 6 drops depth to 1 and the "(" at index 4 brings it to 0,
        // giving the base "Shop".
        for (var i = name.Length - 1; i >= 0; i--)
        {
            // Every ")" seen while scanning, including inner ones, raises the depth that a "("
            // must undo.
            if (name[i] == ')') depth++;
            else if (name[i] == '(')
            {
                depth--;
                if (depth == 0)
                {
                    // The text before the matching "(" is trimmed, so "Shop (1)" gives "Shop" when
                    // whitespace has not already been removed.
                    var baseName = name.Substring(0, i).Trim();
                    // A base of fewer than two characters keeps the whole name. "A(1)" returns
                    // "A(1)" because "A" has only one character.
                    return baseName.Length >= 2 ? baseName : name;
                }
            }
        }
        // Unbalanced input is returned unchanged because the loop never reaches depth zero. An
        // example is "Shop)" with no "(".
        return name;
    }

    // ------------------------------------------------------------------ 身份确认

    public async Task<StoreSessionIdentity?> ReadSourceIdentityAsync()
        => ParseIdentity(await SourceView.RunTaskScriptAsync(IdentityScript, 40_000));

    /// <summary>
    /// This runs the identity script against the target view. A 40 s host timeout or an unparsable
    /// reply gives null through ParseIdentity.
    /// </summary>
    public async Task<StoreSessionIdentity?> ReadTargetIdentityAsync()
        => ParseIdentity(await TargetView.RunTaskScriptAsync(IdentityScript, 40_000));

    // ------------------------------------------------------------------ 分类同步

    /// <summary>目标门店的分类树（用于按分类名取分类 ID）。</summary>
    public async Task<List<StoreTag>> ReadTargetTagsAsync(string targetPoiId)
    {
        // The tree is read from the target view for the given store id. Failures come back as an
        // empty list, not an exception.
        var tree = await ReadTagTreeAsync(TargetView, targetPoiId);
        var tags = new List<StoreTag>();
        // Only top-level tags are kept. Child tags are dropped, so a second-level tag name cannot
        // be found in this flat list.
        foreach (var item in tree) tags.Add(new StoreTag(item.Id, item.Name));
        return tags;
    }

    /// <summary>
    /// 用后台同款只读接口探测“标签工具”真正失败的原因：HTTP 失败、HTTP 成功但 code 非 0、或 JS 异常。
    /// 探测不创建/修改分类，避免把权限或登录问题误写成业务数据。
    /// </summary>
    public async Task<string> ProbeMeituanStoreReadAsync(string targetPoiId)
    {
        // The store id is serialized as a JSON string literal, so it is embedded as a quoted,
        // escaped value inside the script.
        var script = "window.__mbArgs = { targetPoiId: " + JsonSerializer.Serialize(targetPoiId) + " };\n" + TagListScript;
        var text = await TargetView.RunTaskScriptAsync(script, 30_000);
        // An empty reply means the 30 s host wait ran out, and it is reported as a tag API
        // timeout.
        if (text.Length == 0) return "分类接口读取超时";
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // An empty return string means success. Any other value is a failure reason the caller
            // can show as is.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return "";
            // The error field is preferred, then msg. If both are missing, a generic "no data"
            // text is used.
            var error = root.TryGetProperty("error", out var errorValue) ? errorValue.GetString() ?? "" : "";
            if (error.Length == 0 && root.TryGetProperty("msg", out var messageValue))
                error = messageValue.GetString() ?? "";
            var code = root.TryGetProperty("code", out var codeValue) ? codeValue.ToString() : "";
            if (error.Length == 0) error = "分类接口未返回数据";
            // A code is appended in full-width parentheses unless it is absent or "0". For
            // example, error "no-client" with code 401 becomes "no-client（401）". Wrap's catch
            // always writes a code, using 0 when the thrown value has none.
            return code.Length > 0 && code != "0" ? error + "（" + code + "）" : error;
        }
        catch (Exception ex)
        {
            // Malformed JSON, or a non-string error or msg field (GetString throws on other
            // kinds), returns the exception message instead.
            return ex.Message;
        }
    }

    /// <summary>源门店的分类树（一级分类 + 二级分类），供跨门店复制补建分类用。</summary>
    public async Task<List<StoreTagTree>> ReadSourceTagsAsync(string sourcePoiId)
        => await ReadTagTreeAsync(SourceView, sourcePoiId);

    /// <summary>读取门店分类树（一级分类和其下二级分类）。</summary>
    public async Task<List<StoreTagTree>> ReadTagTreeAsync(MerchantBrowserView view, string poiId)
    {
        var list = new List<StoreTagTree>();
        var text = await view.RunTaskScriptAsync(
            "window.__mbArgs = { targetPoiId: " + JsonSerializer.Serialize(poiId) + " };\n" + TagListScript, 60_000);
        // A host timeout gives an empty list. A store with no tags gives an empty list too.
        if (text.Length == 0) return list;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A reply without a tags array, such as the ok:false replies for a missing runtime or
            // client, also gives an empty list.
            if (!doc.RootElement.TryGetProperty("tags", out var array) ||
                array.ValueKind != JsonValueKind.Array) return list;
            foreach (var item in array.EnumerateArray())
            {
                // Ids are read with ToString, so numeric and string ids both become text. A
                // top-level item with no id or name is skipped together with all its children.
                var id = item.TryGetProperty("id", out var idNode) ? idNode.ToString() : "";
                var name = item.TryGetProperty("name", out var nameNode) ? nameNode.GetString() ?? "" : "";
                if (id.Length == 0 || name.Length == 0) continue;
                var children = new List<StoreTag>();
                if (item.TryGetProperty("children", out var childArray) &&
                    childArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var child in childArray.EnumerateArray())
                    {
                        var childId = child.TryGetProperty("id", out var childIdNode) ? childIdNode.ToString() : "";
                        var childName = child.TryGetProperty("name", out var childNameNode) ? childNameNode.GetString() ?? "" : "";
                        // Children with a missing id or name are dropped one by one, and their
                        // parent is still kept.
                        if (childId.Length > 0 && childName.Length > 0) children.Add(new StoreTag(childId, childName));
                    }
                }
                list.Add(new StoreTagTree(id, name, children));
            }
        }
        catch (Exception ex)
        {
            // Parse errors are logged. Tags collected before the error are returned, so the list
            // may be partial.
            AppLog.WriteIgnored(ex);
        }
        return list;
    }

    /// <summary>
    /// 把源分类树在目标门店里补齐：目标没有的分类，按源的层级创建（有父级就建二级）。
    /// 已有的同名分类原样复用。
    /// 返回补齐后的目标分类（name → 目标 ID）、新建的分类和失败项（带原因）。
    /// </summary>
    public async Task<TagEnsureResult> EnsureTargetTagsAsync(
        string targetPoiId,
        IReadOnlyList<StoreTagTree> sourceTags)
    {
        var result = new TagEnsureResult();
        var names = new List<string>();
        // This maps each child name to its parent's name. If the same child name appears under two
        // parents, the later parent wins.
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in sourceTags)
        {
            // Top-level names are collected even though the script only creates names it cannot
            // find. A blank parent name is skipped, but its children are still processed.
            if (!string.IsNullOrWhiteSpace(node.Name)) names.Add(node.Name);
            foreach (var child in node.Children)
            {
                if (string.IsNullOrWhiteSpace(child.Name)) continue;
                names.Add(child.Name);
                // A child under a blank parent is stored with an empty parent name, and the script
                // then creates it as a top-level tag.
                parents[child.Name] = node.Name;
            }
        }
        // When there is nothing to sync, an empty result with no Error is returned and the page is
        // not touched.
        if (names.Count == 0) return result;

        // The anonymous object serializes with the exact property names targetPoiId, names and
        // parents. EnsureTagsScript reads these from window.__mbArgs.
        var payload = JsonSerializer.Serialize(new { targetPoiId, names, parents });
        var script = "window.__mbArgs = " + payload + ";\n" + EnsureTagsScript;
        // Each missing name can take several list and save round trips, so the host waits up to
        // 180 s.
        var text = await TargetView.RunTaskScriptAsync(script, 180_000);
        if (text.Length == 0)
        {
            result.Error = "分类同步超时";
            return result;
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // The script sets error only when the runtime or client is missing, or through Wrap's
            // catch. Failures for individual names go to failed and leave Error empty.
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                result.Error = error.GetString() ?? "";
            // tags is the whole name-to-id map after all creations, existing tags included. When a
            // name appears at both levels, the first id found wins.
            if (root.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
            {
                foreach (var node in tags.EnumerateArray())
                {
                    var name = node.TryGetProperty("name", out var nameNode) ? nameNode.GetString() ?? "" : "";
                    var id = node.TryGetProperty("id", out var idNode) ? idNode.ToString() : "";
                    if (name.Length > 0 && id.Length > 0) result.Tags.Add(new StoreTag(id, name));
                }
            }
            // created lists only names that were confirmed visible by re-reading the tag list
            // after saving.
            if (root.TryGetProperty("created", out var created) && created.ValueKind == JsonValueKind.Array)
            {
                foreach (var node in created.EnumerateArray())
                {
                    var name = node.GetString() ?? "";
                    if (name.Length > 0) result.Created.Add(name);
                }
            }
            // Each failed entry carries the tag name and the reason text from the script. Entries
            // without a name are dropped.
            if (root.TryGetProperty("failed", out var failed) && failed.ValueKind == JsonValueKind.Array)
            {
                foreach (var node in failed.EnumerateArray())
                {
                    var name = node.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    var msg = node.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : "";
                    if (name.Length > 0) result.Failed.Add((name, msg));
                }
            }
        }
        catch (Exception ex)
        {
            // A parse failure keeps any Tags, Created and Failed entries already added and records
            // the exception message as Error.
            result.Error = ex.Message;
        }
        return result;
    }

    // ------------------------------------------------------------------ 重名候选

    /// <summary>读取目标门店在售/下架商品名称集合（跳过重复创建用；失败时返回空集合，不影响复制）。</summary>
    public async Task<HashSet<string>> ReadTargetSpuNamesAsync(string targetPoiId)
    {
        // Matching is ordinal, so names that differ only in letter case or full/half-width
        // characters count as different products.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var script = "window.__mbArgs = { targetPoiId: " + JsonSerializer.Serialize(targetPoiId) + " };\n" + ListSpusScript;
        // ListSpusScript reads up to 80 pages of 100 items with 250 ms pauses between pages, so
        // the host waits up to 180 s.
        var text = await TargetView.RunTaskScriptAsync(script, 180_000);
        if (text.Length == 0) return names;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("names", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var name = item.GetString();
                    // Names are trimmed here, as ClaimName trims item names, so both sides of the
                    // duplicate check compare the same text.
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and an empty or partial set is returned. The effect is only that
            // fewer items are skipped.
            AppLog.WriteIgnored(ex);
        }
        return names;
    }

    /// <summary>
    /// 用美团同款搜索接口检查当前目标门店是否已有同名商品。
    /// searchWord 会让美团接口先返回很少的近似结果，这里依然逐条做名称精确校验，不用 searchWord 直接判定。
    /// 读取异常一律返回 false（不阻断复制）。
    /// </summary>
    public async Task<bool> TargetProductExistsAsync(string targetPoiId, string productName, CancellationToken token)
    {
        // A null or blank name is never searched and counts as not found.
        var wanted = (productName ?? "").Trim();
        if (wanted.Length == 0) return false;
        var payload = JsonSerializer.Serialize(new { targetPoiId, name = wanted });
        // The store id and trimmed name are serialized together, so both are embedded as escaped
        // JSON values.
        var text = await TargetView.RunTaskScriptAsync("window.__mbArgs = " + payload + ";\n" + ProductExistsScript, 45_000);
        // Cancellation is checked after the script returns, because the host call takes no token.
        token.ThrowIfCancellationRequested();
        if (text.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // found is true only when the script saw a product whose trimmed name equals the
            // search text exactly, within at most 10 pages of 100 results.
            return doc.RootElement.TryGetProperty("found", out var flag)
                   && flag.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            // Parse errors are logged and count as not found, so a failed lookup never turns a
            // failure into a success.
            AppLog.WriteIgnored(ex);
            return false;
        }
    }

    /// <summary>
    /// 读取源店商品的完整数据。
    /// 跨门店复制时这份原样交给目标页面模型写，价格/库存/规格/图片一次写全。
    /// </summary>
    public async Task<(bool Ok, string Json, string Message)> ReadModelForCrossAsync(
        string spuId, string poiId, CancellationToken token)
    {
        var result = await ReadModelAsync(spuId, poiId, token);
        // A null read result is the host timeout. It is reported as a read timeout with no JSON.
        if (result is null) return (false, "", "读取超时");
        if (!result.Ok) return (false, "", result.Message);
        try
        {
            // The page UTF-8 encoded the JSON before btoa, so decoding the base64 and then the
            // UTF-8 bytes gives back the original text, including Chinese characters.
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(result.B64));
            // Only v2 payloads are reshaped. Legacy JSON is returned exactly as read.
            if (result.Format == "v2") raw = NormalizeMeituanV2ForCross(raw);
            return (true, raw, "");
        }
        catch (Exception ex)
        {
            // Invalid base64 or malformed v2 JSON ends here, with the exception text added after a
            // parse-failure prefix.
            return (false, "", "解析商品数据失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 新版详情在规格、图片、分类、SKU 标识上使用节点对象。这里抽取目标页面同样识别的
    /// 稳定字段生成兼容结构，并把原始新版数据放在 __v2Template 里一起交给写入脚本。
    /// </summary>
    private static string NormalizeMeituanV2ForCross(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A root that is not an object, or one missing an object category or an array of skus, is
        // returned unchanged.
        if (root.ValueKind != JsonValueKind.Object) return json;
        // Detail data may wrap the product in uniProductVo. When that object is present it becomes
        // the root for every read below and for the template copied at the end.
        if (root.TryGetProperty("uniProductVo", out var vo) && vo.ValueKind == JsonValueKind.Object)
            root = vo;
        if (!root.TryGetProperty("category", out var category) ||
            category.ValueKind != JsonValueKind.Object) return json;
        if (!root.TryGetProperty("skus", out var rawSkus) ||
            rawSkus.ValueKind != JsonValueKind.Array) return json;

        // 分类路径按 , 或 / 拆开去重；没有路径时用分类名。
        var categoryName = V2Text(category, "categoryName", "name");
        var categoryPath = V2Text(category, "categoryNamePath");
        var namePath = new List<string>();
        // Splitting "Fruit/Apple,Fruit" gives ["Fruit", "Apple"] after trimming and removing
        // repeats. An empty path falls back to the single category name.
        foreach (var part in categoryPath.Split(new[] { ',', '/' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Length > 0 && !namePath.Contains(part)) namePath.Add(part);
        }
        if (namePath.Count == 0 && categoryName.Length > 0) namePath.Add(categoryName);

        // Each picture URL is taken from productPicInfo first, otherwise from the entry itself.
        // URLs of eight characters or fewer are dropped, and repeats are kept once in their first
        // position.
        var pictures = new JsonArray();
        if (root.TryGetProperty("basePic", out var picArray) && picArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var picture in picArray.EnumerateArray())
            {
                var url = "";
                if (picture.TryGetProperty("productPicInfo", out var info) &&
                    info.ValueKind == JsonValueKind.Object) url = V2Text(info, "picUrl", "url");
                if (url.Length == 0) url = V2Text(picture, "picUrl", "url");
                if (url.Length > 8 && !pictures.Any(node => node?.GetValue<string>() == url)) pictures.Add(url);
            }
        }

        // A tag entry may be the tag object itself or wrap it in tag. Both name spellings are
        // written, because the write script reads tagName or name from this list.
        var tags = new JsonArray();
        if (root.TryGetProperty("tagList", out var tagArray) && tagArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in tagArray.EnumerateArray())
            {
                var source = item;
                if (item.TryGetProperty("tag", out var inner) && inner.ValueKind == JsonValueKind.Object) source = inner;
                var tagName = V2Text(source, "name", "tagName");
                if (tagName.Length > 0) tags.Add(new JsonObject { ["tagName"] = tagName, ["name"] = tagName });
            }
        }

        // Every property value becomes a selected option. Attributes without a name are skipped,
        // but an attribute with no values is still kept with an empty options list.
        var attrs = new JsonArray();
        if (root.TryGetProperty("categoryAttr", out var attrArray) && attrArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var attr in attrArray.EnumerateArray())
            {
                var name = V2Text(attr, "name");
                if (name.Length == 0) continue;
                var options = new JsonArray();
                if (attr.TryGetProperty("productPropValues", out var values) &&
                    values.ValueKind == JsonValueKind.Array)
                {
                    foreach (var value in values.EnumerateArray())
                    {
                        var text = V2Text(value, "value");
                        if (text.Length > 0) options.Add(new JsonObject { ["value"] = text, ["selected"] = true });
                    }
                }
                attrs.Add(new JsonObject { ["name"] = name, ["options"] = options });
            }
        }

        var skuList = new JsonArray();
        // These are the product-level defaults used when no SKU has a productSku object: weight 0,
        // unit "克(g)" and sell status 0.
        double firstWeight = 0;
        string firstUnit = "克(g)";
        int firstSellStatus = 0;
        foreach (var sku in rawSkus.EnumerateArray())
        {
            // Entries without a productSku object are skipped. They do not count as the first SKU
            // either.
            if (!sku.TryGetProperty("productSku", out var ps) || ps.ValueKind != JsonValueKind.Object) continue;
            // ReadNestedNumber looks for the named field inside the sub-object, then for value. So
            // {productSkuPrice:{price:12.5}} and {productSkuPrice:{value:12.5}} both give 12.5,
            // and a missing or unparsable value gives 0.
            var price = ReadNestedNumber(ps, "productSkuPrice", "price");
            var stock = ReadNestedNumber(ps, "productSkuStock", "stock");
            var weight = ReadNestedNumber(ps, "productSkuWeight", "weight");
            var upc = ReadNestedText(ps, "productSkuUpc", "upc");
            var spec = ReadNestedText(ps, "skuSpec", "spec");
            var sourceCode = "";
            // The SKU code comes from productSkuId.sourceFoodCode and falls back to the shelf
            // location. shelfNum below falls back the other way, so both fields are filled when
            // either value exists.
            if (ps.TryGetProperty("productSkuId", out var skuId) && skuId.ValueKind == JsonValueKind.Object)
                sourceCode = V2Text(skuId, "sourceFoodCode");
            var shelf = V2Text(ps, "locationCode", "shelfNum");
            if (sourceCode.Length == 0) sourceCode = shelf;
            // The cast truncates the double. A sellStatus of 1, 1.0 or "1" gives 1, and a missing
            // value gives 0.
            var sellStatus = (int)V2Number(ps, "sellStatus");
            // The first usable SKU supplies the product-level weight, weight unit and sell status
            // written into the compatibility object.
            if (skuList.Count == 0)
            {
                firstWeight = weight;
                firstUnit = ReadNestedText(ps, "productSkuWeight", "weightUnit");
                firstSellStatus = sellStatus;
            }
            // If productSkuId was absent, skuId is a default JsonElement whose kind is Undefined,
            // so the id becomes an empty string. A missing price unit defaults to "份" and a
            // missing weight unit to "克(g)".
            skuList.Add(new JsonObject
            {
                ["id"] = skuId.ValueKind == JsonValueKind.Object ? V2Text(skuId, "id") : "",
                ["spec"] = spec,
                ["price"] = new JsonObject
                {
                    ["value"] = price,
                    ["unit"] = ReadNestedText(ps, "productSkuPrice", "unit") is { Length: > 0 } unit ? unit : "份",
                },
                ["stock"] = stock,
                ["upcCode"] = new JsonObject { ["value"] = upc },
                ["sourceFoodCode"] = sourceCode,
                ["shelfNum"] = shelf.Length > 0 ? shelf : sourceCode,
                ["sellStatus"] = sellStatus,
                ["weight"] = new JsonObject
                {
                    ["value"] = weight,
                    ["unit"] = ReadNestedText(ps, "productSkuWeight", "weightUnit") is { Length: > 0 } weightUnit ? weightUnit : "克(g)",
                },
            });
        }

        // The top level uses the legacy field names that the write script copies back onto the
        // template: name, description, pictures, tagList and skuList. __v2Template carries the
        // untouched v2 root, so fields not converted here still reach the save.
        var compatibility = new JsonObject
        {
            ["name"] = V2Text(root, "name"),
            ["description"] = V2Text(root, "productTextDesc", "description", "buyNotice"),
            ["categoryId"] = V2Number(category, "categoryId"),
            ["category"] = new JsonObject
            {
                ["id"] = V2Number(category, "categoryId"),
                ["name"] = categoryName,
                ["namePath"] = new JsonArray(namePath.Select(part => (JsonNode?)JsonValue.Create(part)).ToArray()),
            },
            ["categoryAttrList"] = attrs,
            ["pictures"] = pictures,
            ["tagList"] = tags,
            ["skuList"] = skuList,
            ["sellStatus"] = firstSellStatus,
            ["isStopSell"] = 0,
            ["weight"] = new JsonObject { ["value"] = firstWeight, ["unit"] = firstUnit },
            ["__v2Template"] = JsonNode.Parse(root.GetRawText()),
        };
        return compatibility.ToJsonString();
    }

    /// <summary>
    /// V2Text returns the first listed property that is a string, number or boolean. Numbers and
    /// booleans come back as raw JSON text such as "12.50" or "true". Objects, arrays and null are
    /// passed over for the next name.
    /// </summary>
    private static string V2Text(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.String) return value.GetString() ?? "";
                if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    return value.GetRawText();
            }
        }
        return "";
    }

    /// <summary>
    /// Names are tried in order and 0 is returned when none gives a number. A stored 0 therefore
    /// looks the same as a missing field.
    /// </summary>
    private static double V2Number(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
                // String numbers are parsed in the invariant culture, as the platform writes them;
                // text that cannot be parsed falls through to the next name and ends as 0.
                if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            }
        }
        return 0;
    }

    private static double ReadNestedNumber(JsonElement element, string objectName, string valueName)
        => element.TryGetProperty(objectName, out var child) && child.ValueKind == JsonValueKind.Object
            ? V2Number(child, valueName, "value") : 0;

    /// <summary>
    /// This is the text counterpart of ReadNestedNumber. { skuSpec: { spec: "500g" } } gives
    /// "500g", and a missing or non-object sub-object gives an empty string.
    /// </summary>
    private static string ReadNestedText(JsonElement element, string objectName, string valueName)
        => element.TryGetProperty(objectName, out var child) && child.ValueKind == JsonValueKind.Object
            ? V2Text(child, valueName, "value") : "";

    /// <summary>
    /// 把读出来的商品数据原样写进目标门店编辑页面的模型接口。base64 分片放在页面全局里，
    /// 每条脚本只嵌入一个片段。
    /// </summary>
    public async Task<ModelWriteResult?> WriteModelJsonForCrossAsync(string modelJson, string targetPoiId,
        bool dryRun, CancellationToken token, string productName = "")
    {
        // The JSON is UTF-8 encoded before base64, as ReadModelScript does, so the write script's
        // atob, escape and decodeURIComponent chain restores it exactly.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(modelJson));
        // productName enables the recheck in WriteModelAsync that searches the target store when a
        // save reports missing tags.
        return await WriteModelAsync(b64, targetPoiId, dryRun, token, productName);
    }

    /// <summary>
    /// 读取门店在售/下架商品的 SPU ID、名称、分类和图片，给“跨门店复制 → 复制门店全部商品”生成要搬的商品列表。
    /// 失败时返回空列表；调用方按“没有要复制的商品”处理并提示。
    /// </summary>
    public async Task<List<(string SpuId, string Name, string Category, string Picture)>>
        ReadStoreProductsForCrossAsync(string poiId, CancellationToken token)
    {
        var list = new List<(string SpuId, string Name, string Category, string Picture)>();
        var script = "window.__mbArgs = { targetPoiId: " + JsonSerializer.Serialize(poiId) + " };\n" + StoreProductsScript;
        // The listing runs in the target view with the store id supplied by the caller, so it uses
        // the target session's login.
        var text = await TargetView.RunTaskScriptAsync(script, 180_000);
        // Cancellation is checked only after the whole listing script has returned.
        token.ThrowIfCancellationRequested();
        if (text.Length == 0) return list;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("products", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idNode) ? idNode.ToString() : "";
                    var name = item.TryGetProperty("name", out var nameNode) ? nameNode.GetString() ?? "" : "";
                    var category = item.TryGetProperty("category", out var categoryNode) ? categoryNode.GetString() ?? "" : "";
                    var picture = item.TryGetProperty("picture", out var pictureNode) ? pictureNode.GetString() ?? "" : "";
                    // Entries with no id are dropped. Name, category and picture may each be empty
                    // strings.
                    if (id.Length > 0) list.Add((id, name, category, picture));
                }
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
        // Parse errors are logged and whatever was collected before them is returned.
        return list;
    }

    /// <summary>
    /// 执行批量复制。逐个商品：读源数据 → 写目标模型（dryRun 为 true 只校验不保存）。
    /// 连续出现模块未就绪时自动停止；瞬时失败（接口繁忙/超时）自动重试。
    /// </summary>
    public async Task<CopyRunReport> RunAsync(
        IReadOnlyList<CopyJobItem> items,
        string sourcePoiId,
        string targetPoiId,
        bool dryRun,
        Action<CopyRunProgress> report,
        CancellationToken token,
        Action<string>? log = null)
    {
        var result = new CopyRunReport { Total = items.Count };
        var workers = CopyCommon.ResolveWorkers(items.Count);
        // stateGate guards the report counters, the failure list and the stop reason. readGate
        // guards pendingReads.
        var stateGate = new object();
        var readGate = new object();
        // This maps a position to its in-flight source read and is shared by the prefetcher and
        // the workers. A worker removes an entry once it has used it, so Count is the number of
        // reads started but not yet taken.
        var pendingReads = new Dictionary<int, Task<ModelReadResult?>>();
        // Workers claim items with Interlocked.Increment, so starting at -1 makes the first
        // claimed position 0. The prefetcher reads the same value so it does not start reads for
        // positions already claimed.
        var nextPosition = -1;
        var finished = 0;
        var transientRetries = 0;
        var moduleFailures = 0;
        // moduleAbort is a 0/1 flag. Interlocked.Exchange sets it once, and every loop reads it
        // with Volatile.Read.
        var moduleAbort = 0;

        // 跳过重名：读一次目标门店在售/下架商品的名称集合，本批次处理过的名称也加进来（防同批重名）
        var targetNames = new HashSet<string>(StringComparer.Ordinal);
        var nameGate = new object();

        // ClaimName returns true when the item should be processed. Every item proceeds in dry
        // runs, when skipping is off, or when the name is blank. Otherwise HashSet.Add is false
        // for a name already in the target or already claimed in this batch: of two items both
        // named "Apple", the second is skipped.
        bool ClaimName(string name)
        {
            if (dryRun || !SkipTargetDuplicates || name.Length == 0) return true; // 试运行只校验不保存，不判重
            lock (nameGate) return targetNames.Add(name);
        }

        // The failure is counted and the abort rule is checked under stateGate, so the rule sees
        // consistent counts. Only the thread that flips moduleAbort from 0 to 1 writes the log
        // line.
        void RecordFailure(CopyJobItem item, string message)
        {
            var unready = IsModuleUnreadyMessage(message);
            var abort = false;
            lock (stateGate)
            {
                result.Failed++;
                result.Failures.Add(new CopyItemOutcome(item.SpuId, item.Name, "失败", message));
                if (unready) moduleFailures++;
                abort = ShouldAbortForModuleFailures(moduleFailures, result.Failed, result.Succeeded);
            }
            if (abort && Interlocked.Exchange(ref moduleAbort, 1) == 0)
                log?.Invoke("多个商品连续提示「商品编辑模块未就绪」，页面状态异常，已自动停止本次复制：请稍后重试（软件会先自动刷新门店页面）。");
        }

        // This returns the read task already stored for the position, or starts one and stores it.
        // Doing the check and the insert under readGate means the prefetcher and a worker never
        // start two reads for the same position at once.
        Task<ModelReadResult?> ReadPositionAsync(int position)
        {
            lock (readGate)
            {
                if (pendingReads.TryGetValue(position, out var existing)) return existing;
                var task = ReadModelAsync(items[position].SpuId, sourcePoiId, token);
                pendingReads[position] = task;
                return task;
            }
        }

        // finished is incremented atomically, so each progress report carries a distinct count
        // between 1 and items.Count.
        void Tick(string name, string status, string message)
            => report(new CopyRunProgress(Interlocked.Increment(ref finished), items.Count, name, status, message));

        // The prefetcher walks positions in order and starts source reads ahead of the workers
        // while fewer than six are pending. It polls every 40 ms while the window is full and
        // stops on cancellation or module abort.
        async Task Prefetcher()
        {
            for (var position = 0; position < items.Count; position++)
            {
                while (!token.IsCancellationRequested && Volatile.Read(ref moduleAbort) == 0)
                {
                    int pending;
                    lock (readGate) pending = pendingReads.Count;
                    if (pending < 6) break; // 同时预读 6 个足以盖住写入耗时
                    await Task.Delay(40);
                }
                if (token.IsCancellationRequested || Volatile.Read(ref moduleAbort) != 0) return;
                lock (readGate)
                {
                    // Positions a worker has already claimed are skipped, because that worker will
                    // start or reuse its own read.
                    if (position <= Volatile.Read(ref nextPosition)) continue;
                    // The task is discarded here. The worker awaits the same task later through
                    // pendingReads.
                    _ = ReadPositionAsync(position);
                }
            }
        }

        // Each worker repeatedly claims the next position and runs the duplicate check, a read
        // with retries and a write with retries. It stops when positions run out, on cancellation,
        // or on module abort.
        async Task Worker()
        {
            while (true)
            {
                // Interlocked.Increment hands each position to exactly one worker.
                var position = Interlocked.Increment(ref nextPosition);
                if (position >= items.Count) return;

                // Cancellation and abort are checked after claiming, so the claimed item gets no
                // progress tick when the run stops. Only the first stop reason recorded is kept.
                if (token.IsCancellationRequested)
                {
                    lock (stateGate) if (result.StopReason.Length == 0) result.StopReason = "已手动停止";
                    return;
                }
                if (Volatile.Read(ref moduleAbort) != 0)
                {
                    lock (stateGate) if (result.StopReason.Length == 0) result.StopReason = "商品编辑模块未就绪，已自动停止";
                    return;
                }

                var item = items[position];
                var status = "失败";
                var message = "";
                var b64 = "";
                try
                {
                    if (!ClaimName(item.Name.Trim()))
                    {
                        // A skipped item's prefetched read is dropped here. Otherwise it would
                        // count toward the prefetcher's six-read window for the rest of the run.
                        lock (readGate) pendingReads.Remove(position);
                        lock (stateGate) result.Skipped++;
                        Tick(item.Name, "跳过", "目标门店已存在同款商品，已跳过（不重复创建）");
                        continue;
                    }
                    const int readAttempts = CopyCommon.MaxItemAttempts;
                    // The read is tried up to CopyCommon.MaxItemAttempts times. message and b64
                    // are reset on each attempt, so only the last attempt's outcome is used.
                    for (var attempt = 1; attempt <= readAttempts; attempt++)
                    {
                        message = "";
                        b64 = "";
                        try
                        {
                            // OperationCanceledException is rethrown to the outer handler, which
                            // records the stop reason. Any other exception becomes this attempt's
                            // message.
                            var readResult = await ReadPositionAsync(position);
                            if (readResult is null) message = "读取商品详情超时";
                            else if (!readResult.Ok) message = readResult.Message;
                            else b64 = readResult.B64;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { message = ex.Message; }
                        finally
                        {
                            // The pending entry is removed even on failure, so a retry calls
                            // ReadPositionAsync afresh and starts a new read instead of awaiting
                            // the failed task again.
                            lock (readGate) pendingReads.Remove(position);
                        }
                        // The loop stops on a payload, on the last attempt, or when
                        // CopyCommon.LooksTransientBusy rejects the message. Only busy-type
                        // failures are retried, after CopyCommon.BackoffAsync.
                        if (b64.Length > 0 || attempt >= readAttempts || !CopyCommon.LooksTransientBusy(message)) break;
                        Interlocked.Increment(ref transientRetries);
                        log?.Invoke($"读取美团商品偶发失败（{message}），第 {attempt} 次自动重试…");
                        await CopyCommon.BackoffAsync(attempt, token);
                    }
                    // If there is no payload after all attempts, the item fails with the last
                    // message, or with a generic read failure when that message was empty.
                    if (b64.Length == 0)
                    {
                        if (message.Length == 0) message = "读取失败";
                        RecordFailure(item, message);
                        Tick(item.Name, "失败", message);
                        continue;
                    }

                    const int attempts = CopyCommon.MaxItemAttempts;
                    // Writes are retried the same way. Each attempt stages the same base64 again
                    // in a new page slot.
                    for (var attempt = 1; attempt <= attempts; attempt++)
                    {
                        message = "";
                        try
                        {
                            var write = await WriteModelAsync(b64, targetPoiId, dryRun, token, item.Name);
                            // A null result means the host stopped waiting, so the save may or may
                            // not have happened. The message asks for a check of the target store,
                            // and it is retried only if LooksTransientBusy accepts it.
                            if (write is null) { status = "失败"; message = "写入超时，请到目标门店确认是否已生成"; }
                            else if (write.Ok) { status = "成功"; message = write.Message; }
                            else { status = "失败"; message = write.Message; }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { status = "失败"; message = ex.Message; }
                        if (status == "成功" || attempt >= attempts || !CopyCommon.LooksTransientBusy(message)) break;
                        Interlocked.Increment(ref transientRetries);
                        log?.Invoke($"美团临时繁忙（{message}），第 {attempt} 次自动重试…");
                        await CopyCommon.BackoffAsync(attempt, token);
                    }
                    // Successes go straight to the counter. Write failures go through
                    // RecordFailure, so unready-module messages here also count toward the abort
                    // rule.
                    if (status == "成功") lock (stateGate) { result.Succeeded++; }
                    else RecordFailure(item, message);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation anywhere in the item ends this worker without a tick for that
                    // item.
                    lock (stateGate) { if (result.StopReason.Length == 0) result.StopReason = "已手动停止"; }
                    break;
                }
                catch (Exception ex)
                {
                    status = "失败";
                    // Unexpected exceptions are counted here without RecordFailure, so they are
                    // not checked against the abort rule. They raise Failed without raising
                    // moduleFailures.
                    lock (stateGate) { result.Failed++; result.Failures.Add(new CopyItemOutcome(item.SpuId, item.Name, status, ex.Message)); }
                    Tick(item.Name, status, ex.Message);
                    continue;
                }
                // The tick uses the final status and message from the write loop.
                Tick(items[position].Name, status, message);
            }
        }

        // The name set is loaded before any worker starts. ClaimName captures the
        // variable itself, so workers see this loaded set and not the empty one made earlier.
        if (!dryRun && SkipTargetDuplicates)
        {
            log?.Invoke("正在读取美团目标门店已有商品（判重只看目标门店）…");
            try
            {
                // If this throws, the empty set created earlier stays in place, so only repeats
                // within the same batch are skipped.
                targetNames = await ReadTargetSpuNamesAsync(targetPoiId);
                log?.Invoke($"目标门店现有 {targetNames.Count} 个商品：目标门店没有的商品照常写入，其他店铺有没有同款都不影响。");
            }
            catch (Exception ex)
            {
                log?.Invoke("读取目标门店商品清单失败（不做跳过，照常复制）：" + ex.Message);
            }
        }

        if (items.Count > 0) log?.Invoke($"开始复制：共 {items.Count} 个商品，并发 {workers} 个通道。");
        // The prefetcher starts before the workers. With no items it is a completed task, and
        // every worker finds no position and returns.
        var prefetchTask = items.Count > 0 ? Prefetcher() : Task.CompletedTask;
        var runners = new Task[workers];
        // Each Worker() call runs synchronously until its first await, so early workers start
        // claiming positions while later ones are still being created.
        for (var i = 0; i < workers; i++) runners[i] = Worker();
        await Task.WhenAll(runners);
        // Prefetcher exceptions are logged after the workers finish and never change the report.
        try { await prefetchTask; } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        // transientRetries counts retries from both the read loop and the write loop.
        if (transientRetries > 0)
            log?.Invoke($"其中 {transientRetries} 次写入遇到美团临时繁忙，已自动重试。");
        // These fill in a stop reason for a cancellation or abort that no worker saw at claim
        // time, for example an abort caused by the last item's own failure.
        if (token.IsCancellationRequested && result.StopReason.Length == 0) result.StopReason = "已手动停止";
        if (Volatile.Read(ref moduleAbort) != 0 && result.StopReason.Length == 0)
            result.StopReason = "商品编辑模块未就绪，已自动停止";
        return result;
    }

    // ------------------------------------------------------------------ 脚本执行

    private async Task<ModelReadResult?> ReadModelAsync(string spuId, string poiId, CancellationToken token)
    {
        // spuId and poiId are serialized together and become window.__mbArgs for ReadModelScript.
        var jsonArgs = JsonSerializer.Serialize(new { spuId, poiId });
        // The host waits 90 s. The script may first spend up to about 15 s (60 waits of 250 ms)
        // waiting for the webpack runtime.
        var text = await SourceView.RunTaskScriptAsync("window.__mbArgs = " + jsonArgs + ";\n" + ReadModelScript, 90_000);
        // Cancellation is checked only after the script returns, because the host call takes no
        // token.
        token.ThrowIfCancellationRequested();
        if (text.Length == 0) return null;
        // When the environment variable is exactly "1", each raw reply is appended to a file in
        // the temp folder. Write errors are ignored, so the debug dump cannot fail the read.
        if (Environment.GetEnvironmentVariable("NORVETRA_V2_WRITE_DEBUG") == "1")
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "norvetra-v2-write-debug.txt"), text + Environment.NewLine); }
            catch { }
        }
        // Parse errors are not caught here and go to the caller. In RunAsync they become the
        // attempt's message, and in ReadModelForCrossAsync they escape to its caller.
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("ok", out var okNode) && okNode.ValueKind == JsonValueKind.True)
        {
            var b64 = root.TryGetProperty("b64", out var b64Node) ? b64Node.GetString() ?? "" : "";
            // format falls back to "legacy" when absent or not a string. ReadModelForCrossAsync
            // reshapes only "v2".
            var format = root.TryGetProperty("format", out var formatNode) && formatNode.ValueKind == JsonValueKind.String
                ? formatNode.GetString() ?? "legacy"
                : "legacy";
            return new ModelReadResult(true, b64, "", format);
        }
        // Failure text prefers msg, then error. A non-zero numeric code is prefixed, so code 500
        // with msg "busy" becomes "接口返回 500：busy".
        var message = root.TryGetProperty("msg", out var msgNode) && msgNode.ValueKind == JsonValueKind.String
            ? msgNode.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(message) && root.TryGetProperty("error", out var errorNode) &&
            errorNode.ValueKind == JsonValueKind.String)
            message = errorNode.GetString() ?? "";
        var code = root.TryGetProperty("code", out var codeNode) && codeNode.ValueKind == JsonValueKind.Number
            ? codeNode.GetInt32() : 0;
        if (code != 0) message = $"接口返回 {code}：{message}";
        return new ModelReadResult(false, "", string.IsNullOrWhiteSpace(message) ? "读取失败" : message, "legacy");
    }

    /// <summary>大对象分片放在目标页面全局里，再由写入脚本拼起来校验并保存。</summary>
    private async Task<ModelWriteResult?> WriteModelAsync(string b64, string targetPoiId, bool dryRun,
        CancellationToken token, string productName = "")
    {
        // Each call gets a new slot number. Concurrent workers writing into the same target page
        // then use separate globals such as window.__mbChunks7 and window.__mbArgs7, so their
        // chunks never mix.
        var slot = Interlocked.Increment(ref writeSlot);
        var chunksName = "__mbChunks" + slot;
        var argsName = "__mbArgs" + slot;
        // The array must exist before the first push. It is created fresh for this slot.
        await TargetView.EvalRawAsync("window." + chunksName + " = [];");
        var offset = 0;
        while (offset < b64.Length)
        {
            var len = Math.Min(PayloadChunkSize, b64.Length - offset);
            // Chunks are embedded in single quotes without escaping. Base64 text contains only
            // letters, digits, "+", "/" and "=", and none of these can end a single-quoted
            // JavaScript string.
            await TargetView.EvalRawAsync("window." + chunksName + ".push('" + b64.Substring(offset, len) + "');");
            token.ThrowIfCancellationRequested();
            // offset grows by the full chunk size each time. The last, shorter chunk pushes it
            // past the end, which ends the loop.
            offset += PayloadChunkSize;
        }
        // An empty TagMap is sent as null, so the script reads the target's own tags. In the
        // legacy path, an empty object would instead send every tag to the fallback.
        var map = TagMap is { Count: > 0 } ? TagMap : null;
        // dryRun is sent as the string "1" or "0" because both script paths compare it with ===
        // '1'. tagMap serializes as a JSON object from source tag name to target tag id.
        var jsonArgs = JsonSerializer.Serialize(new
        {
            targetPoiId,
            dryRun = dryRun ? "1" : "0",
            fallbackTagId = FallbackTagId,
            fallbackTagName = FallbackTagName,
            // key = 源分类名称，value = 目标分类 ID；为空时由脚本读取目标门店分类
            tagMap = map,
        });
        // The script text refers to __mbChunks and __mbArgs, and both are rewritten to this slot's
        // names. Replacing the chunks name first is harmless, because "__mbChunks7" does not
        // contain "__mbArgs".
        var script = WriteModelScript.Replace("__mbChunks", chunksName).Replace("__mbArgs", argsName);
        // The arguments are assigned in the same evaluation, just before the script body. The host
        // waits up to 120 s for validation and save.
        var text = await TargetView.RunTaskScriptAsync("window." + argsName + " = " + jsonArgs + ";\n" + script, 120_000);
        // Cleanup of the slot globals is started without awaiting, so the reply is processed
        // without waiting for the deletes.
        _ = TargetView.EvalRawAsync("try { delete window." + chunksName + "; delete window." + argsName + "; } catch (e) { }");
        token.ThrowIfCancellationRequested();
        // A null result tells RunAsync the write timed out, which is different from a reported
        // failure.
        if (text.Length == 0) return null;
        if (Environment.GetEnvironmentVariable("NORVETRA_V2_WRITE_DEBUG") == "1")
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "norvetra-v2-write-debug.txt"), text + Environment.NewLine); }
            catch { }
        }
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var ok = root.TryGetProperty("ok", out var okNode) && okNode.ValueKind == JsonValueKind.True;
        var stage = "";
        var message = "";
        if (root.TryGetProperty("msg", out var msgNode) && msgNode.ValueKind == JsonValueKind.String)
            message = msgNode.GetString() ?? "";
        var tagNote = root.TryGetProperty("tagNote", out var tagNode) && tagNode.ValueKind == JsonValueKind.String
            ? tagNode.GetString() ?? "" : "";
        // newSpuId is read as text from a number or a string. Any other kind leaves it empty.
        var newSpuId = root.TryGetProperty("newSpuId", out var spuNode) &&
                       (spuNode.ValueKind == JsonValueKind.Number || spuNode.ValueKind == JsonValueKind.String)
            ? spuNode.ToString() : "";
        if (string.IsNullOrWhiteSpace(message) && root.TryGetProperty("error", out var errorNode) &&
            errorNode.ValueKind == JsonValueKind.String)
            message = errorNode.GetString() ?? "";
        // A successful dry run with no message gets the standard "validated, not saved" text.
        if (ok && string.IsNullOrWhiteSpace(message) && root.TryGetProperty("dry", out var dryNode) &&
            dryNode.ValueKind == JsonValueKind.True)
            message = "校验通过（试运行未写入）";
        // Failures are labelled by stage: "validate" gets the validation-failed label, and any
        // other or missing stage gets the write-failed label. A numeric code is appended, so stage
        // save, msg "busy" and code 500 give "写入失败：busy（500）".
        if (!ok)
        {
            var rawCode = root.TryGetProperty("code", out var codeNode) && codeNode.ValueKind == JsonValueKind.Number
                ? codeNode.GetInt32() : 0;
            stage = root.TryGetProperty("stage", out var stageNode) && stageNode.ValueKind == JsonValueKind.String
                ? stageNode.GetString() ?? "" : "";
            var label = stage == "validate" ? "校验未通过" : "写入失败";
            message = string.IsNullOrWhiteSpace(message) ? label : label + "：" + message;
            if (rawCode != 0) message += $"（{rawCode}）";
        }
        // The tag note is appended in parentheses, or becomes the whole message when there is no
        // other text.
        if (tagNote.Length > 0)
            message = string.IsNullOrWhiteSpace(message) ? tagNote : message + "（" + tagNote + "）";
        // Only a real save failure outside validation, whose message mentions missing tags and
        // which has a product name to search for, starts the recheck.
        if (!ok && !dryRun && stage != "validate" && IsTargetTagMissingMessage(message) &&
            !string.IsNullOrWhiteSpace(productName))
        {
            // 保存成功时也可能返回标签不存在的错误。这里只检查目标门店搜索结果，
            // 不重试保存；商品已经存在就按成功处理，仍不存在则如实报未确认。
            try
            {
                // Before each search the code waits 600, then 900, then 1,400 ms, about 2.9 s in
                // total, so a product that was in fact saved has time to show up in search.
                foreach (var wait in new[] { 600, 900, 1_400 })
                {
                    await Task.Delay(wait, token);
                    var found = false;
                    // Searches wait their turn on the shared semaphore. It is released in finally
                    // even when the search throws.
                    await targetProductCheck.WaitAsync(token);
                    try
                    {
                        found = await TargetProductExistsAsync(targetPoiId, productName, token);
                    }
                    finally
                    {
                        targetProductCheck.Release();
                    }
                    if (!found) continue;
                    // A confirmed match turns the result into success with an explanatory message,
                    // and no second save is attempted.
                    ok = true;
                    message = "已写入目标门店（平台标签校验异常，已回查确认商品生成）";
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the worker records a manual stop instead of a
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                // Other search errors are logged and leave ok false, which leads to the "still not
                // confirmed" note below.
                AppLog.WriteIgnored(ex);
            }
            if (!ok) message += "；已回查目标门店仍未确认生成，请核对后再重试（本次未自动重复写入）";
        }
        // These defaults apply when nothing else set a message.
        if (string.IsNullOrWhiteSpace(message)) message = ok ? "已写入目标门店" : "写入失败";
        // On success a returned spu id is appended, for example "已写入目标门店（新商品 ID 123）".
        if (ok && newSpuId.Length > 0) message = message + "（新商品 ID " + newSpuId + "）";
        return new ModelWriteResult(ok, message, newSpuId);
    }

    private static StoreSessionIdentity? ParseIdentity(string text)
    {
        // Empty text from a host timeout gives null without parsing.
        if (text.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Missing fields become empty strings or false. A field that is not a string makes
            // GetString throw, and the whole parse returns null.
            var cookiePoi = root.TryGetProperty("cookiePoi", out var cookieNode) ? cookieNode.GetString() ?? "" : "";
            var href = root.TryGetProperty("href", out var hrefNode) ? hrefNode.GetString() ?? "" : "";
            var hasWreq = root.TryGetProperty("hasWreq", out var wreqNode) && wreqNode.ValueKind == JsonValueKind.True;
            var pois = new List<(string, string)>();
            if (root.TryGetProperty("pois", out var poisNode) && poisNode.ValueKind == JsonValueKind.Array)
                foreach (var item in poisNode.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idNode) ? idNode.GetString() ?? "" : "";
                    var name = item.TryGetProperty("name", out var nameNode) ? nameNode.GetString() ?? "" : "";
                    // Store entries without an id are dropped. Names may be empty.
                    if (id.Length > 0) pois.Add((id, name));
                }
            return new StoreSessionIdentity(cookiePoi, pois, hasWreq, href);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>把脚本主体包进异步自执行函数；异常时写入失败结果。</summary>
    private static string Wrap(string body)
        => "window.__mbResult = null;\n(async () => {\n  try {\n" + body +
           "\n  } catch (e) { window.__mbResult = { done: true, ok: false, error: String((e && (e.message || e.msg)) || e), code: (e && e.code) || 0, msg: (e && e.msg) || '' }; }\n})();";

    // 页面脚本共用的辅助：等 webpack 运行时就绪、取商品模型接口、取接口客户端、按源码片段查找新版模块。
    // 辅助本身不抛错（找不到就返回 null）；所有脚本都包在 Wrap 的 try/catch 里。
    private const string EnsureWreqScript =
        "  const __mbEnsureWreq = async () => {\n" +
        "    if (window.__wreq) return window.__wreq;\n" +
        "    const buckets = Object.keys(window).filter(key => /^webpackChunk/.test(key));\n" +
        "    for (const key of buckets) {\n" +
        "      const bucket = window[key];\n" +
        "      if (bucket && bucket.push) { try { bucket.push([['__mbcopy'], {}, function (req) { window.__wreq = req; }]); } catch (e) { } }\n" +
        "      if (window.__wreq) return window.__wreq;\n" +
        "    }\n" +
        "    for (let i = 0; i < 60; i++) { await new Promise(r => setTimeout(r, 250)); if (window.__wreq) return window.__wreq; }\n" +
        "    return null;\n" +
        "  };\n" +
        "  const __mbPickModelApi = (req) => {\n" +
        "    try {\n" +
        "      const m = req(42467);\n" +
        "      if (m && typeof m.sI === 'function' && typeof m.$W === 'function' && typeof m.jn === 'function') return m;\n" +
        "      if (m && m.default && typeof m.default.sI === 'function' && typeof m.default.$W === 'function' && typeof m.default.jn === 'function') return m.default;\n" +
        "    } catch (e) { }\n" +
        "    return null;\n" +
        "  };\n" +
        "  const __mbEnsureModelReq = async () => {\n" +
        "    if (window.__mbModelReq && __mbPickModelApi(window.__mbModelReq)) return window.__mbModelReq;\n" +
        "    window.__mbModelReq = null;\n" +
        "    const scan = () => {\n" +
        "      const buckets = Object.keys(window).filter(key => /^webpackChunk/.test(key));\n" +
        "      for (const key of buckets) {\n" +
        "        const bucket = window[key];\n" +
        "        if (!bucket || !bucket.push) continue;\n" +
        "        let got = null;\n" +
        "        try { bucket.push([['__mbmodel'], {}, function (req) { got = req; }]); } catch (e) { }\n" +
        "        if (got && __mbPickModelApi(got)) { window.__mbModelReq = got; return got; }\n" +
        "      }\n" +
        "      return null;\n" +
        "    };\n" +
        "    let hit = scan();\n" +
        "    if (hit) return hit;\n" +
        "    for (let i = 0; i < 120; i++) { await new Promise(r => setTimeout(r, 250)); hit = scan(); if (hit) return hit; }\n" +
        "    return null;\n" +
        "  };\n" +
        "  const __mbModelApi = (req) => {\n" +
        "    let m = null;\n" +
        "    try { m = req(42467); } catch (e) { return null; }\n" +
        "    if (m && typeof m.sI === 'function') return m;\n" +
        "    if (m && m.default && typeof m.default.sI === 'function') return m.default;\n" +
        "    return m;\n" +
        "  };\n" +
        "  const __mbPickClient = (req) => {\n" +
        "    try {\n" +
        "      const m = req(69499);\n" +
        "      const old = m && (m.Bd || m.PL || m.c1);\n" +
        "      if (old && typeof old.post === 'function') return old;\n" +
        "    } catch (e) { }\n" +
        "    try {\n" +
        "      const m = req(7066);\n" +
        "      const v2 = m && m.Fx;\n" +
        "      if (v2 && typeof v2.post === 'function') return v2;\n" +
        "    } catch (e) { }\n" +
        "    return null;\n" +
        "  };\n" +
        "  const __mbFindV2Module = (req, needle, exportName) => {\n" +
        "    let ids = [];\n" +
        "    try { ids = Object.keys(req.m || {}); } catch (e) { return null; }\n" +
        "    for (const id of ids) {\n" +
        "      let source = '';\n" +
        "      try { source = String(req.m[id] || ''); } catch (e) { continue; }\n" +
        "      if (source.indexOf(needle) < 0) continue;\n" +
        "      let mod = null;\n" +
        "      try { mod = req(id); } catch (e) { continue; }\n" +
        "      if (mod && typeof mod[exportName] === 'function') return { module: mod, id: id };\n" +
        "      if (mod && mod.default && typeof mod.default[exportName] === 'function') return { module: mod.default, id: id };\n" +
        "    }\n" +
        "    return null;\n" +
        "  };";

    // 读取当前会话的门店身份：本地门店列表、cookie 里的门店 ID、页面地址。
    private static readonly string IdentityScript = Wrap(
        "    const list = [];\n" +
        "    try {\n" +
        "      const raw = localStorage.getItem('localAllPoiList');\n" +
        "      const arr = raw ? JSON.parse(raw) : [];\n" +
        "      for (const poi of (arr || [])) list.push({ id: String(poi.poiId || poi.id || poi.wmPoiId || ''), name: poi.poiName || poi.name || poi.shopName || '' });\n" +
        "    } catch (e) { }\n" +
        "    let cookiePoi = '';\n" +
        "    for (const item of document.cookie.split(';')) { const trimmed = item.trim(); if (trimmed.indexOf('wmPoiId=') === 0) cookiePoi = trimmed.slice(8); }\n" +
        "    window.__mbResult = { done: true, ok: true, cookiePoi: cookiePoi, href: location.href, pois: list, hasWreq: !!window.__wreq };");

    /// <summary>
    /// TagListScript reads the tag list through the page's HTTP client. Each tag and sub-tag id
    /// becomes a string and names are trimmed, giving the { id, name, children } shape that
    /// ReadTagTreeAsync parses. A missing runtime or client ends with ok false and a short error
    /// code instead of throwing.
    /// </summary>
    private static readonly string TagListScript = Wrap(
        EnsureWreqScript + "    const args = window.__mbArgs || {};\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, error: 'no-wreq' }; return; }\n" +
        "    const client = __mbPickClient(req);\n" +
        "    if (!client || typeof client.post !== 'function') { window.__mbResult = { done: true, ok: false, error: 'no-client' }; return; }\n" +
        "    const res = await client.post('/reuse/sc/product/retail/r/tagList', { wmPoiId: args.targetPoiId });\n" +
        "    const body = res && (res.data || res);\n" +
        "    const tags = ((body && body.tagList) || []).map(t => ({\n" +
        "      id: String(t.id),\n" +
        "      name: String(t.name || '').trim(),\n" +
        "      children: (t.subTags || []).map(c => ({ id: String(c.id), name: String(c.name || '').trim() }))\n" +
        "    }));\n" +
        "    window.__mbResult = { done: true, ok: true, tags: tags };");

    // 逐个判断目标门店是否已有同名分类：已有复用、没有新建（有父分类则建成二级分类）。
    // 创建后重新读取分类列表确认名称可见；没确认到的记入 failed。
    private static readonly string EnsureTagsScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, error: '页面前端模块未就绪，请刷新门店会话后重试' }; return; }\n" +
        "    const client = __mbPickClient(req);\n" +
        "    if (!client || typeof client.post !== 'function') { window.__mbResult = { done: true, ok: false, error: '页面接口客户端未就绪' }; return; }\n" +
        "    const poi = args.targetPoiId;\n" +
        "    const wanted = args.names || [];\n" +
        "    const wantedParents = args.parents || {};\n" +
        "    const created = [];\n" +
        "    const failed = [];\n" +
        "    async function loadTags() {\n" +
        "      const res = await client.post('/reuse/sc/product/retail/r/tagList', { wmPoiId: poi });\n" +
        "      const body = res && (res.data || res);\n" +
        "      return (body && body.tagList) || [];\n" +
        "    }\n" +
        "    function flatten(list) {\n" +
        "      const map = {};\n" +
        "      for (const tag of list) {\n" +
        "        const name = String(tag.name || '').trim();\n" +
        "        if (name && map[name] === undefined) map[name] = String(tag.id);\n" +
        "        for (const child of (tag.subTags || [])) {\n" +
        "          const childName = String(child.name || '').trim();\n" +
        "          if (childName && map[childName] === undefined) map[childName] = String(child.id);\n" +
        "        }\n" +
        "      }\n" +
        "      return map;\n" +
        "    }\n" +
        "    function findByName(list, name) {\n" +
        "      for (const tag of list) if (String(tag.name || '').trim() === name) return tag;\n" +
        "      return null;\n" +
        "    }\n" +
        "    async function createLevel1(name) {\n" +
        "      const tag = { id: 0, name: name, appTagCode: '', description: '', parentId: 0, topFlag: 0, isLeaf: true, level: 1, timeZone: null, subTags: [] };\n" +
        "      await client.post('/reuse/sc/product/retail/tag/batchSaveTags', { wmPoiId: poi, tagInfo: JSON.stringify(tag) });\n" +
        "    }\n" +
        "    async function createLevel2(parent, name) {\n" +
        "      const parentObj = { id: parent.id, name: parent.name, appTagCode: parent.appTagCode || '', description: '', parentId: 0, topFlag: 0, isLeaf: false, level: 1, timeZone: null, subTags: [] };\n" +
        "      const existing = parent.subTags || [];\n" +
        "      for (const child of existing) parentObj.subTags.push({ id: child.id, name: child.name, appTagCode: child.appTagCode || '', description: '', parentId: parent.id, topFlag: 0, sequence: child.sequence, isLeaf: true, level: 2, topTimeZone: {} });\n" +
        "      parentObj.subTags.push({ id: 0, name: name, appTagCode: '', description: '', parentId: parent.id, topFlag: 0, sequence: existing.length + 1, isLeaf: true, level: 2, topTimeZone: {} });\n" +
        "      await client.post('/reuse/sc/product/retail/tag/batchSaveTags', { wmPoiId: poi, tagInfo: JSON.stringify(parentObj) });\n" +
        "    }\n" +
        "    let list = await loadTags();\n" +
        "    let map = flatten(list);\n" +
        "    for (const rawName of wanted) {\n" +
        "      const name = String(rawName || '').trim();\n" +
        "      if (!name || name === '未分类') continue;\n" +
        "      if (map[name] !== undefined) continue;\n" +
        "      const parentName = String(wantedParents[name] || '').trim();\n" +
        "      try {\n" +
        "        if (parentName && parentName !== '未分类') {\n" +
        "          let parent = findByName(list, parentName);\n" +
        "          if (!parent) {\n" +
        "            await createLevel1(parentName);\n" +
        "            list = await loadTags();\n" +
        "            parent = findByName(list, parentName);\n" +
        "          }\n" +
        "          if (!parent) { failed.push({ name: name, msg: '父分类创建失败' }); continue; }\n" +
        "          await createLevel2(parent, name);\n" +
        "        } else {\n" +
        "          await createLevel1(name);\n" +
        "        }\n" +
        "        list = await loadTags();\n" +
        "        map = flatten(list);\n" +
        "        if (map[name] !== undefined) created.push(name);\n" +
        "        else failed.push({ name: name, msg: '接口未返回新分类' });\n" +
        "      } catch (e) {\n" +
        "        failed.push({ name: name, msg: String((e && (e.msg || e.message)) || e) });\n" +
        "      }\n" +
        "    }\n" +
        "    const tags = Object.keys(map).map(key => ({ name: key, id: map[key] }));\n" +
        "    window.__mbResult = { done: true, ok: failed.length === 0, tags: tags, created: created, failed: failed };");

    /// <summary>
    /// ListSpusScript pages the product search endpoint with an empty search word, 100 per page. It
    /// stops at the first page shorter than 100 or after page 80, so at most 8,000 names are read,
    /// and it pauses 250 ms between pages. It reports total and pages, but the C# side reads only
    /// names.
    /// </summary>
    private static readonly string ListSpusScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, error: 'no-wreq' }; return; }\n" +
        "    const client = __mbPickClient(req);\n" +
        "    if (!client || typeof client.post !== 'function') { window.__mbResult = { done: true, ok: false, error: 'no-client' }; return; }\n" +
        "    const base = { wmPoiId: args.targetPoiId, needTag: 1, needCount: 1, needCombinationSpu: 2, brandId: 0, tagId: 0, searchWord: '', state: 0, saleStatus: 0, limitSale: 0, noStockAutoClear: -1, stockState: 0, minMonthSale: -1, maxMonthSale: -1, sellState: 0, minPrice: -1, maxPrice: -1, productProblem: 0, tabStatus: 0, sortType: 0, productProblems: '' };\n" +
        "    const names = [];\n" +
        "    let total = 0;\n" +
        "    let pages = 0;\n" +
        "    for (let pageNum = 1; pageNum <= 80; pageNum++) {\n" +
        "      const params = Object.assign({}, base, { pageSize: 100, pageNum: pageNum });\n" +
        "      const res = await client.post('/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0', params);\n" +
        "      const body = res && (res.data || res);\n" +
        "      const inner = body && body.data ? body.data : body;\n" +
        "      const list = (inner && (inner.productList || inner.spuList || inner.list)) || [];\n" +
        "      if (inner && inner.totalCount !== undefined) total = inner.totalCount;\n" +
        "      else if (inner && inner.total !== undefined) total = inner.total;\n" +
        "      for (const item of list) names.push(String(item.name || '').trim());\n" +
        "      pages = pageNum;\n" +
        "      if (list.length < 100) break;\n" +
        "      await new Promise(function (resolve) { setTimeout(resolve, 250); });\n" +
        "    }\n" +
        "    window.__mbResult = { done: true, ok: true, total: total, pages: pages, names: names };");

    // 按名称搜索目标门店，逐条精确比对名称；最多查 10 页。
    private static readonly string ProductExistsScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const wanted = String(args.name || '').trim();\n" +
        "    if (!wanted) { window.__mbResult = { done: true, ok: false, found: false, error: 'empty-name' }; return; }\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, found: false, error: 'no-wreq' }; return; }\n" +
        "    const client = __mbPickClient(req);\n" +
        "    if (!client || typeof client.post !== 'function') { window.__mbResult = { done: true, ok: false, found: false, error: 'no-client' }; return; }\n" +
        "    const base = { wmPoiId: args.targetPoiId, needTag: 1, needCount: 1, needCombinationSpu: 2, brandId: 0, tagId: 0, searchWord: wanted, state: 0, saleStatus: 0, limitSale: 0, noStockAutoClear: -1, stockState: 0, minMonthSale: -1, maxMonthSale: -1, sellState: 0, minPrice: -1, maxPrice: -1, productProblem: 0, tabStatus: 0, sortType: 0, productProblems: '' };\n" +
        "    let pages = 0;\n" +
        "    for (let pageNum = 1; pageNum <= 10; pageNum++) {\n" +
        "      const params = Object.assign({}, base, { pageSize: 100, pageNum: pageNum });\n" +
        "      const res = await client.post('/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0', params);\n" +
        "      const body = res && (res.data || res);\n" +
        "      const inner = body && body.data ? body.data : body;\n" +
        "      const list = (inner && (inner.productList || inner.spuList || inner.list)) || [];\n" +
        "      for (const item of list) {\n" +
        "        if (String(item.name || '').trim() !== wanted) continue;\n" +
        "        window.__mbResult = { done: true, ok: true, found: true, id: String(item.id || item.spuId || ''), pages: pageNum };\n" +
        "        return;\n" +
        "      }\n" +
        "      pages = pageNum;\n" +
        "      if (list.length < 100) break;\n" +
        "      await new Promise(function (resolve) { setTimeout(resolve, 200); });\n" +
        "    }\n" +
        "    window.__mbResult = { done: true, ok: true, found: false, pages: pages };");

    // “跨门店复制 → 复制门店全部商品”专用：逐页枚举门店在售/下架商品的 SPU ID / 名称 / 分类 / 图片。
    // 分页参数与 ListSpusScript 相同：单页 100 条、不足 100 条即停、最多 80 页；只读列表，不载入商品详情。
    private static readonly string StoreProductsScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, error: 'no-wreq' }; return; }\n" +
        "    const client = __mbPickClient(req);\n" +
        "    if (!client || typeof client.post !== 'function') { window.__mbResult = { done: true, ok: false, error: 'no-client' }; return; }\n" +
        "    const base = { wmPoiId: args.targetPoiId, needTag: 1, needCount: 1, needCombinationSpu: 2, brandId: 0, tagId: 0, searchWord: '', state: 0, saleStatus: 0, limitSale: 0, noStockAutoClear: -1, stockState: 0, minMonthSale: -1, maxMonthSale: -1, sellState: 0, minPrice: -1, maxPrice: -1, productProblem: 0, tabStatus: 0, sortType: 0, productProblems: '' };\n" +
        "    const products = [];\n" +
        "    for (let pageNum = 1; pageNum <= 80; pageNum++) {\n" +
        "      const params = Object.assign({}, base, { pageSize: 100, pageNum: pageNum });\n" +
        "      const res = await client.post('/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0', params);\n" +
        "      const body = res && (res.data || res);\n" +
        "      const inner = body && body.data ? body.data : body;\n" +
        "      const list = (inner && (inner.productList || inner.spuList || inner.list)) || [];\n" +
        "      for (const item of list) products.push({ id: String(item.id || item.spuId || ''), name: String(item.name || ''), category: String(item.categoryName || ''), picture: String(item.picture || '') });\n" +
        "      if (list.length < 100) break;\n" +
        "      await new Promise(function (resolve) { setTimeout(resolve, 200); });\n" +
        "    }\n" +
        "    window.__mbResult = { done: true, ok: true, products: products };");

    // 只确认当前门店后台模块是否挂上；不读写任何商品数据。
    // 新版页面有接口客户端即算就绪；老版需要 42467 同时含 sI(校验)、$W(保存)、jn(读取)。
    // 脚本自身最多等 budget（默认 12 秒），C# 端再给 20 秒余量。
    private static readonly string ModelProbeScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const budget = args.budgetMs || 12000;\n" +
        "    const started = Date.now();\n" +
        "    const check = () => {\n" +
        "      let req = window.__wreq || null;\n" +
        "      if (!req) {\n" +
        "        const buckets = Object.keys(window).filter(key => /^webpackChunk/.test(key));\n" +
        "        for (const key of buckets) {\n" +
        "          const bucket = window[key];\n" +
        "          if (bucket && bucket.push) { try { bucket.push([['__mbcheck'], {}, function (r) { req = r; }]); } catch (e) { } }\n" +
        "          if (req) break;\n" +
        "        }\n" +
        "      }\n" +
        "      if (!req) return 'no-runtime';\n" +
        "      window.__wreq = req;\n" +
        "      const client = __mbPickClient(req);\n" +
        "      if (client && (location.pathname.indexOf('/detail-v2/') >= 0 || typeof client.get === 'function')) return 'ok';\n" +
        "      let m = null;\n" +
        "      try { m = req(42467); } catch (e) { }\n" +
        "      let api = null;\n" +
        "      if (m && typeof m.sI === 'function') api = m;\n" +
        "      else if (m && m.default && typeof m.default.sI === 'function') api = m.default;\n" +
        "      if (api && typeof api.$W === 'function' && typeof api.jn === 'function') return 'ok';\n" +
        "      return 'no-module';\n" +
        "    };\n" +
        "    let verdict = check();\n" +
        "    while (verdict !== 'ok' && Date.now() - started < budget) {\n" +
        "      await new Promise(function (resolve) { setTimeout(resolve, 500); });\n" +
        "      verdict = check();\n" +
        "    }\n" +
        "    window.__mbResult = { done: true, ok: verdict === 'ok', why: verdict, waited: Date.now() - started };");

    // 读取源商品：新版详情页走 uniDetail 接口，老版走页面模型的 jn。
    private static readonly string ReadModelScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, error: 'no-model-api', msg: '商品编辑模块未就绪（等待约 30 秒），请刷新门店会话后重试' }; return; }\n" +
        "    let v2Client = null;\n" +
        "    try { const v2 = req(7066); v2Client = v2 && v2.Fx; } catch (e) { v2Client = null; }\n" +
        "    const useV2 = location.pathname.indexOf('/detail-v2/') >= 0 && v2Client && typeof v2Client.get === 'function';\n" +
        "    if (useV2) {\n" +
        "      const res = await v2Client.get('/reuse/sc/product/uniapi/product/uniDetail', { params: {\n" +
        "        spuId: args.spuId,\n" +
        "        wmPoiId: args.poiId,\n" +
        "        'controlField.mergeSnapShotInfoToTpl': true,\n" +
        "        'controlField.fetchDelegateInfo': true\n" +
        "      }});\n" +
        "      const detail = res && res.data ? res.data : res;\n" +
        "      const model = detail && (detail.uniProductVo || detail.product);\n" +
        "      if (!model) { window.__mbResult = { done: true, ok: false, error: 'no-v2-product', msg: '新版商品详情没有返回商品数据' }; return; }\n" +
        "      const json = JSON.stringify(model);\n" +
        "      window.__mbResult = { done: true, ok: true, b64: btoa(unescape(encodeURIComponent(json))), len: json.length, format: 'v2', name: model && model.name, categoryId: model && model.category && model.category.categoryId };\n" +
        "      return;\n" +
        "    }\n" +
        "    const api = __mbModelApi(req);\n" +
        "    if (!api || typeof api.jn !== 'function') { window.__mbResult = { done: true, ok: false, error: 'no-jn', msg: '页面商品模块缺少读取方法，请刷新门店会话后重试' }; return; }\n" +
        "    const model = await api.jn({ spuId: args.spuId, poiId: args.poiId }, {});\n" +
        "    const json = JSON.stringify(model);\n" +
        "    window.__mbResult = { done: true, ok: true, b64: btoa(unescape(encodeURIComponent(json))), len: json.length, format: 'legacy', name: model && model.name, categoryId: model && model.categoryId };");

    /// <summary>
    /// WriteModelScript decodes the joined chunks and takes one of two paths. The v2 path runs when
    /// the payload carries __v2Template, looks like raw v2 data, or the page is a detail-v2 page.
    /// It copies legacy fields onto a cloned template, clears ids and sales counters, remaps tags
    /// by name, pre-validates, and saves through the page's save module or a direct POST. Otherwise
    /// the legacy model API validates with sI and saves with $W. Each exit shown sets __mbResult
    /// with ok, usually a validate or save stage, msg and tagNote.
    /// </summary>
    private static readonly string WriteModelScript = Wrap(
        EnsureWreqScript +
        "    const args = window.__mbArgs || {};\n" +
        "    const req = await __mbEnsureWreq();\n" +
        "    if (!req) { window.__mbResult = { done: true, ok: false, error: 'no-model-api', msg: '商品编辑模块未就绪（等待约 30 秒），请刷新门店会话后重试' }; return; }\n" +
        "    const b64 = (window.__mbChunks || []).join('');\n" +
        "    if (!b64) { window.__mbResult = { done: true, ok: false, error: 'no-payload', msg: '商品数据为空' }; return; }\n" +
        "    const model = JSON.parse(decodeURIComponent(escape(atob(b64))));\n" +
        "    const isV2Raw = !!(model && model.category && model.category.categoryId && Array.isArray(model.skus) && model.skus.some(item => item && item.productSku));\n" +
        "    const v2Template = model && model.__v2Template;\n" +
        "    if (v2Template || isV2Raw || location.pathname.indexOf('/detail-v2/') >= 0) {\n" +
        "      let base = null;\n" +
        "      try { base = JSON.parse(JSON.stringify(v2Template || model)); }\n" +
        "      catch (e) { window.__mbResult = { done: true, ok: false, stage: 'validate', msg: '新版商品数据解析失败：' + String((e && e.message) || e) }; return; }\n" +
        "      const legacy = v2Template ? model : null;\n" +
        "      const v2Notes = [];\n" +
        "      const asNumber = (value, fallback) => {\n" +
        "        const parsed = Number(value);\n" +
        "        return Number.isFinite(parsed) ? parsed : fallback;\n" +
        "      };\n" +
        "      const setPropValue = (list, value) => {\n" +
        "        if (!Array.isArray(list)) return;\n" +
        "        for (const item of list) {\n" +
        "          if (!item || !Array.isArray(item.productPropValues) || !item.productPropValues.length) continue;\n" +
        "          item.productPropValues[0].value = value;\n" +
        "          return;\n" +
        "        }\n" +
        "      };\n" +
        "      if (legacy) {\n" +
        "        base.name = legacy.name || base.name;\n" +
        "        if (legacy.description) base.productTextDesc = legacy.description;\n" +
        "        const legacyPictures = Array.isArray(legacy.pictureList) ? legacy.pictureList : (Array.isArray(legacy.pictures) ? legacy.pictures : []);\n" +
        "        if (legacyPictures.length) {\n" +
        "          base.basePic = legacyPictures.filter(url => typeof url === 'string' && url.length > 8).map((url, index) => ({ productPicInfo: { picUrl: url, sequence: index + 1 }, productPicId: null, productPicExtend: '' }));\n" +
        "        } else if (Array.isArray(legacy.pictureList) && legacy.pictureList.length === 0) {\n" +
        "          base.basePic = [];\n" +
        "        }\n" +
        "        const legacySkus = Array.isArray(legacy.skuList) ? legacy.skuList : [];\n" +
        "        if (legacySkus.length && Array.isArray(base.skus) && base.skus.length) {\n" +
        "          const replaceSkus = legacy.__mbReplaceSkus === true;\n" +
        "          const clone = value => value ? JSON.parse(JSON.stringify(value)) : null;\n" +
        "          const templateSku = base.skus[0];\n" +
        "          const mappedSkus = [];\n" +
        "          const specValues = [];\n" +
        "          let firstSellStatus = null;\n" +
        "          let minPrice = null;\n" +
        "          let totalStock = 0;\n" +
        "          for (let index = 0; index < legacySkus.length; index++) {\n" +
        "            const legacySku = legacySkus[index];\n" +
        "            let baseSku = replaceSkus ? null : (base.skus[index] || null);\n" +
        "            let ps = baseSku && baseSku.productSku;\n" +
        "            if (!ps) {\n" +
        "              baseSku = clone(templateSku);\n" +
        "              ps = baseSku && baseSku.productSku;\n" +
        "            }\n" +
        "            if (!ps) continue;\n" +
        "            ps.productSkuId = ps.productSkuId || {};\n" +
        "            ps.productSkuId.id = 0;\n" +
        "            delete ps.productId;\n" +
        "            const price = Number(legacySku.price && legacySku.price.value);\n" +
        "            if (Number.isFinite(price) && price > 0) {\n" +
        "              ps.productSkuPrice = Object.assign({}, ps.productSkuPrice || {}, { price: price });\n" +
        "              minPrice = minPrice === null ? price : Math.min(minPrice, price);\n" +
        "            }\n" +
        "            const stock = Number(legacySku.stock);\n" +
        "            if (Number.isFinite(stock) && stock >= 0) {\n" +
        "              ps.productSkuStock = Object.assign({}, ps.productSkuStock || {}, { stock: Math.round(stock) });\n" +
        "              totalStock += Math.round(stock);\n" +
        "            }\n" +
        "            const upc = legacySku.upcCode && typeof legacySku.upcCode === 'object' ? legacySku.upcCode.value : legacySku.upcCode;\n" +
        "            const hasUpcField = Object.prototype.hasOwnProperty.call(legacySku, 'upcCode');\n" +
        "            if (upc) ps.productSkuUpc = Object.assign({}, ps.productSkuUpc || {}, { upc: String(upc) });\n" +
        "            else if (hasUpcField) ps.productSkuUpc = Object.assign({}, ps.productSkuUpc || {}, { upc: '' });\n" +
        "            const spec = String(legacySku.spec || '').trim();\n" +
        "            if (spec) {\n" +
        "              ps.skuSpec = ps.skuSpec || {};\n" +
        "              ps.skuSpec.spec = spec;\n" +
        "              if (replaceSkus) {\n" +
        "                const parts = spec.split(/[\\/|｜]/).map(part => part.trim()).filter(part => part.length > 0);\n" +
        "                let attrs = ps.skuSpec.saleAttrs;\n" +
        "                if (!Array.isArray(attrs) || !attrs.length) attrs = clone((base.saleAttr && base.saleAttr[0] && [base.saleAttr[0]]) || []);\n" +
        "                if (Array.isArray(attrs) && attrs.length) {\n" +
        "                  for (let attrIndex = 0; attrIndex < attrs.length; attrIndex++) {\n" +
        "                    const attr = attrs[attrIndex];\n" +
        "                    if (!attr) continue;\n" +
        "                    const value = parts[attrIndex] || (attrIndex === 0 ? spec : '');\n" +
        "                    if (!value) continue;\n" +
        "                    const proto = Array.isArray(attr.productPropValues) && attr.productPropValues[0] ? clone(attr.productPropValues[0]) : {};\n" +
        "                    proto.id = 0;\n" +
        "                    proto.value = value;\n" +
        "                    proto.sequence = attrIndex + 1;\n" +
        "                    proto.isDefault = index === 0 ? 0 : 0;\n" +
        "                    attr.productPropValues = [proto];\n" +
        "                  }\n" +
        "                  ps.skuSpec.saleAttrs = attrs;\n" +
        "                }\n" +
        "              }\n" +
        "              if (specValues.indexOf(spec) < 0) specValues.push(spec);\n" +
        "            }\n" +
        "            const shelf = String(legacySku.shelfNum || legacySku.sourceFoodCode || '');\n" +
        "            ps.locationCode = shelf;\n" +
        "            ps.productSkuId.sourceFoodCode = String(legacySku.sourceFoodCode || shelf);\n" +
        "            const skuSell = Number(legacySku.sellStatus);\n" +
        "            if (Number.isFinite(skuSell)) ps.sellStatus = skuSell;\n" +
        "            if (firstSellStatus === null && Number.isFinite(skuSell)) firstSellStatus = skuSell;\n" +
        "            if (Number.isFinite(Number(legacySku.minOrderCount))) ps.minOrderCount = Number(legacySku.minOrderCount);\n" +
        "            ps.sequence = index + 1;\n" +
        "            mappedSkus.push(baseSku);\n" +
        "          }\n" +
        "          if (mappedSkus.length) {\n" +
        "            base.skus = mappedSkus;\n" +
        "            if (firstSellStatus !== null) base.sellStatus = firstSellStatus;\n" +
        "            if (minPrice !== null) base.minPrice = minPrice;\n" +
        "            base.totalStock = totalStock;\n" +
        "          }\n" +
        "          if (replaceSkus && specValues.length && Array.isArray(base.saleAttr) && base.saleAttr.length) {\n" +
        "            const attr = base.saleAttr[0];\n" +
        "            const proto = Array.isArray(attr.productPropValues) && attr.productPropValues[0] ? clone(attr.productPropValues[0]) : {};\n" +
        "            attr.productPropValues = specValues.map((value, index) => {\n" +
        "              const item = clone(proto);\n" +
        "              item.id = 0;\n" +
        "              item.value = value;\n" +
        "              item.sequence = index + 1;\n" +
        "              item.isDefault = index === 0 ? 0 : 0;\n" +
        "              return item;\n" +
        "            });\n" +
        "            base.saleAttr = [attr];\n" +
        "          }\n" +
        "        }\n" +
        "      }\n" +
        "      delete base.spuId;\n" +
        "      delete base.wmPoiId;\n" +
        "      delete base.merchantId;\n" +
        "      delete base.productTpl;\n" +
        "      delete base.spId;\n" +
        "      delete base.auditInfo;\n" +
        // 写入前清零源商品的统计字段。
        "      base.skuSellCount = {};\n" +
        "      base.totalSellCount = 0;\n" +
        "      base.relSupplierCount = 0;\n" +
        "      if (Array.isArray(base.basePic)) {\n" +
        "        for (const picture of base.basePic) if (picture) picture.productPicId = null;\n" +
        "      }\n" +
        "      if (!Array.isArray(base.skus) || !base.skus.length) { window.__mbResult = { done: true, ok: false, stage: 'validate', msg: '新版商品缺少规格数据' }; return; }\n" +
        "      for (const sku of base.skus) {\n" +
        "        const ps = sku && sku.productSku;\n" +
        "        if (!ps) continue;\n" +
        "        ps.productSkuId = ps.productSkuId || {};\n" +
        "        ps.productSkuId.id = 0;\n" +
        "        delete ps.productId;\n" +
        "      }\n" +
        "      const byName = {};\n" +
        "      const provided = args.tagMap || null;\n" +
        "      if (provided) for (const key of Object.keys(provided)) byName[key] = String(provided[key]);\n" +
        "      const tagNames = [];\n" +
        "      const addTagName = name => { const text = String(name || '').trim(); if (text && tagNames.indexOf(text) < 0) tagNames.push(text); };\n" +
        "      if (legacy && Array.isArray(legacy.tagList)) for (const tag of legacy.tagList) addTagName(tag && (tag.tagName || tag.name));\n" +
        "      if (Array.isArray(base.tagList)) for (const item of base.tagList) {\n" +
        "        const tag = item && item.tag ? item.tag : item;\n" +
        "        addTagName(tag && (tag.name || tag.tagName));\n" +
        "      }\n" +
        "      const targetNames = {};\n" +
        "      let firstTargetTag = null;\n" +
        "      if (Object.keys(byName).length === 0) {\n" +
        "        try {\n" +
        "          const v2mod = req(7066) || {};\n" +
        "          const jsonClient = v2mod.Iz || v2mod.Fx;\n" +
        "          if (jsonClient && typeof jsonClient.post === 'function') {\n" +
        "            const tagRes = await jsonClient.post('/reuse/sc/product/retail/r/tagList', { wmPoiId: args.targetPoiId });\n" +
        "            const tagBody = tagRes && (tagRes.data || tagRes);\n" +
        "            for (const tag of ((tagBody && tagBody.tagList) || [])) {\n" +
        "              const name = String(tag.name || '').trim();\n" +
        "              if (name) byName[name] = String(tag.id);\n" +
        "              if (name && !firstTargetTag) firstTargetTag = { id: String(tag.id), name: name };\n" +
        "              for (const child of (tag.subTags || [])) {\n" +
        "                const childName = String(child.name || '').trim();\n" +
        "                if (childName && byName[childName] === undefined) byName[childName] = String(child.id);\n" +
        "              }\n" +
        "            }\n" +
        "          }\n" +
        "        } catch (e) { v2Notes.push('目标分类读取失败'); }\n" +
        "      }\n" +
        "      const firstKey = Object.keys(byName)[0] || '';\n" +
        "      const firstTarget = firstTargetTag || (firstKey ? { id: byName[firstKey], name: '' } : null);\n" +
        "      const fallbackId = String(args.fallbackTagId || (firstTarget ? firstTarget.id : ''));\n" +
        "      const fallbackName = String(args.fallbackTagName || (firstTarget ? firstTarget.name : ''));\n" +
        "      const remappedTags = [];\n" +
        "      const usedTagIds = {};\n" +
        "      const unmatchedTags = [];\n" +
        "      for (const name of tagNames) {\n" +
        "        const id = byName[name];\n" +
        "        if (id && !usedTagIds[id]) {\n" +
        "          remappedTags.push({ tag: { tagId: { id: asNumber(id, id) }, name: name } });\n" +
        "          usedTagIds[id] = 1;\n" +
        "        } else if (!id && unmatchedTags.indexOf(name) < 0) unmatchedTags.push(name);\n" +
        "      }\n" +
        "      if (remappedTags.length === 0 && fallbackId && !usedTagIds[fallbackId]) {\n" +
        "        remappedTags.push({ tag: { tagId: { id: asNumber(fallbackId, fallbackId) }, name: fallbackName } });\n" +
        "        usedTagIds[fallbackId] = 1;\n" +
        "      }\n" +
        "      base.tagList = remappedTags;\n" +
        "      if (unmatchedTags.length) v2Notes.push('目标店没有分类 ' + unmatchedTags.join('、') + (fallbackName ? '，已归入「' + fallbackName + '」' : ''));\n" +
        "      const body = { uniProductVo: base, itemProductType: 1, bizEntrance: 'pc-poi-unisave', extendInfo: { applyRecordIds: [] } };\n" +
        "      let pre = null;\n" +
        "      let preApi = null;\n" +
        "      try {\n" +
        "        const fixedPre = req(79546);\n" +
        "        if (fixedPre && typeof fixedPre.OU === 'function') preApi = fixedPre;\n" +
        "        else { const hit = __mbFindV2Module(req, '/reuse/sc/product/uniapi/product/uniPreValidate', 'OU'); if (hit) preApi = hit.module; }\n" +
        "        if (preApi) {\n" +
        "          pre = await preApi.OU({ uniProductVo: base, wmPoiId: args.targetPoiId, bizEntrance: 'pc-poi-unisave', extendInfo: { applyRecordIds: [] } });\n" +
        "        } else {\n" +
        "          const saveHit = __mbFindV2Module(req, '/reuse/sc/product/uniapi/product/uniSaveOrUpdate', 'M1');\n" +
        "          if (saveHit && typeof saveHit.module.M1 === 'function') pre = await saveHit.module.M1({ uniProductVo: base, extendInfo: { applyRecordIds: [] } });\n" +
        "        }\n" +
        "      } catch (e) {\n" +
        "        window.__mbResult = { done: true, ok: false, stage: 'validate', code: (e && e.code) || 0, msg: (e && (e.msg || e.message)) || String(e), tagNote: v2Notes.join('；') };\n" +
        "        return;\n" +
        "      }\n" +
        "      if (!pre) {\n" +
        "        window.__mbResult = { done: true, ok: false, stage: 'validate', msg: '平台商品校验模块未就绪，请刷新目标门店页面后重试', tagNote: v2Notes.join('；') };\n" +
        "        return;\n" +
        "      }\n" +
        "      const prePayload = pre && pre.data ? pre.data : pre;\n" +
        "      const preCode = pre && pre.code !== undefined ? pre.code : (prePayload && prePayload.code);\n" +
        "      const preLegal = prePayload ? prePayload.isLegal : null;\n" +
        "      if ((preCode !== undefined && preCode !== null && Number(preCode) !== 0) || (preLegal !== undefined && preLegal !== null && Number(preLegal) === 0)) {\n" +
        "        const preMsg = (pre && (pre.message || pre.msg)) || (prePayload && (prePayload.message || prePayload.msg)) || '商品校验未通过';\n" +
        "        window.__mbResult = { done: true, ok: false, stage: 'validate', code: preCode || 0, msg: preMsg, tagNote: v2Notes.join('；'), debug: pre };\n" +
        "        return;\n" +
        "      }\n" +
        "      if (args.dryRun === '1') {\n" +
        "        window.__mbResult = { done: true, ok: true, dry: true, msg: '校验通过（试运行未写入）', tagNote: v2Notes.join('；') };\n" +
        "        return;\n" +
        "      }\n" +
        "      let saved = null;\n" +
        "      try {\n" +
        // 与门店页面自己的保存同字段：poiId + body + context。
        "        let saveMod = req(20170);\n" +
        "        if (!saveMod || typeof saveMod.iA !== 'function') {\n" +
        "          const hit = __mbFindV2Module(req, '/reuse/sc/product/uniapi/product/uniSaveOrUpdate', 'iA');\n" +
        "          saveMod = hit ? hit.module : null;\n" +
        "        }\n" +
        "        if (saveMod && typeof saveMod.iA === 'function') {\n" +
        "          saved = await saveMod.iA({ poiId: args.targetPoiId, body: body, context: { biz: '单个商品手动修改（单店）', traceId: 'mb-' + Date.now() + '-' + Math.random().toString(36).slice(2, 8), entrance: 'pc-poi-unisave' } });\n" +
        "        } else {\n" +
        "          const jsonClient = (req(7066) || {}).Iz;\n" +
        "          if (!jsonClient || typeof jsonClient.post !== 'function') throw new Error('新版保存客户端未就绪');\n" +
        "          const context = { product_source_client: 'PC', product_source_role: 'B', product_source_biz: '单个商品手动修改（单店）', product_source_ext: '', product_process_id: 'mb-' + Date.now(), product_source_entrance: 'pc-poi-unisave' };\n" +
        "          const encoded = btoa(unescape(encodeURIComponent(JSON.stringify(context))));\n" +
        "          saved = await jsonClient.post('/reuse/sc/product/uniapi/product/uniSaveOrUpdate?wmPoiId=' + encodeURIComponent(args.targetPoiId), body, { headers: { 'M-Context': encoded } });\n" +
        "        }\n" +
        "      } catch (e) {\n" +
        "        window.__mbResult = { done: true, ok: false, stage: 'save', code: (e && e.code) || 0, msg: (e && (e.msg || e.message)) || String(e), tagNote: v2Notes.join('；') };\n" +
        "        return;\n" +
        "      }\n" +
        "      const savedCode = saved && (saved.code !== undefined ? saved.code : (saved.data && saved.data.code));\n" +
        "      const savedMsg = (saved && (saved.message || saved.msg || (saved.data && (saved.data.message || saved.data.msg)))) || '';\n" +
        "      const savedSpu = saved && (saved.data ? (saved.data.spuId || saved.data.id) : (saved.spuId || saved.id));\n" +
        "      const savedOk = savedCode === undefined || savedCode === null || Number(savedCode) === 0;\n" +
        "      window.__mbResult = { done: true, ok: savedOk, v2: true, stage: 'save', code: savedCode || 0, msg: savedMsg || (savedOk ? '已写入目标门店' : '写入失败'), newSpuId: savedSpu || '', tagNote: v2Notes.join('；') };\n" +
        "      return;\n" +
        "    }\n" +
        "    const api = __mbModelApi(req);\n" +
        "    if (!api || typeof api.sI !== 'function' || typeof api.$W !== 'function') { window.__mbResult = { done: true, ok: false, stage: 'validate', msg: '页面商品模块未就绪（校验/保存方法缺失），请刷新门店会话后重试' }; return; }\n" +
        "    model.id = 0;\n" +
        "    delete model.__id__;\n" +
        "    delete model.spId;\n" +
        "    if (model.skuList) { for (const sku of model.skuList) { delete sku.id; delete sku.__id__; delete sku.originSkuId; } }\n" +
        "    let tagNote = '';\n" +
        "    try {\n" +
        "      const byName = {};\n" +
        "      const provided = args.tagMap || null;\n" +
        "      if (provided) {\n" +
        "        for (const key of Object.keys(provided)) byName[key] = String(provided[key]);\n" +
        "      } else {\n" +
        "        if (!window.__mbTargetTags) {\n" +
        "          window.__mbTargetTags = [];\n" +
        "          let clientMod = null;\n" +
        "          try { clientMod = req(69499); } catch (e) { clientMod = null; }\n" +
        "          if (!clientMod || !(clientMod.Bd || clientMod.PL || clientMod.c1)) {\n" +
        "            const anyReq = await __mbEnsureWreq();\n" +
        "            if (anyReq) { try { clientMod = anyReq(69499); } catch (e) { clientMod = null; } }\n" +
        "          }\n" +
        "          const client = clientMod && (clientMod.Bd || clientMod.PL || clientMod.c1);\n" +
        "          if (client && typeof client.post === 'function') {\n" +
        "            const listRes = await client.post('/reuse/sc/product/retail/r/tagList', { wmPoiId: args.targetPoiId });\n" +
        "            const listBody = listRes && (listRes.data || listRes);\n" +
        "            window.__mbTargetTags = ((listBody && listBody.tagList) || []).map(t => ({ id: String(t.id), name: String(t.name || '').trim(), children: (t.subTags || []).map(c => ({ id: String(c.id), name: String(c.name || '').trim() })) }));\n" +
        "          }\n" +
        "        }\n" +
        "        for (const tag of (window.__mbTargetTags || [])) {\n" +
        "          byName[tag.name] = tag.id;\n" +
        "          for (const child of (tag.children || [])) if (byName[child.name] === undefined) byName[child.name] = child.id;\n" +
        "        }\n" +
        "      }\n" +
        "      const firstTag = (window.__mbTargetTags && window.__mbTargetTags[0]) || null;\n" +
        "      const firstId = firstTag ? firstTag.id : (Object.keys(byName).length ? byName[Object.keys(byName)[0]] : '');\n" +
        "      const fallbackId = args.fallbackTagId ? String(args.fallbackTagId) : firstId;\n" +
        "      const fallbackName = args.fallbackTagName || (firstTag ? firstTag.name : '');\n" +
        "      const remapped = [];\n" +
        "      const used = {};\n" +
        "      const unmatched = [];\n" +
        "      for (const tag of (model.tagList || [])) {\n" +
        "        const name = String(tag.tagName || tag.name || '').trim();\n" +
        "        if (!name) continue;\n" +
        "        if (byName[name]) { if (!used[byName[name]]) { remapped.push({ id: byName[name], name: name }); used[byName[name]] = 1; } }\n" +
        "        else if (unmatched.indexOf(name) < 0) unmatched.push(name);\n" +
        "      }\n" +
        "      if (unmatched.length && fallbackId && !used[fallbackId]) { remapped.push({ id: fallbackId, name: fallbackName }); used[fallbackId] = 1; }\n" +
        "      model.tagList = remapped;\n" +
        "      if (unmatched.length) tagNote = '目标店没有分类 ' + unmatched.join('、') + '，已归入「' + (fallbackName || '默认分类') + '」';\n" +
        "    } catch (e) { tagNote = '分类处理异常：' + String((e && (e.msg || e.message)) || e); }\n" +
        "    try {\n" +
        "      await api.sI({ poiId: args.targetPoiId, product: model, context: { editSource: window } });\n" +
        "    } catch (e) {\n" +
        "      window.__mbResult = { done: true, ok: false, stage: 'validate', code: (e && e.code) || 0, msg: (e && (e.msg || e.message)) || String(e), tagNote: tagNote };\n" +
        "      return;\n" +
        "    }\n" +
        "    if (args.dryRun === '1') { window.__mbResult = { done: true, ok: true, dry: true, msg: '校验通过（试运行未写入）', tagNote: tagNote }; return; }\n" +
        "    let res = null;\n" +
        "    try {\n" +
        "      res = await api.$W({ poiId: args.targetPoiId, product: model, context: { editSource: window } });\n" +
        "    } catch (e) {\n" +
        "      window.__mbResult = { done: true, ok: false, stage: 'save', code: (e && e.code) || 0, msg: (e && (e.msg || e.message)) || String(e), tagNote: tagNote };\n" +
        "      return;\n" +
        "    }\n" +
        "    const code = res && (res.code !== undefined ? res.code : (res.data && res.data.code));\n" +
        "    const msg = (res && (res.msg || (res.data && res.data.msg))) || '';\n" +
        "    const newSpuId = res && (res.data ? (res.data.spuId || res.data.id) : (res.spuId || res.id));\n" +
        "    window.__mbResult = { done: true, ok: code === 0 || code === undefined || code === null, code: code, msg: msg, newSpuId: newSpuId || '', tagNote: tagNote };");

    /// <summary>
    /// 读出来的商品源数据（base64 编码的 JSON）及其格式（legacy 或 v2）。
    /// </summary>
    private sealed record ModelReadResult(
        bool Ok,
        string B64,
        string Message,
        string Format = "legacy");

    /// <summary>写入/校验结果。</summary>
    public sealed record ModelWriteResult(bool Ok, string Message, string NewSpuId = "");
}

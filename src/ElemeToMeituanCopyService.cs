/*
 * Copies selected products from an Eleme store into a Meituan store by driving two logged-in
 * merchant browser views. PrepareAsync must succeed before RunAsync, because it fills TargetPoiId
 * and leaves the source shop read and the Meituan editor loaded. RunAsync reads the source items
 * and custom categories and makes sure matching store tags exist in the target. It then spreads
 * the chosen items over parallel workers. Each worker turns one source item into a Meituan model
 * by patching a JSON template taken from an existing target product, and writes it with retries;
 * all workers share the report, a template cache and the counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Norvetra;

public sealed class ElemeToMeituanCopyService
{
    /// <summary>
    /// Source-side helper: it reads the shop, items and categories from the Eleme view, and it is
    /// built with that same view as both of its arguments.
    /// </summary>
    private readonly ElemeCopyService eleme;
    /// <summary>
    /// Target-side helper for identity checks, tag creation, template reads and model writes, built
    /// with the Meituan view passed twice.
    /// </summary>
    private readonly CopyService meituan;
    private readonly MerchantBrowserView source;
    private readonly MerchantBrowserView target;

    /// <summary>
    /// Set by PrepareAsync; RunAsync uses it for every target call, so it stays empty until
    /// preparation has run.
    /// </summary>
    public string TargetPoiId { get; private set; } = "";
    /// <summary>
    /// Holds the reason for the most recent false return from PrepareAsync; RunAsync reports
    /// through its return value instead.
    /// </summary>
    public string LastError { get; private set; } = "";
    /// <summary>
    /// When true, a source item whose title exactly equals (ordinal comparison) a target product
    /// name already present at the start of the run is counted as skipped. Names created during the
    /// same run are not added to that set.
    /// </summary>
    public bool SkipTargetDuplicates { get; set; } = true;

    public ElemeToMeituanCopyService(MerchantBrowserView elemeView, MerchantBrowserView meituanView)
    {
        eleme = new ElemeCopyService(elemeView, elemeView);
        meituan = new CopyService(meituanView, meituanView);
        source = elemeView;
        target = meituanView;
    }

    public string SourceSellerId => eleme.SourceSellerId;

    public string SourceStoreId => eleme.SourceStoreId;

    /// <summary>
    /// Gets both sides ready in a fixed order: the Eleme page, then the source shop read, then the
    /// Meituan workbench, then the identity check, then the editor model. With pagesPrepared true,
    /// both page-opening steps are skipped and only the reads and checks run. Each failure sets
    /// LastError and returns false.
    /// </summary>
    public async Task<bool> PrepareAsync(string targetPoiId, bool pagesPrepared = false, Action<string>? log = null)
    {
        TargetPoiId = targetPoiId;
        if (!pagesPrepared)
        {
            log?.Invoke("正在打开饿了么源门店后台…");
            // Opens the Eleme management page with a 120 limit passed to the helper; the Meituan
            // page below gets 90.
            if (!await ElemeCopyService.OpenManageAsync(source, default, null, 120))
            {
                LastError = "饿了么后台页面没有打开成功。";
                return false;
            }
        }
        log?.Invoke("正在读取饿了么源门店信息…");
        // The shop read supplies SourceSellerId and SourceStoreId, which the item and category
        // reads in RunAsync need.
        if (!await eleme.ReadShopAsync(source, true))
        {
            LastError = "饿了么源门店信息读取失败：" + eleme.LastError;
            return false;
        }
        if (!pagesPrepared)
        {
            log?.Invoke("正在打开美团目标门店后台…");
            if (!await CopyService.OpenWorkbenchAsync(target, targetPoiId, default, null, 90))
            {
                LastError = "美团后台页面没有打开成功。";
                return false;
            }
        }
        log?.Invoke("正在校验美团目标门店身份…");
        var identity = await meituan.ReadTargetIdentityAsync();
        if (identity is null)
        {
            LastError = "美团登录身份读取失败。";
            return false;
        }
        // An identity with no stores means no merchant account is logged in, which is treated as a
        // hard failure.
        if (identity.Pois.Count == 0)
        {
            LastError = "当前美团会话没有登录商家账号。";
            return false;
        }
        // An unknown target id only produces a log line; preparation still continues to the model
        // wait.
        if (!identity.Knows(targetPoiId))
        {
            log?.Invoke("账号缓存里没有目标门店 " + targetPoiId + "，但接口已验证可访问，继续复制。");
        }
        log?.Invoke("正在等待美团商品编辑模块加载…");
        // Waits up to 20000 (passed straight through) for the target's product-editing model; the
        // template reads and writes later depend on it.
        if (!await meituan.WaitForTargetModelAsync(20000))
        {
            LastError = "美团商品编辑模块加载超时，请刷新目标门店后台后重试。";
            return false;
        }
        log?.Invoke($"跨平台复制准备完成：饿了么 {SourceSellerId}/{SourceStoreId} → 美团 {TargetPoiId}");
        return true;
    }

    /// <summary>
    /// Runs the copy and returns a report with Succeeded, Skipped and Failed counts, failure
    /// details, notes and a stop reason. Item ids in items must be distinct, because ToDictionary
    /// throws on a repeated SpuId. With dryRun, models are built, dumped and only validated;
    /// nothing is submitted. The report callback fires once per finished item, and it can be called
    /// from several workers at once.
    /// </summary>
    public async Task<CrossCopyReport> RunAsync(IReadOnlyList<CopyJobItem> items, bool dryRun, Action<CrossCopyProgress> report, CancellationToken token, Action<string>? log = null)
    {
        var result = new CrossCopyReport { Total = items.Count };
        // Ordinal set of the requested item ids, used to filter the full source listing down to
        // this job.
        var wanted = new HashSet<string>(items.Select(entry => entry.SpuId), StringComparer.Ordinal);
        var shelfCopied = 0;
        var nameById = items.ToDictionary(entry => entry.SpuId, entry => entry.Name);
        var transientRetries = 0;

        log?.Invoke("正在读取饿了么源门店商品…");
        // Reads every source item as raw JSON strings; 80 is passed to the helper as its limit or
        // page setting.
        var sourceItems = await eleme.ReadItemsAsync(source, SourceSellerId, SourceStoreId, message => log?.Invoke(message), 80);
        var raws = new List<string>();
        foreach (var raw in sourceItems)
        {
            // Source entries that fail to parse or have no itemId are dropped silently, so
            // raws.Count can be lower than items.Count.
            try
            {
                using var document = JsonDocument.Parse(raw);
                var itemId = ElemeMtop.TextAny(document.RootElement, "itemId");
                if (itemId.Length > 0 && wanted.Contains(itemId))
                {
                    raws.Add(raw);
                }
            }
            catch
            {
            }
        }
        log?.Invoke($"源门店共 {sourceItems.Count} 个商品，本次需要处理 {raws.Count} 个。");
        // Total stays at the requested count, not at the number found in the source, so items
        // missing from the source are counted in no bucket.
        result.Total = items.Count;

        log?.Invoke("正在读取源门店自定义分类…");
        var categories = await eleme.ReadCategoriesAsync(source, SourceSellerId, SourceStoreId);
        var categoryNames = new List<string>();
        var categoryNameById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var category in categories)
        {
            // Builds a list of distinct, non-blank category names in source order. Only the first
            // name seen for each category id is kept.
            if (!string.IsNullOrWhiteSpace(category.Item2) && !categoryNames.Contains(category.Item2))
            {
                categoryNames.Add(category.Item2);
            }
            if (category.Item1.Length > 0 && !string.IsNullOrWhiteSpace(category.Item2) && !categoryNameById.ContainsKey(category.Item1))
            {
                categoryNameById[category.Item1] = category.Item2;
            }
        }

        // Maps a target tag name to its id; where the target returns duplicate names, the first id
        // wins. BuildModel uses it to attach a numeric tag id.
        var tagMap = new Dictionary<string, string>(StringComparer.Ordinal);
        if (categoryNames.Count > 0)
        {
            // Each source category becomes a flat tag tree with no children, so only top-level
            // tags are requested in the target.
            var trees = categoryNames.Select(name => new StoreTagTree("0", name, Array.Empty<StoreTag>())).ToList();
            var ensured = await meituan.EnsureTargetTagsAsync(TargetPoiId, trees);
            if (ensured.Error.Length > 0)
            {
                log?.Invoke("美团店内分类同步未完成：" + ensured.Error);
            }
            if (ensured.Created.Count > 0)
            {
                log?.Invoke("已在目标门店创建分类：" + string.Join('、', ensured.Created));
            }
            // Tag creation failures are only logged; items in those categories are still written
            // with a tag name but without an id.
            foreach (var failed in ensured.Failed)
            {
                log?.Invoke("分类「" + failed.Item1 + "」创建失败：" + failed.Item2);
            }
            foreach (var tag in ensured.Tags)
            {
                if (!tagMap.ContainsKey(tag.Name))
                {
                    tagMap[tag.Name] = tag.Id;
                }
            }
        }

        log?.Invoke("正在读取目标门店商品结构模板…");
        // Target products come back as tuples of id, name and platform category. They serve both
        // as template sources and, for duplicate checks, as the existing name set.
        var targetProducts = await meituan.ReadStoreProductsForCrossAsync(TargetPoiId, token);
        log?.Invoke($"目标门店现有 {targetProducts.Count} 个商品可作模板：判重只看目标门店，其他店铺有没有同款都会照常写入。");
        // Keyed by source platform category name, or by the default key when it has none. A value
        // of null acts as a miss, so a failed template read is retried by the next item with that
        // key.
        var templateCache = new Dictionary<string, string?>(StringComparer.Ordinal);
        // When skipping is off, an empty set is used, so the Contains check below can never match.
        var targetNames = SkipTargetDuplicates
            ? new HashSet<string>(targetProducts.Select(product => product.Item2), StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // Worker count is chosen from the item count by the shared helper; at least as many tasks
        // as this are started even when raws is empty, and they exit at once.
        var workers = CopyCommon.ResolveWorkers(raws.Count);
        var stateGate = new object();
        var templateGate = new object();
        // Starts at -1 so the first Interlocked.Increment hands out index 0; each worker claims
        // the next unused index this way.
        var nextPosition = -1;
        var finished = 0;
        if (raws.Count > 0)
        {
            log?.Invoke($"开始复制：共 {raws.Count} 个商品，并发 {workers} 个通道。");
        }

        // finished is incremented atomically, so each report carries a distinct running count out
        // of raws.Count, even with workers in parallel.
        void Progress(string name, string status, string message)
        {
            report(new CrossCopyProgress(Interlocked.Increment(ref finished), raws.Count, name, status, message));
        }

        // Processes one raw item end to end. It parses fields, picks a cached or fresh template,
        // checks for duplicates, moves images, builds the model, and writes it or checks it in
        // dry-run mode. The status string starts as the success value, and each later step only
        // runs while it is still that value. A cancellation records the stop reason and returns
        // without a progress report; any other exception becomes a failure for this item.
        async Task CopyOneAsync(int position)
        {
            var raw = raws[position];
            var ordinal = position + 1;
            token.ThrowIfCancellationRequested();
            var itemId = "";
            var title = "";
            var status = "成功";
            var message = "";
            try
            {
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                itemId = ElemeMtop.TextAny(root, "itemId");
                title = ElemeMtop.Text(root, "title");
                if (title.Length == 0)
                {
                    // A blank source title falls back to the name from the job list, and then to a
                    // fixed placeholder.
                    title = nameById.TryGetValue(itemId, out var knownName) ? knownName : "未命名商品";
                }
                var price = ElemeMtop.TextAny(root, "price");
                var quantity = ElemeMtop.TextAny(root, "quantity");
                var description = ElemeMtop.Text(root, "description");
                var barCode = ElemeMtop.Text(root, "barCode");
                var sourceStatus = ElemeMtop.TextAny(root, "status");
                // Source status "0" or a missing status counts as on sale; any other value counts
                // as off sale.
                var onSale = sourceStatus == "0" || sourceStatus.Length == 0;
                var images = new List<string>();
                if (root.TryGetProperty("images", out var imageArray) && imageArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var image in imageArray.EnumerateArray())
                    {
                        var url = ElemeMtop.Text(image, "url");
                        // Keeps at most 8 distinct URLs longer than 8 characters. For example, 10
                        // valid URLs yield the first 8, and a repeated URL is counted once.
                        if (url.Length > 8 && !images.Contains(url))
                        {
                            images.Add(url);
                        }
                        if (images.Count >= 8)
                        {
                            break;
                        }
                    }
                }
                var spec = ReadSourceSpec(root);
                var shelfNo = ReadSourceShelfNo(root);
                // A per-SKU list is read for BuildModel; spec, shelfNo and the item-level fields
                // are still passed as the single-SKU fallback.
                var skus = ReadSourceSkus(root);
                // Counts items with any shelf number; the final notes report this total.
                if (shelfNo.Length > 0)
                {
                    Interlocked.Increment(ref shelfCopied);
                }
                var categoryName = ElemeMtop.Text(root, "customCategoryName");
                var categoryId = ElemeMtop.TextAny(root, "customCategoryId");
                // The first entry of customCategoryList fills whichever of the category name or id
                // is still empty. A bare id is then resolved through the category map read
                // earlier.
                if (root.TryGetProperty("customCategoryList", out var categoryList) && categoryList.ValueKind == JsonValueKind.Array && categoryList.GetArrayLength() > 0)
                {
                    if (categoryName.Length == 0)
                    {
                        categoryName = ElemeMtop.Text(categoryList[0], "customCategoryName");
                    }
                    if (categoryId.Length == 0)
                    {
                        categoryId = ElemeMtop.TextAny(categoryList[0], "customCategoryId");
                    }
                }
                if (categoryName.Length == 0 && categoryId.Length > 0 && categoryNameById.TryGetValue(categoryId, out var mappedName))
                {
                    categoryName = mappedName;
                }
                var platformCategoryName = ElemeMtop.Text(root, "cateName");
                var templateKey = platformCategoryName.Length > 0 ? platformCategoryName : "(默认)";
                string? templateJson;
                lock (templateGate)
                {
                    templateCache.TryGetValue(templateKey, out templateJson);
                }
                if (templateJson == null)
                {
                    // Prefers a target product in the same platform category, and otherwise the
                    // first target product. A default tuple has a null Item1, so an empty target
                    // store ends in failure for this item.
                    var template = targetProducts.FirstOrDefault(product => platformCategoryName.Length > 0 && product.Item3 == platformCategoryName);
                    if (string.IsNullOrEmpty(template.Item1))
                    {
                        template = targetProducts.FirstOrDefault();
                    }
                    if (string.IsNullOrEmpty(template.Item1))
                    {
                        status = "失败";
                        message = "目标门店没有可用模板商品：请先手工在美团上架一个商品，再复制。";
                    }
                    else
                    {
                        // Retries only errors that look like transient busy responses, up to
                        // MaxItemAttempts, with backoff between tries. Any other error fails the
                        // item at once.
                        for (var attempt = 1; ; attempt++)
                        {
                            var read = await meituan.ReadModelForCrossAsync(template.Item1, TargetPoiId, token);
                            templateJson = read.Item1 ? read.Item2 : null;
                            if (read.Item1)
                            {
                                break;
                            }
                            if (attempt >= CopyCommon.MaxItemAttempts || !CopyCommon.LooksTransientBusy(read.Item3))
                            {
                                status = "失败";
                                message = "读取模板商品失败：" + read.Item3;
                                break;
                            }
                            Interlocked.Increment(ref transientRetries);
                            log?.Invoke($"读取美团模板商品偶发失败（{read.Item3}），第 {attempt} 次自动重试…");
                            await CopyCommon.BackoffAsync(attempt, token);
                        }
                    }
                    // The lookup above and this store are two separately locked steps, so workers
                    // sharing a key may each read a template; the last store wins.
                    lock (templateGate)
                    {
                        templateCache[templateKey] = templateJson;
                    }
                }

                // The duplicate check runs after the template step, so an item with no usable
                // template is reported as failed rather than skipped.
                if (status == "成功" && SkipTargetDuplicates && targetNames.Contains(title))
                {
                    status = "跳过";
                    message = "目标门店已有同名商品，已跳过（不重复创建）";
                    result.AddNoteOnce("目标门店已有同名商品时不再重复创建，改为跳过");
                }
                else if (status == "成功" && !string.IsNullOrEmpty(templateJson))
                {
                    var pictures = images;
                    // Uploads only when at least one image is not already Meituan-hosted. If the
                    // upload returns nothing, the original URLs are still written.
                    if (images.Count > 0 && !images.TrueForAll(ImageTransfer.IsMeituanReady))
                    {
                        log?.Invoke($"正在把 {images.Count} 张商品图转存到美团图床…");
                        var uploaded = await ImageTransfer.UploadAllToMeituanAsync(target, images, 8);
                        if (uploaded.Count > 0)
                        {
                            pictures = uploaded;
                            log?.Invoke($"图片转存完成：{uploaded.Count} 张。");
                        }
                        else
                        {
                            log?.Invoke("图片转存失败，先按原图地址尝试写入。");
                        }
                    }
                    // The first build keeps the template's own pictureList when the source has no
                    // images.
                    var model = BuildModel(templateJson, title, price, quantity, barCode, description, pictures, categoryName, tagMap, onSale, true, spec, shelfNo, skus);
                    if (dryRun)
                    {
                        CrossCopyHelpers.Dump($"跨平台-饿了么到美团-试运行-{ordinal}-{Sanitize(title)}.json", model);
                        // Passes true to request validation only. A null result is reported as a
                        // validation timeout; the dry run counts as skipped either way.
                        var check = await meituan.WriteModelJsonForCrossAsync(model, TargetPoiId, true, token, title);
                        status = "试运行";
                        message = check is null
                            ? "已生成美团写入参数（校验超时未返回）"
                            : check.Ok ? "美团校验通过（未提交）：" + check.Message : "美团校验未通过：" + check.Message;
                    }
                    else
                    {
                        CopyService.ModelWriteResult? written = null;
                        for (var attempt = 1; ; attempt++)
                        {
                            written = await meituan.WriteModelJsonForCrossAsync(model, TargetPoiId, false, token, title);
                            // Stops on a null result (timeout), on success, at the attempt limit,
                            // or on a non-transient message; only busy-looking failures loop again
                            // with backoff.
                            if (written is null || written.Ok || attempt >= CopyCommon.MaxItemAttempts || !CopyCommon.LooksTransientBusy(written.Message))
                            {
                                break;
                            }
                            Interlocked.Increment(ref transientRetries);
                            log?.Invoke($"写入美团偶发失败（{written.Message}），第 {attempt} 次自动重试…");
                            await CopyCommon.BackoffAsync(attempt, token);
                        }
                        if (written is null)
                        {
                            status = "失败";
                            message = "写入超时，请到目标门店确认是否已生成";
                        }
                        else if (written.Ok)
                        {
                            message = written.Message;
                        }
                        else if (written.Message.Contains("图片", StringComparison.Ordinal))
                        {
                            var withoutImages = BuildModel(templateJson, title, price, quantity, barCode, description, Array.Empty<string>(), categoryName, tagMap, onSale, false, spec, shelfNo, skus);
                            var retried = await meituan.WriteModelJsonForCrossAsync(withoutImages, TargetPoiId, false, token, title);
                            if (retried is not null && retried.Ok)
                            {
                                message = "已写入，但商品图片需要手工补（美团不接受饿了么的图片地址）";
                                result.AddNoteOnce("美团不接受饿了么的图片地址，已复制商品资料，图片需要到美团后台手工补");
                            }
                            else
                            {
                                status = "失败";
                                message = written.Message;
                            }
                        }
                        else
                        {
                            status = "失败";
                            message = written.Message;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                lock (stateGate)
                {
                    if (result.StopReason.Length == 0)
                    {
                        result.StopReason = "已手动停止";
                    }
                }
                return;
            }
            catch (Exception exception)
            {
                status = "失败";
                message = exception.Message;
            }

            // Success counts as Succeeded, dry runs and skips count as Skipped, and everything
            // else counts as Failed with a failure entry.
            lock (stateGate)
            {
                if (status == "成功")
                {
                    result.Succeeded++;
                }
                else if (status == "试运行" || status == "跳过")
                {
                    result.Skipped++;
                }
                else
                {
                    result.Failed++;
                    result.Failures.Add(new CrossCopyOutcome(itemId, title, status, message));
                }
            }
            Progress(string.IsNullOrWhiteSpace(title) ? nameById.GetValueOrDefault(itemId, "商品") : title, status, message);
        }

        // Pulls indices until they run out or cancellation is seen. Exceptions that escape
        // CopyOneAsync, such as one thrown by the report callback, are counted here as failures
        // named by position.
        async Task WorkerAsync()
        {
            while (true)
            {
                var position = Interlocked.Increment(ref nextPosition);
                if (position >= raws.Count)
                {
                    return;
                }
                if (token.IsCancellationRequested)
                {
                    lock (stateGate)
                    {
                        if (result.StopReason.Length == 0)
                        {
                            result.StopReason = "已手动停止";
                        }
                    }
                    return;
                }
                try
                {
                    await CopyOneAsync(position);
                }
                catch (OperationCanceledException)
                {
                    lock (stateGate)
                    {
                        if (result.StopReason.Length == 0)
                        {
                            result.StopReason = "已手动停止";
                        }
                    }
                    return;
                }
                catch (Exception exception)
                {
                    lock (stateGate)
                    {
                        result.Failed++;
                        result.Failures.Add(new CrossCopyOutcome("", $"第 {position + 1} 个商品", "失败", exception.Message));
                    }
                    Progress($"第 {position + 1} 个商品", "失败", exception.Message);
                }
            }
        }

        var tasks = new Task[workers];
        for (var index = 0; index < workers; index++)
        {
            tasks[index] = WorkerAsync();
        }
        await Task.WhenAll(tasks);

        if (transientRetries > 0)
        {
            result.Notes.Add($"其中 {transientRetries} 次遇到美团临时繁忙，已自动重试。");
        }
        // This note is added on every run, whatever the outcome.
        result.Notes.Add("说明：美团与饿了么的平台类目按目标门店模板商品对应；规格按单规格复制，规格名取源商品（源商品没有规格时沿用模板）。");
        if (shelfCopied > 0)
        {
            result.Notes.Add($"其中 {shelfCopied} 个商品带饿了么自定义ID，已作为美团货架码写入（位置）。");
        }
        // Notes collected once per run through AddNoteOnce are appended at the end, each ending
        // with a full stop.
        if (result.NoteChanges.Count > 0)
        {
            result.Notes.AddRange(result.NoteChanges.Select(change => change + "。"));
        }
        return result;
    }

    /// <summary>
    /// Returns the template JSON with product fields overwritten. Input that is not an object
    /// yields an empty object. Prices are parsed with the invariant culture and stock with the
    /// current culture. The SKU list is rebuilt from the template's first SKU, one clone per source
    /// SKU. The model-level upcCode, pictures and the tag list are then replaced, and the
    /// template's id and spId are removed so the written model does not carry the template
    /// product's identity.
    /// </summary>
    private static string BuildModel(string templateJson, string title, string price, string quantity, string barCode, string description, IReadOnlyList<string> images, string categoryName, IReadOnlyDictionary<string, string> tagMap, bool onSale, bool keepImages = true, string spec = "", string shelfNo = "", IReadOnlyList<SourceSku>? sourceSkus = null)
    {
        var model = JsonNode.Parse(templateJson) as JsonObject ?? new JsonObject();
        model["name"] = title;
        if (description.Length > 0)
        {
            model["description"] = description;
        }

        // A null or empty SKU list is replaced by a single SKU made from the item-level arguments.
        IReadOnlyList<SourceSku> skus = sourceSkus == null || sourceSkus.Count <= 0
            ? new[] { new SourceSku(spec, price, quantity, barCode, shelfNo, onSale) }
            : sourceSkus;
        // Lowest positive SKU price, or 1 when none parses. For prices "3.5", "abc" and "2" this
        // gives 2. It stands in for any SKU whose own price is missing or not positive.
        var fallbackPrice = skus
            .Select(sku => double.TryParse(sku.Price, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0d ? parsed : 0d)
            .Where(value => value > 0d)
            .DefaultIfEmpty(1d)
            .Min();
        // First non-empty normalized SKU barcode. FirstOrDefault gives null when none qualifies,
        // and then the item barcode is normalized instead.
        var upc = skus.Select(sku => CrossCopyHelpers.MeituanUpc(sku.BarCode)).FirstOrDefault(value => value.Length > 0)
                  ?? CrossCopyHelpers.MeituanUpc(barCode);

        // Without a template SKU list holding an object first entry, the template's SKUs are left
        // as they are and the source SKUs are ignored.
        if (model["skuList"] is JsonArray skuList && skuList.Count > 0 && skuList[0] is JsonObject skuTemplate)
        {
            var newSkus = new JsonArray();
            foreach (var sku in skus)
            {
                var node = skuTemplate.DeepClone() as JsonObject ?? new JsonObject();
                var skuPrice = double.TryParse(sku.Price, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPrice) && parsedPrice > 0d ? parsedPrice : fallbackPrice;
                // Negative or unparsable stock becomes 0. A fractional stock is rounded, so 3.6 is
                // written as 4.
                var stock = double.TryParse(sku.Quantity, out var parsedStock) && parsedStock >= 0d ? parsedStock : 0d;
                if (node["price"] is JsonObject priceNode)
                {
                    priceNode["value"] = skuPrice;
                }
                else
                {
                    node["price"] = new JsonObject { ["value"] = skuPrice, ["unit"] = "份" };
                }
                node["stock"] = (long)Math.Round(stock);
                // Written as 0 for an on-sale SKU and 1 for an off-sale SKU.
                node["sellStatus"] = sku.OnSale ? 0 : 1;
                var skuUpc = CrossCopyHelpers.MeituanUpc(sku.BarCode);
                if (node["upcCode"] is JsonObject upcNode)
                {
                    upcNode["value"] = skuUpc;
                }
                else
                {
                    node["upcCode"] = new JsonObject { ["value"] = skuUpc };
                }
                if (!string.IsNullOrWhiteSpace(sku.Spec))
                {
                    node["spec"] = sku.Spec;
                    node["specName"] = sku.Spec;
                    if (node["categoryAttrList"] is JsonArray attributes)
                    {
                        foreach (var attributeNode in attributes)
                        {
                            if (attributeNode is not JsonObject attribute)
                            {
                                continue;
                            }
                            var parentName = NodeText(attribute, "parentName");
                            var attributeId = NodeText(attribute, "id");
                            // Rewrites every sale-spec attribute or custom attribute value to the
                            // source spec; for example, the spec 500g becomes the id
                            // customized_attr_value_500g.
                            if (parentName == "售卖规格" || attributeId.StartsWith("customized_attr_value_", StringComparison.Ordinal))
                            {
                                var customId = "customized_attr_value_" + sku.Spec;
                                attribute["id"] = customId;
                                attribute["valueId"] = customId;
                                attribute["label"] = sku.Spec;
                                attribute["value"] = sku.Spec;
                                attribute["name"] = sku.Spec;
                                if (node["__descates_key__"] is JsonValue keyNode && keyNode.TryGetValue<string>(out var key))
                                {
                                    // Only a key with exactly one separator is rewritten:
                                    // "abc_$$_old" becomes "abc_$$_500g". Any other shape is left
                                    // unchanged.
                                    var parts = key.Split("_$$_", StringSplitOptions.None);
                                    if (parts.Length == 2)
                                    {
                                        node["__descates_key__"] = parts[0] + "_$$_" + sku.Spec;
                                    }
                                }
                            }
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(sku.ShelfNo))
                {
                    node["shelfNum"] = sku.ShelfNo;
                    node["sourceFoodCode"] = sku.ShelfNo;
                }
                else
                {
                    node.Remove("shelfNum");
                    node.Remove("sourceFoodCode");
                }
                newSkus.Add(node);
            }
            model["skuList"] = newSkus;
            model["__mbReplaceSkus"] = true;
        }

        if (model["upcCode"] is JsonObject modelUpc)
        {
            modelUpc["value"] = upc;
        }
        // Non-empty images replace the list. Empty images keep the template list unless keepImages
        // is false, in which case the list is removed.
        if (images.Count > 0)
        {
            var pictures = new JsonArray();
            foreach (var image in images)
            {
                pictures.Add(JsonValue.Create(image));
            }
            model["pictureList"] = pictures;
        }
        else if (!keepImages)
        {
            model.Remove("pictureList");
        }

        // The tag list is always replaced: one tag when there is a category name, otherwise an
        // empty array. An id is attached only if the mapped id parses as a long.
        var tagName = categoryName.Length > 0 ? categoryName : "";
        var tags = new JsonArray();
        if (tagName.Length > 0)
        {
            var tag = new JsonObject { ["tagName"] = tagName, ["name"] = tagName };
            if (tagMap.TryGetValue(tagName, out var tagId) && long.TryParse(tagId, out var numericId))
            {
                tag["id"] = numericId;
            }
            tags.Add(tag);
        }
        model["tagList"] = tags;
        model.Remove("id");
        model.Remove("spId");
        return model.ToJsonString();
    }

    /// <summary>
    /// Returns the first non-empty skuName, spec or valueText found across itemSkuList and then
    /// productSkuList. Failing that, it takes the value of the first item property whose propText
    /// contains "规格" or equals "净含量". It returns an empty string when nothing matches.
    /// </summary>
    private static string ReadSourceSpec(JsonElement item)
    {
        foreach (var listName in new[] { "itemSkuList", "productSkuList" })
        {
            if (item.TryGetProperty(listName, out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var sku in list.EnumerateArray())
                {
                    var value = ElemeMtop.Text(sku, "skuName");
                    if (value.Length == 0)
                    {
                        value = ElemeMtop.Text(sku, "spec");
                    }
                    if (value.Length == 0)
                    {
                        value = ElemeMtop.Text(sku, "valueText");
                    }
                    if (value.Length > 0)
                    {
                        return value;
                    }
                }
            }
        }
        if (item.TryGetProperty("itemPropValues", out var props) && props.ValueKind == JsonValueKind.Array)
        {
            foreach (var prop in props.EnumerateArray())
            {
                var propText = ElemeMtop.Text(prop, "propText");
                if (propText.Length == 0)
                {
                    continue;
                }
                if (propText.Contains("规格") || propText == "净含量")
                {
                    var value = ElemeMtop.Text(prop, "valueText");
                    if (value.Length > 0)
                    {
                        return value;
                    }
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Builds one SourceSku per entry in itemSkuList and productSkuList. Each field falls back
    /// through alternative source keys and then to the item-level value. When both lists are empty
    /// or missing, it returns a single SKU made from the item fields, so the result always has at
    /// least one entry.
    /// </summary>
    private static List<SourceSku> ReadSourceSkus(JsonElement item)
    {
        var itemPrice = ElemeMtop.TextAny(item, "price");
        var itemQuantity = ElemeMtop.TextAny(item, "quantity");
        var itemBarCode = CrossCopyHelpers.MeituanUpc(ElemeMtop.Text(item, "barCode"));
        var itemShelfNo = ReadSourceShelfNo(item);
        var itemStatus = ElemeMtop.TextAny(item, "status");
        var itemOnSale = itemStatus == "0" || itemStatus.Length == 0;
        var skus = new List<SourceSku>();
        foreach (var listName in new[] { "itemSkuList", "productSkuList" })
        {
            if (!item.TryGetProperty(listName, out var list) || list.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var sku in list.EnumerateArray())
            {
                var spec = ElemeMtop.Text(sku, "skuName");
                if (spec.Length == 0)
                {
                    spec = ElemeMtop.Text(sku, "spec");
                }
                if (spec.Length == 0)
                {
                    spec = ElemeMtop.Text(sku, "valueText");
                }
                var price = ElemeMtop.TextAny(sku, "price");
                if (price.Length == 0)
                {
                    price = ElemeMtop.TextAny(sku, "salePrice");
                }
                if (price.Length == 0)
                {
                    price = ElemeMtop.TextAny(sku, "currentPrice");
                }
                if (price.Length == 0)
                {
                    price = itemPrice;
                }
                var quantity = ElemeMtop.TextAny(sku, "quantity");
                if (quantity.Length == 0)
                {
                    quantity = ElemeMtop.TextAny(sku, "stock");
                }
                if (quantity.Length == 0)
                {
                    quantity = ElemeMtop.TextAny(sku, "stockNum");
                }
                if (quantity.Length == 0)
                {
                    quantity = itemQuantity;
                }
                // A SKU barcode that normalizes to empty falls back to the raw upcCode and then to
                // the item barcode, and the chosen value is normalized again at the end.
                var barCode = CrossCopyHelpers.MeituanUpc(ElemeMtop.Text(sku, "barCode"));
                if (barCode.Length == 0)
                {
                    barCode = ElemeMtop.Text(sku, "upcCode");
                }
                if (barCode.Length == 0)
                {
                    barCode = itemBarCode;
                }
                barCode = CrossCopyHelpers.MeituanUpc(barCode);
                var shelfNo = CrossCopyHelpers.ElemeOutIdOrShelfNo(sku);
                if (shelfNo.Length == 0)
                {
                    shelfNo = itemShelfNo;
                }
                var status = ElemeMtop.TextAny(sku, "status");
                // A SKU with its own status is on sale only if that status is "0". Without one, it
                // inherits the item's on-sale flag.
                var onSale = status.Length == 0 ? itemOnSale : status == "0";
                skus.Add(new SourceSku(spec, price, quantity, barCode, shelfNo, onSale));
            }
        }
        if (skus.Count == 0)
        {
            skus.Add(new SourceSku(ReadSourceSpec(item), itemPrice, itemQuantity, itemBarCode, itemShelfNo, itemOnSale));
        }
        return skus;
    }

    /// <summary>
    /// Uses the item-level outer id or shelf number first. Otherwise it returns the first one found
    /// on any SKU in either list, or an empty string.
    /// </summary>
    private static string ReadSourceShelfNo(JsonElement item)
    {
        var shelfNo = CrossCopyHelpers.ElemeOutIdOrShelfNo(item);
        if (shelfNo.Length > 0)
        {
            return shelfNo;
        }
        foreach (var listName in new[] { "itemSkuList", "productSkuList" })
        {
            if (item.TryGetProperty(listName, out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var sku in list.EnumerateArray())
                {
                    var value = CrossCopyHelpers.ElemeOutIdOrShelfNo(sku);
                    if (value.Length > 0)
                    {
                        return value;
                    }
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Returns an empty string when the property is missing, null or not a string value.
    /// </summary>
    private static string NodeText(JsonObject node, string name)
    {
        if (node[name] is not JsonValue value || !value.TryGetValue<string>(out var text))
        {
            return "";
        }
        return text;
    }

    /// <summary>
    /// Builds a file-name-safe title for dry-run dumps. Every character that is not a letter or
    /// digit becomes '-', edge dashes are trimmed, and the result is cut to 40 characters. For
    /// example, "Cola 500ml!" becomes "Cola-500ml", and an all-symbol title becomes "item".
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder();
        foreach (var ch in value)
        {
            builder.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        }
        var text = builder.ToString().Trim('-');
        if (text.Length > 40)
        {
            return text.Substring(0, 40);
        }
        return text.Length != 0 ? text : "item";
    }

    /// <summary>
    /// One sellable variant read from the source; BuildModel turns each one into a cloned target
    /// SKU node.
    /// </summary>
    private sealed record SourceSku(string Spec, string Price, string Quantity, string BarCode, string ShelfNo, bool OnSale);
}

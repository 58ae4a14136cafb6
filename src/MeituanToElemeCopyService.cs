/*
 * Copies a batch of products from a Meituan source store into an Eleme target store, reading from
 * the source and creating products only on the target. PrepareAsync must succeed first: it stores
 * the source store id, opens both back offices and reads the target shop ids that RunAsync checks
 * and uses. RunAsync aligns store categories, loads target titles for duplicate checks, then runs
 * a read-ahead prefetcher beside several workers that claim positions from one shared counter.
 * Each item is mapped from the source model, given a platform category, has its images transferred
 * and padded, and is created with targeted retries; per-item outcomes and batch notes are
 * collected into one report.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Norvetra;

/// <summary>
/// 美团商家一键复制到饿了么：把美团源门店商品按 饿了么目标门店 的可用类目与可填模型重新写入。
/// 只读美团，唯一写入端是饿了么目标门店。可选"只复制目标门店没有的商品"，单件失败自动重试。
/// </summary>
public sealed class MeituanToElemeCopyService
{
    /// <summary>
    /// Source-side service; this class only calls its read methods (identity, tags, product
    /// models).
    /// </summary>
    private readonly CopyService meituan;
    private readonly ElemeCopyService eleme;
    /// <summary>
    /// Target back-office view, used to open the manage page, read the shop and list existing
    /// products.
    /// </summary>
    private readonly MerchantBrowserView target;

    /// <summary>
    /// Lowest image count a created product should carry; the padding helpers and the report notes
    /// both use it.
    /// </summary>
    private const int MinimumImages = 3;
    private const string DuplicateMessage = "目标门店已存在同款商品，已跳过（不重复创建）";
    private const string DuplicateNote = "判重只看目标门店：目标门店已有同款才跳过，其他店铺有没有同款都会照常写入";

    /// <summary>
    /// Written by PrepareAsync and used by RunAsync for tag reads and model reads, so PrepareAsync
    /// has to run first.
    /// </summary>
    public string SourcePoiId { get; private set; } = "";
    /// <summary>
    /// Set on each early return of PrepareAsync and when RunAsync stops on an invalid store id; it
    /// is not cleared on success.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>默认开启：复制前先读目标门店已有商品，跳过已有同名的。</summary>
    public bool SkipTargetDuplicates { get; set; } = true;

    /// <summary>同一批复制里"宠物用品"只在饿了么解析一次，并行的商品不会各搜一遍。</summary>
    private readonly SemaphoreSlim genericPetGate = new(1, 1);
    /// <summary>
    /// Empty Id means not resolved yet; it is filled at most once per instance and reused across
    /// batches.
    /// </summary>
    private (string Id, string Path, string Leaf) genericPetCategory = ("", "", "");

    /// <summary>
    /// ImageTransfer.ConverterView is static, so the most recently constructed instance decides
    /// which view image conversion uses.
    /// </summary>
    public MeituanToElemeCopyService(MerchantBrowserView meituanView, MerchantBrowserView elemeView)
    {
        meituan = new CopyService(meituanView, meituanView);
        eleme = new ElemeCopyService(elemeView, elemeView);
        target = elemeView;
        ImageTransfer.ConverterView = elemeView;
    }

    public string TargetSellerId => eleme.TargetSellerId;
    public string TargetStoreId => eleme.TargetStoreId;

    /// <summary>
    /// Double-checked lookup: the fast path skips the gate once an Id is cached, and the second
    /// check inside the gate stops parallel items from each searching. A result whose leaf does not
    /// look like a pet category is not cached, so later calls search again and may return the empty
    /// tuple.
    /// </summary>
    private async Task<(string Id, string Path, string Leaf)> ResolveGenericPetCategoryAsync(Action<string>? log)
    {
        if (genericPetCategory.Id.Length > 0) return genericPetCategory;
        await genericPetGate.WaitAsync();
        try
        {
            if (genericPetCategory.Id.Length == 0)
            {
                var found = await eleme.ResolvePlatformCategoryAsync("宠物用品", log);
                if (found.Id.Length > 0 && CrossCopyHelpers.LooksPetCategory(found.Leaf))
                    genericPetCategory = found;
            }
            return genericPetCategory;
        }
        finally { genericPetGate.Release(); }
    }

    /// <summary>
    /// Returns false on the first failing step, with LastError set. When pagesPrepared is true both
    /// page-opening steps are skipped and only identity, model loading and shop reading are
    /// checked.
    /// </summary>
    public async Task<bool> PrepareAsync(string sourcePoiId, bool pagesPrepared = false, Action<string>? log = null)
    {
        SourcePoiId = sourcePoiId;

        if (!pagesPrepared)
        {
            log?.Invoke("正在打开美团源门店后台…");
            if (!await CopyService.OpenWorkbenchAsync(meituan.SourceView, sourcePoiId, default, null, 90))
            {
                LastError = "美团后台页面没有打开成功。";
                return false;
            }
        }

        log?.Invoke("正在校验美团源门店身份…");
        var identity = await meituan.ReadSourceIdentityAsync();
        if (identity is null)
        {
            LastError = "美团登录身份读取失败。";
            return false;
        }
        if (identity.Pois.Count == 0)
        {
            LastError = "当前美团会话没有登录商家账号。";
            return false;
        }
        // A store id missing from the account cache is only logged; the copy goes on because the
        // later reads are what decide access.
        if (!identity.Knows(sourcePoiId))
            log?.Invoke($"账号缓存里没有源门店 {sourcePoiId}，但接口已验证可访问，继续复制。");

        log?.Invoke("正在等待美团商品编辑模块加载…");
        // The source editor model has to be loaded before any ReadModelForCrossAsync call in
        // RunAsync can return a model.
        if (!await meituan.WaitForSourceModelAsync(20000))
        {
            LastError = "美团商品编辑模块加载超时，请刷新源门店后台后重试。";
            return false;
        }

        if (!pagesPrepared)
        {
            log?.Invoke("正在打开饿了么目标门店后台…");
            if (!await ElemeCopyService.OpenManageAsync(target, default, null, 120))
            {
                LastError = "饿了么后台页面没有打开成功。";
                return false;
            }
        }

        log?.Invoke("正在读取饿了么目标门店信息…");
        // Fills TargetSellerId and TargetStoreId, which RunAsync validates before writing
        // anything.
        if (!await eleme.ReadShopAsync(target, false))
        {
            LastError = "饿了么目标门店信息读取失败：" + eleme.LastError;
            return false;
        }

        log?.Invoke($"跨平台复制准备完成：美团 {SourcePoiId} → 饿了么 {TargetSellerId}/{TargetStoreId}");
        return true;
    }

    /// <summary>
    /// Total is fixed to the item count up front; Succeeded, Skipped and Failed are updated under
    /// stateGate by ProcessCorePositionAsync and WorkerAsync. An invalid target store id returns
    /// the report at once, without reading or writing.
    /// </summary>
    public async Task<CrossCopyReport> RunAsync(IReadOnlyList<CopyJobItem> items, bool dryRun,
        Action<CrossCopyProgress> report, CancellationToken token, Action<string>? log = null)
    {
        var result = new CrossCopyReport { Total = items.Count };

        if (!ElemeCopyService.IsValidStoreId(TargetStoreId))
        {
            result.StopReason = "饿了么目标门店尚未完成开店初始化（storeId 无效），已停止复制。";
            LastError = result.StopReason;
            log?.Invoke(result.StopReason);
            return result;
        }

        int multiSku = 0, categoryHits = 0, categoryMiss = 0, shelfCopied = 0;

        // 源门店自己已经有的店内分类同步到目标门店，商品写入时挂回对应分类
        log?.Invoke("正在读取源门店店内分类…");
        Dictionary<string, string> categoryMap;
        var sourceTagNames = new List<string>();
        try
        {
            // Both root tags and their children are collected as trimmed names; a read failure is
            // only logged and leaves the list empty.
            var sourceTags = await meituan.ReadSourceTagsAsync(SourcePoiId);
            foreach (var tree in sourceTags)
            {
                if (!string.IsNullOrWhiteSpace(tree.Name)) sourceTagNames.Add(tree.Name.Trim());
                foreach (var child in tree.Children)
                    if (!string.IsNullOrWhiteSpace(child.Name)) sourceTagNames.Add(child.Name.Trim());
            }
        }
        catch (Exception ex) { log?.Invoke($"读取美团店内分类失败：{ex.Message}"); }

        // With no names, the map is empty, so MapModel finds no custom category and products go in
        // uncategorized.
        if (sourceTagNames.Count == 0)
        {
            categoryMap = new Dictionary<string, string>(StringComparer.Ordinal);
            log?.Invoke("源门店没有读取到店内分类，商品将以“未分类”写入。");
        }
        else
        {
            log?.Invoke($"源门店有 {sourceTagNames.Count} 个店内分类，正在与饿了么目标门店对齐（缺的自动创建）…");
            // Returns a name-to-target-category-id map, creating the names the target lacks;
            // MapModel looks tag names up here by ordinal match.
            categoryMap = await eleme.EnsureCategoriesByNamesAsync(sourceTagNames, log);
            log?.Invoke($"饿了么自定义分类对应完成，可用 {categoryMap.Count} 个。");
        }

        // 复制前先读取目标门店已有商品，跳过已有同名的。
        // 判重范围刻意是【目标门店自己】。
        log?.Invoke("正在读取饿了么目标门店已有商品（判重只看目标门店）…");
        // Holds titles already on the target plus every title claimed during this batch, so two
        // source items with the same title also count as duplicates of each other.
        var targetTitles = new HashSet<string>(StringComparer.Ordinal);
        // Dry runs and a disabled SkipTargetDuplicates leave the set empty; a failed listing also
        // leaves it empty, so nothing is skipped.
        if (!dryRun && SkipTargetDuplicates)
        {
            try
            {
                var existingItems = await eleme.ReadItemsAsync(target, TargetSellerId, TargetStoreId,
                    m => log?.Invoke(m), 80);
                foreach (var itemJson in existingItems)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(itemJson);
                        // Entries that fail to parse or have an empty title are ignored
                        // individually without stopping the listing.
                        var title = ElemeMtop.Text(doc.RootElement, "title").Trim();
                        if (title.Length > 0) targetTitles.Add(title);
                    }
                    catch { }
                }
                log?.Invoke($"目标门店现有 {targetTitles.Count} 个商品：只跟目标门店判重，"
                    + "目标门店没有的商品照常写入，其他店铺有没有同款都不影响。");
            }
            catch (Exception ex)
            {
                log?.Invoke($"读取目标门店商品清单失败（不做跳过，照常复制）：{ex.Message}");
            }
        }
        // Guards targetTitles, because workers add to it concurrently through DuplicateAllowed.
        var titleGate = new object();
        // A dry run probes the category APIs once, using the first item's name as the sample, or a
        // fixed pet-snack phrase when the batch is empty.
        if (dryRun)
        {
            try { await eleme.ProbeCategoryApisAsync(items.Count > 0 ? items[0].Name : "宠物零食", log); }
            catch (Exception ex) { log?.Invoke($"类目接口探测失败：{ex.Message}"); }
        }

        // Keyed by category id, guarded by cacheGate, and shared by all workers for the batch.
        var rulesCache = new Dictionary<string, Dictionary<long, ElemeCopyService.PropRule>>(StringComparer.Ordinal);
        // Keyed by product title, so items sharing a title reuse one resolved category; pet and
        // fallback handling overwrite the entry with their final choice.
        var platformCategoryCache = new ConcurrentDictionary<string, (string Id, string Path, string Leaf)>(StringComparer.Ordinal);
        var readGate = new object();
        // Position-to-read-task map shared by the prefetcher and the workers under readGate; its
        // size is what limits how far ahead reading runs.
        var pendingReads = new Dictionary<int, Task<(bool Ok, string ModelJson, string Error)>>();
        int readRetries = 0;
        long readMs = 0;
        long cateMs = 0;
        long imageMs = 0;
        long createMs = 0;
        int catSwitch = 0, petSwitch = 0, imagePadded = 0, imageRepadded = 0;

        // Category id to (display name, success count) for categories that accepted a create in
        // this batch; MarkGoodCategory and the two pickers lock the dictionary itself.
        var goodCategories = new Dictionary<string, (string Name, int Hits)>(StringComparer.Ordinal);

        var stateGate = new object();
        var cacheGate = new object();
        // Starts at -1 so the first Interlocked.Increment hands out position 0, and each later
        // increment claims the next position exactly once.
        int nextPosition = -1;
        int finished = 0;

        int workers = CopyCommon.ResolveWorkers(items.Count);
        if (items.Count > 0) log?.Invoke($"开始复制：共 {items.Count} 个商品，并发 {workers} 个通道。");
        // 流水线：美团读取最多提前 6 件，保证写入侧永远有货
        var prefetchTask = PrefetchReadsAsync();
        var pool = new Task[workers];
        for (int w = 0; w < workers; w++) pool[w] = WorkerAsync();
        await Task.WhenAll(pool);
        try { await prefetchTask; }
        catch { }

        // The counters are only read here, after Task.WhenAll, so the plain reads see the values
        // the workers' Interlocked updates wrote.
        if (multiSku > 0) result.Notes.Add($"其中 {multiSku} 个商品在原门店是多规格/多 SKU，已按主规格（主价格与库存）复制。");
        if (shelfCopied > 0) result.Notes.Add($"其中 {shelfCopied} 个商品带货架号，已同时写入饿了么的货架号和自定义ID（自定义ID默认等于货架号，被平台占用时自动加 -1~999 后缀）。");
        if (readRetries > 0) result.Notes.Add($"其中 {readRetries} 次读取遇到美团临时繁忙，已自动重试。");
        if (catSwitch > 0) result.Notes.Add($"其中 {catSwitch} 个商品的平台类目受到资质/图片限制，已自动改用目标门店可用类目写入。");
        if (imagePadded > 0) result.Notes.Add($"其中 {imagePadded} 个商品原图不足 {MinimumImages} 张，已自动补齐到 {MinimumImages} 张。");
        if (imageRepadded > 0) result.Notes.Add($"其中 {imageRepadded} 个商品平台要求不同图片，已改用不同图片补齐后写入。");
        if (eleme.TransientRetries > 0) result.Notes.Add($"其中 {eleme.TransientRetries} 次写入遇到饿了么临时繁忙，已自动重试。");
        result.Notes.Add($"饿了么平台类目匹配：成功 {categoryHits} 个，未匹配 {categoryMiss} 个。");
        // Per-stage time is summed across workers and divided by Processed, e.g. 6000 ms read,
        // 2000 category, 4000 image and 8000 create over 10 items gives 2.00 s per item.
        if (result.Processed > 0)
        {
            double done = result.Processed;
            log?.Invoke($"平均每件 {(readMs + cateMs + imageMs + createMs) / 1000.0 / done:F2} 秒（读取 {readMs / 1000.0 / done:F2}s / 类目 {cateMs / 1000.0 / done:F2}s / 图片 {imageMs / 1000.0 / done:F2}s / 写入 {createMs / 1000.0 / done:F2}s）。");
        }
        // Change notes gathered during the run are appended after the fixed notes, each given a
        // trailing full stop.
        if (result.NoteChanges.Count > 0) result.Notes.AddRange(result.NoteChanges.Select(change => change + "。"));

        return result;

        // Add returns false when the title is already present, so the first item to claim a title
        // proceeds and every later one is skipped, even if the first later fails.
        bool DuplicateAllowed(string title)
        {
            if (dryRun || !SkipTargetDuplicates || title.Length == 0) return true;
            lock (titleGate) return targetTitles.Add(title);
        }

        // Keeps at most 6 reads in flight: it polls every 40 ms while 6 are pending and stops
        // starting reads once cancellation is requested.
        async Task PrefetchReadsAsync()
        {
            for (int p = 0; p < items.Count; p++)
            {
                while (!token.IsCancellationRequested)
                {
                    int ahead;
                    lock (readGate) ahead = pendingReads.Count;
                    if (ahead < 6) break;
                    await Task.Delay(40);
                }
                // Only positions beyond the last claimed one get a prefetch, so a worker that
                // already took a position starts its own read through GetReadTask.
                if (token.IsCancellationRequested) return;
                // Positions a worker has already claimed are left to that worker.
                lock (readGate)
                    if (p > Volatile.Read(ref nextPosition)) _ = GetReadTask(p);
            }
        }

        // Returns the pending task for a position or starts one, under readGate so the prefetcher
        // and a worker never both start a read for the same position.
        Task<(bool Ok, string ModelJson, string Error)> GetReadTask(int position)
        {
            lock (readGate)
            {
                if (pendingReads.TryGetValue(position, out var existing)) return existing;
                var created = meituan.ReadModelForCrossAsync(items[position].SpuId, SourcePoiId, token);
                pendingReads[position] = created;
                return created;
            }
        }

        // 假死/繁忙偶发失败自动重试，真正不存在的商品不会反复打美团。
        async Task<(bool Ok, string ModelJson, string Error)> ReadWithRetryAsync(int position)
        {
            // Each loop iteration awaits the pending read and then removes it, so the next
            // GetReadTask call after a backoff starts a fresh read instead of returning the same
            // failed task.
            int attempt = 1;
            while (true)
            {
                var read = await GetReadTask(position);
                lock (readGate) pendingReads.Remove(position);
                // Stops on success, on reaching CopyCommon.MaxItemAttempts, or on an error that
                // does not look like transient busyness, so a missing product is read only once.
                if (read.Ok || attempt >= CopyCommon.MaxItemAttempts || !CopyCommon.LooksTransientBusy(read.Error)) return read;
                Interlocked.Increment(ref readRetries);
                log?.Invoke($"读取美团商品偶发失败（{read.Error}），第 {attempt} 次自动重试…");
                await CopyCommon.BackoffAsync(attempt, token);
                attempt++;
            }
        }

        // 整个批次每个类目只读一次类目属性/必填项。
        async Task<Dictionary<long, ElemeCopyService.PropRule>> GetRulesAsync(string categoryId)
        {
            // The lock is released during the remote read, so two items on the same uncached
            // category can both read it and the later one overwrites the entry.
            lock (cacheGate) if (rulesCache.TryGetValue(categoryId, out var cached)) return cached;
            var rules = await eleme.ReadPropRulesAsyncFor(categoryId);
            lock (cacheGate) rulesCache[categoryId] = rules;
            return rules;
        }

        // Turns one item's outcome string into report counts: success, dry run or skip, anything
        // else a failure with details. Cancellation is rethrown so WorkerAsync can record the stop
        // reason.
        async Task ProcessCorePositionAsync(int position)
        {
            var item = items[position];
            string outcome;
            string message;

            try
            {
                (outcome, message) = await CopyItemAsync(position, item);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { outcome = "失败"; message = ex.Message; }

            lock (stateGate)
            {
                if (outcome == "成功") result.Succeeded++;
                else if (outcome is "试运行" or "跳过") result.Skipped++;
                else { result.Failed++; result.Failures.Add(new CrossCopyOutcome(item.SpuId, item.Name, outcome, message)); }
            }
            int done = Interlocked.Increment(ref finished);
            // finished is incremented atomically, so every progress report carries a distinct
            // count from 1 up to the number of completed items.
            report(new CrossCopyProgress(done, items.Count, item.Name, outcome, message));
        }

        // Runs the stages read, map, duplicate check, category, images and create, adding each
        // stage's elapsed time to the shared totals. It returns the outcome string that
        // ProcessCorePositionAsync counts.
        async Task<(string Outcome, string Message)> CopyItemAsync(int position, CopyJobItem item)
        {
            string outcome = "成功";
            string message;

            var stageClock = Stopwatch.StartNew();
            var read = await ReadWithRetryAsync(position);
            Interlocked.Add(ref readMs, stageClock.ElapsedMilliseconds);
            if (!read.Ok)
                return ("失败", read.Error.Length == 0 ? "读取美团商品失败" : read.Error);

            // multi is non-empty only when the source has more than one SKU; the counter feeds the
            // main-spec note.
            var mapped = MapModel(read.ModelJson, item, categoryMap, out var multi);
            if (multi.Length > 0) Interlocked.Increment(ref multiSku);
            if (mapped.Fields.ShelfNo.Length > 0) Interlocked.Increment(ref shelfCopied);

            string title = mapped.Title;
            if (dryRun) CrossCopyHelpers.Dump($"美团商品模型样例-{item.SpuId}.json", read.ModelJson);

            // The title is checked after mapping, so it is the source model's name and falls back
            // to the job item's name only when the model has none.
            if (!DuplicateAllowed(title))
            {
                result.AddNoteOnce(DuplicateNote);
                return ("跳过", DuplicateMessage);
            }

            stageClock.Restart();
            // 按商品标题解析饿了么平台类目，同一批次按标题缓存。
            if (!platformCategoryCache.TryGetValue(title, out var category))
            {
                // Two items with the same title racing here can both resolve; the later write
                // simply replaces the earlier equal-keyed entry.
                category = await eleme.ResolvePlatformCategoryAsync(title, log);
                platformCategoryCache[title] = category;
            }

            // 宠物商品：先按美团类目路径匹配饿了么里最像的宠物类目，
            // 最终退到「宠物用品」——不落到跟商品无关的类目。
            if (mapped.IsPetSource)
            {
                (string Id, string Path, string Leaf) petChoice = ("", "", "");
                // Pet products try, in order: source category path plus title, the title-based
                // result if it looks like a pet category, a batch-proven or store pet category,
                // the phrase pet supplies plus the title, and finally the shared generic pet
                // category.
                var sourcePath = mapped.SourceCategoryName.Length > 0
                    ? $"{mapped.SourceCategoryName} {title}" : "";
                if (sourcePath.Length > 0)
                {
                    var bypath = await eleme.ResolvePlatformCategoryAsync(sourcePath, log);
                    if (bypath.Id.Length > 0 && CrossCopyHelpers.LooksPetCategory(bypath.Leaf))
                        petChoice = bypath;
                }
                if (petChoice.Id.Length == 0 && category.Id.Length > 0 && CrossCopyHelpers.LooksPetCategory(category.Leaf))
                    petChoice = category;
                if (petChoice.Id.Length == 0)
                {
                    var picked = await PickPetCategoryAsync(goodCategories, title, log);
                    if (picked.Id.Length > 0) petChoice = (picked.Id, picked.Path, picked.Path);
                }
                if (petChoice.Id.Length == 0)
                {
                    var rescue = await eleme.ResolvePlatformCategoryAsync($"宠物用品 {title}", log);
                    if (rescue.Id.Length > 0 && CrossCopyHelpers.LooksPetCategory(rescue.Leaf)) petChoice = rescue;
                }
                // The generic category is only tried when a title-based category exists but is not
                // pet-like; with no category at all the item goes to the store fallback below.
                if (petChoice.Id.Length == 0 && category.Id.Length > 0 && !CrossCopyHelpers.LooksPetCategory(category.Leaf))
                    petChoice = await ResolveGenericPetCategoryAsync(log);
                // The switch is logged only for the first item that changes category in the batch.
                if (petChoice.Id.Length > 0 && petChoice.Id != category.Id)
                {
                    category = petChoice;
                    if (Interlocked.Increment(ref petSwitch) == 1)
                        log?.Invoke($"宠物商品已按美团类目「{mapped.SourceCategoryName}」对齐饿了么类目「{petChoice.Leaf}」。");
                }
                platformCategoryCache[title] = category;
            }

            // Store fallback: its Path serves as both path and leaf in the tuple.
            if (category.Id.Length == 0)
            {
                var fallback = await eleme.GetFallbackPlatformCategoryAsync(log);
                category = (fallback.Id, fallback.Path, fallback.Path);
                platformCategoryCache[title] = category;
            }
            Interlocked.Add(ref cateMs, stageClock.ElapsedMilliseconds);
            // Still empty after the fallback means the item fails without any create call.
            if (category.Id.Length == 0)
            {
                Interlocked.Increment(ref categoryMiss);
                return ("失败", "饿了么平台类目没匹配到：目标门店也没有可参考的商品，请先手工上架一个商品后重试");
            }
            Interlocked.Increment(ref categoryHits);

            var cateId = category.Id;
            // Cached per category id, so the first item in each category pays for the
            // property-rules read.
            var rules = await GetRulesAsync(cateId);

            stageClock.Restart();
            var images = mapped.Fields.ImageUrls;
            if (images.Count > 0)
            {
                // If fewer URLs come back than were sent, the whole list is uploaded once more and
                // whichever attempt returned more URLs is kept.
                images = await ImageTransfer.UploadAllAsync(images, 8);
                if (images.Count < mapped.Fields.ImageUrls.Count)
                {
                    // 第二次机会：全量重试一次
                    var retry = await ImageTransfer.UploadAllAsync(mapped.Fields.ImageUrls, 8);
                    if (retry.Count > images.Count) images = retry;
                }
                if (images.Count < mapped.Fields.ImageUrls.Count)
                    log?.Invoke($"「{title}」有 {mapped.Fields.ImageUrls.Count - images.Count} 张图片没有转存成功，已跳过。");
            }
            // 图片不足 3 张时补齐，只用于满足平台必填，不影响商品主图与详情顺序。
            if (images.Count > 0 && images.Count < MinimumImages)
            {
                // Only one or two surviving images get padded; zero images stays zero.
                images = PadImages(images);
                Interlocked.Increment(ref imagePadded);
            }
            // The detail HTML is built from the padded list, so padded copies also appear in the
            // description.
            var detailHtml = BuildDetailHtml(mapped.Fields.Description, images);
            Interlocked.Add(ref imageMs, stageClock.ElapsedMilliseconds);

            stageClock.Restart();
            var payload = eleme.BuildCreatePayloadFromFields(
                mapped.Fields with { CateId = cateId, Description = detailHtml, CustomCategoryId = mapped.CustomCategoryId, ImageUrls = images }, rules);
            if (dryRun)
            {
                CrossCopyHelpers.Dump($"跨平台-美团到饿了么-试运行-{position + 1}-{Sanitize(title)}.json", payload);
                CrossCopyHelpers.Dump($"美团商品模型样例-{item.SpuId}.json", read.ModelJson);
                outcome = "试运行";
                message = "已生成饿了么写入参数（未提交）";
            }
            else
            {
                // The working copy the retry loop mutates: outId override, category, barcode and
                // images may each be replaced between attempts.
                var liveFields = mapped.Fields with
                {
                    CateId = cateId,
                    Description = detailHtml,
                    CustomCategoryId = mapped.CustomCategoryId,
                    ImageUrls = images
                };
                string payloadCategory = cateId;
                string categoryNote = "";
                bool padded = false;
                string retryNote = "";
                string lastError = "";
                int shelfRetries = 0;
                string outIdUsed = "";
                int categoryRetries = 0;
                // Each attempt re-reads rules for the current category, since a category switch
                // changes which properties the payload builder fills.
                while (true)
                {
                    var liveRules = await GetRulesAsync(payloadCategory);
                    lastError = await eleme.CreateItemAsync(
                        eleme.BuildCreatePayloadFromFields(liveFields, liveRules), log);
                    if (lastError.Length == 0)
                    {
                        MarkGoodCategory(goodCategories, payloadCategory, categoryNote.Length > 0 ? categoryNote : category.Path);
                        break;
                    }
                    // An outId rejection retries only when a shelf number exists, at most 3 times,
                    // each time with a new random suffix on the shelf number.
                    if (CrossCopyHelpers.BlamesOutId(lastError))
                    {
                        var shelf = liveFields.ShelfNo.Trim();
                        if (shelf.Length == 0 || shelfRetries >= 3) break;
                        shelfRetries++;
                        outIdUsed = CrossCopyHelpers.BuildOutIdWithRandomSuffix(shelf);
                        liveFields = liveFields with { OutIdOverride = outIdUsed };
                        AppLog.Write($"平台提示自定义ID被占用，改用「{outIdUsed}」重试：{title}｜{lastError}");
                        continue;
                    }
                    // Category, barcode and image fixes share one budget of 2 extra attempts,
                    // checked before any of them is tried.
                    if (categoryRetries >= 2) break;
                    // 类目受限：换一个目标门店可用类目重建再试
                    var betterId = ""; var betterPath = "";
                    // A blocked category asks PickBetterCategoryAsync for an alternative other
                    // than the current one; an empty result leaves the category unchanged.
                    if (CrossCopyHelpers.LooksCategoryBlocked(lastError))
                        (betterId, betterPath) = await PickBetterCategoryAsync(payloadCategory, title, goodCategories, log);
                    // 图片是另一类高频拒绝：换图补齐、重建详情图后再写
                    bool identity = CrossCopyHelpers.LooksIdentityConflict(lastError);
                    // Barcode rejections are matched by the identity-conflict helper or by the
                    // literal barcode terms in either language.
                    bool identityRejection = identity || lastError.Contains("条码", StringComparison.Ordinal)
                        || lastError.Contains("barcode", StringComparison.OrdinalIgnoreCase);
                    bool imageBusiness = lastError.Contains("图片数量", StringComparison.Ordinal)
                        || lastError.Contains("图文详情", StringComparison.Ordinal);
                    // If no remedy applies, the loop exits with lastError still set and the item
                    // is reported as failed.
                    if (betterId.Length == 0 && !identityRejection && !imageBusiness) break;
                    categoryRetries++;
                    if (imageBusiness) AppLog.Write($"商品图片数量不足，正在自动补图后重试：{title}（原图 {liveFields.ImageUrls.Count} 张）");
                    if (betterId.Length > 0)
                    {
                        payloadCategory = betterId; categoryNote = betterPath;
                        liveFields = liveFields with { CateId = payloadCategory };
                    }
                    if (imageBusiness)
                    {
                        // Replaces the image list with at least three distinct URLs where possible
                        // and rebuilds the detail HTML from them.
                        var repadded = await EnsureDistinctImagesAsync(liveFields.ImageUrls, log);
                        AppLog.WriteDebug($"图片不足重试图片：{title}｜重试图片 {repadded.Count} 张｜{string.Join(" ; ", repadded)}");
                        if (repadded.Count > liveFields.ImageUrls.Count) Interlocked.Increment(ref imageRepadded);
                        liveFields = liveFields with { ImageUrls = repadded, Description = BuildDetailHtml(mapped.Fields.Description, repadded) };
                        padded = true;
                    }
                    if (identityRejection)
                    {
                        // 条码被平台占用：清空条码后重试。
                        liveFields = liveFields with { BarCode = "" };
                        // The barcode is cleared for the next attempt; the note depends on whether
                        // an outId override was used earlier.
                        retryNote = outIdUsed.Length > 0
                            ? $"条码被平台占用，已自动换新条码，并把自定义ID改成「{outIdUsed}」后写入（前缀仍是货架号）"
                            : "条码被平台占用，已自动换新条码后写入（自定义ID=货架号保持不变）";
                    }
                }
                // Success messages list each remedy that was applied, and each kind also adds one
                // batch-wide note.
                if (lastError.Length == 0)
                {
                    outcome = "成功";
                    var notes = new List<string>();
                    if (categoryNote.Length > 0)
                    {
                        notes.Add($"类目「{category.Path}」不可用，已自动改用「{categoryNote}」写入成功");
                        result.AddNoteOnce("类目受限的商品会自动改用目标门店可用类目重新写入");
                        Interlocked.Increment(ref catSwitch);
                    }
                    if (padded) { notes.Add($"平台要求至少 {MinimumImages} 张不同图片，已自动补齐后写入成功"); result.AddNoteOnce("平台要求不同图片的商品会自动换图补齐后重新写入"); }
                    if (outIdUsed.Length > 0)
                    {
                        notes.Add($"自定义ID「{liveFields.ShelfNo}」被平台占用，已自动改用「{outIdUsed}」写入（前缀仍是货架号）");
                        result.AddNoteOnce("自定义ID被平台占用时会自动在货架号后面加 -1~999 随机数字重试，前缀保持与货架号相同");
                    }
                    else if (retryNote.Length > 0) { notes.Add(retryNote); result.AddNoteOnce("平台提示条码占用时会自动换新条码重试，自定义ID默认等于货架号"); }
                    message = string.Join("；", notes);
                }
                else if (CrossCopyHelpers.BlamesOutId(lastError))
                {
                    // Fired when the last error still blamed the outId after the suffix retries,
                    // or when no shelf number existed to retry with.
                    AppLog.Write($"平台提示自定义ID被占用，自动加后缀重试 {shelfRetries} 次仍失败：{title}｜货架号={liveFields.ShelfNo}｜{lastError}");
                    outcome = "失败";
                    message = liveFields.ShelfNo.Length > 0
                        ? $"平台提示自定义ID「{liveFields.ShelfNo}」已被占用，已自动改用「{liveFields.ShelfNo}-随机数」重试 {shelfRetries} 次仍被拒绝：{lastError}"
                        : "平台提示自定义ID被占用：" + lastError;
                    result.AddNoteOnce("自定义ID被平台占用时会自动在货架号后面加 -1~999 随机数字重试，仍失败才记失败");
                }
                else if (CrossCopyHelpers.LooksIdentityConflict(lastError))
                {
                    AppLog.Write("平台提示标识占用，换新条码重试仍失败：" + title + "｜" + lastError);
                    outcome = "失败";
                    message = "已自动换新条码重试仍被平台拒绝：" + lastError;
                    result.AddNoteOnce("平台提示条码占用时会自动换新条码重试，仍失败才记失败；自定义ID默认等于货架号");
                }
                else
                {
                    outcome = "失败";
                    message = lastError;
                }
            }
            Interlocked.Add(ref createMs, stageClock.ElapsedMilliseconds);
            return (outcome, message);
        }

        // Worker：共享 nextPosition 依次领取商品，预读队列由 pendingReads 协调。
        async Task WorkerAsync()
        {
            while (true)
            {
                // Positions past the end stop the worker; a cancelled token stops it and records
                // the stop reason only if none is set yet.
                int position = Interlocked.Increment(ref nextPosition);
                if (position >= items.Count) break;
                if (token.IsCancellationRequested)
                {
                    lock (stateGate) if (result.StopReason.Length == 0) result.StopReason = "已手动停止";
                    break;
                }
                try { await ProcessCorePositionAsync(position); }
                catch (OperationCanceledException)
                {
                    lock (stateGate) if (result.StopReason.Length == 0) result.StopReason = "已手动停止";
                    break;
                }
                catch (Exception ex)
                {
                    // Catches failures that escape ProcessCorePositionAsync, counting and
                    // reporting them so the worker moves on to the next position.
                    lock (stateGate) { result.Failed++; result.Failures.Add(new CrossCopyOutcome(items[position].SpuId, items[position].Name, "失败", ex.Message)); }
                    int done = Interlocked.Increment(ref finished);
                    report(new CrossCopyProgress(done, items.Count, items[position].Name, "失败", ex.Message));
                }
            }
        }
    }

    /// <summary>
    /// Appends query-tagged copies of the existing URLs in order until MinimumImages is reached.
    /// For example, a single image a.jpg becomes a.jpg, a.jpg?mbv=2 and a.jpg?mbv=3; a URL already
    /// holding '?' gets '&amp;' instead. URLs shorter than 8 characters are never copied.
    /// </summary>
    private static List<string> PadImages(IReadOnlyList<string> images)
    {
        var padded = new List<string>(images);
        if (images.Count == 0) return padded;
        int seed = 2;
        while (padded.Count < MinimumImages && seed < 40)
        {
            for (int i = 0; i < images.Count && padded.Count < MinimumImages; i++)
            {
                var url = images[i];
                if (url.Length < 8) continue;
                padded.Add(url + (url.Contains('?') ? '&' : '?') + "mbv=" + seed);
                seed++;
            }
        }
        return padded;
    }

    /// <summary>平台要求不同图片时：源图不足 3 张不同图片，就上传同一张图的不同版本，
    /// 凑够 3 个各不相同的 URL。</summary>
    private static async Task<List<string>> EnsureDistinctImagesAsync(
        IReadOnlyList<string> images, Action<string>? log)
    {
        // Distinctness is judged on the part before '?', so the query-tagged copies from PadImages
        // do not count as different images.
        if (images.Count == 0) return new List<string>(images);
        if (images.Select(url => url.Split('?')[0]).Distinct(StringComparer.Ordinal).Count() >= MinimumImages)
            return new List<string>(images);

        string baseImage = images[0];
        var result = new List<string> { baseImage };
        // The first image is kept and up to 4 server-side variants of it are uploaded, stopping
        // once three distinct URLs exist; failed or repeated uploads are dropped.
        for (int variant = 1; result.Count < MinimumImages && variant <= 4; variant++)
        {
            var uploaded = await ImageTransfer.UploadVariantAsync(baseImage, variant);
            if (uploaded.Length > 0 && !result.Contains(uploaded)) result.Add(uploaded);
        }
        // Other source images are appended only if their base URL is new, up to 8 entries in
        // total.
        foreach (var url in images)
        {
            if (result.Count >= 8) break;
            if (!result.Contains(url) && !result.Any(entry => entry.Split('?')[0] == url.Split('?')[0])) result.Add(url);
        }

        // If uploads and source images still give fewer than three, query or size-suffixed
        // variants make up the rest.
        if (result.Count < MinimumImages) result = PadDistinctImages(result);
        return result;
    }

    /// <summary>
    /// Tries sizes 800, 640, 1000, 512 and 1200 in turn across all images until MinimumImages is
    /// reached. URLs on the CDN host checked here get a size-suffixed path, e.g. base_800x800.jpg;
    /// other URLs get an mbw query parameter. Candidates already present are skipped.
    /// </summary>
    private static List<string> PadDistinctImages(IReadOnlyList<string> images)
    {
        var padded = new List<string>(images);
        if (images.Count == 0) return padded;
        foreach (var size in new[] { 800, 640, 1000, 512, 1200 })
        {
            if (padded.Count >= MinimumImages) break;
            foreach (var image in images)
            {
                if (padded.Count >= MinimumImages) break;
                if (image.Length < 8) continue;
                var baseUrl = image.Split('?')[0];
                var candidate = image.Contains("img.alicdn.com", StringComparison.OrdinalIgnoreCase)
                    ? $"{baseUrl}_{size}x{size}.jpg" : $"{baseUrl}{(image.Contains('?') ? '&' : '?')}mbw={size}";
                if (!padded.Contains(candidate)) padded.Add(candidate);
            }
        }
        return padded;
    }

    /// <summary>
    /// With no images the trimmed description is returned as is. A description that already
    /// contains an img tag is also returned unchanged; otherwise it is wrapped in a paragraph and
    /// followed by up to 8 image paragraphs.
    /// </summary>
    private static string BuildDetailHtml(string description, IReadOnlyList<string> images)
    {
        var body = description.Trim();
        if (images.Count == 0) return body;
        if (body.Contains("<img", StringComparison.OrdinalIgnoreCase))
            return body;
        var sb = new StringBuilder();
        if (body.Length > 0) sb.Append("<p>").Append(body).Append("</p>");
        for (int i = 0; i < images.Count && i < 8; i++)
            sb.Append("<p><img src=\"").Append(images[i]).Append("\" /></p>");
        return sb.ToString();
    }

    /// <summary>
    /// Empty and "0" ids are ignored. The first name recorded for an id is kept and later successes
    /// only raise its hit count.
    /// </summary>
    private static void MarkGoodCategory(Dictionary<string, (string Name, int Hits)> map, string cateId, string name)
    {
        if (cateId.Length == 0 || cateId == "0") return;
        lock (map)
        {
            if (map.TryGetValue(cateId, out var hit))
                map[cateId] = (hit.Name.Length > 0 ? hit.Name : name, hit.Hits + 1);
            else map[cateId] = (name, 1);
        }
    }

    /// <summary>写入被平台拒绝后换一个类目重试：本批次写入成功过的类目按关键词与成功次数打分，
    /// 再与按商品标题挑出的门店类目比较，取分高的。</summary>
    private async Task<(string Id, string Path)> PickBetterCategoryAsync(
        string currentCateId, string title, Dictionary<string, (string Name, int Hits)> goodCategories, Action<string>? log)
    {
        (string Id, string Path) best = ("", "");
        // Score is keyword score times 5 plus hits, e.g. keyword 2 with 3 hits gives 13; the
        // current category is excluded and a tie keeps the earlier entry.
        int bestScore = int.MinValue;
        lock (goodCategories)
        {
            foreach (var entry in goodCategories)
            {
                if (entry.Key == currentCateId) continue;
                // 本批次已验证过会走的类目按关键词权重排，没有关联就按"验证次数"排
                var score = CrossCopyHelpers.KeywordScore(title, entry.Value.Name) * 5 + entry.Value.Hits;
                if (score > bestScore) { bestScore = score; best = (entry.Key, entry.Value.Name); }
            }
        }

        // A store category picked from the title scores keyword times 5 plus 1 and wins only if it
        // scores strictly higher, or when no batch category was found.
        var fresh = await eleme.PickStoreCategoryAsync(title, false, log);
        if (fresh.Id.Length > 0)
        {
            var score = CrossCopyHelpers.KeywordScore(title, fresh.Path) * 5 + 1;
            if (best.Id.Length == 0 || score > bestScore) best = fresh;
        }

        return best;
    }

    /// <summary>宠物商品专用：优先挑本批次写入成功过的宠物类目，没有再按标题挑门店宠物类目。</summary>
    private async Task<(string Id, string Path)> PickPetCategoryAsync(
        Dictionary<string, (string Name, int Hits)> goodCategories, string title, Action<string>? log)
    {
        (string Id, string Path) best = ("", "");
        // Only batch categories whose names look like pet categories are scored, with the same
        // formula as PickBetterCategoryAsync.
        int bestScore = int.MinValue;
        lock (goodCategories)
        {
            foreach (var entry in goodCategories)
            {
                if (!CrossCopyHelpers.LooksPetCategory(entry.Value.Name)) continue;
                var score = CrossCopyHelpers.KeywordScore(title, entry.Value.Name) * 5 + entry.Value.Hits;
                if (score > bestScore) { bestScore = score; best = (entry.Key, entry.Value.Name); }
            }
        }
        if (best.Id.Length > 0) return best;
        // The true argument is passed when no batch pet category exists; this call may also return
        // an empty id.
        return await eleme.PickStoreCategoryAsync(title, true, log);
    }

    /// <summary>
    /// Builds creation fields from the source model JSON, filling each value from SKU rows first
    /// and then top-level fields. note is set only for products with more than one SKU.
    /// </summary>
    private MappedItem MapModel(
        string modelJson, CopyJobItem item, Dictionary<string, string> categoryMap, out string note)
    {
        note = "";
        using var doc = JsonDocument.Parse(modelJson);
        var root = doc.RootElement;

        var title = CrossCopyHelpers.Text(root, "name", "spuName", "productName");
        if (title.Length == 0) title = item.Name;

        var (sourceCategoryName, sourceCategoryLeaf) = CrossCopyHelpers.SourceCategory(root);
        var sourceAttributes = CrossCopyHelpers.SourceAttributes(root);

        // A product counts as pet either by its source category leaf or by its title.
        var sourceIsPet = CrossCopyHelpers.LooksPetCategory(sourceCategoryLeaf) || CrossCopyHelpers.LooksPetTitle(title);

        double minPrice = 0, stock = 0;
        string upc = "", spec = "", sourceAttributeCode = "";
        int skuCount = 0;
        // Price is the lowest positive SKU price. Stock, barcode and spec come from the only SKU,
        // or from the first SKU with positive stock: SKU stocks 0, 5, 7 give stock 5 and that
        // SKU's barcode.
        if (CrossCopyHelpers.FirstArray(root, "skuList", "skuInfos", "wmProductSkus") is { } skus)
        {
            skuCount = skus.GetArrayLength();
            foreach (var sku in skus.EnumerateArray())
            {
                var p = CrossCopyHelpers.NumberDeep(sku, "price", "salePrice", "currentPrice");
                if (p > 0 && (minPrice <= 0 || p < minPrice)) minPrice = p;
                var s = CrossCopyHelpers.NumberDeep(sku, "stock", "quantity", "stockNum");
                var code = CrossCopyHelpers.Text(sku, "upcCode", "barCode", "barcode");
                var skuSpec = CrossCopyHelpers.Text(sku, "spec", "specName", "skuName");
                if (sourceAttributeCode.Length == 0)
                    sourceAttributeCode = CrossCopyHelpers.Text(sku, "sourceFoodCode");
                if (sourceAttributeCode.Length == 0)
                    sourceAttributeCode = CrossCopyHelpers.Text(sku, "shelfNum");
                // 单 SKU 商品取 SKU 行上的库存；多规格取第一个有库存的规格
                if (skuCount == 1 || (stock <= 0 && s > 0)) { stock = s; if (code.Length > 0) upc = code; if (skuSpec.Length > 0) spec = skuSpec; }
            }
        }
        // Top-level values are used only when the SKUs gave nothing; a price still not positive
        // becomes 1 further down.
        if (minPrice <= 0) minPrice = CrossCopyHelpers.NumberDeep(root, "price", "salePrice");
        if (stock <= 0) stock = CrossCopyHelpers.NumberDeep(root, "stock", "quantity");
        if (upc.Length == 0) upc = CrossCopyHelpers.Text(root, "upcCode", "barCode", "barcode");
        if (sourceAttributeCode.Length == 0)
            sourceAttributeCode = CrossCopyHelpers.Text(root, "sourceFoodCode");
        if (sourceAttributeCode.Length == 0)
            sourceAttributeCode = CrossCopyHelpers.Text(root, "shelfNum");
        if (skuCount > 1) note = $"「{title}」有 {skuCount} 个规格，已按主规格复制";

        // Weight is tried on the product, then on each SKU, then parsed from spec and title text,
        // and defaults to 1 when none of these yields a positive value.
        var weight = CrossCopyHelpers.WeightGrams(root, "weight");
        if (weight <= 0 && CrossCopyHelpers.FirstArray(root, "skuList", "skuInfos", "wmProductSkus") is { } skus2)
            foreach (var sku in skus2.EnumerateArray())
            {
                weight = CrossCopyHelpers.WeightGrams(sku, "weight");
                if (weight > 0) break;
            }
        if (weight <= 0) weight = CrossCopyHelpers.WeightGramsFromText(spec + " " + title);
        if (weight <= 0) weight = 1;

        // 主图：顶层多个候选字段都试，再合并 SKU 上的图片
        var images = CrossCopyHelpers.Images(root, "pictures", "pictureList", "images", "imageList", "album");
        // SKU images are merged only while the list holds fewer than 8; top-level images are taken
        // as returned.
        if (CrossCopyHelpers.FirstArray(root, "skuList", "skuInfos", "wmProductSkus") is { } skuList3)
            foreach (var sku in skuList3.EnumerateArray())
                foreach (var u in CrossCopyHelpers.Images(sku, "pictures", "pictureList", "images", "imageList"))
                    if (images.Count < 8 && !images.Contains(u)) images.Add(u);
        var description = CrossCopyHelpers.Text(root, "description", "desc", "introduction", "detail");

        // 店内自定义分类：商品带的 tagList 映射到目标门店对应分类
        var attachedTags = new List<string>();
        // Tag names keep their first-seen order, and the first one present in categoryMap with a
        // non-empty id becomes the custom category.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("tagList", out var tags) && tags.ValueKind == JsonValueKind.Array)
            foreach (var tag in tags.EnumerateArray())
            {
                var name = CrossCopyHelpers.Text(tag, "tagName", "name");
                if (name.Length > 0 && !attachedTags.Contains(name)) attachedTags.Add(name);
            }
        string customCategoryId = "";
        foreach (var tagName in attachedTags)
            if (categoryMap.TryGetValue(tagName, out var cid) && cid.Length > 0) { customCategoryId = cid; break; }

        // 上架状态：商品与第一个 SKU 的 sellStatus、isStopSell 都为 0 才算在售
        double sell = 0;
        // Only the first SKU's sellStatus is read; the loop breaks after one element.
        if (CrossCopyHelpers.FirstArray(root, "skuList", "skuInfos", "wmProductSkus") is { } skus4)
            foreach (var sku in skus4.EnumerateArray())
            {
                sell = CrossCopyHelpers.Number(sku, "sellStatus");
                break;
            }

        // Any positive status means not listed, and the item is written with StatusValue "-2".
        bool isListed = CrossCopyHelpers.Number(root, "sellStatus") <= 0 &&
                        CrossCopyHelpers.Number(root, "isStopSell") <= 0 &&
                        sell <= 0;

        // Quantity is the rounded stock, and a negative stock is written as 0; weight is formatted
        // with the invariant culture.
        var fields = new ElemeCopyService.ElemeCreateFields(
            Title: title,
            PriceRaw: CrossCopyHelpers.Money2(minPrice <= 0 ? 1 : minPrice),
            QuantityRaw: stock < 0 ? "0" : ((long)Math.Round(stock)).ToString(),
            CateId: "",
            CustomCategoryId: customCategoryId,
            BarCode: upc,
            Description: description,
            StatusValue: isListed ? "0" : "-2",
            ImageUrls: images,
            WeightRaw: weight.ToString(System.Globalization.CultureInfo.InvariantCulture),
            SpecRaw: spec,
            ShelfNo: sourceAttributeCode,
            SourceAttributes: sourceAttributes.Count > 0 ? sourceAttributes : null,
            SourceCategoryName: sourceCategoryName);

        return new MappedItem(title, fields, customCategoryId, sourceIsPet, sourceCategoryName);
    }

    /// <summary>
    /// Turns a title into a file-name fragment: each character that is not a letter or digit
    /// becomes '-', leading and trailing dashes are trimmed, the result is cut to 40 characters and
    /// an empty result becomes item. For example, 猫粮 2kg becomes 猫粮-2kg.
    /// </summary>
    private static string Sanitize(string value)
    {
        var sb = new StringBuilder();
        foreach (var ch in value) sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        var text = sb.ToString().Trim('-');
        return text.Length <= 40 ? (text.Length == 0 ? "item" : text) : text[..40];
    }

    /// <summary>
    /// Carries the mapped fields together with the values category resolution needs: the title,
    /// custom category id, pet flag and source category name.
    /// </summary>
    private sealed record MappedItem(string Title, ElemeCopyService.ElemeCreateFields Fields, string CustomCategoryId, bool IsPetSource, string SourceCategoryName);
}

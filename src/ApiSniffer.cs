/*
 * Collects HTTP calls made by embedded browser pages. An injected script wraps fetch and
 * XMLHttpRequest and buffers call records in the page. The host drains that buffer as a JSON array
 * into Ingest, which hands each item to Record. Record drops calls while recording is off or when
 * the host is on the noise list, redacts secret-looking fields, and writes one JSON line per call
 * to a rotating journal under a shared lock. It also keeps the newest calls in an observable
 * collection for the UI before raising Captured, and Detect, Summarize and BuildCatalogCsv read
 * that collection afterwards.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Norvetra;

public static class ApiSniffer
{
    // 接口记录中心：所有 WebView2 的请求记录汇总到这里，给界面表格与接口探测共用。
    // 学习原则：只记录，不重放。它说明一个用例已经走通/走不通，绝不把接口当真相。
    public static ObservableCollection<ApiCall> Calls { get; } = new();
    /// <summary>
    /// Resolved on each access; Record creates the folder before opening a journal, and cleanup
    /// scans it for files named api-*.jsonl.
    /// </summary>
    public static string JournalFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Logs");
    /// <summary>
    /// Null until the first recorded call opens a journal, and it changes on each rotation;
    /// DescribeJournal and Summarize report it.
    /// </summary>
    public static string? JournalPath { get; private set; }
    /// <summary>
    /// Counts every call Record keeps, unlike Calls, which is capped at UiCapacity; Clear resets it
    /// while ids from counter keep rising.
    /// </summary>
    public static int TotalCount { get; private set; }
    /// <summary>
    /// Record checks the backing field first, so nothing is journalled or shown while this is
    /// false.
    /// </summary>
    public static bool IsRecording { get => recording; set => recording = value; }
    /// <summary>
    /// Maximum number of entries in Calls; once the count reaches it, Record removes the oldest
    /// before adding.
    /// </summary>
    public const int UiCapacity = 400;

    /// <summary>
    /// Raised by Record after the call has been journalled and added to Calls, on the thread that
    /// called Record.
    /// </summary>
    public static event Action<ApiCall>? Captured;

    /// <summary>
    /// Guards the journal writer and its counters; Record, FlushJournal and DescribeJournal all
    /// take it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Incremented with Interlocked, so call ids start at 1, stay unique across threads and keep
    /// rising after Clear.
    /// </summary>
    private static long counter;
    private static bool recording;
    private static StreamWriter? journal;
    /// <summary>
    /// Characters written to the current journal file; once this passes 16,000,000, the next Record
    /// opens a new file.
    /// </summary>
    private static long journalChars;
    /// <summary>
    /// Characters written since the last flush, plus one per newline, compared against 128,000.
    /// </summary>
    private static long journalPending;
    /// <summary>
    /// Size budget in bytes for all journal files together, enforced newest-first by
    /// CleanupOldJournals.
    /// </summary>
    private const long JournalTotalLimitBytes = 32L * 1024 * 1024;

    // 常见静态资源与统计域名，命中即不记录。
    private static readonly string[] NoiseHosts =
        ["catfront.dianping.com", "lx1.meituan.net", "lx2.meituan.net", "msp.meituan.com", "portal-portm.meituan.com",
         "logan-rtl.dreport.meituan.net", "dreport.meituan.net", "s3plus.meituan.net", "awp-assets.meituan.net",
         "w.meituan.net", "s3.meituan.net", "p0.meituan.net", "p1.meituan.net", "static.meituan.net", "analytics.meituan.com"];
    /// <summary>
    /// Field names that mark an array element as product-like in FindBestArray; matching ignores
    /// case and is exact, or by containment for keys longer than three characters.
    /// </summary>
    private static readonly string[] ProductKeys = [
        "name", "title", "spuName", "skuName", "productName", "product_name", "goodsName", "itemName",
        "spuId", "spu_id", "skuId", "sku_id", "productId", "goodsId", "itemId", "price", "salePrice",
        "originalPrice", "stock", "inventory", "quantity", "categoryId", "categoryName", "category",
        "skuList", "spec", "specs", "unit", "barcode", "barCode", "upc", "商品", "价格", "库存", "规格", "分类", "售价", "商品名称", "商品名"];

    // 记录时脱敏：请求报文里的密码/令牌类字段替换为 ***，免得落盘或贴到知识库里泄露。
    private static readonly Regex SecretPattern = new(
        @"(?i)(""?(?:password|passwd|pwd|token|access_token|refresh_token|secret|cookie|authorization|set-cookie|sessionid)""?\s*[:=]\s*(?:(?:Bearer|Basic)\s+)?)(""[^""]*""|[^,;\s}]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Builds one ApiCall from raw capture data and sends it to the journal, then Calls, then
    /// Captured. Request bodies and headers are trimmed and redacted; response bodies are trimmed
    /// with keepList so product-list JSON stays whole, and they are not redacted.
    /// </summary>
    public static void Record(string session, string method, string url, int status, int ms, long size,
        string mime, string requestBody, string responseBody, string requestHeaders = "")
    {
        if (!recording) return;   // 默认不录；作业员主动点"开始记录"才监听
        if (IsNoise(url)) return;
        // The id comes from the shared counter; the timestamp is local time taken here, not the
        // page's capture time.
        var call = new ApiCall(Interlocked.Increment(ref counter), session, DateTime.Now, method, url,
            status, ms, size, mime, Redact(TrimBody(requestBody)), TrimBody(responseBody, keepList: true), Redact(requestHeaders));
        TotalCount++;
        try
        {
            lock (Gate)
            {
                // Opens a journal on first use and rotates when the current file passes 16,000,000
                // characters; characters match bytes only for ASCII text.
                if (journal == null || journalChars > 16_000_000)
                {
                    journal?.Dispose();
                    journal = null;
                    journalChars = 0;
                    Directory.CreateDirectory(JournalFolder);
                    // Names carry the current second and the writer appends, so two rotations
                    // within one second write to the same file.
                    JournalPath = Path.Combine(JournalFolder, $"api-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
                    // UTF-8 无 BOM 的 JSONL，方便后面直接搜 payType/mtDealId/内部货号等关键词。
                    journal = new StreamWriter(JournalPath, append: true, new UTF8Encoding(false)) { AutoFlush = false };
                    journalPending = 0;
                    // Runs after the new file exists, so the newest file counted against the size
                    // budget is the one just opened.
                    CleanupOldJournals();
                }
                var json = JsonSerializer.Serialize(call);
                journal.WriteLine(json);
                journalChars += json.Length;
                // 每累计约 128 KB 刷新一次，避免高频轮询时大量小写入；其余由 FlushJournal 兜底。
                journalPending += json.Length + 1;
                // With AutoFlush off, lines stay in the writer's buffer until this threshold or
                // FlushJournal; e.g. 300 lines of 500 characters reach 150,300 and trigger a
                // flush.
                if (journalPending >= 128_000)
                {
                    journal.Flush();
                    journalPending = 0;
                }
            }
        }
        catch { /* 学习日志失败不能影响浏览 */ }

        // Keeps Calls at UiCapacity by dropping the oldest entry; with 400 entries the first is
        // removed before the 401st is added.
        if (Calls.Count >= UiCapacity) try { Calls.RemoveAt(0); } catch { }
        Calls.Add(call);
        Captured?.Invoke(call);
    }

    // 默认截到 16 KB（大响应留着纯占内存）；像商品列表的响应整段保留，否则 Detect 解析不了被截断的 JSON；
    // 要看整段设环境变量 NORVETRA_SNIFFER_FULL=1。
    private static bool FullBody => Environment.GetEnvironmentVariable("NORVETRA_SNIFFER_FULL") == "1";

    /// <summary>
    /// Returns an empty string for null or empty input. It returns the whole body when
    /// NORVETRA_SNIFFER_FULL is 1, when the body is at most 16,384 characters, or when keepList is
    /// set and the JSON holds a product-like array. Otherwise a 20,000-character body, for example,
    /// becomes its first 16,384 characters plus a note giving 20000 as the original length.
    /// </summary>
    private static string TrimBody(string body, bool keepList = false)
    {
        if (string.IsNullOrEmpty(body)) return "";
        if (FullBody || body.Length <= 16 * 1024 || keepList && HoldsProductList(body)) return body;
        return body[..(16 * 1024)] + "…（已截断，原文 " + body.Length + " 字符）";
    }

    /// <summary>
    /// True only when the body parses as JSON and FindBestArray finds an array scoring above zero;
    /// any parse error gives false, so non-JSON responses get truncated.
    /// </summary>
    private static bool HoldsProductList(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return FindBestArray(doc.RootElement).Score > 0;
        }
        catch { return false; }
    }

    // 公开去密：同一份规则供界面/调试日志复用；异常时返回原文，不能因为脱敏失败吞掉更重要的诊断文本。
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Keeps the key, the separator and any Bearer or Basic prefix captured by group 1, and
        // replaces the value with a quoted ***; e.g. "token":"abc" becomes "token":"***" and
        // Authorization: Bearer xyz becomes Authorization: Bearer "***".
        try { return SecretPattern.Replace(text, "$1\"***\""); }
        catch { return text; }
    }

    public static void FlushJournal()
    {
        lock (Gate)
        {
            // Only the flush counter is reset here; journalChars keeps growing toward rotation.
            try { journal?.Flush(); journalPending = 0; } catch { }
        }
    }

    public static void Clear()
    {
        TotalCount = 0;
        Calls.Clear();
        // 日志文件按"跑一次留一份"保留，只清界面
    }

    /// <summary>
    /// Matches the host exactly or as a subdomain of a listed host, ignoring case; a relative or
    /// malformed URL throws in the Uri constructor, is caught and counts as not noise, so it is
    /// recorded.
    /// </summary>
    public static bool IsNoise(string url)
    {
        try
        {
            var host = new Uri(url, UriKind.Absolute).Host;
            foreach (var noise in NoiseHosts)
                if (host.Equals(noise, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + noise, StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch { }
        return false;
    }

    // 日志体检：最常被调用的接口 TOP N。
    public static string Summarize(int take = 6)
    {
        // Groups only the calls still held in Calls, not everything counted in TotalCount, ordered
        // by frequency; each entry reads key(count).
        var top = Calls.GroupBy(call => call.HostText + call.UrlText)
            .OrderByDescending(group => group.Count())
            .Take(take)
            .Select(group => $"{group.Key}({group.Count()})");
        return $"sniff={TotalCount};journal={JournalPath ?? "-"};top={string.Join('|', top)}";
    }

    // 只保留最近 2 天日志，且全量日志总大小不超过 32 MB，避免反复登录使用后占满硬盘。
    private static void CleanupOldJournals()
    {
        try
        {
            // First pass deletes journals last written more than two days ago.
            foreach (var path in Directory.EnumerateFiles(JournalFolder, "api-*.jsonl"))
                if (File.GetLastWriteTime(path) < DateTime.Now.AddDays(-2))
                    File.Delete(path);

            long total = 0;
            // Second pass walks the remaining files newest-first and deletes each one once the
            // running total passes 32 MB. Deleted sizes stay in the total, so every older file
            // after that point goes too; e.g. files of 20, 10 and 5 MB keep the first two and
            // delete the 5 MB one.
            foreach (var info in Directory.EnumerateFiles(JournalFolder, "api-*.jsonl")
                         .Select(path => new FileInfo(path))
                         .Where(info => info.Exists)
                         .OrderByDescending(info => info.LastWriteTime))
            {
                total += info.Length;
                if (total > JournalTotalLimitBytes)
                    try { info.Delete(); } catch { }
            }

            StorageHousekeeping.TrimLogs(20L * 1024 * 1024, 200L * 1024 * 1024);
        }
        catch { }
    }

    public static string DescribeJournal()
    {
        lock (Gate)
        {
            if (JournalPath == null) return "尚未记录到任何接口";
            // Reports the on-disk size, which can lag behind lines still held in the writer's
            // buffer; if reading the size fails, only the path is returned.
            try { return $"{JournalPath}（{new FileInfo(JournalPath).Length / 1024.0:0} KB）"; }
            catch { return JournalPath; }
        }
    }

    public static string BuildCatalogCsv()
    {
        // One row per method, host text and URL text over the calls in Calls, sorted by count and
        // then by largest response size; the average duration is truncated to an integer.
        var rows = Calls
            .GroupBy(call => call.Method + " " + call.HostText + call.UrlText)
            .Select(group => new
            {
                Name = group.Key,
                Count = group.Count(),
                Avg = (int)group.Average(call => call.Ms),
                Max = group.Max(call => call.Size)
            })
            .OrderByDescending(row => row.Count)
            .ThenByDescending(row => row.Max);
        var sb = new StringBuilder();
        sb.Append("次数,平均耗时(ms),最大响应(B),接口\r\n");
        // Names are always quoted, with inner quotes doubled, so commas in URLs stay in one CSV
        // field; rows end with CRLF.
        foreach (var row in rows)
            sb.Append(row.Count).Append(',').Append(row.Avg).Append(',').Append(row.Max).Append(',')
              .Append('"').Append(row.Name.Replace("\"", "\"\"")).Append('"').Append("\r\n");
        return sb.ToString();
    }

    // 摄入页面 hook 的批量记录：url/method/status/durMs/reqBody/respText/ct/length/reqHeaders。
    public static int Ingest(string session, string drainJson)
    {
        // Empty input or the literal [] returns 0 without parsing.
        if (string.IsNullOrWhiteSpace(drainJson) || drainJson == "[]") return 0;
        int count = 0;
        try
        {
            using var doc = JsonDocument.Parse(drainJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;
            // Items are read by the short keys the hook script writes: u url, m method, s status,
            // d duration in ms, n response length, c content type, q request body, r response
            // text, z request headers.
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                try
                {
                    var url = Get(item, "u");
                    // Items without a URL are skipped, and an item that throws is skipped without
                    // stopping the rest.
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    Record(session, Get(item, "m"), url, GetInt(item, "s"), GetInt(item, "d"), GetLong(item, "n"),
                        Get(item, "c"), Get(item, "q"), Get(item, "r"), Get(item, "z"));
                    // Counts items handed to Record, including ones Record then drops because
                    // recording is off or the host is noise.
                    count++;
                }
                catch { }
            }
        }
        catch { }
        return count;
    }

    // 在已记录的接口响应里找"同一个数组里元素很多、像商品列表"的真实接口，供导出与校准。
    public static IReadOnlyList<ApiCandidate> Detect(IEnumerable<ApiCall> source)
    {
        // Keyed by method and URL text with ordinal comparison, so each endpoint keeps only its
        // highest-scoring response.
        var found = new Dictionary<string, ApiCandidate>(StringComparer.Ordinal);
        foreach (var call in source)
        {
            if (!call.HasResponse) continue;
            var text = call.ResponseBody.TrimStart();
            // Only bodies starting with { or [ after leading whitespace are parsed.
            if (text.Length == 0 || (text[0] != '{' && text[0] != '[')) continue;
            try
            {
                using var doc = JsonDocument.Parse(call.ResponseBody);
                var (count, fields, sample, score) = FindBestArray(doc.RootElement);
                if (score <= 0) continue;
                var key = call.Method + " " + call.UrlText;
                var candidate = new ApiCandidate(call.Session, call.Method, call.UrlText, count, fields, sample, score);
                // A later call replaces the stored one only on a strictly higher score, so ties
                // keep the first seen.
                if (!found.TryGetValue(key, out var old) || old.Score < score) found[key] = candidate;
            }
            catch { }
        }
        // Returns at most 40 candidates, highest score first, then largest item count.
        return found.Values.OrderByDescending(item => item.Score).ThenByDescending(item => item.Items).Take(40).ToList();
    }

    /// <summary>
    /// Searches the whole JSON tree recursively for the best product-like array. An array qualifies
    /// when it has at least three elements and its first element is an object with at least three
    /// product-like property names. The score is ten per distinct matching name plus the length
    /// capped at 500; e.g. 50 items whose first element has name, price, stock and skuId score
    /// 4*10+50=90. When nothing qualifies, the score stays 0.
    /// </summary>
    private static (int Items, string Fields, string Sample, int Score) FindBestArray(JsonElement element)
    {
        var best = (Items: 0, Fields: "", Sample: "", Score: 0);
        if (element.ValueKind == JsonValueKind.Array)
        {
            var length = element.GetArrayLength();
            if (length >= 3 && element[0].ValueKind == JsonValueKind.Object)
            {
                var names = new List<string>();
                var sample = "";
                foreach (var property in element[0].EnumerateObject())
                {
                    // Because containment counts for keys longer than three characters, any
                    // property whose name includes name, price, stock or spec matches, e.g.
                    // shopName.
                    if (ProductKeys.Any(key => string.Equals(key, property.Name, StringComparison.OrdinalIgnoreCase)
                        || key.Length > 3 && property.Name.Contains(key, StringComparison.OrdinalIgnoreCase)))
                        names.Add(property.Name);
                    // Sample is the first string value whose property name contains name, title or
                    // 名称, ignoring case for the Latin words; it may stay empty.
                    if (sample.Length == 0 && property.Value.ValueKind == JsonValueKind.String
                        && (property.Name.Contains("name", StringComparison.OrdinalIgnoreCase)
                            || property.Name.Contains("title", StringComparison.OrdinalIgnoreCase)
                            || property.Name.Contains("名称"))) sample = property.Value.GetString() ?? "";
                }
                var score = names.Distinct(StringComparer.OrdinalIgnoreCase).Count() * 10 + Math.Min(length, 500);
                // Only the first element is inspected, and Fields lists at most 12 matching names
                // joined by /.
                if (names.Count >= 3 && score > best.Score)
                    best = (length, string.Join('/', names.Take(12)), sample, score);
            }
            // Children are searched too, and a nested array replaces the current best only with a
            // strictly higher score.
            foreach (var child in element.EnumerateArray())
            {
                var candidate = FindBestArray(child);
                if (candidate.Score > best.Score) best = candidate;
            }
        }
        else if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                var candidate = FindBestArray(property.Value);
                if (candidate.Score > best.Score) best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Strings come back unquoted; null, undefined or a missing property give an empty string; any
    /// other kind gives its raw JSON text, so a numeric status 200 becomes "200" for GetInt.
    /// </summary>
    private static string Get(JsonElement element, string name) => element.TryGetProperty(name, out var value)
        ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined ? "" : value.GetRawText()
        : "";
    /// <summary>
    /// Missing or non-numeric values fall back to 0.
    /// </summary>
    private static int GetInt(JsonElement element, string name) => int.TryParse(Get(element, name), out var value) ? value : 0;
    private static long GetLong(JsonElement element, string name) => long.TryParse(Get(element, name), out var value) ? value : 0;

    // 页面注入脚本：拦截 fetch/XMLHttpRequest，把请求记录缓存在页面里，由 __mbSniffDrain 批量取回。
    private const string HookScript = "(() => {\n  if (window.__mbSniff) return 'already';\n  window.__mbSniff = true;\n  const MAXBODY = 20000, MAXFOCUS = 2000000, MAXBUF = 600;\n  const FOCUS = /__FOCUS__/i;\n  const buf = [];\n  const cut = (s, u) => { if (typeof s !== 'string') return ''; const max = FOCUS.test(u || '') ? MAXFOCUS : MAXBODY; return s.length > max ? s.slice(0, max) + '...[cut ' + (s.length - max) + ']' : s; };\n  const body = (b, u) => {\n    try {\n      if (b == null) return '';\n      if (typeof b === 'string') return cut(b, u);\n      if (typeof URLSearchParams !== 'undefined' && b instanceof URLSearchParams) return cut(b.toString(), u);\n      if (typeof FormData !== 'undefined' && b instanceof FormData) { const a = []; b.forEach((v, k) => a.push(k + '=' + (typeof v === 'string' ? v : '[file]'))); return cut(a.join('&'), u); }\n      return cut(String(b), u);\n    } catch (e) { return ''; }\n  };\n  const push = (o) => { try { if (buf.length >= MAXBUF) buf.splice(0, buf.length - MAXBUF + 1); buf.push(o); } catch (e) { } };\n  const now = () => (window.performance && performance.now) ? performance.now() : Date.now();\n  const abs = (u) => { try { return new URL(u, location.href).href; } catch (e) { return String(u || ''); } };\n  const install = () => {\n    try {\n      const originalFetch = window.fetch;\n      if (originalFetch) window.fetch = function (input, init) {\n        let url = '', method = 'GET', req = '', hdr = '';\n        try {\n          url = abs(typeof input === 'string' ? input : (input && input.url) || '');\n          method = String((init && init.method) || (input && input.method) || 'GET').toUpperCase();\n          req = body(init && init.body, url);\n          const raw = (init && init.headers) || (input && input.headers);\n          if (raw) {\n            if (typeof Headers !== 'undefined' && raw instanceof Headers) { const a = []; raw.forEach((v, k) => a.push(k + ':' + v)); hdr = a.join('|'); }\n            else if (Array.isArray(raw)) hdr = raw.map((p) => String(p[0]) + ':' + String(p[1])).join('|');\n            else if (typeof raw === 'object') hdr = Object.keys(raw).map((k) => k + ':' + String(raw[k])).join('|');\n          }\n        } catch (e) { }\n        const start = now();\n        const promise = originalFetch.apply(this, arguments);\n        try {\n          promise.then((res) => {\n            try {\n              const ct = (res.headers && res.headers.get && res.headers.get('content-type')) || '';\n              const meta = { t: Date.now(), m: method, u: url, s: res.status, d: Math.round(now() - start), q: req, c: ct, n: 0, r: '', z: hdr };\n              if (/json|text|javascript/i.test(ct)) res.clone().text().then((text) => { meta.n = text.length; meta.r = cut(text, url); push(meta); }).catch(() => push(meta));\n              else push(meta);\n            } catch (e) { }\n          }).catch(() => { });\n        } catch (e) { }\n        return promise;\n      };\n    } catch (e) { }\n    try {\n      const Original = window.XMLHttpRequest;\n      if (Original) {\n        const open = Original.prototype.open, send = Original.prototype.send, setHeader = Original.prototype.setRequestHeader;\n        Original.prototype.open = function (m, u) { try { this.__mb = { m: String(m || 'GET').toUpperCase(), u: abs(u), h: '', z: '' }; } catch (e) { } return open.apply(this, arguments); };\n        Original.prototype.setRequestHeader = function (k, v) { try { if (this.__mb) { if (/content-type/i.test(String(k))) this.__mb.h = String(v); this.__mb.z = (this.__mb.z ? this.__mb.z + '|' : '') + String(k) + ':' + String(v); } } catch (e) { } return setHeader.apply(this, arguments); };\n        Original.prototype.send = function (b) {\n          const info = this.__mb || { m: 'GET', u: '', h: '' };\n          const req = body(b, info.u), start = now(), self = this;\n          try {\n            this.addEventListener('loadend', function () {\n              try {\n                let ct = info.h || '';\n                try { ct = self.getResponseHeader('content-type') || ct || ''; } catch (e) { }\n                let text = '';\n                try { if ((self.responseType === '' || self.responseType === 'text') && /json|text|javascript/i.test(ct)) text = self.responseText || ''; } catch (e) { }\n                push({ t: Date.now(), m: info.m, u: info.u, s: self.status, d: Math.round(now() - start), q: req, r: cut(text, info.u), c: ct, n: text.length, z: info.z || '' });\n              } catch (e) { }\n            });\n          } catch (e) { }\n          return send.apply(this, arguments);\n        };\n      }\n    } catch (e) { }\n  };\n  install();\n  window.__mbSniffDrain = () => { try { const a = buf.splice(0, buf.length); return JSON.stringify(a); } catch (e) { return '[]'; } };\n  window.__mbSniffStats = () => { try { return JSON.stringify({ hooked: !!window.__mbSniff, pending: buf.length }); } catch (e) { return '{}'; } };\n  return 'ok';\n})()";

    /// <summary>
    /// The script marks the window so a second injection returns already, then wraps fetch and
    /// XMLHttpRequest. It reads only json, text or javascript response types and cuts bodies at
    /// 20,000 characters, or 2,000,000 for focus URLs. It keeps at most 600 records, dropping the
    /// oldest, and __mbSniffDrain empties that buffer into the JSON array Ingest parses.
    /// </summary>
    public static string BuildHookScript()
    {
        var focus = Environment.GetEnvironmentVariable("NORVETRA_SNIFF_FOCUS");
        // The focus value lands inside a case-insensitive regex literal, so it acts as a pattern
        // tested against each request URL; the default is an alternation of several words.
        if (string.IsNullOrWhiteSpace(focus)) focus = "product|sku|spu|category|tag|excel|tagList";
        return HookScript.Replace("__FOCUS__", focus);
    }
}

/*
 * Reads item codes and quantities from a user's .xlsx goods file, writes them into the embedded
 * .xls edit template, and runs the platform's batch-edit flow (upload, check, submit, cancel)
 * inside a WebView2 page. ParsePallet produces the items, EnsureTemplateFile supplies the
 * template, and FillTemplate writes the upload file. PushFileAsync then streams that file into the
 * page as base64. Each operation script finds the page's own request function through its webpack
 * module loader and leaves its outcome in window.__mbPalletOp, which ReadOpAsync polls by stage
 * name. Helpers must be injected and the batch page reached before any operation script runs.
 * Every operation overwrites the same window.__mbPalletOp, so two running at once would clobber
 * each other's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Norvetra;

/// <summary>
/// 美团「货盘上传」自动填写模块（批量修改商品）。
/// 程序用内置的美团官方「商品修改模板-v1.7.7.xls」填写——
/// 从用户的货品文件里只读取「编号」和「数量」两栏。
///
/// 接口链路（均通过页面自身的请求函数调用）：
///   checkActUpdateProduct        上传文件：poiIds / multiPoiFlag=false / excelType=1 / file，返回 taskId
///   getCheckActResult            查询校验结果：poiIds / multiPoiFlag=false / taskId；status=5 为识别完成
///   updateProductByExcelWithTask 提交更新：poiIdList / multiPoiFlag=false / excelType=1 / taskId / dealType
///   cancelCheckActTask           取消任务：poiIds / multiPoiFlag=false / taskId
/// </summary>
public static class PalletBatchService
{
    /// <summary>
    /// Full endpoint paths of the four calls. The page scripts do not use these paths; they find
    /// page functions by the last path segment used as a keyword.
    /// </summary>
    public const string CheckActPath = "/reuse/sc/product/retail/batch/w/v3/checkActUpdateProduct";
    public const string CheckResultPath = "/reuse/sc/product/retail/batch/w/v3/getCheckActResult";
    public const string CancelTaskPath = "/reuse/sc/product/retail/batch/w/v3/cancelCheckActTask";
    public const string SubmitPath = "/reuse/sc/product/retail/batch/w/v3/updateProductByExcelWithTask";

    /// <summary>
    /// 程序只填内置的美团官方修改模板，写入它的「商品录入」表，从第 5 行开始：
    ///   D 列 = index 3 编号（文本格式写入）
    ///   N 列 = index 13 库存（数值）
    ///   Y 列 = index 24 写入数值 0。
    /// 模板文件内置在程序资源里，运行时释放到本机缓存。
    /// </summary>
    public const string TemplateFileName = "美团商品修改模板-v1.7.7.xls";

    /// <summary>写入模板的库存上限。</summary>
    public const int MaxStock = 9999;

    /// <summary>
    /// Items built by ParsePallet have a trimmed, non-empty Code and a Qty already clamped to
    /// 0..MaxStock. Duplicate codes are not merged.
    /// </summary>
    public sealed record PalletItem(string Code, string Name, int Qty);

    /// <summary>一次「上传并校验」的结果，便于界面给出明确的下一步提示。</summary>
    public sealed record UploadCheckResult(
        bool Ok,
        bool Cancelled,
        string Message,
        int Total,
        int Identified,
        int Matched,
        int Missed,
        int InActivity,
        string MissUrl,
        string TaskId)
    {
        /// <summary>校验返回的「未匹配」明细货号（读取失败时为空）。</summary>
        public IReadOnlyList<string> MissedCodes { get; init; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// Index is a position in the parsed row list, not a sheet row number. The column fields hold
    /// letter references such as "D".
    /// </summary>
    private sealed record HeaderInfo(int Index, string CodeCol, string NameCol, string QtyCol, string BarcodeCol);

    /// <summary>读取原始货品导入文件（.xlsx），取 编号 和 数量 两栏。</summary>
    public static (List<PalletItem> Items, string Summary) ParsePallet(string path)
    {
        // The goods file must be an .xlsx zip package; a binary .xls file fails here.
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // Shared strings are loaded first because cells of type "s" store only an index into this
        // list.
        List<string> sst = ReadSharedStrings(zip);
        string sheetPath = ResolveFirstSheetPath(zip);
        // Only the first sheet in workbook order is read.
        List<Dictionary<string, string>> rows = ReadSheetRows(zip.GetEntry(sheetPath) ?? throw new InvalidOperationException("Excel 里没有找到工作表"), sst);

        // Throws when neither a code heading nor a quantity heading appears in the first eight
        // parsed rows.
        HeaderInfo header = FindHeader(rows);
        var candidates = new List<(string Code, string Name, string Qty, string Barcode)>();
        // Rows that are absent from the sheet XML are not in the list, so data rows are simply
        // every parsed row after the header.
        for (int i = header.Index + 1; i < rows.Count; i++)
        {
            Dictionary<string, string> cells = rows[i];
            // Missing cells come back as empty strings, so every candidate has four non-null
            // fields.
            candidates.Add((GetCell(cells, header.CodeCol), GetCell(cells, header.NameCol), GetCell(cells, header.QtyCol), GetCell(cells, header.BarcodeCol)));
        }

        // Fully blank rows stay in candidates, so they count toward the denominator below.
        int validBarcodeRows = candidates.Count(r => IsValidBarcode(r.Barcode));
        // Strict mode starts when at least half of the candidate rows carry a 6–18 digit barcode.
        // For example, 5 valid barcodes in 10 rows gives 10 >= 10, so strict mode is on. With 4
        // valid barcodes in 10 rows, 8 < 10, so rows without a barcode are kept.
        bool strictBarcodeMode = candidates.Count > 0 && validBarcodeRows * 2 >= candidates.Count;
        var items = new List<PalletItem>();
        int skippedNoBarcode = 0;
        int skippedNoCode = 0;
        int skippedBadQty = 0;
        foreach ((string code, string name, string qtyText, string barcode) in candidates)
        {
            // A row with no code, name or barcode is skipped silently and not counted as skipped.
            // A quantity alone does not keep a row.
            if (code.Length == 0 && name.Length == 0 && barcode.Length == 0) { continue; }
            // The checks run in a fixed order. A row lacking both a barcode and a code counts only
            // as a missing-barcode skip in strict mode.
            if (strictBarcodeMode && !IsValidBarcode(barcode)) { skippedNoBarcode++; continue; }
            if (code.Length == 0) { skippedNoCode++; continue; }
            // Only empty or unparseable quantities are rejected here. Negative or too-large values
            // are clamped by TryParseQty instead.
            if (!TryParseQty(qtyText, out int qty)) { skippedBadQty++; continue; }
            items.Add(new PalletItem(code, name, qty));
        }

        // The row count includes blank rows that were dropped silently.
        string summary = $"识别数据 {candidates.Count} 行，有效商品 {items.Count} 个";
        if (skippedNoBarcode > 0) { summary += $"；跳过 {skippedNoBarcode} 个没有有效条码的行（打包耗材/合计等）"; }
        if (skippedNoCode > 0) { summary += $"；跳过 {skippedNoCode} 个没有编号的行"; }
        if (skippedBadQty > 0) { summary += $"；跳过 {skippedBadQty} 个数量无效的行"; }
        return (items, summary);
    }

    /// <summary>有效条码为 6～18 位数字。</summary>
    private static bool IsValidBarcode(string value) => Regex.IsMatch(value, @"^\d{6,18}$");

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Any, so forms such as "1,200" (1200) or
    /// "12.5" are accepted. qty stays 0 whenever false is returned.
    /// </summary>
    private static bool TryParseQty(string raw, out int qty)
    {
        qty = 0;
        if (raw.Length == 0) { return false; }
        if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double number)) { return false; }
        // Out-of-range values are clamped, not rejected. For example, "-3" gives 0 and "12000"
        // gives 9999.
        if (number is < 0 or > MaxStock) { qty = (int)Math.Min(MaxStock, Math.Max(0, Math.Round(number))); return true; }
        // Math.Round uses banker's rounding, so "2.5" gives 2 and "3.5" gives 4.
        qty = (int)Math.Round(number);
        return true;
    }

    private static HeaderInfo FindHeader(List<Dictionary<string, string>> rows)
    {
        // Only the first eight parsed rows are searched for the header.
        for (int r = 0; r < Math.Min(rows.Count, 8); r++)
        {
            var byName = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> cell in rows[r])
            {
                string text = cell.Value.Trim();
                // Only non-empty headings of at most 12 characters are indexed. If the same
                // heading text appears twice in a row, the first column seen keeps it.
                if (text.Length is > 0 and <= 12 && !byName.ContainsKey(text)) { byName[text] = cell.Key; }
            }
            // Aliases are tried in the listed order. When a row has both "编号" and "货号", the "编号"
            // column wins.
            string? codeCol = FirstCol(byName, "编号", "货号", "商品编号");
            string? qtyCol = FirstCol(byName, "数量", "发货数量");
            // A header row needs both a code column and a quantity column. Otherwise the next row
            // is tried.
            if (codeCol is null || qtyCol is null) { continue; }
            // When no name heading exists, column C is assumed. The name is used only to tell
            // blank rows apart.
            string nameCol = FirstCol(byName, "名称", "商品名称", "品名") ?? "C";
            // When no barcode heading exists, column K is still read as the barcode, so its
            // contents can turn strict mode on.
            string barcodeCol = FirstCol(byName, "条码", "条形码", "国际条码") ?? "K";
            return new HeaderInfo(r, codeCol, nameCol, qtyCol, barcodeCol);
        }
        throw new InvalidOperationException("没有找到表头行：货盘前几行里需要包含「编号」和「数量」两列");
    }

    /// <summary>
    /// Returns the column of the first alias present, or null when none match.
    /// </summary>
    private static string? FirstCol(Dictionary<string, string> byName, params string[] names)
    {
        foreach (string name in names) { if (byName.TryGetValue(name, out string? col)) { return col; } }
        return null;
    }

    /// <summary>
    /// An empty column reference or a missing cell yields "". Found values are trimmed.
    /// </summary>
    private static string GetCell(Dictionary<string, string> row, string col) =>
        col.Length > 0 && row.TryGetValue(col, out string? value) ? value.Trim() : "";

    // ---- 最小化的 xlsx 读取（只需要表头 + 几列数据）----

    private static string ResolveFirstSheetPath(ZipArchive zip)
    {
        // Follows the first sheet element's relationship id into workbook.xml.rels to find the
        // real sheet part. A missing part or any parse error falls back to sheet1.xml.
        try
        {
            ZipArchiveEntry? workbook = zip.GetEntry("xl/workbook.xml");
            ZipArchiveEntry? rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (workbook is not null && rels is not null)
            {
                XDocument wb;
                using (Stream stream = workbook.Open()) { wb = XDocument.Load(stream); }
                XDocument rl;
                using (Stream stream = rels.Open()) { rl = XDocument.Load(stream); }
                XNamespace wns = wb.Root!.GetDefaultNamespace();
                XNamespace rns = rl.Root!.GetDefaultNamespace();
                XElement? sheet = wb.Descendants(wns + "sheet").FirstOrDefault();
                // The sheet's r:id attribute lives in the officeDocument relationships namespace,
                // not in the workbook's default namespace.
                string? relId = (string?)sheet?.Attribute(XName.Get("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"));
                if (relId is not null)
                {
                    string? target = rl.Descendants(rns + "Relationship").FirstOrDefault(node => (string?)node.Attribute("Id") == relId)?.Attribute("Target")?.Value;
                    if (!string.IsNullOrWhiteSpace(target))
                    {
                        // Targets are usually relative to xl/. For example,
                        // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", while
                        // "/xl/worksheets/sheet2.xml" loses its leading slash and is used as it
                        // is.
                        string normalized = target.Replace('\\', '/').TrimStart('/');
                        return normalized.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? normalized : "xl/" + normalized;
                    }
                }
            }
        }
        catch (Exception ex) { AppLog.WriteDebug("解析工作表路径失败：" + ex.Message); }
        return "xl/worksheets/sheet1.xml";
    }

    /// <summary>
    /// A workbook without a sharedStrings part yields an empty list. Shared-string cells then read
    /// as "".
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var list = new List<string>();
        ZipArchiveEntry? entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) { return list; }
        XDocument document;
        using (Stream stream = entry.Open()) { document = XDocument.Load(stream); }
        XNamespace ns = document.Root!.GetDefaultNamespace();
        // Concatenating all t nodes under each si joins rich-text runs into one string. List
        // position matches the shared-string index.
        foreach (XElement si in document.Descendants(ns + "si")) { list.Add(string.Concat(si.Descendants(ns + "t").Select(node => node.Value))); }
        return list;
    }

    /// <summary>
    /// Each row becomes a dictionary keyed by column letters, for example "AB" taken from reference
    /// "AB12".
    /// </summary>
    private static List<Dictionary<string, string>> ReadSheetRows(ZipArchiveEntry entry, List<string> sst)
    {
        var rows = new List<Dictionary<string, string>>();
        XDocument document;
        using (Stream stream = entry.Open()) { document = XDocument.Load(stream); }
        XNamespace ns = document.Root!.GetDefaultNamespace();
        foreach (XElement rowElement in document.Descendants(ns + "row"))
        {
            var cells = new Dictionary<string, string>();
            foreach (XElement cell in rowElement.Elements(ns + "c"))
            {
                string reference = (string?)cell.Attribute("r") ?? "";
                string type = (string?)cell.Attribute("t") ?? "";
                string col = new string(reference.TakeWhile(char.IsLetter).ToArray());
                string value;
                if (type == "s")
                {
                    // An unparseable or out-of-range shared-string index gives "" instead of
                    // throwing.
                    value = int.TryParse(cell.Element(ns + "v")?.Value ?? "", out int idx) && idx >= 0 && idx < sst.Count ? sst[idx] : "";
                }
                else if (type == "inlineStr")
                {
                    value = string.Concat(cell.Descendants(ns + "t").Select(node => node.Value));
                }
                else
                {
                    // Other cells return the raw stored text. Numbers, booleans ("1"/"0") and
                    // formula results appear as written in the XML, and dates appear as serial
                    // numbers.
                    value = cell.Element(ns + "v")?.Value ?? "";
                }
                // Cells without an r reference have no column letter and are dropped.
                if (col.Length > 0) { cells[col] = value; }
            }
            rows.Add(cells);
        }
        return rows;
    }

    // ---- 填写内置模板 ----

    public static string EnsureTemplateFile()
    {
        // The template is cached under the local application data folder, and the folder is
        // created if needed.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "BatchTemplates");
        Directory.CreateDirectory(dir);
        string templatePath = Path.Combine(dir, TemplateFileName);
        Assembly assembly = typeof(PalletBatchService).Assembly;
        // The resource is matched by a case-insensitive name suffix, and the first match is used.
        string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(TemplateFileName, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            // Without the embedded resource, an already cached copy is still accepted.
            if (File.Exists(templatePath)) { return templatePath; }
            throw new InvalidOperationException("内置模板资源缺失，请重新安装美宝");
        }
        // A cached non-empty file is reused and not refreshed from the resource. Any error while
        // checking it falls through to rewriting the file.
        try { if (File.Exists(templatePath) && new FileInfo(templatePath).Length > 0) { return templatePath; } } catch { }
        using Stream source = assembly.GetManifestResourceStream(resourceName)!;
        using FileStream target = File.Create(templatePath);
        // Copies the embedded template bytes into the cache file. File.Create truncates any
        // existing file, including an empty one.
        source.CopyTo(target);
        return templatePath;
    }

    /// <summary>打开模板的「商品录入」工作表，把货品导入文件的编号/数量写进去。</summary>
    public static int FillTemplate(string templatePath, IReadOnlyList<PalletItem> items, string outPath)
    {
        // Zero-based row index, so data begins on the fifth sheet row, below the template's header
        // rows.
        const int firstDataRow = 4; // 第 5 行
        using FileStream templateStream = new(templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // HSSF handles the binary .xls format of the embedded template.
        var workbook = new HSSFWorkbook(templateStream);
        ISheet sheet = workbook.GetSheet("商品录入") ?? throw new InvalidOperationException("模板里没有「商品录入」工作表");
        // One text style is created and shared by all code cells. It replaces whatever style the
        // template's column D cells had.
        ICellStyle stringStyle = workbook.CreateCellStyle();
        // 编号列用 @ 文本格式；库存列留数值。
        stringStyle.DataFormat = workbook.CreateDataFormat().GetFormat("@");
        // Rows and cells missing from the template are created. Template rows below the last item
        // keep their original contents.
        for (int i = 0; i < items.Count; i++)
        {
            IRow row = sheet.GetRow(firstDataRow + i) ?? sheet.CreateRow(firstDataRow + i);
            ICell codeCell = row.GetCell(3) ?? row.CreateCell(3);
            // Writing the code as a text cell keeps leading zeros and stops long digit strings
            // from becoming numbers.
            codeCell.SetCellType(CellType.String);
            codeCell.SetCellValue(items[i].Code);
            codeCell.CellStyle = stringStyle;
            ICell stockCell = row.GetCell(13) ?? row.CreateCell(13);
            stockCell.SetCellType(CellType.Numeric);
            // The stock is clamped again, so items that did not come from ParsePallet still stay
            // within 0..MaxStock.
            stockCell.SetCellValue(Math.Min(MaxStock, Math.Max(0, items[i].Qty)));
            ICell visibleCell = row.GetCell(24) ?? row.CreateCell(24);
            visibleCell.SetCellType(CellType.Numeric);
            // Column Y receives the number 0 on every written row.
            visibleCell.SetCellValue(0);
        }
        using FileStream output = new(outPath, FileMode.Create, FileAccess.Write);
        // outPath is created or overwritten. The returned count equals the number of data rows
        // written.
        workbook.Write(output, false);
        return items.Count;
    }

    // ---- WebView2 操作层 ----

    /// <summary>页面辅助脚本：在页面模块里查找接口函数并调用，以及切到「批量修改商品」页。</summary>
    private const string HelpersJs = """
        (() => {
          if (window.__mbPalletReady) return 'ok';
          window.__mbPalletReady = true;
          window.__mbPalletWins = function () {
            const wins = [window];
            for (const fr of document.querySelectorAll('iframe')) { try { if (fr.contentWindow) wins.push(fr.contentWindow); } catch (e) { } }
            return wins;
          };
          // 统一的「拿页面模块加载器」：同时兼容主应用（webpackJsonp）与微应用（webpackChunk*）。
          window.__mbPalletFindReq = function (win) {
            if (win.__mbwreq) return win.__mbwreq;
            let bucketName = null;
            for (const k of Object.keys(win)) {
              try { if ((/^webpackChunk/.test(k) || /^webpackJsonp/.test(k)) && Array.isArray(win[k]) && win[k].push) { bucketName = k; break; } } catch (e) { }
            }
            if (!bucketName) return null;
            const bucket = win[bucketName];
            let pushSrc = '';
            try { pushSrc = String(bucket.push); } catch (e) { }
            const tag = '__mbpallet' + Math.floor(Math.random() * 1000000);
            // A 式（webpack4 延迟模块）：注册一个宿主模块让它执行，从中拿到请求器。无副作用，优先使用。
            try {
              const hostId = '__mbhost_' + tag;
              const more = {}; more[hostId] = function (m, e, req) { win.__mbwreq = req; try { req.s = 0; } catch (e2) { } };
              bucket.push([[tag], more, [[hostId]]]);
            } catch (e) { }
            if (!win.__mbwreq && pushSrc.indexOf('.push.apply(') < 0) {
              // B 式（部分微应用运行时把第三个数组元素当回调直接执行）
              try { bucket.push([[tag + 'b'], {}, function (req) { win.__mbwreq = req; }]); } catch (e) { }
            }
            return win.__mbwreq || null;
          };
          window.__mbPalletFindModule = function (kw) {
            for (const win of window.__mbPalletWins()) {
              try {
                const req = window.__mbPalletFindReq(win);
                if (!req) continue;
                for (const id of Object.keys(req.m || {})) {
                  let src = '';
                  try { src = String(req.m[id]); } catch (e) { continue; }
                  if (src.indexOf(kw) >= 0) return { win: win, req: req, id: id, src: src };
                }
              } catch (e) { }
            }
            return null;
          };
          window.__mbPalletFunctionName = function (mod, kw) {
            const i = mod.src.indexOf(kw);
            if (i < 0) return '';
            const back = mod.src.slice(Math.max(0, i - 2500), i);
            const re = /([A-Za-z0-9_$]+)=function\(/g;
            let m; let last = '';
            while ((m = re.exec(back))) last = m[1];
            return last;
          };
          window.__mbPalletFindExport = function (mod, fnName) {
            if (!fnName) return '';
            const api = mod.req(mod.id);
            if (!api || typeof api !== 'object') return '';
            const patterns = [
              new RegExp('([A-Za-z0-9_$]+):\\(\\)=>' + fnName + '(?![A-Za-z0-9_$])'),
              new RegExp('([A-Za-z0-9_$]+):function\\(\\)\\{return ' + fnName + '\\}'),
              new RegExp('([A-Za-z0-9_$]+):' + fnName + '(?![A-Za-z0-9_$])')
            ];
            for (const re of patterns) {
              const m = mod.src.match(re);
              if (m && typeof api[m[1]] === 'function') return m[1];
            }
            return '';
          };
          // 找导出：直接挑「函数源码里包含目标接口关键字」的那个导出，最稳（覆盖 webpack4 的 n.d(t,"b",(function(){return g})) 写法）。
          window.__mbPalletFindApi = function (kw) {
            const mod = window.__mbPalletFindModule(kw);
            if (!mod) return null;
            let api = null; try { api = mod.req(mod.id); } catch (e) { }
            if (!api || (typeof api !== 'object' && typeof api !== 'function')) return null;
            for (const key of Object.keys(api)) {
              try {
                const fn = api[key];
                if (typeof fn !== 'function') continue;
                if (String(fn).indexOf(kw) >= 0) return { mod: mod, api: api, key: key };
              } catch (e) { }
            }
            const fnName = window.__mbPalletFunctionName(mod, kw);
            const exportName = fnName ? window.__mbPalletFindExport(mod, fnName) : '';
            if (exportName && typeof api[exportName] === 'function') return { mod: mod, api: api, key: exportName };
            return null;
          };
          window.__mbPalletJudge = function (res) {
            // 真机定位（2026-10-14）：页面请求器在业务失败时会直接 throw（例如「缺少必填参数」「门店id不能为空」），
            // 因此 promise 能 resolve 出来就说明平台已受理：响应可能是空串，也可能是不带 code 的 data 对象。
            // 只有响应自身带着明确的非 0 业务 code 时才判定失败。
            const out = { ok: true, message: '', raw: '', taskId: '', data: null, res: res };
            try { out.raw = JSON.stringify(res === undefined ? null : res).slice(0, 700); } catch (e) { }
            let data = res;
            if (res && typeof res === 'object' && res.code !== undefined && res.data !== undefined) data = res.data;
            if (res && typeof res === 'object' && res.code !== undefined) {
              out.ok = (res.code === 0 || res.code === '0');
              out.message = String(res.msg || res.message || '');
            }
            out.data = (data && typeof data === 'object') ? data : null;
            out.taskId = (out.data && out.data.taskId) ? String(out.data.taskId) : '';
            return out;
          };
          window.__mbPalletCall = async function (kw, args, timeoutMs) {
            const found = window.__mbPalletFindApi(kw);
            if (!found) return { ok: false, message: '没有找到包含该接口的页面模块（' + kw + '）', raw: '', taskId: '', data: null };
            try {
              const res = await Promise.race([
                Promise.resolve().then(function () { return found.api[found.key](args); }),
                new Promise(function (resolve, reject) { setTimeout(function () { reject(new Error('该方式等待超时')); }, timeoutMs || 25000); })
              ]);
              return window.__mbPalletJudge(res);
            } catch (err) {
              const out = { ok: false, message: String((err && err.message) ? err.message : err).slice(0, 160), raw: '', taskId: '', data: null };
              try { out.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 700); } catch (e) { }
              return out;
            }
          };
          window.__mbPalletApply = function (op, call) {
            op.ok = !!call.ok;
            op.message = call.message || '';
            op.raw = call.raw || '';
            op.taskId = call.taskId || '';
            op.data = (call.data === undefined) ? null : call.data;
            return op;
          };
          window.__mbPalletAcctId = function () {
            if (window.__mbPalletAcct) return window.__mbPalletAcct;
            let v = '';
            try { const q = (location.hash + location.search).match(/acctId=(\d+)/); if (q) v = q[1]; } catch (e) { }
            if (!v) { try { const m = document.cookie.match(/(?:^|;\s*)acctId=([^;]+)/); if (m && m[1] !== '') v = m[1]; } catch (e) { } }
            if (!v) { try { v = localStorage.getItem('acctId') || ''; } catch (e) { } }
            if (v) window.__mbPalletAcct = v;
            return v;
          };
          // 货盘批量修改必须落在「批量修改商品」页：如果当前不在这个页面，就先切路由再等它把页面模块加载出来。
          window.__mbPalletEnsureBatchPage = function () {
            if (window.__mbPalletFindApi('checkActUpdateProduct')) return 'yes';
            try {
              const here = String(location.hash || '') + String(location.href || '');
              const onBatch = here.indexOf('batchManagement/batchModify') >= 0;
              if (!onBatch && !window.__mbPalletNavDone) {
                window.__mbPalletNavDone = true;
                location.hash = '#/reuse/sc/product/views/batchManagement/batchModify';
                return 'navigating';
              }
              window.__mbPalletNavDone = true;
            } catch (e) { }
            return 'wait';
          };
          return 'ok';
        })()
        """;

    /// <summary>上传文件并创建校验任务；结果写到 window.__mbPalletOp，由 ReadOpAsync 轮询读取。</summary>
    private const string UploadJs = """
        (async () => {
          const op = window.__mbPalletOp = { stage: 'upload', done: false, ok: false, message: '', raw: '', taskId: '', data: null, notes: [] };
          const attemptLog = [];
          const finish = function () {
            op.notes = attemptLog;
            op.done = true;
            window.__mbPalletB64 = ''; window.__mbPalletName = '';
          };
          try {
            const b64 = window.__mbPalletB64 || '';
            if (!b64) { op.message = '文件数据没有准备好'; op.done = true; return; }
            const bin = atob(b64);
            const bytes = new Uint8Array(bin.length);
            for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
            const fname = window.__mbPalletName || 'pallet.xls';
            const poi = @@POI@@;
            const found = window.__mbPalletFindApi ? window.__mbPalletFindApi('checkActUpdateProduct') : null;
            if (found) {
              const win = (found.mod && found.mod.win) ? found.mod.win : window;
              const FC = win.File || File;
              const file = new FC([bytes], fname, { type: 'application/vnd.ms-excel' });
              const call = await window.__mbPalletCall('checkActUpdateProduct', { multiPoiFlag: false, excelType: 1, file: file, fileName: fname, poiIds: [poi] }, 60000);
              window.__mbPalletApply(op, call);
              attemptLog.push('页面函数：' + (call.ok ? '成功' : (call.message || '失败')));
              if (call.ok) { finish(); return; }
            } else {
              attemptLog.push('页面函数：没有找到包含该接口的页面模块');
            }
          } catch (err) {
            op.message = String((err && err.message) ? err.message : err).slice(0, 300);
            try { op.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 700); } catch (e) { }
          }
          op.notes = attemptLog;
          if (!op.message) op.message = attemptLog.join('；') || '上传失败';
          op.done = true;
          window.__mbPalletB64 = ''; window.__mbPalletName = '';
        })()
        """;

    /// <summary>查询校验结果（status=5 为识别完成）。</summary>
    private const string CheckJs = """
        (async () => {
          const op = window.__mbPalletOp = { stage: 'check', done: false, ok: false, message: '', raw: '', taskId: '', data: null };
          try {
            const poi = @@POI@@;
            const call = await window.__mbPalletCall('getCheckActResult', { poiIds: [poi], multiPoiFlag: false, taskId: @@TASK@@ }, 30000);
            window.__mbPalletApply(op, call);
          } catch (err) {
            op.message = String((err && err.message) ? err.message : err).slice(0, 300);
            try { op.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 700); } catch (e) { }
          }
          op.done = true;
        })()
        """;

    /// <summary>取消平台上的校验任务。</summary>
    private const string CancelJs = """
        (async () => {
          const op = window.__mbPalletOp = { stage: 'cancel', done: false, ok: false, message: '', raw: '', taskId: '', data: null };
          try {
            const poi = @@POI@@;
            const call = await window.__mbPalletCall('cancelCheckActTask', { poiIds: [poi], multiPoiFlag: false, taskId: @@TASK@@ }, 30000);
            window.__mbPalletApply(op, call);
          } catch (err) {
            op.message = String((err && err.message) ? err.message : err).slice(0, 300);
          }
          op.done = true;
        })()
        """;

    /// <summary>提交任务；promise 正常结束即视为受理。</summary>
    private const string SubmitJs = """
        (async () => {
          const op = window.__mbPalletOp = { stage: 'submit', done: false, ok: false, message: '', raw: '', taskId: '', data: null, notes: [] };
          const attemptLog = [];
          try {
            const poi = @@POI@@;
            const call = await window.__mbPalletCall('updateProductByExcelWithTask', { poiIdList: [poi], multiPoiFlag: false, excelType: 1, taskId: @@TASK@@, dealType: Number(@@DEAL@@) }, 120000);
            window.__mbPalletApply(op, call);
            attemptLog.push('页面函数：' + (call.ok ? '成功' : (call.message || '失败')));
          } catch (err) {
            op.message = String((err && err.message) ? err.message : err).slice(0, 300);
            try { op.raw = JSON.stringify(err && err.response ? err.response.data : err).slice(0, 700); } catch (e) { }
          }
          op.notes = attemptLog;
          op.done = true;
        })()
        """;

    /// <summary>未匹配数取平台上报值与「识别 − 匹配」中的较大者。</summary>
    public static int ResolveMissed(int identified, int matched, int reportedMissed) =>
        Math.Max(0, Math.Max(reportedMissed, identified - matched));

    /// <summary>
    /// 预计更新的商品数：保留活动商品时从匹配数里扣掉活动商品数。
    /// </summary>
    public static int EffectiveUpdateCount(int matched, int inActivity, bool keepActivity) =>
        Math.Max(0, matched - (keepActivity ? Math.Max(0, inActivity) : 0));

    /// <summary>把识别/匹配/未匹配及活动商品数汇总成一行说明。</summary>
    public static string BuildResultSummary(UploadCheckResult result, bool keepActivity)
    {
        // Worked example: identified 100, matched 90 and a reported missed count of 4 gives max(4,
        // 10) = 10 unmatched.
        int missed = ResolveMissed(result.Identified, result.Matched, result.Missed);
        // With matched 90 and 7 items in activities, keeping activities gives 83, and forcing the
        // update gives 90.
        int effective = EffectiveUpdateCount(result.Matched, result.InActivity, keepActivity);
        var parts = new List<string>
        {
            $"识别 {result.Identified}",
            $"匹配 {result.Matched}",
            $"未匹配 {missed}",
        };
        // The activity count and the projected update count are shown only when some matched items
        // are in activities.
        if (result.InActivity > 0)
        {
            parts.Add($"活动商品 {result.InActivity}");
            parts.Add($"{(keepActivity ? "保留活动时预计更新" : "强制更新时预计更新")} {effective}");
        }
        return string.Join("，", parts);
    }

    /// <summary>
    /// Only a JSON true counts. A string "true", the number 1, a missing property or a non-object
    /// element all give false.
    /// </summary>
    private static bool Bool(JsonElement element, string name)
    {
        try { return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True; } catch { return false; }
    }

    /// <summary>
    /// Only string values are returned. Numbers, null and missing properties give "".
    /// </summary>
    private static string Text(JsonElement element, string name)
    {
        try { return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : ""; } catch { return ""; }
    }

    /// <summary>
    /// Joins at most the first five string entries of notes. Non-string entries are ignored.
    /// </summary>
    private static string NotesOf(JsonElement element)
    {
        try
        {
            if (!element.TryGetProperty("notes", out JsonElement value) || value.ValueKind != JsonValueKind.Array) { return ""; }
            var list = new List<string>();
            foreach (JsonElement item in value.EnumerateArray()) { if (item.ValueKind == JsonValueKind.String) { list.Add(item.GetString() ?? ""); } }
            return string.Join("；", list.Take(5));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Accepts numbers that fit in Int32 and numeric strings. Fractional values, values that are
    /// too large and any other kind give 0.
    /// </summary>
    private static int Int(JsonElement element, string name)
    {
        try
        {
            if (!element.TryGetProperty(name, out JsonElement value)) { return 0; }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)) { return number; }
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out int parsed)) { return parsed; }
            return 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// A JSON string literal is also a valid JavaScript string literal, so values spliced into
    /// scripts arrive quoted and escaped.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value);

    /// <summary>把 Excel 文件字节分片注入页面。</summary>
    public static async Task PushFileAsync(CoreWebView2 core, string path, string fileName)
    {
        // The whole file is loaded into memory and encoded at once.
        byte[] bytes = File.ReadAllBytes(path);
        string base64 = Convert.ToBase64String(bytes);
        // Clears any previous buffer and sets the file name before appending chunks. The upload
        // script clears both again when it finishes.
        await core.ExecuteScriptAsync("window.__mbPalletB64 = ''; window.__mbPalletName = " + Quote(fileName) + ";");
        // Each script call carries at most 200,000 base64 characters. A 1,048,576-byte file
        // encodes to 1,398,104 characters, which takes 7 calls.
        const int chunk = 200000;
        for (int i = 0; i < base64.Length; i += chunk)
        {
            // The last chunk is shorter, for example 198,104 characters in the case above.
            string part = base64.Substring(i, Math.Min(chunk, base64.Length - i));
            await core.ExecuteScriptAsync("window.__mbPalletB64 += " + Quote(part) + ";");
        }
    }

    /// <summary>注入页面辅助脚本（重复注入不会重复定义）。</summary>
    public static Task PreparePageAsync(CoreWebView2 core) => core.ExecuteScriptAsync(HelpersJs);

    /// <summary>
    /// 确保页面停在「批量修改商品」页：不在时先切路由，再等页面模块加载出来（最多 seconds 秒）。
    /// </summary>
    public static async Task<bool> EnsureBatchPageAsync(CoreWebView2 core, Action<string> progress, int seconds = 90)
    {
        // Makes one check per loop plus a one-second pause, so seconds limits attempts. Script
        // execution makes the wall time longer.
        for (int i = 0; i < seconds; i++)
        {
            string stateText;
            // ExecuteScriptAsync returns JSON, so the result is decoded back to a plain string.
            // "yes" means the upload function was found, and "navigating" means the hash route was
            // just changed. A null result becomes "".
            try { stateText = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("(function(){ try { return (window.__mbPalletEnsureBatchPage ? window.__mbPalletEnsureBatchPage() : 'no'); } catch (e) { return 'err'; } })()")) ?? ""; }
            catch (Exception ex) { AppLog.WriteDebug("批量修改页检测失败：" + ex.Message); stateText = ""; }
            if (stateText == "yes")
            {
                // Once the module is found, a short extra pause is added before the caller
                // proceeds.
                await Task.Delay(1200);
                return true;
            }
            // The page script changes the route at most once per page lifetime, so "navigating" is
            // normally reported once. Any other answer just waits.
            if (stateText == "navigating") { progress("正在打开美团「批量修改商品」页…"); }
            else if (i == 12) { progress("批量修改页还在加载，请稍候…"); }
            await Task.Delay(1000);
        }
        return false;
    }

    /// <summary>上传 + 校验。每轮通过 progress 回调报告进度，供界面显示。</summary>
    public static async Task<UploadCheckResult> UploadAndCheckAsync(CoreWebView2 core, string storeId, string xlsPath, string uploadName, Action<string> progress, Func<bool> cancelled)
    {
        // The helper script returns early when already installed, so repeating the injection does
        // not redefine anything.
        await PreparePageAsync(core);
        if (!await EnsureBatchPageAsync(core, progress))
        {
            return new UploadCheckResult(false, false, "没有找到美团「批量修改商品」页：请先在门店后台确认能正常打开这个页面，再试一次", 0, 0, 0, 0, 0, "", "");
        }
        progress("页面已就绪，正在推送货盘…");
        // Reports the file size in whole KB.
        progress($"正在把货盘推送到页面（{new System.IO.FileInfo(xlsPath).Length / 1024.0:0} KB）…");
        await PushFileAsync(core, xlsPath, uploadName);
        progress("文件就绪，正在上传到美团（批量修改任务创建中）…");
        // The upload script reads the pushed base64 buffer and builds a File object with the
        // module window's own constructor. It then calls the page's checkActUpdateProduct function
        // with a 60-second limit and records the outcome under stage "upload".
        await StartScriptAsync(core, UploadJs.Replace("@@POI@@", Quote(storeId)));
        // Waits up to about 180 seconds for the upload script to finish.
        JsonElement? opResult = await ReadOpAsync(core, "upload", 180);
        if (opResult is null)
        {
            return new UploadCheckResult(false, false, "上传超时：页面没有返回结果，请稍后再试", 0, 0, 0, 0, 0, "", "");
        }
        bool ok = Bool(opResult.Value, "ok");
        string message = Text(opResult.Value, "message");
        string taskId = Text(opResult.Value, "taskId");
        // The page judge treats any resolved response without a code as accepted, so a missing
        // task id is checked separately and still counts as failure.
        if (!ok || taskId.Length == 0)
        {
            string raw = Text(opResult.Value, "raw");
            string notes = NotesOf(opResult.Value);
            return new UploadCheckResult(false, false, "上传失败：" + (message.Length > 0 ? message : "平台没有返回任务号") + (raw.Length > 0 ? "｜" + raw : "") + (notes.Length > 0 ? "｜尝试：" + notes : ""), 0, 0, 0, 0, 0, "", "");
        }
        progress("上传成功（任务号 " + taskId + "），平台开始识别与匹配…");

        // These values survive across rounds, so a cancel or timeout returns the latest known
        // counts.
        int total = 0, identified = 0, matched = 0, missed = 0, inActivity = 0;
        string missUrl = "", lastLine = "";
        bool completed = false;
        // Holds the task id reported inside the check data. When known, it is preferred over the
        // upload task id for cancelling and for the final result.
        string longTaskId = "";
        // 180 rounds with a 5-second pause each give at least 15 minutes of polling, which matches
        // the timeout message.
        for (int round = 0; round < 180; round++)
        {
            // Cancellation is checked once per round, before each query.
            if (cancelled())
            {
                await CancelTaskAsync(core, storeId, longTaskId.Length > 0 ? longTaskId : taskId);
                return new UploadCheckResult(false, true, "已取消本次批量修改（任务已提交取消）", total, identified, matched, missed, inActivity, missUrl, taskId);
            }
            // Each round queries with the task id returned by the upload.
            await StartScriptAsync(core, CheckJs.Replace("@@TASK@@", Quote(taskId)).Replace("@@POI@@", Quote(storeId)));
            JsonElement? checkResult = await ReadOpAsync(core, "check", 60);
            // A missing page result is retried after 3 seconds, but it still uses up one of the
            // 180 rounds.
            if (checkResult is null)
            {
                progress("校验状态读取超时，正在重试…");
                await Task.Delay(3000);
                continue;
            }
            if (!Bool(checkResult.Value, "ok"))
            {
                string message2 = Text(checkResult.Value, "message");
                string raw2 = Text(checkResult.Value, "raw");
                // Failed queries in rounds 0–2 are retried after 4 seconds. From the fourth round
                // on, a failure ends the check.
                if (round < 3)
                {
                    // 前几轮查询失败时稍等再试。
                    await Task.Delay(4000);
                    continue;
                }
                return new UploadCheckResult(false, false, "校验查询失败：" + message2 + (raw2.Length > 0 ? "｜" + raw2 : ""), total, identified, matched, missed, inActivity, missUrl, taskId);
            }
            // Without a data object, nothing is updated and the loop waits for the next round.
            if (checkResult.Value.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.Object)
            {
                string longTask = Text(data, "taskId");
                if (longTask.Length > 0) { longTaskId = longTask; }
                // Counters are overwritten each round. Missing fields reset them to 0.
                total = Int(data, "totalNum");
                identified = Int(data, "identifyNum");
                matched = Int(data, "matchNum");
                missed = Int(data, "missNum");
                inActivity = Int(data, "inActivityProductNum");
                string urlValue = Text(data, "missUrl");
                // The last non-empty missUrl is kept, even if later rounds omit it.
                if (urlValue.Length > 0) { missUrl = urlValue; }
                int status = Int(data, "status");
                string line = $"校验中：识别 {identified}/{total}，匹配 {matched} 个，未匹配 {missed} 个";
                // Progress is reported only when the counts change, so repeated identical polls
                // stay quiet.
                if (line != lastLine)
                {
                    progress(line);
                    lastLine = line;
                }
                if (status == 5)
                {
                    // status 5 为识别完成。
                    completed = true;
                    break;
                }
            }
            await Task.Delay(5000);
        }
        // On timeout, the platform task is cancelled before returning failure.
        if (!completed)
        {
            await CancelTaskAsync(core, storeId, longTaskId.Length > 0 ? longTaskId : taskId);
            return new UploadCheckResult(false, false, "等待平台校验超时（15 分钟），已取消这次任务；可以稍后重新上传一次", total, identified, matched, missed, inActivity, missUrl, taskId);
        }
        // The final missed count is reconciled the same way as BuildResultSummary does it.
        missed = ResolveMissed(identified, matched, missed);
        progress($"校验完成：共 {total} 行，识别 {identified} 行，匹配 {matched} 个商品，未匹配 {missed} 个");
        IReadOnlyList<string> missedCodes = System.Array.Empty<string>();
        // Details are downloaded only when items are unmatched and the platform supplied a link. A
        // failed download leaves the list empty without failing the check.
        if (missed > 0 && missUrl.Length > 0)
        {
            progress($"正在读取 {missed} 个未匹配商品的平台明细…");
            missedCodes = await DownloadMissedCodesAsync(missUrl);
            if (missedCodes.Count > 0)
            {
                string preview = string.Join("、", missedCodes.Take(20));
                // The preview shows at most 20 codes and ends with "…" when more exist.
                progress("未匹配货号：" + preview + (missedCodes.Count > 20 ? "…" : ""));
            }
        }
        string finalTaskId = longTaskId.Length > 0 ? longTaskId : taskId;
        progress("平台任务号：" + finalTaskId);
        // Success returns the preferred task id, which SubmitAsync then needs.
        return new UploadCheckResult(true, false, "校验完成", total, identified, matched, missed, inActivity, missUrl, finalTaskId) { MissedCodes = missedCodes };
    }

    /// <summary>从 missUrl 下载未匹配明细表，读取其中 D 列的货号（去重，最多 500 个）。</summary>
    private static async Task<IReadOnlyList<string>> DownloadMissedCodesAsync(string url)
    {
        try
        {
            // Only absolute http or https URLs are fetched. Anything else yields an empty list.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return System.Array.Empty<string>();
            }
            // 响应超过 32MB 时视为异常，直接放弃。
            using HttpResponseMessage response = await MissClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws and ends in the catch block below, which returns an
            // empty list.
            response.EnsureSuccessStatusCode();
            // A declared length above 32 MiB (33,554,432 bytes) is refused before the body is
            // read.
            if (response.Content.Headers.ContentLength is long contentLength && contentLength > 33554432L)
            {
                return System.Array.Empty<string>();
            }
            byte[] data = await response.Content.ReadAsByteArrayAsync();
            if (data.Length == 0) { return System.Array.Empty<string>(); }
            // 先按 .xls 读取，失败再按 .xlsx 读取。
            using var ms = new MemoryStream(data);
            IWorkbook workbook;
            try
            {
                // The HSSF reader is tried first. If it throws, the same bytes are rewound and
                // read as .xlsx.
                workbook = new HSSFWorkbook(ms);
            }
            catch
            {
                ms.Position = 0;
                workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(ms, false);
            }
            // Uses the sheet with the template's entry name when present, otherwise the first
            // sheet.
            ISheet sheet = workbook.GetSheet("商品录入") ?? workbook.GetSheetAt(0);
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts at zero-based row 4, the same fifth-row data start used by FillTemplate, and
            // reads column D (index 3).
            for (int r = 4; r <= sheet.LastRowNum; r++)
            {
                ICell? cell = sheet.GetRow(r)?.GetCell(3);
                string value = cell?.ToString()?.Trim() ?? "";
                // Duplicates are dropped case-insensitively. Codes keep the order of their first
                // appearance.
                if (value.Length > 0 && seen.Add(value)) { list.Add(value); }
            }
            // At most 500 codes are returned.
            return list.Take(500).ToList();
        }
        catch (Exception ex)
        {
            // Any failure only logs and yields an empty list.
            AppLog.WriteDebug("读取货盘未匹配明细失败：" + ex.Message);
            return System.Array.Empty<string>();
        }
    }

    /// <summary>按 dealType 提交更新。返回 (成功, 说明, 响应原文)。</summary>
    public static async Task<(bool Ok, string Message, string Raw)> SubmitAsync(CoreWebView2 core, string storeId, string taskId, int dealType)
    {
        // Submission re-injects the helpers and rechecks the page, but discards progress messages.
        await PreparePageAsync(core);
        if (!await EnsureBatchPageAsync(core, _ => {}, 90))
        {
            return (false, "没有找到美团「批量修改商品」页：请稍后在门店后台手动打开一次，再试提交", "");
        }
        // dealType is spliced in as digits and converted with Number in the script. The script
        // allows the page call 120 seconds, while the read below waits up to 180.
        await StartScriptAsync(core, SubmitJs.Replace("@@POI@@", Quote(storeId)).Replace("@@TASK@@", Quote(taskId)).Replace("@@DEAL@@", dealType.ToString()));
        JsonElement? opResult = await ReadOpAsync(core, "submit", 180);
        if (opResult is null)
        {
            return (false, "提交超时：页面没有返回结果", "");
        }
        bool ok = Bool(opResult.Value, "ok");
        string message = Text(opResult.Value, "message");
        string raw = Text(opResult.Value, "raw");
        // Without a page message, a fixed success or failure text is returned.
        return (ok, message.Length > 0 ? message : (ok ? "提交成功" : "提交失败"), raw);
    }

    /// <summary>放弃任务时顺手取消平台上的匹配任务，避免残留。</summary>
    public static async Task CancelTaskAsync(CoreWebView2 core, string storeId, string taskId)
    {
        // Cancelling is best effort. Failures are only logged, and nothing is reported to the
        // caller.
        try
        {
            await PreparePageAsync(core);
            // Waits at most 30 seconds for the batch page and silently gives up if it is not
            // found.
            if (!await EnsureBatchPageAsync(core, _ => {}, 30)) { return; }
            await StartScriptAsync(core, CancelJs.Replace("@@TASK@@", Quote(taskId)).Replace("@@POI@@", Quote(storeId)));
            // The cancel outcome is read only to wait for completion; its result is not examined.
            await ReadOpAsync(core, "cancel", 30);
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("取消货盘任务失败：" + ex.Message);
        }
    }

    /// <summary>
    /// ExecuteScriptAsync does not wait for a returned promise, so the async scripts keep running
    /// in the page while ReadOpAsync polls their state.
    /// </summary>
    private static async Task StartScriptAsync(CoreWebView2 core, string script)
    {
        await core.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Polls window.__mbPalletOp every 250 ms, with at least 8 polls. For example, 180 seconds
    /// gives 720 polls, plus script execution time.
    /// </summary>
    private static async Task<JsonElement?> ReadOpAsync(CoreWebView2 core, string stage, int timeoutSeconds)
    {
        int rounds = Math.Max(8, timeoutSeconds * 4);
        for (int i = 0; i < rounds; i++)
        {
            await Task.Delay(250);
            string stateText;
            try { stateText = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("window.__mbPalletOp ? JSON.stringify(window.__mbPalletOp) : ''")) ?? ""; }
            catch (Exception ex) { AppLog.WriteDebug("读取货盘页面状态失败：" + ex.Message); continue; }
            // Skips empty results and trivially short ones such as "{}".
            if (stateText.Length <= 2) { continue; }
            try
            {
                using JsonDocument document = JsonDocument.Parse(stateText);
                JsonElement root = document.RootElement;
                // A missing or non-boolean done field throws or fails the check, and the state is
                // polled again.
                if (!root.TryGetProperty("done", out JsonElement done) || !done.GetBoolean()) { continue; }
                // A finished op from another stage is ignored, so a leftover result from an
                // earlier step is never taken as this one.
                if (!root.TryGetProperty("stage", out JsonElement currentStage) || currentStage.GetString() != stage) { continue; }
                // The element is cloned because the JsonDocument is disposed when this block ends.
                return root.Clone();
            }
            catch { }
        }
        // Returns null on timeout. The page operation may still finish later.
        return null;
    }

    /// <summary>
    /// One shared client with a 20-second timeout is reused for every download of unmatched
    /// details.
    /// </summary>
    private static readonly HttpClient MissClient = new() { Timeout = TimeSpan.FromSeconds(20) };
}

/*
 * Turns OCR words from a stock-table screenshot into item rows (shelf number, name, spec, unit,
 * barcode, quantity) and links them to a store's product rows. Parse passes shared Chunk objects
 * through fixed steps: lines are numbered, a header line is picked, off-table lines are marked
 * Dead, columns are detected and assigned, and one Band per data row collects cells by column.
 * MergeScales fills gaps in one Parse result from a reading at another scale. Match then tries
 * exact shelf, fuzzy shelf, alternate shelf, ID, barcode and name in that order, and leaves
 * ambiguous cases unmatched.
 */
namespace Norvetra;

/// <summary>
/// 门店库存识别：把库存表截图的 OCR 结果变成「货架号 + 数量」。
///
/// 不靠固定坐标：各家截图里列的先后、表头叫法都不一样，先按原图里的表头和文字分布
/// 分出编号列、名称列、数量列等，再把每行的文字分到这些列里。
///
/// · 组行靠「编号」这列的文字（没有编号列时退到条码 / 规格 / 数量列）。
///   没编号的行不算进表格行。
///
/// · 表头以上的行、带好几段地址或带手机号的行先去掉，
///   不让它们搂着真实的列，挤偏列的边界。
///
/// · 行中的文字按列分到每一行上，不是按「邻近的文字」归组。
///
/// · 编号只留字母、数字和短横；和门店货架号对不上时，再按形近字符
///   （0/O、1/I 这类）和多 / 少 / 错一个字符去比对。
/// </summary>
public static class StockImageParser
{
    /// <summary>
    /// One trimmed OCR word with its box. Key is the NormalizeKey form used for every pattern test.
    /// Line stays -1 until GroupLines runs, and Column stays empty until AssignColumns. Dead marks
    /// text judged to be outside the table, and every later step filters it out.
    /// </summary>
    private sealed class Chunk
    {
        public string Text = "";
        public string Key = "";
        public double Left;
        public double Right;
        public double CenterX;
        public double Top;
        public double Bottom;
        public double CenterY;
        public double Height;
        public int Line = -1;
        public string Column = "";
        public bool Dead;
    }

    /// <summary>
    /// A detected column kind ("key", "seq", "barcode", "name", "unit", "spec", "image" or "qty")
    /// with its x centre. Left and Right start unbounded. AssignColumns overwrites them, first with
    /// the column's text extent and then with the final cut positions.
    /// </summary>
    private sealed class Column
    {
        public string Kind = "";
        public double Center;
        public double Left = double.NegativeInfinity;
        public double Right = double.PositiveInfinity;
        /// <summary>表头里这一列的左边（文字可能比表头宽，向右伸出去）。</summary>
        public double? HeaderLeft;
    }

    /// <summary>
    /// One data row's vertical slot. CenterY comes from the key or barcode chunks that formed it.
    /// Top and Bottom are filled in last by BuildBands. KeyText and Barcode hold whatever was read
    /// for the row.
    /// </summary>
    private sealed class Band
    {
        public double CenterY;
        public double Top;
        public double Bottom;
        public string KeyText = "";
        public string Barcode = "";
    }

    /// <summary>归成同一行时纵向的容差（按字高的倍数）。</summary>
    private const double LineFactor = 0.62;
    /// <summary>
    /// These constants are multiples of the median character height. AnchorFactor is the vertical
    /// tolerance for grouping key and barcode chunks into bands. ClusterFactor is the x distance
    /// for column clusters and also the minimum row stride. PadFactor is the back-off from a
    /// header's left edge. BandFactor sets how far the first and last bands reach past their
    /// centres, as a share of the stride.
    /// </summary>
    private const double AnchorFactor = 0.8;
    private const double ClusterFactor = 1.2;
    private const double PadFactor = 0.3;
    private const double BandFactor = 0.7;

    /// <summary>
    /// StripLabels removes these prefixes. A label is removed only when it is the whole text or is
    /// followed by a separator, so "数量123" keeps its label.
    /// </summary>
    private static readonly string[] LabelWords =
    [
        "商品名称", "商品编码", "货架号", "条形码", "条码",
        "编号", "货号", "规格", "单位", "数量", "库存", "件数",
        "序号", "名称", "品名", "图片", "主图"
    ];

    #region 规范化

    /// <summary>
    /// 识别结果整理成纯文本：全角转半角；夹在英数之间的各种横线统一成短横；
    /// 汉字、短横旁边和两个数字之间的空格去掉，其他连续空格折成一个。
    /// </summary>
    public static string NormalizeCell(string text)
    {
        // Null, empty or whitespace-only input gives "". NormalizeKey, SquashName and
        // ParseQuantity therefore return empty or null for it as well.
        if (string.IsNullOrWhiteSpace(text)) return "";

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var raw in text)
        {
            // Full-width ASCII forms U+FF01–U+FF5E sit exactly 0xFEE0 above their ASCII
            // counterparts, so "Ａ１" becomes "A1". The ideographic space U+3000 becomes a plain
            // space.
            if (raw is >= '！' and <= '～') sb.Append((char)(raw - 0xFEE0));
            else sb.Append(raw == '\u3000' ? ' ' : raw);
        }

        var chars = sb.ToString().ToCharArray();
        var hasCjk = chars.Count(ch => !IsDashLike(ch) && IsCjk(ch)) > 0;
        for (var i = 0; i < chars.Length; i++)
        {
            // A dash-like char becomes '-' only if the nearest non-space chars on both sides are
            // ASCII letters or digits. In text with CJK, at least one side must also be a letter.
            // So "A一01" becomes "A-01", but in "规格3一5" the character between two digits is kept.
            if (!IsDashLike(chars[i])) continue;

            var left = i - 1;
            while (left >= 0 && chars[left] == ' ') left--;
            var right = i + 1;
            while (right < chars.Length && chars[right] == ' ') right++;
            if (left < 0 || right >= chars.Length || !IsAsciiKeyChar(chars[left]) ||
                !IsAsciiKeyChar(chars[right])) continue;
            if (hasCjk && !char.IsAsciiLetter(chars[left]) && !char.IsAsciiLetter(chars[right])) continue;
            chars[i] = '-';
        }

        // Squeeze then handles spacing, and it drops spaces beside '-'. So "A – 01" ends as
        // "A-01".
        return Squeeze(new string(chars));
    }

    /// <summary>比较用的编码：规范化后去掉空白并转成大写</summary>
    public static string NormalizeKey(string text)
    {
        // NormalizeCell runs first, so full-width conversion and dash unification happen before
        // spaces are dropped and letters upper-cased: "ａ- 01" → "A-01".
        var normalized = NormalizeCell(text);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
            if (!char.IsWhiteSpace(ch)) sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }

    /// <summary>只留大写英数字与汉字，用来把图片识别的名称和商品名称比对</summary>
    public static string SquashName(string text)
    {
        // Only ASCII letters and digits and CJK are kept. IsCjk also covers the U+3000–U+303F
        // punctuation block. So "Cola 可乐 (500ml)" → "COLA可乐500ML".
        var normalized = NormalizeCell(text);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
            if (char.IsAsciiLetterOrDigit(ch) || IsCjk(ch)) sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }

    /// <summary>
    /// 库存数量：整数，可带正负号，最多 9 位；数字后面又出现数字的不认。
    /// </summary>
    public static long? ParseQuantity(string text)
    {
        // This works on the normalized key, where spaces between digits are already gone, so "1 2"
        // is read as 12.
        var key = NormalizeKey(text);
        if (key.Length == 0) return null;

        // The text may start with one sign, and the digit run must follow it directly. Trailing
        // non-digits such as a unit are allowed: "12件" → 12. A digit after them rejects the whole
        // text: "12件3" → null. No digits, or more than 9 of them, also gives null.
        var position = 0;
        long sign = 1;
        if (key[0] == '+') position = 1;
        else if (key[0] == '-') { sign = -1; position = 1; }

        var digits = new System.Text.StringBuilder();
        while (position < key.Length && char.IsAsciiDigit(key[position]))
            digits.Append(key[position++]);

        if (digits.Length == 0) return null;
        for (var index = position; index < key.Length; index++)
            if (char.IsAsciiDigit(key[index])) return null;
        if (digits.Length > 9) return null;
        return long.TryParse(digits.ToString(), out var value) ? sign * value : null;
    }

    #endregion

    #region 识别文字归行、切列
    /// <summary>
    /// 把 OCR 识别出来的文字按原图分成行和列（编号 / 名称 / 规格 / 单位 / 数量 / 条码），
    /// 然后把每一行拆成一条商品信息。
    ///
    /// 行的边界只看编号列（没有时看条码列，再退到规格 / 数量列）：表头以上、
    /// 带地址或手机号的行会被当成表外文字去掉，不会跑进表格里。
    /// </summary>
    public static List<ImageStockItem> Parse(IReadOnlyList<OcrWord> words, out string report)
    {
        // Every early return still sets report and returns the empty list, so callers always get a
        // message.
        var items = new List<ImageStockItem>();
        // height is the median word height. Every tolerance below is a multiple of it.
        var chunks = BuildChunks(words, out var height);
        if (chunks.Count == 0)
        {
            report = "没有识别到文字";
            return items;
        }

        // The order matters because each step reads fields the previous one wrote. Line must exist
        // before the header is found. Dead must be set before columns are detected. Columns must
        // be assigned before bands are built.
        GroupLines(chunks, height);

        var headerLine = FindHeaderLine(chunks);
        DropNonTableLines(chunks, headerLine);

        // inline means each row carries its own labels, for example "编号 A-01 数量 3" on every line.
        // DetectColumns and BuildBands then treat the header line itself as data.
        var inline = RowsCarryLabels(chunks, headerLine);
        var columns = DetectColumns(chunks, headerLine, height, inline);
        if (columns.Count == 0)
        {
            report = "没有认出表格的列（编号列、数量列都没认出来）";
            return items;
        }

        // 第二遍只重新分列：第一遍靠表头算出的边界可能被个别疏漏拉偏
        for (var pass = 0; pass < 2; pass++)
            AssignColumns(chunks, columns, headerLine, height);

        // Bands are row slots. Every column value below is taken from chunks whose CenterY falls
        // inside the band, so text wrapped onto a second line of the same row still lands in it.
        var bands = BuildBands(chunks, headerLine, height, inline);
        if (bands.Count == 0)
        {
            report = "没有识别到数据行";
            return items;
        }

        var missingKeys = 0;
        var missingQty = 0;
        foreach (var band in bands)
        {
            // Cells are joined in line order and then x order, and a leading label is then
            // stripped. An inline "名称: 可乐" therefore gives "可乐".
            var name = StripLabels(JoinParts(chunks.Where(chunk => chunk.Column == "name" && InBand(chunk, band)).ToList()));
            var spec = StripLabels(JoinParts(chunks.Where(chunk => chunk.Column == "spec" && InBand(chunk, band)).ToList()));
            var unit = StripLabels(JoinParts(chunks.Where(chunk =>
                chunk.Column == "unit" && InBand(chunk, band)).ToList()));

            // -1 means no quantity was found. Band lines are tried nearest to the band centre
            // first. Within a line, cells split at gaps wider than 2.2 median heights (44px at
            // height 20), so a stray neighbouring number is not glued onto the quantity.
            long quantity = -1;
            var found = false;
            foreach (var lineGroup in chunks.Where(chunk => chunk.Column == "qty" && InBand(chunk, band))
                         .GroupBy(chunk => chunk.Line)
                         .OrderBy(group => Math.Abs(group.Average(chunk => chunk.CenterY) - band.CenterY)))
            {
                foreach (var segment in MergeCells(lineGroup.OrderBy(chunk => chunk.Left).ToList(), 2.2))
                {
                    var value = ParseQuantity(StripLabels(segment.Text));
                    // Negative parses are skipped. A "-3" in the quantity column leaves the row
                    // without a quantity, and it is counted as missing.
                    if (value is {} quantityOk and >= 0)
                    {
                        quantity = quantityOk;
                        found = true;
                        break;
                    }
                }
                if (found) break;
            }

            // A barcode found while building the band wins. Otherwise the first 12–14-digit key in
            // this band's barcode column is used.
            var barcode = band.Barcode.Length > 0
                ? band.Barcode
                : chunks.Where(chunk => chunk.Column == "barcode" && InBand(chunk, band))
                    .Select(chunk => chunk.Key).FirstOrDefault(IsBarcode) ?? "";

            // CleanKey returns "" for text that does not look like a shelf number. A band with
            // neither shelf nor name is dropped. One with only a name is kept for name matching.
            var shelf = CleanKey(band.KeyText);
            if (shelf.Length == 0 && name.Length == 0)
                continue;

            if (shelf.Length == 0) missingKeys++;
            if (quantity < 0) missingQty++;

            // The raw band.KeyText is passed on, so Build can show what was read when CleanKey
            // rejected it.
            items.Add(Build(shelf, name, quantity, spec, unit, barcode, band.KeyText, band.CenterY));
        }

        // The report lists column labels left to right by centre, for example "按 3 列（编号/名称/数量）解析出
        // 12 行".
        var columnDetail = string.Join("/", from column in columns orderby column.Center select ColumnLabel(column.Kind));
        var mode = inline ? "识别到每行带标签的列表，" : headerLine >= 0 ? "识别到表头，" : "没有识别到表头，";
        report = $"{mode}按 {columns.Count} 列（{columnDetail}）解析出 {items.Count} 行";
        if (missingKeys > 0) report += $"；{missingKeys} 行没有编号（留给商品名匹配）";
        if (missingQty > 0) report += $"；{missingQty} 行数量没识别到（已标成待补）";
        return items;
    }
    #endregion
    #region 归组与文本清理

    /// <summary>
    /// 把 OCR 的词拆成带位置的文本片段。OCR 可能以空格或标点为界拆开一行
    /// 里的词，片段的左右边界就是这一段文字在图上的左右边界。
    /// </summary>
    private static List<Chunk> BuildChunks(IReadOnlyList<OcrWord> words, out double height)
    {
        var chunks = new List<Chunk>();
        foreach (var word in words)
        {
            // Words with blank text or a non-positive width or height are skipped, so no chunk has
            // a zero-size box.
            if (string.IsNullOrWhiteSpace(word.Text) || word.Width <= 0 || word.Height <= 0) continue;
            var text = word.Text.Trim();
            chunks.Add(new Chunk
            {
                Text = text,
                Key = NormalizeKey(text),
                Left = word.X,
                Right = word.X + word.Width,
                CenterX = word.X + word.Width / 2,
                Top = word.Y,
                Bottom = word.Y + word.Height,
                CenterY = word.Y + word.Height / 2,
                Height = word.Height
            });
        }

        // The median height is floored at 1 so that later multiples never collapse to zero. The 10
        // applies only when there are no chunks, and both callers return right away in that case.
        height = chunks.Count == 0 ? 10 : Math.Max(1, Median(chunks.Select(chunk => chunk.Height).ToList()));
        return chunks;
    }

    /// <summary>按纵坐标把片段归成行，再给每段打上行号</summary>
    private static void GroupLines(List<Chunk> chunks, double height)
    {
        // Chunks are taken top to bottom and compared with at most the eight most recent rows,
        // newest first. A chunk joins the first row whose average centre is within the larger of
        // 0.62 × median height and 0.6 × the taller of chunk and row average height. With height
        // 20 that is 12.4px. Otherwise the chunk opens a new row.
        var tolerance = LineFactor * height;
        var rows = new List<List<Chunk>>();
        foreach (var chunk in chunks.OrderBy(item => item.CenterY))
        {
            List<Chunk>? target = null;
            for (var index = rows.Count - 1; index >= 0 && index >= rows.Count - 8; index--)
            {
                var row = rows[index];
                var rowCenter = row.Average(item => item.CenterY);
                var rowHeight = row.Average(item => item.Height);
                // 只和最近的几行比，离行中心不超过容差才算同一行
                if (Math.Abs(rowCenter - chunk.CenterY) <= Math.Max(tolerance, 0.6 * Math.Max(chunk.Height, rowHeight)))
                {
                    target = row;
                    break;
                }
            }
            if (target is null)
            {
                target = [];
                rows.Add(target);
            }
            target.Add(chunk);
        }

        // Rows are sorted by their first chunk's y and numbered from 0 at the top, so Line order
        // follows the image.
        rows.Sort((left, right) => left[0].CenterY.CompareTo(right[0].CenterY));
        for (var lineNo = 0; lineNo < rows.Count; lineNo++)
            foreach (var chunk in rows[lineNo]) chunk.Line = lineNo;
    }

    /// <summary>
    /// 认出列名最多的那一行当表头（至少要认出两个列名，否则当没有表头）。
    /// </summary>
    private static int FindHeaderLine(List<Chunk> chunks)
    {
        // Chunks are merged into cells across small gaps before labels are counted, so a header
        // that OCR split into "商品" and "名称" still counts once as a name label. Only a strictly
        // higher count replaces the best, so on a tie the line met first wins.
        var best = -1;
        var bestCount = 0;
        foreach (var group in chunks.Where(chunk => !chunk.Dead).GroupBy(chunk => chunk.Line))
        {
            var count = MergeCells(group.OrderBy(chunk => chunk.Left).ToList())
                .Count(cell => HeaderKind(NormalizeKey(cell.Text)).Length > 0);
            if (count <= bestCount) continue;
            bestCount = count;
            best = group.Key;
        }
        // Fewer than two recognised labels means there is no header. -1 tells later steps to treat
        // the whole image as table.
        return bestCount < 2 ? -1 : best;
    }

    /// <summary>
    /// 表外的行先删掉，不让它搂着真实的列：
    /// 一行里有两种以上地址用字（省、市、街、路、号、栋、楼、室……），
    /// 或带 11 位手机号的，都不算表格。表头以上的文字也一样不算表格。
    /// </summary>
    private static void DropNonTableLines(List<Chunk> chunks, int headerLine)
    {
        // The whole line is marked Dead, not just the matching chunks, so an address line that
        // spans the page cannot stretch any column's extent.
        foreach (var group in chunks.GroupBy(chunk => chunk.Line))
        {
            var lineChunks = group.OrderBy(chunk => chunk.Left).ToList();
            // Text is concatenated and normalized before the checks, so a phone number that OCR
            // split into pieces still forms one 11-digit run.
            var compact = NormalizeKey(string.Concat(lineChunks.Select(chunk => chunk.Text)));
            // Lines above the header are dropped only when a header was found.
            var aboveHeader = headerLine >= 0 && group.Key < headerLine;
            var addressMarks = CountAddressMarks(compact) >= 2;
            var phone = HasPhoneNumber(compact);
            if (!aboveHeader && !addressMarks && !phone) continue;

            foreach (var chunk in lineChunks) chunk.Dead = true;
        }
    }

    #endregion

    #region 分列

    /// <summary>
    /// 识别表头里的列名：编号 / 序号 / 条码 / 名称 / 单位 / 规格 / 图片 / 数量。
    /// 认不出的返回空串。
    /// </summary>
    private static string HeaderKind(string key)
    {
        // Texts longer than 8 characters are never headers, so a long data cell that contains "数量"
        // is ignored. The checks run in order, so a cell that matches two rules gets the earlier
        // one: "条码编号" is "key". The last rule treats a text of three chars or fewer that starts
        // with "数" as a quantity header.
        if (key.Length == 0 || key.Length > 8) return "";
        if (key.Contains("编号") || key.Contains("货架") || key.Contains("货号")) return "key";
        if (key.Contains("序号")) return "seq";
        if (key.Contains("条码") || key.Contains("条形码") || key.Contains("条型码")) return "barcode";
        if (key.Contains("名称") || key.Contains("品名")) return "name";
        if (key.Contains("单位")) return "unit";
        if (key.Contains("规格")) return "spec";
        if (key.Contains("图片") || key.Contains("图标") || key.Contains("主图")) return "image";
        if (key.Contains("数量") || key.Contains("库存") || key.Contains("件数")) return "qty";
        if (key.Length <= 3 && key[0] == '数') return "qty";
        return "";
    }

    /// <summary>
    /// Maps a kind back to its Chinese label for the report. Unknown kinds print as they are.
    /// </summary>
    private static string ColumnLabel(string kind) => kind switch
    {
        "key" => "编号",
        "seq" => "序号",
        "image" => "图片",
        "name" => "名称",
        "unit" => "单位",
        "qty" => "数量",
        "spec" => "规格",
        "barcode" => "条码",
        _ => kind
    };

    /// <summary>
    /// 找出这张图里有哪些表格列、各列的横向中心是多少。
    /// 表头能定的列（比如「编号」列）用表头的位置；定不了的列（比如「名称」
    /// 列，客户不一定写了这个表头）用它的数据分布在表格内部的推断。
    /// </summary>
    private static List<Column> DetectColumns(List<Chunk> chunks, int headerLine, double height, bool inline)
    {
        // Header columns come first. Each kind is taken at most once, the leftmost occurrence, and
        // it is centred on its merged header cell.
        var columns = new List<Column>();

        if (headerLine >= 0)
        {
            foreach (var cell in MergeCells(chunks.Where(item => !item.Dead && item.Line == headerLine)
                         .OrderBy(item => item.Left).ToList(), 1.1))
            {
                var kind = HeaderKind(NormalizeKey(cell.Text));
                if (kind.Length == 0 || columns.Any(column => column.Kind == kind)) continue;
                columns.Add(new Column { Kind = kind, Center = (cell.Left + cell.Right) / 2, HeaderLeft = cell.Left });
            }
        }

        // 表格「里面」的文字：每行带标签的列表把表头那一行也算进来
        var interior = chunks
            .Where(item => !item.Dead && (headerLine < 0 || (inline ? item.Line >= headerLine : item.Line > headerLine)))
            .ToList();

        // 表头里没有编号列 / 条码列时，用编码格式 / 条码格式的文字最多的那一簇定列
        if (columns.FirstOrDefault(column => column.Kind == "key") is null &&
            BiggestCluster(interior.Where(item => IsCodePattern(item.Key)).ToList(),
                ClusterFactor * height) is { } clusterOfKeys)
        {
            // With no key header, the key column's centre is the median x of the largest cluster
            // of code-shaped tokens, and on a tie the leftmost cluster. A single code-shaped token
            // is enough.
            columns.Add(new Column { Kind = "key", Center = Median(clusterOfKeys.Select(item => item.CenterX).ToList()) });
        }

        if (columns.FirstOrDefault(column => column.Kind == "barcode") is null &&
            BiggestCluster(interior.Where(item => IsBarcode(item.Key)).ToList(),
                ClusterFactor * height) is { Count: >= 2 } clusterOfBarcodes)
        {
            // Unlike the key column, an inferred barcode column needs at least two barcode-shaped
            // tokens in its cluster.
            columns.Add(new Column { Kind = "barcode", Center = Median(clusterOfBarcodes.Select(item => item.CenterX).ToList()) });
        }

        // 序号列：三位数以内、从上到下一行加一的整数，在编号列左边
        if (columns.All(column => column.Kind != "seq"))
        foreach (var cluster in ClusterByX(
                     interior.Where(item => item.Key.Length is > 0 and <= 3 && item.Key.All(char.IsAsciiDigit)).ToList(),
                     ClusterFactor * height))
        {
            // A sequence cluster is a column of 1–3-digit integers reading n, n+1, n+2… downward
            // with at least three entries. The first such cluster from the left is used if it lies
            // left of the key column or there is no key column.
            if (!LooksLikeSequence(cluster)) continue;
            var center = Median(cluster.Select(item => item.CenterX).ToList());
            if (columns.FirstOrDefault(column => column.Kind == "key") is not { } keys || center < keys.Center)
            {
                columns.Add(new Column { Kind = "seq", Center = center });
                break;
            }
        }

        // 名称列：编号列和它右边下一列之间、带汉字的文字
        var nameColumn = columns.FirstOrDefault(column => column.Kind == "name");
        // With no name header, the name column comes from CJK-bearing text strictly between the
        // key column (or the far left) and the nearest other column to its right, using the median
        // x of that text. If there is no such text, no name column exists and names come out
        // empty.
        if (nameColumn is null)
        {
            var start = columns.FirstOrDefault(column => column.Kind == "key") is { } key
                ? key.Center : double.NegativeInfinity;
            var end = columns.Where(column => column.Kind != "key" && column.Center > start)
                .Select(column => column.Center).DefaultIfEmpty(double.PositiveInfinity).Min();
            var inNameSpan = interior.Where(item =>
                item.CenterX > start && item.CenterX < end && item.Key.Any(IsCjk)).ToList();
            if (inNameSpan.Count > 0)
            {
                nameColumn = new Column { Kind = "name", Center = Median(inNameSpan.Select(item => item.CenterX).ToList()) };
                columns.Add(nameColumn);
            }
        }

        // 数量列：不像序号的、最大、最靠右的一簇小整数，在编号列右边、
        // 离条码列够远、不在名称 / 单位列左边
        if (columns.All(column => column.Kind != "qty"))
        {
            // rightmostTaken is the rightmost name or unit centre, or 0 if there is neither, so a
            // quantity column is never placed left of those text columns.
            var rightmostTaken = columns.Where(column => column.Kind is "name" or "unit")
                .Select(column => column.Center).DefaultIfEmpty(0).Max();
            // Clusters of 1–4-digit integers are ranked: non-sequence clusters first, then larger
            // ones, then ones starting further right. The first that is right of the key column,
            // more than ClusterFactor heights from the barcode column and not left of
            // rightmostTaken becomes qty. A sequence cluster can still win when nothing else
            // qualifies.
            foreach (var cluster in ClusterByX(
                         interior.Where(item => item.Key.Length is > 0 and <= 4 && item.Key.All(char.IsAsciiDigit)).ToList(),
                         ClusterFactor * height)
                         .OrderByDescending(cluster => !LooksLikeSequence(cluster))
                         .ThenByDescending(cluster => cluster.Count).ThenByDescending(cluster => cluster[0].CenterX).ToList())
            {
                var center = Median(cluster.Select(item => item.CenterX).ToList());
                if (columns.FirstOrDefault(column => column.Kind == "key") is not { } key || center > key.Center)
                {
                    if (columns.FirstOrDefault(column => column.Kind == "barcode") is not { } barcode ||
                        Math.Abs(center - barcode.Center) > ClusterFactor * height)
                    {
                        if (center >= rightmostTaken)
                        {
                            columns.Add(new Column { Kind = "qty", Center = center });
                            break;
                        }
                    }
                }
            }
        }

        // The list can be empty when there are no header labels and no recognisable key, barcode,
        // sequence, name or number pattern. Parse stops in that case.
        return columns;
    }

    /// <summary>
    /// 文本片段先按最近的列中心分一遍，再定出从左到右的列边界：两列的文字之间有空白
    /// 就切在空白的中点，挨着时切在两列中心的中点；两列中心之间有足够宽的空隙时，
    /// 改切在最宽的那条空隙里。最后按边界重新分列。
    /// </summary>
    private static void AssignColumns(List<Chunk> chunks, List<Column> columns, int headerLine, double height)
    {
        // First, every live chunk goes to the nearest column centre. That gives each column a text
        // extent (min Left, max Right) and, on the header line, the left edge of its header text.
        var sorted = columns.OrderBy(column => column.Center).ToList();
        var pad = PadFactor * height;

        foreach (var chunk in chunks.Where(item => !item.Dead))
            chunk.Column = Nearest(sorted, chunk.CenterX).Kind;

        foreach (var column in sorted)
        {
            var own = chunks.Where(item => !item.Dead && item.Column == column.Kind).ToList();
            column.Left = own.Count > 0 ? own.Min(item => item.Left) : column.Center;
            column.Right = own.Count > 0 ? own.Max(item => item.Right) : column.Center;
            if (headerLine >= 0)
            {
                var headered = own.Where(item => item.Line == headerLine).ToList();
                if (headered.Count > 0) column.HeaderLeft = headered.Min(item => item.Left);
            }
        }

        // Gaps are x ranges that no live chunk anywhere covers. A cut moves into the widest such
        // gap that lies between the two centres and is at least half a character height wide. Ties
        // go to the gap nearest the first-choice cut.
        var gaps = Gaps(chunks);
        var bounds = new double[sorted.Count + 1];
        bounds[0] = double.NegativeInfinity;
        bounds[^1] = double.PositiveInfinity;
        for (var index = 1; index < sorted.Count; index++)
        {
            var left = sorted[index - 1];
            var right = sorted[index];
            double boundary;
            // The first-choice cut is the middle of the free space between the two columns' text
            // extents: left.Right 200 and right.Left 240 give 220.
            if (right.Left - left.Right > 0)
            {
                boundary = (left.Right + right.Left) / 2;
            }
            else if (left.Kind == "name" && right.HeaderLeft is { } headerLeft)
            {
                // 名称文字挨着右边一列时：切在右边表头左边再往回一点，
                // 最多比名称文字的右边多出 0.6 行高
                boundary = Math.Min(headerLeft - pad, left.Right + 0.6 * height);
            }
            else
            {
                // When the extents touch or overlap and the name/header rule does not apply, the
                // cut falls halfway between the two centres.
                boundary = (left.Center + right.Center) / 2;
            }

            var wideGaps = gaps.Where(span =>
                span.start > left.Center && span.end < right.Center && span.end - span.start >= 0.5 * height).ToList();
            if (wideGaps.Count > 0)
            {
                var best = wideGaps.OrderByDescending(span => span.end - span.start)
                    .ThenBy(span => Math.Abs((span.start + span.end) / 2 - boundary)).First();
                boundary = (best.start + best.end) / 2;
            }
            // Each cut is clamped to at least the left column's centre.
            bounds[index] = Math.Max(boundary, left.Center);
        }

        for (var index = 0; index < sorted.Count; index++)
        {
            sorted[index].Left = bounds[index];
            sorted[index].Right = bounds[index + 1];
        }

        // Final assignment uses the column whose [Left, Right] contains the chunk centre. A centre
        // exactly on a shared cut goes to the left column because the scan runs left to right.
        // Nearest is only a fallback.
        foreach (var chunk in chunks.Where(item => !item.Dead))
        {
            var column = sorted.FirstOrDefault(item => chunk.CenterX >= item.Left && chunk.CenterX <= item.Right);
            chunk.Column = (column ?? Nearest(sorted, chunk.CenterX)).Kind;
        }
    }

    /// <summary>没有任何文字覆盖的竖向空隙</summary>
    private static List<(double start, double end)> Gaps(List<Chunk> chunks)
    {
        // Spans are swept in x order while tracking the furthest right edge covered so far. A span
        // starting more than 0.01 past that edge closes a gap. The areas before the first span and
        // after the last are never gaps.
        var spans = chunks.Where(chunk => !chunk.Dead)
            .Select(chunk => (chunk.Left, chunk.Right)).OrderBy(span => span.Left).ToList();
        var result = new List<(double start, double end)>();
        var covered = double.NegativeInfinity;
        foreach (var span in spans)
        {
            if (span.Left > covered + 0.01)
            {
                if (!double.IsNegativeInfinity(covered)) result.Add((covered, span.Left));
                covered = span.Right;
            }
            else if (span.Right > covered) covered = span.Right;
        }
        return result;
    }
    #endregion
    #region 拆解：每张图一行

    /// <summary>
    /// 表格里的数据行：看编号这一列所在的竖直带。编号列高那部分的带去掉了
    /// 表头和各个表外文字，剩下的就是一行数据。
    /// </summary>
    private static List<Band> BuildBands(List<Chunk> chunks, int headerLine, double height, bool inline)
    {
        var bands = new List<Band>();
        var tolerance = AnchorFactor * height;

        // Key-column chunks in the table region are grouped by y within 0.8 heights. The table
        // region is below the header, or includes the header line when rows are inline. Each group
        // becomes one band, and its text is the band's key text.
        var inTable = chunks.Where(chunk => !chunk.Dead && chunk.Column == "key" &&
                                            (headerLine < 0 || (inline ? chunk.Line >= headerLine : chunk.Line > headerLine))).ToList();
        var barcodesInTable = chunks.Where(chunk => !chunk.Dead && chunk.Column == "barcode" &&
                                                    (headerLine < 0 || (inline ? chunk.Line >= headerLine : chunk.Line > headerLine))).ToList();
        foreach (var group in GroupByY(inTable, tolerance))
            bands.Add(new Band { CenterY = group.Average(item => item.CenterY), KeyText = JoinKeyParts(group) });

        // A barcode group attaches to the first key band whose centre is within the tolerance and
        // overwrites that band's Barcode. If no band is near, it starts a band of its own, so rows
        // with a barcode but no readable key are still found.
        foreach (var group in GroupByY(barcodesInTable, tolerance))
        {
            var center = group.Average(item => item.CenterY);
            var barcode = group.OrderBy(item => item.Left).Select(item => item.Key).FirstOrDefault(IsBarcode) ?? "";
            var existing = bands.FirstOrDefault(band => Math.Abs(band.CenterY - center) <= tolerance);
            if (existing is null) bands.Add(new Band { CenterY = center, Barcode = barcode });
            else existing.Barcode = barcode;
        }

        // 没有编号列也没有条码列：退回到规格列 / 数量列识别出来的行
        if (bands.Count == 0)
        {
            // The fallback uses the spec column if it has any live chunks, and the qty column
            // otherwise. This list is not limited to lines below the header.
            var fallback = (from kind in new[] { "spec", "qty" } select chunks.Where(chunk => !chunk.Dead && chunk.Column == kind).ToList())
                .FirstOrDefault(list => list.Count > 0);
            if (fallback is not null)
                foreach (var group in GroupByY(fallback, tolerance))
                    bands.Add(new Band { CenterY = group.Average(item => item.CenterY) });
        }

        bands.Sort((left, right) => left.CenterY.CompareTo(right.CenterY));

        // 编号带和条码带挨得比容差还近，重复算成一条
        for (var index = bands.Count - 1; index > 0; index--)
        {
            // Walking upward from the bottom, a band within the tolerance of the band above is
            // merged into it, filling that band's missing barcode or key text, and then removed.
            // Going backwards keeps indices valid after RemoveAt, and runs of close bands collapse
            // into the topmost one.
            if (!(bands[index].CenterY - bands[index - 1].CenterY <= tolerance)) continue;
            if (bands[index - 1].Barcode.Length == 0) bands[index - 1].Barcode = bands[index].Barcode;
            if (bands[index - 1].KeyText.Length == 0) bands[index - 1].KeyText = bands[index].KeyText;
            bands.RemoveAt(index);
        }
        if (bands.Count == 0) return bands;

        // 两行之间的距离，没有第二行时取一个默认值
        var stride = height * 3.0;
        // The stride is the median gap between band centres. With one band it is 3 heights, and it
        // is never below 1.2 heights. A one-row table's band therefore reaches 2.1 heights above
        // and below its centre.
        if (bands.Count >= 2)
        {
            var strides = new List<double>();
            for (var index = 1; index < bands.Count; index++) strides.Add(bands[index].CenterY - bands[index - 1].CenterY);
            stride = Median(strides);
        }
        if (stride < height * ClusterFactor) stride = height * ClusterFactor;

        // 每条带的上下界：相邻两行中心的中点；第一行和最后一行按行距向外延伸
        for (var index = 0; index < bands.Count; index++)
        {
            // Inner bands meet at midpoints between neighbouring centres, so bands tile without
            // gaps. The outer ends reach 0.7 stride out. Centres 100, 140 and 180 give stride 40
            // and bands 72–120, 120–160 and 160–208.
            bands[index].Top = index == 0 ? bands[index].CenterY - BandFactor * stride :
                (bands[index - 1].CenterY + bands[index].CenterY) / 2;
            bands[index].Bottom = index == bands.Count - 1 ? bands[index].CenterY + BandFactor * stride :
                (bands[index].CenterY + bands[index + 1].CenterY) / 2;
        }
        return bands;
    }

    /// <summary>
    /// The 0.001 slack on both edges means a chunk exactly on a shared edge belongs to both
    /// adjacent bands.
    /// </summary>
    private static bool InBand(Chunk chunk, Band band) =>
        chunk.CenterY >= band.Top - 0.001 && chunk.CenterY <= band.Bottom + 0.001;

    /// <summary>把同一段文字的多个片段拼起来（汉字之间不加空格，英数之间保留空格）</summary>
    private static string JoinParts(List<Chunk> chunks)
    {
        // A space is added only between an ASCII letter or digit at the end of the text so far and
        // one at the start of the next part: "ABC"+"123" → "ABC 123", while "可乐"+"500ML" →
        // "可乐500ML".
        var sb = new System.Text.StringBuilder();
        foreach (var chunk in chunks.OrderBy(item => item.Line).ThenBy(item => item.Left))
        {
            var part = NormalizeCell(chunk.Text);
            if (part.Length == 0) continue;
            if (sb.Length > 0 && char.IsAsciiLetterOrDigit(sb[^1]) && char.IsAsciiLetterOrDigit(part[0])) sb.Append(' ');
            sb.Append(part);
        }
        return sb.ToString();
    }

    private static ImageStockItem Build(string shelf, string name, long quantity, string spec, string unit, string barcode, string rawKey, double centerY)
    {
        // A shelf made only of six or more digits is also passed as the item's code argument.
        // Every other shelf passes an empty code.
        var isCode = shelf.Length >= 6 && shelf.All(char.IsAsciiDigit);

        // details becomes the readable note, joined with ideographic spaces. When CleanKey
        // rejected the key text, the raw reading is shown instead.
        var details = new List<string>();
        if (shelf.Length > 0) details.Add($"编号 {shelf}");
        else if (NormalizeCell(rawKey).Length > 0) details.Add($"编号（识别成 {NormalizeCell(rawKey)}）");
        if (name.Length > 0) details.Add($"名称 {name}");
        if (unit.Length > 0) details.Add($"单位 {unit}");
        if (spec.Length > 0) details.Add($"规格 {spec}");
        if (barcode.Length > 0) details.Add($"条码 {barcode}");

        return new ImageStockItem(shelf, name, isCode ? shelf : "", quantity, "", string.Join("　", details), spec, unit, barcode) { CenterY = centerY };
    }

    /// <summary>
    /// Returns true when at least two items lack a shelf or at least two lack a quantity. A single
    /// gap does not trigger a second pass.
    /// </summary>
    public static bool NeedsSecondPass(IReadOnlyList<ImageStockItem> items) =>
        items.Count > 0 && (items.Count(item => item.ShelfNo.Length == 0) >= 2 || items.Count(item => item.Quantity < 0) >= 2);

    /// <summary>
    /// 把另一个缩放倍数的识别结果并进来：按纵坐标找到同一行，补上主结果里缺的
    /// 编号、数量、条码和名称，编号读得不一样时记成备选编号；
    /// 主结果里找不到对应行、又带编号的行，按纵向位置插进去。
    /// </summary>
    public static List<ImageStockItem> MergeScales(
        IReadOnlyList<ImageStockItem> primary,
        IReadOnlyList<ImageStockItem> assist,
        out string report)
    {
        // result starts as a copy of primary. Rows are replaced or inserted, and none are removed.
        var result = primary.ToList();
        if (assist.Count == 0)
        {
            report = "";
            return result;
        }

        // Items with CenterY ≤ 0 carry no position and are left out of both the stride and the
        // matching. The tolerance is 0.55 of the median row gap, clamped to 10–60. The default
        // stride of 30 gives 16.5.
        var centerYs = result.Where(item => item.CenterY > 0).Select(item => item.CenterY).OrderBy(value => value).ToList();
        var stride = 30.0;
        if (centerYs.Count >= 2)
        {
            var deltas = new List<double>();
            for (var index = 1; index < centerYs.Count; index++) deltas.Add(centerYs[index] - centerYs[index - 1]);
            stride = Median(deltas);
        }
        var tolerance = Math.Clamp(stride * 0.55, 10, 60);  // ~半行

        int shelfFixed = 0;
        int quantityFixed = 0;
        int appended = 0;
        int altFilled = 0;
        foreach (var item in assist)
        {
            if (item.CenterY <= 0) continue;

            // This finds the nearest primary row by centre. Only a strictly smaller distance
            // replaces the current pick, so ties go to the earlier row.
            var index = -1;
            double best = double.MaxValue;
            for (var row = 0; row < result.Count; row++)
            {
                if (result[row].CenterY <= 0) continue;
                var distance = Math.Abs(result[row].CenterY - item.CenterY);
                if (distance < best)
                {
                    best = distance;
                    index = row;
                }
            }

            // 没有对应行：带编号、编号又没出现过的行直接插进去（保持竖直顺序）
            if (index < 0 || best > tolerance)
            {
                // An assist row with no matching primary row is inserted only if it has a shelf
                // number that is not already present, compared by NormalizeKey. It goes before the
                // first row lower on the page, or at the end.
                if (item.ShelfNo.Length == 0) continue;
                var key = NormalizeKey(item.ShelfNo);
                if (key.Length == 0 || result.Any(exist => NormalizeKey(exist.ShelfNo) == key)) continue;

                var insert = result.FindIndex(exist => exist.CenterY > item.CenterY);
                if (insert < 0) result.Add(item);
                else result.Insert(insert, item);
                appended++;
                continue;
            }

            // 同一行：主结果里缺的字段用另一个倍数读出来的补上
            var target = result[index];
            var shelf = target.ShelfNo;
            var alt = target.ShelfAlt;
            var name = target.Name;
            var quantity = target.Quantity;
            var barcode = target.Barcode;
            var fixedTag = false;
            // Primary values always win. Only an empty shelf, a negative quantity, an empty
            // barcode or a near-empty name gets filled. A differing shelf reading is kept as the
            // alternate only when no alternate exists yet and the assist row's name has at least
            // six letter, digit or CJK characters.
            if (shelf.Length == 0 && item.ShelfNo.Length > 0)
            {
                shelf = item.ShelfNo;
                shelfFixed++;
                fixedTag = true;
            }
            else if (shelf.Length > 0 && item.ShelfNo.Length > 0 &&
                     !string.Equals(NormalizeKey(shelf), NormalizeKey(item.ShelfNo), StringComparison.OrdinalIgnoreCase) &&
                     alt.Length == 0 && SquashName(item.Name).Length >= 6)
            {
                // 两种倍数读出的编号不一样：主编号不动，另一个记成备选，匹配时再用
                alt = item.ShelfNo;
                altFilled++;
                fixedTag = true;
            }
            if (quantity < 0 && item.Quantity >= 0)
            {
                quantity = item.Quantity;
                quantityFixed++;
                fixedTag = true;
            }
            if (barcode.Length == 0 && item.Barcode.Length > 0)
            {
                barcode = item.Barcode;
                fixedTag = true;
            }

            // 没有编号、名称也几乎没读出来的行，用另一个倍数读出的名称
            if (shelf.Length == 0 && name.Length < 2 && item.Name.Length >= 2 && SquashName(item.Name).Length >= 2)
            {
                name = item.Name;
                fixedTag = true;
            }

            // A row is replaced with a `with` copy only when something changed. Several assist
            // rows can hit the same primary row, and later ones see what earlier ones filled.
            if (fixedTag)
                result[index] = target with { ShelfNo = shelf, ShelfAlt = alt, Name = name, Quantity = quantity, Barcode = barcode };
        }

        var detail = new List<string>();
        if (shelfFixed > 0) detail.Add($"编号 {shelfFixed} 个");
        if (quantityFixed > 0) detail.Add($"数量 {quantityFixed} 个");
        if (appended > 0) detail.Add($"补回 {appended} 行");
        if (altFilled > 0) detail.Add($"备选编号 {altFilled} 个");
        // The report is empty when nothing was filled or inserted.
        report = detail.Count == 0 ? "" : "兜底识别补充：" + string.Join("、", detail);
        return result;
    }

    #endregion
    #region 编号清理与小工具函数

    /// <summary>
    /// 编号（全大写）：只留字母、数字和短横，不像货架号的返回空串。
    /// </summary>
    private static string CleanKey(string text)
    {
        // The text is normalized, only letters, digits and '-' are kept, and outer dashes are
        // trimmed. The result must then have the shelf shape and at least two digits unless it has
        // a letter. "编号:K215" → "K215", "A-01" stays, "7" → "".
        var key = NormalizeKey(text);
        if (key.Length == 0) return "";

        var sb = new System.Text.StringBuilder(key.Length);
        foreach (var ch in key)
            if (char.IsAsciiLetterOrDigit(ch) || ch == '-') sb.Append(ch);
        var result = sb.ToString().Trim('-');

        if (!LooksLikeShelf(result)) return "";
        // 数字不到两个又没有字母的不算编号
        if (result.Count(char.IsAsciiDigit) < 2 && !result.Any(char.IsAsciiLetter)) return "";
        return result;
    }

    /// <summary>最多两个字母开头，后面是用短横隔开的数字段（如 A-01、K215、3-025），不超过 12 个字符</summary>
    private static bool LooksLikeShelf(string key)
    {
        // A valid key has up to two leading letters, then one or more digit runs, each optionally
        // preceded by a single dash. "AB-1-23" passes. "A-B1", "ABC1", "A--1" and a bare "AB"
        // fail. 12–14-digit strings are barcodes and are rejected here.
        if (key.Length is > 12 or 0 || IsBarcode(key)) return false;
        int position = 0;
        int letters = 0;
        while (position < key.Length && char.IsAsciiLetter(key[position])) { position++; letters++; }
        if (letters > 2) return false;

        int segments = 0;
        while (position < key.Length)
        {
            if (key[position] == '-') position++;
            int digits = 0;
            while (position < key.Length && char.IsAsciiDigit(key[position])) { position++; digits++; }
            if (digits == 0) return false;
            segments++;
        }
        return segments > 0;
    }

    /// <summary>编码格式：不超过 12 个字符，只含字母、数字和短横，最多两个字母；纯数字 3～8 位，带字母时 2～8 位数字。</summary>
    private static bool IsCodePattern(string key)
    {
        // This test is looser than LooksLikeShelf: letters, digits and dashes may come in any
        // order, with at most two letters. It is used only to locate the key column. "A12" and
        // "K2-15" pass, while "12" and a 9-digit number fail.
        if (key.Length is > 12 or 0 || IsBarcode(key)) return false;
        var letters = 0; var digits = 0;
        foreach (var ch in key)
        {
            if (char.IsAsciiLetter(ch)) letters++;
            else if (char.IsAsciiDigit(ch)) digits++;
            else if (ch != '-') return false;
        }
        if (letters > 2) return false;
        return letters == 0 ? digits >= 3 && digits <= 8 : digits >= 2 && digits <= 8;
    }

    /// <summary>12～14 位纯数字：条码</summary>
    private static bool IsBarcode(string key)
    {
        // A barcode is exactly 12–14 ASCII digits. ParseQuantity rejects more than 9 digits, so a
        // barcode never reads as a quantity.
        var length = key.Length;
        return length >= 12 && length <= 14 && key.All(char.IsAsciiDigit);
    }

    /// <summary>编号带里的文字按左边排好拼起来；已经有编号后，隔开一段的单个圆圈 / 0 字样不再拼进去。</summary>
    private static string JoinKeyParts(List<Chunk> group)
    {
        // Pieces are concatenated left to right with no separator. Once a letter or digit is
        // present, a single 0- or circle-like piece at least max(4, half the median height) right
        // of the previous piece ends the join. "A-01" followed by "○" 15px away at height 20 stays
        // "A-01".
        var ordered = group.OrderBy(item => item.Left).ToList();
        var charHeight = Median(ordered.Select(item => item.Height).ToList());
        var stopGap = Math.Max(4, 0.5 * charHeight);
        var sb = new System.Text.StringBuilder();
        Chunk? previous = null;
        foreach (var chunk in ordered)
        {
            var piece = chunk.Text.Trim();
            if (previous is not null && piece.Length == 1 && "0OoQ○◎⓪".Contains(piece[0]) &&
                sb.ToString().Any(char.IsAsciiLetterOrDigit) && chunk.Left - previous.Right >= stopGap) break;
            sb.Append(chunk.Text);
            previous = chunk;
        }
        return sb.ToString();
    }

    /// <summary>去掉文字开头的列名（如「数量:」「编号 」），最多去两次。</summary>
    public static string StripLabels(string text)
    {
        // Up to two leading labels are removed: "数量: 12" → "12". A label directly followed by CJK
        // text is not removed, because NormalizeCell has already deleted the space between them
        // ("名称 可乐" becomes "名称可乐").
        var result = NormalizeCell(text);
        for (var round = 0; round < 2; round++)
        {
            var stripped = false;
            foreach (var label in LabelWords)
            {
                if (!result.StartsWith(label, StringComparison.OrdinalIgnoreCase)) continue;
                if (result.Length > label.Length && result[label.Length] is not (' ' or '-' or '.' or ':' or '·')) continue;
                result = result[label.Length..].TrimStart(':', ' ', '-', '·', '.');
                stripped = true;
                break;
            }
            if (!stripped) break;
        }
        return result.Trim();
    }

    /// <summary>
    /// Rows carry labels when at least two live lines each hold two or more single chunks that read
    /// as header labels. They also do when the header line itself holds a shelf-shaped code, so
    /// labels and values share lines.
    /// </summary>
    private static bool RowsCarryLabels(List<Chunk> chunks, int headerLine)
    {
        if (chunks.Where(chunk => !chunk.Dead).GroupBy(chunk => chunk.Line)
                .Count(group => group.Count(chunk => HeaderKind(NormalizeKey(chunk.Text)).Length > 0) >= 2) >= 2)
            return true;

        return headerLine >= 0 && chunks.Any(chunk => !chunk.Dead && chunk.Line == headerLine &&
            HeaderKind(NormalizeKey(chunk.Text)).Length == 0 && LooksLikeShelf(CleanKey(chunk.Text)));
    }

    /// <summary>
    /// This counts distinct marks present, not occurrences. "小区" hits both "区" and "小区", so that
    /// word alone reaches the 2 that DropNonTableLines needs.
    /// </summary>
    private static int CountAddressMarks(string compact)
    {
        var count = 0;
        foreach (var mark in AddressMarks)
            if (compact.Contains(mark, StringComparison.Ordinal)) count++;
        return count;
    }

    private static readonly string[] AddressMarks =
    [
        "省", "市", "区", "县", "镇", "乡", "村", "街", "路", "号", "栋", "楼", "室",
        "院", "小区", "大厦", "广场", "公寓", "集团", "综合"
    ];

    /// <summary>连续 11 位、1 开头的数字：手机号</summary>
    private static bool HasPhoneNumber(string compact)
    {
        // Scans digit runs. A run of exactly 11 digits that starts with '1' counts, checked when
        // the run ends at a non-digit or at the end of the text. A 12- or 13-digit run does not
        // count.
        var run = 0;
        for (var index = 0; index < compact.Length; index++)
        {
            if (!char.IsAsciiDigit(compact[index]))
            {
                if (run == 11 && compact[index - 11] == '1') return true;
                run = 0;
            }
            else run++;
        }
        return run == 11 && compact[^11] == '1';
    }

    /// <summary>
    /// Groups are built greedily top to bottom. A chunk joins the first group whose current average
    /// centre is within tolerance, so averages shift as members are added.
    /// </summary>
    private static List<List<Chunk>> GroupByY(List<Chunk> chunks, double tolerance)
    {
        var groups = new List<List<Chunk>>();
        foreach (var chunk in chunks.OrderBy(item => item.CenterY))
        {
            var target = groups.FirstOrDefault(group => Math.Abs(group.Average(item => item.CenterY) - chunk.CenterY) <= tolerance);
            if (target is null) groups.Add([chunk]);
            else target.Add(chunk);
        }
        return groups;
    }

    /// <summary>横向中心相距不超过 gap 的片段归成一簇</summary>
    private static List<List<Chunk>> ClusterByX(List<Chunk> chunks, double gap)
    {
        var clusters = new List<List<Chunk>>();
        foreach (var chunk in chunks.OrderBy(item => item.CenterX))
        {
            if (clusters.Count > 0 && chunk.CenterX - clusters[^1][^1].CenterX <= gap)
            {
                clusters[^1].Add(chunk);
                continue;
            }
            clusters.Add([chunk]);
        }
        return clusters;
    }

    /// <summary>
    /// Returns null only for empty input. Otherwise it returns the largest cluster, and on a tie
    /// the leftmost.
    /// </summary>
    private static List<Chunk>? BiggestCluster(List<Chunk> chunks, double gap)
    {
        if (chunks.Count == 0) return null;
        return ClusterByX(chunks, gap).OrderByDescending(cluster => cluster.Count).ThenBy(cluster => cluster[0].CenterX).First();
    }

    private static bool LooksLikeSequence(List<Chunk> cluster)
    {
        // Values are read top to bottom. The test fails with fewer than three values or any
        // unparsable or negative one, and each value must be exactly one more than the one above.
        // 1,2,3 passes, while 1,2,4 and 3,2,1 fail.
        var values = cluster.OrderBy(item => item.CenterY).Select(item => ParseQuantity(item.Text)).ToList();
        if (values.Count < 3 || values.Any(value => !value.HasValue || value < 0)) return false;
        for (var index = 1; index < values.Count; index++)
            if (values[index] != values[index - 1] + 1) return false;
        return true;
    }

    /// <summary>
    /// OrderBy is stable, so on a tie the first column in list order wins. First() throws on an
    /// empty list, and Parse stops before this point when no columns were found.
    /// </summary>
    private static Column Nearest(List<Column> columns, double x) => columns.OrderBy(column => Math.Abs(column.Center - x)).First();

    /// <summary>
    /// Returns 0 when there are no values. With an even count it averages the two middle values:
    /// [2,4,6,8] → 5.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        var ordered = values.OrderBy(value => value).ToList();
        var mid = ordered.Count / 2;
        return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2;
    }

    /// <summary>
    /// 两个名称有多像（0～1）：用到的字重合不到六成算 0，否则按编辑距离算。
    /// </summary>
    private static double NameScore(string left, string right)
    {
        // Names under four characters score 0. The distinct-character overlap must reach 0.6
        // (2·shared / total). The score is then 1 − edit distance / longer length. "可口可乐" vs
        // "可口可乐瓶": overlap 6/7, distance 1, score 1 − 1/5 = 0.8.
        if (left.Length < 4 || right.Length < 4) return 0;
        var setLeft = new HashSet<char>(left);
        var setRight = new HashSet<char>(right);
        var shared = setLeft.Count(ch => setRight.Contains(ch));
        if (2.0 * shared / (setLeft.Count + setRight.Count) < 0.6) return 0;

        var distance = EditDistance(left, right);
        return 1 - (double) distance / Math.Max(left.Length, right.Length);
    }

    private static int EditDistance(string left, string right)
    {
        // This is Levenshtein distance with two rolling rows. After the final swap the last
        // computed row sits in previous, which is why the result is read from previous.
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var col = 0; col <= right.Length; col++) previous[col] = col;
        for (var row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            for (var col = 1; col <= right.Length; col++)
            {
                var cost = left[row - 1] == right[col - 1] ? 0 : 1;
                current[col] = Math.Min(Math.Min(current[col - 1] + 1, previous[col] + 1), previous[col - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[right.Length];
    }

    /// <summary>相邻片段之间有缝就分两格，没有缝就是一格</summary>
    private static List<(string Text, double Left, double Right)> MergeCells(List<Chunk> chunks, double gapFactor = 1.1)
    {
        // A new cell starts where the gap from the previous right edge exceeds gapFactor × the
        // median height, with the height floored at 6. At height 20 and the default 1.1, a gap
        // over 22px splits. Texts in one cell are joined with no spaces. Chunks must already be
        // sorted by Left.
        var cells = new List<(string, double, double)>();
        if (chunks.Count == 0) return cells;
        var strideGap = Math.Max(6, Median(chunks.Select(chunk => chunk.Height).ToList())) * gapFactor;

        var sb = new System.Text.StringBuilder();
        double left = 0, right = 0;
        foreach (var chunk in chunks)
        {
            if (sb.Length == 0) left = chunk.Left;
            else if (chunk.Left - right > strideGap)
            {
                cells.Add((sb.ToString(), left, right));
                sb.Clear();
                left = chunk.Left;
            }
            sb.Append(chunk.Text);
            right = chunk.Right;
        }
        if (sb.Length > 0) cells.Add((sb.ToString(), left, right));
        return cells;
    }

    /// <summary>去掉汉字、短横旁边和两个数字之间的空格，其他连续空格折成一个</summary>
    private static string Squeeze(string text)
    {
        // Spaces beside CJK or '-', and spaces between two digits, are removed. Other runs
        // collapse to one space, and leading spaces are dropped. "A  B" → "A B", "12 34" → "1234",
        // "可 乐" → "可乐".
        var sb = new System.Text.StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch != ' ')
            {
                sb.Append(ch);
                continue;
            }
            if (sb.Length == 0) continue;

            var before = index > 0 ? text[index - 1] : ' ';
            var after = index < text.Length - 1 ? text[index + 1] : ' ';
            if (IsCjk(before) || IsCjk(after) || before == '-' || after == '-') continue;
            if (char.IsAsciiDigit(before) && char.IsAsciiDigit(after)) continue;
            if (sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// These are the non-ASCII dash forms that NormalizeCell turns into '-'. ASCII '-' is not
    /// listed because it is already the target.
    /// </summary>
    private static bool IsDashLike(char ch) =>
        ch is '\u2011' or '\u2013' or '\u2014' or '\u2212' or '\u30FC' or '\u4E00' or '\uFE63' or '\uFF0D';

    private static bool IsAsciiKeyChar(char ch) => char.IsAsciiLetterOrDigit(ch);

    /// <summary>
    /// CJK here covers the unified ideographs, Extension A, the compatibility ideographs and the
    /// U+3000–U+303F symbol block, so "、" and "。" also count as CJK.
    /// </summary>
    private static bool IsCjk(char ch) =>
        ch is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF' or >= '\u3000' and <= '\u303F';
    #endregion

    #region 核对（把识别结果连回商品）

    /// <summary>
    /// 预览里每一条识别结果连回门店的商品。优先级：
    ///   1. 货架号完全一致
    ///   2. 货架号形近（0/O、1/I 这类），或多 / 少 / 错了一个字符
    ///   3. 换倍数复认出的备选编号：一致或形近
    ///   4. 商品ID
    ///   5. 条码（至少 8 位）
    ///   6. 商品名：完全一致、互相包含、或相似度明显最高的那一个
    /// 形近的候选不止一个、或商品名对上几个不同货架号的商品时，不猜，留给手工处理。
    /// </summary>
    public static List<ImageStockMatch> Match(IEnumerable<ImageStockItem> items, IReadOnlyList<StockRow> rows)
    {
        // Shelf, SKU and product IDs (both into byCode), UPC and exact name are indexed by
        // NormalizeKey, case-insensitively, and empty keys are not indexed. Names of four or more
        // squashed characters are also kept for the containment and similarity checks.
        var byShelf = new Dictionary<string, List<StockRow>>(StringComparer.OrdinalIgnoreCase);
        var byCode = new Dictionary<string, List<StockRow>>(StringComparer.OrdinalIgnoreCase);
        var byUpc = new Dictionary<string, List<StockRow>>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, List<StockRow>>(StringComparer.OrdinalIgnoreCase);
        var squashedNames = new List<(string name, StockRow row)>();

        foreach (var row in rows)
        {
            Add(byShelf, NormalizeKey(row.ShelfNo), row);
            Add(byCode, NormalizeKey(row.SkuId), row);
            Add(byCode, NormalizeKey(row.ProductId), row);
            Add(byUpc, NormalizeKey(row.Upc), row);
            Add(byName, NormalizeKey(row.ProductName), row);

            var squashed = SquashName(row.ProductName);
            if (squashed.Length >= 4) squashedNames.Add((squashed, row));
        }

        var result = new List<ImageStockMatch>();
        foreach (var item in items)
        {
            var shelf = NormalizeKey(item.ShelfNo);
            // An exact shelf hit goes through ShelfHit, which can still downgrade it to 疑似 when
            // the names are clearly different.
            if (shelf.Length > 0 && byShelf.TryGetValue(shelf, out var byShelfHits))
            {
                result.Add(ShelfHit(item, byShelfHits));
                continue;
            }

            // Fuzzy shelf matching needs at least three characters. FindSimilarShelf returns an
            // empty hit list when nothing fits or several store shelves fit equally, and matching
            // then falls through to the later rules.
            if (shelf.Length >= 3 && FindSimilarShelf(shelf, byShelf) is { } similar &&
                similar.hits.Count > 0)
            {
                var note = $"图片识别成 {NormalizeCell(item.ShelfNo)}，按门店里的 {similar.hit} 对上了（{similar.why}）；执行前请核对";
                if (similar.hits.Count > 1) note += $"；这条命中 {similar.hits.Count} 个商品（同货架号多规格），会一起修改";
                result.Add(new ImageStockMatch(item, similar.hits[0], "货架号(疑似)", note));
                continue;
            }

            // 换倍数复认出的编号（备选）：主编号对不上而备选一致或形近时，按备选对上
            var alt = NormalizeKey(item.ShelfAlt);
            // The alternate is tried only when it differs from the main reading. Unlike the main
            // shelf, an exact alternate hit is not checked against names.
            if (alt.Length > 0 && !string.Equals(alt, shelf, StringComparison.OrdinalIgnoreCase))
            {
                if (byShelf.TryGetValue(alt, out var altHits))
                {
                    result.Add(new ImageStockMatch(item, altHits[0], "货架号(备选)",
                        AltNote(item, alt, "复认识出的编号与门店货架号一致", altHits.Count)));
                    continue;
                }
                if (alt.Length >= 3 && FindSimilarShelf(alt, byShelf) is { } altSimilar && altSimilar.hits.Count > 0)
                {
                    result.Add(new ImageStockMatch(item, altSimilar.hits[0], "货架号(疑似)",
                        AltNote(item, altSimilar.hit, altSimilar.why, altSimilar.hits.Count)));
                    continue;
                }
            }

            // Product ID is tried first, then barcode. Barcodes shorter than 8 characters are not
            // looked up.
            var code = NormalizeKey(item.ProductId);
            if (code.Length > 0 && byCode.TryGetValue(code, out var codeHits))
            {
                result.Add(Hit(item, codeHits, "商品ID"));
                continue;
            }

            var upc = NormalizeKey(item.Barcode);
            if (upc.Length >= 8 && byUpc.TryGetValue(upc, out var upcHits))
            {
                result.Add(Hit(item, upcHits, "条码"));
                continue;
            }

            var name = NormalizeKey(item.Name);
            if (name.Length > 0)
            {
                if (byName.TryGetValue(name, out var nameHits))
                {
                    result.Add(Hit(item, nameHits, "商品名"));
                    continue;
                }

                // Containment is checked in either direction on squashed names, for image names of
                // two or more characters. Duplicates are removed, and rows with a shelf number are
                // listed first so that hits[0] has one when possible.
                var squashedName = SquashName(item.Name);
                var squashedHits = squashedNames
                    .Where(pair => squashedName.Length >= 2 &&
                                   (pair.name.Contains(squashedName, StringComparison.Ordinal) ||
                                    squashedName.Contains(pair.name, StringComparison.Ordinal)))
                    .Select(pair => pair.row).ToList();
                // 同一个商品重复出现（不同规格）算一件商品；对上几个不同货架号的商品就不动
                squashedHits = squashedHits.Distinct().OrderByDescending(row => NormalizeKey(row.ShelfNo).Length > 0).ToList();
                // If the contained names span more than one distinct shelf number, no match is
                // guessed. Rows without a shelf number do not count towards that.
                if (squashedHits.Count > 0 && DistinctShelves(squashedHits) > 1)
                {
                    result.Add(new ImageStockMatch(item, null, "未匹配", $"图片里的商品名对上 {squashedHits.Count} 个不同货架号的商品，不敢替您猜：请给商品填好货架号后再识别，或在批量框里手工写「货架号 数量」"));
                    continue;
                }
                if (squashedHits.Count > 0)
                {
                    result.Add(Hit(item, squashedHits, "商品名(近似)"));
                    continue;
                }

                // Every store name of four or more squashed characters scoring at least 0.62 is a
                // candidate. The top score must be alone or beat the second by 0.12, and then
                // every row within 0.02 of it is returned. Scores 0.9 and 0.75 match the first;
                // 0.9 and 0.85 are reported as ambiguous.
                var scored = new List<(StockRow row, double score)>();
                foreach (var row in rows)
                {
                    var productName = SquashName(row.ProductName);
                    if (productName.Length < 4) continue;
                    var score = NameScore(squashedName, productName);
                    if (score >= 0.62) scored.Add((row, score));
                }
                scored.Sort((left, right) => right.score.CompareTo(left.score));
                if (scored.Count > 0 && (scored.Count == 1 || scored[0].score - scored[1].score >= 0.12))
                {
                    var best = scored[0].score;
                    result.Add(Hit(item, scored.Where(pair => pair.score >= best - 0.02).Select(pair => pair.row).ToList(), "商品名(相似)"));
                    continue;
                }
                if (scored.Count > 1)
                {
                    result.Add(new ImageStockMatch(item, null, "未匹配", $"图片里的商品名有 {scored.Count} 个相似商品，分不出是哪一个：请给商品填好货架号后再识别，或在批量框里手工写「货架号 数量」"));
                    continue;
                }
            }

            // Items that reach this point are unmatched. With an empty product list the status
            // says products are not loaded.
            result.Add(new ImageStockMatch(item, null, rows.Count == 0 ? "未加载商品" : "未匹配", UnmatchedNote(item, rows.Count == 0)));
        }

        return result;
    }

    /// <summary>
    /// The hint depends on the case: products not loaded, no key read at all, or a key read but not
    /// found in the store.
    /// </summary>
    private static string UnmatchedNote(ImageStockItem item, bool noProducts)
    {
        if (noProducts) return "执行前请先点「加载商品」，否则这条写入时会找不到商品";
        if (NormalizeKey(item.ShelfNo).Length == 0)
            return "图片里没识别到编号，商品名也没匹配上：请先在门店商品里填好货架号，或手工补这一行";
        return "图片里的编号 / 商品名在该门店没有找到：先在商品里把货架号填成图片里的编号，识别就能自动对上";
    }

    /// <summary>
    /// Counts distinct non-empty shelf numbers, case-insensitively.
    /// </summary>
    private static int DistinctShelves(List<StockRow> rows) =>
        rows.Select(row => NormalizeKey(row.ShelfNo)).Where(shelf => shelf.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// hits[0] becomes the matched row, and more than one hit adds a note that all of them will be
    /// changed. Every caller passes a non-empty list.
    /// </summary>
    private static ImageStockMatch Hit(ImageStockItem item, List<StockRow> hits, string how)
    {
        var note = hits.Count > 1 ? $"这条命中 {hits.Count} 个商品（同货架号多规格），会一起修改" : "";
        return new ImageStockMatch(item, hits[0], how, note);
    }

    /// <summary>
    /// 按货架号对上的时候，图片里识别的名称如果和门店里这个货架号的商品名完全不像：
    /// 可能是图片把两行的货架号搅错了。只标成疑似、不换商品，留给人工核对。
    /// </summary>
    private static ImageStockMatch ShelfHit(ImageStockItem item, List<StockRow> hits)
    {
        // The downgrade needs both squashed names to have at least six characters, a NameScore of
        // 0.3 or less, and at most one shared CJK pair. The store row is still returned; only the
        // status and note change.
        var first = hits[0];
        var imageName = SquashName(item.Name);
        var shelfName = SquashName(first.ProductName);
        if (imageName.Length >= 6 && shelfName.Length >= 6 && NameScore(imageName, shelfName) <= 0.3 &&
            SharedBigrams(imageName, shelfName) <= 1)
        {
            var note = $"门店里 {first.ShelfNo} 的商品叫「{first.ProductName}」，和图片里认出的商品名不太像：请核对是不是同一个商品；不是的话请手工改成图片里的编号";
            if (hits.Count > 1) note += $"；这条命中 {hits.Count} 个商品（同货架号多规格），会一起修改";
            return new ImageStockMatch(item, first, "货架号(疑似)", note);
        }
        return Hit(item, hits, "货架号");
    }

    private static string AltNote(ImageStockItem item, string hit, string why, int hits)
    {
        // The note shows both readings and the store shelf that matched, and it adds the multi-row
        // warning when the shelf has more than one product.
        var note = $"图片识别成 {NormalizeCell(item.ShelfNo)}，换倍数复认识成 {NormalizeCell(item.ShelfAlt)}：按门店里的 {hit} 对上了（{why}）；执行前请核对";
        if (hits > 1) note += $"；这条命中 {hits} 个商品（同货架号多规格），会一起修改";
        return note;
    }

    /// <summary>两个字符串里共有的汉字二字组个数</summary>
    private static int SharedBigrams(string left, string right)
    {
        // Counts distinct CJK bigrams present in both strings. "可口可乐" vs "可乐饮料" share only "可乐",
        // giving 1.
        if (left.Length < 2 || right.Length < 2) return 0;
        var leftBigrams = new HashSet<string>();
        for (var index = 0; index + 1 < left.Length; index++)
            if (IsCjk(left[index]) && IsCjk(left[index + 1])) leftBigrams.Add(left.Substring(index, 2));

        var shared = 0;
        var counted = new HashSet<string>();
        for (var index = 0; index + 1 < right.Length; index++)
        {
            var bigram = right.Substring(index, 2);
            if (IsCjk(bigram[0]) && IsCjk(bigram[1]) && leftBigrams.Contains(bigram) && counted.Add(bigram)) shared++;
        }
        return shared;
    }

    /// <summary>
    /// One key can map to several rows, for example the same shelf with multiple specs. Empty keys
    /// are skipped.
    /// </summary>
    private static void Add(Dictionary<string, List<StockRow>> map, string key, StockRow row)
    {
        if (key.Length == 0) return;
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add(row);
    }

    /// <summary>
    /// Letters that OCR confuses with digits fold onto those digits. Both sides are folded before
    /// comparing, so "A-O1" and "A-01" both become "A-01", and a store shelf "B-12" folds to
    /// "8-12".
    /// </summary>
    private static string FoldShelf(string key)
    {
        var sb = new System.Text.StringBuilder(key.Length);
        foreach (var ch in key)
            sb.Append(char.ToUpperInvariant(ch) switch
            {
                'O' or 'Q' => '0',
                'I' or 'L' => '1',
                'Z' => '2',
                'S' => '5',
                'B' => '8',
                'G' => '6',
                var other => other
            });
        return sb.ToString();
    }

    /// <summary>图上读出的编号对不上门店货架号的时候，看是不是同一个编号被识别错了字母 / 数字</summary>
    private static (string hit, List<StockRow> hits, string why) FindSimilarShelf(
        string shelf, Dictionary<string, List<StockRow>> byShelf)
    {
        // Three levels are tried in order: equal after folding; one extra or missing character at
        // either end; or same length with one differing folded character. The first level with any
        // candidate decides, and more than one distinct candidate there gives empty results.
        // Reading "K2I5" against store "K215" matches at the first level.
        var folded = FoldShelf(shelf);
        var hits = new List<(string candidate, string why)>[]
        {
            [], [], []
        };
        foreach (var (key, _) in byShelf)
        {
            var foldedKey = FoldShelf(key);
            if (foldedKey == folded)
                hits[0].Add((key, "疑似形近字符（0/O、1/I 这类）认了偏差"));
            else if (shelf.Length == key.Length + 1 && FoldShelf(shelf[..^1]) == foldedKey)
                hits[1].Add((key, "疑似尾部多识别了一个字符"));
            else if (key.Length == shelf.Length + 1 && FoldShelf(key[..^1]) == folded)
                hits[1].Add((key, "疑似尾部少识别了一个字符"));
            else if (key.Length == shelf.Length + 1 && FoldShelf(key[1..]) == folded)
                hits[1].Add((key, "疑似开头少识别了一个字符"));
            else if (shelf.Length == key.Length + 1 && FoldShelf(shelf[1..]) == foldedKey)
                hits[1].Add((key, "疑似开头多识别了一个字符"));
            else if (shelf.Length == key.Length && DiffCount(folded, foldedKey) == 1)
                hits[2].Add((key, "疑似个别字符认错了（同长度只差一个字）"));
        }

        foreach (var level in hits)
        {
            var candidates = level.Select(candidate => candidate.candidate).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (candidates.Count == 0) continue;
            if (candidates.Count > 1) return ("", new List<StockRow>(), "");
            var hit = candidates[0];
            return (hit, byShelf[hit], level.First(candidate => string.Equals(candidate.candidate, hit, StringComparison.OrdinalIgnoreCase)).why);
        }

        return ("", new List<StockRow>(), "");
    }

    /// <summary>
    /// Counts the length difference plus mismatches at shared positions. FindSimilarShelf calls
    /// this only for strings of equal length.
    /// </summary>
    private static int DiffCount(string left, string right)
    {
        var count = Math.Abs(left.Length - right.Length);
        for (var index = 0; index < left.Length && index < right.Length; index++)
            if (left[index] != right[index]) count++;
        return count;
    }
    #endregion

    #region 调试与批量执行

    /// <summary>调试：把识别结果按行和列的拆法输出</summary>
    public static List<string> Describe(IReadOnlyList<OcrWord> words)
    {
        // Runs only the chunk and line steps: no header, Dead marking or columns. It prints each
        // line's top, tallest height and merged cells with their x ranges.
        var lines = new List<string>();
        var chunks = BuildChunks(words, out var height);
        if (chunks.Count == 0) return lines;

        GroupLines(chunks, height);
        foreach (var group in chunks.GroupBy(chunk => chunk.Line).OrderBy(pair => pair.Key))
        {
            var ordered = group.OrderBy(chunk => chunk.Left).ToList();
            lines.Add($"行 y={ordered[0].Top:0}　高={ordered.Max(chunk => chunk.Height):0}　" +
                      string.Join(" ┃ ", MergeCells(ordered, 1.1).Select(cell => $"[{cell.Text}] x={cell.Left:0}-{cell.Right:0}")));
        }
        return lines;
    }

    /// <summary>把识别结果转成批量写入用的文本行：「货架号 数量」（每行按当时操作类型写）</summary>
    public static List<string> BuildBatchLines(IEnumerable<(string? shelfNo, string? quantityText, string operationType)> rows, out List<string> bad)
    {
        // Signs in the quantity text are stripped, and the direction comes only from
        // operationType: "减少" → "A-01 -3", "设为" → "A-01 3 设", anything else → "A-01 +3". A row
        // with no shelf, or whose number does not parse, goes to bad under its shelf or a
        // placeholder.
        var lines = new List<string>();
        bad = [];
        foreach (var (shelfNo, quantityText, operationType) in rows)
        {
            var shelf = (shelfNo ?? "").Trim();
            if (shelf.Length == 0)
            {
                bad.Add("(没有货架号)");
                continue;
            }
            var trimmed = (quantityText ?? "").Trim().TrimStart('+', '-');
            if (trimmed.Length == 0 || !long.TryParse(trimmed, out var number))
            {
                bad.Add(shelf);
                continue;
            }
            lines.Add(operationType == "减少" ? $"{shelf} -{number}"
                     : operationType == "设为" ? $"{shelf} {number} 设"
                     : $"{shelf} +{number}");
        }
        return lines;
    }

    #endregion
}

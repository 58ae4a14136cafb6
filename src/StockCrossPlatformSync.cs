/*
 * Pairs each row of a source store's stock list with a row of a target store's list and builds a
 * preview of stock and on-sale status changes, without changing either list. BuildPreview indexes
 * both lists by normalized shelf number, walks source rows in order, and turns every skipped or
 * doubtful row into a StockSyncIssue. It records claimed target indexes so that no target row is
 * paired twice. StockSyncPreview derives its counts and display text from those pairs and issues.
 * PairScore and the Normalize helpers are public and can be called on their own.
 */
using System.Text;

namespace Norvetra;

/// <summary>
/// PlannedStock is the source stock when StockChange is set, otherwise the target's current stock.
/// MatchNote records whether the shelf number alone or the shelf number plus spec picked the
/// target.
/// </summary>
public sealed record StockSyncPair(
    StockRow Source,
    StockRow Target,
    long PlannedStock,
    bool StockChange,
    bool StatusChange,
    bool PlannedOnSale,
    string MatchNote)
{
    public bool HasChange => StockChange || StatusChange;
}

/// <summary>
/// SourceRows and TargetRows are the sizes of the input lists, not counts of matched rows.
/// </summary>
public sealed record StockSyncPreview(
    List<StockSyncPair> Pairs,
    List<StockSyncIssue> Issues,
    int SourceRows,
    int TargetRows,
    bool SyncStock,
    bool SyncStatus)
{
    public int Matched => Pairs.Count;
    public int StockChanges => Pairs.Count(pair => pair.StockChange);
    public int StatusChanges => Pairs.Count(pair => pair.StatusChange);
    public int ChangedPairs => Pairs.Count(pair => pair.HasChange);
    public int Unchanged => Pairs.Count(pair => !pair.HasChange);
    /// <summary>
    /// These totals sum each issue's Count. BuildPreview always passes 1, so each total equals the
    /// number of issues of that kind. The two unknown-status kinds have no total here, and their
    /// rows still appear in Pairs.
    /// </summary>
    public int MissingShelf => Issues.Where(issue => issue.Kind == StockSyncIssueKind.SourceMissingShelf).Sum(issue => issue.Count);
    public int TargetMissing => Issues.Where(issue => issue.Kind == StockSyncIssueKind.TargetMissing).Sum(issue => issue.Count);
    public int Ambiguous => Issues.Where(issue => issue.Kind == StockSyncIssueKind.Ambiguous).Sum(issue => issue.Count);
    public int TargetOnly => Issues.Where(issue => issue.Kind == StockSyncIssueKind.TargetOnly).Sum(issue => issue.Count);

    /// <summary>
    /// Example: target stock 5 with planned stock 8 gives "5 → 8"; with no change it gives just
    /// "5".
    /// </summary>
    public string StockText(StockSyncPair pair) =>
        pair.StockChange
            ? $"{pair.Target.Stock} → {pair.PlannedStock}"
            : pair.Target.Stock.ToString();

    public string StatusText(StockSyncPair pair)
    {
        // With no status change the target's raw status text is shown. Otherwise a fixed arrow
        // text is shown, and PlannedOnSale picks its direction.
        if (!pair.StatusChange) return pair.Target.Status;
        return pair.PlannedOnSale ? "已下架 → 在售" : "在售 → 已下架";
    }
}

public static class StockCrossPlatformSync
{
    /// <summary>
    /// The order of checks decides mixed text: off-sale words win over sold-out and on-sale words,
    /// and sold-out words win over on-sale words. Null or blank input gives Unknown.
    /// </summary>
    public static StockStatusKind ClassifyStatus(string status)
    {
        string text = (status ?? "").Trim();
        if (text.Length == 0) return StockStatusKind.Unknown;
        if (text.Contains("下架", StringComparison.Ordinal) || text.Contains("停售", StringComparison.Ordinal) || text.Contains("停用", StringComparison.Ordinal))
        {
            return StockStatusKind.OffSale;
        }
        if (text.Contains("售罄", StringComparison.Ordinal) || text.Contains("缺货", StringComparison.Ordinal))
        {
            return StockStatusKind.SoldOut;
        }
        if (text.Contains("在售", StringComparison.Ordinal) || text.Contains("上架", StringComparison.Ordinal) || text.Contains("售卖中", StringComparison.Ordinal))
        {
            return StockStatusKind.OnSale;
        }

        return StockStatusKind.Unknown;
    }

    /// <summary>
    /// Produces the key for shelf matching. It drops all whitespace, folds full-width ASCII to
    /// half-width and upper-cases, so " ａ-１ 2" becomes "A-12". An empty result means the row has no
    /// usable shelf.
    /// </summary>
    public static string NormalizeShelf(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var builder = new StringBuilder(value.Length);
        foreach (char ch in value.Trim())
        {
            if (char.IsWhiteSpace(ch) || ch == '　') continue;
            char normalized = ToHalfWidth(ch);
            builder.Append(char.ToUpperInvariant(normalized));
        }
        return builder.ToString();
    }

    public static string NormalizeSpec(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var builder = new StringBuilder(value.Length);
        foreach (char ch in value.Trim())
        {
            if (char.IsWhiteSpace(ch) || ch == '　') continue;
            char normalized = ToHalfWidth(ch);
            // This check runs after folding, so full-width brackets and commas are dropped as
            // well. Multiplication signs become 'x', which is then upper-cased, so "10 × 20" and
            // "10*20" both give "10X20".
            if (normalized is '(' or ')' or ',' or '-' or '/' or '[' or '\\' or ']' or '_' or '{' or '}' or '、' or '，') continue;
            if (normalized is '*' or '×' or '＊')
            {
                normalized = 'x';
            }
            builder.Append(char.ToUpperInvariant(normalized));
        }
        return builder.ToString();
    }

    public static string NormalizeStoreName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var builder = new StringBuilder(value.Length);
        foreach (char ch in value.Trim())
        {
            if (char.IsWhiteSpace(ch) || ch == '　') continue;
            // This filter sees the raw character before folding, which is why full-width
            // parentheses are listed on their own.
            if (ch is '-' or '_' or '(' or ')' or '（' or '）' or '·' or '•') continue;
            builder.Append(char.ToUpperInvariant(ToHalfWidth(ch)));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Adds 100 for equal trimmed phones and 20 for equal trimmed notes, both compared
    /// case-insensitively. It adds 60 for equal normalized names, or else 15 when one name contains
    /// the other and both have at least two characters. The most it can give is 180. Example: same
    /// phone, names "AB-Shop" and "AB Shop" gives 160.
    /// </summary>
    public static int PairScore(Store left, Store right)
    {
        int score = 0;
        if (!string.IsNullOrWhiteSpace(left.Phone) && string.Equals(left.Phone.Trim(), right.Phone.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            score += 100;
        }

        string leftName = NormalizeStoreName(left.Name);
        string rightName = NormalizeStoreName(right.Name);
        if (leftName.Length > 0 && leftName == rightName)
        {
            score += 60;
        }
        else if (leftName.Length >= 2 && rightName.Length >= 2)
        {
            if (leftName.Contains(rightName, StringComparison.Ordinal) || rightName.Contains(leftName, StringComparison.Ordinal))
            {
                score += 15;
            }
        }

        if (!string.IsNullOrWhiteSpace(left.Note) && string.Equals(left.Note.Trim(), right.Note.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            score += 20;
        }

        return score;
    }

    public static StockSyncPreview BuildPreview(IReadOnlyList<StockRow> sourceRows, IReadOnlyList<StockRow> targetRows, bool syncStock, bool syncStatus)
    {
        var issues = new List<StockSyncIssue>();
        var pairs = new List<StockSyncPair>();
        // Each entry keeps its original index, because usedTargets identifies target rows by
        // position. Rows whose shelf key is empty are left out of both dictionaries.
        var targetByShelf = targetRows
            .Select((row, index) => (Row: row, Index: index, Key: NormalizeShelf(row.ShelfNo)))
            .Where(item => item.Key.Length > 0)
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        // Source groups are used only to count source rows sharing a shelf and to detect
        // target-only shelves.
        var sourceByShelf = sourceRows
            .Select((row, index) => (Row: row, Index: index, Key: NormalizeShelf(row.ShelfNo)))
            .Where(item => item.Key.Length > 0)
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        var usedTargets = new HashSet<int>();

        foreach (var source in sourceRows)
        {
            string shelf = NormalizeShelf(source.ShelfNo);
            if (shelf.Length == 0)
            {
                issues.Add(new StockSyncIssue(source.ShelfNo, source.ProductName, StockSyncIssueKind.SourceMissingShelf, "主门店商品没有货架号，已跳过", 1));
                continue;
            }

            if (!targetByShelf.TryGetValue(shelf, out var targets))
            {
                issues.Add(new StockSyncIssue(source.ShelfNo, source.ProductName, StockSyncIssueKind.TargetMissing, "目标门店没有同货架号商品，已跳过", 1));
                continue;
            }

            // This lookup cannot fail, because the shelf is non-empty and came from this same
            // source list.
            var sourcesForShelf = sourceByShelf[shelf];
            var availableTargets = targets.Where(item => !usedTargets.Contains(item.Index)).ToList();
            StockRow? target = null;
            int selectedIndex = -1;
            bool matched = false;
            string matchNote = "货架号";

            // A direct match needs exactly one source row and one target row on the shelf, with
            // that target not yet claimed.
            if (sourcesForShelf.Count == 1 && targets.Count == 1 && availableTargets.Count == 1)
            {
                target = availableTargets[0].Row;
                selectedIndex = availableTargets[0].Index;
                matched = true;
            }
            else
            {
                // Falls back to a spec match among unclaimed targets. Example: targets with specs
                // "500ML" and "1L" and a source spec "500 ml" match the first. A blank source
                // spec, no match, or several matches leads to Ambiguous.
                string spec = NormalizeSpec(source.Spec);
                if (spec.Length > 0)
                {
                    var specMatches = availableTargets.Where(item => NormalizeSpec(item.Row.Spec) == spec).ToList();
                    if (specMatches.Count == 1)
                    {
                        target = specMatches[0].Row;
                        selectedIndex = specMatches[0].Index;
                        matched = true;
                        matchNote = "货架号+规格";
                    }
                }
            }

            if (!matched || target is null)
            {
                issues.Add(new StockSyncIssue(source.ShelfNo, source.ProductName, StockSyncIssueKind.Ambiguous, "同一货架号下有多个规格，规格也无法唯一对应，已跳过", 1));
                continue;
            }

            // Claiming the index stops a later source row on the same shelf from picking this
            // target.
            usedTargets.Add(selectedIndex);
            // When syncStock is false, stock is never flagged and the planned stock stays at the
            // target's value.
            bool stockChange = syncStock && source.Stock != target.Stock;
            long plannedStock = stockChange ? source.Stock : target.Stock;
            bool statusChange = false;
            bool plannedOnSale = false;

            // An unknown status skips only the status part, and the pair is still added. The
            // source is checked first, so a row gets at most one unknown-status issue.
            if (syncStatus)
            {
                var sourceStatus = ClassifyStatus(source.Status);
                var targetStatus = ClassifyStatus(target.Status);
                if (sourceStatus == StockStatusKind.Unknown)
                {
                    issues.Add(new StockSyncIssue(source.ShelfNo, source.ProductName, StockSyncIssueKind.SourceStatusUnknown, "主门店售卖状态无法识别，只同步库存", 1));
                }
                else if (targetStatus == StockStatusKind.Unknown)
                {
                    issues.Add(new StockSyncIssue(source.ShelfNo, source.ProductName, StockSyncIssueKind.TargetStatusUnknown, "目标门店售卖状态无法识别，只同步库存", 1));
                }
                else
                {
                    // Only OffSale counts as off sale, so SoldOut counts as on sale. Example:
                    // source SoldOut with target OffSale gives a status change with PlannedOnSale
                    // true.
                    bool sourceOnSale = sourceStatus != StockStatusKind.OffSale;
                    bool targetOnSale = targetStatus != StockStatusKind.OffSale;
                    statusChange = sourceOnSale != targetOnSale;
                    plannedOnSale = sourceOnSale;
                }
            }

            pairs.Add(new StockSyncPair(source, target, plannedStock, stockChange, statusChange, plannedOnSale, matchNote));
        }

        // Every target row whose shelf key no source row has is reported. Unclaimed targets on a
        // shared shelf are not reported, and neither are targets with a blank shelf.
        foreach (var item in targetByShelf.Values)
        {
            if (sourceByShelf.ContainsKey(NormalizeShelf(item[0].Row.ShelfNo))) continue;
            foreach (var target in item)
            {
                issues.Add(new StockSyncIssue(target.Row.ShelfNo, target.Row.ProductName, StockSyncIssueKind.TargetOnly, "目标门店独有商品，未改动", 1));
            }
        }

        return new StockSyncPreview(pairs, issues, sourceRows.Count, targetRows.Count, syncStock, syncStatus);
    }

    /// <summary>
    /// Maps U+FF01 to U+FF5E onto U+0021 to U+007E by subtracting 0xFEE0, so '１' (U+FF11) becomes
    /// '1' (U+0031). Any other character is returned unchanged.
    /// </summary>
    private static char ToHalfWidth(char ch)
    {
        if (ch >= '！' && ch <= '～')
        {
            return (char)(ch - 0xFEE0);
        }
        return ch;
    }
}

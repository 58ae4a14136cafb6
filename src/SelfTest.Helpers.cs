/*
 * Supplies shared fixtures for the self-test cases. It builds OCR words one at a time or by
 * parsing a pipe-delimited sample sheet, and builds card lists and product records. It calls
 * MainWindow's static methods through reflection and returns their out parameters to the caller.
 * It also polls a condition until a timeout. When a reflected method cannot be found, the wrappers
 * return -1, empty collections or a marker string instead of throwing, so a case can report the
 * missing method as a failure.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Norvetra;

public static partial class SelfTest
{
    private sealed record CaseResult(string Group, string Name, bool Passed, string Detail);

    /// <summary>
    /// Width and height default to 40 by 20 when a test only cares about text and position.
    /// </summary>
    private static OcrWord Word(string text, double x, double y, double width = 40, double height = 20)
    {
        return new OcrWord(text, x, y, width, height);
    }

    private static List<OcrWord> RealSheetWords()
    {
        var words = new List<OcrWord>();
        foreach (var line in RealSheetOcr.Split('\n'))
        {
            // A line is kept only if it splits into exactly five fields (text, x, y, width,
            // height) and all four numbers parse. For example, "Total|10|20.5|40|18" becomes
            // OcrWord("Total", 10, 20.5, 40, 18). Any other line is skipped silently.
            // InvariantCulture keeps "20.5" parsing the same on every system locale.
            var parts = line.Trim().Split('|');
            if (parts.Length == 5
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
                && double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
                && double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height))
            {
                words.Add(new OcrWord(parts[0], x, y, width, height));
            }
        }

        return words;
    }

    private static List<string>? ConvertStockCsvOf(IEnumerable<string> lines, out int skipped, out int withStore)
    {
        var method = typeof(MainWindow).GetMethod("ConvertStockCsv", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (method is null)
        {
            // -1 cannot come from a real count, so callers can tell that the method was not found.
            skipped = -1;
            withStore = -1;
            return new List<string>();
        }

        // Reflection writes out-parameter results back into this array, so the counts must be read
        // from arguments[1] and arguments[2] after Invoke. The zeros only fill those slots.
        object?[] arguments = { lines, 0, 0 };
        var result = (List<string>?)method.Invoke(null, arguments);
        skipped = (int)arguments[1]!;
        withStore = (int)arguments[2]!;
        return result;
    }

    private static Dictionary<string, List<string>>? ParseMultiStoreBatchOf(string text, out List<string> bad)
    {
        var method = typeof(MainWindow).GetMethod("ParseMultiStoreBatch", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (method is null)
        {
            bad = new List<string>();
            return new Dictionary<string, List<string>>();
        }

        // The null fills the out slot. If the method leaves it null, bad falls back to an empty
        // list.
        object?[] arguments = { text, null };
        var result = (Dictionary<string, List<string>>?)method.Invoke(null, arguments);
        bad = (List<string>?)arguments[1] ?? new List<string>();
        return result;
    }

    private static long NextStockOf(long current, long amount, int mode)
    {
        // Unlike the two wrappers above, this lookup uses NonPublic.
        var method = typeof(MainWindow).GetMethod("NextStock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        return method is null ? -1 : (long)method.Invoke(null, new object[] { current, amount, mode })!;
    }

    private static string CleanNoteOf(string note)
    {
        var method = typeof(MainWindow).GetMethod("CleanOwnerNote", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        return method is null ? "<缺少方法>" : (string)method.Invoke(null, new object[] { note })!;
    }

    internal static List<DdzCard> Combo(params (int rank, int suit)[] cards)
    {
        return cards.Select(item => new DdzCard(item.rank, item.suit)).ToList();
    }

    /// <summary>
    /// Polls every 20 ms on the monotonic TickCount64 clock. An exception from the condition is
    /// logged and counted as not yet true. One last check runs after the deadline, so a zero or
    /// negative timeout still evaluates the condition exactly once.
    /// </summary>
    internal static bool WaitFor(Func<bool> condition, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            try
            {
                if (condition()) return true;
            }
            catch (Exception ignored)
            {
                AppLog.WriteIgnored(ignored);
            }

            Thread.Sleep(20);
        }

        try
        {
            return condition();
        }
        catch (Exception ignored)
        {
            AppLog.WriteIgnored(ignored);
            return false;
        }
    }

    internal static Product MakeProduct(string store, string name, string spec, string updatedAt)
    {
        // Name comes before store in the constructor. Every other field gets a fixed literal or an
        // empty string.
        return new Product(name, store, "9.9", "10", "上架",
            updatedAt, "美团", "", spec, "", "", "", "", "", "", "", "");
    }
}

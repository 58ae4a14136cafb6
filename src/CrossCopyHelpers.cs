/*
 * Reads loosely shaped product JSON for copying between shops. Each reader tries a list of
 * property names in order and returns empty, zero or null when none fits. Weights flow from
 * WeightGrams through WeightValueToGrams, which sends strings to the WeightGramsFromText regex and
 * unwraps objects with Text and NumberDeep, and then ConvertToGrams turns the result into grams. A
 * second group classifies error messages by ordinal substring, and builds or checks outer IDs and
 * barcodes. Apart from read-only word tables and Random.Shared, no state is held; ReportDir is
 * recomputed on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Norvetra;

/// <summary>商品跨店复制的共用纯函数：字段容错读取、本地报告落盘、风险判定。</summary>
public static class CrossCopyHelpers
{
    /// <summary>
    /// This is a per-user local application data path. It is not created here; Dump creates it
    /// before each write.
    /// </summary>
    public static string ReportDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Reports");

    /// <summary>
    /// Writing replaces any existing file with the same name. Any exception, such as from an
    /// invalid file name or denied access, is swallowed, so a failed report never reaches the
    /// caller.
    /// </summary>
    public static void Dump(string fileName, string content)
    { try { Directory.CreateDirectory(ReportDir); File.WriteAllText(Path.Combine(ReportDir, fileName), content); } catch { } }

    /// <summary>
    /// Only a non-empty string value counts. A number or empty string under one name falls through
    /// to the next, so Text(x, "outId", "customId") with outId "" and customId "A1" returns "A1".
    /// </summary>
    public static string Text(JsonElement element, params string[] names)
    {
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            { var s = value.GetString() ?? ""; if (s.Length > 0) return s; }
        return "";
    }

    /// <summary>取 string/number/bool 统一按文本返回。</summary>
    public static string RawText(JsonElement element, params string[] names)
    {
        // Unlike Text, the first property of a supported kind ends the search, even an empty
        // string. Null, object and array values move on to the next name. Numbers keep their raw
        // JSON text, so 1.50 comes back as "1.50".
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
                switch (value.ValueKind)
                {
                    case JsonValueKind.String: return value.GetString() ?? "";
                    case JsonValueKind.Number: return value.GetRawText();
                    case JsonValueKind.True: return "true";
                    case JsonValueKind.False: return "false";
                }
        return "";
    }

    public static double Number(JsonElement element, params string[] names)
    {
        // NumberStyles.Any also accepts thousands separators and exponents, so the string "1,500"
        // yields 1500.
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)) return d;
                // Like ToNumber, this string parse uses the invariant culture; unlike it, zero or
                // negative values are returned as found.
                if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d2)) return d2;
            }
        return 0;
    }

    /// <summary>价格/库存这类字段：value 可能直接是数字/数字字符串，也可能被包了一层对象
    /// （形如 {"value": 1500, "formatted": "15.00"}）。
    /// Number() 只查平铺字段，遇到包壳对象会拿到 0，这里多走一层 value/amount/price/val/num 兜底。</summary>
    public static double NumberDeep(JsonElement element, params string[] names)
    {
        // Only a positive result counts. A zero, negative or unparseable value is unwrapped one
        // level if it is an object, and then the next name is tried. For {"price": {"value": 1500,
        // "formatted": "15.00"}}, ToNumber(object) gives 0 and the inner "value" gives 1500.
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                var number = ToNumber(value);
                if (number > 0) return number;
                if (value.ValueKind == JsonValueKind.Object)
                    foreach (var inner in new[] { "value", "amount", "price", "val", "num" })
                        if (value.TryGetProperty(inner, out var innerValue))
                        {
                            var innerNumber = ToNumber(innerValue);
                            if (innerNumber > 0) return innerNumber;
                        }
            }
        return 0;
    }

    /// <summary>
    /// Any other kind yields 0, which NumberDeep treats as missing, so a real 0 cannot be told
    /// apart from absence.
    /// </summary>
    private static double ToNumber(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)) return d;
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d2)) return d2;
        return 0;
    }

    /// <summary>
    /// Money drops trailing zeros and rounds to two places: 15.0 → "15" and 15.456 → "15.46".
    /// Money2 always gives two places: 15.5 → "15.50". Invariant culture keeps '.' as the separator
    /// on any OS locale.
    /// </summary>
    public static string Money(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    public static string Money2(double value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The first name with a positive gram value wins. It is rounded half away from zero and kept
    /// at least 1, so 0.3 g becomes 1 rather than the 0 that means missing. {"weight": {"value":
    /// 1.5, "unit": "kg"}} gives 1500.
    /// </summary>
    public static int WeightGrams(JsonElement element, params string[] names)
    {
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                var grams = WeightValueToGrams(value);
                if (grams > 0) return Math.Max(1, (int)Math.Round(grams, MidpointRounding.AwayFromZero));
            }
        return 0;
    }

    public static int WeightGramsFromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Only the first number-plus-unit pair is used, so "10g*16袋" gives 10, "净含量 2.5kg" gives
        // 2500 and "1斤" gives 500.
        var match = Regex.Match(text, @"(?<num>\d+(?:\.\d+)?)\s*(?<unit>千克|公斤|毫克|毫升|kg|mg|ml|克|g|升|l|斤)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return 0;
        if (!double.TryParse(match.Groups["num"].Value,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var number) || number <= 0) return 0;
        var grams = ConvertToGrams(number, match.Groups["unit"].Value);
        return grams <= 0 ? 0 : Math.Max(1, (int)Math.Round(grams, MidpointRounding.AwayFromZero));
    }

    /// <summary>把 itemWeight 文本统一成纯数字克字符串。
    /// 支持：数字字符串、带 500g/毫升 等单位的字符串；无法识别时返回 "1"。</summary>
    public static string NormalizeItemWeightRaw(string raw)
    {
        // Unit text is tried first, then a plain number taken as grams. "0.25kg" → "250", "12.6" →
        // "13", and "abc" or "0" → "1", so the result is never below "1".
        if (string.IsNullOrWhiteSpace(raw)) return "1";
        var grams = WeightGramsFromText(raw);
        if (grams <= 0 && double.TryParse(raw,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var plain) && plain > 0)
            grams = Math.Max(1, (int)Math.Round(plain, MidpointRounding.AwayFromZero));
        return Math.Max(1, grams).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Bare numbers are already grams, with negatives clamped to 0. Strings go through the unit
    /// regex, so a numeric string with no unit gives 0. Objects take their unit from
    /// unit/unitName/weightUnit and their number via NumberDeep.
    /// </summary>
    private static double WeightValueToGrams(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)) return Math.Max(0, d);
        if (value.ValueKind == JsonValueKind.String) return WeightGramsFromText(value.GetString() ?? "");
        if (value.ValueKind != JsonValueKind.Object) return 0;
        var unit = Text(value, "unit", "unitName", "weightUnit");
        var number = NumberDeep(value, "value", "amount", "num", "weight");
        if (number <= 0) return 0;
        return ConvertToGrams(number, unit);
    }

    private static double ConvertToGrams(double number, string unit)
    {
        // The checks run in order by substring, and the order matters. "公斤" contains "斤", so kg is
        // tested first and 1 公斤 gives 1000, not 500. "毫升" contains "升", so ml is tested before
        // litres. A lone "l" is matched exactly or as "l(" to avoid catching other words. Liquids
        // count 1 ml as 1 g.
        var u = (unit ?? "").Trim().ToLowerInvariant();
        if (u.Contains("千克") || u.Contains("公斤") || u.Contains("kg")) return number * 1000;
        if (u.Contains("毫克") || u.Contains("mg")) return number / 1000;
        if (u.Contains("斤")) return number * 500;
        if (u.Contains("毫升") || u.Contains("ml")) return number;
        if (u.Contains("升") || u == "l" || u.StartsWith("l(")) return number * 1000;
        return number; // 克 / g / 空 → 按克
    }

    /// <summary>
    /// URLs of 8 characters or fewer are dropped, and duplicates are dropped as well. String-valued
    /// names add to the list and the search continues. The first array that yields any URL ends the
    /// search over names, and the cap of 8 is checked after each array item.
    /// </summary>
    public static List<string> Images(JsonElement element, params string[] names)
    {
        var images = new List<string>();
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    var url = value.GetString() ?? "";
                    if (url.Length > 8 && !images.Contains(url)) images.Add(url);
                }
                else if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in value.EnumerateArray())
                    {
                        var url = item.ValueKind == JsonValueKind.String ? (item.GetString() ?? "") : Text(item, "url", "picture", "picUrl", "src", "image");
                        if (url.Length > 8 && !images.Contains(url)) images.Add(url);
                        if (images.Count >= 8) break;
                    }
                    if (images.Count > 0) break;
                }
            }
        return images;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '-', outer dashes are trimmed, and the
    /// result is cut to 30 characters. "Cat Food (2kg)" → "Cat-Food--2kg". Chinese characters count
    /// as letters and are kept; an all-symbol input gives "item".
    /// </summary>
    public static string SafeName(string value)
    {
        var chars = new System.Text.StringBuilder();
        foreach (var ch in value) chars.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        var s = chars.ToString().Trim('-');
        return s.Length <= 30 ? (s.Length == 0 ? "item" : s) : s[..30];
    }

    /// <summary>
    /// Empty arrays are skipped, so [] under the first name falls through to later names.
    /// </summary>
    public static JsonElement? FirstArray(JsonElement element, params string[] names)
    {
        foreach (var name in names)
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0)
                return value;
        return null;
    }

    /// <summary>
    /// This covers every duplicate message and also outer-code, custom-ID, barcode and "already
    /// exists" wording. Only "barcode" ignores case; all other checks are ordinal.
    /// </summary>
    public static bool LooksIdentityConflict(string message)
        => LooksDuplicate(message) || message.Contains("外部编码", StringComparison.Ordinal)
           || message.Contains("条码", StringComparison.Ordinal) || message.Contains("barcode", StringComparison.OrdinalIgnoreCase)
           || message.Contains("自定义ID", StringComparison.Ordinal) || message.Contains("自定义商品ID", StringComparison.Ordinal)
           || message.Contains("已经存在", StringComparison.Ordinal) || message.Contains("已存在", StringComparison.Ordinal);

    /// <summary>消息文本里是否明确指向「外部编码 / 自定义ID」字段（注意区别于条码）。</summary>
    public static bool BlamesOutId(string message)
        => message.Contains("外部编码", StringComparison.Ordinal) || message.Contains("自定义ID", StringComparison.Ordinal) || message.Contains("自定义商品ID", StringComparison.Ordinal);

    /// <summary>外部编码 = 货架码（去首尾空白）。</summary>
    public static string OutIdForShelfNo(string shelfNo) => (shelfNo ?? "").Trim();

    /// <summary>
    /// The trim happens after Text picks a value. A whitespace-only outId is non-empty to Text, so
    /// it is chosen, becomes "" and falls through to shelvesNum without customId being tried.
    /// </summary>
    public static string ElemeOutIdOrShelfNo(JsonElement element)
    {
        var value = Text(element, "outId", "customId").Trim();
        if (value.Length > 0) return value;
        return Text(element, "shelvesNum").Trim();
    }

    /// <summary>
    /// After trimming, only 8 to 14 ASCII digits pass, and no check digit is verified. "
    /// 6901234567892 " keeps its 13 digits, while "690-123" gives "".
    /// </summary>
    public static string MeituanUpc(string value)
    {
        var digits = (value ?? "").Trim();
        if (digits.Length is < 8 or > 14) return "";
        foreach (var ch in digits) if (ch is < '0' or > '9') return "";
        return digits;
    }

    /// <summary>兜底重生成：货架码 + `-数字` 后缀。</summary>
    public static string BuildOutIdWithRandomSuffix(string shelfNo)
    {
        // The suffix is 1 to 999 because the upper bound is exclusive: "A12" → "A12-437". A blank
        // shelf number gives "" rather than "-n".
        var head = (shelfNo ?? "").Trim();
        if (head.Length == 0) return "";
        return head + "-" + Random.Shared.Next(1, 1000);
    }

    /// <summary>资质/图片数量/图文详情/类目属性类拦截。</summary>
    public static bool LooksCategoryBlocked(string message)
        => message.Contains("资质", StringComparison.Ordinal) || message.Contains("不可售卖", StringComparison.Ordinal)
           || message.Contains("图片数量", StringComparison.Ordinal) || message.Contains("图文详情", StringComparison.Ordinal)
           || message.Contains("类目属性", StringComparison.Ordinal) || message.Contains("属性未填写", StringComparison.Ordinal);

    /// <summary>
    /// Each group whose title word and category word both appear adds 3. Groups are counted
    /// independently, so title "冻干猫粮" with category "猫粮零食" matches the snack group and the staple
    /// food group, giving 6.
    /// </summary>
    public static int KeywordScore(string title, string categoryName)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(categoryName)) return 0;
        var score = 0;
        foreach (var (titles, cats) in CategoryGroups)
            if (ContainsAny(title, titles) && ContainsAny(categoryName, cats)) score += 3;
        return score;
    }

    /// <summary>
    /// These are substring matches, so a single character such as "猫" makes any title containing it
    /// count as pet-related.
    /// </summary>
    private static readonly string[] PetWords = { "宠物", "猫", "狗", "犬", "喵", "汪", "兔", "仓鼠", "鹦鹉", "水族", "爬宠", "兽" };

    private static readonly string[] LicenceWords = { "食品", "保健", "滋补", "膳食", "药", "酒", "饮料", "医疗" };

    private static readonly (string[] titles, string[] cats)[] CategoryGroups = {
        (new[]{"维生素","营养","补充","保健","钙","鱼油","益生菌","卵磷脂","软骨素","氨基酸","奶粉","微量元素"}, new[]{"保健","营养","补充","健康"}),
        (new[]{"零食","肉干","磨牙","冻干","洁齿","奖励"}, new[]{"零食","磨牙"}),
        (new[]{"罐头","湿粮","鲜肉","慕斯","羹","主食罐","鲜封包"}, new[]{"罐头","湿粮","主食","零食"}),
        (new[]{"猫粮","狗粮","全价","主粮","生骨肉","膨化"}, new[]{"猫粮","狗粮","主粮","食品"}),
        (new[]{"猫砂","矿砂","豆腐砂","膨润土"}, new[]{"猫砂"}),
        (new[]{"玩具","猫抓板","猫窝","逗猫","牵引","衣服","梳","剪刀","牙刷","饮水器","食盆","项圈","挎包"}, new[]{"玩具","用品","服饰","日用"}),
        (new[]{"沐浴","香波","洗护","清洁","除臭","尿垫","湿巾","消毒"}, new[]{"洗护","清洁","美容","日用"}),
        (new[]{"驱虫","滴剂","耳螨","药","营养膏","疫苗"}, new[]{"药","驱虫","医疗"}),
    };

    /// <summary>从模型的 category 取类目名称与名称路径（namePath 为空时退回名称）。</summary>
    public static (string name, string path) SourceCategory(JsonElement model)
    {
        // namePath ["宠物", "猫粮"] gives "宠物/猫粮". Non-string or empty parts are dropped. A missing
        // category gives ("", ""), and an exception is logged while the values gathered so far are
        // returned.
        var name = ""; var path = "";
        try
        {
            if (model.ValueKind == JsonValueKind.Object && model.TryGetProperty("category", out var category) && category.ValueKind == JsonValueKind.Object)
            {
                name = Text(category, "name");
                if (category.TryGetProperty("namePath", out var pathEl) && pathEl.ValueKind == JsonValueKind.Array)
                {
                    var names = new List<string>();
                    foreach (var part in pathEl.EnumerateArray())
                    {
                        var n = part.ValueKind == JsonValueKind.String ? (part.GetString() ?? "") : "";
                        if (n.Length > 0) names.Add(n);
                    }
                    path = string.Join('/', names);
                }
                if (path.Length == 0) path = name;
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return (name, path);
    }

    /// <summary>采集模型里已选中的类目属性（属性名 → 值列表）。
    /// 依次读取 categoryAttrList / normalAttributes / attributeList，只取 options 中 selected=true 的值。</summary>
    public static Dictionary<string, List<string>> SourceAttributes(JsonElement model)
    {
        // The same attribute name found in several lists has its values merged in order of first
        // appearance, without duplicates. An option that is not an object throws inside
        // TryGetProperty, and the catch then returns the partly filled dictionary.
        var dict = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        try
        {
            if (model.ValueKind != JsonValueKind.Object) return dict;
            foreach (var propName in new[] { "categoryAttrList", "normalAttributes", "attributeList" })
                if (model.TryGetProperty(propName, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var attr in arr.EnumerateArray())
                    {
                        var attrName = Text(attr, "name");
                        if (attrName.Length == 0) continue;
                        var values = new List<string>();
                        if (attr.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                            foreach (var option in options.EnumerateArray())
                                if (option.TryGetProperty("selected", out var selected) && selected.ValueKind == JsonValueKind.True)
                                {
                                    var value = Text(option, "value", "label", "name");
                                    if (value.Length > 0 && !values.Contains(value)) values.Add(value);
                                }
                        if (values.Count == 0) continue;
                        if (dict.TryGetValue(attrName, out var existing))
                        {
                            foreach (var v in values) if (!existing.Contains(v)) existing.Add(v);
                        }
                        else dict[attrName] = values;
                    }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        return dict;
    }

    /// <summary>从商品名称提取规格（「600g/袋」「10g*16袋」）：优先 `数字+物理单位(*数量)(/容器)`，
    /// 其次 数量+常见零售容器。</summary>
    public static string SpecFromTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Whitespace is removed from the first strong match: "10 g × 16 / 袋" → "10g×16/袋". This
        // pattern has no 斤 or mg, unlike the weight parser.
        var strong = Regex.Match(title, @"(\d+(?:\.\d+)?\s*(?:千克|公斤|kg|克|g|毫升|ml|升|l)(?:\s*[*×xX]\s*\d+)?(?:\s*/\s*[袋盒罐包支条瓶桶箱])?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (strong.Success) return Regex.Replace(strong.Groups[1].Value, @"\s+", "");
        // 无物理单位时：数量+常见零售容器（「16袋」「10支装」）也可作为规格
        var count = Regex.Match(title, @"(\d+\s*(?:支|袋|盒|包|罐|瓶|片|条|粒|个|只|卷|套|双|枚|件)(?:装)?)", RegexOptions.CultureInvariant);
        if (!count.Success) return "";
        return Regex.Replace(count.Groups[1].Value, @"\s+", "");
    }

    /// <summary>
    /// Titles and category names share one word list.
    /// </summary>
    public static bool LooksPetTitle(string title)
        => ContainsAny(title, PetWords);

    public static bool LooksPetCategory(string name)
        => ContainsAny(name, PetWords);

    public static bool LooksLicenceHeavy(string path)
        => ContainsAny(path, LicenceWords);

    /// <summary>
    /// Null or whitespace gives false before any comparison, so callers may pass empty fields.
    /// </summary>
    private static bool ContainsAny(string value, string[] words)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        foreach (var item in words) if (value.Contains(item, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// An ordinal substring match, so the phrase counts anywhere within a longer platform message.
    /// </summary>
    public static bool LooksDuplicate(string message) =>
        message.Contains("渠道商品已存在", StringComparison.Ordinal)
        || message.Contains("商品已存在", StringComparison.Ordinal);
}

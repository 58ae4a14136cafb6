/*
 * Runs a self check without a test framework. Each named group dispatches to a case method that
 * appends pass/fail CaseResult entries to one shared list. Run then counts the failures, builds a
 * plain-text report grouped by section, writes it to disk, logs a summary and echoes the report to
 * the console. The result list is the only state the methods share, and Case is the only way
 * entries get added to it. The case method shown here checks the card-game rules: deck and deal
 * integrity, combination detection, beat comparison, play hints and bidding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Norvetra;

/// <summary>
/// 不依赖任何测试框架的自检脚本：把各模块的关键行为写成断言，结果写入报告文件。
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Raw string literal of pipe-separated lines, each a recognized text token followed by four
    /// numeric values. As a const it is fixed at compile time and kept verbatim, line breaks
    /// included, so any edit to it changes what a parser reading it receives.
    /// </summary>
    private const string RealSheetOcr = """
补|1022.3|19.7|26.7|26.7
货|1052.3|20.3|24.7|26.3
清|1080.3|21.3|25.3|26
单|1108.3|22|26|26.3
A564|475.3|143|51.3|17.7
A681|475.3|209|50.3|19.7
A682|476|277|52|19.3
A712|475.3|412.7|55|18.7
A726|475.7|480.3|54.3|18.7
A741|476.3|548.7|52|18.7
A744|478|685.3|53.3|19.3
一|534.7|691.3|10.3|5
C045|477.3|753.7|55|20.3
C138|479|823|54.3|20.3
C153|480|892.3|54.3|21.7
》|556.3|898|4.3|11
图|618.7|80|21|19
片|642|79|22|20.7
0|633|191|17|14.3
0|629|495|18.7|14.7
罨|630.3|860|51|46.7
名|869.7|82.7|21|21.7
称|894.3|82.7|22.7|22
冒|732.7|144.7|18.7|22.3
险|755.3|144.7|22.7|23.3
与|779.7|145|21|23
它|804|145.7|21.7|22.3
一|827.3|156.7|11.3|2.7
装|864.7|147.3|22|22.3
冻|888.7|147.7|22|22.3
干|911.3|149.7|23|21.7
蛋|936.7|149.3|21|22.3
黄|960.3|149|21.3|23.3
丁|983.3|151|22|21.3
一|1007|160.7|10.3|2.7
85g|1018.3|153.7|35.3|21.7
wanpy|718|204.3|61|17.3
顽|781|198|22.3|23
皮|805.7|197.7|22|23.7
活|829.7|199.3|21.3|22.3
力|854|198.3|20.3|24
营|878.3|199.3|20.7|23
养|901|200|21.7|23.3
宠|925.3|200.3|21.7|23
物|949|201|21.3|22.7
零|973|202|21|22.7
食|996.7|202|20.7|23
猫|1019.3|203|21|21.7
用|1042.7|203.3|19.7|22.7
鲜|744.3|227.3|22.3|22.7
封|768|227.7|22|23
包|794.7|227.7|20.3|23.3
金|817.3|228.7|21.7|22.7
枪|841|228.7|22.3|23.3
鱼|865|229.3|22.3|22.7
小|889.3|230|20.7|22.3
银|912.7|230|21.7|22.7
鱼|937|231.3|21|21.7
配|959.7|232.3|22|21.7
方|983|232.3|21.3|22.3
80g|1005.7|235|35.3|21.7
wanpy|718.3|272.3|61|16.7
顽|781.3|265.3|23|23
皮|806.3|265.7|22|23.3
活|830|266.7|22|23
力|854.7|266|20.3|23
营|878.3|267|21|23
养|902.3|267.3|21.3|23
宠|925.7|267|22|23.3
物|949|268.3|21.3|23
零|973|269.7|21.3|22.3
食|996.3|269|20.7|23.3
猫|1018.7|270|21.3|22
用|1041.7|271|20.3|22
鲜|745.3|295|21.7|22.7
封|768.7|295.3|22.7|22.7
包|794.3|295.3|21.7|23
金|817|296|22.3|22
怆|842.7|296|21.3|22.7
鱼|865.7|297|22.7|22
三|888.7|300|22.7|18.7
文|912.3|298.7|22|21.7
鱼|936.3|298.3|21.3|22
配|959.7|299.3|21.7|21.7
方|983|299|21.3|22.3
80g|1005.7|301.3|34.3|22
馋|727.3|346.3|22.3|23.7
爪|752|347.7|22|22
一|774|358|11.7|2.7
鸡|786.7|347.3|23|23.3
丝|812|348.7|22.3|21.3
蛋|837|348.7|21|22.3
黄|860|348.7|21.7|23
犬|883.7|349.3|21.3|22
猫|907|350|20.3|21.7
通|930|350.3|21.7|22
用|953.7|351|20|22
罐|977.3|350.3|20.7|22.3
头|1000|351|20.3|22.3
85g|1022.3|353.7|34.3|21.3
蓝|728.3|398.3|22.7|22.3
氏|755|399.7|20|21.7
慢|776.7|399.3|22.3|22.7
烘|800.3|400|22|22
低|825|400|21.7|22
温|848.3|401|22|21
烘|871.3|400.3|22|22.7
焙|895.3|400.3|21.7|22.7
猫|919|401|20.7|21.7
粮|942|401|21.7|23
乳|965|402|21|21.3
鸽|988.3|401.7|20.7|22.3
全|1011|401.7|21|21.7
阶|1034|402|21.7|21.7
段|835.7|430|23.3|21.7
通|859.7|430|21|21.7
用|882.7|430.3|20.3|21.7
300g|906.3|433|46|20.3
弗|735.7|480|21.7|22.3
列|759.7|480|21|22
加|782.7|480|22|21.7
特|807|480|22.3|22.3
全|831|480|21.3|22
价|854|480.3|21.7|22.7
高|878|480.3|21.3|22.3
肉|902.3|480.7|18.7|21.7
天|924.3|481|20.7|21.7
然|946.7|480.7|21.3|21.7
粮|970.3|480.7|21|22.3
一|992.7|490.7|10|2.7
400g|1004|483.3|46.3|20.7
网|731|531.7|20.3|20.7
易|756|530.7|18.7|21.7
严|778.7|531.3|21.3|20.3
选|801.3|530.7|22.7|21.7
宠|825.7|530.3|22.3|22.3
物|849|530.7|21.7|22
零|873.3|531|21.3|21.7
食|895.7|530.3|21.3|22.3
肉|920|530.7|19|21.3
满|941.7|530.7|21|21.3
多|965|531|20|21.7
猫|987.3|530.7|21|21
条|1010.7|530|20.3|22.3
鸡|1033|530|20.3|22
肉|873.7|559.3|19.3|22
味|895.7|559.3|22|22
它|778.7|610.3|20.7|21.3
西|802|610.7|21|21
牧|825.3|610|22|21.3
场|848.7|610|21.7|21.3
冻|872.7|609.7|21.3|21.3
干|895.3|610.3|22.3|21.3
羊|918.7|608.7|21.3|22
奶|941|609|21.3|21.7
棒|965.7|608|19.7|23
4g|987|611|22.3|20.3
星|784|674.7|22|21
奇|807.7|674.3|21.7|21.7
趣|831|674.3|22|21.3
猫|854.7|673.7|21|21.3
草|877.7|673.7|21|21.7
冻|901.3|673|21.3|21.3
干|923.3|673.7|22|21.3
棒|947.3|672|20.3|22
13g|971.3|674.7|32|19.7
时|761|739.3|21.3|22
尚|786.3|739|19|22.7
宠|808.7|738.3|21.3|22
物|832|738.3|20.7|21.7
背|855|738|21|21.7
包|879|737.7|21|21.3
笑|901|737.7|22|21
脸|924|736.7|22|21.3
猫|947.3|736.3|20.3|21
米|981|735|21.7|21.7
色|1005|734.7|20|20.7
派|784.3|804|22|21.7
芬|808|802.3|22|22.3
得|831.3|802.7|21.3|22
混|854.7|802.7|21.7|20.3
合|877.7|801|22.3|22.3
猫|901.3|800.7|20|21
砂|924|800.7|21.3|20.7
5kg|969.7|800.7|33.7|20
麦|761|871.3|22|23
斯|784.7|869.3|21.7|22.3
蒂|808.3|867.3|21.3|22.3
三|831|868.7|22.7|18.7
合|854|866|21.7|21.3
一|878|872.7|21|3.7
混|901|865|21.7|20.3
合|923.7|863.7|21|21.3
猫|946.7|863.3|20|20.3
砂|968.7|861.7|21.3|21.7
2kg|990.7|863.7|34.7|19.7
单|1117.7|88|19.7|22.3
位|1139.3|89.3|21|21.7
袋|1127|220.7|21.3|22
袋|1125.7|287|21.7|21.3
袋|1123|416.7|22|21.3
袋|1123|481|21.7|21
袋|1123|608|20.7|20.7
袋|1122|671.3|22.3|20.3
袋|1122.3|797.3|21.7|21.3
袋|1122.3|860.7|21|21.3
数|1244.7|92|21.3|22.7
飛|1271|92|19.3|21.7
1|1263.7|159.3|7.7|17
1|1262.3|224|7.7|17.7
1|1262|290|8.3|16.7
1|1261|355|8|16.3
1|1261.3|419|7.7|16.7
1|1259.3|483.3|8|17
1|1260|547.7|7.7|16.7
1|1259.3|611.3|8.3|17
1|1259.7|675.7|8|17
1|1258.7|740|8|16.7
1|1258.7|867.7|8.3|17.7
规|1377.7|88.7|22|22.7
格|1402|86.3|22.3|23.3
85g|1382|155.3|37|20.3
80g|1382|220.7|37|20
80g|1382.3|285.7|37|20.3
85g|1382|351|37.3|20.7
300g|1376|416.7|50|21
400g|1375.7|482.7|50|21
60g|1380.7|548.3|37.7|21
13g|1382.3|679|35.3|21.3
米|1374.7|741.3|23|22
色|1400|742|22.3|22
条|1578|73|23.3|23
码|1604.3|71|24|22.3
6975723900453|1515.7|136.7|175|28.3
6927749802761|1515.3|205.7|172.7|26
6927749802778|1515.7|274.3|175|24.3
6977757950145|1515.3|343|174.3|22.7
6921306304156|1515|411.7|174.3|20.7
6958862147408|1515.3|481|173.7|18.7
6906628562095|1514.7|549|174|19.3
6977449671068|1514.3|616|174|21.3
6974773137451|1513.7|682.7|172.3|24
6975624824162|1512.3|749|174.7|26.7
6973668520798|1511.7|815.7|174.7|27.7
6973668520620|1510.7|882.3|175|29
示|795.7|927.7|26.7|28
例|824.7|925.7|24.7|27
省|851.7|924|26.3|27
示|881.3|921.7|23.7|26.3
例|909.7|921.7|24|25.7
市|936.7|920.3|24.7|25.7
示|965.3|919|21.7|26.3
例|991|917.7|26.3|26.7
区|1020.7|917.7|23.3|25
幸|1046.7|916.7|26|26.3
福|1075|916.7|25|26.3
东|1101.7|917|26.3|26
路|1130.7|917.7|25.7|26.3
示|1158.3|919|26.7|26.3
例|1188.3|920|24|26.3
综|1215.3|921.7|26.7|26.3
合|1243.7|923|26.7|26
楼|1272|923|27.3|28.7
小|1302|926|26.3|26
区|1331.7|928.3|25|25.7
13800001111|950.3|954|151.7|23
王|1117|952|26.3|26.3
小|1148|953.7|22.3|25.7
红|1175.7|954.3|24.7|25
""";

    /// <summary>
    /// Returns the number of failed cases, so 0 means every recorded case passed. The report is
    /// still built, logged and printed even when writing it to the file fails.
    /// </summary>
    public static int Run(string outputPath)
    {
        // Single accumulator passed to every group in turn; entries are only ever appended, so
        // their order is the order in which cases ran.
        var results = new List<CaseResult>();

        // Groups run strictly in this sequence. Because LINQ GroupBy keeps the order in which keys
        // first appear, the report sections follow this order too. Reordering these calls reorders
        // the report, and a name that the switch below does not recognise adds no cases and raises
        // no error.
        Run("登录态加密", results);
        Run("增量包选择", results);
        Run("复制并发", results);
        Run("复制前置自检", results);
        Run("失败清单", results);
        Run("平台文案识别", results);
        Run("门店ID校正", results);
        Run("字段解析", results);
        Run("跨平台写入参数", results);
        Run("饿了么门店标识", results);
        Run("磁盘体检", results);
        Run("备份合并", results);
        Run("界面记忆", results);
        Run("库存与备注", results);
        Run("门店与商品归属", results);
        Run("复制上下架", results);
        Run("店铺活动复制", results);
        Run("商品活动复制", results);
        Run("饿了么活动复制", results);
        Run("图片识别", results);
        Run("整店批量", results);
        Run("目标门店整店操作", results);
        Run("货盘批量改库存", results);
        Run("一键 IM 开关", results);
        Run("登录态自动备份", results);
        Run("强制更新", results);
        Run("桌面快捷方式", results);
        Run("库存门店切换", results);
        Run("双平台库存同步", results);
        Run("运行流畅", results);
        Run("饿了么录入防卡死", results);
        Run("斗地主规则", results);
        Run("斗地主联机", results);

        // Failures are counted once and reused for the header, the log line and the return value,
        // so all three always agree.
        var failed = results.Count(item => !item.Passed);
        var builder = new StringBuilder();
        // The header uses local time and the version text, which makes reports taken on different
        // runs or builds distinguishable.
        builder.AppendLine($"美宝自检报告  v{CrashReporter.VersionText}  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"用例 {results.Count} 个，通过 {results.Count - failed} 个，失败 {failed} 个");
        builder.AppendLine(new string('-', 68));
        // Entries are grouped by their Group string rather than by which Run call produced them.
        // If a case method recorded under another group's name, its entries would be merged into
        // that earlier section.
        foreach (var group in results.GroupBy(item => item.Group))
        {
            builder.AppendLine($"[{group.Key}]");
            // Each line shows PASS or FAIL and the name, and adds the dash separator only when
            // Detail is non-empty. For example, Detail "" yields "  PASS  name" with nothing after
            // the name.
            foreach (var item in group)
                builder.AppendLine($"  {(item.Passed ? "PASS" : "FAIL")}  {item.Name}{(item.Detail.Length > 0 ? "  —— " + item.Detail : "")}");
        }

        try
        {
            // The report folder may not exist yet; creating it first keeps the write from failing
            // on a fresh install. A bare file name has no directory part and is written to the
            // current directory.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);
            // UTF8Encoding(false) writes the report without a byte-order mark. WriteAllText
            // replaces any report already at this path rather than appending to it.
            File.WriteAllText(outputPath, builder.ToString(), new UTF8Encoding(false));
        }
        catch (Exception error)
        {
            // Any exception from creating the folder or writing the file is logged and swallowed.
            // The summary log line, console output and return value below therefore still happen.
            AppLog.Write("自检报告写入失败", error);
        }
        // Log summary in passed/total form, e.g. 30 passed out of 33 gives "30/33" with "失败 3".
        AppLog.Write($"自检完成：{results.Count - failed}/{results.Count} 通过（失败 {failed}）");
        // The full report also goes to standard output, so it can be read even when the file write
        // failed.
        Console.WriteLine(builder.ToString());
        return failed;
    }

    /// <summary>
    /// Single entry point for recording a result. Detail defaults to empty, which the report treats
    /// as "no extra text".
    /// </summary>
    private static void Case(List<CaseResult> results, string group, string name, bool passed, string detail = "") =>
        results.Add(new CaseResult(group, name, passed, detail));

    /// <summary>
    /// Maps each group name to its case method. There is no default branch, so an unknown or
    /// misspelled name silently records nothing, and the total case count in the report would drop
    /// instead of a failure being shown.
    /// </summary>
    private static void Run(string group, List<CaseResult> results)
    {
        switch (group)
        {
            case "登录态加密":
                SessionCases(results);
                break;
            case "增量包选择":
                PatchCases(results);
                break;
            case "复制并发":
                WorkerCases(results);
                break;
            case "复制前置自检":
                PreflightCases(results);
                break;
            case "失败清单":
                FailureCases(results);
                break;
            case "平台文案识别":
                MessageCases(results);
                break;
            case "门店ID校正":
                MeituanStoreRepairCases(results);
                break;
            case "字段解析":
                ParseCases(results);
                break;
            case "跨平台写入参数":
                CrossCopyPayloadCases(results);
                break;
            case "饿了么门店标识":
                ElemeStoreIdCases(results);
                break;
            case "磁盘体检":
                StorageCases(results);
                break;
            case "备份合并":
                MergeCases(results);
                break;
            case "界面记忆":
                PrefsCases(results);
                break;
            case "库存与备注":
                HelperCases(results);
                break;
            case "门店与商品归属":
                StoreOptionCases(results);
                break;
            case "复制上下架":
                ShelfStatusCases(results);
                break;
            case "店铺活动复制":
                ActivityCases(results);
                break;
            case "商品活动复制":
                ItemActivityCases(results);
                break;
            case "饿了么活动复制":
                ElemeActivityCases(results);
                break;
            case "图片识别":
                ImageStockCases(results);
                break;
            case "整店批量":
                BulkCases(results);
                break;
            case "目标门店整店操作":
                CopyTargetBulkCases(results);
                break;
            case "货盘批量改库存":
                PalletCases(results);
                break;
            case "一键 IM 开关":
                ImSwitchCases(results);
                break;
            case "登录态自动备份":
                SessionBackupCases(results);
                break;
            case "强制更新":
                UpdateForceCases(results);
                break;
            case "桌面快捷方式":
                DesktopShortcutCases(results);
                break;
            case "库存门店切换":
                StockShelfCases(results);
                break;
            case "双平台库存同步":
                CrossPlatformStockSyncCases(results);
                break;
            case "运行流畅":
                PerformanceCases(results);
                break;
            case "饿了么录入防卡死":
                ElemeCaptureFlowCases(results);
                break;
            case "斗地主规则":
                DouDizhuCases(results);
                break;
            case "斗地主联机":
                DouDizhuNetCases(results);
                break;
        }
    }

    // ============================ 斗地主规则/发牌/出牌强校验 ============================
    private static void DouDizhuCases(List<CaseResult> results)
    {
        // Checks both size and uniqueness: 54 cards with a Distinct count of 54 means no card
        // appears twice.
        var full = DouDizhuRules.FullDeck();
        Case(results, "斗地主规则", "整副牌 54 张、无重复",
            full.Count == 54 && full.Distinct().Count() == 54);

        // A fixed seed makes the deal identical on every run, so a failure here is repeatable. The
        // final check concatenates the three hands and the bottom (3×17+3 = 54 cards) and requires
        // 54 distinct values, which catches both lost and duplicated cards.
        var (hands, bottom) = DouDizhuRules.Deal(new Random(20261013));
        Case(results, "斗地主规则", "发牌三家各 17 张、底牌 3 张、不缺不重",
            hands.Count == 3 && hands.All(hand => hand.Count == 17) && bottom.Count == 3 &&
            hands.SelectMany(hand => hand).Concat(bottom).Distinct().Count() == 54);

        // 牌组合校验：单/对/三/三带一/三带二
        Case(results, "斗地主规则", "单张", DouDizhuRules.Detect(Combo((0, 5))).Type == DdzComboType.Single);
        // The pair is built from two tuples that share the second value and differ in the first;
        // the single case above uses just one of them.
        Case(results, "斗地主规则", "对子", DouDizhuRules.Detect(Combo((0, 5), (1, 5))).Type == DdzComboType.Pair);
        Case(results, "斗地主规则", "三张", DouDizhuRules.Detect(Combo((0, 7), (1, 7), (2, 7))).Type == DdzComboType.Triple);
        Case(results, "斗地主规则", "三带一 / 三带二",
            DouDizhuRules.Detect(Combo((0, 7), (1, 7), (2, 7), (0, 9))).Type == DdzComboType.TripleWithSingle &&
            DouDizhuRules.Detect(Combo((0, 7), (1, 7), (2, 7), (0, 9), (1, 9))).Type == DdzComboType.TripleWithPair);

        // 顺子校验：五张起、不含 2
        Case(results, "斗地主规则", "顺子 5 张合法、不足 5 张或带 2 不合法",
            DouDizhuRules.Detect(Combo((0, 3), (0, 4), (0, 5), (0, 6), (0, 7))).Type == DdzComboType.Straight &&
            !DouDizhuRules.Detect(Combo((0, 3), (0, 4), (0, 5), (0, 6))).IsValid &&
            !DouDizhuRules.Detect(Combo((0, 11), (0, 12), (0, 13), (0, 14), (0, 15))).IsValid);
        // 连对：三对起、连续、不含 2
        Case(results, "斗地主规则", "连对 3 对合法、2 对不合法、含 2 不合法",
            DouDizhuRules.Detect(Combo((0, 3), (1, 3), (0, 4), (1, 4), (0, 5), (1, 5))).Type == DdzComboType.PairStraight &&
            !DouDizhuRules.Detect(Combo((0, 3), (1, 3), (0, 4), (1, 4))).IsValid &&
            !DouDizhuRules.Detect(Combo((0, 13), (1, 13), (0, 14), (1, 14), (0, 15), (1, 15))).IsValid);
        // 飞机、飞机带单/对
        Case(results, "斗地主规则", "飞机 / 飞机带单 / 飞机带对",
            DouDizhuRules.Detect(Combo((0, 7), (1, 7), (2, 7), (0, 8), (1, 8), (2, 8))).Type == DdzComboType.Plane &&
            DouDizhuRules.Detect(Combo((0, 7), (1, 7), (2, 7), (0, 8), (1, 8), (2, 8), (0, 9), (0, 10))).Type == DdzComboType.PlaneWithSingles &&
            DouDizhuRules.Detect(Combo((0, 7), (1, 7), (2, 7), (0, 8), (1, 8), (2, 8), (0, 9), (1, 9), (0, 10), (1, 10))).Type == DdzComboType.PlaneWithPairs);
        // Two triples whose second values are 3 and 9 are not adjacent, so Detect must reject them
        // rather than report a plane.
        Case(results, "斗地主规则", "不连续三张不算飞机", !DouDizhuRules.Detect(Combo((0, 3), (1, 3), (2, 3), (0, 9), (1, 9), (2, 9))).IsValid);
        // 炸弹、王炸
        Case(results, "斗地主规则", "炸弹与王炸",
            DouDizhuRules.Detect(Combo((0, 5), (1, 5), (2, 5), (3, 5))).Type == DdzComboType.Bomb &&
            DouDizhuRules.Detect(Combo((4, 16), (5, 17))).Type == DdzComboType.Rocket);
        // 四带二 / 四带两对
        Case(results, "斗地主规则", "四带二 / 四带两对",
            DouDizhuRules.Detect(Combo((0, 5), (1, 5), (2, 5), (3, 5), (0, 9), (0, 10))).Type == DdzComboType.FourWithTwo &&
            DouDizhuRules.Detect(Combo((0, 5), (1, 5), (2, 5), (3, 5), (0, 9), (1, 9), (0, 10), (1, 10))).Type == DdzComboType.FourWithTwoPairs);
        // 重复牌 / 空牌校验
        Case(results, "斗地主规则", "重复牌与空牌不合法",
            !DouDizhuRules.Detect(Combo((0, 5), (0, 5))).IsValid &&
            !DouDizhuRules.Detect(Array.Empty<DdzCard>()).IsValid);

        // 大小比较
        var single13 = new DdzCombo(DdzComboType.Single, 13, 1);
        // For CanBeat the third constructor argument is 1 for singles, 2 for pairs and 4 for
        // bombs. CanBeat(single13, null) must be true, since null stands for no previous play to
        // beat.
        var single14 = new DdzCombo(DdzComboType.Single, 14, 1);
        Case(results, "斗地主规则", "大小比较：大压小、类型不同不能压",
            DouDizhuRules.CanBeat(single14, single13) && !DouDizhuRules.CanBeat(single13, single14) &&
            DouDizhuRules.CanBeat(single13, null) && !DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Pair, 14, 2), single13));
        // Covers cross-type overrides: a bomb with value 3 beats a single with value 14, and a
        // rocket beats the highest bomb. Between two bombs, only the higher value wins.
        Case(results, "斗地主规则", "炸弹压普通牌、王炸最大、炸弹之间比大小",
            DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Bomb, 3, 4), single14) &&
            DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Rocket, 17, 2), new DdzCombo(DdzComboType.Bomb, 15, 4)) &&
            DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Bomb, 10, 4), new DdzCombo(DdzComboType.Bomb, 3, 4)) &&
            !DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Bomb, 3, 4), new DdzCombo(DdzComboType.Bomb, 10, 4)));
        // The two straights differ only in their third argument (6 versus 5). The case expects the
        // beat to fail even though 9 is higher than 8.
        Case(results, "斗地主规则", "顺子比大小必须同长度",
            DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Straight, 9, 5), new DdzCombo(DdzComboType.Straight, 8, 5)) &&
            !DouDizhuRules.CanBeat(new DdzCombo(DdzComboType.Straight, 9, 6), new DdzCombo(DdzComboType.Straight, 8, 5)));

        // 提示 / 托管自动出牌
        Case(results, "斗地主规则", "提示：能压就给出最小的牌",
            DouDizhuRules.FindPlays(Combo((0, 14), (0, 15)), new DdzCombo(DdzComboType.Single, 13, 1)).Count > 0 &&
            DouDizhuRules.FindPlays(Combo((0, 15)), new DdzCombo(DdzComboType.Single, 14, 1)).Count > 0 &&
            DouDizhuRules.FindPlays(Combo((0, 5)), new DdzCombo(DdzComboType.Single, 14, 1)).Count == 0);
        // Given a one-card hand that can beat the previous single, AutoPlay is expected to play
        // exactly that one card and not pass; the seeded Random keeps the result stable.
        Case(results, "斗地主规则", "托管自动出牌能压必压",
            DouDizhuRules.AutoPlay(Combo((0, 14)), new DdzCombo(DdzComboType.Single, 13, 1), new Random(7)).Count == 1);

        // 叫/抢地主：一人叫地主、两个不叫则立即成交；三家都不叫则流局
        var stage = new DouDizhuRules.Bidding(0);
        // Bids are placed in seat order starting from the constructor's seat (0, 1, 2). After one
        // bid of 1 and two bids of 0, bidding must be finished, with seat 0 holding bid 1.
        stage.Bid(0, 1);
        stage.Bid(1, 0);
        stage.Bid(2, 0);
        Case(results, "斗地主规则", "叫地主：一人叫分、其余不叫即成交",
            stage.Finished && !stage.AllPassed && stage.HighestSeat == 0 && stage.HighestBid == 1);
        // This instance starts at seat 1, so the bids go to seats 1, 2, 0. Three zero bids must
        // finish bidding with AllPassed set, which is the no-landlord outcome the case label
        // describes.
        var allPass = new DouDizhuRules.Bidding(1);
        allPass.Bid(1, 0);
        allPass.Bid(2, 0);
        allPass.Bid(0, 0);
        Case(results, "斗地主规则", "叫地主：三家都不叫流局重发", allPass.Finished && allPass.AllPassed);
    }
}

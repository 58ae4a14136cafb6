/*
 * Holds one translated store activity as init-only values, plus a copy report that counts
 * succeeded, skipped and failed activities, with skip notes and failure details kept in separate
 * lists.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Norvetra;

// 门店活动翻译好的样子（一条）。
public sealed class ElemeStoreActivity
{
    public int ActivityType { get; init; }
    public int Status { get; init; }
    public string ActivityId { get; init; } = "";
    public string Name { get; init; } = "";
    public long StartTime { get; init; }
    public long EndTime { get; init; }
}

// 复制对账单：逐店复述成功 / 跳过 / 失败，商家有据可查。
public sealed class ElemeActivityCopyReport
{
    /// <summary>
    /// Total is set on its own and is not derived from the three counters.
    /// </summary>
    public int Total { get; set; }
    public int Succeeded { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public List<string> Notes { get; } = new();     // 跳过项
    public List<string> Failures { get; } = new();  // 失败项
}

/*
 * Tallies one copy run. Processed is recomputed on each read from the three counters and is kept
 * separate from Total; Failures can only be filled in place.
 */
namespace Norvetra;

// 跨门店标签复制的运行报告。
public sealed class CopyRunReport
{
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int Total { get; set; }
    /// <summary>已处理商品数（成功 + 失败 + 跳过）。</summary>
    public int Processed => Succeeded + Failed + Skipped;
    /// <summary>运行中止的原因；未中止时为空字符串。</summary>
    public string StopReason { get; set; } = "";
    public List<CopyItemOutcome> Failures { get; } = new();
}

/*
 * Result types for a copy run: a per-item progress record, a per-item failure record, and a
 * mutable tally of counts, stop reason, failures and note lines that the copy service fills while
 * its workers run.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace Norvetra;

public sealed record ElemeCopyProgress(int Index, int Total, string Name, string Status, string Message);
public sealed record ElemeCopyOutcome(string ItemId, string Name, string Status, string Message);

public sealed class ElemeCopyReport
{
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Sum of the three counters; it can stay below Total when a run stops early or a limit trims
    /// the list.
    /// </summary>
    public int Processed => Succeeded + Failed + Skipped;
    public string StopReason { get; set; } = "";
    /// <summary>失败详情清单。</summary>
    public List<ElemeCopyOutcome> Failures { get; } = new();
    /// <summary>操作足迹。</summary>
    public List<string> Notes { get; } = new();
    /// <summary>已写过 Notes 的去重键。</summary>
    public HashSet<string> NoteChanges { get; } = new(StringComparer.Ordinal);
}

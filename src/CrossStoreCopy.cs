/*
 * Records carry per-item progress and outcomes of a copy across stores, and CrossCopyReport holds
 * the running totals.
 */
using System.IO.Compression;

namespace Norvetra;

public sealed record CrossCopyProgress(int Index, int Total, string Name, string Status, string Message);

public sealed record CrossCopyOutcome(string SourceId, string Name, string Status, string Message);

public sealed class CrossCopyReport
{
    private readonly object noteGate = new();

    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Computed on each read, so it always matches the three counters.
    /// </summary>
    public int Processed => Succeeded + Failed + Skipped;
    public string StopReason { get; set; } = "";
    public List<CrossCopyOutcome> Failures { get; } = new();
    public List<string> Notes { get; } = new();
    public HashSet<string> NoteChanges { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The lock covers only NoteChanges; being a set, it keeps each note once.
    /// </summary>
    public void AddNoteOnce(string note)
    {
        lock (noteGate)
        {
            NoteChanges.Add(note);
        }
    }
}

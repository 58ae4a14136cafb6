namespace Norvetra;

/// <summary>
/// 库存对标执行结果的一行。字段沿用 <see cref="StockRow"/> 同一套语义，附带本次对标的「结果」（已同步 / 数量不一致 / 同步失败）。
/// </summary>
public sealed record StockResultRow(
    string SkuId,
    string ShelfNo,
    string ProductName,
    string Spec,
    long Before,
    long After,
    string Result,
    string Note,
    string ProductId = "");

/// <summary>
/// 「暂存退出」用到的整张库存表快照 —— 库存表行、上一次执行结果、饿了么的来源店信息、上一次执行的一致性判定。
/// </summary>
public sealed record StockStoreSnapshot(
    List<StockRow> Rows,
    List<StockResultRow> ResultRows,
    string ElemeSeller,
    string ElemeStore,
    DateTime? LoadedAt,
    List<(StockRow Row, long Actual, long Delta)> LastApplied);

/// <summary>
/// 库存模块的内存式「暂存」：按来源文件的 key 保存一份 <see cref="StockStoreSnapshot"/>。
/// 保存 / 取回都按 key 做大小写敏感的键值对查；库存模块只需要「暂存 → 取回」两个动作。
/// </summary>
public sealed class StockStoreShelf
{
    /// <summary>
    /// Keys compare by ordinal, so source-file keys differing only in letter case are stored as
    /// separate snapshots.
    /// </summary>
    private readonly Dictionary<string, StockStoreSnapshot> snapshots = new(StringComparer.Ordinal);

    /// <summary>目前共有几份暂存。</summary>
    public int Count => snapshots.Count;

    /// <summary>把 <paramref name="snapshot"/> 存到 <paramref name="key"/> 名下；同一份来源文件多次暂存会直接覆盖旧的。</summary>
    public void Save(string key, StockStoreSnapshot snapshot)
    {
        // An empty key is ignored, so saving under it stores nothing and Restore for it always
        // returns null; any other key overwrites the earlier snapshot for the same source file.
        if (key.Length > 0)
            snapshots[key] = snapshot;
    }

    /// <summary>按 <paramref name="key"/> 取回之前 <see cref="Save"/> 进去的快照；没有返回 null。</summary>
    public StockStoreSnapshot? Restore(string key) =>
        key.Length > 0 && snapshots.TryGetValue(key, out var snapshot) ? snapshot : null;
}

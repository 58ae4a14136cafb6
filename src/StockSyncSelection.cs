/*
 * Pairs two stores with a sync direction and sync flags, and derives the source store, the target
 * store and a direction label from that direction.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Norvetra;

public sealed record StockSyncSelection(
    Store MeituanStore,
    Store ElemeStore,
    StockSyncDirection Direction,
    bool SyncStock,
    bool SyncStatus)
{
    /// <summary>
    /// Any direction other than MeituanToEleme counts as the reverse, so the second store becomes
    /// the source.
    /// </summary>
    public Store SourceStore => Direction == StockSyncDirection.MeituanToEleme ? MeituanStore : ElemeStore;
    public Store TargetStore => Direction == StockSyncDirection.MeituanToEleme ? ElemeStore : MeituanStore;
    public string DirectionText => Direction == StockSyncDirection.MeituanToEleme ? "美团 → 饿了么" : "饿了么 → 美团";
}

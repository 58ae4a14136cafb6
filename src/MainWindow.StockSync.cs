/*
 * Refreshes the stock page's store list from the cloud. The button handler calls
 * SyncStockStoresAsync in manual mode, and one busy flag shared by every caller drops overlapping
 * requests. The result is read back from the store box after RefreshStockStoreBox rebuilds it, and
 * any error is logged and shown as a hint.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>库存页的门店同步。</summary>
public partial class MainWindow
{
    /// <summary>是否有门店同步正在进行。</summary>
    private bool stockSyncBusy;

    /// <summary>门店编号修复的结果。</summary>
    private enum MeituanStoreIdRepairStatus
    {
        NoIdentity,
        NoCandidate,
        Ambiguous,
        Unreachable,
        Conflict,
        Repaired,
    }

    /// <summary>手动刷新门店列表（走云端拉取）。</summary>
    private async void StockSyncStores_Click(object sender, RoutedEventArgs e)
    {
        await SyncStockStoresAsync(manual: true);
    }

    /// <summary>
    /// 从云端拉取门店并刷新库存页的门店列表。
    /// 手动刷新时显示进度并记日志；手动刷新后仍没有门店时，等一下再读一次。
    /// </summary>
    private async Task SyncStockStoresAsync(bool manual)
    {
        // 同一时间只跑一次。
        if (stockSyncBusy) { return; }
        // Set before the first await, so a second click on the UI thread during the sync sees the
        // flag and returns.
        stockSyncBusy = true;
        try
        {
            if (manual)
            {
                StockHint("正在从云端同步门店数据…");
                StockLog("手动刷新门店：正在从云端拉取门店列表…");
            }

            await LoadCloudStoresAsync(force: manual);

            if (stores.Count == 0 && manual)
            {
                // 等一下再读一次，避免新门店资料还没落下去。
                await Task.Delay(1200);
                // Only manual runs that still have no stores reach this point, and the second pull
                // is not forced, so a single extra try follows a wait of 1.2 s.
                await LoadCloudStoresAsync(force: false);
            }

            RefreshStockStoreBox();
            // Counts what the box shows rather than the raw store list, and a missing box counts
            // as zero.
            var count = StockStoreBox?.Items.Count ?? 0;
            if (count > 0)
            {
                StockHint($"门店已就绪：{count} 家" + (manual ? "（已从云端同步）" : ""));
                if (manual) { StockLog($"门店列表已刷新：{count} 家"); }
            }
            else
            {
                StockHint($"没有可显示的门店：{lastCloudPullNote}。请确认这台电脑登录的是同一个账号、网络正常；也可以到「全部门店」手动录入门店。");
                if (manual) { StockLog($"刷新后仍然没有门店：{lastCloudPullNote}"); }
            }
        }
        catch (Exception ex)
        {
            // Catching here keeps exceptions from escaping the async void click handler, and the
            // finally block clears the busy flag on every path.
            AppLog.Write("库存页同步门店失败", ex);
            StockHint($"同步门店失败：{ex.Message}");
        }
        finally { stockSyncBusy = false; }
    }
}

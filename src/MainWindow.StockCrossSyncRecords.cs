/*
 * Two private records hold the counts and error texts of a sync run, and one pending sale-status
 * change for a product SKU.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Norvetra;

public partial class MainWindow : Window
{
    private sealed record CrossSyncRunResult(
        int StockOk, int StockFailed, int StatusOk, int StatusFailed, int StatusSkipped, List<string> Errors)
    {
        /// <summary>
        /// Formats the five counts into one line of text; the Errors list is not part of it.
        /// </summary>
        public string Summary => $"库存成功 {StockOk}，失败 {StockFailed}；状态成功 {StatusOk}，失败 {StatusFailed}，跳过 {StatusSkipped}";
    }

    private sealed record CrossSyncStatusAction(string ProductId, string SkuId, bool OnSale, string Name);
}

/*
 * Exercises the stock page's store drop-down and logs each finding to a temp report file. It shows
 * the page, then compares the drop-down's item count with the stores list after adding a probe
 * store, after removing it, and after setting and then clearing a keyword that matches nothing.
 * Any exception is caught and written into the same report. Two plain data classes follow.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Norvetra
{
    public partial class MainWindow : Window
    {
        private async Task RunSelfTestAsync()
        {
            var report = new List<string>();
            // Each line rewrites %TEMP%\norvetra-selftest.txt, so the file holds the report so far.
            void Log(string line) => WriteTempReport(report, "norvetra-selftest.txt", line);
            try
            {
                ShowStockPage();
                await Task.Delay(1200); // 等门店加载
                Log($"本机门店数={stores.Count}，下拉项={StockStoreBox?.Items.Count ?? -1}，提示={StockHintText?.Text}");

                Log($"下拉与门店数一致 => {((StockStoreBox?.Items.Count ?? -1) == stores.Count ? "OK" : "异常")}");

                // 模拟：云端回来一家新门店，验证自动补齐
                var probe = new Store(0, "🧪测试门店-自动清理", "9000000001", "美团", "", "", "", "", "", "", "自动清理", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), null, false, "", "", "");
                stores.Add(probe);
                // The pause gives the page time to react before the items are counted. A count
                // equal to stores.Count is reported as OK.
                await Task.Delay(800);
                Log($"模拟云端新门店到达后：下拉项={StockStoreBox?.Items.Count ?? -1}（应比上面多 1）=> {((StockStoreBox?.Items.Count ?? -1) == stores.Count ? "自动补齐 OK" : "没有自动刷新，异常")}");

                // 清理
                stores.Remove(probe);
                await Task.Delay(800);
                Log($"移除后：下拉项={StockStoreBox?.Items.Count ?? -1}，门店数={stores.Count} => {((StockStoreBox?.Items.Count ?? -1) == stores.Count ? "OK" : "异常")}");

                // 筛选测试
                stockKeyword = "zzz没有这个门店zzz";
                // The filter is changed through the field and the box refreshed by hand. The
                // no-match result is only logged, not judged OK.
                RefreshStockStoreBox();
                Log($"筛选无命中：下拉项={StockStoreBox?.Items.Count ?? -1}，提示={StockHintText?.Text}");
                // Resetting the keyword to empty keeps the page from staying filtered after the
                // test.
                stockKeyword = "";
                RefreshStockStoreBox();
                Log($"清空筛选：下拉项={StockStoreBox?.Items.Count ?? -1}");

                Log("done");
            }
            catch (Exception ex)
            {
                // The full exception text is logged, so the method does not throw to its caller.
                Log("异常：" + ex);
            }
        }
        public class AppConfig
        {
            public string Url { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string SavedAt { get; set; }
            // 记住账号环节的偏好：true=本次已登录（下次静默换设备）/ false=刚重置设备（下次勾选"我已绑定"）
            public bool AccountLoggedIn { get; set; }
        }

        /// <summary>
        /// Public fields with no logic; ok stays false until set.
        /// </summary>
        public class Snap
        {
            public long today;
            public long sixMonth;
            public DateTime when;
            public bool ok;
        }
    }
}

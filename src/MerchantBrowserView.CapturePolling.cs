/*
 * Runs diagnostic probes inside the embedded merchant browser and polls one platform's page for
 * store details. ProbeRouteReport navigates to a route while ApiSniffer records traffic,
 * optionally clicks menus or a named element, and dumps the page's and each frame's resources. It
 * then calls the product list endpoint from inside the page and ranks the captured calls into a
 * text report. TryCaptureElemeAsync is called repeatedly: it counts empty script results,
 * re-navigates home at most twice, and merges any store fields it reads into the captured* fields.
 * Several logs and notices share the elemeNoticeAt timestamp as their throttle.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

public sealed partial class MerchantBrowserView : UserControl
{
    /// <summary>One route of ProbeAsync: its report is appended to the whole probe's report.</summary>
    private async Task RunProbeAsync(string route, int seconds, StringBuilder report)
        => report.Append(await ProbeRouteReport(route, seconds));

    /// <summary>
    /// Builds the report for one route over roughly `seconds` seconds of waiting, followed by the
    /// resource dump, the in-page list request and the call summaries.
    /// </summary>
    private async Task<string> ProbeRouteReport(string route, int seconds)
    {
        // Any platform value other than the one compared here falls back to the second base URL.
        var baseUrl = platform == "饿了么" ? "https://nr.ele.me/" : "https://shangoue.meituan.com/";
        // 路由里附带"@菜单名"时，采集中自动点击该菜单并接住接口
        string clickText = "";
        // Example: "product/list@导入商品" gives clickText "导入商品", route "product/list" and target
        // baseUrl + "#/product/list". A full http URL is used as is.
        int atAt = route.IndexOf('@');
        if (atAt >= 0)
        {
            clickText = route.Substring(atAt + 1);
            route = route.Substring(0, atAt);
        }
        var target = route.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? route : baseUrl + "#" + (route.StartsWith('/') ? route : "/" + route);
        // IsRecording is switched on but not switched off here, so recording continues after the
        // probe.
        ApiSniffer.IsRecording = true;
        // Calls are counted as the growth of TotalCount from this snapshot, not by clearing the
        // sniffer.
        int before = ApiSniffer.TotalCount;
        var report = new StringBuilder();
        report.AppendLine("probe=" + target);
        try { browser.CoreWebView2.Navigate(target); } catch (Exception ex) { report.AppendLine("navigate-fail=" + ex.Message); }
        string clicked = "-";
        for (int i = 0; i < seconds; i++)
        {
            await Task.Delay(1000);
            // 大约第 10 秒自动点一次菜单（真实用户会去点商品管理/商品列表）
            if (i == 10 && clicked == "-") clicked = await ClickMenuAsync("商品管理") ?? "-";
            // The second menu is tried only if the first click reported success. Its result, or
            // "-", is chained onto the first, as in "clicked... -> -".
            if (i == 18 && clicked.StartsWith("clicked", StringComparison.Ordinal))
            {
                var next = await ClickMenuAsync("商品列表");
                clicked += " -> " + (next ?? "-");
            }
            // 指定点击目标（如"导入商品"）
            if (clickText.Length > 0 && i == 24)
            {
                clicked += " click[" + clickText + "]=";
                // The top document is tried first. Each live frame in a snapshot of `frames` is
                // then tried until a result starts with "clicked", and a failing frame is skipped.
                string hit = browser.CoreWebView2 == null ? "no-core" : await ClickTextAsync(browser.CoreWebView2, clickText);
                foreach (var f in frames.ToArray())
                {
                    try { if (f.IsDestroyed() == 0 && !hit.StartsWith("clicked", StringComparison.Ordinal)) hit = await ClickTextAsync(f, clickText); }
                    catch { }
                }
                clicked += hit;
            }
        }
        report.AppendLine("click=" + clicked);
        report.AppendLine("calls=" + (ApiSniffer.TotalCount - before));
        try
        {
            // ExecuteScriptAsync returns the script's value JSON-encoded. The dump comes back as a
            // string, so it is deserialized once and then parsed as JSON. A missing core gives ""
            // and ends in resource-fail.
            var coreResult = browser.CoreWebView2 == null ? "" : await browser.CoreWebView2.ExecuteScriptAsync(ResourceDumpScript);
            using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(coreResult) ?? "");
            var root = doc.RootElement;
            if (root.TryGetProperty("scripts", out var scripts) && scripts.ValueKind == JsonValueKind.Array)
                foreach (var item in scripts.EnumerateArray()) report.AppendLine("script=" + item.GetString());
            if (root.TryGetProperty("js", out var jsList) && jsList.ValueKind == JsonValueKind.Array)
                foreach (var item in jsList.EnumerateArray()) report.AppendLine("js=" + item.GetString());
            if (root.TryGetProperty("buttons", out var buttons) && buttons.ValueKind == JsonValueKind.Array)
                report.AppendLine("buttons=" + string.Join('|', buttons.EnumerateArray().Select(item => item.GetString())));
            if (root.TryGetProperty("iframes", out var frameList) && frameList.ValueKind == JsonValueKind.Array)
                foreach (var item in frameList.EnumerateArray()) report.AppendLine("iframe=" + item.GetString());
            if (root.TryGetProperty("xlsx", out var xlsx) && xlsx.ValueKind == JsonValueKind.Array)
                foreach (var item in xlsx.EnumerateArray()) report.AppendLine("xlsx=" + item.GetString());
            if (root.TryGetProperty("href", out var href)) report.AppendLine("href=" + href.GetString());
        }
        catch (Exception ex) { report.AppendLine("resource-fail=" + ex.Message); }
        // frameIndex is incremented before the destroyed check, so labels keep the snapshot
        // position even when frames are skipped.
        int frameIndex = 0;
        var dumpedFrames = frames.ToArray();
        for (int idx = 0; idx < dumpedFrames.Length; idx++)
        {
            var frame = dumpedFrames[idx];
            frameIndex++;
            try
            {
                if (frame.IsDestroyed() != 0) continue;
                var frameResult = await frame.ExecuteScriptAsync(ResourceDumpScript);
                using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(frameResult) ?? "");
                var root = doc.RootElement;
                if (root.TryGetProperty("href", out var href)) report.AppendLine($"frame{frameIndex}.href=" + href.GetString());
                if (root.TryGetProperty("buttons", out var buttons) && buttons.ValueKind == JsonValueKind.Array)
                    report.AppendLine($"frame{frameIndex}.buttons=" + string.Join('|', buttons.EnumerateArray().Select(item => item.GetString())));
                if (root.TryGetProperty("js", out var jsList) && jsList.ValueKind == JsonValueKind.Array)
                    foreach (var item in jsList.EnumerateArray()) report.AppendLine($"frame{frameIndex}.js=" + item.GetString());
            }
            catch (Exception ex) { report.AppendLine($"frame{frameIndex}.fail=" + ex.Message); }
        }
        // 在商品管理页面内回放一次商品列表接口（带页面自己的签名/请求头）
        report.AppendLine("--- 回放测试（在页面内直接调用商品列表接口） ---");
        try
        {
            // With no store, an empty id is passed to the list body.
            var storeId = store?.Id ?? "";
            var replay = await RunPageFetchAsync(
                "/reuse/sc/product/retail/r/searchListPageNew?yodaReady=h5&csecplatform=4&csecversion=4.3.0",
                ProductCapture.BuildListBody(storeId, 1, 5), 30);
            // Only the first 240 characters of the response are logged.
            report.AppendLine($"replay len={replay.Length} head={replay[..Math.Min(240, replay.Length)]}");
        }
        catch (Exception ex) { report.AppendLine("replay-fail=" + ex.Message); }
        // The pause lets the sniffer record the in-page request before the calls are searched.
        await Task.Delay(3000);
        // Lists the last three matching calls and whether their URL carries an mtgsig parameter.
        foreach (var call in ApiSniffer.Calls.Where(call => call.Url.Contains("searchListPageNew", StringComparison.OrdinalIgnoreCase)).TakeLast(3))
            report.AppendLine($"回放记录：{call.Method} {call.UrlText} 签名={(call.Url.Contains("mtgsig", StringComparison.OrdinalIgnoreCase) ? "有" : "无")} 状态{call.StatusText} {call.SizeText}");
        report.AppendLine("--- 商品接口候选（按相似度） ---");
        foreach (var candidate in ApiSniffer.Detect(ApiSniffer.Calls))
            report.AppendLine($"{candidate.Score}\t{candidate.Items}条\t{candidate.Method} {candidate.Url}\t字段[{candidate.Fields}]\t样例[{candidate.Sample}]");
        report.AppendLine("--- 疑似商品相关接口 ---");
        // Duplicate method+URL pairs collapse to the call with the largest Size.
        foreach (var call in ApiSniffer.Calls.Where(IsProductUrl).GroupBy(call => call.Method + " " + call.UrlText).Select(group => group.OrderByDescending(call => call.Size).First()))
            report.AppendLine($"{call.Method} {call.UrlText}\t{call.SizeText}\t状态{call.StatusText}");
        return report.ToString();
    }
    private async Task TryCaptureElemeAsync()
    {
        try
        {
            var json = await RunElemeScriptAsync();
            if (string.IsNullOrWhiteSpace(json))
            {
                elemeEmptyRuns++;
                // A re-home needs a detected login, 8 consecutive empty runs, no captured name or
                // id, and no pending shop-page request. elemeRehomeRuns caps this at two
                // navigations.
                if (loginDetected && elemeEmptyRuns >= 8 && elemeRehomeRuns < 2 && string.IsNullOrWhiteSpace(capturedName) && string.IsNullOrWhiteSpace(capturedId) && !elemeShopPageRequested)
                {
                    // Resetting the counter means another 8 empty runs are needed before the next
                    // re-home.
                    elemeEmptyRuns = 0;
                    elemeRehomeRuns++;
                    AppLog.Write($"淘宝闪购零售录入：连续 8 次读不到页面数据，自动回到门店首页重新读取（第 {elemeRehomeRuns} 次）｜url={browser.Source}");
                    try { browser.CoreWebView2?.Navigate(merchantUrl); }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                    return;
                }
                // The 15-second throttle shares elemeNoticeAt with the login prompt and the other
                // notices, so any of them delays the rest.
                if (DateTime.Now - elemeNoticeAt > TimeSpan.FromSeconds(15))
                {
                    elemeNoticeAt = DateTime.Now;
                    AppLog.Write($"淘宝闪购零售录入诊断：页面脚本没有返回数据（已连续 {elemeEmptyRuns} 次）｜url={browser.Source}");
                }
                return;
            }
            // Any non-empty result breaks the empty-run streak, even when it later turns out to be
            // a login page.
            elemeEmptyRuns = 0;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("needLogin", out var needLogin) && needLogin.ValueKind == JsonValueKind.True)
            {
                if (DateTime.Now - elemeNoticeAt > TimeSpan.FromSeconds(15))
                {
                    elemeNoticeAt = DateTime.Now;
                    ReportProgress("请在窗口中登录淘宝闪购零售商家端（账号密码或手机验证码），登录成功后会自动读取门店资料。");
                }
                return;
            }
            if (root.TryGetProperty("picked", out var picked) && picked.ValueKind == JsonValueKind.Object)
            {
                var name = JsonText(picked, "name");
                var id = JsonText(picked, "id");
                var address = JsonText(picked, "address");
                var phone = JsonText(picked, "phone");
                var status = JsonText(picked, "status");
                var owner = JsonText(picked, "owner");
                // An id that is not 4–24 digits is dropped rather than stored.
                if (id.Length > 0 && !Regex.IsMatch(id, "^\\d{4,24}$")) id = "";
                capturedName = FirstNonEmpty(capturedName, name);
                // A strong id replaces the stored one only when that one is empty or marked weak,
                // and then marks it strong.
                if (id.Length > 0 && (string.IsNullOrWhiteSpace(capturedId) || capturedIdIsWeak))
                {
                    capturedId = id;
                    capturedIdIsWeak = false;
                }
                if (address.Length > 0) SetCityFromAddress(address);
                if (phone.Length > 0) capturedPhone = FirstNonEmpty(capturedPhone, phone);
                if (owner.Length > 0) capturedOwner = FirstNonEmpty(capturedOwner, owner);
                // When no owner is found, the page text is dumped at most every 8 seconds. This
                // also resets the 15-second notice timer.
                if (owner.Length == 0 && DateTime.Now - elemeNoticeAt > TimeSpan.FromSeconds(8))
                {
                    elemeNoticeAt = DateTime.Now;
                    AppendDebug("ELE no-owner " + JsonText(root, "text"));
                }
                if (status.Length > 0)
                    capturedStoreStatus = status == "0" || status.Contains("关") || status.Contains("停") || status.Contains("歇") ? "已关店" : "营业中";
                UpdateProgressText();
                ProceedElemeCapture();
                return;
            }
            // Reached when the script returned data that is neither a login flag nor a picked
            // store. The log keeps at most 800 characters of the JSON.
            var source = JsonText(root, "source");
            var href = JsonText(root, "href");
            if (DateTime.Now - elemeNoticeAt > TimeSpan.FromSeconds(15))
            {
                elemeNoticeAt = DateTime.Now;
                AppLog.Write($"淘宝闪购零售录入诊断：source={source}｜href={href}｜json={json.Substring(0, Math.Min(json.Length, 800))}");
                ReportProgress("已登录淘宝闪购零售商家端，正在读取门店资料…若长时间无反应，请在窗口里打开「店铺 → 店铺设置」页面。");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("饿了么录入读取失败", ex);
        }
    }
    /// <summary>
    /// Members cover the captured store values, with separate weak variants for Id and City.
    /// </summary>
    private enum Field
    {
        Name,
        Id,
        IdWeak,
        City,
        CityWeak,
        Avatar,
        Phone,
        Owner,
        Status
    }
}

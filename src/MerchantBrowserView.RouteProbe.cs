/*
 * Polls a merchant back-office page in the embedded WebView2 browser until the store's name, ID,
 * city and related fields are captured, or until a login wait, deadline or tick budget runs out.
 * Before login it only waits, throttling progress notices and debug logs. After login it ticks at
 * a slowing pace. On each tick it watches for a fall back to the login page, offers manual
 * completion after 10 seconds and, for 美团, navigates to the store-info page. Each reading attempt
 * goes to TryCaptureAsync on the UI dispatcher, guarded by captureFlowBusy. When the loop ends
 * without a capture, the user is sent to the manual buttons.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Norvetra
{
    public sealed partial class MerchantBrowserView : UserControl
    {
        private async Task PollCaptureAsync()
        {
            // Ticks are counted only after login. With 1.2 s for the first seven ticks and 2 s
            // after that, 160 ticks is about 9.6 + 153 × 2 ≈ 316 s of delay, and 400 ticks is
            // about 796 s. Time spent inside each capture attempt adds to this.
            int maxTicks = platform == "饿了么" ? 400 : 160;
            // An unparsable value, or one of 5 or less, falls back to 200 seconds. For example,
            // "90" gives 90 and "3" gives 200.
            double captureDeadlineSeconds =
                double.TryParse(Environment.GetEnvironmentVariable("NORVETRA_CAPTURE_DEADLINE"), out double cd) && cd > 5
                    ? cd : 200;
            var loginWaitStarted = DateTime.Now;
            // DateTime.MinValue marks "not yet seen" for both of these timestamps.
            DateTime loginSeenAt = DateTime.MinValue;
            DateTime loginPageSince = DateTime.MinValue;   // 登录后页面又跳回登录页的起始时间
            int slowTick = 0;
            while (slowTick < maxTicks && !captureCompleted && !IsShutdown)
            {
                if (!loginDetected)
                {
                    // loginWaitStarted is set once before the loop, so this cap measures the total
                    // wait for login, not the time since the last iteration.
                    if (DateTime.Now - loginWaitStarted > TimeSpan.FromSeconds(LoginWaitCapSeconds))
                    {
                        // 超时直接停止轮询，不再用旧的 __NO_STORE__ / page_not_found / 登录页内容读取门店资料。
                        statusText.Text = $"等待登录超时：请重新打开录入窗口并登录{platform}商家后台。";
                        AppLog.Write($"{platform}录入：等待登录超时（{LoginWaitCapSeconds:0} 秒），未读取任何门店资料");
                        return;
                    }

                    // lastLoginWaitNoticeAt and lastLoginWaitLogAt are fields, so the 6 s and 30 s
                    // throttles also depend on their earlier values.
                    if (DateTime.Now - lastLoginWaitNoticeAt > TimeSpan.FromSeconds(6))
                    {
                        lastLoginWaitNoticeAt = DateTime.Now;
                        ReportProgress(LoginWaitingMessage());
                    }
                    if (DateTime.Now - lastLoginWaitLogAt > TimeSpan.FromSeconds(30))
                    {
                        lastLoginWaitLogAt = DateTime.Now;
                        AppLog.WriteDebug($"{platform}录入：仍在等待登录完成（{SafeSource()}）");
                    }

                    // Waiting for login never increments slowTick, so it does not use up the
                    // maxTicks budget.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    continue;
                }

                if (loginSeenAt == DateTime.MinValue)
                {
                    // This first post-login moment is the baseline for both the 10-second manual
                    // hint and the capture deadline.
                    loginSeenAt = DateTime.Now;
                    AppLog.Write($"{platform}录入：账号已登录，开始读取门店资料");
                }

                if (platform == "饿了么")
                {
                    // For 饿了么 this step runs before the delay on every tick and can finish the
                    // capture on its own.
                    ProceedElemeCapture();
                    if (captureCompleted)
                    {
                        return;
                    }
                }

                slowTick++;
                // slowTick values 1 to 7 wait 1.2 s; from 8 on, each wait is 2 s.
                await Task.Delay(TimeSpan.FromMilliseconds(slowTick < 8 ? 1200 : 2000));

                // Re-checked because completion or shutdown can happen while the delay is awaited.
                if (captureCompleted || IsShutdown)
                {
                    return;
                }

                bool needInfo = string.IsNullOrWhiteSpace(capturedName)
                    || string.IsNullOrWhiteSpace(capturedId)
                    || string.IsNullOrWhiteSpace(capturedCity);
                string sourceNow = SafeSource();
                // A login page stops the loop only after it persists for 8 seconds. An empty
                // source or any non-login page resets the timer, so brief redirects are tolerated.
                if (sourceNow.Length > 0 && LooksLikeLoginPage(sourceNow))
                {
                    if (loginPageSince == DateTime.MinValue)
                    {
                        loginPageSince = DateTime.Now;
                    }
                    else if ((DateTime.Now - loginPageSince).TotalSeconds >= 8)
                    {
                        statusText.Text = "登录已失效：页面已跳回登录页。请在页面里重新登录后点“② 读取门店信息并完成”，或直接点“③ 手动补全并完成”填写门店资料。";
                        AppLog.Write($"自动录入：读取资料期间页面跳回登录页（{sourceNow}），已停止自动读取并提示人工处理");
                        return;
                    }
                }
                else
                {
                    loginPageSince = DateTime.MinValue;
                }
                if (needInfo && !manualHintShown)
                {
                    double waited = (DateTime.Now - loginSeenAt).TotalSeconds;
                    // 登录后约 10 秒仍未读全资料时提示手动补全。
                    if (waited >= 10)
                    {
                        // manualHintShown makes this hint fire at most once per poll.
                        manualHintShown = true;
                        HighlightManualComplete();
                        AppLog.Write($"自动录入：10 秒仍未读到完整资料（name={!string.IsNullOrWhiteSpace(capturedName)};id={!string.IsNullOrWhiteSpace(capturedId)};city={!string.IsNullOrWhiteSpace(capturedCity)}），已提示可手动补全");
                        UpdateProgressText();
                    }
                }

                // 美团：在登录态下若仍拿不到资料，主动跳转到门店信息页补读。
                if (platform == "美团" && shopInfoNavAttempts < 3 && needInfo && slowTick >= 8 + shopInfoNavAttempts * 40)
                {
                    // Attempts become eligible at slowTick 8, 48 and 88. The continue skips the
                    // deadline check and the capture attempt on that tick so the page can load.
                    shopInfoNavAttempts++;
                    AppLog.WriteDebug($"自动录入：第 {shopInfoNavAttempts} 次进入门店信息页读取资料（name={!string.IsNullOrWhiteSpace(capturedName)};id={!string.IsNullOrWhiteSpace(capturedId)};city={!string.IsNullOrWhiteSpace(capturedCity)};phone={!string.IsNullOrWhiteSpace(capturedPhone)}）");
                    try { browser.CoreWebView2?.Navigate("https://shangoue.meituan.com/#/page/sellercenter/commonWrapper?tabId=20&menuId=800005"); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
                    continue;
                }

                // CAPTURE_DEADLINE 内未读到名称/ID 则直接停止读取并明确提示。
                if (NeedsCaptureDeadline(platform) && (DateTime.Now - loginSeenAt).TotalSeconds >= captureDeadlineSeconds)
                {
                    // Name and ID are enough here; city and phone are passed as they are, possibly
                    // empty.
                    if (!string.IsNullOrWhiteSpace(capturedName) && !string.IsNullOrWhiteSpace(capturedId))
                    {
                        AppLog.Write($"{platform}自动录入：等待 {captureDeadlineSeconds:0} 秒仍未取得城市/手机，按现有资料完成｜{capturedName}｜ID={capturedId}｜城市={(string.IsNullOrWhiteSpace(capturedCity) ? "-" : capturedCity)}｜手机={(string.IsNullOrWhiteSpace(capturedPhone) ? "-" : capturedPhone)}");
                        CompleteCapture(new DiscoveredStore(
                            capturedName,
                            capturedId,
                            capturedCity,
                            platform,
                            "已授权",
                            profileKey,
                            capturedPhone,
                            capturedStoreStatus,
                            capturedAvatarUrl,
                            capturedOwner));
                    }
                    else
                    {
                        manualHintShown = true;
                        HighlightManualComplete();
                        UpdateProgressText();
                        statusText.Text = platform == "饿了么"
                            ? "自动读取超时：请在录入窗口里打开「店铺 → 店铺设置」页面后点“② 读取门店信息并完成”，或直接点“③ 手动补全并完成”填写门店资料。"
                            : "自动读取超时：请确认已登录并停在门店首页后刷新重试，或点“③ 手动补全并完成”直接填写门店资料。";
                        AppLog.Write($"{platform}自动录入：等待 {captureDeadlineSeconds:0} 秒仍未读到门店名称/ID，已停止自动读取并提示人工处理｜url={browser.Source}");
                    }
                    return;
                }

                // The flag is set to 1 only if it was 0. While another capture flow holds it, this
                // tick is skipped but still counted.
                if (Interlocked.CompareExchange(ref captureFlowBusy, 1, 0) != 0)
                {
                    continue;
                }

                try
                {
                    // InvokeAsync yields the Task returned by TryCaptureAsync. The second await
                    // waits for that capture to finish, so the flag stays held for its whole run.
                    await await Dispatcher.InvokeAsync(() => TryCaptureAsync(false));
                }
                finally
                {
                    // The flag is released even if the capture throws; the exception then leaves
                    // this method.
                    Interlocked.Exchange(ref captureFlowBusy, 0);
                }
            }

            // Reached only when the loop condition fails. Every early return above skips this
            // fallback prompt.
            if (!captureCompleted
                && discovered != null
                && TryCore() != null)
            {
                manualHintShown = true;
                HighlightManualComplete();
                UpdateProgressText();
                statusText.Text = platform == "饿了么"
                    ? "自动读取已停止：请在录入窗口里打开「店铺 → 店铺设置」页面后点“② 读取门店信息并完成”，或直接点“③ 手动补全并完成”。"
                    : "自动读取已停止：请点“③ 手动补全并完成”填写门店资料，或刷新页面后点“② 读取门店信息并完成”。";
                AppLog.Write($"{platform}自动录入：读取轮询已结束但未完成（name={!string.IsNullOrWhiteSpace(capturedName)};id={!string.IsNullOrWhiteSpace(capturedId)};city={!string.IsNullOrWhiteSpace(capturedCity)};owner={!string.IsNullOrWhiteSpace(capturedOwner)}），已提示人工处理");
            }
        }
    }
}

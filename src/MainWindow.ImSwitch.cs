/*
 * Runs several main-window tasks: a scripted self-test of the card-game window, a one-click IM
 * switch across stores, and background chores (disk housekeeping, cloud store polling, tab limits,
 * post-login checks, expiry reminder, login-state health check). The IM switch runs in two steps.
 * ChooseAndRunImSwitchAsync refuses to start while another IM run, a copy job or a session sync is
 * active, then asks for the target status. RunImSwitchAllAsync then drains a shared queue of
 * stores with several async workers. Shared bool fields such as imSwitchRunning, copyRunning and
 * sessionHealthRunning act as busy flags between these flows, which the code treats as running on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Norvetra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drives the game window through a fixed script of test hooks with fixed delays, recording
    /// state strings and screenshots into the report. Any exception ends the script, but the report
    /// is still written to norvetra-ddz.txt in the temp folder.
    /// </summary>
    private async Task RunDdzSmokeAsync()
    {
        var report = new List<string>();
        try
        {
            NavGame_Click(NavGame, null);
            // Yielding at ApplicationIdle lets the open request finish its queued work before
            // douDizhuWindow is read; if it is still null, every later block is skipped and only
            // the open line is reported.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var game = douDizhuWindow;
            report.Add($"open={game != null && game.IsVisible};lobby={game?.LobbyVisibleForTest}");
            // 先把"大厅+开发者工具栏"自身的窗口拍下来，验证内嵌展示正常
            if (game != null)
            {
                game.WindowState = WindowState.Normal; // 自检截图要看实值窗口
                game.Activate();
                // The delay gives activation and rendering time to settle, so the lobby screenshot
                // shows the drawn window.
                await Task.Delay(600);
                ShootWindow(game, "norvetra-ddz-lobby.png", report);
            }
            if (game != null)
            {
                report.Add($"winState={game.WindowState};isActive={game.IsActive};{game.LobbyInfoForTest()}");
            }
            if (game != null)
            {
                // 点一次「开房」，再反复等 LobbyVisible 真正消失才继续
                int lobbyWait = 0;
                // Hosting is retried once a second, at most 30 times (about 30 s), while the lobby
                // stays visible. If it never hides, the script carries on anyway and the host line
                // records whatever state results.
                while (lobbyWait < 30 && game.LobbyVisibleForTest)
                {
                    game.HostRoomForTest("美宝自检");
                    await Task.Delay(1000);
                    lobbyWait++;
                }
                await Task.Delay(400);
                report.Add("host=" + game.StateForTest());
                try
                {
                    // The scan listens for 2 s, and the token cancels at 4 s as an outer bound. A
                    // cancellation or any other error is recorded as scan-error and does not stop
                    // the script.
                    using var scanCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    var rooms = await DdzLanDiscovery.ScanAsync(TimeSpan.FromSeconds(2), scanCts.Token);
                    // Two rooms labelled A and B give "scan:rooms=2;A|B"; no rooms gives
                    // "scan:rooms=0".
                    report.Add("scan:rooms=" + rooms.Count + (rooms.Count > 0
                        ? ";" + string.Join("|", rooms.Select(room => room.Label)) : ""));
                }
                catch (Exception ex)
                {
                    report.Add("scan-error: " + ex.Message);
                }
                try
                {
                    // A second client joins over loopback on the default port, so the state before
                    // and after its Dispose shows a seat being taken and then freed.
                    var second = DdzClient.Connect("127.0.0.1", DouDizhuServer.DefaultPort, "自检乙");
                    await Task.Delay(400);
                    report.Add("second=" + game.StateForTest());
                    second.Dispose();
                    await Task.Delay(400);
                    report.Add("secondLeft=" + game.StateForTest());
                }
                catch (Exception ex)
                {
                    report.Add("second-error: " + ex.Message);
                }
                game.AskBotsForTest();
                await Task.Delay(1500);
                report.Add("bots=" + game.StateForTest());
                game.ReadyForTest();
                await Task.Delay(500);
                report.Add("ready=" + game.StateForTest());
                ShootWindow(game, "norvetra-ddz-ready.png", report);
                game.StartForTest();
                await Task.Delay(450);
                ShootWindow(game, "norvetra-ddz-deal.png", report);
                await Task.Delay(300);
                report.Add("afterStart=" + game.StateForTest());
                // Bids are polled every 350 ms, at most 40 times (about 14 s), until the state
                // string contains "phase=Playing" by ordinal match; the hook bids only when it is
                // this seat's turn.
                int bidGuard = 0;
                while (bidGuard < 40)
                {
                    if (game.StateForTest().Contains("phase=Playing", StringComparison.Ordinal))
                    {
                        break;
                    }
                    game.BidIfMyTurnForTest();
                    await Task.Delay(350);
                    bidGuard++;
                }
                report.Add("afterBid=" + game.StateForTest());
                await Task.Delay(2500);
                report.Add("playing=" + game.StateForTest());
                await Task.Delay(300);
                ShootWindow(game, "norvetra-ddz-table.png", report);
                game.PlayHintForTest();
                await Task.Delay(1100);
                report.Add("played=" + game.StateForTest());
                report.Add("seatsAfterPlay=" + game.SeatProbeForTest());
                report.Add("zoneReuse=" + game.ZoneReuseProbeForTest());
                ShootWindow(game, "norvetra-ddz-turn.png", report);
                // 等电脑出完，再拍一张打牌桌面，并观察计分板
                await Task.Delay(2600);
                report.Add("afterBots=" + game.StateForTest());
                report.Add("seatsAfterBots=" + game.SeatProbeForTest());
                ShootWindow(game, "norvetra-ddz-play.png", report);
                // 选牌排布不该变：记下选牌前后的排牌布局校验序列
                string layoutBefore = game.LayoutProbeForTest();
                game.SelectCardForTest();
                await Task.Delay(250);
                string layoutAfter = game.LayoutProbeForTest();
                report.Add($"pickLayout before={layoutBefore}; after={layoutAfter}; same={layoutBefore == layoutAfter}");
                ShootWindow(game, "norvetra-ddz-picked.png", report);
                report.Add("dragPick=" + game.DragPickForTest());
                game.BombFxForTest();
                await Task.Delay(150);
                ShootWindow(game, "norvetra-ddz-bomb.png", report);
                // After narrowing, ActualWidth is polled up to 12 times at 100 ms until it is
                // within 4 px of 1120, so the narrow shot reflects the new width. The width is set
                // back to 1280 afterwards.
                game.Width = 1120;
                for (int wait = 0; wait < 12 && Math.Abs(game.ActualWidth - 1120) > 4; wait++)
                {
                    await Task.Delay(100);
                }
                await Task.Delay(400);
                ShootWindow(game, "norvetra-ddz-narrow.png", report);
                game.Width = 1280;
                await Task.Delay(300);
                game.FinishNowForTest();
                await Task.Delay(700);
                report.Add("finish=" + game.StateForTest());
                ShootWindow(game, "norvetra-ddz-finish.png", report);
                await Task.Delay(2600);
                // 我方判负样张
                game.ResultFxForTest(false);
                await Task.Delay(600);
                ShootWindow(game, "norvetra-ddz-lose.png", report);
                await Task.Delay(2300);
                // 结算里点「再来一局」
                game.ReadyForTest();
                await Task.Delay(500);
                report.Add("finishReady=" + game.StateForTest());
                ShootWindow(game, "norvetra-ddz-finish-ready.png", report);
                game.StartForTest();
                await Task.Delay(700);
                report.Add("restart=" + game.StateForTest());
                // Yielding after Close lets close handling run, so the closed line reports whether
                // douDizhuWindow has been cleared by then.
                game.Close();
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                report.Add($"closed={douDizhuWindow == null}");
            }
        }
        catch (Exception ex)
        {
            // The whole exception text, including the stack trace, goes into the report rather
            // than just the message.
            report.Add("error: " + ex);
        }
        try
        {
            // The write has its own try so that a script failure still leaves a report; a failed
            // write is only logged.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "norvetra-ddz.txt"), string.Join(Environment.NewLine, report));
        }
        catch (Exception ignore)
        {
            AppLog.WriteIgnored(ignore);
        }
    }
    /// <summary>
    /// Renders the window's own visual tree at 96 DPI into a PNG in the temp folder and records the
    /// path. Errors are added to the report instead of being thrown, so one failed shot does not
    /// end the script.
    /// </summary>
    private static void ShootWindow(Window window, string fileName, List<string> report)
    {
        try
        {
            // UpdateLayout refreshes ActualWidth/ActualHeight before they size the bitmap.
            window.UpdateLayout();
            // The Math.Max(1, …) floor keeps both dimensions positive, because RenderTargetBitmap
            // rejects a zero size, for example when the window has not been laid out.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                Math.Max(1, (int)window.ActualWidth),
                Math.Max(1, (int)window.ActualHeight),
                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(window);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            string path = Path.Combine(Path.GetTempPath(), fileName);
            // File.Create overwrites an existing file of the same name, so each run replaces the
            // previous shots.
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
            report.Add("shot=" + path);
        }
        catch (Exception ex)
        {
            report.Add("shot-error: " + ex.Message);
        }
    }

    private void ImSwitchAll_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is not awaited; the handler just starts the flow.
        ChooseAndRunImSwitchAsync();
    }

    /// <summary>
    /// Guards are checked in order: an IM run already active, then a copy job, then a login-state
    /// sync. The first that applies shows a notice and returns before any store is looked at.
    /// </summary>
    private async Task ChooseAndRunImSwitchAsync()
    {
        if (imSwitchRunning)
        {
            ShowImSwitchNotice("一键 IM 开关正在执行，请稍候…");
            return;
        }
        if (copyRunning || copyBulkRunning)
        {
            ShowImSwitchNotice("复制任务正在运行，等它结束再做 IM 开关。");
            return;
        }
        if (sessionHealthRunning || sessionSyncBusy)
        {
            ShowImSwitchNotice("登录态同步正在进行，等它结束再做 IM 开关。");
            return;
        }
        // 口径：所有美团门店（不限来源，与"一键复制"一致），按状态已满足者自动跳过
        var availableStores = stores.Where(item => item.Platform == "美团").ToList();
        if (availableStores.Count == 0)
        {
            MessageBox.Show(this, "还没有录入美团门店。先在「门店管理」里录入门店，再使用一键 IM 开关。",
                "美宝 · 一键 IM 开关", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog is given the store count, and a null or false dialog result cancels without
        // running anything.
        var choice = new ImSwitchChoiceWindow(availableStores.Count) { Owner = this };
        if (!(choice.ShowDialog() ?? false))
        {
            return;
        }
        // No scopeFilter is passed, so the run counts as interactive: the progress window and the
        // final summary box are shown.
        await RunImSwitchAllAsync(choice.SelectedStatus);
    }

    /// <summary>
    /// Switches every matching store to status and returns one result per processed store. A
    /// non-blank scopeFilter makes the run non-interactive: no notices, no visible progress window
    /// and no final message box, though the progress window object is still fed.
    /// </summary>
    private async Task<List<ImSwitchStoreResult>> RunImSwitchAllAsync(int status, string? scopeFilter = null)
    {
        var results = new List<ImSwitchStoreResult>();
        // Any status other than StatusOn is labelled as off in all texts.
        string statusText = status == ImSwitchService.StatusOn ? "开启" : "关闭";
        var targets = stores.Where(item => item.Platform == "美团").ToList();
        // scopeFilter：按 门店ID 或 名称 收窄范围（仅自动化调用用）
        if (!string.IsNullOrWhiteSpace(scopeFilter))
        {
            // Picks are split on an ASCII comma, a full-width comma or a pipe, trimmed, and
            // empties are dropped. For example "123, East|" gives ["123","East"]. A store matches
            // when its Id equals a pick exactly or its Name contains a pick, ignoring case.
            var picks = scopeFilter.Split(new[] { ',', '，', '|' }, StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries);
            // A filter made only of separators, such as ",|", yields no picks, so the full store
            // list is kept while the run still counts as non-interactive.
            if (picks.Length > 0)
            {
                targets = targets.Where(item => picks.Any(pick =>
                    item.Id == pick || item.Name.Contains(pick, StringComparison.OrdinalIgnoreCase))).ToList();
            }
        }
        if (targets.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(scopeFilter))
            {
                ShowImSwitchNotice("没有找到可以处理的美团门店。");
            }
            return results;
        }
        // 定时触发与手动按钮共用这里：已经在跑就不拉起第二轮
        if (imSwitchRunning)
        {
            if (string.IsNullOrWhiteSpace(scopeFilter))
            {
                ShowImSwitchNotice("一键 IM 开关正在执行，请稍候…");
            }
            return results;
        }
        imSwitchRunning = true;
        // The stop request is reset so that a stop from an earlier run does not cancel this one.
        imSwitchCancelRequested = false;
        bool interactive = string.IsNullOrWhiteSpace(scopeFilter);

        // Machines with 8 or more logical processors get 6 workers, others get 4; the label text
        // follows the chosen number.
        int concurrencyLimit = Environment.ProcessorCount >= 8 ? 6 : 4;
        string concurrencyLabel = concurrencyLimit == 6 ? "六路" : "四路";
        var window = new CopyProgressWindow { Owner = this, Title = "美宝 · 一键 IM 开关" };
        window.SetHint(
            $"正在{statusText}门店「IM 开关」，{concurrencyLabel}并发处理（同时跑多家门店）。执行期间请保持美宝窗口打开，可以点「停止操作」随时中断，已经处理过的门店不会回退。{Environment.NewLine}说明：正在窗口里打开的门店会跳过；本机没有登录态的门店会自动尝试用账号云端的登录态补齐。");
        window.SetStopLabel("停止操作");
        window.BeginTask($"正在{statusText} IM 开关：共 {targets.Count} 家美团门店（{concurrencyLabel}并发）", targets.Count);
        // Stop only sets the flag. Workers check it before taking the next store, so stores
        // already in progress finish normally.
        window.StopRequested = () =>
        {
            imSwitchCancelRequested = true;
            window.Append("已请求停止：当前门店处理完后结束，未处理的跳过。");
        };
        if (interactive)
        {
            window.Show();
        }

        // The counters are shared by all workers; changed + already is what the progress window
        // reports as successes.
        int changed = 0, already = 0, failed = 0, skipped = 0;
        int restoreAttempts = 0; // 本次后台补会话的次数
        int completed = 0;
        double totalSeconds = 0;
        var queue = new Queue<Store>(targets);
        AppLog.Write($"一键 IM 开关开始：{statusText}｜{targets.Count} 家美团门店｜{concurrencyLimit} 路并发");

        // One worker takes stores from the shared queue until it is empty or a stop is requested.
        // Workers all run on the UI thread, so the queue and the counters need no lock.
        async Task Worker()
        {
            while (queue.Count > 0)
            {
                // The first worker to see the stop adds the remaining queue length to skipped and
                // clears the queue; the other workers then leave their loops because the queue is
                // empty.
                if (imSwitchCancelRequested)
                {
                    skipped += queue.Count;
                    queue.Clear();
                    return;
                }
                var store = queue.Dequeue();
                var startedAt = DateTime.Now;
                bool ok = false, switched = false;
                // A before value of -1 means the status was never read (skipped, failed warm-up,
                // or an exception).
                int before = -1;
                string message;
                MerchantBrowserView? session = null;
                try
                {
                    // A store open in a tab is skipped and counted in skipped, with ok false, but
                    // it still produces a result row and advances completed.
                    if (HasOpenStoreTab(store))
                    {
                        skipped++;
                        message = "门店窗口正在使用，已跳过";
                    }
                    else
                    {
                        // The background session is taken here and released in the finally block
                        // whenever one was obtained, even if a later step throws.
                        session = EnsureBackgroundSession(store);
                        // Without a local login state the account's copy is tried first, in the
                        // session just taken (the restore shares it instead of starting its own).
                        if (!File.Exists(CookieFileOf(store)))
                        {
                            restoreAttempts++;
                            AppLog.Write($"一键 IM 开关：「{store.Name}」本机没有登录态，第 {restoreAttempts} 次从账号补齐");
                            await RestoreStoreSessionInBackgroundAsync(store);
                        }
                        // If warm-up returns false, core stays null and the read below becomes a
                        // fixed failure tuple with Status -1 instead of a page call.
                        var core = await WarmUpBackgroundAsync(session, store.Name, 20, 2) ? session.Core : null;
                        // A workbench that fails to open is passed on as false, and the retry read
                        // then returns a failure immediately without calling the page.
                        bool workbench = core is not null && await ImSwitchService.EnsureWorkbenchAsync(core);
                        var read = core is null
                            ? (Ok: false, Status: -1, PoiName: "", Message: "门店会话没有启动，请先打开这家门店登录一次")
                            : await ReadImSwitchWithRetryAsync(core, store.Id, workbench);
                        // before is recorded even when the read failed, so the result row carries
                        // whatever status the read returned.
                        before = read.Status;
                        if (!read.Ok)
                        {
                            failed++;
                            message = "读取开关失败：" + read.Message;
                        }
                        else if (read.Status == status)
                        {
                            already++;
                            ok = true;
                            message = "本就是" + statusText;
                        }
                        else
                        {
                            // Reaching this branch requires read.Ok, which the null-core fallback
                            // tuple never has, so core is non-null here.
                            var set = await ImSwitchService.SetStatusAsync(core!, store.Id, status);
                            ok = set.Ok;
                            switched = set.Ok;
                            if (set.Ok) changed++; else failed++;
                            message = set.Ok ? "已" + statusText : "修改失败：" + set.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    message = "异常：" + ex.Message;
                    AppLog.Write("一键 IM 开关处理门店失败：" + store.Name, ex);
                }
                finally
                {
                    // The session is released under the key "platform:id", built from the same
                    // store it was taken for.
                    if (session is not null) ReleaseBackgroundSession(store, store.Platform + ":" + store.Id, session);
                }
                // Elapsed time covers skipped and failed stores too, so it includes the time spent
                // on the skip check and any warm-up or read attempts.
                double seconds = (DateTime.Now - startedAt).TotalSeconds;
                // Results are appended in completion order, which can differ from target order
                // when several workers run at once.
                results.Add(new ImSwitchStoreResult(store, ok, before, switched, message, seconds));
                completed++;
                totalSeconds += seconds;
                window.ReportTask(completed, targets.Count, changed + already, failed, $"{store.Name}（{store.Id}）：{message}");
            }
        }

        try
        {
            // N 个工人共享队列（四路/六路，按机器核数）：一家失败不影响其他家；
            // 状态行与进度条仍按门店实际完成数推进
            var workers = new List<Task>();
            // The number of workers is capped at the number of targets; for example, 3 stores with
            // a limit of 6 start 3 workers.
            for (int w = 0; w < Math.Min(concurrencyLimit, targets.Count); w++)
            {
                workers.Add(Worker());
            }
            // The finally block clears the busy flag even if a worker throws outside its per-store
            // catch, so later runs are not blocked.
            await Task.WhenAll(workers);
        }
        finally
        {
            imSwitchRunning = false;
        }
        bool cancelled = imSwitchCancelRequested;

        // The average is taken over completed stores only, which include tab skips but not stores
        // dropped by a stop. For example, 4 stores taking 50 s in total show "12.5".
        double averageSeconds = completed > 0 ? totalSeconds / completed : 0;
        string result = $"共 {targets.Count} 家：本次修改 {changed} 家｜本就是目标状态 {already} 家｜失败 {failed} 家｜跳过 {skipped} 家｜平均 {averageSeconds:F1} 秒/家";
        if (cancelled)
        {
            result += "（已手动停止，未处理的门店保持原样）";
        }
        string impact = $"已{statusText}「IM 开关」的门店会立即生效（顾客端在线联系入口随开关变化）。失败或跳过的门店可以按提示处理后重跑一次。";
        // CompleteTask is called even in non-interactive runs, where the window was never shown.
        window.CompleteTask("一键 IM 开关结束", result + Environment.NewLine + impact);
        LogCopy($"一键 IM 开关：{statusText}｜{result}");
        AppLog.Write($"一键 IM 开关结束：{statusText}｜{result}");
        UpdateStatusBar();
        if (ChosenHintText is not null)
        {
            ChosenHintText.Text = "IM 开关：" + result;
        }
        // The summary box appears only for an interactive run that was not stopped.
        if (interactive && !cancelled)
        {
            MessageBox.Show(this, result + "\n\n" + impact, "一键 IM 开关 · 完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // 供定时/自动化调用方拿逐家结果；手动按钮忽略返回值
        return results;
    }

    /// <summary>读取开关状态；读取失败时在时间预算内自动重试几次。
    /// 时间预算：总耗时不超过 budgetSeconds。</summary>
    private static async Task<(bool Ok, int Status, string PoiName, string Message)> ReadImSwitchWithRetryAsync(
        Microsoft.Web.WebView2.Core.CoreWebView2 core, string poiId, bool workbenchOk, int budgetSeconds = 30)
    {
        // A workbench that is not open is reported at once as a failure with status -1, and no
        // read is attempted.
        if (!workbenchOk)
        {
            return (false, -1, "", "客服工作台页面没有打开");
        }
        // The first read is given max(4, budget) seconds, which for the default of 30 is the whole
        // budget. The retries below can then only run while the deadline has not passed.
        DateTime deadline = DateTime.Now.AddSeconds(budgetSeconds);
        var read = await ImSwitchService.ReadStatusAsync(core, poiId, Math.Max(4, budgetSeconds));
        // There are at most 6 retries, each only while the read keeps failing and time remains,
        // with a 400 ms pause for the first three and 700 ms after that.
        for (int attempt = 0; !read.Ok && attempt < 6 && DateTime.Now < deadline; attempt++)
        {
            await Task.Delay(attempt < 3 ? 400 : 700);
            if (DateTime.Now >= deadline)
            {
                break;
            }
            // The remaining seconds are truncated, then 1 is added, with a floor of 3 and a cap of
            // 30. For example, 5.4 s left gives (int)5.4 + 1 = 6, and 0.5 s left gives 0 + 1 = 1,
            // raised to 3.
            int remaining = Math.Max(3, (int)(deadline - DateTime.Now).TotalSeconds + 1);
            read = await ImSwitchService.ReadStatusAsync(core, poiId, Math.Min(30, remaining));
        }
        return read;
    }

    private void ShowImSwitchNotice(string message)
    {
        MessageBox.Show(this, message, "美宝 · 一键 IM 开关", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>周期性磁盘维护，见 StorageHousekeeping。</summary>
    private async Task RunPeriodicHousekeepingAsync()
    {
        // Skipping when a pass is already running keeps two disk passes from overlapping.
        if (housekeepingRunning)
        {
            return;
        }
        // 不在一键操作或正在占用它的画面时干活，忙完再试
        bool backgroundActive;
        // The session count is read under the same gate that CollectLiveProfileKeys uses when it
        // enumerates the sessions.
        lock (backgroundSessionsGate)
        {
            backgroundActive = backgroundSessions.Count > 0;
        }
        // While a copy job, recording or background session is active, the pass is skipped and
        // retried in 10 minutes instead of the usual hour.
        if (copyRunning || overlayKind == "record" || backgroundActive)
        {
            housekeepingTimer.Interval = TimeSpan.FromMinutes(10);
            return;
        }
        var liveKeys = CollectLiveProfileKeys();
        // With no live keys the pass is skipped and never run with an empty set; the next try is
        // in an hour.
        if (liveKeys.Count == 0)
        {
            housekeepingTimer.Interval = TimeSpan.FromHours(1);
            return;
        }
        housekeepingRunning = true;
        try
        {
            // The disk work runs on the thread pool, using a key set built on the calling thread.
            await Task.Run(() => StorageHousekeeping.PeriodicHousekeep(liveKeys));
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("周期磁盘维护失败：" + ex.Message);
        }
        finally
        {
            housekeepingRunning = false;
            // The interval goes back to one hour after every completed attempt, whether it
            // succeeded or failed.
            housekeepingTimer.Interval = TimeSpan.FromHours(1);
        }
    }

    /// <summary>当前仍在使用的门店配置目录 Key——维护循环跳过这些目录。覆盖：已录入的门店、
    /// 店铺 Tab、后台隐藏会话，以及截图/录制/转换用的视图。</summary>
    private HashSet<string> CollectLiveProfileKeys()
    {
        // Keys start from every recorded store's profile key, with blanks dropped; the set
        // compares keys ignoring case, so keys that differ only in case count as one.
        var live = stores.Select(ProfileKeyOf)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Take ignores a null view and a view whose active key is blank.
        void Take(MerchantBrowserView? view)
        {
            if (!string.IsNullOrWhiteSpace(view?.ActiveProfileKey))
            {
                live.Add(view!.ActiveProfileKey!);
            }
        }
        foreach (var item in merchantTabs.Values)
        {
            Take(item.Content as MerchantBrowserView);
        }
        lock (backgroundSessionsGate)
        {
            // Distinct avoids visiting one view twice when it is stored under several keys; the
            // set would drop duplicate keys anyway.
            foreach (var session in backgroundSessions.Values.Distinct())
            {
                Take(session);
            }
        }
        Take(captureView);
        Take(overlayCaptureView);
        Take(overlayRecordView);
        Take(ImageTransfer.ConverterView);
        return live;
    }

    /// <summary>云端门店定时拉取：窗口活跃时每 10~18 秒、最小化或失活时每 30~45 秒拉一次。
    /// 与手动刷新共用 LoadCloudStoresAsync。</summary>
    private async Task CloudPullTickAsync()
    {
        // The timer is stopped during the pull so no new tick can start while the awaited load is
        // still running.
        cloudPullTimer.Stop();
        try
        {
            // Pulls are skipped without a token or while a copy job runs, but the timer is still
            // rescheduled in the finally block.
            if (!string.IsNullOrWhiteSpace(currentToken) && !copyRunning)
            {
                await LoadCloudStoresAsync(false, false);
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("云端门店定时拉取失败：" + ex.Message);
        }
        finally
        {
            // 最小化/失活窗口时降低拉取频率
            bool quiet = WindowState == WindowState.Minimized || !IsActive;
            // Random.Next excludes its upper bound, so a quiet window waits 30–45 s and an active
            // one 10–18 s.
            cloudPullTimer.Interval = quiet
                ? TimeSpan.FromSeconds(Random.Shared.Next(30, 46))
                : TimeSpan.FromSeconds(Random.Shared.Next(10, 19));
            // Without a token the timer stays stopped, and this method does not restart it.
            if (!string.IsNullOrWhiteSpace(currentToken))
            {
                cloudPullTimer.Start();
            }
        }
    }

    private void NoteMerchantTabUsed(string key)
    {
        // Blank keys are ignored, so the usage map never holds an empty key.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        merchantTabUsedAt[key] = DateTime.Now;
    }

    /// <summary>店铺窗口上限：同时打开的 Tab 超过上限就把最久没动过的一个自动关掉（腾内存）；
    /// 再点它会重新打开——登录态保留在本机，基本不用再登录。</summary>
    private void EnforceTabLimit(string keepKey)
    {
        try
        {
            // The saved limit is clamped to 1..30; for example, 0 becomes 1 and 50 becomes 30.
            int limit = Math.Clamp(UiPrefs.Load().MaxOpenStores, 1, 30);
            int guard = 0;
            // The guard allows at most 30 closes per call, even if the tab count stays above the
            // limit.
            while (merchantTabs.Count > limit && guard++ < 30)
            {
                // keepKey is never chosen. Tabs with no recorded use sort as DateTime.MinValue, so
                // they are closed before any tab with a use time.
                var oldest = merchantTabs
                    .Where(pair => !string.Equals(pair.Key, keepKey, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(pair => merchantTabUsedAt.TryGetValue(pair.Key, out var used) ? used : DateTime.MinValue)
                    .FirstOrDefault();
                // When only keepKey remains, FirstOrDefault returns a default pair with a null
                // Value, and the loop stops even if the count is still over the limit.
                if (oldest.Value is null)
                {
                    break;
                }
                CloseMerchantTab(oldest.Value, oldest.Value.Content as UserControl);
                merchantTabUsedAt.Remove(oldest.Key);
                // The label is looked up after the close and falls back to the tab key when no
                // label entry is found.
                string label = merchantTabLabels.TryGetValue(oldest.Value, out var stamp) ? stamp.Item2 : oldest.Key;
                LogCopy($"已休眠店铺窗口「{label}」：同时打开的窗口上限是 {limit} 个（登录态已保留）");
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("店铺窗口上限处理失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Each step has its own catch, so a failure in the crash prompt or expiry reminder does not
    /// stop the later steps. The backup is started without being awaited, and the health check runs
    /// only when the preference allows it.
    /// </summary>
    private async Task AfterLoginAsync()
    {
        // 异常退出记录：下次启动时给出提示
        try { PromptLastCrashIfAny(); } catch (Exception ex) { AppLog.WriteDebug("异常退出提示失败：" + ex.Message); }
        // 账号到期提醒与门店登录态体检都放到登录后自动做
        try { await RefreshExpiryReminderAsync(); } catch (Exception ex) { AppLog.WriteDebug("到期提醒失败：" + ex.Message); }
        StartSessionAutoBackupAsync();
        if (!UiPrefs.Load().AutoCheckLogins)
        {
            return;
        }
        try { await CheckStoreLoginsAsync(interactive: false); } catch (Exception ex) { AppLog.WriteDebug("登录态体检失败：" + ex.Message); }
    }

    /// <summary>取账号剩余天数，写进顶部状态栏：临期（7天内）就提醒续期。</summary>
    private async Task RefreshExpiryReminderAsync()
    {
        // The token is copied once so the whole refresh uses one value even if the field changes
        // during the await.
        var token = currentToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            expiryReminderText = "";
            UpdateStatusBar();
            return;
        }
        var info = await accountService.GetAccountInfoAsync(token);
        if (!info.Success)
        {
            expiryReminderText = "";
            UpdateStatusBar();
            return;
        }
        // Missing expiry or negative days clear the reminder, so the next branch catches only
        // DaysLeft == 0. For example, DaysLeft 3 shows the 3-day warning and DaysLeft 8 shows
        // nothing.
        if (!info.ExpiresAt.HasValue || info.DaysLeft < 0)
        {
            expiryReminderText = "";
        }
        else if (info.DaysLeft <= 0)
        {
            expiryReminderText = "⚠ 账号今天到期，请联系管理员续期";
        }
        else if (info.DaysLeft <= 7)
        {
            expiryReminderText = $"⚠ 账号还有 {info.DaysLeft} 天到期";
        }
        else
        {
            expiryReminderText = "";
        }
        // The displayed day count is floored at 0, and the expiry date is shown in local time as
        // yyyy-MM-dd.
        AccountExpiryText.Text = info.ExpiresAt.HasValue
            ? $"服务期限：{info.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}（剩余 {Math.Max(info.DaysLeft, 0)} 天）｜最多 {info.LoginLimit} 台设备同时登录"
            : "服务期限：未设置（请联系管理员）";
        UpdateStatusBar();
    }

    /// <summary>对已录入的每家门店做一次登录态体检：
    /// 本机没有该门店的登录态、且当前并没有人在用它时，直接走"后台自动补登录态"链路，
    /// 并把结果告诉店长。打开门店时系统也会自动补，这里主要是提前发现并提醒。</summary>
    private async Task CheckStoreLoginsAsync(bool interactive)
    {
        // The flag set below makes a second check return early; it also blocks
        // ChooseAndRunImSwitchAsync until the finally block clears it.
        if (sessionHealthRunning)
        {
            if (interactive)
            {
                MessageBox.Show(this, "登录态体检正在进行，请稍候…", "美宝");
            }
            return;
        }
        if (string.IsNullOrWhiteSpace(currentToken))
        {
            if (interactive)
            {
                MessageBox.Show(this, "请先登录后再体检。", "美宝");
            }
            return;
        }
        sessionHealthRunning = true;
        try
        {
            // A snapshot is enumerated so that changes to stores during the awaited restores
            // cannot break the loop.
            var snapshot = stores.ToList();
            if (snapshot.Count == 0)
            {
                sessionHealthText = "登录态：还没有门店";
                SessionHealthText.Text = sessionHealthText;
                UpdateStatusBar();
                return;
            }
            int total = snapshot.Count;
            int done = 0;
            int local = 0;
            int restored = 0;
            int missing = 0;
            int inUse = 0;
            int attempts = 0;
            int deferred = 0;
            foreach (var store in snapshot)
            {
                // When a copy job starts, the loop stops early; the summary then counts only the
                // stores processed so far, while total still shows the full count.
                if (copyRunning)
                {
                    break; // 一键操作正在用会话池，体检让路
                }
                string key = StoreSessionSync.KeyFor(store.Platform, store.Id);
                try
                {
                    // Stores are sorted in this order: a local cookie file counts as local; an
                    // open tab as inUse; once 10 restores have been tried, the rest as deferred;
                    // otherwise a background restore is attempted.
                    if (File.Exists(CookieFileOf(store)))
                    {
                        local++; // 本机直接打开即可
                    }
                    else if (HasOpenStoreTab(store))
                    {
                        inUse++; // 跳过正在使用的门店，避免多开会话互相踢
                    }
                    // 后台自动体检最多补10家，其余等打开时自动补
                    else if (attempts >= 10)
                    {
                        deferred++;
                    }
                    else
                    {
                        attempts++;
                        // A successful restore marks the store's session key as verified, using
                        // the key built from platform and id.
                        if (await RestoreStoreSessionInBackgroundAsync(store))
                        {
                            restored++;
                            MarkSessionVerified(key);
                        }
                        else
                        {
                            missing++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception on one store counts it as missing and moves on to the next
                    // store.
                    missing++;
                    AppLog.WriteDebug("登录态体检跳过 " + store.Name + "：" + ex.Message);
                }
                done++;
                sessionHealthText = $"登录态：体检中 {done}/{total}…";
                SessionHealthText.Text = sessionHealthText;
                UpdateStatusBar();
            }
            // The in-use, deferred and missing parts are appended only when their counts are
            // non-zero.
            string summary = $"登录态：{total} 家门店中，{local} 家本机可直接打开（已同步到云端），{restored} 家已从云端补齐";
            if (inUse > 0)
            {
                summary += $"，{inUse} 家正在窗口里使用（已跳过）";
            }
            if (deferred > 0)
            {
                summary += $"，{deferred} 家打开时自动补齐";
            }
            if (missing > 0)
            {
                summary += $"，{missing} 家需要重新登录一次";
            }
            sessionHealthText = summary;
            SessionHealthText.Text = summary;
            AppLog.Write("登录态体检：" + summary);
            if (interactive)
            {
                MessageBox.Show(this, summary + (missing > 0 ? "\n\n需要重新登录的门店会在打开时提示登录一次，登录后其它电脑也会自动同步。" : ""),
                    "登录态体检", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("登录态体检失败", ex);
            if (interactive)
            {
                MessageBox.Show(this, "体检失败：" + ex.Message, "美宝", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            sessionHealthRunning = false;
            UpdateStatusBar();
        }
    }


    private void NoteTabUsage(TabItem? tab)
    {
        if (tab is null)
        {
            return;
        }
        // The tab's key is found by reference comparison over all open tabs; a tab that is not
        // listed records nothing.
        foreach (var pair in merchantTabs)
        {
            if (ReferenceEquals(pair.Value, tab))
            {
                NoteMerchantTabUsed(pair.Key);
                return;
            }
        }
    }

    private void CheckStoreLogins_Click(object sender, RoutedEventArgs e)
    {
        // The check runs interactively and is not awaited, so its messages appear when it
        // finishes.
        _ = CheckStoreLoginsAsync(interactive: true);
    }

    /// <summary>本机门店登录态的 Cookie 文件路径。</summary>
    private static string CookieFileOf(Store store)
    {
        // The path follows the WebView2 user-data layout under the store's profile folder. It exists
        // only once that profile has stored cookies.
        return Path.Combine(ProfileRootOf(store), "EBWebView", "Default", "Network", "Cookies");
    }

    private void ManageDevices_Click(object sender, RoutedEventArgs e)
    {
        // The device dialog flow is started without being awaited.
        _ = ManageDevicesAsync();
    }

}

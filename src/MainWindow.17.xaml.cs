/*
 * Configures the main window, handles Core auto-run requests, and controls how the window closes.
 * The constructor binds the observable collections to their list controls, hooks the host events
 * and starts a 500 ms timer that refreshes the task panel. On Loaded, command-line and stored Core
 * auto-task requests are applied first, then one start page is chosen by restore priority.
 * ApplyWorkflowCoreAutoUiRequest either starts the workflow at once or only saves run settings and
 * pushes an IGK to the UI. Closing runs a full stop-and-exit sequence only while
 * AppShutdownController reports shutdown; otherwise it hides the window and keeps the process
 * alive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Norvetra;

public partial class MainWindow : Window
{
    private readonly WorkflowStore _store = new WorkflowStore();
    private readonly ObservableCollection<WorkflowItem> _workflows = new ObservableCollection<WorkflowItem>();
    private readonly ObservableCollection<ReportSummaryRow> _reportRows = new ObservableCollection<ReportSummaryRow>();
    private readonly ObservableCollection<AccountItem> _store1127Options = new ObservableCollection<AccountItem>();
    private readonly ObservableCollection<StoreProfile> _dailyStoreOptions = new ObservableCollection<StoreProfile>();
    /// <summary>
    /// Assigned in the constructor, ticks on the dispatcher thread, and is stopped only in the
    /// shutdown branch of Window_Closing.
    /// </summary>
    private readonly DispatcherTimer _taskTimer;
    private readonly List<WorkflowTaskRecord> _taskHistory = new List<WorkflowTaskRecord>();
    /// <summary>
    /// Window_Closing checks this map for the "flow-monitor" and "order-value-core" keys to decide
    /// whether Core child processes must be stopped.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProcessInstanceState> _runningProcesses = new ConcurrentDictionary<string, ProcessInstanceState>();
    /// <summary>
    /// Static, so every MainWindow instance shares this one client.
    /// </summary>
    private static readonly HttpClient DailyHttpClient = new HttpClient();
    private readonly object _taskHistorySync = new object();
    private AccountItem _editingAccount;
    private long _accountCounter = 1000;
    private DualIdentityItem _step5Link;
    private DualIdentityItem _step6Link;
    private bool _isLoading;
    private bool _startPageLoaded;
    private bool _isRefreshingLoginState;
    private DateTime _lastPortalHostCheckUtc = DateTime.MinValue;
    private bool _lastPortalHost;
    private DateTime _lastDailyLoginHandleUtc = DateTime.MinValue;
    private string _lastDailyLoginSignalSignature;
    private ProductCatalogItem _runningDailyProduct;
    private bool _workflowConfigRefreshScheduled;
    private WorkflowStage _currentTaskStage = WorkflowStage.Order;
    private int _activeSubTaskId;
    private string _activeEffectiveCookie;
    private string _originalTask1LinkUrl;
    private string _headlessStore1127OrdersUrl;
    private string _headlessStore1127OperatorId;
    private string _headlessStore1127OperatorGroupId;
    private string _headlessStore1127BuyerName;
    private string _headlessStore1127BuyerPhone;
    private DateTime _headlessStore1127CookieCapturedAtUtc = DateTime.MinValue;
    private bool _suppressTaskRefresh;
    private UiDarkModeMode _currentDarkModeMode = UiDarkModeMode.Auto;
    private DesktopPageMenuMode _pageMenuMode = DesktopPageMenuMode.Expanded;
    private bool _deferDailyLoginAfterNextStartup;
    private string _deferDailyLoginPasswordByTokenAfterNextStartup;
    private string _forceStartupPageTargetAfterNextLaunch;
    private string _deferDailyLoginAutoLoginToken;
    private long _deferDailyLoginSessionId;
    private long _deferDailyLoginAutoLoginSessionId;
    public MainWindow()
    {
        InitializeComponent();
        // Bindings are set right after InitializeComponent, so the controls display these
        // collections from the first layout pass.
        WorkflowList.ItemsSource = _workflows;
        ReportDataGrid.ItemsSource = _reportRows;
        Store1127OperatorComboBox.ItemsSource = _store1127Options;
        DailyStoreCombo.ItemsSource = _dailyStoreOptions;
        DailyHost.HostRequested += DailyHost_HostRequested;
        AccountHost.HostRequested += AccountHost_HostRequested;
        AccountHost.PageReady += AccountHost_PageReady;
        Store1127Host.HostRequested += Store1127Host_HostRequested;
        UpdateMainWindowPosture();
        IsVisibleChanged += MainWindow_IsVisibleChanged;

        // The readonly timer field can only be assigned here, which is why the timer is built in
        // the constructor and not in OnLoaded.
        _taskTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        // Because DispatcherTimer raises Tick on the UI thread, RefreshTaskPanel can read and
        // update controls directly, twice per second.
        _taskTimer.Tick += (_, _) => RefreshTaskPanel();
        _taskTimer.Start();

        // Subscribed last, so OnLoaded runs only after all bindings, handlers and the timer are in
        // place.
        Loaded += OnLoaded;
    }


    #region 代码拆分-1926-MainWindow窗口外壳、生命周期和日志
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:命名样式", Justification = "隐式生命周期/界面事件处理器保留原事件名，方便 WPF 设计器和现有事件绑定继续工作。")]
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Both command-line steps run before the shutdown check below, so their requests are read
        // even when the window then stops early.
        ApplyAutoLoginFromCommandLine();
        ApplyCoreAutoUiFromCommandLine();
        if (AppShutdownController.IsShuttingDown)
        {
            WriteAppLog("窗口初始化恢复被忽略：当前正在退出，静默更新入口已退出");
            return;
        }

        // Start pages are tried in priority order: a deferred workflow, then a deferred daily
        // login, then the workflow page, and otherwise the login page with an immediate login.
        if (TryRestoreDeferredWorkflowAfterStartup())
        {
            SwitchNavigation(WorkflowRunNavButton);
            RefreshWorkflowTable();
            WriteAppLog("启动上下文恢复：已退出更新模式恢复上一轮 Core 流程");
        }
        else if (TryRestoreDeferredDailyLoginStartup())
        {
            SwitchNavigation(MainLoginNavButton);
            // The returned task is discarded, so OnLoaded does not wait for the login to finish.
            _ = HandleDailyLoginRequestedAsync();
            WriteAppLog("启动上下文恢复：已退出更新模式直接恢复每日上岗登录");
        }
        else if (ShouldStartWithWorkflowPage())
        {
            SwitchNavigation(WorkflowRunNavButton);
            RefreshWorkflowTable();
        }
        else
        {
            SwitchNavigation(MainLoginNavButton);
            ShowDailyLoginAndStartLogin();
        }

        // Subscribing before applying the current scale means the window starts at the current
        // setting and follows later changes.
        UiTextScaleSettings.Changed += UiTextScaleSettings_Changed;
        UiTextScaleSettings.ApplyCurrentScaleToActiveTextTree();
    }
    private void ApplyCoreAutoUiFromCommandLine()
    {
        var argv = Environment.GetCommandLineArgs();
        // The stored Core auto action is handled before argv, so its request is applied first and
        // any command-line IGK or task is applied after it.
        var coreAutoTarget = TaskEngine.Step6.CoreAutoTaskActionStore.Load(TaskEngine.Step6.CoreAutoTaskActionExecutor.ActionKindCoreAuto);
        if (coreAutoTarget != null)
        {
            // A missing or non-positive target means task 6, so TargetTask 0 becomes 6 and
            // TargetTask 3 stays 3.
            var targetTask = coreAutoTarget.TargetTask <= 0 ? 6 : coreAutoTarget.TargetTask;
            ApplyWorkflowCoreAutoUiRequest(
                igk => Dispatcher.Invoke(() => SetWorkflowIgkForDispatch(igk)),
                targetTask,
                "core-auto-task-action",
                allowLiveUnfrozenIgk: true);
            WriteAppLog($"已读取全局 Core 自动任务 IGK：<redacted>，上岗类型：{coreAutoTarget.OnboardingCategoryId}，时间：{coreAutoTarget.RequestedAtLocal}");
        }

        // Starts at 1 because the first element of GetCommandLineArgs is the program path.
        for (var i = 1; i < argv.Length; i++)
        {
            switch (argv[i])
            {
                case "--igk" when i + 1 < argv.Length:
                    var commandLineIgk = argv[i + 1];
                    // The callback ignores the IGK it receives and always sets the value given
                    // after --igk; target 0 is normalized to 6 by the callee. The i++ below skips
                    // that value.
                    ApplyWorkflowCoreAutoUiRequest(_ => Dispatcher.Invoke(() => SetWorkflowIgkForDispatch(commandLineIgk)), 0, "command-line");
                    i++;
                    break;
                // The ++i inside the guard consumes the value even when it fails to parse or is
                // negative. For "--task 3" the target is 3, "--task 0" becomes 6, and "--task -1"
                // is skipped but still consumed.
                case "--task" when i + 1 < argv.Length && int.TryParse(argv[++i], out var targetTask) && targetTask >= 0:
                    ApplyWorkflowCoreAutoUiRequest(igk => Dispatcher.Invoke(() => SetWorkflowIgkForDispatch(igk)), targetTask, "command-line");
                    break;
            }
        }
    }

    public void ApplyWorkflowCoreAutoUiRequest(Action<string> setIgk, int targetTask, string source, bool allowLiveUnfrozenIgk = false)
    {
        var normalizedTargetTask = targetTask <= 0 ? 6 : targetTask;
        // Returns early unless Core is live, both IGK and SN_NEW are captured, or the caller
        // passes allowLiveUnfrozenIgk; only the stored-action path passes true.
        if (!TaskEngine.Step6.OrderValueSummaryRunner.HasLiveOrderValueCore &&
            (!TaskEngine.Step6.OrderValueSummaryRunner.HasCapturedIgk || !TaskEngine.Step6.OrderValueSummaryRunner.HasCapturedSnNew) &&
            !allowLiveUnfrozenIgk)
        {
            WriteAppLog($"忽略{source} Core 自动参数：当前 Core.exe 还没有冻结本场流量图 IGK/SN_NEW，本次自动零步骤会继续等待采集，降级为人工 Core 链路");
            return;
        }

        // Picks one of three log messages: Core live, IGK/SN_NEW not yet frozen but allowed, or
        // frozen.
        WriteAppLog(TaskEngine.Step6.OrderValueSummaryRunner.HasLiveOrderValueCore
            ? $"收到{source} Core 自动参数，当前 Core.exe 已启动；按本场只读查询 Step7 阈值、续查调度和错误邮件配置后继续自动流程"
            : allowLiveUnfrozenIgk && (!TaskEngine.Step6.OrderValueSummaryRunner.HasCapturedIgk || !TaskEngine.Step6.OrderValueSummaryRunner.HasCapturedSnNew)
                ? $"收到{source} Core 自动参数，当前 Core.exe 尚未冻结本场流量图 IGK/SN_NEW；按本场只读查询 Step7 阈值、续查调度和错误邮件配置后继续自动流程"
                : $"收到{source} Core 自动参数，已冻结本场流量图 IGK/SN_NEW，并按本场只读查询 Step7 阈值、续查调度和错误邮件配置");
        // When a workflow exists for the task, the runner's effective IGK is pushed and the run
        // starts as if StartStepButton had been clicked.
        if (EnsureWorkflowForGlobalTask(normalizedTargetTask))
        {
            setIgk(TaskEngine.Step6.OrderValueSummaryRunner.GetEffectiveIgk());
            WriteAppLog($"启动自动流程：任务 {normalizedTargetTask}{(normalizedTargetTask >= WorkflowTaskStepCount ? "（Core 自动参数）" : "")}");
            RunWorkflow(StartStepButton, null);
            return;
        }

        // Otherwise only the run settings are saved. The quiet flag is forced on during the save
        // and restored in finally, even if the save throws.
        var workflow = GetOrCreateSingleWorkflow();
        var wasAutomationQuiet = workflow.IsAutomationQuietCLine;
        workflow.IsAutomationQuietCLine = true;
        try
        {
            SaveWorkflowRunSettings(workflow);
        }
        finally
        {
            workflow.IsAutomationQuietCLine = wasAutomationQuiet;
        }

        RefreshWorkflowTable();
        // A target at or above WorkflowTaskStepCount uses the runner's effective IGK, and a lower
        // target uses the workflow's stored IGK.
        setIgk(normalizedTargetTask >= WorkflowTaskStepCount
            ? TaskEngine.Step6.OrderValueSummaryRunner.GetEffectiveIgk()
            : workflow.WorkflowIgk);
        WriteAppLog($"已读取{source}参数：IGK <redacted>，任务 {normalizedTargetTask}{(normalizedTargetTask >= WorkflowTaskStepCount ? "（Core 自动参数）" : "")}");
    }

    private static void CancelCoreAutoTaskActionPlannedRun()
    {
        // Each step has its own try, so a failure while clearing the timer state does not stop the
        // pending action from being cancelled. Failures go to the engine file log.
        try
        {
            TaskEngine.Step6.CoreAutoTaskActionExecutor.ClearCoreAutoTimerState();
        }
        catch (Exception ex)
        {
            EngineFileLogger.Write($"清理 Core 自动任务计划时间失败：{ex.Message}");
        }

        try
        {
            TaskEngine.Step6.CoreAutoTaskActionExecutor.CancelPendingAction();
        }
        catch (Exception ex)
        {
            EngineFileLogger.Write($"取消待执行 Core 自动任务失败：{ex.Message}");
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:命名样式", Justification = "隐式生命周期事件处理器必须继续使用 Window_Closing 事件名，不能随私有方法规则改名。")]
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only a shutdown already flagged by AppShutdownController runs the exit sequence; any
        // other close request falls through to hide.
        if (AppShutdownController.IsShuttingDown)
        {
            WriteAppLog("用户触发退出，正在停止当前流程并切换至后台任务执行...");
            AppendTaskLog(_currentTaskStage, _activeSubTaskId, $"子任务 {StageLabel(_currentTaskStage)}：正在结束当前阶段动作并保存进度");
            // Read before any stop call below, so the decision reflects the processes that were
            // running when exit began.
            var hadRunningCoreAutoChildren =
                _runningProcesses.ContainsKey("flow-monitor") ||
                _runningProcesses.ContainsKey("order-value-core");
            // Raises the shared cancel flag before workers are stopped, and quiet-guard mode
            // mirrors whether the process was started with the quiet-guard command.
            AppShutdownController.CancelRequested = true;
            AppShutdownController.QuietGuardMode = AppShutdownController.IsQuietGuardCommand;
            if (AppShutdownController.QuietGuardMode)
            {
                try
                {
                    AppShutdownController.EnsureQuietGuardRecordLogged();
                }
                catch
                {
                    // ignored
                }
            }
            try
            {
                CancelCoreAutoTaskActionPlannedRun();
            }
            catch
            {
                // ignored
            }
            try
            {
                StopQuietGuardMonitoring();
            }
            catch
            {
                // ignored
            }
            StopStoreCollectionThread();
            StopCollectorExternalProcess();
            StopDailyLoginThread();
            StopFlow2AccountMonitorTimer();
            StopFlow2AccountMonitorThread();
            StopTeamTokenRefreshThreads();
            StopTeamClickAutomationThreads();
            _taskTimer.Stop();
            StopPerformanceNavigationTimer();
            // Core children get a soft stop request first and are terminated right after it.
            if (hadRunningCoreAutoChildren)
            {
                // 点击退出只表示结束诊断，不允许为了关闭程序把 Core 子流程收尾成“已完成”。
                try
                {
                    // 先请求温和停止，避免把 Core 正在执行的点击、下错误单或收货诊断硬拆成半步。
                    RequestCoreAutoChildrenSoft("user-exit");
                    TerminateCoreAutoChildren("user-exit");
                }
                catch
                {
                    // ignored
                }
            }
            try
            {
                var diagnosticStoppedEdges = AppShutdownController.StopLiveDiagnosticEdges();
                if (diagnosticStoppedEdges > 0)
                {
                    UpdateCollectorRuntimeHints();
                    var accumulatedCookieOrders = GetAccumulatedCookieValidOrders();
                    // Only the URL scheme word ("https", "http" or a placeholder) is logged, never
                    // the order URL itself.
                    var urlWord = accumulatedCookieOrders.OrderUrl.StartsWithIgnoreCase("https://")
                        ? "https"
                        : accumulatedCookieOrders.OrderUrl.StartsWithIgnoreCase("http://")
                            ? "http"
                            : "无";
                    WriteAppLog($"退出诊断触发收尾停止：已停止表单链路={diagnosticStoppedEdges > 0} 查询订单={accumulatedCookieOrders.OrderCount}单 订单链接={urlWord}");
                }
            }
            catch
            {
                // ignored
            }
            // UI settings are saved before the shared cancellation token is cancelled and the
            // process is forced to exit.
            SaveUiSettings();
            AppShutdownController.OperationCancellationSource.Cancel();
            EnsureCoreAutoChildrenNotLeftRunning("user-exit");
            ForceExitSoon();
            TryForceCloseBrowserWindows();
            ForceExitNow();
            // Lets the close proceed if execution reaches this line after the forced-exit calls.
            e.Cancel = false;
            return;
        }

        WriteAppLog("主窗口关闭请求已被转为最小化，进程保持驻留");
        // Cancelling the close and hiding the minimized window keeps the process running, so the
        // close button alone never exits the app.
        e.Cancel = true;
        WindowState = WindowState.Minimized;
        Hide();
    }

    private static void MaybeCompleteCoreAutoTaskAction(Dictionary<string, Dictionary<string, string>> accumulatedCookieOrders)
    {
        try
        {
            // Exceptions are logged, not rethrown, so a failed result write cannot break the
            // caller.
            TaskEngine.Step6.CoreAutoTaskActionExecutor.CompleteCurrentActionIfReady(accumulatedCookieOrders);
        }
        catch (Exception ex)
        {
            EngineFileLogger.Write($"Core 自动任务结果写入失败：{ex.Message}");
        }
    }
    private static void TryForceCloseBrowserWindows()
    {
        try
        {
            // Browser process trees are closed before the managed browser windows, and any failure
            // is swallowed so the exit can continue.
            TaskEngine.Browser.WorkflowBrowserManager.CloseAllBrowserProcessTrees();
            TaskEngine.Browser.WorkflowBrowserManager.CloseAll();
        }
        catch
        {
            // Browser 清理失败不影响程序继续退出。
        }
    }
    /// <summary>
    /// Thin forwarders to UiAppLog so the rest of the class logs through one short name.
    /// </summary>
    private static void WriteAppLog(string message) => UiAppLog.Write(message);
    private static void WriteBrowserDecision(
        string accountLabel,
        string logName,
        string strategy,
        bool expectedExisting,
        bool usedExisting,
        string reason) =>
        UiAppLog.WriteBrowserDecision(accountLabel, logName, strategy, expectedExisting, usedExisting, reason);

    private void ShowLoginRequiredTip(string fromHint)
    {
        // Does nothing unless the window is both visible and active, so a hidden or background
        // window never pops up a login prompt.
        if (!IsVisible || !IsActive)
        {
            return;
        }

        // Falls back to the main login page only when no login browser could be focused or started
        // from the hint; the message asking for a new QR-code login is shown in both cases.
        if (!TryFocusOrStartLoginBrowserFromHint(fromHint))
        {
            SwitchNavigation(MainLoginNavButton);
        }

        setDisplay("掌柜账号登录态已失效，请重新扫码登录。");
    }
    #endregion 代码拆分-1926-MainWindow窗口外壳、生命周期和日志
}

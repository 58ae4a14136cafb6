using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra;

/// <summary>本机状态落盘与界面偏好。</summary>
public partial class MainWindow
{
    /// <summary>跑马灯取不到发布说明时显示的内置公告（取第一条非空的）。</summary>
    private static readonly string[] BuiltInChangelog =
    {
        "美团、饿了么门店统一管理：录入并登录一次，以后直接打开商家后台；登录态随账号同步到其它电脑。",
    };

    /// <summary>The audit list keeps the newest entries only, the same number a backup merge keeps.</summary>
    private const int AuditEntryLimit = 3000;

    /// <summary>
    /// Records a user-visible change in the audit list and the status bar, then marks the state
    /// dirty and restarts the 600 ms save timer, so several changes close together are written once.
    /// </summary>
    private void SaveState(string action, string detail)
    {
        auditEntries.Add(new AuditEntry(DateTime.Now, action, detail));
        while (auditEntries.Count > AuditEntryLimit) auditEntries.RemoveAt(0);
        lastActionText = detail.Length > 0 ? $"{action}（{detail}）" : action;
        stateDirty = true;
        stateSaveTimer.Stop();
        stateSaveTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>
    /// Tick of the save timer. It stops the timer itself, so each restart writes once. Products are
    /// never written (they live only for this run), as in OnClosing; a failed write keeps the state
    /// dirty so closing tries again.
    /// </summary>
    private void FlushStateSave()
    {
        stateSaveTimer.Stop();
        if (!stateDirty) return;
        stateDirty = false;
        if (smokeFreshNoSave) return;
        try
        {
            dataStore.Save(new AppState([.. stores], [], [.. auditEntries]));
        }
        catch (Exception ex)
        {
            stateDirty = true;
            AppLog.Write("保存本地数据失败", ex);
        }
    }

    // The labels the store-entry pages put before the owner's name (MerchantBrowserView's ownerLabels).
    private static readonly Regex OwnerLabelPrefix = new(
        @"^\s*(?:实名姓名|实名认证|法人姓名|经营者姓名|负责人姓名|店铺归属人|归属人|联系人姓名|店主姓名)\s*[：:]\s*",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Owner text of a store as a note: the label in front is dropped ("归属人：张三" → "张三") and the
    /// platform's "not provided" placeholder becomes empty.
    /// </summary>
    private static string CleanOwnerNote(string note)
    {
        string text = OwnerLabelPrefix.Replace(note ?? "", "").Trim();
        return text == "平台未提供" ? "" : text;
    }

    /// <summary>Puts back what the last run left: window place and size, filters and keywords.</summary>
    private void ApplySavedUiPrefs()
    {
        // SanitizeWindowBounds has zeroed any size that was not usable.
        if (uiPrefs.WindowWidth > 0 && uiPrefs.WindowHeight > 0)
        {
            var saved = new Rect(uiPrefs.WindowLeft, uiPrefs.WindowTop, uiPrefs.WindowWidth, uiPrefs.WindowHeight);
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            Width = saved.Width;
            Height = saved.Height;
            // A place on a screen that is no longer attached is not restored; the window then
            // opens where it would by default.
            if (screen.IntersectsWith(saved))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = saved.Left;
                Top = saved.Top;
            }
        }
        if (uiPrefs.WindowMaximized) WindowState = WindowState.Maximized;
        selectedPlatformFilter = string.IsNullOrWhiteSpace(uiPrefs.StorePlatformFilter) ? "全部平台" : uiPrefs.StorePlatformFilter;
        if (SearchBox is not null) SearchBox.Text = uiPrefs.StoreSearch;
        stockKeyword = uiPrefs.StockKeyword;
        if (CopyFilterDuplicate is not null) CopyFilterDuplicate.IsChecked = uiPrefs.CopyFilterDuplicate;
        if (uiPrefs.CopyPlatform is "美团" or "饿了么") copyEntryPlatform = uiPrefs.CopyPlatform;
        // MarqueeTick only scrolls while the host is visible.
        if (MarqueeHost is not null && !uiPrefs.MarqueeEnabled) MarqueeHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>Counterpart of ApplySavedUiPrefs, run when the window closes.</summary>
    private void SaveUiPrefs()
    {
        // RestoreBounds holds the normal size while the window is maximized or minimized.
        Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        if (!bounds.IsEmpty)
        {
            uiPrefs.WindowLeft = bounds.Left;
            uiPrefs.WindowTop = bounds.Top;
            uiPrefs.WindowWidth = bounds.Width;
            uiPrefs.WindowHeight = bounds.Height;
        }
        uiPrefs.WindowMaximized = WindowState == WindowState.Maximized;
        uiPrefs.LastNavKey = currentNavKey;
        uiPrefs.StorePlatformFilter = selectedPlatformFilter;
        uiPrefs.StoreSearch = SearchBox?.Text ?? "";
        uiPrefs.StockKeyword = stockKeyword;
        uiPrefs.CopyFilterDuplicate = CopyFilterDuplicate?.IsChecked == true;
        uiPrefs.CopyPlatform = copyEntryPlatform;
        uiPrefs.Save();
    }

    /// <summary>AutoCloseOverlayCheck Checked/Unchecked: the choice is saved at once.</summary>
    private void AutoCloseOverlay_Changed(object sender, RoutedEventArgs e)
    {
        // Events raised while the window is still being built carry no user choice.
        if (!uiPrefsReady || AutoCloseOverlayCheck is null) return;
        uiPrefs.AutoCloseOverlay = AutoCloseOverlayCheck.IsChecked == true;
        uiPrefs.Save();
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra;

/// <summary>「正在处理」浮层（复制、采集）与门店录入进度小窗。</summary>
public partial class MainWindow
{
    private Grid? progressOverlay;
    private TextBlock? progressOverlayTitle;
    private TextBlock? progressOverlaySubtitle;
    private TextBlock? progressOverlayStatus;
    private Button? progressOverlayStop;
    private Button? progressOverlayClose;
    private ProgressBar? progressOverlayBar;
    private DateTime progressOverlayStartedAt;
    // One entry card serves every store entry; recordWindow points at it only while it is shown.
    private RecordProgressWindow? recordCard;

    /// <summary>
    /// Covers the window with the busy layer of a copy ("copy") or a capture ("capture", whose
    /// browser the stop button stops). The overlay timer keeps its status and elapsed time current.
    /// </summary>
    private void ShowProgressOverlay(string title, string subtitle, string kind, string stopLabel, MerchantBrowserView? view = null)
    {
        EnsureProgressOverlay();
        overlayKind = kind;
        overlayCaptureView = view;
        overlayCaptureText = "";
        progressOverlayStartedAt = DateTime.Now;
        progressOverlayTitle!.Text = title;
        progressOverlaySubtitle!.Text = subtitle;
        progressOverlayStop!.Content = stopLabel;
        progressOverlayStop.IsEnabled = true;
        progressOverlayStop.Visibility = Visibility.Visible;
        progressOverlayClose!.Visibility = Visibility.Collapsed;
        progressOverlayBar!.Visibility = Visibility.Visible;
        progressOverlay!.Visibility = Visibility.Visible;
        // The layer covers the header, so the marquee pauses (MarqueeTick checks the host).
        if (MarqueeHost is not null) MarqueeHost.Visibility = Visibility.Collapsed;
        overlayTimer.Start();
        UpdateProgressOverlay();
    }

    /// <summary>Overlay timer tick: renders the running job's progress into the layer or the entry card.</summary>
    private void UpdateProgressOverlay()
    {
        string elapsed = "已用时 " + FormatOverlayElapsed(DateTime.Now - progressOverlayStartedAt);
        switch (overlayKind)
        {
            case "record":
                recordCard?.Apply($"第 {overlayRecordStep} / 3 步", overlayRecordText, elapsed, overlayRecordStep, 3);
                break;
            case "copy":
            case "capture":
                string status = overlayKind == "capture" ? overlayCaptureText : CopyProgressText?.Text ?? "";
                if (progressOverlayStatus is not null)
                {
                    progressOverlayStatus.Text = (status.Length > 0 ? status : "正在处理…") + "\n" + elapsed;
                }
                break;
            default:
                overlayTimer.Stop();
                break;
        }
    }

    /// <summary>
    /// End of a copy or capture run. With 「操作成功后自动关闭」 on, a run that did not fail closes the
    /// layer; otherwise the layer stays with the summary until the user closes it.
    /// </summary>
    private void FinishProgressOverlay(string summary)
    {
        if (overlayKind is not ("copy" or "capture") || progressOverlay is null) return;
        string kind = overlayKind;
        bool failed = kind == "copy" && copyNotifyFailed;
        string elapsed = FormatOverlayElapsed(DateTime.Now - progressOverlayStartedAt);
        if (uiPrefs.AutoCloseOverlay && !failed)
        {
            HideProgressOverlay();
            return;
        }
        overlayTimer.Stop();
        overlayKind = "";
        overlayCaptureView = null;
        string result = kind == "copy"
            ? (copyNotifyText.Length > 0 ? copyNotifyText : CopyProgressText?.Text ?? "")
            : overlayCaptureText;
        progressOverlayTitle!.Text = summary;
        progressOverlayStatus!.Text = (result.Length > 0 ? result + "\n" : "") + "用时 " + elapsed;
        progressOverlayStop!.Visibility = Visibility.Collapsed;
        progressOverlayBar!.Visibility = Visibility.Collapsed;
        progressOverlayClose!.Visibility = Visibility.Visible;
    }

    /// <summary>Hides the layer or the entry card at once.</summary>
    private void HideProgressOverlay()
    {
        overlayTimer.Stop();
        if (overlayKind == "record")
        {
            overlayRecordView = null;
            overlayRecordCancel = null;
        }
        overlayKind = "";
        overlayCaptureView = null;
        if (progressOverlay is not null) progressOverlay.Visibility = Visibility.Collapsed;
        if (MarqueeHost is not null && uiPrefs.MarqueeEnabled) MarqueeHost.Visibility = Visibility.Visible;
        recordCard?.HideCard();
        recordWindow = null;
    }

    /// <summary>
    /// The merchant login of a store entry was detected: the entry card shows the steps (AddStore has
    /// set the step and text) until the store is saved or the entry is cancelled.
    /// </summary>
    private void ShowRecordProgress(string platform, MerchantBrowserView view)
    {
        overlayKind = "record";
        overlayRecordView = view;
        overlayRecordPlatform = platform;
        progressOverlayStartedAt = DateTime.Now;
        if (recordCard is null)
        {
            recordCard = new RecordProgressWindow();
            recordCard.Attach(this);
            recordCard.CancelRequested = () => overlayRecordCancel?.Invoke();
            recordCard.ShowPageRequested = () =>
            {
                // Brings the entry page to the front so the user can see what it is reading.
                if (MerchantTabs.Items.OfType<TabItem>().FirstOrDefault(tab => ReferenceEquals(tab.Content, overlayRecordView)) is { } tab)
                {
                    ShowMerchantTabs();
                    MerchantTabs.SelectedItem = tab;
                }
                Activate();
            };
        }
        recordCard.SetHeader($"正在录入{overlayRecordPlatform}门店",
            "已登录商家后台，美宝正在自动读取门店名称、门店 ID、城市和手机号，读完会自动保存，请不要关闭录入页面。");
        recordWindow = recordCard;
        recordCard.ShowCard();
        overlayTimer.Start();
        UpdateProgressOverlay();
    }

    private static string FormatOverlayElapsed(TimeSpan elapsed)
        => elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss");

    /// <summary>
    /// Builds the layer once and lays it over the whole window content (MainWindow.xaml's root Grid,
    /// spanning every row and column).
    /// </summary>
    private void EnsureProgressOverlay()
    {
        if (progressOverlay is not null) return;
        var ink = new SolidColorBrush(Color.FromRgb(0x4A, 0x32, 0x42));
        var grey = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        progressOverlayTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = ink, TextWrapping = TextWrapping.Wrap };
        progressOverlaySubtitle = new TextBlock { FontSize = 13, Margin = new Thickness(0, 8, 0, 0), Foreground = grey, TextWrapping = TextWrapping.Wrap };
        progressOverlayStatus = new TextBlock { FontSize = 13, Margin = new Thickness(0, 12, 0, 0), Foreground = ink, TextWrapping = TextWrapping.Wrap };
        progressOverlayBar = new ProgressBar
        {
            Height = 8,
            IsIndeterminate = true,
            Margin = new Thickness(0, 14, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(255, 111, 174)),
            Background = new SolidColorBrush(Color.FromRgb(255, 233, 244)),
        };
        progressOverlayStop = new Button
        {
            Padding = new Thickness(18, 7, 18, 7),
            Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x53, 0x3D)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
        };
        progressOverlayClose = new Button { Content = "关闭", Padding = new Thickness(18, 7, 18, 7), Visibility = Visibility.Collapsed };
        progressOverlayStop.Click += (_, _) =>
        {
            // Disabled at once so a second click cannot ask twice.
            progressOverlayStop.IsEnabled = false;
            progressOverlayStop.Content = "正在停止…";
            if (overlayKind == "capture") overlayCaptureView?.RequestStopCapture();
            else if (overlayKind == "copy") StopFullCopy_Click(this, new RoutedEventArgs());
        };
        progressOverlayClose.Click += (_, _) => HideProgressOverlay();
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(26, 22, 26, 22),
            Width = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Children =
                {
                    progressOverlayTitle,
                    progressOverlaySubtitle,
                    progressOverlayBar,
                    progressOverlayStatus,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 18, 0, 0),
                        Children = { progressOverlayStop, progressOverlayClose },
                    },
                },
            },
        };
        progressOverlay = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0x2B, 0x1B, 0x26)),
            Visibility = Visibility.Collapsed,
            Children = { card },
        };
        Panel.SetZIndex(progressOverlay, 1000);
        var root = (Grid)Content;
        Grid.SetRowSpan(progressOverlay, Math.Max(1, root.RowDefinitions.Count));
        Grid.SetColumnSpan(progressOverlay, Math.Max(1, root.ColumnDefinitions.Count));
        root.Children.Add(progressOverlay);
    }
}

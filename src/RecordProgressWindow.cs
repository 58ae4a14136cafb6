/*
 * Shows a small borderless progress card pinned to the bottom-right of an owner window, fed
 * through SetHeader and Apply and shown or hidden with ShowCard and HideCard. Attach hooks the
 * owner's move, resize, state and close events, so SyncPlacement recomputes size and position on
 * each change and hides the card while the owner is minimized. The cardVisible flag records
 * whether the card is wanted, apart from actual visibility, so restoring the owner brings it back.
 * The two buttons only raise the CancelRequested and ShowPageRequested callbacks, and closing the
 * card just hides it until the owner itself closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Norvetra;

/// <summary>录入进度小窗：无边框、不抢焦点、不进任务栏。父窗口最小化时自动跟着隐藏。</summary>
public sealed class RecordProgressWindow : Window
{
    private readonly TextBlock titleText;
    private readonly TextBlock subtitleText;
    private readonly ProgressBar bar;
    private readonly TextBlock counterText;
    private readonly TextBlock detailText;
    private readonly TextBlock elapsedText;
    private readonly Button showButton;
    private readonly Button cancelButton;

    /// <summary>
    /// Window currently followed; Attach replaces it, DetachHost clears it, and SyncPlacement does
    /// nothing while it is null.
    /// </summary>
    private Window? host;
    /// <summary>
    /// Whether the card is wanted on screen. It differs from IsVisible while the owner is
    /// minimized: the window is hidden but this stays true, so the next placement shows it again.
    /// </summary>
    private bool cardVisible;
    /// <summary>
    /// Set once the owner starts closing or has closed, so the Closing handler stops turning a
    /// close into a hide.
    /// </summary>
    private bool closingForGood;

    public RecordProgressWindow()
    {
        titleText = new TextBlock { FontSize = 17, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0x32, 0x42)), TextWrapping = TextWrapping.Wrap };
        subtitleText = new TextBlock { FontSize = 13, Margin = new Thickness(0, 8, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)), TextWrapping = TextWrapping.Wrap };
        bar = new ProgressBar
        {
            Height = 14,
            Minimum = 0,
            Maximum = 3,
            Value = 1,
            Margin = new Thickness(0, 14, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6F, 0xAE)),
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE9, 0xF4)),
        };
        counterText = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6F, 0xAE)), TextWrapping = TextWrapping.Wrap };
        detailText = new TextBlock { FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)), TextWrapping = TextWrapping.Wrap };
        elapsedText = new TextBlock { FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)) };
        showButton = new Button { Content = "显示录入页面", Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(0, 0, 10, 0) };
        cancelButton = new Button { Content = "取消录入", Padding = new Thickness(18, 7, 18, 7), Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x53, 0x3D)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };

        // A transparent, borderless window that is not activated when shown, so progress updates
        // do not take focus from the owner; WPF requires WindowStyle.None when AllowsTransparency
        // is true.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // Width is fixed here and reset by SyncPlacement, while the height follows the text
        // content.
        SizeToContent = SizeToContent.Height;
        Width = 620;
        SnapsToDevicePixels = true;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Children = { showButton, cancelButton },
        };
        var content = new StackPanel
        {
            Children = { titleText, subtitleText, bar, counterText, detailText, elapsedText, actions },
        };
        // The outer margin keeps room inside the transparent window for the drop shadow, which
        // would otherwise be clipped at the window edge.
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(26, 22, 26, 22),
            Margin = new Thickness(16),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 7, Direction = 270, Opacity = 0.45, Color = Color.FromRgb(0x0B, 0x1B, 0x2B) },
            Child = content,
        };
        Content = card;

        showButton.Click += (_, _) => ShowPageRequested?.Invoke();
        cancelButton.Click += (_, _) =>
        {
            // Disabled after the first click so repeated clicks raise CancelRequested only once;
            // ShowCard restores the button for the next stage.
            cancelButton.IsEnabled = false;
            cancelButton.Content = "正在取消…";
            CancelRequested?.Invoke();
        };
        Closing += (_, e) =>
        {
            // When the owner is closing, the close goes through instead of becoming a hide.
            if (closingForGood) return;
            e.Cancel = true; // 关掉小窗不代表取消录入：改为隐藏等下一阶段再出。
            HideCard();
        };
    }

    public Action? CancelRequested { get; set; }
    public Action? ShowPageRequested { get; set; }
    public bool IsCardVisible => cardVisible;

    public void Attach(Window owner)
    {
        // Attaching the same owner again returns early so its events are not subscribed twice; a
        // different owner first has the old one's handlers removed.
        if (ReferenceEquals(host, owner)) return;
        DetachHost();
        host = owner;
        // Setting Owner keeps the card in front of the owner window.
        Owner = owner;
        owner.LocationChanged += HostChanged;
        owner.SizeChanged += HostChanged;
        owner.StateChanged += HostChanged;
        owner.Closing += HostClosing;
        owner.Closed += HostClosed;
    }

    public void SetHeader(string title, string subtitle)
    {
        titleText.Text = title;
        subtitleText.Text = subtitle;
        // New text can change the card's height, so the position is recomputed to keep the card's
        // bottom anchored above the owner's bottom edge.
        if (cardVisible) SyncPlacement();
    }

    public void Apply(string counter, string detail, string elapsed, int step, int totalSteps)
    {
        counterText.Text = counter;
        detailText.Text = detail;
        elapsedText.Text = elapsed;
        // The range is clamped so a zero or negative total still gives a maximum of 1, and the
        // value stays inside it: step 5 of 3 shows 3 of 3, step -1 shows 0.
        bar.Maximum = Math.Max(totalSteps, 1);
        bar.Value = Math.Min(Math.Max(step, 0), bar.Maximum);
        if (cardVisible) SyncPlacement();
    }

    public void ShowCard()
    {
        // The cancel button is reset because an earlier cancel click left it disabled with the
        // cancelling text.
        cardVisible = true;
        cancelButton.IsEnabled = true;
        cancelButton.Content = "取消录入";
        // Placing before Show lets the window appear at its final spot; the second placement after
        // UpdateLayout uses the real ActualHeight, which before the first show may be zero and
        // fall back to 250. Show is also called directly because SyncPlacement returns without
        // showing when no owner is attached.
        SyncPlacement();
        if (!IsVisible) Show();
        UpdateLayout();
        SyncPlacement();
    }

    public void HideCard()
    {
        // Clearing the flag first stops later owner move or state events from showing the card
        // again through SyncPlacement.
        cardVisible = false;
        if (IsVisible) Hide();
    }

    private void DetachHost()
    {
        if (host is null) return;
        host.LocationChanged -= HostChanged;
        host.SizeChanged -= HostChanged;
        host.StateChanged -= HostChanged;
        host.Closing -= HostClosing;
        host.Closed -= HostClosed;
        host = null;
    }

    private void HostChanged(object? sender, EventArgs e) => SyncPlacement();
    private void HostClosing(object? sender, System.ComponentModel.CancelEventArgs e) => closingForGood = true;
    /// <summary>
    /// Once the owner is gone the card unsubscribes from it and closes for real; closingForGood
    /// lets the Closing handler allow it.
    /// </summary>
    private void HostClosed(object? sender, EventArgs e)
    {
        closingForGood = true;
        DetachHost();
        try { Close(); } catch { }
    }

    /// <summary>贴在父窗口右下角（像微信下载小窗）；父窗口最小化时小窗也隐藏。</summary>
    private void SyncPlacement()
    {
        Window? owner = host;
        if (owner is null) return;
        // While minimized the window is hidden but cardVisible is kept, so the StateChanged on
        // restore shows it again.
        if (owner.WindowState == WindowState.Minimized)
        {
            if (IsVisible) Hide();
            return;
        }
        // PointToScreen returns device pixels, which are divided by the DPI scale to get the
        // device-independent units that Left and Top use.
        DpiScale dpi = VisualTreeHelper.GetDpi(owner);
        Point origin = owner.PointToScreen(new Point(0, 0));
        double ownerLeft = origin.X / dpi.DpiScaleX;
        double ownerTop = origin.Y / dpi.DpiScaleY;
        // The owner width minus 60, clamped to 420 to 620: an owner 1000 wide gives 620, 500 gives
        // 440, 400 gives 420.
        Width = Math.Max(420, Math.Min(620, owner.ActualWidth - 60));
        UpdateLayout();
        double height = ActualHeight > 0 ? ActualHeight : 250;
        // The card sits 30 units in from the owner's right edge and 58 above its bottom, never
        // closer than 10 to its left or top; with the owner at left 100, 1000 wide, and a card of
        // 620, Left is 100 + 350 = 450.
        Left = Math.Round(ownerLeft + Math.Max(owner.ActualWidth - Width - 30, 10));
        Top = Math.Round(ownerTop + Math.Max(owner.ActualHeight - height - 58, 10));
        if (cardVisible && !IsVisible) Show();
    }
}

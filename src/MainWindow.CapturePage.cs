/*
 * Drives two pages of the main window: a capture page that lists a chosen store's captured
 * products, and a store-copy page that picks source and target stores. The capture flow goes from
 * the store combo through RefreshCaptureView to ApplyCaptureFilter, and StartCapture_Click runs a
 * browser view that is kept per store and reports progress back into the status text. On the copy
 * page, RefreshCopyStores rebuilds the option lists only when a signature of platforms, keywords
 * and store details changes, then ApplyCopyStoreFilter restores selections and reloads rows. The
 * shared copyRefreshing flag suppresses selection-changed handlers while item sources are swapped.
 * Timer-driven helpers at the end scroll and recolor the marquee, pulse the update button and bob
 * the mascots.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

public partial class MainWindow
{
    // ---------- 采集：每家门店的商品资料 ----------

    private static void AddTextColumn(DataGrid grid, string header, string path, DataGridLength width, double minWidth = 0)
    {
        // Cells are vertically centered and cut off with an ellipsis instead of wrapping, so long
        // product names keep every row at one height.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path),
            Width = width,
            MinWidth = minWidth,
            ElementStyle = new Style(typeof(TextBlock))
            {
                Setters =
                {
                    new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
                }
            }
        });
    }

    /// <summary>
    /// Adds a fixed-width checkbox column bound to each row's IsSelected property.
    /// </summary>
    private static void AddCheckColumn(DataGrid grid)
    {
        var checkBox = new FrameworkElementFactory(typeof(CheckBox));
        // The binding is two-way and updates on PropertyChanged, so ticking a box writes to the
        // row at once rather than waiting for the grid to commit the cell edit.
        checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        checkBox.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkBox.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "选择",
            CellTemplate = new DataTemplate { VisualTree = checkBox },
            Width = 52
        });
    }

    private void RefreshCaptureStores()
    {
        // The second argument is passed as true here, while the copy page passes false when it
        // builds its lists.
        var options = CopyStoreOption.Build(stores, true);
        // Assigning ItemsSource can raise CaptureStore_Changed; the flag makes that handler skip,
        // so the view is refreshed exactly once, by the explicit call after the finally block.
        copyRefreshing = true;
        try
        {
            CaptureStoreBox.ItemsSource = options;
            // Keeps the current store when it is still in the new list; otherwise falls back to
            // the first option, or to null when there are no stores.
            if (CaptureStoreBox.SelectedItem is not CopyStoreOption current || !options.Contains(current))
            {
                CaptureStoreBox.SelectedItem = options.FirstOrDefault();
            }
        }
        finally
        {
            copyRefreshing = false;
        }
        RefreshCaptureView();
    }

    private Store? SelectedCaptureStore() => ResolveStoreOption(CaptureStoreBox.SelectedItem as CopyStoreOption);

    private void CaptureStore_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!copyRefreshing)
        {
            RefreshCaptureView();
        }
    }

    /// <summary>
    /// Rebuilds the capture rows for the selected store, rebuilds the category list with counts,
    /// and then re-applies the filter.
    /// </summary>
    private void RefreshCaptureView()
    {
        var store = SelectedCaptureStore();
        captureStoreName = store?.Name ?? "";
        captureRows.Clear();
        if (store is not null)
        {
            // Only products that belong to this store and have a non-blank PlatformId are shown;
            // with no store selected the grid ends up empty.
            captureRows.AddRange(products.Where(product =>
                ProductStoreMatch.BelongsTo(product, store)
                && !string.IsNullOrWhiteSpace(product.PlatformId))
                .Select(product => new ProductRow(product)));
        }
        // 分类按采集到的商品分类自动列出，带数量
        var categoryOptions = new List<string> { $"全部商品 ({captureRows.Count})" };
        // Categories are grouped by TagName and listed most populous first. For example, 5 drinks
        // and 2 snacks give "全部商品 (7)", "drinks (5)", "snacks (2)".
        categoryOptions.AddRange(captureRows.GroupBy(row => row.TagName)
            .OrderByDescending(group => group.Count())
            .Select(group => $"{group.Key} ({group.Count()})"));
        CaptureCategoryList.ItemsSource = categoryOptions;
        // Selecting index 0 resets the view to all products whenever the store changes. The
        // explicit ApplyCaptureFilter call below makes sure the grid is updated even if no
        // selection event fires.
        CaptureCategoryList.SelectedIndex = 0;
        ApplyCaptureFilter();
    }

    private void CaptureCategory_Changed(object sender, SelectionChangedEventArgs e)
    {
        // When the list has no selection, for instance while its ItemsSource is being replaced,
        // the filter falls back to the all-products label.
        captureCategoryFilter = (CaptureCategoryList.SelectedItem as string) ?? "全部商品";
        ApplyCaptureFilter();
    }

    private void ApplyCaptureFilter()
    {
        // Strips the trailing " (count)" from the label. LastIndexOf is used so a tag that itself
        // contains '(' keeps its own text: "A(B) (3)" becomes "A(B)".
        var filter = captureCategoryFilter.Contains('(')
            ? captureCategoryFilter[..captureCategoryFilter.LastIndexOf('(')].Trim()
            : captureCategoryFilter;
        // Any label starting with the all-products prefix shows every row; other labels must match
        // TagName exactly.
        var rows = filter.StartsWith("全部商品")
            ? captureRows.ToList()
            : captureRows.Where(row => row.TagName == filter).ToList();
        CaptureGrid.ItemsSource = rows;
        // The status line distinguishes three cases: no store selected, a store with nothing
        // captured yet, and shown versus total counts.
        if (captureStoreName.Length == 0)
        {
            CaptureStatusText.Text = "请先选择门店";
        }
        else if (captureRows.Count == 0)
        {
            CaptureStatusText.Text = $"{captureStoreName}：还没有采集过商品，点“开始采集”";
        }
        else
        {
            CaptureStatusText.Text = $"{captureStoreName}：共 {captureRows.Count} 个商品，当前显示 {rows.Count} 个";
        }
    }

    private async void StartCapture_Click(object sender, RoutedEventArgs e)
    {
        var store = SelectedCaptureStore();
        if (store is null)
        {
            CaptureStatusText.Text = "请先选择要采集的门店";
            return;
        }
        // 同一家店保留同一个采集窗口，反复采集时不用每次重新登录
        var view = EnsureCaptureView(store);
        AppLog.Write($"开始采集门店商品：{store.Name}");
        CaptureStatusText.Text = "正在采集…";
        ShowProgressOverlay($"正在采集「{store.Name}」的商品", $"来源：{store.Platform}　门店 ID {store.Id}", "capture", "停止采集", view);
        // The await runs on the UI thread's context, so the status, the refresh and the overlay
        // updates below all run back on the UI thread after capture ends or is stopped.
        var result = await view.CaptureProductsAsync(autoOpen: false);
        AppLog.Write($"采集结束：{store.Name}｜{result}");
        CaptureStatusText.Text = result;
        // Rows are rebuilt from products, which MergeCapturedProducts updates through the view's
        // callback.
        RefreshCaptureView();
        FinishProgressOverlay("采集结束");
    }

    /// <summary>
    /// Returns the cached browser view when it belongs to the same store, keyed as "platform:id";
    /// otherwise it tears down the old view and hosts a new one.
    /// </summary>
    private MerchantBrowserView EnsureCaptureView(Store store)
    {
        if (captureView is not null && captureViewStore == store.Platform + ":" + store.Id)
        {
            return captureView;
        }
        var old = captureView;
        // The fields and the host are cleared before the old view is stopped, so nothing refers to
        // the old view while it shuts down.
        captureView = null;
        captureViewStore = "";
        CaptureBrowserHost.Child = null;
        if (old is not null)
        {
            try
            {
                // A failure while stopping is only logged, so the old view still reaches
                // ShutdownBrowserView.
                old.RequestStopCapture();
            }
            catch (Exception exception)
            {
                AppLog.WriteIgnored(exception);
            }
            ShutdownBrowserView(old);
        }
        // Captured products flow back through MergeCapturedProducts; progress text always goes to
        // the overlay field, but goes to the status line only while the capture page is visible.
        var view = new MerchantBrowserView(store, onProductsCaptured: MergeCapturedProducts)
        {
            CaptureProgress = text =>
            {
                overlayCaptureText = text;
                if (CapturePage.Visibility == Visibility.Visible)
                {
                    CaptureStatusText.Text = text;
                }
            }
        };
        captureView = view;
        captureViewStore = store.Platform + ":" + store.Id;
        CaptureBrowserHost.Child = view;
        return view;
    }

    private void StopCapture_Click(object sender, RoutedEventArgs e)
    {
        // This only requests a stop; StartCapture_Click's await finishes later and then writes the
        // final status.
        captureView?.RequestStopCapture();
        CaptureStatusText.Text = "已请求停止，等待当前页返回…";
    }

    private void ToggleCaptureBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (CaptureBrowserHost.Visibility == Visibility.Visible)
        {
            CaptureBrowserHost.Visibility = Visibility.Collapsed;
            // Height is set along with Visibility, and the expanded height is fixed at 420.
            CaptureBrowserHost.Height = 0;
        }
        else
        {
            CaptureBrowserHost.Visibility = Visibility.Visible;
            CaptureBrowserHost.Height = 420;
        }
    }

    private void ExportCapture_Click(object sender, RoutedEventArgs e)
    {
        // Exports the rows currently shown in the grid, so an active category filter limits the
        // file; it falls back to all capture rows if the grid source is not a ProductRow sequence.
        var rows = CaptureGrid.ItemsSource as IEnumerable<ProductRow> ?? captureRows;
        var lines = new[] { "商品名称,规格,分类,平台商品ID,售价,库存,状态,条码" }
            .Concat(rows.Select(row => Csv(row.Name, row.Spec, row.TagName, row.PlatformId, row.Price, row.Stock, row.Status, row.Product.UpcCode)));
        ExportCsv("美宝商品采集", lines);
    }

    private void RefreshCopyStores()
    {
        // XAML 的 Loaded 事件会在 InitializeComponent() return 之前触发，
        // 那时这些控件字段还是 null——绝不能直接访问。
        if (CopySourceBox is null || CopyTargetBox is null || CopyModeSame is null || CopyModeCross is null || CopyModeHint is null)
        {
            return;
        }
        var sourcePlatform = copyEntryPlatform;
        // Cross mode copies to the other platform; otherwise source and target use the same
        // platform.
        var targetPlatform = CopyModeCross.IsChecked == true ? OtherPlatform(copyEntryPlatform) : copyEntryPlatform;
        // The signature covers both platforms, both keywords and every relevant store's fields, so
        // any edit to a store or filter forces a rebuild.
        var signature = BuildCopyStoreSignature(sourcePlatform, targetPlatform);
        if (signature == copySourceSignature)
        {
            AppLog.WriteDebug("店铺复制：跳过重载（门店列表与筛选未变化）");
            return;
        }
        // The unfiltered lists are kept so keyword filtering and the no-match fallback can be
        // applied without rebuilding them.
        copySourceAllStores = CopyStoreOption.Build(stores.Where(store => store.Platform == sourcePlatform), false);
        copyTargetAllStores = CopyStoreOption.Build(stores.Where(store => store.Platform == targetPlatform), false);
        ApplyCopyStoreFilter();
    }

    // 按关键词筛门店，匹配门店名称和备注（人员姓名）；关键词为空则显示全部。
    private static List<CopyStoreOption> FilterCopyStoreOptions(IEnumerable<CopyStoreOption> options, string keyword)
    {
        // An empty keyword returns every option; otherwise CopyStoreOption.Matches decides each
        // option.
        return keyword.Length == 0 ? options.ToList() : options.Where(option => option.Matches(keyword)).ToList();
    }

    private string BuildCopyStoreSignature(string sourcePlatform, string targetPlatform)
    {
        // Stores are sorted by platform and id with ordinal comparison, so the signature does not
        // depend on the order of the stores list.
        string Describe(IEnumerable<Store> items) => string.Join("|", items
            .OrderBy(item => item.Platform, StringComparer.Ordinal)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => $"{item.Platform}:{item.Id}:{item.Name}:{item.Phone}:{item.Note}"));
        var sourceStores = Describe(stores.Where(store => store.Platform == sourcePlatform));
        var targetStores = Describe(stores.Where(store => store.Platform == targetPlatform));
        return $"{sourcePlatform}→{targetPlatform}|{copySourceKeyword}|{copyTargetKeyword}|{sourceStores}|{targetStores}";
    }

    private void ApplyCopyStoreFilter()
    {
        var sourceOptions = FilterCopyStoreOptions(copySourceAllStores, copySourceKeyword);
        var targetOptions = FilterCopyStoreOptions(copyTargetAllStores, copyTargetKeyword);
        // 关键词没匹配到任何门店时回退显示全部，避免下拉框变成空白误操作。
        if (sourceOptions.Count == 0) sourceOptions = copySourceAllStores.ToList();
        // Same fallback as the source list: an empty result after filtering shows the full target
        // list.
        if (targetOptions.Count == 0) targetOptions = copyTargetAllStores.ToList();
        // Prevents CopySource_Changed and CopyTarget_Changed from reloading while the lists and
        // selections are swapped; LoadCopyRows runs once afterwards.
        copyRefreshing = true;
        try
        {
            CopySourceBox.ItemsSource = sourceOptions;
            CopyTargetBox.ItemsSource = targetOptions;
            if (CopySourceBox.SelectedItem is not CopyStoreOption currentSource || !sourceOptions.Contains(currentSource))
            {
                CopySourceBox.SelectedItem = sourceOptions.FirstOrDefault();
            }
            var currentSourceOption = CopySourceBox.SelectedItem as CopyStoreOption;
            // The target is re-picked when it dropped out of the list or equals the source store.
            // It prefers the first option that is a different store, and only falls back to the
            // first option (possibly the source) when none exists. Platforms differ in cross mode,
            // so a clash can only occur in same-platform mode.
            if (CopyTargetBox.SelectedItem is not CopyStoreOption currentTarget || !targetOptions.Contains(currentTarget) || SameStoreOption(currentTarget, currentSourceOption))
            {
                CopyTargetBox.SelectedItem = targetOptions.FirstOrDefault(option => !SameStoreOption(option, currentSourceOption)) ?? targetOptions.FirstOrDefault();
            }
        }
        finally
        {
            copyRefreshing = false;
        }
        UpdateCopySearchButton(true);
        UpdateCopySearchButton(false);
        UpdateCopyModeHint();
        LoadCopyRows();
        // The signature is recorded only after a full apply, so the next RefreshCopyStores with
        // unchanged inputs returns early.
        copySourceSignature = BuildCopyStoreSignature(copyEntryPlatform, CopyModeCross.IsChecked == true ? OtherPlatform(copyEntryPlatform) : copyEntryPlatform);
    }

    private static bool SameStoreOption(CopyStoreOption left, CopyStoreOption? right) => right is not null && left.Platform == right.Platform && left.Id == right.Id;

    private void UpdateCopySearchButton(bool source)
    {
        var button = source ? CopySourceSearchButton : CopyTargetSearchButton;
        if (button is null)
        {
            return;
        }
        var keyword = source ? copySourceKeyword : copyTargetKeyword;
        var filtered = keyword.Length > 0;
        // A non-empty keyword turns the button orange and bold so an active filter is visible.
        button.Content = filtered ? "🔍 已筛选" : "🔍 搜索";
        button.Foreground = new SolidColorBrush(filtered ? Color.FromRgb(230, 126, 34) : Color.FromRgb(48, 71, 100));
        button.FontWeight = filtered ? FontWeights.Bold : FontWeights.Normal;
    }

    private void SearchCopySource_Click(object sender, RoutedEventArgs e)
    {
        SearchCopyStores(source: true);
    }

    private void SearchCopyTarget_Click(object sender, RoutedEventArgs e)
    {
        SearchCopyStores(source: false);
    }

    // 点击顶栏的门店搜索按钮：弹出关键词输入框，按门店名称 / 备注（人员姓名）筛选下拉框。
    private void SearchCopyStores(bool source)
    {
        var allOptions = source ? copySourceAllStores : copyTargetAllStores;
        // With no stores on this side, the dialog is not shown at all.
        if (allOptions.Count == 0)
        {
            MessageBox.Show("当前平台还没有录入门店，请先到「全部门店」添加门店后再搜索。", "美宝门店搜索", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var currentKeyword = source ? copySourceKeyword : copyTargetKeyword;
        var window = new TextEntryWindow(source ? "搜索源门店" : "搜索目标门店", currentKeyword,
            "输入门店名称、备注（人员姓名）或门店 ID 关键词（留空显示全部门店）", "搜索")
        {
            Owner = this
        };
        // Cancelling the dialog leaves the keyword and lists unchanged.
        if (window.ShowDialog() != true)
        {
            return;
        }
        var keyword = window.Value;
        // A keyword matching nothing is reset to empty, so the filter shows all stores instead of
        // being stored as a dead filter.
        if (keyword.Length > 0 && FilterCopyStoreOptions(allOptions, keyword).Count == 0)
        {
            MessageBox.Show($"没有找到名称或备注包含「{keyword}」的门店，已恢复显示全部门店。", "美宝门店搜索", MessageBoxButton.OK, MessageBoxImage.Information);
            keyword = "";
        }
        if (source)
        {
            copySourceKeyword = keyword;
        }
        else
        {
            copyTargetKeyword = keyword;
        }
        copySourceSignature = "";
        ApplyCopyStoreFilter();
        AppLog.Write($"店铺复制：{(source ? "源" : "目标")}门店筛选改为「{(keyword.Length == 0 ? "全部" : keyword)}」");
    }

    /// <summary>
    /// Any platform value other than the one compared here gets the second glyph and colors.
    /// </summary>
    private static string PlatformGlyph(string platform) => platform == "饿了么" ? "饿" : "美";

    private static Brush PlatformBadgeBrush(string platform) => new SolidColorBrush(
        platform == "饿了么" ? Color.FromRgb(0x00, 0x91, 0xFF) : Color.FromRgb(0xFF, 0xC3, 0x00));

    private static Brush PlatformGlyphBrush(string platform) => new SolidColorBrush(
        platform == "饿了么" ? Colors.White : Color.FromRgb(0x5A, 0x3D, 0x00));

    private void UpdateCopyModeHint()
    {
        if (CopyModeHint is null)
        {
            return;
        }
        // The page badge and the source badge always show the entry platform; only the target
        // badge follows cross mode.
        var targetPlatform = CopyModeCross.IsChecked == true ? OtherPlatform(copyEntryPlatform) : copyEntryPlatform;
        CopyModeHint.Text = $"复制方向 {copyEntryPlatform} → {targetPlatform}　已上线";
        CopyModeHint.Foreground = new SolidColorBrush(Color.FromRgb(0xB2, 0x5E, 0x00));
        if (CopyPageBadge is not null)
        {
            CopyPageBadge.Background = PlatformBadgeBrush(copyEntryPlatform);
            CopyPageBadgeText.Text = PlatformGlyph(copyEntryPlatform);
            CopyPageBadgeText.Foreground = PlatformGlyphBrush(copyEntryPlatform);
        }
        if (CopySourceBadge is not null)
        {
            CopySourceBadge.Background = PlatformBadgeBrush(copyEntryPlatform);
            CopySourceBadgeText.Text = PlatformGlyph(copyEntryPlatform);
            CopySourceBadgeText.Foreground = PlatformGlyphBrush(copyEntryPlatform);
        }
        if (CopyTargetBadge is not null)
        {
            CopyTargetBadge.Background = PlatformBadgeBrush(targetPlatform);
            CopyTargetBadgeText.Text = PlatformGlyph(targetPlatform);
            CopyTargetBadgeText.Foreground = PlatformGlyphBrush(targetPlatform);
        }
    }

    /// <summary>
    /// Prefers the release notes with their version, then the first non-blank built-in changelog
    /// entry, then a fixed welcome text.
    /// </summary>
    private string BuildMarqueeText(UpdateInfo? latest)
    {
        if (latest is not null && !string.IsNullOrWhiteSpace(latest.Notes))
        {
            return $"　◆　v{latest.Version} 更新内容：{latest.Notes.Trim()}　◆　";
        }
        var firstContent = BuiltInChangelog.FirstOrDefault(entry => !string.IsNullOrWhiteSpace(entry));
        return $"　◆　{firstContent ?? "欢迎使用美宝"}　◆　";
    }

    private async Task LoadMarqueeNotesAsync()
    {
        try
        {
            // A null result leaves the marquee text as it was.
            var latest = await updateService.GetLatestAsync();
            // 发布说明只影响跑马灯文案；取不到时保留内置公告。
            if (latest is null || MarqueeText is null)
            {
                return;
            }
            MarqueeText.Text = BuildMarqueeText(latest);
            // Restarts the scroll at the right edge so the new text scrolls in from the start.
            marqueeOffset = MarqueeHost.ActualWidth;
        }
        catch (Exception exception)
        {
            AppLog.Write("加载更新公告失败", exception);
        }
    }

    private void MarqueeTick()
    {
        if (MarqueeText is null || MarqueeHost is null || MarqueeTransform is null)
        {
            return;
        }
        // 忙碌覆盖层盖住顶栏时不滚动：省掉无意义的重绘。
        if (MarqueeHost.Visibility != Visibility.Visible)
        {
            return;
        }
        // 窗口最小化时宽度会被重置为 0，不能拿它给文字重新定位
        if (WindowState == WindowState.Minimized)
        {
            return;
        }
        var hostWidth = MarqueeHost.ActualWidth;
        var textWidth = MarqueeText.ActualWidth;
        // Skips the tick until layout has given both elements a real width, which avoids wrapping
        // against a zero width.
        if (hostWidth < 4 || textWidth < 4)
        {
            return;
        }

        // Moves 2.4 px left per tick and wraps once the text has fully left the left edge plus a
        // 60 px gap. For example, with a text width of 300 the text restarts at the host's right
        // edge once the offset reaches -360.
        marqueeOffset -= 2.4;
        if (marqueeOffset <= -textWidth - 60)
        {
            marqueeOffset = hostWidth;
        }
        MarqueeTransform.X = marqueeOffset;

        marqueeTicks++;
        if (RuntimeUpdateButton is not null && RuntimeUpdateButton.Visibility == Visibility.Visible)
        {
            // The sine term keeps the opacity between 0.7 and 1.0, with a period of about 88 ticks
            // (2π × 14).
            RuntimeUpdateButton.Opacity = 0.7 + (0.3 * (0.5 + (0.5 * Math.Sin(marqueeTicks / 14.0))));
        }

        // Recolors every 8th tick; since each recolor moves the hue by 5°, a full cycle takes 72
        // recolors, or 576 ticks.
        if (marqueeTicks % 8 == 0)
        {
            MarqueeText.Foreground = MarqueeBrush();
        }
    }

    // 吉祥物浮动：小动物守着当前页面，各自不同频率轻轻上下浮动。
    // 只渲染变换，不做任何频繁布局，对页面性能几乎没影响。
    private void MascotTick()
    {
        if (WindowState == WindowState.Minimized)
        {
            return;
        }
        // Every mascot uses the same phase step; they differ only in amplitude and phase offset,
        // so they move out of step with one another.
        mascotPhase += 0.09;
        BobMascot(MascotCatA, 3.4, 0.0);
        BobMascot(MascotCatB, 2.4, 1.3);
        BobMascot(MascotBunnyA, 3.0, 0.6);
        BobMascot(MascotBunnyB, 2.4, 2.1);
        BobMascot(MascotPandaA, 2.6, 1.7);
        BobMascot(MascotPandaB, 2.4, 0.4);
    }

    private void BobMascot(FrameworkElement? element, double amplitude, double phase)
    {
        if (element is null)
        {
            return;
        }
        // Each element gets one TranslateTransform on first use, cached in mascotTransforms; this
        // replaces any RenderTransform it already had.
        if (!mascotTransforms.TryGetValue(element, out var transform))
        {
            transform = new TranslateTransform();
            element.RenderTransform = transform;
            mascotTransforms[element] = transform;
        }
        // The result is rounded to two decimals, giving a vertical offset within ±amplitude.
        transform.Y = Math.Round(Math.Sin(mascotPhase + phase) * amplitude, 2);
    }

    // 文字颜色每次变化 5°，三段渐变色相依次错开 80°。
    private Brush MarqueeBrush()
    {
        marqueeHue = (marqueeHue + 5) % 360;
        // One gradient brush is created once and then reused; later calls only change its stop
        // colors.
        if (marqueeBrush is null)
        {
            marqueeBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            marqueeBrush.GradientStops.Add(new GradientStop(HueColor(marqueeHue), 0));
            marqueeBrush.GradientStops.Add(new GradientStop(HueColor(marqueeHue + 80), 0.5));
            marqueeBrush.GradientStops.Add(new GradientStop(HueColor(marqueeHue + 160), 1));
            return marqueeBrush;
        }
        marqueeBrush.GradientStops[0].Color = HueColor(marqueeHue);
        marqueeBrush.GradientStops[1].Color = HueColor(marqueeHue + 80);
        marqueeBrush.GradientStops[2].Color = HueColor(marqueeHue + 160);
        return marqueeBrush;
    }

    /// <summary>
    /// Converts a hue to RGB in HSL space with saturation 0.95 and lightness 0.68. For example, hue
    /// 0 gives chroma 0.608 and match 0.376, which yields RGB (251, 96, 96).
    /// </summary>
    private static Color HueColor(double hue)
    {
        // Wraps any hue into 0–360, including negative values: -30 becomes 330.
        hue = (hue % 360 + 360) % 360;
        const double saturation = 0.95;
        const double lightness = 0.68;
        var chroma = (1 - Math.Abs((2 * lightness) - 1)) * saturation;
        var secondary = chroma * (1 - Math.Abs(((hue / 60) % 2) - 1));
        var match = lightness - (chroma / 2);
        var (red, green, blue) = hue switch
        {
            < 60 => (chroma, secondary, 0.0),
            < 120 => (secondary, chroma, 0.0),
            < 180 => (0.0, chroma, secondary),
            < 240 => (0.0, secondary, chroma),
            < 300 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary)
        };
        return Color.FromRgb((byte)Math.Round((red + match) * 255), (byte)Math.Round((green + match) * 255), (byte)Math.Round((blue + match) * 255));
    }

    private void CopySource_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!copyRefreshing)
        {
            // A new source changes the rows to copy, so they are reloaded.
            LoadCopyRows();
        }
    }

    private void CopyTarget_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!copyRefreshing)
        {
            // A new target only changes the summary; the loaded rows come from the source and stay
            // as they are.
            UpdateCopySummary();
        }
    }
}

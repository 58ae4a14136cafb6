/*
 * Builds a modal WPF dialog in code where the user picks one Meituan store and one Eleme store,
 * chooses which side is the master, and chooses whether stock counts, listing status or both are
 * synced. The given stores are split by their Platform string into two choice lists, which feed
 * the two combo boxes. Initial selections are made only once the window has loaded, falling back
 * from saved keys to the hint store to a pairing score. Each search button opens a text prompt and
 * selects the first matching store. The caller reads Selection after ShowDialog returns true; on
 * cancel it stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra;

/// <summary>Dialog for choosing the two stores, the master side and what to sync between the platforms.</summary>
public sealed class StockSyncWindow : Window
{
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(74, 50, 66));
    private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(139, 108, 124));
    private static readonly Brush PinkBrush = new SolidColorBrush(Color.FromRgb(255, 111, 174));
    /// <summary>
    /// Only stores whose Platform equals the platform string exactly land here. These lists are the
    /// boxes' ItemsSource, so SelectedItem is either one of these objects or null.
    /// </summary>
    private readonly List<StockSyncStoreChoice> meituanChoices;
    private readonly List<StockSyncStoreChoice> elemeChoices;
    private readonly ComboBox meituanBox;
    private readonly ComboBox elemeBox;
    private readonly ComboBox directionBox;
    private readonly CheckBox stockCheck;
    private readonly CheckBox statusCheck;

    public StockSyncWindow(IReadOnlyList<Store> stores, string preferredMeituanKey, string preferredElemeKey, StockSyncDirection preferredDirection, bool preferredSyncStock, bool preferredSyncStatus, Store? hintStore)
    {
        meituanChoices = BuildChoices(stores.Where(store => store.Platform == "美团"));
        elemeChoices = BuildChoices(stores.Where(store => store.Platform == "饿了么"));
        Title = "evbedor · 双平台一键同步"; Width = 720; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        meituanBox = new ComboBox { Height = 34, MinWidth = 390, VerticalContentAlignment = VerticalAlignment.Center };
        elemeBox = new ComboBox { Height = 34, MinWidth = 390, VerticalContentAlignment = VerticalAlignment.Center };
        directionBox = new ComboBox { Height = 34, MinWidth = 390, SelectedIndex = 0, VerticalContentAlignment = VerticalAlignment.Center };
        stockCheck = new CheckBox { Content = "同步库存数量", IsChecked = preferredSyncStock, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,24,0) };
        statusCheck = new CheckBox { Content = "同步上架 / 下架状态", IsChecked = preferredSyncStatus, VerticalAlignment = VerticalAlignment.Center };
        directionBox.Items.Add("美团 → 饿了么（以美团为主）"); directionBox.Items.Add("饿了么 → 美团（以饿了么为主）");
        // Index 0 is the first item added above, Meituan as master. Any direction other than
        // MeituanToEleme maps to index 1, and StartSync reads the index back the same way.
        directionBox.SelectedIndex = preferredDirection == StockSyncDirection.MeituanToEleme ? 0 : 1;
        meituanBox.ItemsSource = meituanChoices;
        elemeBox.ItemsSource = elemeChoices;

        // The search button chooses its list by comparing the platform string, so any value other
        // than the Meituan string searches the Eleme list.
        Grid BuildStoreRow(string label, ComboBox box, string platform)
        {
            var grid = new Grid { Margin = new Thickness(0,12,0,0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = label, Foreground = TextBrush, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(box, 1); grid.Children.Add(box);
            var search = new Button { Content = "🔍 搜索", Padding = new Thickness(12,5,12,5), Margin = new Thickness(8,0,0,0), ToolTip = $"按名称、备注人员或店铺 ID 搜索{platform}门店" };
            Grid.SetColumn(search,2); grid.Children.Add(search);
            search.Click += (_, _) => SearchStore(box, platform == "美团" ? meituanChoices : elemeChoices, platform);
            return grid;
        }

        var relation = new Grid { Margin = new Thickness(0,12,0,0) };
        relation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        relation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        relation.Children.Add(new TextBlock { Text="以谁为准", Foreground=TextBrush, FontWeight=FontWeights.SemiBold, VerticalAlignment=VerticalAlignment.Center });
        Grid.SetColumn(directionBox,1); relation.Children.Add(directionBox);
        var checks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,16,0,0) };
        checks.Children.Add(stockCheck); checks.Children.Add(statusCheck);
        var noteBorder = new Border { Background = new SolidColorBrush(Color.FromRgb(255,246,251)), BorderBrush = new SolidColorBrush(Color.FromRgb(255,220,235)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding=new Thickness(14,11,14,11), Margin=new Thickness(0,16,0,0) };
        noteBorder.Child = new TextBlock
        {
            Text = "只同步目标门店已经存在的商品，以货架号匹配；同货架号多规格时再用规格唯一确认。\n货架号重复、缺失或无法唯一确认时会跳过并列入结果，不会新增、删除商品。\n“售罄”会保持上架并把目标库存写成 0；“已下架”才会把目标商品下架。",
            Foreground = MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, LineHeight=21
        };
        var start = new Button { Content="开始同步", Padding=new Thickness(22,8,22,8), Background=new SolidColorBrush(Color.FromRgb(34,160,107)), Foreground=Brushes.White, BorderThickness=new Thickness(0), FontWeight=FontWeights.Bold };
        var cancel = new Button { Content="取消", Padding=new Thickness(22,8,22,8), Margin=new Thickness(10,0,0,0) };
        var actions = new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Margin=new Thickness(0,18,0,0) };
        actions.Children.Add(start); actions.Children.Add(cancel);
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new Border { Width=34, Height=34, CornerRadius=new CornerRadius(10), Background=PinkBrush, Child=new TextBlock { Text="⇄", Foreground=Brushes.White, FontSize=20, FontWeight=FontWeights.Bold, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center } });
        header.Children.Add(new TextBlock { Text="双平台一键同步", FontSize=23, FontWeight=FontWeights.Bold, Foreground=TextBrush, Margin=new Thickness(11,0,0,0), VerticalAlignment=VerticalAlignment.Center });
        var root = new StackPanel { Margin = new Thickness(26,22,26,22) };
        root.Children.Add(header);
        root.Children.Add(new TextBlock { Text="把主门店的库存和售卖状态同步到另一个平台，让同一老板的美团店与饿了么店保持一致。", Foreground=MutedBrush, Margin=new Thickness(0,8,0,14), TextWrapping=TextWrapping.Wrap });
        root.Children.Add(BuildStoreRow("美团门店", meituanBox, "美团")); root.Children.Add(BuildStoreRow("饿了么门店", elemeBox, "饿了么")); root.Children.Add(relation); root.Children.Add(checks); root.Children.Add(noteBorder); root.Children.Add(actions);
        Content = root;
        // Setting DialogResult closes a window shown with ShowDialog; Selection is left untouched,
        // so it stays null.
        cancel.Click += (_, _) => DialogResult = false;
        start.Click += (_, _) => StartSync();
        // The constructor arguments are captured here and used once the window has loaded; this
        // runs after both ItemsSource lists are in place.
        Loaded += (_, _) => InitializeSelection(preferredMeituanKey, preferredElemeKey, hintStore);
    }

    public StockSyncSelection? Selection { get; private set; }

    /// <summary>
    /// The label is the name, then " · note" if the note is not blank, then the Id in full-width
    /// parentheses. For example, name "A", blank note and Id "9" give "A（9）". The combo boxes show
    /// it through StockSyncStoreChoice.ToString.
    /// </summary>
    private static List<StockSyncStoreChoice> BuildChoices(IEnumerable<Store> stores) => stores.Select(store =>
    {
        string note = string.IsNullOrWhiteSpace(store.Note) ? "" : " · " + store.Note;
        return new StockSyncStoreChoice(store, $"{store.Name}{note}（{store.Id}）");
    }).ToList();

    private void InitializeSelection(string preferredMeituanKey, string preferredElemeKey, Store? hintStore)
    {
        // With either list empty, nothing is preselected; StartSync later reports which platform
        // has no stores.
        if (meituanChoices.Count == 0 || elemeChoices.Count == 0) return;
        // Fallback order: the saved key, then the hint store if it is a Meituan store, then the
        // first Meituan choice. So this side always gets a selection.
        var meituan = FindByKey(meituanChoices, preferredMeituanKey)
            ?? (hintStore?.Platform == "美团" ? FindByStore(meituanChoices, hintStore) : null)
            ?? meituanChoices[0];
        meituanBox.SelectedItem = meituan;

        // Same order for Eleme, except that the last resort scores the Eleme stores against the
        // Meituan store chosen above. This is why the Meituan side must be resolved first. A
        // Meituan hint store therefore pairs through BestMatch.
        var paired = FindByKey(elemeChoices, preferredElemeKey)
            ?? (hintStore?.Platform == "饿了么" ? FindByStore(elemeChoices, hintStore) : null)
            ?? BestMatch(meituan, elemeChoices);
        // BestMatch returns null when no store scores above zero or the top score is tied; the
        // first Eleme choice is then selected.
        elemeBox.SelectedItem = paired ?? elemeChoices[0];
    }

    private static StockSyncStoreChoice? BestMatch(StockSyncStoreChoice source, IReadOnlyList<StockSyncStoreChoice> candidates)
    {
        // Sorted by score, highest first; ties are broken by label in current-culture order, so
        // the result does not depend on input order. Examples: scores 5 and 3 return the 5; scores
        // 5 and 5 return null; a top score of 0 returns null.
        var scored = candidates.Select(candidate => (choice: candidate, score: StockCrossPlatformSync.PairScore(source.Store, candidate.Store)))
            .OrderByDescending(item => item.score).ThenBy(item => item.choice.Label, StringComparer.CurrentCulture).ToList();
        if (scored.Count == 0 || scored[0].score <= 0) return null;
        // Never guess between equally plausible stores; the user must choose explicitly.
        if (scored.Count > 1 && scored[1].score == scored[0].score) return null;
        return scored[0].choice;
    }

    /// <summary>
    /// A blank or null key matches nothing. Otherwise the first choice whose KeyFor(platform, id)
    /// string equals the key exactly wins.
    /// </summary>
    private static StockSyncStoreChoice? FindByKey(IEnumerable<StockSyncStoreChoice> choices, string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        return choices.FirstOrDefault(choice => StoreSessionSync.KeyFor(choice.Store.Platform, choice.Store.Id) == key);
    }

    /// <summary>
    /// Matches on Platform and Id rather than object identity, so a Store instance that is not in
    /// the list can still find its choice.
    /// </summary>
    private static StockSyncStoreChoice? FindByStore(IEnumerable<StockSyncStoreChoice> choices, Store store)
        => choices.FirstOrDefault(choice => choice.Store.Platform == store.Platform && choice.Store.Id == store.Id);

    /// <summary>
    /// Cancelling the prompt or entering only whitespace changes nothing. The trimmed keyword is
    /// matched case-insensitively as a substring of name, note or Id. Only the first match in list
    /// order is selected, and other matches are ignored silently.
    /// </summary>
    private void SearchStore(ComboBox target, IReadOnlyList<StockSyncStoreChoice> choices, string platform)
    {
        var input = new TextEntryWindow("搜索" + platform + "门店", "", "输入门店名称、备注人员或店铺 ID 关键词", "搜索") { Owner = this };
        if (input.ShowDialog() != true) return;
        string keyword = input.Value.Trim();
        if (keyword.Length == 0) return;
        var matches = choices.Where(choice => choice.Store.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || choice.Store.Note.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || choice.Store.Id.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) { MessageBox.Show(this, $"没有找到包含“{keyword}”的{platform}门店。", "evbedor"); return; }
        target.SelectedItem = matches[0];
        target.Focus();
    }

    /// <summary>
    /// Checks run in order: both platforms have stores, both boxes have a selection, at least one
    /// option is ticked. Each failure shows a message and returns, leaving the dialog open and
    /// Selection unchanged.
    /// </summary>
    private void StartSync()
    {
        if (meituanChoices.Count == 0) { MessageBox.Show(this, "本机还没有美团门店，请先到「全部门店」录入门店并刷新。", "evbedor"); return; }
        if (elemeChoices.Count == 0) { MessageBox.Show(this, "本机还没有饿了么门店，请先到「全部门店」录入门店并刷新。", "evbedor"); return; }
        if (meituanBox.SelectedItem is not StockSyncStoreChoice meituanChoice || elemeBox.SelectedItem is not StockSyncStoreChoice elemeChoice) { MessageBox.Show(this, "请选择要同步的美团店和饿了么店。", "evbedor"); return; }
        if (stockCheck.IsChecked != true && statusCheck.IsChecked != true) { MessageBox.Show(this, "请至少选择“同步库存数量”或“同步上架 / 下架状态”中的一项。", "evbedor"); return; }
        // Index 1 means Eleme is master; index 0, and any other index, means Meituan is master.
        var direction = directionBox.SelectedIndex == 1 ? StockSyncDirection.ElemeToMeituan : StockSyncDirection.MeituanToEleme;
        // IsChecked is a nullable bool; comparing with true turns an indeterminate (null) state
        // into false.
        Selection = new StockSyncSelection(meituanChoice.Store, elemeChoice.Store, direction, stockCheck.IsChecked == true, statusCheck.IsChecked == true);
        DialogResult = true;
    }
}

/// <summary>
/// Pairs a store with its display label. The ToString override supplies the text the combo boxes
/// show, and record equality compares both Store and Label.
/// </summary>
public sealed record StockSyncStoreChoice(Store Store, string Label)
{
    public override string ToString() => Label;
}

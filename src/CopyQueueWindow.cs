/*
 * Lets a store manager build a queue of source-to-target store copy tasks and run them in order
 * through the owning MainWindow. The task collection is passed in and shared with the caller, so
 * rows added or removed here are the caller's rows too. The add button asks the currentSelection
 * callback for the current pair, rejects a missing or duplicate pair, then renumbers. A run
 * snapshots the rows to process, marks them waiting, and hands them to RunCopyQueueAsync with
 * success and failure callbacks that write each row's Status, while the running flag keeps a
 * second run from starting.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra;

/// <summary>
/// 「多店一键复制队列」窗口：先选「源门店 → 目标门店」，点「➕ 添加」把这一对关系存进队列，
/// 然后随便换门店再添加下一条；最后点「▶ 开始队列」，美宝按队列顺序一家家自动复制。
/// </summary>
public sealed class CopyQueueWindow : Window
{
    /// <summary>
    /// This collection is shared with the caller and bound as the grid's ItemsSource, so adds,
    /// removes and clears show in the grid without an explicit refresh.
    /// </summary>
    private readonly ObservableCollection<CopyQueueRow> tasks;
    private readonly DataGrid grid;
    private readonly Button runButton;
    private readonly Button retryButton;
    /// <summary>
    /// Stays true from StartRun until the finally block in RunAsync; it blocks re-entry and
    /// disables both run buttons.
    /// </summary>
    private bool running;

    /// <summary>
    /// Reads and writes the hint line built in the constructor, which replaces the field's initial
    /// TextBlock.
    /// </summary>
    public string HintText
    {
        get => hint.Text;
        set => hint.Text = value;
    }

    private TextBlock hint = new();

    /// <summary>
    /// The add button treats a null result from currentSelection as having no complete pair chosen.
    /// </summary>
    public CopyQueueWindow(ObservableCollection<CopyQueueRow> tasks, Func<(Store, Store)?> currentSelection)
    {
        this.tasks = tasks;
        Title = "多店复制队列";
        Width = 760;
        Height = 520;
        MinWidth = 620;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(255, 246, 251));

        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 标题 + 说明
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 清单
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 按钮

        // 标题
        var head = new StackPanel();
        head.Children.Add(new TextBlock
        {
            Text = "多店复制队列",
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(74, 50, 66))
        });
        hint = new TextBlock
        {
            // 说明只讲「怎么操作」，不写程序在后台怎样工作（那属于实现细节，店长读了反而困惑）
            Text = "先把「源门店 → 目标门店」选好，点「➕ 添加当前选择」存成任务；可以多家店排在一起，点「▶ 开始队列」美宝会按顺序一家家自动复制。",
            Foreground = new SolidColorBrush(Color.FromRgb(139, 108, 124)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10)
        };
        head.Children.Add(hint);
        Grid.SetRow(head, 0);
        root.Children.Add(head);

        // 清单：一行 = 一个任务（结果写在「状态」列里）
        grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 38,
            FontSize = 13,
            Background = Brushes.White,
            BorderThickness = new Thickness(0),
            ItemsSource = tasks
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "序号", Binding = new System.Windows.Data.Binding(nameof(CopyQueueRow.TaskNo)), Width = 52 });
        grid.Columns.Add(new DataGridTextColumn { Header = "源门店", Binding = new System.Windows.Data.Binding("Source.Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "源门店 ID", Binding = new System.Windows.Data.Binding("Source.Id"), Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = "目标门店", Binding = new System.Windows.Data.Binding("Target.Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "目标门店 ID", Binding = new System.Windows.Data.Binding("Target.Id"), Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new System.Windows.Data.Binding(nameof(CopyQueueRow.Status)), Width = 150 });
        Grid.SetRow(grid, 1);
        root.Children.Add(grid);

        // 按钮条
        var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var addButton = MakeButton("➕ 添加当前选择", "#7E57C2", (_, _) =>
        {
            var pair = currentSelection();
            if (pair is null)
            {
                hint.Text = "先在复制页选好「源门店」和「目标门店」，再点添加。";
                return;
            }
            var (source, target) = pair.Value;
            // A pair counts as a duplicate only when platform and id match on both sides; names
            // are not compared.
            var duplicate = tasks.Any(row => row.Source.Platform == source.Platform && row.Source.Id == source.Id
                                          && row.Target.Platform == target.Platform && row.Target.Id == target.Id);
            if (duplicate)
            {
                hint.Text = $"队列里已经有「{source.Name} → {target.Name}」这条任务了，不用重复添加。";
                return;
            }
            tasks.Add(new CopyQueueRow(source, target));
            // Task numbers are 1-based strings recomputed from list position after each add or
            // remove.
            Renumber();
            hint.Text = $"已添加：{source.Name} → {target.Name}（共 {tasks.Count} 条任务）";
        });
        bar.Children.Add(addButton);

        var removeButton = MakeButton("➖ 移除选中", "#8B6C7C", (_, _) =>
        {
            if (grid.SelectedItem is CopyQueueRow row)
            {
                tasks.Remove(row);
                Renumber();
                hint.Text = "已移除：" + row.Source.Name + " → " + row.Target.Name;
            }
        });
        removeButton.Margin = new Thickness(8, 0, 0, 0);
        bar.Children.Add(removeButton);

        var clearButton = MakeButton("🧹 清空队列", "#8B6C7C", (_, _) =>
        {
            // No renumbering is needed because the list is now empty; CollectionChanged then
            // disables the run button.
            tasks.Clear();
            hint.Text = "队列已清空。";
        });
        clearButton.Margin = new Thickness(8, 0, 0, 0);
        bar.Children.Add(clearButton);

        runButton = MakeButton("▶ 开始队列", "#22A06B", (_, _) => StartRun());
        runButton.Margin = new Thickness(24, 0, 0, 0);
        bar.Children.Add(runButton);

        retryButton = MakeButton("🔁 失败任务重跑", "#E67E22", (_, _) => StartRun(onlyFailed: true));
        retryButton.Margin = new Thickness(8, 0, 0, 0);
        bar.Children.Add(retryButton);

        var closeButton = MakeButton("关闭", "#5B4351", (_, _) => Close());
        closeButton.Margin = new Thickness(8, 0, 0, 0);
        bar.Children.Add(closeButton);
        Grid.SetRow(bar, 2);
        root.Children.Add(bar);

        Content = root;
        // This sets the initial enabled state. Status edits on rows do not raise
        // CollectionChanged, so StartRun and RunAsync call UpdateButtons themselves.
        UpdateButtons();
        tasks.CollectionChanged += (_, _) => UpdateButtons();
    }

    /// <summary>
    /// The color is a hex string such as "#22A06B", which ColorConverter parses into a solid
    /// background brush.
    /// </summary>
    private static Button MakeButton(string content, string color, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 6, 12, 6),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// For example, removing the second of rows 1, 2, 3 leaves two rows numbered 1 and 2.
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < tasks.Count; i++)
        {
            tasks[i].TaskNo = (i + 1).ToString();
        }
    }

    private void UpdateButtons()
    {
        runButton.IsEnabled = !running && tasks.Count > 0;
        // A row counts as failed when its Status starts with 失败, using the same ordinal test as
        // StartRun and RunAsync.
        retryButton.IsEnabled = !running && tasks.Any(row => row.Status.StartsWith("失败", StringComparison.Ordinal));
    }

    private void StartRun(bool onlyFailed = false)
    {
        if (running) return;
        // ToList snapshots the rows to run, so an add, remove or clear during the run does not
        // change which rows RunAsync processes.
        var targets = (onlyFailed ? tasks.Where(row => row.Status.StartsWith("失败", StringComparison.Ordinal)) : tasks).ToList();
        if (targets.Count == 0)
        {
            hint.Text = onlyFailed ? "没有失败任务需要重跑。" : "队列是空的：先添加任务。";
            return;
        }
        // The copies are performed by the owner, which must be a MainWindow; otherwise this
        // returns without a message and running stays false.
        if (Owner is not MainWindow main) return;

        running = true;
        // 只把本次要跑的那几条改成「等待」——重跑失败时别把已经成功的也改了
        foreach (var row in targets) row.Status = "等待";
        UpdateButtons();
        hint.Text = $"正在按顺序执行 {targets.Count} 条任务…跑完会自动提醒，可以最小化窗口。";
        // The task is fire-and-forget: RunAsync catches its own exceptions and resets running in
        // finally, so the discarded task is never awaited.
        _ = RunAsync(main, targets);
    }

    private async Task RunAsync(MainWindow main, List<CopyQueueRow> targets)
    {
        try
        {
            // The success callback leaves a status that already starts with 失败 unchanged, so a row
            // already reported as failed is not overwritten with 已完成.
            await main.RunCopyQueueAsync(targets, row => row.Status = row.Status.StartsWith("失败", StringComparison.Ordinal) ? row.Status : "已完成", row =>
                row.Status = "失败（可点「失败任务重跑」）");
            // For example, 5 targets with 2 failed gives a summary of 3 succeeded and 2 failed.
            var failed = targets.Count(row => row.Status.StartsWith("失败", StringComparison.Ordinal));
            hint.Text = failed == 0
                ? $"✅ 队列全部完成：{targets.Count} 条任务都跑完了。"
                : $"⚠ 队列结束：{targets.Count - failed} 条成功，{failed} 条失败——可以点「失败任务重跑」只重跑失败的。";
        }
        catch (Exception ex)
        {
            // Any exception from the run is logged and shown in the hint rather than escaping; row
            // statuses written so far are kept.
            AppLog.Write("多店复制队列异常", ex);
            hint.Text = "队列执行中出现异常：" + ex.Message;
        }
        finally
        {
            // This runs on both success and exception, so the run buttons become usable again.
            running = false;
            UpdateButtons();
        }
    }
}

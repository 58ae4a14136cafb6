/*
 * Builds the window's borderless icon buttons, coloured action buttons and hint labels, and routes
 * the Pass, Hint and Play clicks to the window's action methods. The internal hooks let acceptance
 * tests read lobby and table state and drive the same client calls the UI makes. They read the
 * current table view from client.View and report it as semicolon-separated key=value strings. Some
 * hooks change shared rendering state, such as the zone signature arrays, the card selection and
 * the paint mode, and then put it back so later tests are not affected.
 */
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Norvetra;

// 联机斗地主窗口（局域网 3 人）：一个窗口承担 大厅 → 牌桌 全流程。
// 渲染全部走牌桌快照，用户操作走 DdzClient。
public sealed partial class DouDizhuWindow : Window
{
    /// <summary>
    /// The Border is named "bd" because the hover and press setters target it by that name, so the
    /// two must change together. The press trigger is added after the hover trigger, so while
    /// pressed it wins and shows the stronger 0x40 white instead of the 0x26 white.
    /// </summary>
    private static Button MakeIconButton(string icon, string label, string tip, Action click)
    {
        // 无边框按钮：图标+文字竖排，悬停出半透明亮泡
        var template = new ControlTemplate(typeof(Button));
        var background = new FrameworkElementFactory(typeof(Border), "bd");
        background.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        background.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        background.SetValue(Border.PaddingProperty, new Thickness(10, 3, 10, 3));
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        background.AppendChild(contentPresenter);
        template.VisualTree = background;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255)), "bd"));
        template.Triggers.Add(hover);
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255)), "bd"));
        template.Triggers.Add(press);
        // The icon line sets no Foreground, so it inherits the button's colour, while the label is
        // forced to white.
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = icon, FontSize = 19, HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect  // 深色投影压住浅色图标
            {
                BlurRadius = 5, ShadowDepth = 1, Direction = 270, Opacity = 0.5, Color = Colors.Black
            }
        });
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 5, ShadowDepth = 1, Direction = 270, Opacity = 0.5, Color = Colors.Black
            }
        });
        var operationButton = new Button
        {
            Content = content,
            Template = template,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip
        };
        // The lambda drops sender and event args so callers can pass a plain Action.
        operationButton.Click += (_, _) => click();
        return operationButton;
    }

    /// <summary>
    /// Uses the window's IceText brush, so unlike the static builders it needs an instance.
    /// </summary>
    private TextBlock HintText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = IceText,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0)
        };
    }

    /// <summary>
    /// The colour is parsed from a string such as a hex code, and a string ColorConverter cannot
    /// parse throws while the button is being built.
    /// </summary>
    private static Button MakeButton(string content, string color, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 6, 0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold
        };
        button.Click += click;
        return button;
    }

    // 可见性闸门（为真实验收测试）：WM_PAINT 截图可保留大厅区域已渲染的旧内容，直接截屏断言不可靠。
    internal bool LobbyVisibleForTest => lobbyPanel!.Visibility == Visibility.Visible;

    // 大厅是否能把 房间状态 / 房间列表 一起装下（为真实验收测试）：控件是否在 lobbyPanel 的可视范围内。
    internal string LobbyInfoForTest()
    {
        // Both positions are relative to the top-left of lobbyPanel, so a test can check that y
        // plus height stays within panelH. TransformToAncestor throws if the control is not inside
        // lobbyPanel.
        var statusPos = lobbyStatus!.TransformToAncestor(lobbyPanel!).Transform(new Point(0, 0));
        var listPos = roomList!.TransformToAncestor(lobbyPanel!).Transform(new Point(0, 0));
        // Only the length of the status text is reported, not the text itself.
        return $"status:vis={lobbyStatus!.Visibility};y={statusPos.Y:F1};x={statusPos.X:F1};h={lobbyStatus.ActualHeight:F1};text={lobbyStatus.Text.Length};listY={listPos.Y:F1};listH={roomList.ActualHeight:F1};panelH={lobbyPanel!.ActualHeight:F1}";
    }

    internal void HostRoomForTest(string name)
    {
        // Fills the nickname box first and then calls the same HostRoom that the UI uses.
        nickBox!.Text = name;
        HostRoom();
    }

    /// <summary>
    /// With no client, these calls are skipped without any error.
    /// </summary>
    internal void AskBotsForTest() => client?.AskBots();

    internal void ReadyForTest() => client?.Ready();

    internal void StartForTest() => client?.Start();

    /// <summary>
    /// Falls back to seat 0 when there is no view.
    /// </summary>
    internal void FinishNowForTest() => server?.FinishForTest(client?.View?.YourSeat ?? 0);

    internal void ResultFxForTest(bool win) => PlayResultEffect(win);

    internal void BidIfMyTurnForTest()
    {
        // Bids only during bidding and only when the current seat is this player's own seat.
        if (client?.View is { Phase: DdzPhase.Bidding, CurrentSeat: var seat } view && seat == view.YourSeat)
        {
            // Raises the highest bid by one, capped at 3: a highest bid of 1 gives 2, and a
            // highest bid of 3 stays at 3.
            client.Bid(Math.Min(3, view.HighestBid + 1));
        }
    }

    internal string StateForTest()
    {
        var view = client?.View;
        if (view == null)
        {
            return client == null ? "no-client" : "no-view";
        }

        var zoneCount = zoneSignatures.Count(item => item.Length > 0);
        // The range check keeps an unseated value out of the three-slot array.
        var selfPlayZoneFilled = view.YourSeat is >= 0 and < 3 && zoneSignatures[view.YourSeat].Length > 0;
        // One flag per seat, for example "101" when seats 0 and 2 are ready.
        var readyFlags = string.Concat(view.Seats.Select(item => item.Ready ? '1' : '0'));
        return $"phase={view.Phase};seated={CountSeated(view)};hand={HandOf(view).Count};landlord={view.LandlordSeat};host={view.HostSeat};winner={view.WinnerSeat};ready={readyFlags};turn={view.CurrentSeat};turnHint={view.TurnHint ?? "-"};zones={zoneCount};zoneSelf={selfPlayZoneFilled};clock={turnClockText!.Text};msg={view.Message}";
    }

    internal void PlayHintForTest()
    {
        // Same effect as pressing Hint and then Play.
        ApplyHint();
        TryPlay();
    }

    internal void BombFxForTest() => PlayBombEffect();

    internal string LayoutProbeForTest() => $"hand={handPanel!.ActualHeight:F1};felt={feltFrameRef?.ActualHeight ?? 0:F1}";

    internal string SeatProbeForTest() => $"left={leftSeat!.Children.Count};right={rightSeat!.Children.Count};self={selfPlayZone!.Children.Count}";

    internal string ZoneReuseProbeForTest()
    {
        var view = client?.View;
        if (view == null)
        {
            return "probe:no-view";
        }

        // Probes the seat after this player's own seat, for example seat 2 gives 0, and uses seat
        // 1 when this player holds no seat.
        var testSeat = view.YourSeat is >= 0 and < 3 ? (view.YourSeat + 1) % 3 : 1;
        var priorSig = zoneSignatures[testSeat];
        var priorRenderedSig = zoneRenderedSigs[testSeat];
        var priorCache = zoneCacheVisual[testSeat];
        try
        {
            // 模拟出牌区被挂入外壳、父节点 Clear 后，以同一签名再次建区并重新挂入
            var parent = new StackPanel();
            // Sets a pass signature with an empty rendered signature, so both builds see the same
            // signature.
            zoneSignatures[testSeat] = "pass:不出";
            zoneRenderedSigs[testSeat] = "";
            var zoneFirst = BuildSeatZone(testSeat, view);
            if (zoneFirst == null)
            {
                return "probe:build-null";
            }

            var grid = new Grid();
            grid.Children.Add(zoneFirst);
            parent.Children.Add(grid);
            parent.Children.Clear();  // 子树脱离
            var zoneSecond = BuildSeatZone(testSeat, view);  // 再建同一个 pass 签名
            if (zoneSecond == null)
            {
                return "probe:reuse-null";
            }

            var grid2 = new Grid();
            grid2.Children.Add(zoneSecond);
            parent.Children.Add(grid2);
            // WPF throws when an element that still has a parent is added elsewhere, and zoneFirst
            // is still inside grid. So ok-reuse=True means the reused zone was detached before it
            // was returned, and a throw shows up in the catch as its type name.
            return $"probe:ok-reuse={ReferenceEquals(zoneFirst, zoneSecond)}";
        }
        catch (Exception ex)
        {
            return $"probe:throw={ex.GetType().Name}";
        }
        finally
        {
            // Runs on every return path and on exceptions, leaving the real table's zone state as
            // it was.
            zoneSignatures[testSeat] = priorSig;
            zoneRenderedSigs[testSeat] = priorRenderedSig;
            zoneCacheVisual[testSeat] = priorCache;
        }
    }

    internal void SelectCardForTest()
    {
        var view = client?.View;
        if (view == null)
        {
            return;
        }

        var cards = HandOf(view);
        if (cards.Count == 0)
        {
            return;
        }

        // Toggles the first hand card: if Remove finds nothing to remove, the card was not
        // selected, so it is added.
        if (!selected.Remove(cards[0]))
        {
            selected.Add(cards[0]);
        }

        RenderCore();
    }

    internal string DragPickForTest()  // 模拟举起/下压涂色：取最大三张，左键按住横扫
    {
        var view = client?.View;
        if (view is null || view.Phase == DdzPhase.Waiting)
        {
            return "skip";
        }

        // Sorts by rank from high to low, breaking ties by suit from low to high.
        var top = HandOf(view).OrderByDescending(item => item.Rank).ThenBy(item => item.Suit).ToList();
        if (top.Count == 0)
        {
            return "skip";
        }

        var before = selected.Count;
        paintingCards = true;                  // 按下首张进入涂色，划过的牌跟随首张的目标状态
        // The paint target is the opposite of the first card's current state, so if the top card
        // is unselected every card swept over becomes selected.
        paintSelect = !selected.Contains(top[0]);
        SetCardPicked(top[0], paintSelect);
        foreach (var card in top.Take(3))
        {
            PaintCardPick(card);
        }

        paintingCards = false;
        var after = selected.Count;
        foreach (var card in top.Take(3))
        {
            // Every swept card ends up unselected, so "after" drops below "before" if any of them
            // was selected beforehand.
            SetCardPicked(card, false);         // 还原，后续测试不受影响
        }

        return $"before={before};picked={after};after={selected.Count}";
    }

    private void OnAskBotsClick(object sender, RoutedEventArgs e)
    {
        client?.AskBots();                 // 空座补成电脑
    }

    private void OnPassClick(object sender, RoutedEventArgs e) => DoPass();

    private void OnHintClick(object sender, RoutedEventArgs e) => ApplyHint();

    private void OnPlayClick(object sender, RoutedEventArgs e) => TryPlay();
}

/*
 * Draws playing-card face art and runs the lobby and table side of the card-game window.
 * BuildCenterArt lays out pips or a rank badge on a canvas, with AddPip drawing each pip. HostRoom
 * starts a server, broadcasts it and attaches its own local client, while JoinRoom connects on a
 * background thread and attaches the result. AttachClient wires client events through Post back
 * onto the dispatcher, and DetachClient, ReleaseRoom and Cleanup tear that state down. The closing
 * flag and the client field are shared by all of these, and each callback checks them before
 * touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaPoint = System.Windows.Point;

namespace Norvetra;

public sealed partial class DouDizhuWindow : Window
{
  private static void BuildCenterArt(Canvas art, DdzCard card, bool big, System.Windows.Media.Brush fill, System.Windows.Media.Brush line, string suitGlyph)
  {
    // All positions are fractions of the canvas size, so the same layout scales between the big
    // and small card sizes.
    double width = art.Width;
    double height = art.Height;
    double centerX = width / 2.0;
    double leftCol = width * 0.34;
    double rightCol = width * 0.66;
    // Rank 14 gets one large centred pip instead of a pattern; on big cards a small translucent
    // dot is added up and to the left of the pip's centre.
    if (card.Rank == 14)
    {
      AddPip(art, centerX, height / 2.0, big ? 30.0 : 18.0, suitGlyph, fill, line);
      if (big)
      {
        System.Windows.Controls.Border shine = new System.Windows.Controls.Border
        {
          Width = 8.0,
          Height = 8.0,
          CornerRadius = new System.Windows.CornerRadius(4.0),
          Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(208, 255, 255, 255)),
          IsHitTestVisible = false
        };
        Canvas.SetLeft(shine, centerX - 3.0);
        Canvas.SetTop(shine, height / 2.0 - 13.0);
        art.Children.Add(shine);
      }
    }
    else
    {
      bool isFace = card.Rank >= 11 && card.Rank <= 13;
      if (isFace)
      {
        // This is a reference comparison, so only the exact SuitRedFill instance picks the red
        // gradient; any other brush gets the blue one.
        bool isRed = fill == SuitRedFill;
        System.Windows.Controls.Border badge = new System.Windows.Controls.Border
        {
          Width = big ? 46 : 28,
          Height = big ? 46 : 28,
          CornerRadius = new System.Windows.CornerRadius(big ? 23 : 14),
          Background = isRed
            ? new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(255, 230, 233), System.Windows.Media.Color.FromRgb(255, 195, 204), new MediaPoint(0.0, 0.0), new MediaPoint(0.0, 1.0))
            : new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(234, 241, 255), System.Windows.Media.Color.FromRgb(198, 215, 247), new MediaPoint(0.0, 0.0), new MediaPoint(0.0, 1.0)),
          BorderBrush = line,
          BorderThickness = new Thickness(big ? 2.0 : 1.3),
          IsHitTestVisible = false
        };
        Canvas.SetLeft(badge, centerX - badge.Width / 2.0);
        Canvas.SetTop(badge, height / 2.0 - badge.Height / 2.0);
        art.Children.Add(badge);
        // The rank label is nudged down by 1 (big) or 0.5 (small) from true centre inside the
        // circular badge.
        PlaceGlyphCentered(art, GlyphShape(DdzCard.RankLabel(card.Rank), big ? 26.0 : 15.0, fill, line, big ? 1.7 : 1.1), centerX, height / 2.0 + (big ? 1.0 : 0.5));
      }
      else
      {
        // Rank 15 is drawn with two pips, the same layout as rank 2.
        int position = card.Rank == 15 ? 2 : card.Rank;
        double[] threeRows = new double[3]
        {
          height * 0.13,
          height * 0.5,
          height * 0.87
        };
        double[] fourRows = new double[4]
        {
          height * 0.105,
          height * 0.375,
          height * 0.625,
          height * 0.895
        };
        // Cards up to six pips use slightly larger pips; for example a big 7 uses 12.0 and a small
        // 3 uses 8.5.
        double size = big ? (position <= 6 ? 13.0 : 12.0) : (position <= 6 ? 8.5 : 8.0);
        switch (position)
        {
          case 2:
            AddPip(art, centerX, threeRows[0], size, suitGlyph, fill, line);
            AddPip(art, centerX, threeRows[2], size, suitGlyph, fill, line);
            break;
          case 3:
            foreach (double rowY in threeRows)
              AddPip(art, centerX, rowY, size, suitGlyph, fill, line);
            break;
          case 4:
            foreach (double rowY in new double[2]{ threeRows[0], threeRows[2] })
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            break;
          case 5:
            foreach (double rowY in new double[2]{ threeRows[0], threeRows[2] })
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            AddPip(art, centerX, threeRows[1], size, suitGlyph, fill, line);
            break;
          case 6:
            foreach (double rowY in threeRows)
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            break;
          case 7:
            foreach (double rowY in threeRows)
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            // The extra middle pip sits between the top and middle rows, at 0.315 of the height,
            // giving 3+3+1 = 7.
            AddPip(art, centerX, height * 0.315, size, suitGlyph, fill, line);
            break;
          case 8:
            foreach (double rowY in threeRows)
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            AddPip(art, centerX, height * 0.315, size, suitGlyph, fill, line);
            AddPip(art, centerX, height * 0.685, size, suitGlyph, fill, line);
            break;
          case 9:
            foreach (double rowY in fourRows)
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            // Nine is four rows on each side plus one centre pip: 4+4+1.
            AddPip(art, centerX, height * 0.5, size, suitGlyph, fill, line);
            break;
          // Ten and any position not listed above use four rows per side plus pips at 0.24 and
          // 0.76: 4+4+2 = 10.
          default:
            foreach (double rowY in fourRows)
            {
              AddPip(art, leftCol, rowY, size, suitGlyph, fill, line);
              AddPip(art, rightCol, rowY, size, suitGlyph, fill, line);
            }
            AddPip(art, centerX, height * 0.24, size, suitGlyph, fill, line);
            AddPip(art, centerX, height * 0.76, size, suitGlyph, fill, line);
            break;
        }
      }
    }
  }

  private static void AddPip(Canvas art, double x, double y, double size, string glyph, System.Windows.Media.Brush fill, System.Windows.Media.Brush stroke)
  {
    // The pip box is 1.6 by 1.5 times the glyph size; at size 13 that is 20.8 by 19.5, and the
    // stroke is max(1, 13×0.14) = 1.82.
    System.Windows.Controls.Grid pip = new System.Windows.Controls.Grid
    {
      Width = size * 1.6,
      Height = size * 1.5,
      IsHitTestVisible = false
    };
    System.Windows.Shapes.Path shape = GlyphShape(glyph, size, fill, stroke, Math.Max(1.0, size * 0.14));
    shape.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
    shape.VerticalAlignment = VerticalAlignment.Center;
    pip.Children.Add(shape);
    // Pips below 52% of the height are turned upside down like printed cards; the 0.87, 0.625 and
    // 0.895 rows flip, while 0.5 and 0.315 do not.
    if (y > art.Height * 0.52)
    {
      pip.RenderTransformOrigin = new MediaPoint(0.5, 0.5);
      pip.RenderTransform = new RotateTransform(180.0);
    }
    // Subtracting half the box size makes (x, y) the pip's centre rather than its top-left corner.
    Canvas.SetLeft(pip, x - pip.Width / 2.0);
    Canvas.SetTop(pip, y - pip.Height / 2.0);
    art.Children.Add(pip);
  }

  private void BuildReadyActions(DdzTableView view)
  {
    DdzSeatView ddzSeatView = SeatAt(view, view.YourSeat);
    int readyCount = view.Seats.Count(item => item.Ready);
    // Starting needs all three seats filled by real players and at least three ready flags.
    bool canStart = CountSeated(view) == 3 && readyCount >= 3;
    // Both branches send the same Ready call; only the label and colours depend on the seat's
    // current ready state.
    if (ddzSeatView != null && ddzSeatView.Ready)
      this.actionPanel.Children.Add(this.MakeGameButton("↩ 取消准备", "#6E8CF5", "#4A63D8", (_, _) => this.client?.Ready()));
    else
      this.actionPanel.Children.Add(this.MakeGameButton("✅ 准备", "#5FBE7A", "#2F8C4A", (_, _) => this.client?.Ready()));
    // Only the host gets a Start button; it stays in the panel but disabled, with a tooltip and a
    // ready count, until canStart holds.
    if (view.YourSeat == view.HostSeat)
    {
      System.Windows.Controls.Button gameButton = this.MakeGameButton("▶ 开始", "#FFC24D", "#E8860F", (_, _) =>
      {
        // The card selection is cleared before starting so no picks carry over into the new deal.
        this.selected.Clear();
        this.client?.Start();
      });
      gameButton.IsEnabled = canStart;
      if (!canStart)
        gameButton.ToolTip = "等三个人都准备以后才能开始。";
      this.actionPanel.Children.Add(gameButton);
      if (!canStart)
        this.actionPanel.Children.Add(this.HintText($"等大家准备…（{readyCount}/3）"));
    }
    else
      this.actionPanel.Children.Add(this.HintText(canStart ? "都准备好了，等房主点「开始」…" : "点「准备」，全员准备好后由房主开始。"));
    // The result line appears only once the phase is Finished and a non-blank winner text exists.
    if (view.Phase != DdzPhase.Finished || string.IsNullOrWhiteSpace(view.Winner))
      return;
    this.actionPanel.Children.Add(this.HintText("本局结果：" + view.Winner));
  }

  private System.Windows.Controls.Button MakeBidButton(string label, int score)
  {
    string colorA;
    string colorB;
    // A score of 0 gets the blue colour pair; every other score gets the orange pair.
    if (score == 0)
    {
      colorA = "#6E8CF5";
      colorB = "#4A63D8";
    }
    else
    {
      colorA = "#FFC24D";
      colorB = "#E8860F";
    }
    return this.MakeGameButton(label, colorA, colorB, (_, _) =>
    {
      // Selection and status are reset before the bid is sent, so a stale hint or pick does not
      // remain after bidding.
      this.selected.Clear();
      this.ShowStatus("");
      this.client?.Bid(score);
    }, 16.0, new Thickness(26.0, 9.0, 26.0, 9.0));
  }

  private void TryPlay()
  {
    DdzClient client = this.client;
    DdzTableView ddzTableView;
    if (client == null)
      return;
    ddzTableView = client.View;
    if (ddzTableView == null)
      return;
    // The selection must first form a valid combination and then beat the table's current
    // combination; only when both pass is anything sent.
    DdzCombo ddzCombo = DouDizhuRules.Detect(this.selected);
    if (!ddzCombo.IsValid)
    {
      this.ShowStatus("选中的牌不是合法牌型，重新选一下。");
    }
    else
    {
      if (!DouDizhuRules.CanBeat(ddzCombo, ddzTableView.CurrentCombo()))
      {
        this.ShowStatus("压不过上一手：换更大的牌，或者点「不出」。");
      }
      else
      {
        // Selection is cleared and the table redrawn immediately after sending, without waiting
        // for the next update from the client.
        client.Play(this.selected);
        this.selected.Clear();
        this.ShowStatus("");
        this.RenderCore();
      }
    }
  }

  private void DoPass()
  {
    this.selected.Clear();
    this.ShowStatus("");
    this.client?.Pass();
    this.RenderCore();
  }

  private void ApplyHint()
  {
    DdzClient client = this.client;
    DdzTableView ddzTableView;
    if (client == null)
      return;
    ddzTableView = client.View;
    if (ddzTableView == null)
      return;
    // FindPlays returns every candidate play from your hand that beats the current combination.
    List<List<DdzCard>> plays = DouDizhuRules.FindPlays(HandOf(ddzTableView), ddzTableView.CurrentCombo());
    if (plays.Count == 0)
    {
      this.selected.Clear();
      this.ShowStatus("没有能压过上一手的牌，点「不出」吧。");
      this.RenderCore();
    }
    else
    {
      // hintIndex cycles through the candidates on repeated clicks; with 3 plays and hintIndex 4,
      // pick is 1, shown as 2/3, and hintIndex becomes 2. The modulo also keeps the index valid if
      // the list shrank since the last call.
      int pick = this.hintIndex % plays.Count;
      this.selected.Clear();
      this.selected.AddRange(plays[pick]);
      this.ShowStatus($"提示 {pick + 1}/{plays.Count}：可以出 {DouDizhuRules.Format(plays[pick])}");
      this.hintIndex = (pick + 1) % plays.Count;
      this.RenderCore();
    }
  }

  /// <summary>
  /// Runs the same checks as TryPlay without side effects, returning false for an empty selection
  /// before calling Detect.
  /// </summary>
  private bool IsSelectionPlayable(DdzTableView view)
  {
    if (this.selected.Count == 0)
      return false;
    DdzCombo ddzCombo = DouDizhuRules.Detect(this.selected);
    if (!ddzCombo.IsValid)
      return false;
    return DouDizhuRules.CanBeat(ddzCombo, view.CurrentCombo());
  }

  private void HostRoom()
  {
    // Hosting is ignored while any client is attached, which keeps a second server from being
    // started.
    if (this.client != null)
      return;
    string currentNick = this.CurrentNick();
    try
    {
      DouDizhuServer host = new DouDizhuServer(DouDizhuServer.DefaultPort) { BotDelayMs = 700 };
      host.Start();
      this.server = host;
      this.hostCts = new System.Threading.CancellationTokenSource();
      // The returned task is not awaited; hostCts's token is what ReleaseRoom cancels. Seat count
      // is passed as a lambda so each broadcast reads the current value.
      DdzLanDiscovery.BroadcastAsync(host.Port, currentNick, () => host.SeatCount, this.hostCts.Token);
      string address = LocalAddress();
      this.roomTitle = $"我是主机「{currentNick}」 · 本机 IP {address} · 端口 {host.Port}";
      this.lobbyStatus.Text = $"房间已开好：让朋友在同一 WiFi 里点「扫描局域网房间」，找不到就手动输入 {address} 加入。人到齐后先「准备」，由房主点「开始」发牌。";
      // The host plays through its own local client, attached like a remote one.
      this.AttachClient(host.ConnectLocal(currentNick));
    }
    catch (Exception ex)
    {
      AppLog.Write("斗地主：开房失败", ex);
      // Any failure part-way through undoes whatever was created, so the token source and server
      // do not outlive the failed attempt.
      this.ReleaseRoom();
      this.lobbyStatus.Text = "开房失败：" + ex.Message;
    }
  }

  private void LeaveRoom()
  {
    DdzClient client = this.client;
    if (client != null)
      this.DetachClient(client);
    // This must be read before ReleaseRoom, which nulls both fields.
    bool wasHost = this.server != null || this.hostCts != null;
    this.ReleaseRoom();
    if (!wasHost)
      this.lobbyStatus.Text = "已离开房间，可以再开一局，或加入别人的房间。";
    else
      this.lobbyStatus.Text = "房间已关闭（你是主机，离开后房间就散了）。可以再开一局，或加入别人的房间。";
  }

  private void ReleaseRoom()
  {
    // Each field is swapped to null before it is cancelled or disposed, so a second call
    // (LeaveRoom then Cleanup) finds nothing left to release.
    System.Threading.CancellationTokenSource hostCts = this.hostCts;
    this.hostCts = null;
    try
    {
      hostCts?.Cancel();
    }
    catch (Exception ex)
    {
      // Errors are logged and swallowed so a failing cancel does not stop the server from being
      // disposed.
      AppLog.WriteIgnored(ex);
    }
    DouDizhuServer server = this.server;
    this.server = null;
    try
    {
      server?.Dispose();
    }
    catch (Exception ex)
    {
      AppLog.WriteIgnored(ex);
    }
  }

  private void Cleanup()
  {
    // closing is set first so Post drops any queued work and the event handlers return early while
    // disposal proceeds.
    this.closing = true;
    this.clockTimer?.Stop();
    DdzClient client = this.client;
    this.client = null;
    try
    {
      client?.Dispose();
    }
    catch (Exception ex)
    {
      AppLog.WriteIgnored(ex);
    }
    this.ReleaseRoom();
  }

  private void AttachClient(DdzClient c)
  {
    this.client = c;
    // Handlers capture c; the client != c check drops events from a client that has since been
    // detached or replaced.
    c.Updated += () => this.Post(() =>
    {
      if (this.closing || this.client != c)
        return;
      // No view and no connection means the link dropped before any room data arrived, so the
      // window returns to the lobby.
      if (c.View != null || c.Connected)
      {
        this.Render();
      }
      else
      {
        this.DetachClient(c);
        this.lobbyStatus.Text = "连接断开了：没有收到房间数据。确认对方开的是小星斗地主房间，并且两台电脑版本一致。";
      }
    });
    c.ErrorRaised += text => this.Post(() =>
    {
      if (this.closing || this.client != c)
        return;
      // An error before any view exists is treated as a failed join and sends you back to the
      // lobby; afterwards it is only shown in the status line.
      if (c.View == null)
      {
        this.DetachClient(c);
        this.lobbyStatus.Text = "没能进房间：" + text;
      }
      else
        this.ShowStatus(text);
    });
    this.lobbyPanel.Visibility = Visibility.Collapsed;
    this.tablePanel.Visibility = Visibility.Visible;
    this.Background = TableBackdrop;
    this.ShowStatus("");
    this.Render();
  }

  private void DetachClient(DdzClient c)
  {
    try
    {
      c.Dispose();
    }
    catch (Exception ex)
    {
      AppLog.WriteIgnored(ex);
    }
    // The field is cleared only if it still points at c, so detaching an old client cannot drop a
    // newer one.
    if (this.client == c)
      this.client = null;
    this.selected.Clear();
    this.chatWrapRef.Visibility = Visibility.Collapsed;
    // Chat counters reset so the next room starts with no unread badge.
    this.chatUnread = 0;
    this.lastChatCount = 0;
    this.UpdateChatButton();
    this.tablePanel.Visibility = Visibility.Collapsed;
    this.lobbyPanel.Visibility = Visibility.Visible;
    this.Background = LobbyBackdrop;
  }

  private void JoinSelectedRoom()
  {
    // Checking against scannedRooms.Count guards against the list and the stored scan results
    // being out of step.
    if (this.roomList.SelectedIndex < 0 || this.roomList.SelectedIndex >= this.scannedRooms.Count)
    {
      this.lobbyStatus.Text = "先在列表里选中一个房间，再点「加入选中房间」（双击房间也可以）。";
    }
    else
    {
      DdzLanRoom scannedRoom = this.scannedRooms[this.roomList.SelectedIndex];
      this.JoinRoom(scannedRoom.Host, scannedRoom.Port);
    }
  }

  private void JoinManual()
  {
    string text = this.customAddressBox.Text.Trim();
    if (text.Length == 0)
    {
      this.lobbyStatus.Text = "输入主机的 IP 地址（主机开房后显示，如 192.168.1.8）。";
    }
    else
    {
      int port = DouDizhuServer.DefaultPort;
      int colon = text.LastIndexOf(':');
      int parsedPort;
      string host;
      if (colon > 0 && int.TryParse(text.Substring(colon + 1), out parsedPort) && parsedPort > 0 && parsedPort < 65536)
      {
        port = parsedPort;
        host = text.Substring(0, colon);
      }
      else
        host = text;
      this.JoinRoom(host, port);
    }
  }

  private void JoinRoom(string host, int port)
  {
    if (this.client != null)
      return;
    // The nickname is read here on the UI thread, because it comes from a text box the background
    // task cannot touch.
    string name = this.CurrentNick();
    this.lobbyStatus.Text = $"正在连接 {host}:{port} …";
    // The connect runs on the thread pool so a slow or blocking connect does not freeze the
    // window; results come back through Post.
    Task.Run(() =>
    {
      try
      {
        DdzClient connected = DdzClient.Connect(host, port, name);
        this.Post(() =>
        {
          // A connection that finishes after the window began closing, or after another client was
          // already attached, is disposed here. Otherwise its socket would be left open with no owner.
          if (this.closing || this.client != null)
          {
            try
            {
              connected.Dispose();
            }
            catch (Exception ex)
            {
              AppLog.WriteIgnored(ex);
            }
          }
          else
          {
            this.roomTitle = $"已加入 {host}:{port} 的房间";
            this.AttachClient(connected);
          }
        });
      }
      catch (Exception ex)
      {
        AppLog.Write("斗地主：加入房间失败", ex);
        this.Post(() =>
        {
          // Failure text is skipped once the window is closing, since the lobby is no longer being
          // shown.
          if (this.closing)
            return;
          this.lobbyStatus.Text = "连接失败：" + ex.Message + "。确认主机已经开房、两台电脑在同一个 WiFi，并且防火墙允许小星访问网络。";
        });
      }
    });
  }

  private async Task ScanRoomsAsync()
  {
    // The button is disabled for the whole scan and re-enabled in finally, so overlapping scans
    // are not started.
    this.scanButton.IsEnabled = false;
    this.lobbyStatus.Text = "正在扫描局域网房间（约 3 秒）…";
    try
    {
      // The 6-second token passed to the scan sets a limit above its 3-second listening window.
      using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(6.0)))
      {
        List<DdzLanRoom> list = await DdzLanDiscovery.ScanAsync(TimeSpan.FromSeconds(3.0), cancellationTokenSource.Token);
        this.scannedRooms = list;
        this.roomList.ItemsSource = list.Select(room => room.Label).ToList();
        this.lobbyStatus.Text = list.Count == 0 ? "没有扫描到房间。确认主机已经点了「开个房间」，两台电脑连的是同一个 WiFi（有些公司网络会屏蔽广播）。" : $"扫描到 {list.Count} 个房间：选中后点「加入选中房间」，双击也可以。";
      }
    }
    catch (Exception ex)
    {
      AppLog.Write("斗地主：扫描房间失败", ex);
      this.lobbyStatus.Text = "扫描失败：" + ex.Message;
    }
    finally
    {
      this.scanButton.IsEnabled = true;
    }
  }

  private void SendChat()
  {
    string text = this.chatBox.Text.Trim();
    if (text.Length == 0)
      return;
    // Messages are trimmed and then capped at 40 characters before sending.
    if (text.Length > 40)
      text = text.Substring(0, 40);
    this.client?.Say(text);
    this.chatBox.Clear();
  }

  private void ToggleChat()
  {
    bool show = this.chatWrapRef.Visibility != Visibility.Visible;
    this.chatWrapRef.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    if (show)
      this.chatUnread = 0;
    this.UpdateChatButton();
  }

  private void UpdateChatButton()
  {
    if (!(this.chatToggleButton?.Content is TextBlock textBlock))
      return;
    // The unread count shows on the button only while the chat panel is hidden.
    textBlock.Text = this.chatUnread > 0 && this.chatWrapRef.Visibility != Visibility.Visible ? $"💬 聊天 ({this.chatUnread})" : "💬 聊天";
  }

  private void ShowStatus(string text) => this.statusText.Text = text;

  private void Post(System.Action action)
  {
    // After closing begins, nothing more is queued to the dispatcher.
    if (this.closing)
      return;
    try
    {
      // BeginInvoke queues the action asynchronously, so callers on background threads do not wait
      // for the UI.
      this.Dispatcher.BeginInvoke(action);
    }
    catch (Exception ex)
    {
      AppLog.WriteIgnored(ex);
    }
  }

  private string CurrentNick()
  {
    // An empty nickname falls back to a default name, and long ones are cut to 12 characters.
    string nick = this.nickBox.Text.Trim();
    if (nick.Length == 0)
      nick = "玩家";
    if (nick.Length > 12)
      nick = nick.Substring(0, 12);
    return nick;
  }

  private static string DefaultNick()
  {
    string userName = Environment.UserName;
    if (string.IsNullOrWhiteSpace(userName))
      userName = "玩家";
    // The system user name is cut to 8 characters, shorter than the 12 allowed by CurrentNick.
    return userName.Length > 8 ? userName.Substring(0, 8) : userName;
  }

  private static string LocalAddress()
  {
    try
    {
      foreach (System.Net.IPAddress address in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
      {
        // The first non-loopback IPv4 address is shown; if none is found, or the lookup throws, a
        // placeholder text is returned.
        if (address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address))
          return address.ToString();
      }
    }
    catch (Exception ex)
    {
      AppLog.WriteIgnored(ex);
    }
    return "（本机 IP 未识别）";
  }

  /// <summary>
  /// Out-of-range seat numbers, including negative ones, yield null rather than throwing.
  /// </summary>
  private static DdzSeatView SeatAt(DdzTableView view, int seat) => seat < 0 || seat >= view.Seats.Count ? null : view.Seats[seat];

  private static string SeatName(DdzTableView view, int seat) => SeatAt(view, seat)?.Name ?? "…";

  /// <summary>
  /// Seats whose name contains the placeholder marker count as empty.
  /// </summary>
  private static int CountSeated(DdzTableView view) => view.Seats.Count(item => !item.Name.Contains("待加入", StringComparison.Ordinal));

  /// <summary>
  /// A missing seat or missing hand gives an empty list, so callers never get null.
  /// </summary>
  private static List<DdzCard> HandOf(DdzTableView view) => SeatAt(view, view.YourSeat)?.Hand?.Select(dto => dto.ToCard()).ToList() ?? new List<DdzCard>();
}

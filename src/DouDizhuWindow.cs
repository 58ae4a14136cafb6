/*
 * Draws the Dou Dizhu table from the client's current table view. Render wraps RenderCore so that
 * any exception is only logged. RenderCore fills in the header, the two opponent seats, the local
 * seat, the hand, the bottom cards, the action buttons, the chat and the clocks. Each region
 * stores a string signature of what it last drew and is rebuilt only when that string changes.
 * Hand cards share the paintingCards and paintSelect flags, so a press followed by dragging across
 * cards selects or deselects each card it passes. A per-turn UTC deadline drives the countdown,
 * and TickClocks writes the remaining seconds to every clock text that currently exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra;

public sealed partial class DouDizhuWindow : Window
{
    /// <summary>刷新牌桌是界面层：任何一帧的意外都不该把本机窗口带崩，只写进诊断日志。</summary>
    private void Render()
    {
        try { RenderCore(); }
        catch (Exception ex) { AppLog.Write("斗地主：刷新牌桌出错", ex); }
    }
    /// <summary>
    /// The order of steps matters. The stale selection is cleared and the zone signatures are
    /// refreshed before any seat is drawn, because RenderSeat folds zoneSignatures into its own
    /// signature and the hand signature includes the selected cards.
    /// </summary>
    private void RenderCore()
    {
        DdzTableView? view = client?.View;
        if (view is null)
        {
            // With no view yet, a client that exists but has dropped its connection is reported as
            // disconnected. In every other case the window is assumed to still be joining the
            // room.
            tableMessage.Text = client is not null && !client.Connected ? "与主机的连接已断开。" : "正在进入房间…";
            return;
        }

        tableTitle.Text = roomTitle;
        // While disconnected, the server's last message and turn hint are replaced, so stale turn
        // information is not shown.
        tableMessage.Text = client is not null && !client.Connected ? "与主机的连接已断开：点「离开房间」回大厅后重新加入。" : view.Message;
        turnText.Text = client is not null && !client.Connected ? "" : view.TurnHint ?? "";

        // 轮到别人时，不允许保留本地已选牌来出牌。
        if (view.CurrentSeat != view.YourSeat && selected.Count > 0)
        {
            // The hand signature lists the selected cards, so clearing them here makes RenderHand
            // rebuild the hand without any lift.
            selected.Clear();
        }

        // 每帧刷新各区「构造指纹」：只重建内容真变了的区块（详见 UpdateZoneSignatures）。
        UpdateZoneSignatures(view);

        // 整局结算：只在刚进入结算的那一帧播一次胜负效果。
        if (view.Phase == DdzPhase.Finished && lastFxPhase != DdzPhase.Finished)
        {
            // Recording Finished here makes the condition false on every later frame of the same
            // result. The effect fires again only after a different phase has been seen.
            lastFxPhase = DdzPhase.Finished;
            bool selfIsLandlord = SeatAt(view, view.YourSeat)?.IsLandlord == true;
            // A landlord wins only when the winner is its own seat. A farmer wins when the winner
            // is any seat other than the landlord's. For example, with the landlord at 0, yourself
            // at 1 and winner 2, selfWon is true. A negative WinnerSeat plays no effect.
            bool selfWon = view.WinnerSeat >= 0 &&
                (selfIsLandlord ? view.WinnerSeat == view.YourSeat : view.WinnerSeat != view.LandlordSeat);
            if (view.WinnerSeat >= 0) { PlayResultEffect(selfWon); }
        }
        else if (view.Phase != DdzPhase.Finished) { lastFxPhase = view.Phase; }

        // 发牌：从准备或结算阶段刚进入叫分、且手里有牌时播一次发牌效果。
        DdzPhase prevPhase = lastPhaseSeen; lastPhaseSeen = view.Phase;
        // The deal effect plays only on the frame where Bidding follows Readying or Finished, and
        // only if cards are already in hand. A view that is first seen during Bidding therefore
        // plays nothing.
        if (view.Phase == DdzPhase.Bidding && (prevPhase == DdzPhase.Readying || prevPhase == DdzPhase.Finished) && HandOf(view).Count > 0)
        {
            PlayDealEffect();
        }

        // Seats run 0 to 2. The previous player is (YourSeat + 2) % 3 and the next is (YourSeat +
        // 1) % 3. For example, with YourSeat 0 the left seat is 2 and the right seat is 1.
        RenderSeat(leftSeat, view, (view.YourSeat + 2) % 3, "上家");
        RenderSeat(rightSeat, view, (view.YourSeat + 1) % 3, "下家");

        DdzSeatView? me = SeatAt(view, view.YourSeat);
        selfTitle.Text = "我：" + me?.Name;
        // 我方：角色徽章按指纹节流，内容没变就不重建。
        string selfBadgeSig = $"{me?.Name}|{me?.IsLandlord}|{me?.Ready}|{view.Phase}|{view.YourSeat == view.HostSeat}";
        // The badges are rebuilt only when this combined string changes. The avatar, border and
        // count below are reassigned on every frame.
        if (selfBadgeSig != selfBadgeRenderedSig)
        {
            selfBadgeRenderedSig = selfBadgeSig;
            selfBadgeHost.Children.Clear();
            if (me?.IsLandlord == true)
            {
                selfBadgeHost.Children.Add(MakeBadge("地主", "#E8A020", "#C8791A"));
            }

            if (view.Phase is DdzPhase.Readying or DdzPhase.Finished)
            {
                if (view.YourSeat == view.HostSeat)
                {
                    selfBadgeHost.Children.Add(MakeBadge("👑 房主", "#5F8FE8", "#3F66C0"));
                }
                if (me?.Ready == true)
                {
                    selfBadgeHost.Children.Add(MakeBadge("✓ 已准备", "#5FBE7A", "#2F8C4A"));
                }
            }
        }
        bool meIsLandlord = me?.IsLandlord ?? false;
        selfAvatarImage.Source = CharacterImage(meIsLandlord);
        selfAvatarHost.BorderBrush = meIsLandlord ? Gold : Brushes.White;
        selfAvatarHost.BorderThickness = new Thickness(meIsLandlord ? 2 : 1.5);
        selfCount.Text = $"剩 {me?.CardCount ?? 0} 张";
        // 出/不出：无出牌就清空该槽位；槽位里已是同一个出牌区就不重建。
        StackPanel? zone = BuildSeatZone(view.YourSeat, view);
        // A null zone means there is nothing to show for this seat, so the slot is emptied only if
        // it still holds something.
        if (zone is null)
        {
            if (selfPlayZone.Children.Count > 0)
            {
                selfPlayZone.Children.Clear();
            }
        }
        else if (selfPlayZone.Children.Count != 1 || !ReferenceEquals(selfPlayZone.Children[0], zone))
        {
            // A WPF element can have only one parent. The ReferenceEquals check suggests
            // BuildSeatZone may hand back an element that already sits elsewhere, and adding it
            // without detaching would throw.
            DetachFromParent(zone);   // 先从原来的父容器摘下，再放进槽位
            selfPlayZone.Children.Clear();
            selfPlayZone.Children.Add(zone);
        }

        if (view.Phase is DdzPhase.Waiting or DdzPhase.Readying)
        {
            // Resetting the signature guarantees that RenderHand rebuilds, because the next hand
            // signature can never equal an empty string.
            handRenderedSig = "";   // 发牌后第一帧要重建手牌区
            handPanel.Children.Clear();
            TextBlock hint = new()
            {
                Text = view.Phase == DdzPhase.Waiting
                    ? $"已加入 {CountSeated(view)}/3 人。人到齐后先「准备」，由房主点「开始」发牌；也可以点「补电脑玩家」凑一桌。"
                    : "人都到齐了！点下面的「准备」，全员准备好后由房主点「开始」发牌。",
                Foreground = IceText,
                FontSize = 13,
                Margin = new Thickness(0, 34, 0, 0)
            };
            handPanel.Children.Add(hint);
        }
        else
        {
            RenderHand(HandOf(view));
        }

        RenderBottom(view);
        BuildActions(view);

        chatList.ItemsSource = client?.Chat;
        chatPlaceholder.Visibility = client?.Chat is { Count: > 0 } ? Visibility.Collapsed : Visibility.Visible;

        // 未读：聊天区没展开时才累计新消息。
        int chatCount = client?.Chat.Count ?? 0;
        // Only growth counts as unread. For example, with lastChatCount 3 and 5 messages while
        // chat is hidden, two are added. A shrinking list adds nothing, and lastChatCount is still
        // updated.
        if (chatWrapRef.Visibility != Visibility.Visible && chatCount > lastChatCount)
        {
            chatUnread += chatCount - lastChatCount;
        }
        lastChatCount = chatCount;
        UpdateChatButton();

        // 倒计时锚点：服务器本轮距离超时还剩 TurnRemainingMs，换轮次时重新定锚。
        if (view.TurnId != lastTurnId)
        {
            lastTurnId = view.TurnId;
            // The deadline is re-anchored only when the turn id changes, so later frames in the
            // same turn do not reset the countdown. A negative remaining time is clamped, which
            // makes the deadline now.
            clockDeadlineUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, view.TurnRemainingMs));
        }
        TickClocks();

        // 聊天
        if (client?.Chat.Count is > 0)
        {
            // After ItemsSource is rebound, the list is scrolled so the newest message (index ^1)
            // is visible.
            chatList.ScrollIntoView(client.Chat[^1]);
        }

        if (view.CurrentSeat != lastHintSeat || view.Phase != lastHintPhase)
        {
            // The hint cycle restarts whenever the current seat or the phase differs from the
            // previous frame.
            hintIndex = 0;
        }
        lastHintSeat = view.CurrentSeat;
        lastHintPhase = view.Phase;
    }

    /// <summary>
    /// Draws one opponent seat into the left or right host. The host is identified by reference,
    /// and the result selects the clock field, the signature slot and the mirror direction.
    /// </summary>
    private void RenderSeat(StackPanel host, DdzTableView view, int seat, string label)
    {
        DdzSeatView? info = SeatAt(view, seat);
        // seatRenderedSigs uses index 1 for the right host and index 0 for the left host.
        bool isRight = ReferenceEquals(host, rightSeat);

        // 同座这一帧和上一帧没区别：别每次都重建。
        int seatIndex = isRight ? 1 : 0;
        // An empty seat clears both the host and its signature, so the seat is rebuilt in full
        // once someone sits down.
        if (info is null)
        {
            seatRenderedSigs[seatIndex] = "";
            host.Children.Clear();
            return;
        }
        // `is ... or ...` binds tighter than `&&`. This reads as: the phase is Bidding or Playing,
        // and the current seat is this one.
        bool isTurn = view.Phase is DdzPhase.Bidding or DdzPhase.Playing && view.CurrentSeat == seat;
        // zoneSignatures[seat] is part of the string, so a change in this seat's played cards
        // forces a rebuild even when the seat info itself is unchanged.
        string seatSig = $"{info.Name}|{info.Online}|{info.CardCount}|{info.IsLandlord}|{info.Ready}|{isTurn}|{view.Phase}|{view.HostSeat == seat}|{label}|{zoneSignatures[seat]}";
        // The Children.Count check forces a rebuild if the host was emptied elsewhere while the
        // signature stayed the same.
        if (seatSig == seatRenderedSigs[seatIndex] && host.Children.Count > 0)
        {
            return;
        }
        seatRenderedSigs[seatIndex] = seatSig;

        host.Children.Clear();
        if (isRight)
        {
            // The old clock TextBlock has just been removed from the tree. Nulling the field keeps
            // TickClocks from writing to a detached element until a new clock is made below.
            rightClockText = null;
        }
        else
        {
            leftClockText = null;
        }
        StackPanel infoPanel = new()
        {
            HorizontalAlignment = isRight ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left
        };
        // 头像叠放：头像、手牌数角标、地主标签。
        Grid portraitStack = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        portraitStack.Children.Add(MakeAvatar(info.IsLandlord, isTurn));
        Border counter = new()
        {
            CornerRadius = new CornerRadius(7), Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(63, 126, 192)), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(7, 1, 7, 2),
            // 角标：压在头像下角、朝外伸出。
            HorizontalAlignment = isRight ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = isRight ? new Thickness(-34, 0, 0, -26) : new Thickness(0, 0, -34, -26),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.35, Color = Colors.Black },
            Child = new TextBlock
            {
                Text = info.CardCount.ToString(), FontSize = 16, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(42, 92, 148)),
                LineHeight = 19
            }
        };
        portraitStack.Children.Add(counter);
        if (info.IsLandlord)
        {
            // 地主标签：贴在头像底边。
            portraitStack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = new LinearGradientBrush(Color.FromRgb(255, 226, 143), Color.FromRgb(226, 154, 27), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 246, 216)), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 1, 10, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -11),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.4, Color = Colors.Black },
                Child = new TextBlock { Text = "地主", FontSize = 11.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(122, 64, 5)) }
            });
        }
        infoPanel.Children.Add(portraitStack);
        infoPanel.Children.Add(new TextBlock
        {
            Text = info.Name + (info.Online ? "" : "（托管）"),
            FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 132,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 5, ShadowDepth = 0, Color = Colors.Black, Opacity = 0.5 }
        });
        // 金色副行：金币加剩余张数。
        infoPanel.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                MakeCoin(),
                new TextBlock { Text = $"剩 {info.CardCount} 张", FontSize = 12, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 223, 143)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Color = Colors.Black, Opacity = 0.6 } }
            }
            });
        // 灰字副行：座位标签（房主加标记）、准备状态、轮到时的秒表。
        WrapPanel subRow = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
        string seatLabel = seat == view.HostSeat ? $"{label} · 👑房主" : label;
        subRow.Children.Add(new TextBlock { Text = seatLabel, FontSize = 10.5, Foreground = IceText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 4, 0) });
        if (view.Phase is DdzPhase.Readying or DdzPhase.Finished)
        {
            Border readyBadge = MakeBadge(info.Ready ? "✓ 已准备" : "未准备", info.Ready ? "#5FBE7A" : "#6B7A8C", info.Ready ? "#2F8C4A" : "#4A5A6C");
            readyBadge.Margin = new Thickness(2, 0, 2, 0);
            subRow.Children.Add(readyBadge);
        }
        if (isTurn)
        {
            // Only the seat whose turn it is gets a clock, and its text block is stored so
            // TickClocks can update it between renders.
            var (clockDisk, clockText) = MakeClock(28);
            clockDisk.Margin = new Thickness(2, 2, 2, 0);
            subRow.Children.Add(clockDisk);
            if (isRight)
            {
                rightClockText = clockText;
            }
            else
            {
                leftClockText = clockText;
            }
        }
        infoPanel.Children.Add(subRow);

        StackPanel? zone = BuildSeatZone(seat, view);
        if (zone is null)
        {
            host.Children.Add(infoPanel);
        }
        else
        {
            // 出/不出：与座位信息并排，朝桌中央一侧。
            Grid rowWrap = new();
            // There are two auto-sized columns. The left seat places info then zone, and the right
            // seat places zone then info, so the played cards always sit on the side facing the
            // table centre.
            rowWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zone.HorizontalAlignment = isRight ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
            zone.VerticalAlignment = VerticalAlignment.Top;
            if (!isRight)
            {
                rowWrap.Children.Add(infoPanel);
                zone.Margin = new Thickness(14, 14, 0, 0);
                Grid.SetColumn(zone, 1);
                rowWrap.Children.Add(zone);
            }
            else
            {
                zone.Margin = new Thickness(0, 14, 14, 0);
                rowWrap.Children.Add(zone);
                Grid.SetColumn(infoPanel, 1);
                rowWrap.Children.Add(infoPanel);
            }
            host.Children.Add(rowWrap);
        }
    }

    /// <summary>
    /// 重绘手牌：手牌内容或宽度（构造指纹）变了才重建；已有的牌控件复用，选中的牌抬起 22。
    /// </summary>
    private void RenderHand(List<DdzCard> hand)
    {
        // An unchanged signature means the same cards, selection and rounded width, so the
        // existing visuals are left as they are.
        string nextSig = HandRenderSignature(hand);
        if (nextSig == handRenderedSig)
        {
            return;
        }
        handRenderedSig = nextSig;

        // Cards are sorted from highest rank down, with suit breaking ties. HandRenderSignature
        // uses the same ordering so the two stay in agreement.
        List<DdzCard> ordered = hand.OrderByDescending(item => item.Rank).ThenBy(item => item.Suit).ToList();
        // Until the host is laid out wider than 200, the window width minus 64 is used instead,
        // with a floor of 420.
        double viewWidth = handHostRef.ActualWidth > 200
            ? handHostRef.ActualWidth
            : Math.Max(420, ActualWidth - 64);
        double cardSpan = 76;
        double stepTarget = Math.Max(280, viewWidth - 110);
        int fixedStep = 4;
        if (ordered.Count > 1)
        {
            // The step is the overlap between neighbouring 76-wide cards. For example, with 17
            // cards and width 800, the target is 690, (1292 − 690) / 16 rounds up to 38, and the
            // total 76 + 16 × 38 = 684 fits within 784.
            fixedStep = (int)Math.Clamp(Math.Ceiling((76 * ordered.Count - stepTarget) / (ordered.Count - 1)), 4, 58);
            // If the cards still do not fit within the width minus 16, the overlap is increased
            // one pixel at a time, up to 70, which leaves at least 6 pixels of each card visible.
            while (fixedStep < 70 && cardSpan + (ordered.Count - 1) * (cardSpan - fixedStep) > viewWidth - 16) { fixedStep++; }
        }

        // Previous visuals are copied and the live map is cleared. Cards still in hand reuse their
        // controls and handlers, while cards that have left the hand are dropped with the copy.
        Dictionary<DdzCard, (Border Card, Brush Border, Thickness BorderThickness)> oldVisuals = new(handVisuals);
        handVisuals.Clear();
        handPanel.Children.Clear();
        for (int i = 0; i < ordered.Count; i++)
        {
            DdzCard card = ordered[i];
            bool isSelected = selected.Contains(card);
            // Only cards without an existing visual are created here. Each lambda captures its own
            // card and its own shift transform.
            if (!oldVisuals.TryGetValue(card, out (Border Card, Brush Border, Thickness BorderThickness) v))
            {
                Border newCard = MakeCard(card, true, true, false);
                Brush handBorder = newCard.BorderBrush!;
                Thickness handBorderThickness = newCard.BorderThickness;
                TranslateTransform shift = new();
                newCard.RenderTransform = shift;
                newCard.MouseEnter += (_, _) =>
                {
                    // While painting, entering a card applies the same select or deselect decision
                    // to it instead of playing the hover lift.
                    if (paintingCards) { PaintCardPick(card); }
                    else if (!selected.Contains(card)) { HoverLift(shift, -9); }   // 未选中的牌才悬停抬起
                };
                newCard.MouseLeave += (_, _) => { if (!paintingCards) { HoverLift(shift, 0); } };
                newCard.MouseLeftButtonDown += (_, _) =>
                {
                    paintingCards = true;
                    // The first card pressed decides the direction of the drag: an unselected card
                    // starts selecting, and a selected card starts deselecting.
                    paintSelect = !selected.Contains(card);
                    // The hover animation is removed before Y is set to 0, because an active
                    // animation would override a plain assignment. This keeps the hover offset
                    // from stacking on top of the margin lift.
                    shift.BeginAnimation(TranslateTransform.YProperty, null); shift.Y = 0;
                    SetCardPicked(card, paintSelect);
                };
                newCard.MouseLeftButtonUp += (_, _) => { shift.BeginAnimation(TranslateTransform.YProperty, null); shift.Y = 0; };
                v = (newCard, handBorder, handBorderThickness);
            }
            Border cardVisual = v.Card;
            cardVisual.VerticalAlignment = VerticalAlignment.Bottom;
            // Each card after the first is pulled left by the overlap. A selected card is raised
            // by a 22 bottom margin, not by the transform.
            cardVisual.Margin = new Thickness(i == 0 ? 0 : -fixedStep, 0, 0, isSelected ? 22 : 0);
            // 复用的牌：清掉悬停留下的 Y 位移
            if (cardVisual.RenderTransform is TranslateTransform hoverShift) { hoverShift.BeginAnimation(TranslateTransform.YProperty, null); hoverShift.Y = 0; }
            cardVisual.BorderBrush = isSelected ? Gold : v.Border;
            cardVisual.BorderThickness = isSelected ? new Thickness(2) : v.BorderThickness;
            // Selected cards are drawn above their neighbours so the raised part is not covered by
            // the next card.
            Panel.SetZIndex(cardVisual, isSelected ? 100 : 0);

            // The original border is stored with the visual so that deselecting can restore it
            // later.
            handVisuals[card] = (cardVisual, v.Border, v.BorderThickness);
            handPanel.Children.Add(cardVisual);
        }
    }

    /// <summary>悬停抬起动画：只动 Transform，不碰 Margin/布局。</summary>
    private static void HoverLift(TranslateTransform shift, double to)
    {
        // A new animation replaces any running one on Y, so a quick enter and leave simply
        // retargets the card from wherever it currently is.
        shift.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            To = to, Duration = TimeSpan.FromMilliseconds(110), EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        });
    }

    /// <summary>宽度变化后按新宽度重排手牌（大厅阶段没有手牌）。</summary>
    private void RefreshHandForWidth()
    {
        DdzTableView? view = client?.View;
        // The Waiting phase is skipped because there are no cards to lay out.
        if (view is not null && view.Phase != DdzPhase.Waiting)
        {
            RenderHand(HandOf(view));
        }
    }

    /// <summary>选牌抬起走 Margin：改一张牌只动一张，手牌区不重建。</summary>
    private void SetCardPicked(DdzCard card, bool picked)
    {
        if (picked)
        {
            // The contains check keeps the selection free of duplicates.
            if (!selected.Contains(card)) selected.Add(card);
        }
        else
        {
            selected.Remove(card);
        }
        if (handVisuals.TryGetValue(card, out (Border Card, Brush Border, Thickness BorderThickness) v))
        {
            // The left margin, which holds the overlap, is kept. Only the bottom lift changes.
            v.Card.Margin = new Thickness(v.Card.Margin.Left, 0, 0, picked ? 22 : 0);
            v.Card.BorderBrush = picked ? Gold : v.Border;
            v.Card.BorderThickness = picked ? new Thickness(2) : v.BorderThickness;
            Panel.SetZIndex(v.Card, picked ? 100 : 0);
        }
        DdzTableView? view = client?.View;
        if (view is not null && view.Phase != DdzPhase.Waiting)
        {
            BuildActions(view);   // 按钮内容依赖 selected.Count
            // The hand is not rebuilt here, but the stored signature now matches the new
            // selection, so the next render does not redo the work.
            handRenderedSig = HandRenderSignature(HandOf(view));   // 同步签名，免得下一帧误判手牌区需要重建
        }
    }

    private string HandRenderSignature(List<DdzCard> hand)
    {
        List<DdzCard> ordered = hand.OrderByDescending(item => item.Rank).ThenBy(item => item.Suit).ToList();
        double viewWidth = handHostRef.ActualWidth > 200
            ? handHostRef.ActualWidth
            : Math.Max(420, ActualWidth - 64);
        // The signature has three parts: the rounded width, all card labels, and the selected
        // labels. A width change smaller than half a pixel, or a different order of adding to the
        // selection, therefore does not count as a change.
        return Math.Round(viewWidth) + "|" + string.Join(" ", ordered.Select(item => item.Label())) + "|" + string.Join(" ", ordered.Where(item => selected.Contains(item)).Select(item => item.Label()));
    }

    /// <summary>拖拉挑牌：扫过的牌统一设成按下时决定的选中/取消状态。</summary>
    private void PaintCardPick(DdzCard card)
    {
        // Cards already in the target state are skipped, so dragging back and forth over a card
        // does not toggle it.
        if (selected.Contains(card) == paintSelect) { return; }
        SetCardPicked(card, paintSelect);
    }

    private void TickClocks()
    {
        if (client?.View is null) { return; }
        // DateTime.MinValue means no deadline yet, shown as 0. Otherwise the time is rounded up,
        // so 2.1 seconds left shows 3, and a deadline in the past shows 0.
        int secs = clockDeadlineUtc == DateTime.MinValue ? 0 : Math.Max(0, (int)Math.Ceiling((clockDeadlineUtc - DateTime.UtcNow).TotalSeconds));
        turnClockText.Text = secs.ToString();
        // The seat clocks are updated only while a seat holds the current turn's clock text.
        if (leftClockText is not null) { leftClockText.Text = secs.ToString(); }
        if (rightClockText is not null) { rightClockText.Text = secs.ToString(); }
    }
}

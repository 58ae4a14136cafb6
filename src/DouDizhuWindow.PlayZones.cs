/*
 * Renders each of the three seats' play zones on the card table in two steps. UpdateZoneSignatures
 * reduces the table view to one prefixed text signature per seat (play, pass, bid, reveal or
 * empty), and BuildSeatZone turns a seat's signature into a StackPanel. The two methods share the
 * per-seat arrays zoneSignatures, lastSeenActions, zoneRenderedSigs and zoneCacheVisual, plus
 * zonePassStreak and lastZonePhase. UpdateZoneSignatures must run before BuildSeatZone for the
 * same view, because BuildSeatZone reads only the stored signature. When a signature is unchanged,
 * the cached visual is detached and reused without replaying its entrance animations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace Norvetra;

public sealed partial class DouDizhuWindow : Window
{
    /// <summary>
    /// Only rewrites a seat's signature when its action text or played cards differ from the last
    /// ones seen, so an unchanged view leaves every signature, and with it the cached visuals,
    /// untouched; the prefixes written here are the ones BuildSeatZone parses.
    /// </summary>
    private void UpdateZoneSignatures(DdzTableView view)
    {
        // Phase change → clean slate so the table renders empty until the
        // first action of the new phase.
        if (view.Phase != lastZonePhase)
        {
            // Entering Finished clears only the seen-action memo, which forces every present seat
            // through the Finished rules below in this same call while the existing signatures
            // stay until overwritten.
            if (view.Phase == DdzPhase.Finished)
            {
                // Finish does not wipe zones: show each player's last remaining cards.
                for (int i = 0; i < 3; i++) lastSeenActions[i] = "";
            }
            else
            {
                // Signatures are cleared but lastSeenActions is not, so a seat whose action string
                // is unchanged from the previous phase stays empty until it acts again.
                for (int i = 0; i < 3; i++) zoneSignatures[i] = "";
            }
            // The pass count must not carry over from one phase into the next.
            zonePassStreak = 0;
            lastZonePhase = view.Phase;
        }
        for (int seat = 0; seat < 3; seat++)
        {
            var sv = SeatAt(view, seat);
            // A missing seat clears both its memo and its signature so it renders nothing.
            if (sv == null)
            {
                lastSeenActions[seat] = "";
                zoneSignatures[seat] = "";
                continue;
            }
            string act = sv.LastAction;
            // Including the card labels makes two successive plays with different cards count as
            // new actions; the key always contains "|", so it never matches an entry cleared to
            // "".
            string fullAct = act + "|" + string.Join(" ", sv.LastPlay.Select(c => c.ToCard().Label()));
            if (fullAct == lastSeenActions[seat]) continue;
            lastSeenActions[seat] = fullAct;
            switch (view.Phase)
            {
                case DdzPhase.Playing:
                    // A play with no cards falls through to the final else and empties the zone.
                    if (act == "出牌" && sv.LastPlay.Count > 0)
                    {
                        // After two passes in a row, a new play clears the other seats' zones.
                        if (zonePassStreak >= 2)
                            for (int i = 0; i < 3; i++)
                                if (i != seat) zoneSignatures[i] = "";
                        zonePassStreak = 0;
                        zoneSignatures[seat] = "play:" + string.Join(" ", sv.LastPlay.Select(c => c.ToCard().Label()));
                    }
                    else if (act == "不出")
                    {
                        // Counts consecutive passes since the last play; only a play or a phase
                        // change resets it.
                        zonePassStreak++;
                        zoneSignatures[seat] = "pass:不出";
                    }
                    else
                    {
                        zoneSignatures[seat] = "";
                    }
                    break;
                case DdzPhase.Bidding:
                    // Any bid action ending in 分 is stored whole after the "bid:" prefix for
                    // BuildSeatZone to display.
                    if (act == "不叫")
                        zoneSignatures[seat] = "pass:不叫";
                    else if (act.EndsWith("分", StringComparison.Ordinal))
                        zoneSignatures[seat] = "bid:" + act;
                    else
                        zoneSignatures[seat] = "";
                    break;
                case DdzPhase.Finished:
                    // Other seats reveal their remaining cards; otherwise the last play stays.
                    {
                        var hand = sv.Hand;
                        // Only seats other than your own with cards left are revealed; your seat
                        // and any seat with an empty or null hand keep their last play if they
                        // have one.
                        if (seat != view.YourSeat && hand is { Count: > 0 })
                            zoneSignatures[seat] =
                                "reveal:" + string.Join(" ", sv.Hand!.Select(item => item.ToCard().Label()));
                        else if (act == "出牌" && sv.LastPlay.Count > 0)
                            zoneSignatures[seat] = "play:" + string.Join(" ", sv.LastPlay.Select(c => c.ToCard().Label()));
                        else
                            zoneSignatures[seat] = "";
                    }
                    break;
                // Phases other than playing, bidding and finished show nothing in any zone.
                default:
                    zoneSignatures[seat] = "";
                    break;
            }
        }
    }

    /// <summary>
    /// A WPF element can have only one parent, so a cached zone must leave its old container before
    /// the caller adds it again; only Panel, Decorator and ContentControl parents are handled.
    /// </summary>
    private static void DetachFromParent(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case Decorator decorator when ReferenceEquals(decorator.Child, element):
                decorator.Child = null;
                break;
            case ContentControl content when ReferenceEquals(content.Content, element):
                content.Content = null;
                break;
        }
    }
    /// <summary>
    /// Returns null and drops the cache when the signature is empty or the seat is missing, returns
    /// the cached zone when the signature matches the one last rendered, and otherwise builds a new
    /// zone; the fresh flag limits animations and the bomb effect to newly built zones.
    /// </summary>
    private StackPanel? BuildSeatZone(int seat, DdzTableView view)
    {
        string signature = zoneSignatures[seat];
        if (signature.Length == 0)
        {
            zoneRenderedSigs[seat] = "";
            zoneCacheVisual[seat] = null;
            return null;
        }
        var info = SeatAt(view, seat);
        if (info == null)
        {
            zoneRenderedSigs[seat] = "";
            zoneCacheVisual[seat] = null;
            return null;
        }
        // A signature that differs from the one last rendered means new content, which is built
        // from scratch and animated.
        bool fresh = signature != zoneRenderedSigs[seat];
        if (!fresh && zoneCacheVisual[seat] is { } cached)
        {
            DetachFromParent(cached);
            return cached;
        }
        // Recording the signature before building means the next call with the same signature
        // reuses this zone.
        zoneRenderedSigs[seat] = signature;

        bool reveal = signature.StartsWith("reveal:", StringComparison.Ordinal);
        var zone = new StackPanel
        {
            // Reveal zone stacks the cards above their count; other zones run horizontally.
            Orientation = reveal
                ? System.Windows.Controls.Orientation.Vertical
                : System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Play and reveal zones show the seat's cards; fresh plays animate in.
        if (reveal || signature.StartsWith("play:", StringComparison.Ordinal))
        {
            // Reveal zones show the remaining hand, treating null as empty; play zones show the
            // last play.
            List<DdzCardDto> shownCards = reveal
                ? (info.Hand ?? new List<DdzCardDto>())
                : info.LastPlay;
            var cardsRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            double overlap = 18.0;
            // With more revealed cards the overlap grows: 17 cards give 198/16 = 12.375 and an
            // overlap of 39.625, 2 cards give 198 clamped to 52 and no overlap, and 23 or more hit
            // the 9 floor for the maximum overlap of 43.
            if (reveal && shownCards.Count > 1)
            {
                // Larger revealed hands overlap more so they fit the table area.
                overlap = 52.0 - Math.Clamp(198.0 / (shownCards.Count - 1), 9.0, 52.0);
            }
            // Plays slide in from the side of the seat that played them: your own seat from below,
            // the next seat ((me + 1) % 3) from the right, and the remaining seat from the left;
            // reveal zones do not slide.
            var dealFrom = new Point(0, 0);
            if (!reveal)
            {
                int me = view.YourSeat;
                if (seat == me) dealFrom = new Point(0, 128);
                else if (seat == (me + 1) % 3) dealFrom = new Point(150, -24);
                else dealFrom = new Point(-150, -24);
            }
            int index = 0;
            foreach (var dto in shownCards)
            {
                var card = MakeCard(dto.ToCard(), false, false, reveal);
                card.VerticalAlignment = VerticalAlignment.Center;
                // Each card after the first is pulled left by the overlap so that the row stacks.
                card.Margin = new Thickness(index == 0 ? 0 : -overlap, 0, 0, 0);
                // The offset is centred on the middle card, giving offsets -2 to 2 for 5 cards:
                // tilt is 1.9 degrees per step, clamped to ±5 (so -3.8 to 3.8), and lift raises
                // the outer cards by 2.8 to form a fan.
                double offset = index - (shownCards.Count - 1) / 2.0;
                double tilt = reveal || shownCards.Count <= 1 ? 0 : Math.Clamp(offset * 1.9, -5.0, 5.0);
                double lift = reveal || shownCards.Count <= 1 ? 0 : -Math.Abs(offset) * 1.4;
                card.RenderTransformOrigin = new Point(0.5, 0.62);
                var move = new System.Windows.Media.TranslateTransform(0, lift);
                var turn = new System.Windows.Media.RotateTransform(tilt);
                var size = new System.Windows.Media.ScaleTransform(1, 1);
                // Scale and rotation are applied before the translation, so the slide runs in
                // table coordinates and is not turned by the tilt.
                var transforms = new System.Windows.Media.TransformGroup();
                transforms.Children.Add(size);
                transforms.Children.Add(turn);
                transforms.Children.Add(move);
                card.RenderTransform = transforms;
                // The start pose is set on the transforms themselves because, until each staggered
                // BeginTime is reached, the base values show; without this the card would flash in
                // place before its animation began.
                if (fresh)
                {
                    // Deal the card in from the player's side: grow, slide and turn into place.
                    size.ScaleX = 0.55;
                    size.ScaleY = 0.55;
                    turn.Angle = tilt - 9;
                    move.X = dealFrom.X;
                    move.Y = dealFrom.Y + lift;
                    card.Opacity = 0;
                    // The stagger is 45 ms per card, so the fifth card (index 4) starts at 180 ms.
                    var delay = TimeSpan.FromMilliseconds(index * 45);

                    // The card scales from 0.55 up to an overshoot of 1.1 at 170 ms, then settles
                    // to 1.0 at 280 ms.
                    var pop = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { BeginTime = delay };
                    pop.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                        0.55, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    pop.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                        1.1,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(170)),
                        new System.Windows.Media.Animation.BackEase
                        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.45 }));
                    pop.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                        1.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(280))));
                    // One timeline drives both axes, so the card scales uniformly.
                    size.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, pop);
                    size.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, pop);

                    // Horizontal slide from the seat's side back to 0 over 300 ms.
                    var slideX = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { BeginTime = delay };
                    slideX.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                        dealFrom.X, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    slideX.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                        0,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)),
                        new System.Windows.Media.Animation.BackEase
                        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.25 }));
                    move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideX);

                    // Vertical slide ending at the fan lift rather than 0, so the card keeps its
                    // arc position.
                    var slideY = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { BeginTime = delay };
                    slideY.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                        dealFrom.Y + lift, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    slideY.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                        lift,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)),
                        new System.Windows.Media.Animation.BackEase
                        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.25 }));
                    move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideY);

                    // The card turns from 9 degrees short of its fan tilt into place over 280 ms.
                    var spin = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { BeginTime = delay };
                    spin.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                        tilt - 9, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    spin.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                        tilt,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(280)),
                        new System.Windows.Media.Animation.BackEase
                        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.35 }));
                    turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);

                    // The card's opacity rises from 0 to 1 over 120 ms, so the card fades in
                    // quickly at the start of its move.
                    card.BeginAnimation(UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
                        { BeginTime = delay });
                    // The bitmap cache is kept only while the card animates; the glow's Completed
                    // handler clears it.
                    card.CacheMode = new System.Windows.Media.BitmapCache();
                }
                cardsRow.Children.Add(card);
                index++;
            }
            // A short glow behind freshly played cards, in its own cell under them.
            Border? playGlow = null;
            // A single-cell Grid lets the glow sit underneath the cards row at the same centre.
            var holder = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (fresh && shownCards.Count > 0)
            {
                // The glow widens with the card count, with a floor of 120: 6 cards give 180.
                playGlow = new Border
                {
                    Width = Math.Max(120, shownCards.Count * 30),
                    Height = 86,
                    CornerRadius = new CornerRadius(43),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                    Opacity = 0,
                    Background = new System.Windows.Media.RadialGradientBrush
                    {
                        GradientOrigin = new Point(0.5, 0.5),
                        Center = new Point(0.5, 0.5),
                        RadiusX = 0.5,
                        RadiusY = 0.5,
                        GradientStops =
                        {
                            new System.Windows.Media.GradientStop(
                                System.Windows.Media.Color.FromArgb(140, 255, 242, 192), 0.0),
                            new System.Windows.Media.GradientStop(
                                System.Windows.Media.Color.FromArgb(51, 255, 210, 107), 0.55),
                            new System.Windows.Media.GradientStop(
                                System.Windows.Media.Color.FromArgb(0, 255, 200, 75), 1.0)
                        }
                    }
                };
                // The glow rises to 0.95 by 150 ms, then fades linearly to 0 at 560 ms.
                var glowFade = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                glowFade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                    0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                glowFade.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                    0.95,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150)),
                    new System.Windows.Media.Animation.QuadraticEase()
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
                glowFade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                    0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560))));
                // Exceptions raised during cleanup are logged and ignored, so the animation
                // callback never throws.
                glowFade.Completed += (_, _) =>
                {
                    // Once the glow has faded, remove it and drop the cards' bitmap caches.
                    try
                    {
                        holder.Children.Remove(playGlow);
                        // The cache is cleared only on cards-row children that are Border
                        // elements.
                        foreach (var fadingCard in cardsRow.Children
                            .OfType<Border>())
                        {
                            fadingCard.CacheMode = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.WriteIgnored(ex);
                    }
                };
                playGlow.BeginAnimation(UIElement.OpacityProperty, glowFade);
                holder.Children.Add(playGlow);
            }
            holder.Children.Add(cardsRow);
            zone.Children.Add(holder);
            // Checked only for fresh plays, so reusing a cached zone or showing a reveal never
            // replays the bomb effect.
            if (fresh && !reveal)
            {
                // A fresh bomb or rocket play triggers the bomb effect.
                var playedCombo = DouDizhuRules.Detect(info.LastPlay.Select(dto => dto.ToCard()).ToList());
                if (playedCombo.Type is DdzComboType.Bomb or DdzComboType.Rocket) PlayBombEffect();
            }
            if (reveal)
            {
                // The count of remaining cards sits below the revealed cards in the vertical
                // reveal zone.
                zone.Children.Add(new TextBlock
                {
                    Text = $"剩余 {shownCards.Count} 张",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0xDF, 0x8F)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 4,
                        ShadowDepth = 0,
                        Color = System.Windows.Media.Colors.Black,
                        Opacity = 0.6
                    }
                });
            }
            // The finished zone is cached so that later calls with the same signature reuse it.
            zoneCacheVisual[seat] = zone;
            return zone;
        }
        if (signature.StartsWith("pass:", StringComparison.Ordinal))
        {
            // Strips the five-character "pass:" prefix; 不出 is drawn at size 38 and anything else,
            // such as 不叫, at 42.
            string word = signature.Substring(5);
            // The 不出/不叫 text is shown large and outlined, popping in when fresh.
            var bar = MakeOutlinedText(
                word,
                word == "不出" ? 38 : 42,
                System.Windows.Media.Brushes.White,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0x9E)));
            bar.Margin = new Thickness(0, 0, 6, 0);
            // A cached zone is returned before this point, so the pop-in runs only once per new
            // signature.
            if (fresh) PopIn(bar);
            zone.Children.Add(bar);
            zoneCacheVisual[seat] = zone;
            return zone;
        }

        if (signature.StartsWith("bid:", StringComparison.Ordinal))
        {
            // Strips the four-character "bid:" prefix, leaving the bid text drawn in gold.
            string text = signature.Substring(4);
            // The bid is shown large and outlined in gold, popping in when fresh.
            var big = MakeOutlinedText(
                text,
                40,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xD2, 0x6B)),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x4B, 0x00)));

            big.Margin = new Thickness(0, 0, 6, 0);
            // Like the pass text, the bid pops in only when its signature is new.
            if (fresh) PopIn(big);
            zone.Children.Add(big);
            zoneCacheVisual[seat] = zone;
            return zone;
        }

        // Unknown zone signature — nothing to show.
        return null;
    }

}

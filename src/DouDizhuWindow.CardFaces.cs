/*
 * Builds the card visuals for this window: a one-off deal animation drawn on a temporary overlay,
 * the small card backs that fly across it, the row of bottom cards, and full card faces.
 * PlayDealEffect adds a canvas to tablePanel and layers a dimming panel, a three-card deck stack
 * and 51 flying backs on it. It hides handPanel until just before the overlay fades out, then
 * removes the overlay. MakeCard composes a face from center art, corner indices or a joker layout,
 * a gloss strip and a framed border. Text on the faces goes through CachedGlyphArt, which keeps
 * frozen glyph geometry in a shared static cache keyed by text, size and weight. RenderBottom
 * rebuilds bottomPanel only when the bottom cards' label signature differs from bottomRenderedSig.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace Norvetra;

public sealed partial class DouDizhuWindow
{
    // ─── 发牌/轮转特效（容器内叠加层，绝不动牌面 DOM） ──────────────
    private void PlayDealEffect()
    {
        // Any failure while building or animating the overlay is caught and logged below, so the
        // deal effect cannot break the surrounding game flow.
        try
        {
            // If any of the three panels is missing, nothing is drawn; feltFrameRef is only
            // checked here and not used afterwards.
            if (tablePanel == null || feltFrameRef == null || handPanel == null)
            {
                return;
            }
            double w = tablePanel.ActualWidth;
            double h = tablePanel.ActualHeight;
            // The hand targets use fixed pixel offsets such as 108, 148 and 206, so on a table
            // smaller than 200 in either direction the effect is skipped.
            if (w < 200 || h < 200)
            {
                return;
            }
            // 叠加层画布：跨满牌桌行，IsHitTestVisible=false（哪怕残留也能点击穿透）
            var overlay = new System.Windows.Controls.Canvas
            {
                Width = w,
                Height = h,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            // Spanning six grid rows with z-index 700 lets one canvas cover the table rows and sit
            // above the content laid out in them.
            Grid.SetRowSpan(overlay, 6);
            Panel.SetZIndex(overlay, 700);
            tablePanel.Children.Add(overlay);

            // Points are card centers; every placement subtracts 23 and 32, half of the 46×64
            // back, so the deck sits at mid-width, 40% down, and the hands sit 148 px above the
            // bottom and 108 px in from each side.
            var deckOrigin = new Point(w * 0.5, h * 0.40);
            var hands = new[]
            {
                new Point(w * 0.5, h - 148),   // 下方
                new Point(w - 108, 206),       // 右侧
                new Point(108, 206)            // 左侧
            };
            // 暗角：遮住牌桌，视线落到发牌中心
            var dim = new Border
            {
                Width = w,
                Height = h,
                Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(140, 3, 7, 22)),
                Opacity = 0
            };
            // The dimming panel fades in over 160 ms and is never faded separately; it disappears
            // with the overlay.
            overlay.Children.Add(dim);
            dim.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));

            // 中心牌堆起牌（3 张小牌摞）
            for (int i = 2; i >= 0; i--)
            {
                // Looping i from 2 down to 0 adds the most offset back (4.8 px) first, so the
                // unshifted card ends up on top of the pile.
                var back = MakeCardBack();
                Canvas.SetLeft(back, deckOrigin.X - 23 + i * 2.4);
                Canvas.SetTop(back, deckOrigin.Y - 32 + i * 2.4);
                overlay.Children.Add(back);
            }

            // A fixed seed of 7 makes the tilt and timing jitter the same on every deal.
            var rng = new System.Random(7);
            // Span is the fade start in ms; the last card begins by 60+50*24+29 = 1289 ms and
            // lands by 1629 ms, inside the 240 ms overlay fade.
            const double span = 1600;
            // Dealing round-robin with i % 3 gives each of the three targets 17 cards: card 0 goes
            // to the bottom, card 1 right, card 2 left.
            for (int i = 0; i < 51; i++)
            {
                var target = hands[i % 3];
                var card = MakeCardBack();
                card.Opacity = 0;
                // A center origin makes the 0.55 starting scale and the random tilt pivot around
                // the card's middle rather than its corner.
                card.RenderTransformOrigin = new Point(0.5, 0.5);
                var group = new TransformGroup();
                var scale = new ScaleTransform(0.55, 0.55);
                group.Children.Add(scale);
                // Next(-10, 11) yields an integer tilt from -10 to 10 degrees inclusive, kept for
                // the whole flight.
                group.Children.Add(new RotateTransform(rng.Next(-10, 11)));
                card.RenderTransform = group;
                Canvas.SetLeft(card, deckOrigin.X - 23);
                Canvas.SetTop(card, deckOrigin.Y - 32);
                overlay.Children.Add(card);
                // Cards start 24 ms apart after a 60 ms lead, plus 0–29 ms jitter; card 10, for
                // example, begins between 300 and 329 ms.
                var begin = TimeSpan.FromMilliseconds(60 + i * 24 + rng.Next(30));
                // With only a target value, each animation runs from the card's current value, so
                // opacity goes 0 to 1 and position leaves the deck point.
                card.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(80)) { BeginTime = begin });
                // Left and Top use cubic ease-out over 340 ms so the card decelerates onto the
                // hand point; scale reaches 1 after 200 ms.
                card.BeginAnimation(Canvas.LeftProperty,
                    new DoubleAnimation(target.X - 23, TimeSpan.FromMilliseconds(340)) { BeginTime = begin, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                card.BeginAnimation(Canvas.TopProperty,
                    new DoubleAnimation(target.Y - 32, TimeSpan.FromMilliseconds(340)) { BeginTime = begin, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)) { BeginTime = begin });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)) { BeginTime = begin });
            }

            // 发牌期间先隐藏真实手牌，叠加层淡出前再显出，避免双画
            handPanel.Opacity = 0;
            // The real hand starts fading in at 1480 ms and is fully shown at 1740 ms, while the
            // overlay fades from 1600 to 1840 ms, so the real cards appear before the flying
            // copies vanish.
            const double revealAt = span - 120;
            var revealReal = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
            {
                BeginTime = TimeSpan.FromMilliseconds(revealAt),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // Clearing the animation removes its hold on Opacity; without it the animated value
            // would keep overriding later local Opacity changes. The local value of 1 then keeps
            // the hand visible.
            revealReal.Completed += (_, _) =>
            {
                handPanel.BeginAnimation(UIElement.OpacityProperty, null);
                handPanel.Opacity = 1;
            };
            // During the BeginTime delay the hand keeps its local opacity of 0 set just above, so
            // it stays hidden for the whole deal.
            handPanel.BeginAnimation(UIElement.OpacityProperty, revealReal);

            // After span ms the overlay fades over 240 ms and then removes itself from tablePanel;
            // a failure there is logged and ignored.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(240))
            {
                BeginTime = TimeSpan.FromMilliseconds(span)
            };
            fade.Completed += (_, _) =>
            {
                try { tablePanel.Children.Remove(overlay); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
            };
            overlay.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch (Exception ex)
        {
            // Errors are logged with a message rather than rethrown, so a failed effect only loses
            // the animation.
            AppLog.Write("斗地主：发牌特效出错", ex);
        }
    }


    /// <summary>牌背缩略牌（发牌叠加层用）。</summary>
    private static Border MakeCardBack()
    {
        // Each call builds new elements because an element can have only one parent; the 46×64
        // size is what the 23/32 offsets in PlayDealEffect assume.
        var card = new Border
        {
            Width = 46,
            Height = 64,
            CornerRadius = new CornerRadius(8),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(53, 108, 216),
                System.Windows.Media.Color.FromRgb(24, 52, 126),
                new Point(0, 0), new Point(0, 1)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1.6),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 7,
                ShadowDepth = 1,
                Direction = 270,
                Opacity = 0.38,
                Color = System.Windows.Media.Colors.Black
            }
        };
        // The inner panel is inset 3.5 px, leaving a rim of the outer gradient; the glyph is
        // layered over it in the same Grid.
        var inner = new Border
        {
            Margin = new Thickness(3.5),
            CornerRadius = new CornerRadius(5),
            Background = new RadialGradientBrush(
                System.Windows.Media.Color.FromRgb(91, 146, 234),
                System.Windows.Media.Color.FromRgb(33, 72, 162)),
            BorderBrush = new SolidColorBrush(
                System.Windows.Media.Color.FromArgb(153, 255, 255, 255)),
            BorderThickness = new Thickness(1)
        };
        var glyph = new TextBlock
        {
            Text = "🃏",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
            FontSize = 17,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Opacity = 0.9
        };
        var face = new Grid();
        face.Children.Add(inner);
        face.Children.Add(glyph);
        card.Child = face;
        return card;
    }


    private void RenderBottom(DdzTableView view)
    {
        // The signature is the space-joined card labels, so repeated refreshes with the same
        // bottom cards skip clearing and rebuilding the panel.
        string sig = string.Join(" ", view.Bottom.Select(item => item.ToCard().Label()));
        if (sig == bottomRenderedSig)
        {
            return;
        }
        bottomRenderedSig = sig;
        bottomPanel.Children.Clear();
        // When there are no bottom cards, a placeholder text takes the place of the cards.
        if (view.Bottom.Count == 0)
        {
            bottomPanel.Children.Add(new TextBlock
            {
                Text = "叫分结束后亮出",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(184, 217, 232, 255)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            return;
        }
        foreach (DdzCardDto item in view.Bottom)
        {
            // Bottom cards use the small, non-clickable face.
            bottomPanel.Children.Add(MakeCard(item.ToCard(), false, false));
        }
    }

    private static Border MakeCard(DdzCard card, bool big, bool clickable, bool corner = false)
    {
        // A card is red for suit 1 or 3, the ♥ and ♦ positions in the suit string, or for rank 17,
        // which BuildJokerFace labels 大.
        bool red = card.Suit == 1 || card.Suit == 3 || card.Rank == 17;
        var fill = red ? SuitRedFill : SuitInkFill;
        var line = red ? SuitRedLine : SuitInkLine;
        // Non-joker cards index the four-character suit string, so their Suit must be 0–3.
        string suitGlyph = card.IsJoker ? "" : "♠♥♣♦"[card.Suit].ToString();

        // ClipToBounds keeps art and glyph strokes from spilling past the face.
        var face = new Grid { ClipToBounds = true };
        if (card.IsJoker)
        {
            BuildJokerFace(face, card, big, corner, fill, line);
        }
        else
        {
            // Corner mode draws only the top-left index: no center art and no bottom-right index.
            if (!corner)
            {
                var art = new Canvas
                {
                    Width = big ? 48 : 30,
                    Height = big ? 88 : 50,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                BuildCenterArt(art, card, big, fill, line, suitGlyph);
                face.Children.Add(art);
            }
            AddCornerIndex(face, card, big, fill, line, suitGlyph, true);
            if (!corner)
            {
                AddCornerIndex(face, card, big, fill, line, suitGlyph, false);
            }
        }
        // 牌面顶部高光
        var gloss = new Border
        {
            Height = big ? 30 : 18,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(102, 255, 255, 255),
                System.Windows.Media.Color.FromArgb(0, 255, 255, 255),
                new Point(0, 0), new Point(0, 1)),
            IsHitTestVisible = false
        };
        // The gloss is added last so it lies over the art and indices; it ignores hit tests so it
        // does not block clicks.
        face.Children.Add(gloss);

        // Sizes are 76×116 for big cards and 52×72 for small ones. The hand cursor is the only
        // clickable-related change made here; no click handler is attached.
        var border = new Border
        {
            Width = big ? 76 : 52,
            Height = big ? 116 : 72,
            CornerRadius = new CornerRadius(big ? 11 : 8),
            Background = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0.25, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromRgb(255, 255, 255), 0),
                    new GradientStop(big
                        ? System.Windows.Media.Color.FromRgb(255, 250, 238)
                        : System.Windows.Media.Color.FromRgb(255, 250, 240), big ? 0.5 : 0.55),
                    new GradientStop(big
                        ? System.Windows.Media.Color.FromRgb(255, 239, 216)
                        : System.Windows.Media.Color.FromRgb(255, 241, 221), 1)
                }
            },
            BorderBrush = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(143, 164, 200)),
            BorderThickness = new Thickness(big ? 2 : 1.6),
            Cursor = clickable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
            ToolTip = card.Label(),
            Child = face,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = big ? 12 : 7,
                ShadowDepth = big ? 2.5 : 1.5,
                Direction = 270,
                Opacity = big ? 0.45 : 0.30,
                Color = System.Windows.Media.Colors.Black
            }
        };
        return border;
    }

    /// <summary>卡通体字形几何（点数、花色等），按文字/字号/字重缓存。</summary>
    private static (Geometry, Rect) CachedGlyphArt(string text, double size, FontWeight weight)
    {
        // Size is formatted to one decimal, so 14.5 and 14.54 share the key "…|14.5|…".
        string key = $"{text}|{size:F1}|{weight}";
        if (GlyphArtCache.TryGetValue(key, out var art))
        {
            return art;
        }
        var typeface = new Typeface(CartoonFace,
            System.Windows.FontStyles.Normal, weight, System.Windows.FontStretches.Normal);
        var formatted = new FormattedText(text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface, size,
            Brushes.Black, 1.0);
        // Bounds are captured for centering. Freezing makes the geometry immutable, so one cached
        // instance can back many Path elements.
        Geometry geometry = formatted.BuildGeometry(new Point(0.5, 0.5));
        Rect bounds = geometry.Bounds;
        geometry.Freeze();
        art = (geometry, bounds);
        GlyphArtCache[key] = art;
        return art;
    }
    /// <summary>绘制卡通体字形路径（填充+描边）。</summary>
    private static Path GlyphShape(string text, double size, System.Windows.Media.Brush fill,
        System.Windows.Media.Brush stroke, double strokeThickness)
    {
        // Every glyph shape uses the bold weight; only text and size vary the cache entry here.
        var (geometry, _) = CachedGlyphArt(text, size, FontWeights.Bold);
        var shape = new Path
        {
            Data = geometry,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = strokeThickness,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        return shape;
    }

    /// <summary>把字形按几何包围盒中心对齐到 (x,y)。</summary>
    private static void PlaceGlyphCentered(Canvas canvas, Path shape, double x, double y)
    {
        // Glyph geometry does not start at 0,0, so the bounds offset is subtracted; bounds Left 1
        // and Width 10 placed at x=15 give Left 9, spanning 10 to 20.
        Rect bounds = shape.Data!.Bounds;
        Canvas.SetLeft(shape, x - bounds.Left - (bounds.Width / 2));
        Canvas.SetTop(shape, y - bounds.Top - (bounds.Height / 2));
        canvas.Children.Add(shape);
    }
    /// <summary>大小王以卡通两行文字标识。</summary>
    private static void BuildJokerFace(Grid face, DdzCard card, bool big, bool corner, System.Windows.Media.Brush fill, System.Windows.Media.Brush line)
    {
        // The joker label is a vertical column in the top-left: 大 or 小, then JOKER one letter per
        // line.
        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = big ? new Thickness(6, 3.5, 0, 0) : new Thickness(4.5, 2.5, 0, 0)
        };
        // Rank 17 reads 大; any other joker rank reads 小.
        string top = card.Rank == 17 ? "大" : "小";
        var topGlyph = GlyphShape(top, big ? 18 : 14, fill, line, big ? 1.4 : 1.1);
        topGlyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        stack.Children.Add(topGlyph);
        const string jokerWord = "JOKER";
        for (int i = 0; i < jokerWord.Length; i++)
        {
            stack.Children.Add(new TextBlock
            {
                Text = jokerWord[i].ToString(),
                FontFamily = CartoonFace,
                FontSize = big ? 9 : 7.5,
                FontWeight = FontWeights.Bold,
                Foreground = fill,
                LineHeight = big ? 10.5 : 9,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
        }
        face.Children.Add(stack);

        // Corner mode keeps only the label column and skips the emoji watermark and stars.
        if (corner)
        {
            return;
        }
        face.Children.Add(new TextBlock
        {
            Text = "🃏",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
            FontSize = big ? 30 : 19,
            Opacity = big ? 0.24 : 0.18,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = big ? new Thickness(0, 0, 9, 8) : new Thickness(0, 0, 6, 5)
        });

        // 右上金色星星 + 左下小星星
        var gold = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 196, 46));
        // The larger top-right star gets a warm glow; the bottom-left star has no effect.
        face.Children.Add(new TextBlock
        {
            Text = "✦",
            FontSize = big ? 14 : 10.5,
            Foreground = gold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = big ? new Thickness(0, 6, 9, 0) : new Thickness(0, 4, 6, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Color = System.Windows.Media.Color.FromRgb(255, 158, 44), Opacity = 0.55 }
        });
        face.Children.Add(new TextBlock
        {
            Text = "✦",
            FontSize = big ? 10 : 8,
            Foreground = gold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = big ? new Thickness(9, 0, 0, 7) : new Thickness(6, 0, 0, 5)
        });
    }

    private static void AddCornerIndex(Grid face, DdzCard card, bool big,
        System.Windows.Media.Brush fill, System.Windows.Media.Brush line, string suitGlyph, bool topLeft)
    {
        // The top-left index is larger than the mirrored one; a big card uses rank 20.5 top-left
        // versus 14 bottom-right.
        double rankSize = topLeft ? (big ? 20.5 : 14.5) : (big ? 14 : 10);
        double suitSize = topLeft ? (big ? 15 : 11) : (big ? 10.5 : 8);
        var index = new StackPanel
        {
            HorizontalAlignment = topLeft ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = topLeft ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Bottom,
            Margin = topLeft
                ? (big ? new Thickness(5.5, 3, 0, 0) : new Thickness(3.5, 2, 0, 0))
                : (big ? new Thickness(0, 0, 5.5, 3) : new Thickness(0, 0, 3.5, 2)),
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // The rank text comes from DdzCard.RankLabel and is stroked slightly thicker than the suit
        // glyph beneath it.
        var rankGlyph = GlyphShape(DdzCard.RankLabel(card.Rank), rankSize, fill, line, big ? 1.6 : 1.2);
        rankGlyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        index.Children.Add(rankGlyph);
        var suitGlyphPath = GlyphShape(suitGlyph, suitSize, fill, line, big ? 1.4 : 1.05);
        suitGlyphPath.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // A negative top margin pulls the suit up under the rank to tighten the pair.
        suitGlyphPath.Margin = new Thickness(0, big ? -1 : -1.5, 0, 0);
        index.Children.Add(suitGlyphPath);
        if (!topLeft)
        {
            // The bottom-right index is rotated 180° around its own center, so it reads upside
            // down like a printed card corner.
            index.RenderTransform = new RotateTransform(180);
        }
        face.Children.Add(index);
    }
}

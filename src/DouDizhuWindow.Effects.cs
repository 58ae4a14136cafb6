/*
 * Overlays short-lived animated visuals on playArea: a shake, flash and burst for a bomb, and a
 * glow, title and coin spray for the round result. Each method builds its elements in code, adds
 * them to playArea.Children and starts WPF animations. Completed handlers remove the added
 * elements again, so nothing stays behind once the animation ends. Both methods catch any
 * exception and pass it to AppLog, so a failing effect never reaches the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

/// <summary>
/// 斗地主：打牌特效（炸弹震屏、结算光晕）。
/// </summary>
public sealed partial class DouDizhuWindow : Window
{
    // 打牌时的夸张特效（震屏 + 闪光），只作用在牌桌区域上，不对 Window 本身做几何变换。
    private void PlayBombEffect()
    {
        try
        {
            // A fresh TranslateTransform replaces whatever RenderTransform playArea had, so only
            // the table area shakes and the window itself does not move.
            var shake = new TranslateTransform(); playArea.RenderTransform = shake;
            var shakeX = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(430) };
            // Pixel offsets placed 70 ms apart: seven frames cover 0 to 420 ms, swinging 8, -8, 5,
            // -5, 2 and ending at 0, so the table comes to rest where it started.
            double[] k = { 0, 8, -8, 5, -5, 2, 0 };
            for (int i = 0; i < k.Length; i++) shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(k[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 70))));
            shake.BeginAnimation(TranslateTransform.XProperty, shakeX);

            // Warm, nearly opaque centre fading to a transparent edge. Hit testing is off so
            // clicks still reach the cards, and opacity starts at 0 until the animation runs.
            var flash = new Border { Background = new RadialGradientBrush(Color.FromArgb(240, 255, 226, 138), Color.FromArgb(0, 255, 155, 46)) { RadiusX = 0.8, RadiusY = 0.8 }, IsHitTestVisible = false, Opacity = 0 };
            playArea.Children.Add(flash);
            var flashFade = new DoubleAnimationUsingKeyFrames();
            flashFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            flashFade.KeyFrames.Add(new LinearDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            // Opacity rises from 0 to 0.6 at 90 ms, then falls back to 0 at 400 ms.
            flashFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
            // Removing the border when it finishes stops repeated bombs from piling up invisible
            // overlays.
            flashFade.Completed += (_, _) => playArea.Children.Remove(flash);
            flash.BeginAnimation(OpacityProperty, flashFade);

            // RenderTransformOrigin at the centre makes the scale animation grow the glyph outward
            // from its middle.
            var burst = new TextBlock { Text = "💥", FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 84, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5), Opacity = 0 };
            var sc = new ScaleTransform(0.4, 0.4); burst.RenderTransform = sc;
            playArea.Children.Add(burst);
            var burstScale = new DoubleAnimationUsingKeyFrames();
            burstScale.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // BackEase overshoots slightly on the way from 0.4 to 1.5 within 200 ms, then the
            // glyph keeps drifting up to 1.7 by 420 ms.
            burstScale.KeyFrames.Add(new EasingDoubleKeyFrame(1.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)), new BackEase { EasingMode = EasingMode.EaseOut }));
            burstScale.KeyFrames.Add(new LinearDoubleKeyFrame(1.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420))));
            // The same timeline drives both axes, so the scaling stays uniform.
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, burstScale); sc.BeginAnimation(ScaleTransform.ScaleYProperty, burstScale);
            var burstFade = new DoubleAnimationUsingKeyFrames();
            burstFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            burstFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
            // Visible by 80 ms and gone by 430 ms, roughly matching the shake duration.
            burstFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(430))));
            burstFade.Completed += (_, _) => playArea.Children.Remove(burst);
            burst.BeginAnimation(OpacityProperty, burstFade);
        }
        catch (Exception ex) { AppLog.Write("斗地主：炸弹特效出错", ex); }
    }

    // 结算特效：胜利 = 金色全屏光晕脉冲 + 彩屑上抛 + 「胜利」字弹出淡出；失败 = 冷色光晕 + 「失败」字淡入淡出。
    private void PlayResultEffect(bool win)
    {
        try
        {
            // Returns without doing anything when the table area does not exist yet.
            if (playArea is null) return;
            // Every piece goes into one Grid, so a single removal clears the glow, the title and
            // the coins together. ZIndex 600 lifts the layer above siblings with a lower ZIndex.
            var layer = new Grid { IsHitTestVisible = false }; Panel.SetZIndex(layer, 600);
            // Win uses a gold radial glow; loss uses a dark navy one with a slightly wider radius
            // (0.72 against 0.66). Both are centred a little above the middle.
            var glow = new Border { IsHitTestVisible = false, Opacity = 0, Background = win
                ? new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.46), Center = new Point(0.5, 0.46), RadiusX = 0.66, RadiusY = 0.66, GradientStops = { new GradientStop(Color.FromArgb(210, 255, 200, 75), 0), new GradientStop(Color.FromArgb(122, 255, 176, 46), 0.42), new GradientStop(Color.FromArgb(0, 255, 160, 32), 1) } }
                : new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.46), Center = new Point(0.5, 0.46), RadiusX = 0.72, RadiusY = 0.72, GradientStops = { new GradientStop(Color.FromArgb(230, 10, 24, 54), 0), new GradientStop(Color.FromArgb(138, 6, 14, 32), 0.55), new GradientStop(Color.FromArgb(0, 6, 12, 28), 1) } } };
            layer.Children.Add(glow);

            var word = win ? "胜利" : "失败";
            var textBrush = win
                ? (Brush)new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color.FromRgb(255, 248, 208), 0), new GradientStop(Color.FromRgb(255, 210, 90), 0.45), new GradientStop(Color.FromRgb(240, 160, 30), 1) }, new Point(0, 0), new Point(0, 1))
                : new SolidColorBrush(Color.FromRgb(168, 188, 220));
            var pathText = MakeOutlinedText(word, 112, textBrush, win ? new SolidColorBrush(Color.FromRgb(122, 59, 0)) : new SolidColorBrush(Color.FromRgb(27, 42, 74)), 0.09);
            // With centre alignment, a bottom margin of 150 shrinks the slot by 150 px, which puts
            // the title's centre 75 px above the middle of the table.
            pathText.HorizontalAlignment = HorizontalAlignment.Center; pathText.VerticalAlignment = VerticalAlignment.Center; pathText.Margin = new Thickness(0, 0, 0, 150);
            pathText.RenderTransformOrigin = new Point(0.5, 0.5);
            var sc = new ScaleTransform(0.3, 0.3); pathText.RenderTransform = sc; pathText.Opacity = 0;
            pathText.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = win ? 30 : 18, ShadowDepth = 0, Color = win ? Color.FromRgb(255, 210, 90) : Colors.Black, Opacity = win ? 0.85 : 0.6 };
            layer.Children.Add(pathText);

            // 胜利时生成「金币」，向四周上抛后淡出（只做赢家方的仪式感）。
            if (win)
            {
                var rnd = new Random();
                // Fourteen coins, each with its own random size, direction and delay.
                for (int i = 0; i < 14; i++)
                {
                    // Next(8) yields 0 to 7, so width and height each fall between 12 and 19 px. A
                    // corner radius of 12 rounds them off. The 60 px bottom margin starts them 30
                    // px above centre.
                    var chip = new Border { Width = 12 + rnd.Next(8), Height = 12 + rnd.Next(8), CornerRadius = new CornerRadius(12),
                        Background = new RadialGradientBrush(Color.FromRgb(255, 239, 168), Color.FromRgb(232, 168, 27)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(168, 110, 10)), BorderThickness = new Thickness(1),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 60), Opacity = 0, IsHitTestVisible = false };
                    var tr = new TranslateTransform();
                    chip.RenderTransform = tr;
                    layer.Children.Add(chip);
                    // Only the cosine of the angle is used, so the angle spreads coins left and
                    // right. With r from 130 to 389, fx stays within ±389; for example, an angle
                    // of 0 with r = 200 gives fx = 200.
                    double ang = rnd.NextDouble() * Math.PI * 2;
                    int r = 130 + rnd.Next(260);
                    double fx = Math.Cos(ang) * r;
                    // Always negative, from -90 to -329, so every coin moves upward.
                    int fy = -90 - rnd.Next(240);
                    // A delay of 80 to 499 ms staggers the coins. Fade and movement share this
                    // BeginTime, so each coin appears exactly as it starts moving.
                    int delay = 80 + rnd.Next(420);
                    var fade = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(delay) };
                    fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140))));
                    // Keyframe times count from the delay: the coin is fully visible at 140 ms and
                    // faded out by 1050 ms, just before its 1150 ms move ends.
                    fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1050)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                    chip.BeginAnimation(OpacityProperty, fade);
                    var moveX = new DoubleAnimation(fx, TimeSpan.FromMilliseconds(1150)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    var moveY = new DoubleAnimation(fy, TimeSpan.FromMilliseconds(1150)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    tr.BeginAnimation(TranslateTransform.XProperty, moveX);
                    tr.BeginAnimation(TranslateTransform.YProperty, moveY);
                }
            }
            // The layer is attached only after all of its children exist, so it appears complete.
            playArea.Children.Add(layer);

            var glowFade = new DoubleAnimationUsingKeyFrames();
            glowFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Peak opacity is 0.92 for a win and 0.78 for a loss. The glow eases in over 220 ms,
            // holds until 1750 ms and fades to 0 at 2500 ms.
            glowFade.KeyFrames.Add(new EasingDoubleKeyFrame(win ? 0.92 : 0.78, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            glowFade.KeyFrames.Add(new LinearDoubleKeyFrame(win ? 0.92 : 0.78, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1750))));
            glowFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2500))));
            // The glow has the longest timeline. The title ends at 2350 ms, and the latest coin
            // finishes at 499 + 1150 = 1649 ms, so removing the whole layer here cuts nothing
            // short. A removal failure is logged rather than thrown from the handler.
            glowFade.Completed += (_, _) => { try { playArea.Children.Remove(layer); } catch (Exception ex) { AppLog.WriteIgnored(ex); } };
            glow.BeginAnimation(OpacityProperty, glowFade);
            var titleScale = new DoubleAnimationUsingKeyFrames();
            titleScale.KeyFrames.Add(new LinearDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Pops from 0.3 past full size to 1.16 by 260 ms, settles at 1.0 by 400 ms, then
            // holds.
            titleScale.KeyFrames.Add(new EasingDoubleKeyFrame(1.16, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }));
            titleScale.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
            titleScale.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1750))));
            // Shrinks to 0.86 while the fade-out below runs, and both end at 2350 ms.
            titleScale.KeyFrames.Add(new EasingDoubleKeyFrame(0.86, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2350)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, titleScale); sc.BeginAnimation(ScaleTransform.ScaleYProperty, titleScale);
            var titleFade = new DoubleAnimationUsingKeyFrames();
            titleFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            titleFade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            titleFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1800))));
            // Fades in over 200 ms, holds fully visible until 1800 ms, then disappears by 2350 ms.
            titleFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2350))));
            pathText.BeginAnimation(OpacityProperty, titleFade);
        }
        catch (Exception ex) { AppLog.Write("斗地主：结算特效出错", ex); }
    }
}

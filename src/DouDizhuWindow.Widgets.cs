/*
 * Builds the window's reusable visuals in code: gradient game buttons, a three-coin countdown
 * clock, round character avatars, badges, outlined text, a small coin icon and a pop-in entrance
 * animation. Buttons get a ControlTemplate whose triggers, all aimed at the template's Border
 * named "bd", handle hover, press and disabled looks. The clock returns its TextBlock so the
 * caller can update the time. Active avatars pulse a glow and a scale whose phase comes from the
 * wall clock. Avatar pictures are decoded once into static caches and shared as frozen bitmaps; if
 * loading fails, the error is logged and only the shared AvatarBackdrop shows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Norvetra;

public sealed partial class DouDizhuWindow : Window
{
    // 游戏内专用的压立体感按钮：渐变填充 + 顶部高光 + 悬停变化（opacity）+ 按下下压
    private Button MakeGameButton(string text, string colorA, string colorB,
        RoutedEventHandler click, double fontSize = 13.5, Thickness? padding = null)
    {
        // Both colors are parsed from strings, such as "#RRGGBB" or a named color; a string the
        // converter cannot parse throws here, before any part of the button is built.
        var baseColor = (Color)ColorConverter.ConvertFromString(colorA);
        var shade = (Color)ColorConverter.ConvertFromString(colorB);
        // The top stop is baseColor moved halfway to white by Lighten; for example, (200,100,0)
        // becomes (227,177,127) because each channel adds half its distance to 255, truncated. The
        // middle stop is baseColor and the bottom stop is shade.
        var fill = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Lighten(baseColor, 0.5), 0), // 顶部高光
                new GradientStop(baseColor, 0.5),
                new GradientStop(shade, 1) // 底部暗色
            }
        };

        // The template replaces the default Button chrome and binds nothing to the button's own
        // Background or BorderThickness, so the look comes only from the values set on "bd".
        var template = new ControlTemplate(typeof(Button));
        // "bd" is the TargetName of every trigger setter below; renaming it in one place without
        // the others breaks those setters.
        var border = new FrameworkElementFactory(typeof(Border), "bd");
        // 接近椭圆的大圆角，更柔和
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
        border.SetValue(Border.BackgroundProperty, fill);
        border.SetValue(Border.PaddingProperty, padding ?? new Thickness(16, 7, 16, 7));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(89, 255, 255, 255)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // A centered origin makes the pressed ScaleTransform shrink the button toward its middle
        // instead of its top-left corner.
        border.SetValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        border.SetValue(UIElement.EffectProperty, new DropShadowEffect
        {
            BlurRadius = 10,
            ShadowDepth = 2,
            Direction = 270,
            Opacity = 0.38,
            Color = Colors.Black
        });
        // The presenter shows the button's Content, the white TextBlock built below, centered
        // inside the padded border.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        // 鼠标悬停：不透明度略降
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, 0.93, "bd"));
        template.Triggers.Add(hover);

        // 鼠标按下：下压（缩小 + 阴影收缩 + 略压暗）
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(RenderTransformProperty, new ScaleTransform(0.93, 0.93), "bd"));
        press.Setters.Add(new Setter(OpacityProperty, 0.85, "bd"));
        press.Setters.Add(new Setter(EffectProperty, new DropShadowEffect
        {
            BlurRadius = 5,
            ShadowDepth = 1,
            Direction = 270,
            Opacity = 0.32,
            Color = Colors.Black
        }, "bd"));
        template.Triggers.Add(press);

        // 禁用态：灰掉
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(83, 100, 116)), "bd"));
        disabled.Setters.Add(new Setter(OpacityProperty, 0.55, "bd"));
        template.Triggers.Add(disabled);

        // The right margin of 8 leaves a gap after each button. The transparent Background and
        // zero BorderThickness are never drawn, because the template ignores them.
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            },
            Template = template,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The caller's handler is attached directly; this method adds no click logic of its own.
        button.Click += click;
        return button;
    }

    // 把颜色向白色方向提亮（amount 0~1），用于按钮顶部的渐变高光
    private static Color Lighten(Color color, double amount)
        => Color.FromRgb(
            (byte)(color.R + (255 - color.R) * amount),
            (byte)(color.G + (255 - color.G) * amount),
            (byte)(color.B + (255 - color.B) * amount));

    // 计时显示：左右上方各一枚灰色小币，中间一枚金色圆币显示剩余时间。
    // width = size*1.3，height = size*1.24。
    private static (Grid Container, TextBlock TimeText) MakeClock(double size)
    {
        // The two side coins share one gradient brush instance.
        var coinGray = new LinearGradientBrush(
            Color.FromRgb(245, 247, 250), Color.FromRgb(150, 158, 170),
            new Point(0, 0), new Point(0, 1));
        // With size 40 the container is 52 by 49.6, leaving room for the side coins above and
        // beside the center coin.
        var container = new Grid
        {
            Width = size * 1.3,
            Height = size * 1.24,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each side coin is 0.32*size square with a corner radius of half that, so it is a circle.
        // It is pinned to a top corner and inset 0.10*size; for size 40 that is 12.8 wide and 4
        // in.
        var leftCoin = new Border
        {
            Width = size * 0.32,
            Height = size * 0.32,
            CornerRadius = new CornerRadius(size * 0.16),
            Background = coinGray,
            BorderBrush = new SolidColorBrush(Color.FromRgb(112, 120, 132)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(size * 0.10, 0, 0, 0)
        };
        var rightCoin = new Border
        {
            Width = size * 0.32,
            Height = size * 0.32,
            CornerRadius = new CornerRadius(size * 0.16),
            Background = coinGray,
            BorderBrush = new SolidColorBrush(Color.FromRgb(112, 120, 132)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, size * 0.10, 0)
        };
        // 中央圆币显示剩余时间，初始为 "0"
        var timeText = new TextBlock
        {
            Text = "0",
            FontSize = size * 0.44,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect
            {
                BlurRadius = 5,
                ShadowDepth = 0,
                Color = Colors.Black,
                Opacity = 0.55
            }
        };
        // The center coin is bottom-aligned. For size 40 it starts 9.6 from the top, so the
        // 12.8-tall side coins overlap its upper edge by 3.2.
        var center = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2.0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new RadialGradientBrush
            {
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromRgb(255, 235, 166), 0),
                    new GradientStop(Color.FromRgb(246, 179, 59), 0.6),
                    new GradientStop(Color.FromRgb(221, 126, 15), 1)
                }
            },
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 248, 224)),
            BorderThickness = new Thickness(size * 0.07),
            Child = timeText
        };
        // Children added later draw on top, so the center coin covers the overlapping parts of the
        // side coins.
        container.Children.Add(leftCoin);
        container.Children.Add(rightCoin);
        container.Children.Add(center);
        // Returning the TextBlock lets the caller set the remaining time without searching the
        // visual tree.
        return (container, timeText);
    }

    /// <summary>
    /// Builds a 76-px round avatar. The landlord gets the Gold border at 2.5 px and a farmer a pale
    /// 2 px border, wrapped in a gold gradient ring. An active avatar gets an extra glowing,
    /// pulsing frame.
    /// </summary>
    private static Border MakeAvatar(bool landlord, bool active)
    {
        var characterImage = CharacterImage(landlord);

        var frame = new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            Background = new SolidColorBrush(Color.FromRgb(34, 55, 120)),
            BorderBrush = landlord ? Gold : new SolidColorBrush(Color.FromRgb(236, 243, 255)),
            BorderThickness = new Thickness(landlord ? 2.5 : 2)
        };
        // The inset matches the border thickness so the circular content fits just inside the
        // border; for the landlord that is 76 - 2*2.5 = 71.
        var innerInset = landlord ? 2.5 : 2;
        var content = MakeAvatarContent(76, innerInset);
        // When the image failed to load, the avatar shows only the backdrop brush.
        if (characterImage is not null)
        {
            content.Children.Add(new Image { Source = characterImage, Stretch = Stretch.Uniform });
        }
        frame.Child = content;

        var outerFrame = new Border
        {
            CornerRadius = new CornerRadius(45),
            BorderBrush = new LinearGradientBrush(
                Color.FromRgb(247, 217, 138), Color.FromRgb(200, 146, 46),
                new Point(0, 0), new Point(0, 1)),
            BorderThickness = new Thickness(2),
            Padding = new Thickness(2.5),
            Child = frame
        };
        // An inactive avatar returns without the glow frame, so no animations run for it.
        if (!active)
        {
            return outerFrame;
        }

        var glow = new DropShadowEffect
        {
            BlurRadius = 22,
            ShadowDepth = 0,
            Color = Color.FromRgb(255, 200, 75),
            Opacity = 0.95
        };
        var activeFrame = new Border
        {
            CornerRadius = new CornerRadius(48),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 210, 107)),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(1.5),
            Effect = glow,
            Child = outerFrame,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };
        var pulse = new SineEase { EasingMode = EasingMode.EaseInOut };
        var pulseDurationMs = 900;
        // One full pulse cycle with AutoReverse is 1800 ms. A negative BeginTime starts the
        // animation partway through, as if it had begun earlier. For example, 12345 ms into the
        // day gives 12345 % 1800 = 1545, so the pulse starts 1545 ms along. Avatars built at
        // different moments therefore pulse in step with the wall clock.
        var phaseOffset = TimeSpan.FromMilliseconds(
            -(DateTime.UtcNow.TimeOfDay.TotalMilliseconds % (pulseDurationMs * 2)));
        glow.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation
            {
                From = 0.32,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(pulseDurationMs),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = pulse,
                BeginTime = phaseOffset
            });
        // Same duration, easing and offset as the glow, so the scale peaks exactly when the glow
        // is brightest.
        var activeScale = new DoubleAnimation
        {
            From = 1,
            To = 1.045,
            Duration = TimeSpan.FromMilliseconds(pulseDurationMs),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = pulse,
            BeginTime = phaseOffset
        };
        // The cast holds because RenderTransform was set to a ScaleTransform above. One animation
        // object drives X and Y, keeping the scaling uniform.
        var scale = (ScaleTransform)activeFrame.RenderTransform;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, activeScale);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, activeScale);
        return activeFrame;
    }

    private static RadialGradientBrush CreateAvatarBackdrop()
    {
        // The gradient origin and center sit at 0.42, above the middle, so the lighter blue lies
        // behind the upper part of the figure.
        var backdrop = new RadialGradientBrush(
            Color.FromRgb(110, 143, 220), Color.FromRgb(34, 55, 120))
        {
            GradientOrigin = new Point(0.5, 0.42),
            Center = new Point(0.5, 0.42),
            RadiusX = 0.72,
            RadiusY = 0.72
        };
        // A frozen brush is immutable and may be shared by every avatar, including across threads.
        backdrop.Freeze();
        return backdrop;
    }

    // 头像内容区：裁剪成圆，用深蓝放射渐变垫底，人物图透明处露出深蓝。
    private static Grid MakeAvatarContent(double size, double inset)
    {
        // For size 76 and inset 2 the content is 72 square, clipped to a circle of radius 36
        // centered at (36,36).
        var contentSize = size - inset * 2;
        return new Grid
        {
            Width = contentSize,
            Height = contentSize,
            Clip = new EllipseGeometry(
                new Point(contentSize / 2, contentSize / 2),
                contentSize / 2, contentSize / 2),
            Background = AvatarBackdrop
        };
    }

    // 角色化头像图，铺在 MakeAvatar 的圆形框里。
    // 图片单例缓存：多个头像共用一个解码后的 BitmapImage，避免每次
    // 重新解码；Frozen 后可跨线程/绑定安全复用。
    private static ImageSource? CharacterImage(bool landlord)
    {
        try
        {
            if (landlord)
            {
                // ??= assigns only after a successful load. If loading throws, the cache stays
                // null and the next call tries again.
                return landlordImageCache ??= LoadCharacterImage("ddz-landlord.png");
            }
            return farmerImageCache ??= LoadCharacterImage("ddz-farmer.png");
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
            return null;
        }
    }

    /// <summary>
    /// Loads from the application's Assets resources through a pack URI. OnLoad decodes the whole
    /// image during EndInit, and Freeze must come after EndInit.
    /// </summary>
    private static BitmapImage LoadCharacterImage(string fileName)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri("pack://application:,,,/Assets/" + fileName, UriKind.Absolute);
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// A small rounded pill with a two-color vertical gradient and white bold 11-pt text. The color
    /// strings are parsed the same way as in MakeGameButton.
    /// </summary>
    private static Border MakeBadge(string text, string colorA, string colorB)
        => new()
        {
            CornerRadius = new CornerRadius(9),
            Background = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(colorA),
                (Color)ColorConverter.ConvertFromString(colorB),
                new Point(0, 0), new Point(0, 1)),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 5, 0),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            }
        };

    // 描边文字：把文字转成几何路径，用 fill 填充、stroke 描边（粗细为
    // strokeRatio * size），再加一层小阴影。
    internal static Path MakeOutlinedText(string text, double size,
        Brush fill, Brush stroke, double strokeRatio = 0.1)
    {
        var typeface = new Typeface(new FontFamily("Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // Only the geometry of this text is used, so the brush passed here is never drawn.
        var formatted = new FormattedText(text,
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, size, Brushes.White, 96);
        // The geometry starts at (0,0). The stroke is centered on the glyph outline, so half of it
        // lies outside; size 40 with ratio 0.1 gives a 4-px stroke. Round joins keep sharp glyph
        // corners from spiking.
        var path = new Path
        {
            Data = formatted.BuildGeometry(new Point(0, 0)),
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = size * strokeRatio,
            StrokeLineJoin = PenLineJoin.Round,
            Effect = new DropShadowEffect
            {
                BlurRadius = 8,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 0.45,
                Color = Colors.Black
            }
        };
        return path;
    }

    // 入场弹出：缩放 0.4 → 1.14(140ms) → 1.0(240ms) + 淡入 110ms。
    private static void PopIn(FrameworkElement element)
    {
        // The origin sits slightly below center, so the pop grows from just under the element's
        // middle.
        element.RenderTransformOrigin = new Point(0.5, 0.6);
        var scale = new ScaleTransform(0.4, 0.4);
        element.RenderTransform = scale;
        element.Opacity = 0;
        // The keyframes run from 0.4 at start to 1.14 at 140 ms with a BackEase, then linearly
        // back to 1.0 at 240 ms. The final value is held once the animation ends.
        var scaleAnim = new DoubleAnimationUsingKeyFrames();
        scaleAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        scaleAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.14, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140)), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }));
        scaleAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240))));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        // The 110 ms fade-in ends before the scale reaches its 140 ms overshoot peak.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110)));
    }

    // 小金币图标：金色圆片，中间一圈细边。
    private static Grid MakeCoin()
        => new()
        {
            Width = 15, Height = 15, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border
                {
                    // A corner radius of 8 on a 15-px square rounds it fully into a disc; the 7-px
                    // inner ring below uses radius 4 the same way.
                    CornerRadius = new CornerRadius(8),
                    Background = new RadialGradientBrush(
                        Color.FromRgb(255, 239, 168), Color.FromRgb(232, 168, 27)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(168, 110, 10)),
                    BorderThickness = new Thickness(1)
                },
                new Border
                {
                    Width = 7, Height = 7, CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(170, 184, 122, 12)),
                    BorderThickness = new Thickness(1.2)
                }
            }
        };
}

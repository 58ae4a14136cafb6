/*
 * Shows a tray balloon and plays a system sound when a copy job ends, using one tray icon that is
 * created lazily and then kept. CopyFinished asks EnsureIcon for the icon, fills in the balloon,
 * then plays a sound unless SetSound turned sound off. The balloon step and the sound step each
 * log and swallow their own exceptions, so a notification problem does not reach the caller.
 */
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace Norvetra;

internal static class Notifier
{
    private static readonly object Gate = new();
    private static NotifyIcon? trayIcon;
    private static bool soundOn = true;

    public static void SetSound(bool enabled) => soundOn = enabled;

    public static void CopyFinished(string title, string message, bool failed)
    {
        try
        {
            var icon = EnsureIcon();
            // With no running application there is no icon, and the method returns here before any
            // sound plays.
            if (icon is null)
            {
                return;
            }

            icon.BalloonTipTitle = title;
            icon.BalloonTipText = message;
            icon.BalloonTipIcon = failed ? ToolTipIcon.Warning : ToolTipIcon.Info;
            // 6000 is the requested display time in milliseconds; the system may show it for a
            // different length.
            icon.ShowBalloonTip(6000);
        }
        catch (Exception exception)
        {
            AppLog.WriteIgnored(exception);
        }

        if (!soundOn)
        {
            return;
        }

        try
        {
            if (failed)
            {
                SystemSounds.Hand.Play();
            }
            else
            {
                SystemSounds.Asterisk.Play();
            }
        }
        catch (Exception exception)
        {
            AppLog.WriteIgnored(exception);
        }
    }

    private static NotifyIcon? EnsureIcon()
    {
        lock (Gate)
        {
            // The lock stops concurrent first calls from creating two icons; later calls get the
            // stored one.
            return trayIcon ?? Create();
        }
    }

    private static NotifyIcon? Create()
    {
        if (Application.Current is null)
        {
            return null;
        }

        var windowTitle = Application.Current.MainWindow?.Title;
        var icon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Text = windowTitle is { Length: > 0 and <= 63 } ? windowTitle : "美宝托管助手",
            Visible = true
        };
        trayIcon = icon;
        return icon;
    }

    private static Icon LoadAppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon is not null)
                {
                    return icon;
                }
            }
        }
        catch (Exception exception)
        {
            AppLog.WriteIgnored(exception);
        }

        // Falls back to the stock information icon when the executable path is unknown or missing,
        // or its icon can't be read.
        return SystemIcons.Information;
    }
}

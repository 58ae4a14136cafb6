using System.Windows;

namespace Norvetra;

/// <summary>
/// The program's start. With no switch it shows <see cref="MainWindow"/>; a command-line run
/// (--selftest, --smoke-backup, --smoke-cloud, --smoke-webview PATH, --housekeep MODE PATH) writes its
/// report and exits with its failure count, without the window.
/// </summary>
public partial class App : Application
{
    /// <summary>Written at start with the start time and removed on a clean exit.</summary>
    private static string RunMarkerFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "running.marker");

    /// <summary>The last run left its marker behind: it did not end cleanly.</summary>
    public static bool LastRunCrashed { get; private set; }

    /// <summary>The start time of that run.</summary>
    public static string LastRunCrashInfo { get; private set; } = "";

    private bool markerOwned;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        string Arg(int index) => args.Length > index ? args[index] : "";
        switch (Arg(0).ToLowerInvariant())
        {
            case "--selftest":
                Shutdown(SelfTest.Run(Arg(1)));
                return;
            case "--smoke-backup":
                Shutdown(SmokeExtras.Run(Arg(1)));
                return;
            case "--smoke-cloud":
                Shutdown(await CloudSyncRoundTripSmoke.RunAsync(Arg(1)));
                return;
            case "--smoke-webview":
                // Needs this Application's dispatcher: the smoke opens windows and browser views of its own.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(await WebViewLifecycleSmoke.RunAsync(Arg(1)));
                return;
            case "--housekeep":
                Shutdown(HousekeepCommand.Run(Arg(1), Arg(2)));
                return;
        }

        CheckRunMarker();
        var prefs = UiPrefs.Load();
        if (prefs.AutoCleanStorage)
        {
            _ = Task.Run(StorageHousekeeping.AutoHousekeep);
        }
        try
        {
            DesktopShortcut.TryCreateForFirstRun(prefs, out var changed);
            if (changed)
            {
                prefs.Save();
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ApiSniffer.FlushJournal();
        if (markerOwned)
        {
            try
            {
                File.Delete(RunMarkerFile);
            }
            catch (IOException ex)
            {
                AppLog.WriteIgnored(ex);
            }
        }
        AppLog.Flush();
        base.OnExit(e);
    }

    private void CheckRunMarker()
    {
        try
        {
            if (File.Exists(RunMarkerFile))
            {
                LastRunCrashed = true;
                LastRunCrashInfo = File.ReadAllText(RunMarkerFile).Trim();
                AppLog.Write("上次运行没有正常退出，启动时间 " + LastRunCrashInfo);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(RunMarkerFile)!);
            File.WriteAllText(RunMarkerFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            markerOwned = true;
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
    }
}

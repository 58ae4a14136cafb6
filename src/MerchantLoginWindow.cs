/*
 * Hosts an embedded WebView2 browser where a merchant signs in to one of two delivery platforms,
 * keeping each store's login in its own profile folder. The constructor derives a platform, start
 * URL and profile key from an optional Store. On Loaded, the browser is built through
 * BrowserEnvironment, which shares one environment-creation task per profile folder. A failed
 * build clears both the window's pending task and the cached environment, so the next attempt
 * starts fresh. The records are plain data shapes for store details, session state and a screen
 * point.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using Environment = System.Environment;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

public sealed record DiscoveredStore(
    string Name,
    string Id,
    string City,
    string Platform,
    string Authorization,
    string ProfileKey,
    string Phone,
    string StoreStatus,
    string AvatarUrl,
    string Owner = "");

public sealed record StorePageData(
    string Name,
    string Id,
    string City,
    string AvatarUrl,
    string Phone,
    string StoreStatus,
    string Owner = "");

public sealed record MerchantSessionState(bool Authorized, string StoreStatus);

public sealed record BrowserPoint(double X, double Y);

/// 单进程内按资料目录复用已建成功的浏览器环境（同目录同时只能存在一个）。
internal static class BrowserEnvironment
{
    /// <summary>
    /// Caches the creation task rather than the finished environment, so concurrent callers for one
    /// folder await a single creation; keys ignore case, so C:\A and c:\a share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<CoreWebView2Environment>> cache = new(StringComparer.OrdinalIgnoreCase);

    public static Task<CoreWebView2Environment> GetAsync(string profileRoot)
    {
        Directory.CreateDirectory(profileRoot);
        return cache.GetOrAdd(profileRoot, root =>
        {
            // Non-blank NORVETRA_WEBVIEW_ARGS text is passed as extra browser arguments; otherwise
            // default options apply.
            var browserArgs = Environment.GetEnvironmentVariable("NORVETRA_WEBVIEW_ARGS");
            var options = string.IsNullOrWhiteSpace(browserArgs) ? null : new CoreWebView2EnvironmentOptions(browserArgs, null, null);
            // A null browser folder selects the installed WebView2 Runtime, and root becomes the
            // user data folder.
            return CoreWebView2Environment.CreateAsync(null, root, options);
        });
    }

    /// 建环境失败时把缓存的任务摘掉，别让一次偶发失败永久留在缓存里。
    public static void Forget(string profileRoot) => cache.TryRemove(profileRoot, out _);
}

public partial class MerchantLoginWindow : Window
{
    private readonly string merchantUrl;
    private readonly string platform;
    private readonly string profileKey;
    private Task? browserInitTask;

    public MerchantLoginWindow(Store? store = null) : this(string.IsNullOrWhiteSpace(store?.Platform) ? "美团" : store.Platform, store) { }

    public MerchantLoginWindow(string platform) : this(platform, null) { }

    private MerchantLoginWindow(string platform, Store? store)
    {
        InitializeComponent();

        // Anything other than exactly 饿了么 becomes 美团, so only two start URLs are possible.
        this.platform = platform == "饿了么" ? "饿了么" : "美团";
        merchantUrl = this.platform == "饿了么" ? "https://nr.ele.me/#/" : "https://e.waimai.meituan.com/";
        // A store's own ProfileKey wins; otherwise the key is platform plus Id, e.g. no store
        // gives 美团-new-store, and a 饿了么 store with Id 42 and no key gives 饿了么-42.
        profileKey = store is not null && !string.IsNullOrWhiteSpace(store.ProfileKey)
            ? store.ProfileKey
            : $"{this.platform}-{store?.Id ?? "new-store"}";
        TitleText.Text = store is null ? $"登录并添加{this.platform}门店" : $"{store.Name} · {this.platform}商家后台";
        Title = store is null
            ? $"{this.platform}商家后台 - 美宝"
            : $"{store.Name} - {this.platform}商家后台 - 美宝";
        NoticeText.Text = $"请在此窗口完成{this.platform}官方商家登录。此窗口使用独立店铺会话；美宝不读取或保存您的明文密码。";

        // 初始化失败（缺运行时等）时弹出安装 WebView2 运行时的提示。
        Loaded += async (_, _) => await InitializeBrowserAsync();
    }

    private Task InitializeBrowserAsync()
    {
        // If the browser is already built, a repeated Loaded event does nothing.
        if (MerchantBrowser.CoreWebView2 != null)
        {
            return Task.CompletedTask;
        }

        // While a build is in flight, later calls share its task instead of starting a second one.
        return browserInitTask ?? (browserInitTask = InitializeBrowserCoreAsync());
    }

    private async Task InitializeBrowserCoreAsync()
    {
        string? profileRoot = null;
        try
        {
            profileRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Norvetra",
                "StoreProfiles",
                profileKey);
            Directory.CreateDirectory(profileRoot);

            var environment = await BrowserEnvironment.GetAsync(profileRoot);
            await MerchantBrowser.EnsureCoreWebView2Async(environment);
            // CoreWebView2 is null until EnsureCoreWebView2Async finishes, so settings can only be
            // changed here.
            MerchantBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MerchantBrowser.CoreWebView2.Navigate(merchantUrl);
        }
        catch (Exception exception)
        {
            // Clearing both caches lets the next call retry from scratch instead of replaying this
            // failure.
            browserInitTask = null;
            if (profileRoot != null)
            {
                BrowserEnvironment.Forget(profileRoot);
            }
            MessageBox.Show(
                "无法初始化现代浏览器内核。\n\n请先安装微软免费的「Microsoft Edge WebView2 Runtime」（在微软官网搜索 WebView2 Runtime 即可下载安装，装完重新打开美宝），然后重试。\n\n技术信息：" + exception.Message,
                "美宝",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the URL to the system's default browser, outside this window's
        // separate profile.
        Process.Start(new ProcessStartInfo(merchantUrl) { UseShellExecute = true });
    }
}

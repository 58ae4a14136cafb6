/*
 * Keeps user interface preferences in a JSON file under local application data, and caches them in
 * a static field so only the first Load reads the disk. Later Load and Current calls return that
 * same instance. A missing file, a JSON null or a read or parse error gives default values
 * instead. Loaded values are then checked: out-of-range counts and unusable window bounds are
 * reset. Save checks the window bounds again before writing, and both Load and Save log their
 * errors instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace Norvetra;

/// <summary>界面偏好（关闭客户端弹窗后解除限制）。</summary>
public sealed class UiPrefs
{
    /// <summary>
    /// Set by the first Load and never cleared here, so later changes to the file on disk are not
    /// read again during the process.
    /// </summary>
    private static UiPrefs? cached;

    private static string PrefsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Norvetra", "Data", "ui-prefs.json");

    /// <summary>缓存的偏好（避免每次打开窗口都读盘）。</summary>
    public static UiPrefs Current => Load();

    public static UiPrefs Load()
    {
        if (cached != null) return cached;
        try
        {
            if (File.Exists(PrefsPath))
            {
                var p = JsonSerializer.Deserialize<UiPrefs>(File.ReadAllText(PrefsPath));
                // Deserialize gives null when the file contains the JSON literal null; that case
                // falls through to the defaults below.
                if (p != null)
                {
                    cached = p;
                    Normalize(cached);
                    return cached;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("界面偏好读取失败：" + ex.Message);
        }
        // Reached for a missing file, a null result or a caught exception; caching the defaults
        // means a broken file is not read again on every call.
        cached = new UiPrefs();
        return cached;
    }

    private static void Normalize(UiPrefs prefs)
    {
        // Out-of-range values are replaced with the default, not clamped to the nearest bound; for
        // example MaxOpenStores 0 or 31 becomes 6.
        if (prefs.CopyWorkers is < CopyCommon.MinWorkers or > CopyCommon.MaxWorkers)
            prefs.CopyWorkers = CopyCommon.DefaultWorkers;
        if (prefs.MaxOpenStores is < 1 or > 30)
            prefs.MaxOpenStores = 6;
        prefs.SanitizeWindowBounds();
    }

    /// <summary>兜底：滚轮/最小化等产生的异常尺寸或坐标，重置到默认并落盘。</summary>
    public void SanitizeWindowBounds()
    {
        // NaN and infinities cannot be restored as window geometry, so each one becomes 0.
        if (!double.IsFinite(WindowLeft)) WindowLeft = 0;
        if (!double.IsFinite(WindowTop)) WindowTop = 0;
        if (!double.IsFinite(WindowWidth)) WindowWidth = 0;
        if (!double.IsFinite(WindowHeight)) WindowHeight = 0;
        // If either dimension is too small, both are reset together; for example 1200×250 becomes
        // 0×0, so a half-valid size is never kept.
        if (WindowWidth < 400 || WindowHeight < 300)
        {
            WindowWidth = 0;
            WindowHeight = 0;
        }
    }

    public void Save()
    {
        try
        {
            // Runs again here because the window properties may have been changed after Load.
            SanitizeWindowBounds();
            // The Norvetra\Data folder under local application data may not exist on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            // Overwrites the whole file with every public property of this instance.
            File.WriteAllText(PrefsPath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            AppLog.Write("界面偏好保存失败", ex);
        }
    }

    /// <summary>操作成功后自动关闭「正在处理」浮层。默认开启。</summary>
    public bool AutoCloseOverlay { get; set; } = true;

    /// <summary>发单并发数（同时处理几个门店）。</summary>
    public int CopyWorkers { get; set; } = CopyCommon.DefaultWorkers;

    /// <summary>最多同时打开的门店数（控制内存峰值）。</summary>
    public int MaxOpenStores { get; set; } = 6;

    /// <summary>每次启动清理旧门店缓存。</summary>
    public bool AutoCleanStorage { get; set; } = true;

    /// <summary>进入客户端后自动检测美团/饿了么登录。</summary>
    public bool AutoCheckLogins { get; set; } = true;

    /// <summary>门店列表底部跑马灯更新通知。</summary>
    public bool MarqueeEnabled { get; set; } = true;

    public bool DesktopShortcutDone { get; set; }

    /// <summary>记住上次关闭/最小化时的窗口位置与尺寸。</summary>
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>打开微客宝时默认选中的菜单（门店账号/拉新优惠/菜单商品）。</summary>
    public string LastNavKey { get; set; } = "stores";

    /// <summary>门店列表平台筛选：全部平台/美团/饿了么。</summary>
    public string StorePlatformFilter { get; set; } = "全部平台";

    /// <summary>门店列表搜索词（关闭后保留）。</summary>
    public string StoreSearch { get; set; } = "";

    /// <summary>菜单商品：门店关键词。</summary>
    public string StockKeyword { get; set; } = "";

    /// <summary>菜单商品：美团门店 id / 名称关键词（空则用发单当前门店）。</summary>
    public string StockSyncMeituanKey { get; set; } = "";

    /// <summary>菜单商品：饿了么门店 id / 名称关键词（空则用发单当前门店）。</summary>
    public string StockSyncElemeKey { get; set; } = "";

    /// <summary>菜单商品：同步方向 <see cref="Norvetra.StockSyncDirection"/>。</summary>
    public string StockSyncDirection { get; set; } = "MeituanToEleme";

    public bool StockSyncProducts { get; set; } = true;

    public bool StockSyncStatuses { get; set; } = true;

    /// <summary>发单：过滤重复单号。</summary>
    public bool CopyFilterDuplicate { get; set; } = true;

    /// <summary>发单：平台勾选美团/饿了么。</summary>
    public string CopyPlatform { get; set; } = "美团";
}

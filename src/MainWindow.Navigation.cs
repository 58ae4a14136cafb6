using System.Windows;
using System.Windows.Controls;

namespace Norvetra;

/// <summary>内容区的页面切换、门店窗口标签与浏览器配置目录。</summary>
public partial class MainWindow
{
    /// <summary>The content pages; one of them, or the store-window tabs, is shown at a time.</summary>
    private FrameworkElement[] ContentPages => [StoresPage, ProductsPage, CapturePage, CopyPage, StockPage, SnifferPage];

    /// <summary>
    /// Shows one content page in place of the others and of the store-window tabs, sets the header
    /// and marks the sidebar item the title belongs to. The sniffer page gets its panel here too, so
    /// every way onto that page finds it filled (the self-check's "ShowPage 兜底").
    /// </summary>
    private void ShowPage(FrameworkElement page, string title)
    {
        if (page == SnifferPage && snifferPanel == null)
        {
            snifferPanel = new ApiSnifferPanel();
            SnifferHost.Children.Add(snifferPanel);
        }
        foreach (var item in ContentPages)
        {
            item.Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
        }
        MerchantTabs.Visibility = Visibility.Collapsed;
        SetWorkspaceHeader(title);
        // Pages opened from more than one place (店铺复制, 接口嗅探, …) belong to no single item.
        currentNavKey = title switch
        {
            "门店管理" or "全部门店" => "stores",
            "美团门店" => "meituan",
            "饿了么门店" => "eleme",
            "美团复制" => "copymeituan",
            "饿了么复制" => "copyeleme",
            "商品管理" => "products",
            "商品采集" => "capture",
            "库存管理" => "stock",
            _ => ""
        };
        SetNavSelection(currentNavKey);
    }

    /// <summary>After login: opens the menu item the last run ended on (UiPrefs.LastNavKey).</summary>
    private void RestoreLastPage()
    {
        switch (uiPrefs.LastNavKey)
        {
            case "meituan": NavMeituanStores_Click(this, null!); break;
            case "eleme": NavElemeStores_Click(this, null!); break;
            case "copymeituan": OpenCopyPage("美团"); break;
            case "copyeleme": OpenCopyPage("饿了么"); break;
            case "products": ShowPage(ProductsPage, "商品管理"); break;
            case "capture": ShowCapture_Click(this, new RoutedEventArgs()); break;
            case "stock": ShowStockPage(); break;
            default: NavStoresHeader_Click(this, null!); break;
        }
    }

    /// <summary>Switches the content area to the open store windows; the caller selects the tab.</summary>
    private void ShowMerchantTabs()
    {
        foreach (var page in ContentPages)
        {
            page.Visibility = Visibility.Collapsed;
        }
        MerchantTabs.Visibility = Visibility.Visible;
        SetWorkspaceHeader("门店工作台");
        SetNavSelection("");
    }

    /// <summary>The browser of the store's open window tab, or null when none is open.</summary>
    private MerchantBrowserView? ViewFor(Store store)
    {
        return merchantTabs.TryGetValue($"{store.Platform}:{store.Id}", out TabItem? tab)
            && tab.Content is MerchantBrowserView view && !view.IsShutdown
            ? view
            : null;
    }

    /// <summary>The browser profile key of a store, the same rule MerchantBrowserView uses.</summary>
    private static string ProfileKeyOf(Store store)
        => string.IsNullOrWhiteSpace(store.ProfileKey) ? $"{store.Platform}-{store.Id}" : store.ProfileKey;

    /// <summary>The store's profile folder, as MerchantBrowserView.ProfileRoot builds it.</summary>
    private static string ProfileRootOf(Store store)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Norvetra", "StoreProfiles", ProfileKeyOf(store));

    /// <summary>On closing: every store window, background session and capture or entry browser.</summary>
    private void ShutdownAllBrowserViews()
    {
        foreach (var tab in MerchantTabs.Items.OfType<TabItem>().ToList())
        {
            ShutdownBrowserView(tab.Content as MerchantBrowserView);
        }
        CloseAllBackgroundSessions();
        ShutdownBrowserView(captureView);
        ShutdownBrowserView(overlayCaptureView);
        ShutdownBrowserView(overlayRecordView);
    }
}

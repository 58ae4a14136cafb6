namespace Norvetra;

/// <summary>
/// 商品上下架口径：文字状态按 <see cref="StockCrossPlatformSync.ClassifyStatus"/> 归类（售罄仍算上架），
/// 另外「删除」算下架；纯数字状态（饿了么直接返回的枚举值）0 及以上算上架、负数算下架。
/// </summary>
public static class ProductShelfState
{
    public static bool IsOnShelf(string status)
    {
        string text = (status ?? "").Trim();
        if (long.TryParse(text, out long code)) return code >= 0;
        return StockCrossPlatformSync.ClassifyStatus(text) is StockStatusKind.OnSale or StockStatusKind.SoldOut;
    }

    public static bool IsOffShelf(string status)
    {
        string text = (status ?? "").Trim();
        if (long.TryParse(text, out long code)) return code < 0;
        return StockCrossPlatformSync.ClassifyStatus(text) == StockStatusKind.OffSale || text.Contains("删除");
    }

    /// <summary>
    /// Each flag that is set must hold. No status is both on and off shelf, so asking for both
    /// matches nothing, and asking for neither matches everything.
    /// </summary>
    public static bool MatchesFilter(string status, bool onlyOnShelf, bool onlyOffShelf)
        => (!onlyOnShelf || IsOnShelf(status)) && (!onlyOffShelf || IsOffShelf(status));
}

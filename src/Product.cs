/*
 * Defines the product row record and the helpers that link product rows to stores.
 * CopyStoreOption.Build turns a store list into selectable options, and Matches filters those
 * options by keyword. ProductStoreMatch decides which store a product row belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvetra;

/// <summary>
/// Every field is a string. Optional fields default to empty, and BelongsTo reads an empty StoreId
/// as meaning no Id is set.
/// </summary>
public record Product(
    string Name,
    string StoreName,
    string Price,
    string Stock,
    string Status,
    string UpdatedAt,
    string Platform = "",
    string PlatformId = "",
    string Spec = "",
    string ImageUrl = "",
    string TagName = "",
    string CategoryName = "",
    string CategoryPath = "",
    string UpcCode = "",
    string SkuJson = "",
    string ShelfNo = "",
    string StoreId = "");

/// <summary>复制商品时的目标店铺。</summary>
public sealed record CopyStoreOption(
    string Platform,
    string Id,
    string Name,
    string Note,
    string Label)
{
    /// <summary>组成界面上唯一可选的一行文字；文字重复时在末尾注明ID以免点错。</summary>
    public static List<CopyStoreOption> Build(
        IEnumerable<Store> source, bool includePlatform)
    {
        var list = source.ToList();
        // All base labels are built before the loop, so the duplicate check counts every store.
        // Both colliding entries therefore get the Id: two stores named A with no note both become
        // A（id）.
        var bases = list.Select(store => BaseLabel(store, includePlatform)).ToList();
        var options = new List<CopyStoreOption>();
        for (int i = 0; i < list.Count; i++)
        {
            Store store = list[i];
            string label = bases[i];
            if (bases.Count(text => text == label) > 1) label = $"{label}（{store.Id}）";
            options.Add(new CopyStoreOption(
                store.Platform, store.Id, store.Name, store.Note, label));
        }
        return options;
    }

    public static string BaseLabel(Store store, bool includePlatform = false)
    {
        string head = includePlatform ? $"{store.Platform} · {store.Name}" : store.Name;
        // An empty Note drops the separator, giving just the head.
        return store.Note.Length > 0 ? $"{head} · {store.Note}" : head;
    }

    /// <summary>店铺名、备注或ID里任一处含关键字即算命中。</summary>
    public bool Matches(string keyword) =>
        Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
        Note.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
        Id.Contains(keyword, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 商品行与店铺匹配：同平台下有 StoreId 时按 StoreId 匹配，否则按店铺名匹配。
/// </summary>
public static class ProductStoreMatch
{
    /// <summary>
    /// Rows from another platform never match. The name fallback is case-sensitive.
    /// </summary>
    public static bool BelongsTo(Product product, Store store) =>
        product.Platform == store.Platform &&
        (product.StoreId.Length > 0
            ? product.StoreId == store.Id
            : string.Equals(product.StoreName, store.Name, StringComparison.Ordinal));
}

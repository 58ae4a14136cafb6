using System.Collections.Generic;

namespace Norvetra;

/// <summary>海鹰货架云查询结果的一行。</summary>
public sealed record StockRow(
    string   ShelfNo,
    string   ProductId,
    string   ProductName,
    string   SkuId,
    string   Spec,
    long     Stock,
    string   Status,
    string   Upc          = "");   // 条码本身；搜索未返回时可为空

/// <summary>一次货架抓取的结果集合。</summary>
public sealed record StockScan(
    bool     Ok,
    string   Message,
    List<StockRow> Rows,
    int      Total,                // 海鹰返回的 total 字段
    string   Raw          = ""     // 原始 JSON（调试用）
);

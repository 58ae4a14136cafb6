namespace Norvetra;

/// <summary>扫图结果里的一行，和主表库存的对应关系。</summary>
public sealed record ImageStockMatch(
    ImageStockItem Item,
    StockRow? Row,
    string How,
    string Note);

namespace Norvetra;

/// <summary>图片识别出的一行库存。</summary>
public sealed record ImageStockItem(
    string ShelfNo,
    string Name,
    string ProductId,
    long Quantity,
    string Mode,
    string Raw,
    string Spec = "",
    string Unit = "",
    string Barcode = "")
{
    /// <summary>行中心 Y。</summary>
    public double CenterY { get; init; }

    /// <summary>备选货架号。</summary>
    public string ShelfAlt { get; init; } = "";
}

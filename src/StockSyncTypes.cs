/*
 * Declares the stock sync enums: item status, the two sync directions between platforms, and six
 * issue kinds.
 */
namespace Norvetra;

public enum StockStatusKind
{
    Unknown = 0,
    OnSale = 1,
    SoldOut = 2,
    OffSale = 3
}

public enum StockSyncDirection
{
    MeituanToEleme = 0,
    ElemeToMeituan = 1
}

public enum StockSyncIssueKind
{
    SourceMissingShelf = 0,
    TargetMissing = 1,
    Ambiguous = 2,
    TargetOnly = 3,
    SourceStatusUnknown = 4,
    TargetStatusUnknown = 5
}

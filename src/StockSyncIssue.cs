namespace Norvetra;

/// <summary>一条未命中项。<see cref="Kind"/> 决定报告里它被归到哪一类，<see cref="Message"/> 是用户可读的原因。</summary>
public sealed record StockSyncIssue(string ShelfNo, string ProductName, StockSyncIssueKind Kind, string Message, int Count = 1);

namespace Norvetra;

/// <summary>复制前快速会话预检的结果。
/// SourceOk/TargetOk 表示源门店与目标门店的检查是否通过，BudgetMs 是预检的时间预算。</summary>
public sealed record CopyPreflightResult(bool SourceOk, bool TargetOk, int BudgetMs);

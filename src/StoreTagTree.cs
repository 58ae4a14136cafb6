namespace Norvetra;

/// <summary>门店标签分组：分组 Id、名称及其下的子标签。</summary>
public sealed record StoreTagTree(string Id, string Name, IReadOnlyList<StoreTag> Children);

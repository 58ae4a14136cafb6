namespace Norvetra;

// 门店会话身份。
public sealed record StoreSessionIdentity(
    string CookiePoi,
    IReadOnlyList<(string Id, string Name)> Pois,
    bool HasWreq,
    string Href)
{
    /// <summary>POI 是否属于当前登录账号（当前账号下的门店列表包含此 id）。</summary>
    public bool Knows(string poiId) => Pois.Any(item => item.Id == poiId);
    /// <summary>账号门店列表的拼接标签，用于说明文本；列表空时返回「未读取到门店列表」。</summary>
    public string PoisLabel => Pois.Count == 0 ? "未读取到门店列表" : string.Join('、', Pois.Select(item => $"{item.Name}({item.Id})"));
}

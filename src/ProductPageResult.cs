namespace Norvetra;

/// <summary>一页商品的解析结果：是否成功、服务端记录总数（未知为 0）、本页商品、失败原因。</summary>
public sealed record ProductPageResult(bool Success, int Total, List<Product> Items, string Message);

/*
 * Collects ensure output in getter-only lists filled in place; Error starts empty rather than
 * null.
 */
namespace Norvetra;

/// <summary>ensure 链路的结构化结果：已得到的标签、新建的标签、失败项及错误信息。</summary>
public sealed class TagEnsureResult
{
    public List<StoreTag> Tags { get; } = new();
    public List<(string Source, string Reason)> Failed { get; } = new();
    public List<string> Created { get; } = new();
    public string Error { get; set; } = "";
}

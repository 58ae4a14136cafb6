/*
 * Holds captured HTTP calls and scored candidates as immutable records. ApiCall derives display
 * labels for time, status, host, path and size from its raw fields, falling back when Url is not
 * absolute.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Norvetra;

/// 一条捕获到的接口：会话级顺序、URL、状态码、耗时、大小、请求与响应体
public sealed record ApiCall(
    long Index, string Session, DateTime Time, string Method, string Url,
    int Status, int Ms, long Size, string Mime,
    string RequestBody, string ResponseBody, string RequestHeaders = "")
{
    public string TimeText => Time.ToString("HH:mm:ss");
    /// <summary>
    /// A status of zero or below shows as "-".
    /// </summary>
    public string StatusText => Status > 0 ? Status.ToString() : "-";
    public string HostText
    {
        // Yields an empty host when Url cannot be parsed as an absolute URI.
        get { try { return new Uri(Url, UriKind.Absolute).Host; } catch { return ""; } }
    }
    public string UrlText
    {
        get
        {
            try
            {
                var u = new Uri(Url, UriKind.Absolute);
                var p = u.PathAndQuery;
                // A 200-character path becomes its first 150 characters plus "...".
                return p.Length > 150 ? p[..150] + "..." : p;
            }
            catch { return Url; }
        }
    }
    /// <summary>
    /// For example, 1536 bytes shows as "1.5 KB" and 2048 bytes as "2 KB".
    /// </summary>
    public string SizeText => Size < 1024 ? $"{Size} B" : Size < 1048576 ? $"{Size / 1024.0:0.#} KB" : $"{Size / 1048576.0:0.#} MB";
    public bool HasResponse => ResponseBody.Length > 0;
}

/// 接口候选：条目数、字段、样本与评分
public sealed record ApiCandidate(
    string Session, string Method, string Url, int Items, string Fields, string Sample, int Score)
{
    public string Summary => $"{Items} 条 · {Fields}";
}

/*
 * Tests for ApiSniffer, whose recording switch, call list and journal are static and shared by
 * every test. The constructor empties that state and turns recording on, and Dispose turns it off
 * before emptying it again, so each test starts with nothing recorded. The tests feed calls in
 * through Ingest, which takes a drained JSON array, or through Record. They then check the results
 * of Calls, Detect, Summarize and the journal file, which is written by FlushJournal.
 */
using System.Text.Json;

namespace Norvetra.Tests;

/// <summary>The sniffer's journal goes into the data folder's Logs, which housekeeping counts.</summary>
[Collection(DataFolderCollection.Name)]
public class ApiSnifferTests : IDisposable
{
    private const string ListUrl = "https://e.waimai.meituan.com/reuse/sc/product/retail/r/searchListPageNew?wmPoiId=1";
    /// <summary>
    /// Three items, each with spuId, name, price and stock, which is why the expected candidate has
    /// 3 items and the field list "spuId/name/price/stock".
    /// </summary>
    private const string ProductList = """{"code":0,"data":{"total":3,"list":[{"spuId":1,"name":"可乐","price":3.5,"stock":10},{"spuId":2,"name":"雪碧","price":3,"stock":0},{"spuId":3,"name":"橙汁","price":5,"stock":4}]}}""";

    public ApiSnifferTests()
    {
        ApiSniffer.Clear();
        ApiSniffer.IsRecording = true;
    }

    public void Dispose()
    {
        ApiSniffer.IsRecording = false;
        ApiSniffer.Clear();
    }

    // what the page hook's __mbSniffDrain hands over, once DecodeDrain has unwrapped it
    private static string Drain(params object[] entries) => JsonSerializer.Serialize(entries);

    [Fact]
    public void DrainedCallsGiveTheProductListCandidateWithoutNoiseOrSecrets()
    {
        // Three entries: the product list call, a shop-info call with no list in it, and a call to
        // a noise host.
        var drain = Drain(
            new { t = 1, m = "POST", u = ListUrl, s = 200, d = 120, q = """{"wmPoiId":1,"token":"t-secret"}""",
                  r = ProductList, c = "application/json", n = ProductList.Length, z = "content-type:application/json|authorization:Bearer b-secret" },
            new { t = 2, m = "GET", u = "https://e.waimai.meituan.com/api/poi/info", s = 200, d = 40, q = "",
                  r = """{"code":0,"data":{"wmPoiName":"城南店","wmPoiId":1}}""", c = "application/json", n = 50, z = "" },
            new { t = 3, m = "POST", u = "https://lx1.meituan.net/collect", s = 200, d = 5, q = "",
                  r = ProductList, c = "application/json", n = ProductList.Length, z = "" });

        // Ingest returns 3 because it counts every entry it read, even though the noise entry is
        // never added to Calls.
        Assert.Equal(3, ApiSniffer.Ingest("美团-1", drain));

        Assert.Equal(["/reuse/sc/product/retail/r/searchListPageNew?wmPoiId=1", "/api/poi/info"], ApiSniffer.Calls.Select(call => call.UrlText));
        var list = ApiSniffer.Calls[0];
        // Only the token value is replaced with "***". The bearer value in the headers becomes a
        // quoted "***".
        Assert.Equal("""{"wmPoiId":1,"token":"***"}""", list.RequestBody);
        Assert.Equal("content-type:application/json|authorization:Bearer \"***\"", list.RequestHeaders);
        Assert.Equal(ProductList, list.ResponseBody);

        var candidate = Assert.Single(ApiSniffer.Detect(ApiSniffer.Calls));
        Assert.Equal(new ApiCandidate("美团-1", "POST", "/reuse/sc/product/retail/r/searchListPageNew?wmPoiId=1", 3, "spuId/name/price/stock", "可乐", 43), candidate);

        // sniff=2 counts the recorded calls. Each top entry is the host plus path, followed by its
        // hit count.
        Assert.Equal($"sniff=2;journal={ApiSniffer.JournalPath};top=e.waimai.meituan.com/reuse/sc/product/retail/r/searchListPageNew?wmPoiId=1(1)|e.waimai.meituan.com/api/poi/info(1)",
            ApiSniffer.Summarize());

        ApiSniffer.FlushJournal();
        Assert.Equal(ApiSniffer.JournalFolder, Path.GetDirectoryName(ApiSniffer.JournalPath));
        // FileShare.ReadWrite lets this read succeed even if the journal is still open for
        // writing.
        using var reader = new StreamReader(new FileStream(ApiSniffer.JournalPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var journal = reader.ReadToEnd();
        Assert.Contains("searchListPageNew", journal);
        // Masked values and noise hosts must never reach the journal on disk.
        Assert.DoesNotContain("t-secret", journal);
        Assert.DoesNotContain("b-secret", journal);
        Assert.DoesNotContain("lx1.meituan.net", journal);
    }

    [Fact]
    public void IngestRecordsNothingFromEmptyBrokenOrUrlLessDrainsOrWhileRecordingIsOff()
    {
        // A null drain, cut-off JSON and a single object that is not an array all record nothing.
        Assert.Equal(0, ApiSniffer.Ingest("s", null!));
        Assert.Equal(0, ApiSniffer.Ingest("s", "[{\"u\":"));
        Assert.Equal(0, ApiSniffer.Ingest("s", """{"u":"https://e.waimai.meituan.com/a"}"""));
        // The entry with no u is dropped, while a relative URL is kept, so 1 call is recorded.
        Assert.Equal(1, ApiSniffer.Ingest("s", Drain(new { m = "GET", s = 200 }, new { m = "GET", u = "/api/relative", s = 200 })));
        Assert.Equal("/api/relative", Assert.Single(ApiSniffer.Calls).Url);

        ApiSniffer.IsRecording = false;
        // With recording off, Ingest still counts the entry it read, but neither Calls nor
        // TotalCount grows.
        Assert.Equal(1, ApiSniffer.Ingest("s", Drain(new { m = "GET", u = "https://e.waimai.meituan.com/b", s = 200 })));
        Assert.Single(ApiSniffer.Calls);
        Assert.Equal(1, ApiSniffer.TotalCount);
    }

    [Fact]
    public void NoiseIsTheListedHostsAndTheirSubdomainsOnly()
    {
        // Matching follows host labels, so a subdomain of a listed host is noise, while a host
        // that only shares a suffix is not.
        Assert.True(ApiSniffer.IsNoise("https://a.lx1.meituan.net/collect"));
        Assert.False(ApiSniffer.IsNoise("https://neww.meituan.net/api"));
        Assert.False(ApiSniffer.IsNoise("/api/relative"));
    }

    [Fact]
    public void DetectPassesOverResponsesThatHoldNoProductListAndKeepsTheBestPerUrl()
    {
        static string Items(int count, string fields) =>
            "{\"data\":[" + string.Join(',', Enumerable.Range(1, count).Select(i => "{" + string.Format(fields, i) + "}")) + "]}";
        // 300 padded items come to roughly 27,000 characters, well past 16 KB, yet the body is
        // kept whole because it holds a product list.
        var big = Items(300, "\"spuId\":{0},\"name\":\"商品{0}\",\"price\":1,\"stock\":2,\"pad\":\"................................\"");
        void Call(string url, string body) => ApiSniffer.Record("s", "GET", "https://e.waimai.meituan.com" + url, 200, 1, body.Length, "application/json", "", body);

        // This HTML page is cut because it is past 16 KB, and it yields no candidate.
        var page = "<html>" + ProductList + new string(' ', 16 * 1024) + "</html>";
        Call("/html", page);
        Call("/big", big);
        // Two items are too few to count as a list, and /fields lacks the price field. /list is
        // recorded three times, with 3, 5 and 4 items, and only the 5-item call is kept.
        Call("/two", Items(2, "\"spuId\":{0},\"name\":\"a\",\"price\":1"));
        Call("/fields", Items(3, "\"spuId\":{0},\"name\":\"a\",\"color\":1"));
        Call("/list", Items(3, "\"spuId\":{0},\"name\":\"a\",\"price\":1"));
        Call("/list", Items(5, "\"spuId\":{0},\"name\":\"a\",\"price\":1"));
        Call("/list", Items(4, "\"spuId\":{0},\"name\":\"a\",\"price\":1"));

        // a body past 16 KB is cut, unless it holds a product list, which Detect must still parse
        Assert.EndsWith("（已截断，原文 " + page.Length + " 字符）", ApiSniffer.Calls[0].ResponseBody);
        Assert.Equal(big, ApiSniffer.Calls[1].ResponseBody);
        Assert.Equal([("/big", 300), ("/list", 5)], ApiSniffer.Detect(ApiSniffer.Calls).Select(candidate => (candidate.Url, candidate.Items)));
    }
}

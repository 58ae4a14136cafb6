using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using MediaColor = System.Windows.Media.Color;

namespace Norvetra;

public sealed partial class MerchantBrowserView : UserControl
{
    /// <summary>
    /// Runs for every WebView2 response while shop data is still awaited; async void, so the outer
    /// catch is what keeps a failure from reaching the UI thread.
    /// </summary>
    private async void CaptureResponseAsync(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        // Once capture has completed, or before a platform target has been discovered, responses
        // are ignored without reading their bodies.
        if (captureCompleted || discovered is null) return;
        try
        {
            if (!e.Response.Headers.GetHeader("Content-Type").Contains("json", StringComparison.OrdinalIgnoreCase)) return;
            var uri = e.Request.Uri;
            if (!IsShopDataUri(uri)) return;
            if (IsLoginEndpoint(uri)) return;
            // The body is only read after the cheap header and URI filters pass, so non-JSON,
            // unrelated and login traffic never costs a stream read.
            await using var content = await e.Response.GetContentAsync();
            using var reader = new StreamReader(content, Encoding.UTF8, true, 4096, leaveOpen: false);
            var text = await reader.ReadToEndAsync();
            // Empty bodies and bodies over three million characters are skipped before any JSON
            // scan.
            if (text.Length == 0 || text.Length > 3_000_000) return;
            // This platform signals login through its shop user endpoints only, so it never
            // reaches the generic scan below.
            if (platform == "饿了么")
            {
                if (uri.Contains("getshopuserinfo", StringComparison.OrdinalIgnoreCase) ||
                    uri.Contains("getloginshopuser", StringComparison.OrdinalIgnoreCase))
                {
                    AppendDebug($"ELE resp len={text.Length} uri={uri}");
                    if (!loginDetected && ElemePayloadHasShop(text)) MarkLoginDetected();
                    if (loginDetected) await Dispatcher.InvokeAsync(() => ApplyElemeShopUser(text));
                    // Runs again on later matching responses after login, not only on the one that
                    // first detected it.
                    if (loginDetected) await Dispatcher.InvokeAsync(ApplyPendingHits);
                }
                return;
            }
            var collectKeys = Environment.GetEnvironmentVariable("NORVETRA_SMOKE_CAPTURE") == "1"
                && IsDiagnosticUri(uri);
            JsonScanResult scan;
            // Scanning runs off the UI thread; a scan failure is logged and drops only this
            // response.
            try { scan = await Task.Run(() => ExtractCapturedShopData(text)); }
            catch (Exception scanEx)
            {
                AppendDebug($"SCANFAIL len={text.Length} err={scanEx.GetType().Name}:{scanEx.Message} uri={uri}");
                return;
            }
            AppendDebug($"RESP len={text.Length} hits=[{scan.Hits.Label()}] uri={uri}");
            // 诊断模式下把响应的键名写入 %TEMP%
            if (collectKeys && scan.Keys.Count > 0)
                await File.AppendAllLinesAsync(Path.Combine(Path.GetTempPath(), "norvetra-response-keys.txt"), new[] { uri }.Concat(scan.Keys));
            // 诊断模式下把响应原文落到 %TEMP%
            if (collectKeys)
            {
                try
                {
                    var dbg = Path.Combine(Path.GetTempPath(), "norvetra-responses");
                    Directory.CreateDirectory(dbg);
                    var safe = uri.Replace("https://", "").Replace("http://", "");
                    foreach (var ch in Path.GetInvalidFileNameChars()) safe = safe.Replace(ch, '_');
                    // Caps the name at 140 characters so the joined temp path stays short; the
                    // time prefix keeps names from colliding.
                    if (safe.Length > 140) safe = safe[..140];
                    var fn = $"{DateTime.Now:HHmmssfff}-{safe}.json";
                    await File.WriteAllTextAsync(Path.Combine(dbg, fn), text);
                }
                catch (Exception ex) { AppLog.WriteIgnored(ex); }
            }
            // A response with no hits neither marks login nor applies pending hits.
            if (!scan.Hits.HasAny) return;
            if (!loginDetected) MarkLoginDetected();
            await Dispatcher.InvokeAsync(ApplyPendingHits);
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
    }
}

using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace Norvetra;

// VIEW split out of MainWindow.xaml.cs: the shared merchant WebView2 browser surface.
public sealed partial class MerchantBrowserView : UserControl
{
    // ExecuteScriptAsync with a hard timeout. A background tab renderer may never resume, in
    // which case the await would otherwise hang.
    private static async Task<string?> ExecWithTimeoutAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string script, int timeoutMs)
    {
        try
        {
            var task = core.ExecuteScriptAsync(script);
            var winner = await Task.WhenAny(task, Task.Delay(timeoutMs));
            // A timed-out script keeps running in the page; only the wait is abandoned. Both a
            // timeout and an exception come back as null, so callers cannot tell them apart.
            return winner == task ? await task : null;
        }
        catch { return null; }
    }

    // Every ExecuteScriptAsync must run on the application's UI thread. Callers on a
    // background thread are dispatched there; callers already on it run directly.
    private static async Task<T> OnCoreThreadAsync<T>(Func<Task<T>> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no Application, as in a test host, the action runs on the caller's thread.
        if (dispatcher == null || dispatcher.CheckAccess()) return await action();
        // InvokeAsync returns a task that wraps the action's own task, so two awaits are needed to
        // reach the T.
        return await await dispatcher.InvokeAsync(action);
    }

    /// <summary>
    /// Running a multi-step task script. We poll for whichever slot the script recorded its
    /// result in — rather than a fixed name — so that scripts running at the same time
    /// do not overwrite each other's result.
    /// Everything crossing to the UI thread is timeout-bounded.
    /// </summary>
    public Task<string> RunTaskScriptAsync(string script, int timeoutMs = 90000, int pollMs = 60)
        => OnCoreThreadAsync(() => RunTaskScriptCoreAsync(script, timeoutMs, pollMs));

    private async Task<string> RunTaskScriptCoreAsync(string script, int timeoutMs = 90000, int pollMs = 60)
    {
        var core = browser.CoreWebView2; if (core == null) return "";
        // Each call gets its own numbered slot, and every "__mbResult" in the script is rewritten
        // to it, so two scripts polled at the same time never read each other's result. The script
        // must therefore spell its result slot exactly "__mbResult".
        var slot = "__mbResult" + Interlocked.Increment(ref scriptSlot);
        var prepared = script.Replace("__mbResult", slot);
        // The slot is cleared before the script runs, so a value left by an earlier run under the
        // same name is never taken as this run's result.
        try { await ExecWithTimeoutAsync(core, "window." + slot + " = null;", 20000); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        if (await ExecWithTimeoutAsync(core, prepared, 20000) == null)
        {
            AppLog.WriteDebug("复制脚本注入超时：浏览器无响应");
            return "";
        }

        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            await Task.Delay(pollMs);
            try
            {
                // The poll is timeout-bounded too, so a stalled page cannot hang it.
                var poll = await ExecWithTimeoutAsync(core, $"window.{slot} && window.{slot}.done ? JSON.stringify(window.{slot}) : ''", 10_000);
                if (poll == null) continue;
                // The poll returns a JSON-encoded string, so one Deserialize yields the JSON text
                // of the slot. A result of two characters or fewer, such as the empty string,
                // means not done yet.
                var raw = JsonSerializer.Deserialize<string>(poll) ?? "";
                if (raw.Length > 2) return raw;
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        return "";
    }

    /// <summary>
    /// ExecuteScriptAsync on the core runs in the <em>main frame only</em>; the frame
    /// overload runs the same script inside an iframe.
    /// </summary>
    private static async Task<bool> TryRunAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string script)
    {
        try { await core.ExecuteScriptAsync(script); return true; }
        catch { return false; }
    }

    private static async Task<bool> TryRunAsync(Microsoft.Web.WebView2.Core.CoreWebView2Frame frame, string script)
    {
        try { await frame.ExecuteScriptAsync(script); return true; }
        catch { return false; }
    }

    // Reading has the same single-frame blind spot: the result slot is read back from the
    // same document the script ran in.
    private static async Task<string> ReadScriptResultAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            var raw = await core.ExecuteScriptAsync("window.__mbScript && window.__mbScript.done ? JSON.stringify(window.__mbScript) : ''");
            var result = JsonSerializer.Deserialize<string>(raw) ?? "";
            // A result marked skipped reads as empty, the same as no result.
            return result.Contains("\"skipped\":true") ? "" : result;
        }
        catch { return ""; }
    }

    private static async Task<string> ReadScriptResultAsync(Microsoft.Web.WebView2.Core.CoreWebView2Frame frame)
    {
        try
        {
            var raw = await frame.ExecuteScriptAsync("window.__mbScript && window.__mbScript.done ? JSON.stringify(window.__mbScript) : ''");
            var result = JsonSerializer.Deserialize<string>(raw) ?? "";
            return result.Contains("\"skipped\":true") ? "" : result;
        }
        catch { return ""; }
    }

    private static string FrameLabel(Microsoft.Web.WebView2.Core.CoreWebView2Frame frame)
    {
        // The frame name is read inside a try, because it can throw for a frame that is going
        // away.
        try { return string.IsNullOrWhiteSpace(frame.Name) ? "frame" : "frame:" + frame.Name; }
        catch { return "frame"; }
    }

    /// <summary>
    /// Pulls captured requests out of the WebView2 page, from the main frame and every
    /// live iframe.
    /// </summary>
    private async Task DrainSnifferAsync()
    {
        var core = browser.CoreWebView2;
        if (core == null || !ApiSniffer.IsRecording) return;
        // One drain at a time, so drains cannot stack up behind a slow invoke.
        if (Interlocked.CompareExchange(ref sniffDrainBusy, 1, 0) != 0) return;
        var capturedBefore = ApiSniffer.TotalCount;
        try
        {
            await SniffFrameAsync(core);
            // The frame list is copied, so frames added or removed during the awaits do not break
            // the enumeration. A destroyed frame is skipped, and one failing frame does not stop
            // the rest.
            foreach (var frame in frames.ToArray())
            {
                try { if (frame.IsDestroyed() == 0) await SniffFrameAsync(frame); }
                catch { }
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        finally { Interlocked.Exchange(ref sniffDrainBusy, 0); }
        // Decay the idle poll so an idle page stops paying for a drain every 700ms.
        if (ApiSniffer.TotalCount != capturedBefore)
        {
            sniffIdleTicks = 0;
            if (sniffTimer.Interval.TotalMilliseconds > 700) sniffTimer.Interval = TimeSpan.FromMilliseconds(700);
        }
        else if (++sniffIdleTicks > 12 && sniffTimer.Interval.TotalMilliseconds < 2000)
        {
            sniffTimer.Interval = TimeSpan.FromMilliseconds(2000);
        }
    }

    private async Task SniffFrameAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            // One consistent session for the whole round-trip: the session is read before
            // the await, so a drain started under one account is ingested under that account.
            var session = SniffSession;
            var raw = await core.ExecuteScriptAsync(SniffDrainScript);
            ApiSniffer.Ingest(session, DecodeDrain(raw));
        }
        catch { }
    }

    private async Task SniffFrameAsync(Microsoft.Web.WebView2.Core.CoreWebView2Frame frame)
    {
        try
        {
            var session = SniffSession;
            var raw = await frame.ExecuteScriptAsync(SniffDrainScript);
            ApiSniffer.Ingest(session, DecodeDrain(raw));
        }
        catch { }
    }

    /// <summary>
    /// Unwraps CoreWebView2.ExecuteScriptAsync's result. The page builds a string with
    /// JSON.stringify(), so the returned text is a **second** JSON layer and needs
    /// JsonSerializer.Deserialize&lt;string&gt;.
    /// </summary>
    private static string? DecodeDrain(string raw)
    {
        // A null, blank or "\"[]\"" result means nothing was captured, and null tells Ingest there
        // is nothing to add.
        if (string.IsNullOrWhiteSpace(raw) || raw == "null" || raw == "\"[]\"") return null;
        try { return JsonSerializer.Deserialize<string>(raw); } catch { return null; }
    }

    // Field keys to look for, by tier. Strong ones are explicit WMP/poi fields; weak ones also
    // appear unrelated (merchantId, city...) so they only fill fields with no confident answer.
    private static Dictionary<string, Field> BuildKeyMap()
    {
        var map = new Dictionary<string, Field>(StringComparer.Ordinal);
        static void Add(Field field, string[] keys, Dictionary<string, Field> target)
        {
            // Keys are stored normalized and later lookups normalize too. A key listed twice keeps
            // its last field, so "certName" maps to Owner either way.
            foreach (var key in keys) target[Normalize(key)] = field;
        }
        Add(Field.Name, new[] { "wmPoiName", "poiName", "poi_name", "wm_poi_name", "shopName", "shop_name", "storeName", "store_name", "merchantName" }, map);
        Add(Field.Id, new[] { "wmPoiId", "poiId", "poi_id", "wm_poi_id", "poiIdStr", "mtWmPoiId", "shopId", "shop_id", "storeId", "store_id" }, map);
        Add(Field.IdWeak, new[] { "merchantId", "acctId", "accountId", "account_id" }, map);
        Add(Field.City, new[] { "cityName", "city_name", "cityNameCn", "address", "shopAddress", "poiAddress" }, map);
        Add(Field.CityWeak, new[] { "city", "cityIdName" }, map);
        Add(Field.Avatar, new[] { "logoUrl", "logo_url", "shopLogo", "poiLogo", "avatarUrl", "pictureUrl" }, map);
        Add(Field.Phone, new[] { "bindPhone", "bind_phone", "mobile", "phone", "bindMobile" }, map);
        // 归属人 / 联系人, in the merchant's own words.
        Add(Field.Owner, new[] { "realName", "real_name", "ownerName", "owner_name", "legalPersonName", "legalPerson", "legal_name", "operatorName", "principalName", "personName", "contactPerson", "signPerson", "certName", "authName", "realNameMask" }, map);
        Add(Field.Owner, new[] { "contactName", "contact_name", "linkMan", "linkman", "linkManName", "managerName", "chargePerson", "legalRepresentative", "certName", "principal", "operator" }, map);
        Add(Field.Status, new[] { "businessStatus", "openStatus", "poiStatus", "shopStatus", "statusName", "isOpen", "wmPoiStatusDesc", "openStatusDesc" }, map);
        return map;
    }

    /// <summary>
    /// Parses one body with System.Text.Json instead of regex. String values are inspected
    /// with escapes already resolved.
    /// </summary>
    private static JsonScanResult ScanJson(string text, bool collectKeys)
    {
        var hits = new JsonHits();
        using var document = JsonDocument.Parse(text);
        var keys = new List<string>();
        if (collectKeys)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectJsonKeyPaths(document.RootElement, "", seen, 0);
            keys.AddRange(seen.OrderBy(key => key, StringComparer.OrdinalIgnoreCase));
        }
        WalkJson(document.RootElement, 0, hits, false);
        return new JsonScanResult(hits, keys);
    }

    /// <summary>
    /// Scans one response body off the UI thread (CaptureResponseAsync runs it in Task.Run) and
    /// queues what it found; ApplyPendingHits applies the queue on the UI thread, since the
    /// captured fields belong to it. Keys are collected only for the NORVETRA_SMOKE_CAPTURE dump.
    /// </summary>
    private JsonScanResult ExtractCapturedShopData(string text)
    {
        var scan = ScanJson(text, Environment.GetEnvironmentVariable("NORVETRA_SMOKE_CAPTURE") == "1");
        if (scan.Hits.HasAny) pendingHits.Enqueue(scan.Hits);
        return scan;
    }

    /// <summary>
    /// Applies the queued response hits, then moves the capture on: 饿了么 through
    /// ProceedElemeCapture, the other platforms through TryCompleteCapture. UI thread only.
    /// </summary>
    private void ApplyPendingHits()
    {
        // The response uri is not kept with the hits, so ApplyHits records no diagnostic source
        // for them.
        while (pendingHits.TryDequeue(out var hits)) ApplyHits(hits, "");
        if (platform == "饿了么") ProceedElemeCapture();
        else TryCompleteCapture();
    }

    private static void WalkJson(JsonElement element, int depth, JsonHits hits, bool inList)
    {
        // Depth is capped at 15 to bound recursion on deeply nested bodies. Anything deeper is
        // ignored.
        if (depth > 15) return;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Only string and number values count. Objects and arrays under a known key
                    // are searched by the second loop rather than taken as a value.
                    if (!KeyMap.TryGetValue(Normalize(property.Name), out var field)) continue;
                    if (property.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Number)) continue;
                    var value = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? ""
                        : property.Value.ToString();
                    MergeHit(hits, field, value, inList);
                }
                // Every direct property of an object is merged before any child is entered, so a
                // shallow plain field is recorded before a nested list row can claim the field
                // first.
                foreach (var property in element.EnumerateObject())
                {
                    if (hits.AllFound) return;
                    WalkJson(property.Value, depth + 1, hits, inList);
                }
                break;
            case JsonValueKind.Array:
                // Items of an array with more than one element count as list rows.
                var listHere = inList || element.GetArrayLength() > 1;
                foreach (var item in element.EnumerateArray())
                {
                    if (hits.AllFound) return;
                    WalkJson(item, depth + 1, hits, listHere);
                }
                break;
        }
    }

    private static void MergeHit(JsonHits hits, Field field, string value, bool inList)
    {
        value = value.Trim();
        if (value.Length == 0) return;
        switch (field)
        {
            case Field.Name:
                if (IsPlausibleName(value))
                {
                    // The first name wins, unless it came from a list row and a plain-field name
                    // arrives later. A plain-field name is never replaced.
                    if (hits.Name.Length == 0) { hits.Name = value; hits.NameFromList = inList; }
                    else if (hits.NameFromList && !inList) { hits.Name = value; hits.NameFromList = false; } // a plain field wins over a list-borne name
                }
                break;
            case Field.Id:
                // An ID must be 4 to 24 digits. For example, "12345" passes, while "12a45" and
                // "123" do not.
                if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{4,24}$"))
                {
                    if (hits.Id.Length == 0) { hits.Id = value; hits.IdFromList = inList; }
                    else if (hits.IdFromList && !inList) { hits.Id = value; hits.IdFromList = false; }
                }
                break;
            case Field.IdWeak:
                // A weak ID is kept only as a fallback and never carries list provenance.
                if (hits.IdWeak.Length == 0 && System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{4,24}$")) hits.IdWeak = value;
                break;
            case Field.City:
                if (hits.City.Length == 0) { var city = NormalizeCity(value); if (city.Length > 0) hits.City = city; }
                break;
            case Field.CityWeak:
                if (hits.CityWeak.Length == 0) { var city = NormalizeCity(value); if (city.Length > 0) hits.CityWeak = city; }
                break;
            case Field.Avatar:
                if (hits.Avatar.Length == 0 && IsPlausibleImageUrl(value)) hits.Avatar = value;
                break;
            case Field.Phone:
                if (hits.Phone.Length == 0) { var phone = ExtractPhone(value); if (phone.Length > 0) hits.Phone = phone; }
                break;
            case Field.Owner:
                if (hits.Owner.Length == 0 && IsPlausiblePersonName(value)) hits.Owner = value;
                break;
            case Field.Status:
                if (hits.Status.Length == 0) hits.Status = value;
                break;
        }
    }

    /// <summary>A store name and not, say, an enum ("main", "ACTIVE") or a URL fragment.</summary>
    private static bool IsPlausibleName(string value)
    {
        var text = value.Trim();
        if (text.Length is < 2 or > 60) return false;
        // All-lowercase ASCII is a code, not a name.
        return !Regex.IsMatch(text, "^[a-z][a-z0-9_\\-]*$");
    }

    private static bool IsPlausibleImageUrl(string value)
    {
        var text = value.Trim();
        return text.StartsWith("http", StringComparison.OrdinalIgnoreCase) || text.StartsWith("//", StringComparison.Ordinal) || text.StartsWith("/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Digits only, 11 of them, starting with 1. A leading 86 country code is dropped;
    /// formatted numbers pass through the digit filter fine.
    /// </summary>
    private static string ExtractPhone(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        // For example, "+86 138-0000-0000" becomes 8613800000000 (13 digits), drops the 86, and
        // yields 13800000000.
        if (digits.Length == 13 && digits.StartsWith("86", StringComparison.Ordinal)) digits = digits[2..];
        return Regex.IsMatch(digits, @"^1\d{10}$") ? digits : "";
    }

    /// <summary>
    /// A Chinese name, bare or with the leading star a masked realName carries. Requiring
    /// CJK characters keeps a stray "username" or a company code from being read as the owner.
    /// </summary>
    private static bool IsPlausiblePersonName(string value)
    {
        var text = value.Trim();
        // The optional star plus up to 20 characters allows at most 21 characters. The length
        // check rejects longer input before the regex runs.
        if (text.Length is < 2 or > 21) return false;
        return Regex.IsMatch(text, @"^[*＊]?[\u4e00-\u9fa5·]{2,20}$");
    }

    private void ApplyHits(JsonHits hits, string uri)
    {
        // On 饿了么, only responses from shop pages may set fields. Any other response is ignored
        // entirely, including its diagnostics.
        if (platform == "饿了么" && !IsElemeShopUri(uri)) return;
        // A value keeps its list-vs-plain-field provenance, so a plain-field hit can displace
        // an earlier hit found inside a list row.
        if (capturedName.Length == 0 && !string.IsNullOrWhiteSpace(hits.Name)) { capturedName = hits.Name; capturedNameFromList = hits.NameFromList; }
        else if (hits.Name.Length > 0 && capturedNameFromList && !hits.NameFromList) { capturedName = hits.Name; capturedNameFromList = false; }
        // A strong ID displaces a weak one, and never goes back.
        if (!string.IsNullOrWhiteSpace(hits.Id))
        {
            // A strong ID replaces an empty ID, a weak ID, or a list-borne ID when this one is
            // plain. A weak ID can only fill an empty slot.
            if (string.IsNullOrWhiteSpace(capturedId) || capturedIdIsWeak || (capturedIdFromList && !hits.IdFromList)) { capturedId = hits.Id; capturedIdIsWeak = false; capturedIdFromList = hits.IdFromList; }
        }
        else if (string.IsNullOrWhiteSpace(capturedId) && !string.IsNullOrWhiteSpace(hits.IdWeak)) { capturedId = hits.IdWeak; capturedIdIsWeak = true; capturedIdFromList = false; }
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_CAPTURE") == "1")
        {
            AppendDebug($"HITS city=[{hits.City}] weak=[{hits.CityWeak}] owner=[{hits.Owner}] name=[{hits.Name}] id=[{hits.Id}] uri={uri}");
        }
        // A strong city overrides an earlier weak one.
        if (!string.IsNullOrWhiteSpace(hits.City)) SetCityFromAddress(hits.City);
        else if (string.IsNullOrWhiteSpace(capturedCity))
        {
            var weak = NormalizeCity(hits.CityWeak);
            // A weak city is marked as weak so that a later strong city can override it.
            if (weak.Length > 0) { capturedCity = weak; capturedCityIsWeak = true; }
        }
        capturedAvatarUrl = FirstNonEmpty(capturedAvatarUrl, hits.Avatar);
        capturedPhone = FirstNonEmpty(capturedPhone, hits.Phone);
        capturedOwner = FirstNonEmpty(capturedOwner, hits.Owner);
        ApplyStatus(hits.Status);
        // Keep records that carried anything we understood, not only ones that found the store
        // name.
        if (hits.HasAny && diagnosticJsonResponses.Count < 100 && uri.Length > 0)
        {
            try { var parsed = new Uri(uri); diagnosticJsonResponses.Add($"{parsed.Host}{parsed.AbsolutePath}[{hits.Label()}]"); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        UpdateProgressText();
    }

    private void ApplyStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return;
        // Any close, stop or rest character marks the store closed. Numeric "0" and "false" also
        // mean closed, and any other non-blank value means open.
        if (status.Contains("关") || status.Contains("停") || status.Contains("歇"))
        {
            capturedStoreStatus = "已关店";
            return;
        }
        if (status == "0" || status.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            capturedStoreStatus = "已关店";
            return;
        }
        capturedStoreStatus = "营业中";
    }

    /// <summary>
    /// Shows which store fields have been collected and which are still missing.
    /// </summary>
    private void UpdateProgressText()
    {
        // Once the capture has completed, the status text is left unchanged.
        if (captureCompleted) return;
        // Until login is seen, only the waiting message is shown, whatever has been captured so
        // far.
        if (!loginDetected && discovered != null)
        {
            var loginText = LoginWaitingMessage();
            if (statusText.Text != loginText) statusText.Text = loginText;
            return;
        }
        var got = new List<string>(8);
        var missing = new List<string>(4);
        void Check(string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) got.Add(label);
            else missing.Add(label);
        }
        var optionalMissing = new List<string>(2);
        Check("门店名称", capturedName);
        Check("门店ID", capturedId);
        Check("城市", capturedCity);
        Check("绑定手机", capturedPhone);
        if (string.IsNullOrWhiteSpace(capturedAvatarUrl)) optionalMissing.Add("头像"); else got.Add("头像");
        if (string.IsNullOrWhiteSpace(capturedOwner)) optionalMissing.Add("实名姓名"); else got.Add("实名姓名");
        // 头像 / 实名姓名 are optional: their absence is reported but does not count as missing.
        var statusLine = got.Count > 0
            ? "正在自动读取（已取得：" + string.Join('、', got) + "）"
            : "正在自动读取门店资料…";
        if (missing.Count > 0)
        {
            statusLine += "；还差：" + string.Join('、', missing)
                + (manualHintShown ? "（久久读不到可直接点“③ 手动补全并完成”）" : "");
        }
        else
        {
            statusLine = "门店资料已齐全，正在自动保存…";
            if (optionalMissing.Count > 0)
            {
                statusLine += "（" + string.Join('、', optionalMissing) + "未取得，不影响录入）";
            }
        }
        // The text is assigned only when it changes, to avoid redundant UI updates on every drain.
        if (statusText.Text != statusLine) statusText.Text = statusLine;
    }

    private static void AppendDebug(string line)
    {
        if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_CAPTURE") != "1") return;
        try
        {
            lock (DebugGate)
            {
                // The lock serializes appends from concurrent callers to the same temp file.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "norvetra-capture-debug.log"), $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
    }

    private async Task CaptureVisibleDataAsync()
    {
        if (captureCompleted || browser.CoreWebView2 == null || discovered == null) return;
        // While the login/authorize prompt is still visible, do NOT read a half-loaded
        // store page. Real store fields only land after login.
        if (!loginDetected)
        {
            UpdateProgressText();
            return;
        }

        try
        {
            var raw = await browser.CoreWebView2.ExecuteScriptAsync(StorePageScript);
            var text = JsonSerializer.Deserialize<string>(raw);
            // The script returns stringified JSON, so it is decoded twice: first to a string, then
            // to StorePageData.
            var data = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<StorePageData>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (data == null) return;
            AppendDebug($"VIS name=[{data.Name}] id=[{data.Id}] city=[{data.City}] avatar=[{(string.IsNullOrWhiteSpace(data.AvatarUrl) ? "-" : "y")}] phone=[{data.Phone}] status=[{data.StoreStatus}] owner=[{data.Owner}]");
            // Visible page values fill fields that are still empty; a visible name or ID
            // replaces a list-borne one and clears the list-borne flag. Phone, city and status from the page take precedence.
            capturedName = capturedNameFromList && !string.IsNullOrWhiteSpace(data.Name) ? data.Name.Trim() : FirstNonEmpty(capturedName, data.Name);
            if (!string.IsNullOrWhiteSpace(data.Name)) capturedNameFromList = false;
            capturedId = capturedIdFromList && !string.IsNullOrWhiteSpace(data.Id) ? data.Id.Trim() : FirstNonEmpty(capturedId, data.Id);
            if (!string.IsNullOrWhiteSpace(data.Id)) capturedIdFromList = false;
            if (!string.IsNullOrWhiteSpace(data.City)) SetCityFromAddress(data.City);
            capturedAvatarUrl = FirstNonEmpty(capturedAvatarUrl, data.AvatarUrl);
            // Phone and status from the visible page overwrite captured values, unlike name, ID,
            // avatar and owner, which only fill empty slots (or replace a list-borne name or ID).
            if (!string.IsNullOrWhiteSpace(data.Phone)) capturedPhone = data.Phone;
            capturedOwner = FirstNonEmpty(capturedOwner, data.Owner);
            if (!string.IsNullOrWhiteSpace(data.StoreStatus)) capturedStoreStatus = data.StoreStatus;
            UpdateProgressText();
            TryCompleteCapture();
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
    }

    /// <summary>
    /// Completes the capture once store name, ID, city and phone are present. Avatar and
    /// owner are waited for at most 15 seconds after that. The 饿了么 platform uses its own rule.
    /// </summary>
    private void TryCompleteCapture()
    {
        if (captureCompleted || discovered == null) return;
        if (platform == "饿了么")
        {
            if (!ShouldAutoCompleteElemeCapture(capturedName, capturedId, capturedCity, capturedPhone, elemeShopPageRequested, DateTime.Now - elemeShopNavAt)) return;
            CompleteCapture(new DiscoveredStore(capturedName, capturedId, capturedCity, platform, "已授权", profileKey, capturedPhone, capturedStoreStatus, capturedAvatarUrl, capturedOwner));
            return;
        }
        // If a required field goes missing, the 15-second grace timer resets, so the wait restarts
        // once all required fields are back.
        if (string.IsNullOrWhiteSpace(capturedName) || string.IsNullOrWhiteSpace(capturedId) || string.IsNullOrWhiteSpace(capturedCity) || string.IsNullOrWhiteSpace(capturedPhone)) { requiredCompleteSince = DateTime.MinValue; return; }
        if (string.IsNullOrWhiteSpace(capturedAvatarUrl) || string.IsNullOrWhiteSpace(capturedOwner))
        {
            if (requiredCompleteSince == DateTime.MinValue) requiredCompleteSince = DateTime.Now;
            // Avatar and owner are optional. Once the four required fields are in, completion
            // waits up to 15 seconds for them and then proceeds anyway.
            if (DateTime.Now - requiredCompleteSince < TimeSpan.FromSeconds(15)) return;
        }
        CompleteCapture(new DiscoveredStore(capturedName, capturedId, capturedCity, platform, "已授权", profileKey, capturedPhone, capturedStoreStatus, capturedAvatarUrl, capturedOwner));
    }

    internal static bool ShouldAutoCompleteElemeCapture(string name, string id, string city, string phone, bool shopPageRequested, TimeSpan sinceShopPage)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id)) return false;
        if (!string.IsNullOrWhiteSpace(city) && !string.IsNullOrWhiteSpace(phone)) return true;
        // Without city and phone, completion only happens 8 seconds after the shop settings page
        // was opened, to give it time to load.
        return shopPageRequested && sinceShopPage >= TimeSpan.FromSeconds(8);
    }

    // Once 门店名称 + ID are in: complete right away if city and phone are also present;
    // otherwise open the 店铺设置 page once to read city and owner, and afterwards leave
    // completion to TryCompleteCapture.
    private void ProceedElemeCapture()
    {
        if (captureCompleted || discovered == null) return;
        if (string.IsNullOrWhiteSpace(capturedName) || string.IsNullOrWhiteSpace(capturedId)) return;
        if (!string.IsNullOrWhiteSpace(capturedCity) && !string.IsNullOrWhiteSpace(capturedPhone)) { TryCompleteCapture(); return; }
        // The settings page is opened at most once per capture, because the flag is never cleared
        // here.
        if (!elemeShopPageRequested)
        {
            if (string.IsNullOrWhiteSpace(capturedCity) || string.IsNullOrWhiteSpace(capturedPhone) || string.IsNullOrWhiteSpace(capturedOwner))
            {
                elemeShopPageRequested = true;
                elemeShopNavAt = DateTime.Now;
                AppLog.Write("淘宝闪购零售录入：已取得门店名称/ID，自动打开「店铺设置」页继续读城市与归属人");
                // The navigation target is the merchant URL followed by the settings path, so
                // merchantUrl is expected to end with a slash.
                try { browser.CoreWebView2?.Navigate(merchantUrl + "pc/storeSetupPc/setting/shop"); }
                catch (Exception ex) { AppLog.WriteIgnored(ex); }
                return;
            }
        }
        TryCompleteCapture();
    }

    /// <summary>
    /// The candidate is trimmed, but an existing non-blank value is returned as it is.
    /// </summary>
    private static string FirstNonEmpty(string current, string candidate) => string.IsNullOrWhiteSpace(current) ? candidate.Trim() : current;

    private async Task<string> RunElemeScriptAsync()
    {
        var core = browser.CoreWebView2; if (core == null) return "";
        // clear any stale result so a leftover never masquerades as a fresh one
        try { await core.ExecuteScriptAsync("window.__mbEleme = null;"); }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        try { await core.ExecuteScriptAsync(ElemeCaptureScript); }
        catch (Exception ex) { AppLog.Write("淘宝闪购零售采集脚本注入失败", ex); return ""; }
        // The loop polls 24 times at 250 ms intervals, about 6 seconds in all, before giving up
        // with an empty string.
        for (int attempt = 0; attempt < 24; attempt++)
        {
            await Task.Delay(250);
            try
            {
                // The result is the script's data field, not stringified here, so it must already
                // be a string for Deserialize<string> to succeed.
                var raw = await core.ExecuteScriptAsync("window.__mbEleme && window.__mbEleme.done ? window.__mbEleme.data : ''");
                var result = JsonSerializer.Deserialize<string>(raw) ?? "";
                if (result.Length > 2) return result;
            }
            catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        return "";
    }
}

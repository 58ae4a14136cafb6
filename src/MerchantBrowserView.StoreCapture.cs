/*
 * Turns merchant back-office pages shown in a WebView2 browser into one set of captured store
 * details: name, ID, city, phone, owner, avatar and status. MonitorAuthorizationAsync polls an
 * authorization probe script, marks login once and reports session changes. TryCaptureAsync runs
 * CaptureScript in the main page and in each tracked frame, and feeds each result through
 * MergeScriptCapture into the shared captured* fields. ApplyElemeShopUser fills the same fields
 * from a JSON user payload. Stored city and ID values are replaced only when empty or flagged weak
 * or list-derived, and city text always passes through NormalizeCity first.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace Norvetra;

public sealed partial class MerchantBrowserView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Static, so every instance of the view shares it; it admits at most two holders at once.
    /// </summary>
    private static readonly SemaphoreSlim browserStartGate = new(2, 2);
    /// <summary>
    /// Built once by BuildKeyMap when the type is first used, and shared by all instances.
    /// </summary>
    private static readonly Dictionary<string, Field> KeyMap = BuildKeyMap();
    private static readonly object DebugGate = new();

    /// <summary>
    /// Reads a user/shop JSON reply, fills captured fields from it, then refreshes progress and
    /// continues capture. A parse or access failure is logged and swallowed, and fields assigned
    /// before the failing step keep their new values.
    /// </summary>
    private void ApplyElemeShopUser(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // 真实接口形如 { "errorCode":0, "success":true, "data":{"data":{...}} }
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object)
            {
                // Descends at most two levels. For {data:{data:{...}}} root becomes the inner
                // object. If the outer data has no object-valued data child, root stays at the
                // outer data.
                root = data;
                if (root.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object)
                {
                    root = inner;
                }
            }
            // A top-level array or scalar with no object-valued data ends here and changes no
            // field.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // merchantId is read only when eleId is absent, non-string or empty.
            var eleId = JsonText(root, "eleId");
            if (eleId.Length == 0)
            {
                eleId = JsonText(root, "merchantId");
            }

            var name = JsonText(root, "merchantName");
            if (name.Length == 0)
            {
                name = JsonText(root, "loginMerchantName");
            }

            var phone = JsonText(root, "loginUserPhone");
            var cityName = JsonText(root, "cityName");
            // shopInfo.phone is used only when loginUserPhone yields nothing.
            var hasShopInfo = root.TryGetProperty("shopInfo", out var shopInfo) && shopInfo.ValueKind == JsonValueKind.Object;
            if (phone.Length == 0 && hasShopInfo)
            {
                phone = JsonText(shopInfo, "phone");
            }

            if (name.Length > 0 && IsPlausibleName(name))
            {
                capturedName = FirstNonEmpty(capturedName, name);
            }
            // The ID must be 4 to 24 digits: "12345678" passes, while "123" or "ab123" fail. It
            // overwrites only an empty or weak ID, and clearing the weak flag stops later weak
            // candidates from replacing it.
            if (eleId.Length > 0 && Regex.IsMatch(eleId, @"^\d{4,24}$"))
            {
                if (string.IsNullOrWhiteSpace(capturedId) || capturedIdIsWeak)
                {
                    capturedId = eleId;
                    capturedIdIsWeak = false;
                }
            }
            if (cityName.Length > 0)
            {
                // Passes the raw city through SetCityFromAddress, so it is normalized before
                // storing.
                SetCityFromAddress(cityName);
            }
            if (phone.Length > 0)
            {
                capturedPhone = FirstNonEmpty(capturedPhone, phone);
            }
            if (hasShopInfo)
            {
                // Status is read only from shopInfo, never from the top level.
                var onlineStatus = JsonText(shopInfo, "onlineStatus");
                if (onlineStatus.Length > 0)
                {
                    ApplyStatus(onlineStatus);
                }
            }

            // Runs after every successful parse, even when no field changed.
            UpdateProgressText();
            ProceedElemeCapture();
        }
        catch (Exception ex)
        {
            AppLog.Write("淘宝闪购零售门店资料解析失败", ex);
        }
    }

    /// <summary>
    /// Returns "" for a missing or non-string property. A numeric value such as "eleId": 123 also
    /// yields "", so numeric IDs are ignored by the callers above.
    /// </summary>
    private static string JsonText(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return child.GetString() ?? "";
    }

    /// <summary>
    /// Stores a city only when normalization yields text and the held city is empty or weak. Once
    /// stored here, the city counts as authoritative, and later calls leave it unchanged.
    /// </summary>
    private void SetCityFromAddress(string value)
    {
        var normalizedCity = NormalizeCity(value);
        if (normalizedCity.Length == 0)
        {
            return;
        }

        // 权威字段优先；不把弱候选覆盖权威城市
        if (!string.IsNullOrWhiteSpace(capturedCity) && !capturedCityIsWeak)
        {
            return;
        }
        capturedCity = normalizedCity;
        capturedCityIsWeak = false;
    }

    /// <summary>
    /// Reduces free-form address text to a city name. Blank text and text without CJK characters
    /// give "". A contained municipality wins outright. Otherwise the text is cut after the first 省
    /// or 自治区 and leading non-CJK noise is dropped. The shortest prefix ending in the first suffix
    /// that matches is returned. Example: "广东省深圳市南山区" becomes "深圳市南山区", and the 市 pattern returns
    /// "深圳市".
    /// </summary>
    public static string NormalizeCity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var text = value.Trim();
        if (!Regex.IsMatch(text, @"[\u4e00-\u9fa5]"))
        {
            return "";
        }

        // Checked before province cutting and anywhere in the text, so "上海市浦东新区" returns "上海市".
        foreach (var municipality in new[] { "北京市", "上海市", "天津市", "重庆市" })
        {
            if (text.Contains(municipality, StringComparison.Ordinal))
            {
                return municipality;
            }
        }

        var content = text;
        var provinceIndex = text.IndexOf('省');
        if (provinceIndex >= 0)
        {
            content = text[(provinceIndex + 1)..];
        }
        else
        {
            var autonomousRegionIndex = text.IndexOf("自治区", StringComparison.Ordinal);
            if (autonomousRegionIndex >= 0)
            {
                // Adding 3 skips the three characters of 自治区.
                content = text[(autonomousRegionIndex + 3)..];
            }
        }

        // 去掉行政区域词后的前缀噪声（空格/标点）
        content = Regex.Replace(content.TrimStart(), @"^[^\u4e00-\u9fa5]+", "");
        // Order matters because 自治州 is tried before 市 and 州. For "恩施土家族苗族自治州恩施市" the 自治州 pattern
        // returns "恩施土家族苗族自治州". The 市 pattern would fail on that text, since 12 characters precede
        // 市 and its limit is 8. The lazy quantifier stops at the earliest occurrence of the
        // suffix.
        foreach (var (suffix, rawMaxLength) in new[]
        {
            ("自治州", 12),
            ("地区", 8),
            ("盟", 8),
            ("市", 8),
            ("县", 8),
            ("州", 8),
        })
        {
            var match = Regex.Match(content, $@"^([\u4e00-\u9fa5]{{2,{rawMaxLength}}}?{suffix})");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        // Used when no suffix matched. The whole trimmed text is returned only if it is at most 12
        // characters and has no administrative or street marker. "深圳" returns "深圳", while "南山区科技园"
        // returns "" because it contains 区.
        return text.Length <= 12 && !Regex.IsMatch(text, @"[省市州县区盟]|地区|街道|路|号|镇|乡")
            ? text
            : "";
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture. For example, "Shop-ID
    /// 12" becomes "shopid12".
    /// </summary>
    private static string Normalize(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Records dotted key paths: {"data":{"shop":{"id":1}}} adds "data", "data.shop" and
    /// "data.shop.id". Only the first element of an array is walked, marked with [], so
    /// {"list":[{"name":"a"}]} adds "list" and "list[].name". Calls deeper than 7 return at once,
    /// which bounds deeply nested payloads.
    /// </summary>
    private static void CollectJsonKeyPaths(JsonElement element, string prefix, HashSet<string> keys, int depth)
    {
        if (depth > 7)
            return;

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                var path = string.IsNullOrWhiteSpace(prefix) ? property.Name : $"{prefix}.{property.Name}";
                keys.Add(path);
                CollectJsonKeyPaths(property.Value, path, keys, depth + 1);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0)
        {
            CollectJsonKeyPaths(element[0], prefix + "[]", keys, depth + 1);
        }
    }

    /// <summary>
    /// The first branch returns a platform-specific login prompt; every other platform gets the
    /// generic text.
    /// </summary>
    private string LoginWaitingMessage()
    {
        if (platform == "饿了么")
        {
            return "请登录淘宝闪购零售商家端（账号密码或手机验证码）；登录成功后美宝会自动开始读取门店资料。";
        }

        return $"等待登录{platform}商家后台…账号登录成功后美宝才会开始读取门店资料。";
    }

    /// <summary>
    /// Does nothing before the button exists, and a styling failure is logged and ignored.
    /// </summary>
    private void HighlightManualComplete()
    {
        var button = manualCompleteButton;
        if (button == null)
        {
            return;
        }

        try
        {
            button.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 84));
            button.FontWeight = System.Windows.FontWeights.SemiBold;
            button.Content = "③ 手动补全并完成（读不到点这里）";
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
    }

    /// <summary>
    /// Reading Source can throw once the control is torn down. Any exception gives "", so callers
    /// can run string checks without handling null or errors.
    /// </summary>
    private string SafeSource()
    {
        try
        {
            return browser.Source?.AbsoluteUri ?? "";
        }
        catch
        {
            return "";
        }
    }

    public string CurrentUrl => SafeSource();

    /// <summary>
    /// 等待当前页面处于可注入状态：URL 匹配且 document.readyState 已到 complete。
    /// </summary>
    public async Task<bool> WaitForPageSettledAsync(string urlFragment, int timeoutSeconds = 10)
    {
        // Polls every 250 ms until the deadline, so the default 10 seconds allows about 40 polls,
        // fewer when script calls are slow. The URL test is a case-insensitive substring match.
        // Script errors are logged and retried. On timeout the last URL is logged and false is
        // returned.
        var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
        while (DateTime.Now < deadline)
        {
            try
            {
                var core = browser.CoreWebView2;
                if (core != null && SafeSource().Contains(urlFragment, StringComparison.OrdinalIgnoreCase))
                {
                    // ExecuteScriptAsync returns JSON text, so the state arrives quoted and must
                    // be deserialized before it is compared.
                    var readyState = JsonSerializer.Deserialize<string>(
                        await core.ExecuteScriptAsync("document.readyState")) ?? "";
                    if (readyState == "complete")
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
            await Task.Delay(250);
        }
        AppLog.WriteDebug("等待页面就绪超时（" + urlFragment + "）｜url=" + SafeSource());
        return false;
    }

    private static bool LooksLikeLoginPage(string url)
    {
        // A plain substring test, so "login", "signin" or "passport" anywhere in the path or query
        // counts.
        return url.Contains("login", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("signin", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("passport", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these two platform values get a capture deadline.
    /// </summary>
    internal static bool NeedsCaptureDeadline(string platform) =>
        platform is "美团" or "饿了么";

    /// <summary>
    /// Gives null instead of throwing when the WebView has been disposed, so the polling loop can
    /// end quietly.
    /// </summary>
    private CoreWebView2? TryCore()
    {
        try
        {
            return browser.CoreWebView2;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            // WebView 已释放时访问 CoreWebView2 会抛出该异常
            return null;
        }
    }

    /// <summary>
    /// Runs until lifetime cancellation, shutdown, or loss of the core. Each round may mark login
    /// from captured data and then runs the probe script. sessionStateChanged is raised only when
    /// the authorized flag or the store status differs from the previous round.
    /// </summary>
    private async Task MonitorAuthorizationAsync()
    {
        var cancellationToken = lifetimeCts.Token;
        // A null value means nothing has been reported yet, so the first successful probe always
        // raises sessionStateChanged.
        bool? last = null;
        var lastStoreStatus = "";
        var startedAt = DateTime.Now;
        while (!cancellationToken.IsCancellationRequested && !IsShutdown && TryCore() != null)
        {
            // Polls fast (2 s) only while a LoginDetected handler exists, login is not yet seen,
            // and less than 10 minutes have passed. Otherwise it polls every 10 s.
            var probing = LoginDetected != null && !loginDetected &&
                          DateTime.Now - startedAt < TimeSpan.FromMinutes(10);
            try
            {
                await Task.Delay(probing ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (IsShutdown)
            {
                return;
            }

            if (!loginDetected)
            {
                // Setting this environment variable to "1" marks login without waiting for the
                // probe.
                if (Environment.GetEnvironmentVariable("NORVETRA_SMOKE_DETECT_LOGIN") == "1")
                {
                    MarkLoginDetected();
                }
                else if (!string.IsNullOrWhiteSpace(capturedId) || !string.IsNullOrWhiteSpace(capturedName))
                {
                    MarkLoginDetected();
                }
            }
            try
            {
                var core = TryCore();
                if (core == null)
                {
                    break;
                }
                var raw = await core.ExecuteScriptAsync(AuthorizationProbeScript).WaitAsync(cancellationToken);
                // Property names match case-insensitively. A script result of JSON null gives a
                // null state, which is skipped.
                var state = JsonSerializer.Deserialize<MerchantSessionState>(raw, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (state != null)
                {
                    if (state.Authorized)
                    {
                        MarkLoginDetected();
                    }
                    // Null and blank statuses both become "", so switching between them does not
                    // count as a change.
                    var storeStatus = string.IsNullOrWhiteSpace(state.StoreStatus) ? "" : state.StoreStatus;
                    if (last != state.Authorized || lastStoreStatus != storeStatus)
                    {
                        last = state.Authorized;
                        lastStoreStatus = storeStatus;
                        sessionStateChanged?.Invoke(state.Authorized, storeStatus);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (InvalidOperationException) when (IsShutdown)
            {
                break;
            }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
            }
        }
    }

    private void MarkLoginDetected()
    {
        // The flag is set before the callback runs, so a re-entrant call returns at once. Callback
        // errors are logged and do not stop the caller's loop.
        if (loginDetected)
        {
            return;
        }

        loginDetected = true;
        AppLog.Write(platform + "录入：已检测到登录完成，开始读取门店信息");
        try
        {
            LoginDetected?.Invoke();
        }
        catch (Exception ex)
        {
            AppLog.Write("登录检测回调异常", ex);
        }
    }

    /// <summary>
    /// Returns early when capture is done, there is no core, or there is no discovered callback.
    /// Otherwise it hovers the account menu to reveal the phone. When name and ID are known but the
    /// owner is not, it clicks the licence tab once. It then merges CaptureScript results from the
    /// page and its frames and checks for completion.
    /// </summary>
    private async Task TryCaptureAsync(bool showFailure)
    {
        if (captureCompleted || browser.CoreWebView2 == null || discovered == null)
        {
            return;
        }

        if (platform == "饿了么")
        {
            await TryCaptureElemeAsync();
            return;
        }

        try
        {
            await HoverAccountMenuAsync();
            if (!licenseNavigationRequested && !string.IsNullOrWhiteSpace(capturedName) &&
                !string.IsNullOrWhiteSpace(capturedId) && string.IsNullOrWhiteSpace(capturedOwner))
            {
                await OpenLicenseTabAsync();
            }
            MergeScriptCapture(await browser.CoreWebView2.ExecuteScriptAsync(CaptureScript));
            // Iterates over a copy, so frames that throw can be removed from frames during the
            // loop.
            foreach (var frame in frames.ToArray())
            {
                try
                {
                    var frameResult = await frame.ExecuteScriptAsync(CaptureScript);
                    MergeScriptCapture(frameResult);
                }
                catch
                {
                    frames.Remove(frame);
                }
            }
            TryCompleteCapture();
            if (!captureCompleted)
            {
                UpdateProgressText();
                if (showFailure)
                {
                    System.Windows.MessageBox.Show(
                        "资料尚未提取完整。请保持平台页面打开，美宝会自动进入“门店信息”并读取绑定手机。",
                        "美宝自动录入");
                }
            }
        }
        catch
        {
            if (showFailure)
            {
                System.Windows.MessageBox.Show("当前页面暂时无法识别门店信息，请进入平台门店首页后重试。",
                                               "美宝自动录入");
            }
        }
    }

    /// <summary>
    /// Acts only while the phone is empty. The script picks the visible element, fewest children
    /// first, whose trimmed text starts with "mt" plus at least three letters or digits and is
    /// under 40 characters, and returns its centre. The mouse is moved there through the DevTools
    /// protocol.
    /// </summary>
    private async Task HoverAccountMenuAsync()
    {
        if (browser.CoreWebView2 == null || !string.IsNullOrWhiteSpace(capturedPhone))
            return;
        try
        {
            var raw = await browser.CoreWebView2.ExecuteScriptAsync(
                "(() => { const all=[...document.querySelectorAll('body *')]; const e=all.filter(x=>/^mt[0-9a-z]{3,}/i.test((x.textContent||'').trim())&&(x.textContent||'').trim().length<40&&x.getClientRects().length).sort((a,b)=>a.children.length-b.children.length)[0]; if(!e)return null; const r=e.getBoundingClientRect(); return {x:r.left+r.width/2,y:r.top+r.height/2}; })()");
            // A script result of null deserializes to a null point, which ends the method.
            var point = JsonSerializer.Deserialize<BrowserPoint>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (point == null)
                return;
            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new { type = "mouseMoved", x = point.X, y = point.Y }));
            await Task.Delay(150);
            // The hover repeats on every call, but the press/release click happens at most once
            // every 8 seconds. The timestamp is set before clicking, so a failing click still
            // throttles.
            if (DateTime.Now - lastAccountMenuClickAt < TimeSpan.FromSeconds(8))
                return;
            lastAccountMenuClickAt = DateTime.Now;
            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new { type = "mousePressed", x = point.X, y = point.Y, button = "left", clickCount = 1 }));
            await Task.Delay(60);
            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new { type = "mouseReleased", x = point.X, y = point.Y, button = "left", clickCount = 1 }));
            await Task.Delay(200);
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
    }

    /// <summary>
    /// Clicks the first visible element whose trimmed text is exactly 营业资质 in the page, then in
    /// each frame. It clicks the nearest link, button or tab ancestor, or the element itself. The
    /// flag is set only after a successful click, so later rounds retry until one lands.
    /// </summary>
    private async Task OpenLicenseTabAsync()
    {
        try
        {
            var result = await browser.CoreWebView2.ExecuteScriptAsync(
                "(() => { const all=[...document.querySelectorAll('body *')]; const e=all.filter(x=>(x.textContent||'').trim()==='营业资质'&&x.getClientRects().length).sort((a,b)=>a.children.length-b.children.length)[0]; if(!e)return false; const n=e.closest('a,button,[role=\"tab\"],[role=\"button\"]')||e; n.click(); return true; })()");
            // The script result is JSON text, so success arrives as the literal "true".
            if (result == "true")
            {
                licenseNavigationRequested = true;
                return;
            }
            foreach (var frame in frames.ToArray())
            {
                try
                {
                    result = await frame.ExecuteScriptAsync(
                        "(() => { const all=[...document.querySelectorAll('body *')]; const e=all.filter(x=>(x.textContent||'').trim()==='营业资质'&&x.getClientRects().length).sort((a,b)=>a.children.length-b.children.length)[0]; if(!e)return false; const n=e.closest('a,button,[role=\"tab\"],[role=\"button\"]')||e; n.click(); return true; })()");
                    if (result == "true")
                    {
                        licenseNavigationRequested = true;
                        return;
                    }
                }
                catch
                {
                    frames.Remove(frame);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.WriteIgnored(ex);
        }
    }

    private void MergeScriptCapture(string raw)
    {
        // CaptureScript yields a JSON string that itself holds JSON, so it is decoded twice. An
        // empty or null inner string leaves every field unchanged.
        var json = JsonSerializer.Deserialize<string>(raw);
        var found = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<DiscoveredStore>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (found == null)
        {
            return;
        }
        AppendDebug($"FLOW name=[{found.Name}] id=[{found.Id}] city=[{found.City}] avatar=[{(string.IsNullOrWhiteSpace(found.AvatarUrl) ? "-" : "y")}] phone=[{found.Phone}] owner=[{found.Owner}]");
        if (string.IsNullOrWhiteSpace(capturedId) && !string.IsNullOrWhiteSpace(found.Id))
        {
            AppLog.Write("自动录入：页面脚本识别到门店ID=" + found.Id + "｜" + found.Name);
        }
        // A page-level name or ID replaces a list-borne one; otherwise FirstNonEmpty keeps the
        // existing value. The from-list flags are cleared whenever this result supplies a value.
        capturedName = capturedNameFromList && !string.IsNullOrWhiteSpace(found.Name) ? found.Name.Trim() : FirstNonEmpty(capturedName, found.Name);
        if (!string.IsNullOrWhiteSpace(found.Name))
        {
            capturedNameFromList = false;
        }
        capturedId = capturedIdFromList && !string.IsNullOrWhiteSpace(found.Id) ? found.Id.Trim() : FirstNonEmpty(capturedId, found.Id);
        if (!string.IsNullOrWhiteSpace(found.Id))
        {
            capturedIdFromList = false;
        }
        if (!string.IsNullOrWhiteSpace(found.City))
        {
            SetCityFromAddress(found.City);
        }
        capturedAvatarUrl = FirstNonEmpty(capturedAvatarUrl, found.AvatarUrl);
        capturedOwner = FirstNonEmpty(capturedOwner, found.Owner);
        // The phone is set only when none is held. If it is set while the URL contains shopInfo,
        // the browser navigates back to merchantUrl.
        if (!string.IsNullOrWhiteSpace(found.Phone) && string.IsNullOrWhiteSpace(capturedPhone))
        {
            capturedPhone = found.Phone;
            if (browser.Source?.AbsoluteUri.Contains("shopInfo", StringComparison.OrdinalIgnoreCase) == true)
            {
                browser.CoreWebView2?.Navigate(merchantUrl);
            }
        }
        // Unlike the other fields, status is overwritten by any non-blank value, so it follows the
        // latest page.
        if (!string.IsNullOrWhiteSpace(found.StoreStatus))
        {
            capturedStoreStatus = found.StoreStatus;
        }
        UpdateProgressText();
    }

    private void CompleteCapture(DiscoveredStore data)
    {
        // Name and ID are the hard requirements. For platforms other than the one checked below, a
        // missing city or phone is only logged at debug level.
        if (captureCompleted || discovered == null || string.IsNullOrWhiteSpace(data.Name) || string.IsNullOrWhiteSpace(data.Id))
        {
            return;
        }
        if (platform != "饿了么")
        {
            if (string.IsNullOrWhiteSpace(data.Phone) || string.IsNullOrWhiteSpace(data.City))
            {
                AppLog.WriteDebug($"自动录入：城市/手机未取得也按现有资料完成｜{data.Name}｜ID={data.Id}｜城市={(string.IsNullOrWhiteSpace(data.City) ? "-" : data.City)}｜手机={(string.IsNullOrWhiteSpace(data.Phone) ? "-" : data.Phone)}");
            }
        }
        // The log also records the last eight diagnostic JSON responses as the capture source.
        AppLog.Write($"自动录入识别：{data.Name}｜ID={data.Id}｜城市={data.City}｜手机={data.Phone}｜归属人={(string.IsNullOrWhiteSpace(data.Owner) ? "-" : data.Owner)}｜档案={profileKey}｜来源={string.Join('|', diagnosticJsonResponses.TakeLast(8))}");
        // The flag is set before discovered runs, so a repeated call from a later poll returns at
        // the first check.
        captureCompleted = true;
        var cityNote = string.IsNullOrWhiteSpace(data.City) || string.IsNullOrWhiteSpace(data.Phone)
            ? "· 城市/手机未取得，可在门店列表点“修改”补全" : "· 正在保存";
        statusText.Text = $"已识别：{data.Name}（{data.Id}）{cityNote}";
        discovered.Invoke(data);
    }

    /// <summary>
    /// Pairs the hits from one JSON scan with the key paths collected during it.
    /// </summary>
    private readonly record struct JsonScanResult(JsonHits Hits, List<string> Keys);

    /// <summary>
    /// Mutable accumulator for one scan. The weak City and Id candidates are kept apart from the
    /// main fields.
    /// </summary>
    private sealed class JsonHits
    {
        public string Name = "", Id = "", City = "", Avatar = "", Phone = "",
                      Owner = "", Status = "", CityWeak = "", IdWeak = "";
        public bool NameFromList, IdFromList;
        /// <summary>
        /// CityWeak and IdWeak are excluded, so a scan that found only weak candidates reports
        /// nothing.
        /// </summary>
        public bool HasAny => Name.Length + Id.Length + City.Length + Avatar.Length + Phone.Length + Owner.Length + Status.Length > 0;
        /// <summary>
        /// Requires six fields; Status is not needed.
        /// </summary>
        public bool AllFound => Name.Length > 0 && Id.Length > 0 && City.Length > 0 && Avatar.Length > 0 && Phone.Length > 0 && Owner.Length > 0;
        /// <summary>
        /// Joins the names of the non-empty fields in fixed order. Name, Id and Status set gives
        /// "name+id+status", and an empty result gives "".
        /// </summary>
        public string Label()
        {
            var parts = new List<string>(7);
            if (Name.Length > 0) parts.Add("name");
            if (Id.Length > 0) parts.Add("id");
            if (City.Length > 0) parts.Add("city");
            if (Avatar.Length > 0) parts.Add("avatar");
            if (Phone.Length > 0) parts.Add("phone");
            if (Owner.Length > 0) parts.Add("owner");
            if (Status.Length > 0) parts.Add("status");
            return string.Join("+", parts);
        }
    }
}

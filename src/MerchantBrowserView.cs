/*
 * Defines the state and page scripts for an embedded WebView2 browser that is tied to one merchant
 * profile. Either constructor can build it: with an existing Store, or in discovery mode, where
 * only a platform, a profile key and a DiscoveredStore callback are given. The JavaScript
 * constants are run in the page to do several jobs: check whether the user is logged in, read
 * store name, ID, city, phone, avatar and owner from the rendered page, drain sniffed responses,
 * and collect diagnostics. Several flags are ints rather than bools because Interlocked and
 * Volatile take int references, as IsShutdown and RequestStopCapture show.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Wpf = Microsoft.Web.WebView2.Wpf;

namespace Norvetra;

public sealed partial class MerchantBrowserView : UserControl
{
    /// <summary>
    /// Null in discovery mode, because the three-argument constructor passes null for the store.
    /// SniffSession and any other reader must check for null before using it.
    /// </summary>
    private readonly Store store;
    private readonly string platform;
    /// <summary>
    /// In store mode this is the store's own ProfileKey, or "{Platform}-{Id}" when that is blank or
    /// whitespace. In discovery mode it is taken exactly as the caller passed it.
    /// </summary>
    private readonly string profileKey;
    private readonly string merchantUrl;
    /// <summary>
    /// Set only in discovery mode. The store constructor passes null here, so store-mode code must
    /// not rely on it.
    /// </summary>
    private readonly Action<DiscoveredStore>? discovered;
    /// <summary>
    /// Null in discovery mode, because the three-argument constructor passes null for the session
    /// callback.
    /// </summary>
    private readonly Action<bool, string>? sessionStateChanged;
    private bool captureCompleted;
    private bool captureStateInitialized;
    private bool licenseNavigationRequested;
    private int navigationRetryCount;
    private int navigationRetryBusy;
    private bool navigationRetryNotice;
    /// <summary>
    /// Paired with RetryDelaySeconds: if attempts are numbered 1 to 4, the waits are 1.6, 3.2, 5
    /// and 8 seconds, 17.8 seconds in total.
    /// </summary>
    private const int MaxNavigationRetries = 4;
    /// <summary>
    /// Maps an attempt number to a backoff delay. Values 1, 2 and 3 get 1.6, 3.2 and 5 seconds.
    /// Every other value falls to the discard arm and gets 8 seconds, including 4, 0 and negative
    /// numbers, so an out-of-range attempt never produces a zero or negative delay.
    /// </summary>
    private static double RetryDelaySeconds(int attempt)
        => attempt switch { 1 => 1.6, 2 => 3.2, 3 => 5, _ => 8 };
    /// <summary>
    /// Nonzero means shutdown was requested. IsShutdown reads it with Volatile.Read, so a write
    /// made on another thread is seen without a lock.
    /// </summary>
    private int shutdownRequested;
    private int sniffIdleTicks;
    private int sniffDrainBusy;
    private int productCaptureBusy;
    /// <summary>
    /// RequestStopCapture sets this to 1 with Interlocked.Exchange, so any thread can ask a running
    /// capture to stop. Repeated requests simply store 1 again.
    /// </summary>
    private int captureStopRequested;
    private bool loginDetected;
    private int captureFlowBusy;
    private int visiblePollBusy;
    private bool capturedCityIsWeak;
    private bool capturedIdIsWeak;
    private bool capturedIdFromList;
    private bool capturedNameFromList;
    /// <summary>
    /// 900 seconds is 15 minutes.
    /// </summary>
    private const double LoginWaitCapSeconds = 900;
    private int shopInfoNavAttempts;
    private bool elemeShopPageRequested;
    private int elemeEmptyRuns;
    private int elemeRehomeRuns;

    /// <summary>
    /// Store-mode constructor. It derives the profile key from the store, passes a null discovery
    /// callback, and forwards the session and product callbacks. For example, a store with Platform
    /// "p", Id 12 and a blank ProfileKey gets the key "p-12". The expression reads store.Platform
    /// before any null check, so store must not be null.
    /// </summary>
    public MerchantBrowserView(
        Store store,
        Action<bool, string>? sessionStateChanged = null,
        Action<IReadOnlyList<Product>, Store>? onProductsCaptured = null)
        : this(store.Platform, string.IsNullOrWhiteSpace(store.ProfileKey) ? $"{store.Platform}-{store.Id}" : store.ProfileKey, store, null, sessionStateChanged, onProductsCaptured)
    {
    }

    /// <summary>
    /// Discovery-mode constructor. There is no store, no session-state callback and no product
    /// callback; only the DiscoveredStore callback is supplied.
    /// </summary>
    public MerchantBrowserView(string platform, string profileKey, Action<DiscoveredStore>? discovered)
        : this(platform, profileKey, null, discovered, null, null)
    {
    }

    public Action<IReadOnlyList<Product>, Store>? ProductsCaptured { get; set; }
    /// <summary>
    /// True once shutdownRequested is nonzero. The volatile read makes the check valid from threads
    /// other than the UI thread.
    /// </summary>
    public bool IsShutdown => Volatile.Read(ref shutdownRequested) != 0;
    public string ProfileKey => profileKey;
    public string ProfileRoot { get; }
    private Button? manualCompleteButton;
    private bool manualHintShown;
    private Task? browserInitTask;
    public Action<string>? CaptureProgress { get; set; }
    /// <summary>
    /// Thread-safe stop request. It only raises the flag; a capture stops when its own loop
    /// observes captureStopRequested.
    /// </summary>
    public void RequestStopCapture() => Interlocked.Exchange(ref captureStopRequested, 1);

    public bool ProbeMode { get; set; }
    public string? InitialUrlOverride { get; set; }
    public bool Quiet { get; set; }
    /// <summary>
    /// Label used to tag sniffed traffic. With no store it is "录入·" plus the platform; otherwise it
    /// is platform, "·", then the store name. For example, platform "p" with store name "A" gives
    /// "p·A".
    /// </summary>
    private string SniffSession => store is null ? "录入·" + platform : platform + "·" + store.Name;
    public Action? LoginDetected { get; set; }
    /// <summary>抓取诊断快照：判断经营资质为空是因为"表格里本来没有"还是"页面未渲染"。</summary>
    public string CaptureDiagnostic => $"url={browser.Source};name={!string.IsNullOrWhiteSpace(capturedName)};id={!string.IsNullOrWhiteSpace(capturedId)};city={!string.IsNullOrWhiteSpace(capturedCity)};avatar={!string.IsNullOrWhiteSpace(capturedAvatarUrl)};phone={!string.IsNullOrWhiteSpace(capturedPhone)};owner={!string.IsNullOrWhiteSpace(capturedOwner)};responses={string.Join(',', diagnosticJsonResponses.TakeLast(20))}";

    // 资源嗅探：只收集已加载的脚本地址、按钮文案、iframe 与模板链接，不动页面本身。
    private const string ResourceDumpScript = """
        (() => {
          const scripts = Array.from(document.querySelectorAll('script[src]')).map(node => node.src).filter(Boolean);
          const js = performance.getEntriesByType('resource').map(entry => entry.name).filter(name => /\.js(\?|$)/.test(name));
          const buttons = Array.from(document.querySelectorAll('button,a,span,div')).map(node => (node.innerText || '').trim()).filter(text => text.length > 0 && text.length <= 12 && /新建|添加|创建|导入|批量|上传|复制|保存|提交/.test(text));
          const iframes = Array.from(document.querySelectorAll('iframe')).map(node => node.src).filter(Boolean);
          const xlsx = Array.from(document.querySelectorAll('a')).map(node => node.href).filter(href => href && /xls|xlsx|template|download/i.test(href));
          return JSON.stringify({ href: location.href, scripts: Array.from(new Set(scripts)), js: Array.from(new Set(js)), buttons: Array.from(new Set(buttons)).slice(0, 40), iframes: Array.from(new Set(iframes)), xlsx: Array.from(new Set(xlsx)).slice(0, 20) });
        })()
        """;
    private int scriptSlot;
    // 复制商品判定：页面加载完成且 webpack 分块已就绪。
    private const string CopyReadinessScript = """
        (() => {
          const buckets = Object.keys(window).filter(key => /^webpackChunk/.test(key));
          return JSON.stringify({ ready: document.readyState === 'complete' && buckets.length > 0, href: location.pathname + location.search, buckets: buckets.join(',') });
        })()
        """;
    /// <summary>
    /// Returns the body's innerText, or an empty string while document.body does not yet exist, for
    /// example very early in a navigation. Callers therefore always get a string and never a script
    /// error.
    /// </summary>
    private const string BodyTextScript = "(() => { return document.body ? document.body.innerText : ''; })()";

    // 诊断：保存按钮状态、验证浮层与控制台报错
    private const string DiagnoseScript = """
        (() => {
          if (!window.__mbDiag) {
            window.__mbDiag = [];
            const push = (tag, args) => { try { window.__mbDiag.push(tag + ': ' + Array.from(args).map(a => { try { return typeof a === 'string' ? a : JSON.stringify(a); } catch (e) { return String(a); } }).join(' ').slice(0, 300)); } catch (e) { } };
            const ce = console.error, cw = console.warn;
            console.error = function () { push('error', arguments); ce.apply(console, arguments); };
            console.warn = function () { push('warn', arguments); cw.apply(console, arguments); };
            window.addEventListener('error', e => push('onerror', [e.message]));
            window.addEventListener('unhandledrejection', e => push('reject', [String(e.reason)]));
          }
          const textOf = node => (node.innerText || node.textContent || '').replace(/\s+/g, ' ').trim();
          const buttons = Array.from(document.querySelectorAll('button,a,[role=button],div,span')).filter(node => textOf(node) === '保存并同步至门店' || textOf(node) === '保存').slice(0, 6).map(node => (node.tagName + '|' + (node.className || '') + '|disabled=' + (node.disabled === true) + '|' + node.outerHTML.replace(/\s+/g, ' ').slice(0, 400)));
          const modals = Array.from(document.querySelectorAll('[class*=modal],[class*=Modal],[role=dialog],[class*=dialog]')).map(textOf).filter(text => text.length > 0 && text.length < 150).slice(0, 8);
          return JSON.stringify({ href: location.href, buttons: buttons, modals: modals, logs: (window.__mbDiag || []).slice(-12) });
        })()
        """;

    /// <summary>
    /// Calls the page-side drain hook if the page defines it. Otherwise it returns the literal
    /// '[]', so the host can always parse the result as a JSON array, and before the hook is
    /// installed that array is empty.
    /// </summary>
    private const string SniffDrainScript = "window.__mbSniffDrain ? window.__mbSniffDrain() : '[]'";

    // 饿了么抽取：读取本地店铺信息并扫描叶子节点，同时覆盖 iframe 内文档。
    private const string ElemeCaptureScript = """
        (() => {
          (async () => {
            try {
          const href = location.href || '';
          if (href.indexOf('/eb_login') >= 0 || href.indexOf('/login') >= 0) { window.__mbEleme = { done: true, data: JSON.stringify({ needLogin: true }) }; return; }
          const docs = [document];
          try { const frames = document.querySelectorAll('iframe'); for (const frame of frames) { try { const inner = frame.contentDocument; if (inner && inner.body) docs.push(inner); } catch (e) { } } } catch (e) { }
          const text = docs.map(function (d) { return ((d.body && d.body.innerText) || '').replace(/\s+/g, ' '); }).join(' ');
          const collectLeaves = function () { const list = []; for (const d of docs) { try { for (const el of d.querySelectorAll('body *')) { if (el.children.length === 0 && el.textContent && el.textContent.trim()) list.push(el); } } catch (e) { } } return list; };
          let info = null;
          try { const raw = localStorage.getItem('shopUserInfo'); if (raw) info = JSON.parse(raw); } catch (e) { }
          let res = null;
          try { res = window.getShopUserResponse || null; } catch (e) { }
          const sources = [];
          if (res && typeof res === 'object') sources.push(res);
          if (info && typeof info === 'object') sources.push(info);
          let name = '', id = '', phone = '', address = '', status = '', source = '';
          for (const s of sources) {
            const shop = (s.shopInfo && typeof s.shopInfo === 'object') ? s.shopInfo : {};
            const shopName = s.merchantName || s.loginMerchantName || shop.shopName || shop.merchantName || '';
            const shopId = s.eleId || s.merchantId || shop.eleId || '';
            const shopPhone = s.loginUserPhone || shop.shopPhone || shop.phone || shop.mobile || '';
            const shopAddress = shop.shopAddress || shop.address || shop.addressText || '';
            let state = (s.eleBusinessState === undefined || s.eleBusinessState === null || s.eleBusinessState === '') ? shop.eleBusinessState : s.eleBusinessState;
            if (state === undefined || state === null || state === '') state = (s.onlineStatus === undefined || s.onlineStatus === null) ? shop.onlineStatus : s.onlineStatus;
            if (!name && shopName) name = String(shopName).trim();
            if (!id && shopId) id = String(shopId).trim();
            if (!phone && shopPhone) phone = String(shopPhone).trim();
            if (!address && shopAddress) address = String(shopAddress).trim();
            if (status === '' && state !== undefined && state !== null && state !== '') status = String(state);
            if (!source && (shopName || shopId)) source = 'shopUserInfo';
          }
          const pickText = (re) => { const m = text.match(re); return m ? String(m[1]).trim() : ''; };
          if (!name) name = pickText(/(?:门店名称|店铺名称|门店名|店铺名|店名)\s*[:：]?\s*([^\s|]{2,50})/);
          if (!id) id = pickText(/(?:门店ID|店铺ID|门店\s*ID)\s*[:：]?\s*(\d{5,24})/i);
          if (!id) id = pickText(/(?:^|[^0-9A-Za-z])ID\s*[:：]\s*(\d{5,24})/);
          if (!phone) phone = pickText(/(?:绑定手机|手机号|联系电话|联系方式)\s*[:：]?\s*(1\d{10})/);
          if (!address) address = pickText(/(?:门店地址|店铺地址|详细地址|经营地址|地址)\s*[:：]?\s*([^|]{4,180})/);
          if (!name) {
            const leaves = collectLeaves();
            for (const leaf of leaves) {
              const raw = leaf.textContent.trim();
              if (!/(?:^|[^0-9A-Za-z])ID\s*[:：]\s*\d{5,24}/.test(raw)) continue;
              let box = leaf;
              for (let up = 0; up < 5 && box && !name; up++, box = box.parentElement) {
                const cand = Array.prototype.slice.call(box.querySelectorAll('h1,h2,h3,h4,strong,span,div')).map(function (e) { return (e.textContent || '').trim(); });
                for (const c of cand) { if (c.length >= 2 && c.length <= 30 && !/\d{4,}/.test(c) && !/(ID|地址|店铺|门店|资质|设置)/.test(c)) { name = c; break; } }
              }
              if (name) break;
            }
          }
          let owner = '';
          const ownerLabels = ['真实姓名', '法人姓名', '法人代表', '经营者姓名', '负责人姓名', '开店人姓名', '店主姓名', '联系人姓名'];
          const isOwnerName = function (v) { return /^[\u4e00-\u9fa5·]{2,20}$/.test(v); };
          const matchOwner = function (source) { const m = source.match(/(?:真实姓名|法人姓名|法人代表|经营者姓名|负责人姓名|开店人姓名|店主姓名)\s*[:：]?\s*([\u4e00-\u9fa5·]{2,20})/); return m ? String(m[1]).trim() : ''; };
          if (!owner) {
            const leaves2 = collectLeaves();
            for (const leaf of leaves2) {
              const raw = leaf.textContent.trim();
              const hit = ownerLabels.find(function (l) { return raw === l || raw === l + '：' || raw === l + ':' || raw.indexOf(l + '：') === 0 || raw.indexOf(l + ':') === 0; });
              if (!hit) continue;
              const inline = raw.slice(hit.length).replace(/^[：:]\s*/, '').trim();
              if (isOwnerName(inline)) { owner = inline; break; }
              const sib = ((leaf.nextElementSibling && leaf.nextElementSibling.textContent) || '').trim();
              if (isOwnerName(sib)) { owner = sib; break; }
              const parentText = ((leaf.parentElement && leaf.parentElement.textContent) || '').replace(/\s+/g, ' ').trim();
              const parentInline = parentText.indexOf(hit) === 0 ? parentText.slice(hit.length).replace(/^[：:\s]+/, '').trim() : '';
              if (isOwnerName(parentInline)) { owner = parentInline; break; }
            }
          }
          if (!owner) {
            for (const d of docs) {
              try {
                for (const lab of d.querySelectorAll('label, .ant-form-item-label')) {
                  const labText = (lab.textContent || '').replace(/\s+/g, '').replace(/[：:]/g, '');
                  if (ownerLabels.indexOf(labText) < 0) continue;
                  const item = lab.closest('.ant-form-item') || lab.parentElement;
                  const node = item ? item.querySelector('.brick-readonly, [class*=readonly], input, textarea') : null;
                  const nodeText = node ? String(node.value || node.textContent || '').replace(/\s+/g, '').trim() : '';
                  if (isOwnerName(nodeText)) { owner = nodeText; break; }
                }
              } catch (e) { }
              if (owner) break;
            }
          }
          if (!owner) {
            for (const d of docs) {
              try {
                const node = d.querySelector('[id$="realName"], [id*="realName"]');
                const nodeText = node ? String(node.value || node.textContent || '').replace(/\s+/g, '').trim() : '';
                if (isOwnerName(nodeText)) { owner = nodeText; break; }
              } catch (e) { }
            }
          }
          if (!owner) owner = matchOwner(text);
          if (!owner) {
            let expanded = false;
            for (const d of docs) {
              try {
                for (const card of d.querySelectorAll('.brick-collapse-card')) {
                  const title = card.querySelector('.brick-title');
                  const titleText = title ? (title.textContent || '').replace(/\s+/g, '') : '';
                  if (titleText.indexOf('开店人资质') < 0 && titleText.indexOf('主体资质') < 0) continue;
                  const transfer = card.querySelector('.brick-collapse-expand-transfer');
                  if (!transfer || (transfer.textContent || '').indexOf('展开') < 0) continue;
                  for (const evt of ['pointerdown', 'mousedown', 'pointerup', 'mouseup']) { try { transfer.dispatchEvent(new MouseEvent(evt, { bubbles: true, cancelable: true, view: window })); } catch (e) { } }
                  try { transfer.click(); } catch (e) { }
                  expanded = true;
                }
              } catch (e) { }
            }
            if (expanded) {
              await new Promise(function (r) { setTimeout(r, 2600); });
              const textAfter = docs.map(function (d) { return ((d.body && d.body.innerText) || '').replace(/\s+/g, ' '); }).join(' ');
              owner = matchOwner(textAfter);
            }
          }
          const picked = (name || id) ? { name: name, id: id, phone: phone, status: status, address: address, owner: owner } : null;
              window.__mbEleme = { done: true, data: JSON.stringify({ needLogin: false, source: source || (name ? 'dom' : 'none'), href: href.slice(0, 140), hasShopUserInfo: !!info, hasResponse: !!res, keys: info ? Object.keys(info).slice(0, 30) : [], picked: picked, text: text.slice(0, 300) }) };
            } catch (err) { window.__mbEleme = { done: true, data: JSON.stringify({ error: String(err && (err.message || err)) }) }; }
          })();
          return 'started';
        })()
        """;

    /// <summary>
    /// Returns a plain object, not a JSON string, so ExecuteScriptAsync hands back an
    /// already-serialized object. A page counts as a login page if it has a password input, if its
    /// URL matches login, signin or passport, or if it shows one of the listed login phrases.
    /// authorized additionally needs more than 100 characters of body text, so a blank or
    /// still-loading page reads as not authorized. storeStatus is '已关店' when a closed phrase
    /// appears, '营业中' when only that word appears, and null when neither does.
    /// </summary>
    private const string AuthorizationProbeScript = """
        (() => {
         const text=(document.body?.innerText||'').replace(/\s+/g,' ');
         const hasPassword=!!document.querySelector('input[type="password"]');
         const loginUrl=/login|signin|passport/i.test(location.href);
         const loginPage=hasPassword||loginUrl||/(手机号登录|账号登录|扫码登录|验证码登录)/.test(text);
         const storeStatus=/(已关店|已歇业|停业中|暂停营业)/.test(text)?'已关店':(/营业中/.test(text)?'营业中':null);
         return {authorized:!loginPage&&text.length>100,storeStatus};
        })()
        """;

    /// <summary>
    /// Reads labelled fields from the whole visible text and returns them as a JSON string, which
    /// ExecuteScriptAsync double-encodes. City comes from the address: a municipality name wins
    /// outright. Otherwise a leading province or region is stripped, and the suffix patterns are
    /// tried in order with lazy matching. For example, 广东省深圳市南山区 becomes 深圳市南山区, and the 市 pattern
    /// then yields 深圳市. If nothing matches, the whole address is used as the city. For the owner,
    /// each labelled leaf is checked in turn against its inline text, its next sibling, its
    /// parent's text and its parent's next sibling. A value is accepted only if it is 2 to 20
    /// Chinese characters or ·. For the avatar, the script climbs up to six ancestors from the leaf
    /// holding 门店ID and takes the first image found there; failing that, it takes the first image
    /// whose natural size is between 50 and 500 pixels. storeStatus is '营业中' unless a closed phrase
    /// is present.
    /// </summary>
    private const string StorePageScript = """
        (() => {
          const visible=(document.body?.innerText||'').replace(/\s+/g,' ');
          const leaves=[...document.querySelectorAll('body *')].filter(e=>e.children.length===0&&e.textContent?.trim());
          const name=(visible.match(/门店名称\s*([^\s|]{2,50})/)||[])[1]||'';
          const id=(visible.match(/门店ID\s*(\d{4,24})/)||[])[1]||'';
          const address=(visible.match(/门店地址\s*([^|]{4,180})/)||[])[1]||'';
          const stripProvince=text=>text.replace(/^\s*[\u4e00-\u9fa5]{2,10}?(?:省|自治区|特别行政区)/,'');
          const pickCity=text=>{
            const municipality=text.match(/(北京市|上海市|天津市|重庆市)/);if(municipality)return municipality[1];
            const tail=stripProvince(text);
            for(const re of [/^([\u4e00-\u9fa5]{2,12}?自治州)/,/^([\u4e00-\u9fa5]{2,8}?地区)/,/^([\u4e00-\u9fa5]{2,8}?盟)/,/^([\u4e00-\u9fa5]{2,8}?市)/,/^([\u4e00-\u9fa5]{2,8}?县)/,/^([\u4e00-\u9fa5]{2,8}?州)/]){const m=tail.match(re);if(m)return m[1];}
            return '';
          };
          const city=pickCity(address)||address;
          const phone=(visible.match(/绑定手机\s*(1\d{10})/)||[])[1]||'';
          const ownerLabels=['实名姓名','实名认证','法人姓名','经营者姓名','负责人姓名','店铺归属人','归属人','联系人姓名','店主姓名'];
          const labelValue=labels=>{
            for(const leaf of leaves){
              const raw=(leaf.textContent||'').trim();
              const hit=labels.find(l=>raw===l||raw===l+'：'||raw===l+':'||raw.startsWith(l+'：')||raw.startsWith(l+':'));
              if(!hit)continue;
              const inline=raw.slice(hit.length).replace(/^[：:]/,'').trim();
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(inline))return inline;
              const sibling=(leaf.nextElementSibling?.textContent||'').trim();
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(sibling))return sibling;
              const parent=(leaf.parentElement?.textContent||'').replace(/\s+/g,' ').trim();
              const parentInline=parent.startsWith(hit)?parent.slice(hit.length).replace(/^[：:\s]+/,'').trim():'';
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(parentInline))return parentInline;
              const next=(leaf.parentElement?.nextElementSibling?.textContent||'').trim();
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(next))return next;
            }
            return '';
          };
          const owner=labelValue(ownerLabels)||(visible.match(/(?:实名姓名|实名认证|法人姓名|经营者姓名|负责人姓名|店铺归属人|归属人|联系人姓名)\s*[：:]?\s*([\u4e00-\u9fa5·]{2,20})/)||[])[1]||'';
          const idLeaf=leaves.find(e=>/门店ID\s*\d{4,24}/.test(e.textContent));
          let avatarUrl='';let box=idLeaf;
          for(let i=0;i<6&&box&&!avatarUrl;i++,box=box.parentElement){const img=box.querySelector?.('img');if(img?.src)avatarUrl=img.src;}
          if(!avatarUrl){const img=[...document.images].find(i=>i.src&&i.naturalWidth>=50&&i.naturalHeight>=50&&i.naturalWidth<=500&&i.naturalHeight<=500);if(img)avatarUrl=img.src;}
          const storeStatus=/(已关店|已歇业|停业中|暂停营业)/.test(visible)?'已关店':'营业中';
          return JSON.stringify({name,id,city,avatarUrl,phone,storeStatus,owner});
        })()
        """;

    /// <summary>
    /// Repeatable capture pass that can also steer the page, so each run may change what the next
    /// run sees. For phone matching, the script builds a search source from visible text, cookies,
    /// page HTML and every storage value under 300000 characters, capped at 3000000 characters. A
    /// found phone is cached in sessionStorage so it survives reloads. While there is still no
    /// phone, the script hovers and clicks the smallest visible element whose text starts with mt
    /// plus three alphanumerics, together with up to five of its ancestors. It does this at most
    /// once every 8 seconds, using a timestamp kept in sessionStorage.
    /// </summary>
    private const string CaptureScript = """
        (() => {
          const visible=(document.body?.innerText||'').replace(/\s+/g,' '); let extra=' '+document.cookie+' '+(document.documentElement?.outerHTML||'');
          for(const storage of [localStorage,sessionStorage]){try{for(let i=0;i<storage.length;i++){const v=storage.getItem(storage.key(i));if(v&&v.length<300000)extra+=' '+v;}}catch(e){}}
          const source=(visible+' '+extra).slice(0,3000000);
          const firstText=sels=>{for(const s of sels){const t=document.querySelector(s)?.textContent?.trim();if(t&&t.length>=2&&t.length<=80)return t;}return '';};
          const all=[...document.querySelectorAll('body *')];
          const leaves=all.filter(e=>e.children.length===0&&e.textContent?.trim());
          const clickText=text=>{const e=all.filter(x=>(x.textContent||'').trim()===text&&x.getClientRects().length).sort((a,b)=>a.children.length-b.children.length)[0];if(!e)return false;const n=e.closest('a,button,[role="tab"],[role="button"]')||e;for(const type of ['pointerdown','mousedown','pointerup','mouseup'])n.dispatchEvent(new MouseEvent(type,{bubbles:true,cancelable:true,view:window}));n.click?.();return true;};
          const clickAccount=()=>{
            const candidates=all.filter(e=>/^mt[0-9a-z]{3,}/i.test((e.textContent||'').trim())&&(e.textContent||'').trim().length<40&&e.getClientRects().length);
            const target=candidates.sort((a,b)=>a.children.length-b.children.length)[0];
            if(!target)return false;
            let node=target;
            for(let level=0;node&&level<5;level++,node=node.parentElement){
              for(const type of ['mouseenter','mouseover','pointerdown','mousedown','pointerup','mouseup','click']) node.dispatchEvent(new MouseEvent(type,{bubbles:true,cancelable:true,view:window}));
              node.click?.();
            }
            return true;
          };
          let phone=sessionStorage.getItem('__norvetraV4Phone')||'';
          const pm=visible.match(/绑定手机(?:号)?[^\d]{0,80}(1\d{10})/)||source.match(/(?:bind(?:ed)?Phone|bindMobile|mobile|phone)[\\\"'\s:=]{1,20}(1\d{10})/i);
          if(pm&&pm[1]!==phone){phone=pm[1];sessionStorage.setItem('__norvetraV4Phone',phone);}
          if(!phone){
            const openedAt=Number(sessionStorage.getItem('__norvetraV4AccountOpened')||0);
            if(Date.now()-openedAt>8000){clickAccount();sessionStorage.setItem('__norvetraV4AccountOpened',String(Date.now()));}
          }
          if(!/门店ID\s*\d{4,24}/.test(visible)){
            const nav=sessionStorage.getItem('__norvetraV4StoreNav')||'0';
            if(nav==='0'){
              if(clickText('门店信息'))sessionStorage.setItem('__norvetraV4StoreNav','2');
              else if(clickText('门店管理'))sessionStorage.setItem('__norvetraV4StoreNav','1');
            }else if(nav==='1'&&clickText('门店信息'))sessionStorage.setItem('__norvetraV4StoreNav','2');
          }
          let name='';const nm=visible.match(/门店名称\s*([^\s]{2,50})/);if(nm)name=nm[1].trim();
          if(!name)name=firstText(['[class*="shop-name"]','[class*="store-name"]','[class*="poi-name"]','[class*="merchant-name"]','[id*="shopName"]','[id*="storeName"]']);
          let id='';const idm=visible.match(/(?:门店|店铺|商家)(?:ID|编号)\s*[：:]?\s*(\d{4,24})/);if(idm)id=idm[1];
          if(!id){const im=visible.match(/(?:wm[_-]?poi|poi|shop|store)(?:[_-]?(?:ID|Id|id))[：:=\s]{0,8}(\d{4,24})/i);if(im)id=im[1];}
          const address=(visible.match(/门店地址\s*([^|]{4,160})/)||[])[1]||'';
          const stripProvince=text=>text.replace(/^\s*[\u4e00-\u9fa5]{2,10}?(?:省|自治区|特别行政区)/,'');
          const pickCity=text=>{
            const municipality=text.match(/(北京市|上海市|天津市|重庆市)/);if(municipality)return municipality[1];
            const tail=stripProvince(text);
            for(const re of [/^([\u4e00-\u9fa5]{2,12}?自治州)/,/^([\u4e00-\u9fa5]{2,8}?地区)/,/^([\u4e00-\u9fa5]{2,8}?盟)/,/^([\u4e00-\u9fa5]{2,8}?市)/,/^([\u4e00-\u9fa5]{2,8}?县)/,/^([\u4e00-\u9fa5]{2,8}?州)/]){const m=tail.match(re);if(m)return m[1];}
            return '';
          };
          const city=pickCity(address);
          const ownerLabels=['实名姓名','实名认证','法人姓名','经营者姓名','负责人姓名','店铺归属人','归属人','联系人姓名','店主姓名'];
          const labelValue=labels=>{
            for(const leaf of leaves){
              const raw=(leaf.textContent||'').trim();
              const hit=labels.find(l=>raw===l||raw===l+'：'||raw===l+':'||raw.startsWith(l+'：')||raw.startsWith(l+':'));
              if(!hit)continue;
              const inline=raw.slice(hit.length).replace(/^[：:]/,'').trim();
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(inline))return inline;
              const sibling=(leaf.nextElementSibling?.textContent||'').trim();
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(sibling))return sibling;
              const parent=(leaf.parentElement?.textContent||'').replace(/\s+/g,' ').trim();
              const parentInline=parent.startsWith(hit)?parent.slice(hit.length).replace(/^[：:\s]+/,'').trim():'';
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(parentInline))return parentInline;
              const next=(leaf.parentElement?.nextElementSibling?.textContent||'').trim();
              if(/^[\u4e00-\u9fa5·]{2,20}$/.test(next))return next;
            }
            return '';
          };
          const owner=labelValue(ownerLabels)||(visible.match(/(?:实名姓名|实名认证|法人姓名|经营者姓名|负责人姓名|店铺归属人|归属人|联系人姓名)\s*[：:]?\s*([\u4e00-\u9fa5·]{2,20})/)||[])[1]||'';
          const idLeaf=leaves.find(e=>/门店ID\s*\d{4,24}/.test(e.textContent));let avatarUrl='';let box=idLeaf;for(let i=0;i<5&&box&&!avatarUrl;i++,box=box.parentElement){const img=box.querySelector?.('img');if(img?.src)avatarUrl=img.src;}if(!avatarUrl){const img=[...document.images].find(i=>i.src&&i.naturalWidth>=50&&i.naturalHeight>=50&&i.naturalWidth<=400&&i.naturalHeight<=400);if(img)avatarUrl=img.src;}
          const storeStatus=/(已关店|已歇业|停业中|暂停营业)/.test(visible)?'已关店':(/营业中/.test(visible)?'营业中':'营业中');
          if(name&&id&&city&&avatarUrl&&phone&&!owner&&!sessionStorage.getItem('__norvetraV4LicenseNav')){
            if(clickText('营业资质'))sessionStorage.setItem('__norvetraV4LicenseNav','1');
          }
          return JSON.stringify({name,id,city,platform:'',authorization:'已授权',profileKey:'',phone,storeStatus,avatarUrl,owner});
        })()
        """;
}

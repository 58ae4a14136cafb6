/*
 * Runs groups of self-test cases, each recording a named pass or fail through Case into the shared
 * results list. The network group starts a DouDizhuServer and attaches one in-process and two
 * socket clients. It then drives readying, a host start, scripted rounds via ScriptedPlay, a
 * full-room rejection, a dropout with same-name rejoin, and a bot-filled round, in that order,
 * because each stage starts from the table state the previous one left. The other groups call
 * static helpers with fixed inputs, and those that touch shared settings or saved files restore
 * them in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra;

/// <summary>
/// 自检用例分组：联机对局、登录态加密、增量包、复制并发与平台文案识别等。
/// </summary>
public static partial class SelfTest
{
    /// <summary>全自动起服务端 + 本地与远程客户端 + 脚本对局，校验斗地主联机全链路。</summary>
    private static void DouDizhuNetCases(List<CaseResult> results)
    {
        // TickCount % 300 yields 0 to 299 while TickCount is positive, so the port lands in 35100
        // to 35399 and varies between runs.
        int port = 35100 + Environment.TickCount % 300;
        // A fixed seed makes the random bids and AutoPlay choices repeat whenever the calls happen
        // in the same sequence.
        var random = new Random(20261013);
        var clients = new List<DdzClient>();
        DouDizhuServer server = new(port);
        // actedRevisions and lastSentAt are passed to every ScriptedPlay call below, so what one
        // round recorded still applies when the next round starts.
        var actedRevisions = new Dictionary<DdzClient, int>();
        DateTime lastSentAt = DateTime.MinValue;
        try
        {
            // The first player joins in-process through ConnectLocal and the other two over TCP to
            // the loopback port, so both ways of joining take part.
            server.Start();
            clients.Add(server.ConnectLocal("甲"));
            clients.Add(DdzClient.Connect("127.0.0.1", port, "乙"));
            clients.Add(DdzClient.Connect("127.0.0.1", port, "丙"));
            // Joined means every client sees the ready phase, at least one seat is online, and
            // nobody is ready yet: players press 准备 themselves.
            bool joined = WaitFor(() =>
                clients.All(item => item.View is { Phase: DdzPhase.Readying } && item.View.Seats.Count(seat => seat.Ready) == 0 && item.View.Seats.Count(seat => seat.Online) >= 1), 6000);
            Case(results, "斗地主联机", "三端加入后进入准备阶段", joined);
            // The host is the client whose own seat equals HostSeat in its view; if none has a
            // view yet, host stays null and each later host?.Start() does nothing.
            var host = clients.FirstOrDefault(item => item.View is { } view && view.YourSeat == view.HostSeat);
            Case(results, "斗地主联机", "房主座位由服务端指定", host != null);

            string? startDenied = null;
            // The handler is attached only around this wait and removed after it, so later errors
            // do not land in startDenied.
            Action<string> onStartDenied = message => startDenied = message;
            if (host != null) host.ErrorRaised += onStartDenied;
            host?.Start();
            WaitFor(() => startDenied != null, 3000);
            if (host != null) host.ErrorRaised -= onStartDenied;
            Case(results, "斗地主联机", "没全准备时房主开始被拒", startDenied != null, startDenied ?? "");

            // Every client presses ready itself; the server is not expected to start the round
            // without the host's Start below.
            foreach (var item in clients) item.Ready();
            // This passes as soon as any one client shows all three seats ready; the round waits
            // for the host's Start.
            Case(results, "斗地主联机", "三家都显示已准备", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View is { Phase: DdzPhase.Readying } view && view.Seats.All(seat => seat.Ready)) >= 1, 4000));
            // Start is sent again now that all seats are ready; one client reaching bidding or
            // playing is enough to pass.
            host?.Start();
            Case(results, "斗地主联机", "全员准备后房主开始发牌", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Phase is DdzPhase.Bidding or DdzPhase.Playing) >= 1, 4000));
            Case(results, "斗地主联机", "脚本对局能打到结算", ScriptedPlay(server, clients, host, random, actedRevisions, ref lastSentAt, 25_000));

            // The first non-empty Winner text found among the clients' views is used as the
            // result.
            string? winner = clients.Select(item => item.View?.Winner).FirstOrDefault(text => !string.IsNullOrEmpty(text));
            Case(results, "斗地主联机", "结算给出胜负结果", winner != null, winner ?? "");
            // Every client must report a winner seat from 0 to 2, a revealed hand on each seat,
            // and an empty hand on the winner's seat.
            Case(results, "斗地主联机", "结算亮牌：三家手牌全亮、赢家没剩牌", clients.All(item => item.View is { WinnerSeat: >= 0 and < 3 } view
                && view.Seats.All(seat => seat.Hand != null)
                && view.Seats[view.WinnerSeat].Hand!.Count == 0));

            // 房间已满时第 4 人被拒。
            string? fullError = null;
            // The using block disposes the fourth client whether or not the rejection arrived
            // within three seconds.
            using (var extra = DdzClient.Connect("127.0.0.1", port, "丁"))
            {
                extra.ErrorRaised += message => fullError = message;
                WaitFor(() => fullError != null, 3000);
            }
            Case(results, "斗地主联机", "第 4 人加入被拒（房间已满）", fullError != null, fullError ?? "");

            // 结算后回房：三家点准备，再开一局。牌桌停在结算，等房主开始。
            foreach (var item in clients) item.Ready();
            // Passes when some client's table still shows Finished and every client that has a
            // view shows its own seat ready.
            Case(results, "斗地主联机", "结算后重新准备（三家全亮已准备）", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View is { Phase: DdzPhase.Finished } && clients.All(other => other.View == null || other.View.Seats[other.View.YourSeat].Ready)) >= 1, 4000));
            host?.Start();
            Case(results, "斗地主联机", "结算后重新准备再开一局", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Phase is DdzPhase.Bidding or DdzPhase.Playing) >= 1, 4000));

            // 掉线托管 + 同名回来接管。
            var dropped = clients[1];
            // The client at index 1 is taken out of the list before disposal, so the waits and
            // ScriptedPlay never touch its closed connection; oldSeat is -1 if it had no view.
            int oldSeat = dropped.View?.YourSeat ?? -1;
            clients.RemoveAt(1);
            dropped.Dispose();
            // The round must still be in progress with oldSeat marked offline, so the seat stays
            // held rather than being freed.
            Case(results, "斗地主联机", "对局中掉线由美宝托管占位", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Phase is DdzPhase.Bidding or DdzPhase.Playing && !item.View.Seats[oldSeat].Online) >= 1, 4000));
            // Reconnecting under the same name must land the new client on oldSeat with that seat
            // online again.
            DdzClient back = DdzClient.Connect("127.0.0.1", port, "乙");
            clients.Add(back);
            Case(results, "斗地主联机", "同名重连回到原座位", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Phase is DdzPhase.Bidding or DdzPhase.Playing && item.View.YourSeat == oldSeat && item.View.Seats[oldSeat].Online) >= 1, 4000));
            Case(results, "斗地主联机", "带托管与重连的对局也能结算", ScriptedPlay(server, clients, host, random, actedRevisions, ref lastSentAt, 25_000));

            // 补电脑玩家：凑不够人时可请美宝补位开局。
            server.BotDelayMs = 40;
            // Clients after the first are disposed one by one, logging and ignoring each failure,
            // then removed together, leaving only the in-process player.
            foreach (var item in clients.Skip(1).ToList())
            {
                try { item.Dispose(); } catch (Exception innerException) { AppLog.WriteIgnored(innerException); }
            }
            clients.RemoveRange(1, clients.Count - 1);
            // With one player left the table should fall back to Waiting; the bot request follows
            // either way.
            bool alone = WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View is { Phase: DdzPhase.Waiting }) >= 1, 4000);
            clients[0].AskBots();
            // Filled means exactly three seats, two of them bots. The view has no bot flag; the
            // server names its bots 电脑N.
            static bool IsBot(DdzSeatView seat) => seat.Name.StartsWith("电脑", StringComparison.Ordinal);
            // && short-circuits, so when alone is false the wait is skipped and filled is false.
            bool filled = alone && WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Seats.Count == 3 && item.View.Seats.Count(IsBot) == 2) >= 1, 4000);
            Case(results, "斗地主联机", "补电脑玩家凑够三人", filled);
            Case(results, "斗地主联机", "补电脑后进入准备阶段（电脑自动准备）", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Phase == DdzPhase.Readying && item.View.Seats.Where(IsBot).All(seat => seat.Ready)) >= 1, 4000));
            // clients[0] readies and sends Start itself, without going through the host variable.
            clients[0].Ready();
            clients[0].Start();
            Case(results, "斗地主联机", "和电脑玩家也能开局", WaitFor(() => clients.Count >= 1 && clients.Count(item => item.View?.Phase is DdzPhase.Bidding or DdzPhase.Playing) >= 1, 4000));
            // This round gets 30 seconds instead of 25.
            Case(results, "斗地主联机", "和电脑玩家能打到结算", ScriptedPlay(server, clients, host, random, actedRevisions, ref lastSentAt, 30_000));
        }
        catch (Exception ex)
        {
            // Any exception in the sequence becomes one failed case carrying its message, so the
            // remaining self-test groups still run.
            Case(results, "斗地主联机", "联机自检异常不中断", false, ex.Message);
        }
        finally
        {
            // Each remaining client and then the server is disposed with errors logged, so one
            // failing disposal does not leave the others open.
            foreach (var item in clients) { try { item.Dispose(); } catch (Exception innerException) { AppLog.WriteIgnored(innerException); } }
            try { server.Dispose(); } catch (Exception innerException) { AppLog.WriteIgnored(innerException); }
        }
    }

    /// <summary>
    /// Plays for every client in the list until a view shows the round finished or timeoutMs
    /// passes. A client moves only on its own turn and answers each view once: actedRevisions
    /// holds the Revision it last answered, and the same view is answered again only when nothing
    /// new has come back two seconds after the last move (lastSentAt). The first bid of a deal is a
    /// random 1–3 and later bids pass, so a deal is not passed round forever; plays follow
    /// DouDizhuRules.AutoPlay, and no beating play means pass. When the table waits in the ready
    /// phase with everyone ready, the host presses Start as the room owner. The server is reached
    /// only through the clients, as players reach it.
    /// </summary>
    private static bool ScriptedPlay(DouDizhuServer server, List<DdzClient> clients, DdzClient? host, Random random,
        Dictionary<DdzClient, int> actedRevisions, ref DateTime lastSentAt, int timeoutMs)
    {
        // TickCount64 counts milliseconds like timeoutMs and does not wrap, so the deadline
        // comparison holds for any run length.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            // A single client showing Finished ends the loop with success before anyone acts
            // again.
            if (clients.Any(item => item.View?.Phase == DdzPhase.Finished)) return true;
            foreach (var client in clients)
            {
                var view = client.View;
                // Revision is read next to View so the value stored after acting belongs to the
                // view just examined.
                int revision = client.Revision;
                if (view == null || !client.Connected) continue;
                bool ownTurn = view.Phase is DdzPhase.Bidding or DdzPhase.Playing && view.CurrentSeat == view.YourSeat;
                // The host also acts when the table waits in Readying with every seat ready,
                // pressing Start as room owner.
                bool ownerTurn = client == host && view.Phase == DdzPhase.Readying && view.Seats.All(seat => seat.Ready);
                if (!ownTurn && !ownerTurn) continue;
                // Skipped only if this exact revision was answered and under two seconds passed
                // since the last move; lastSentAt is shared, so any client's move restarts the
                // window for all.
                if (actedRevisions.TryGetValue(client, out var acted) && acted == revision
                    && DateTime.UtcNow - lastSentAt < TimeSpan.FromSeconds(2)) continue;

                if (ownerTurn) client.Start();
                else if (view.Phase == DdzPhase.Bidding) client.Bid(view.HighestBid == 0 ? random.Next(1, 4) : 0);
                else
                {
                    // A seat whose Hand is null yields an empty list, so AutoPlay receives no
                    // cards.
                    var hand = view.Seats[view.YourSeat].Hand?.Select(card => card.ToCard()).ToList() ?? new List<DdzCard>();
                    // AutoPlay gets the combo currently on the table; an empty result means no
                    // beating play was found, so the client passes.
                    var move = DouDizhuRules.AutoPlay(hand, view.CurrentCombo(), random);
                    if (move.Count == 0) client.Pass();
                    else client.Play(move);
                }
                actedRevisions[client] = revision;
                lastSentAt = DateTime.UtcNow;
            }

            // A 20 ms pause between sweeps gives the server time to push new views.
            Thread.Sleep(20);
        }

        // One final check after the deadline catches a Finished view that arrived during the last
        // sleep.
        return clients.Any(item => item.View?.Phase == DdzPhase.Finished);
    }

    // 登录态按账号加密导出：同一账号算出同一把密钥、能解回来，换账号就解不开。
    private static void SessionCases(List<CaseResult> results)
    {
        // Two derivations from the same account and password must be byte-equal; a key from
        // another password must make Decrypt return null.
        byte[] key = StoreSessionSync.DeriveKey("13900000000", "secret-pass");
        byte[] same = StoreSessionSync.DeriveKey("13900000000", "secret-pass");
        Case(results, "登录态加密", "同一账号派生密钥一致", key.SequenceEqual(same));
        var payload = new { Cookies = new[] { "a", "b" }, HomeUrl = "https://example.com" };
        string json = JsonSerializer.Serialize(payload);
        string sealed1 = StoreSessionSync.Encrypt(key, json);
        Case(results, "登录态加密", "加密后可原样解回", StoreSessionSync.Decrypt(key, sealed1) == json);
        Case(results, "登录态加密", "换个密钥解不开", StoreSessionSync.Decrypt(StoreSessionSync.DeriveKey("13900000000", "other"), sealed1) == null);
        // Input that is not valid Base64 must come back as null instead of throwing.
        Case(results, "登录态加密", "坏数据不会抛异常", StoreSessionSync.Decrypt(key, "not-base64-###") == null);
        Case(results, "登录态加密", "门店键格式稳定", StoreSessionSync.KeyFor("美团", "123") == "美团:123");
        // The device ID must be 64 lowercase hex characters and identical on a second read.
        string deviceId = AccountService.ThisDeviceId;
        Case(results, "登录态加密", "本机设备标识稳定且格式正确",
            deviceId.Length == 64
            && deviceId.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f')
            && deviceId == AccountService.ThisDeviceId);
        Case(results, "登录态加密", "本机设备名称可用于设备列表", !string.IsNullOrWhiteSpace(AccountService.ThisDevice));
    }

    private static void PatchCases(List<CaseResult> results)
    {
        // PickPatch must return the patch whose From equals the given version, null when none
        // matches or the list is null, and skip a match with an empty URL.
        var withPatches = new UpdateInfo("1.1.76", "https://x/full.zip", "AA", "notes", false,
            [new("1.1.75", "https://x/p175.zip", "H1"), new("1.1.72", "https://x/p172.zip", "H2")]);
        Case(results, "增量包选择", "命中同版本增量包", UpdateService.PickPatch(withPatches, "1.1.75")?.From == "1.1.75");
        Case(results, "增量包选择", "没有对应版本时返回空", UpdateService.PickPatch(withPatches, "1.1.70") == null);
        var plain = new UpdateInfo("1.1.76", "https://x/full.zip", "AA", null, false, null);
        Case(results, "增量包选择", "没有增量包时返回空", UpdateService.PickPatch(plain, "1.1.75") == null);
        var broken = new UpdateInfo("1.1.76", "https://x/full.zip", "AA", null, false, [new("1.1.75", "", "H")]);
        Case(results, "增量包选择", "增量包地址为空时跳过", UpdateService.PickPatch(broken, "1.1.75") == null);
    }

    // 线程数解析：设置页取值、上限、非法值回落与环境变量优先。
    private static void WorkerCases(List<CaseResult> results)
    {
        // The loaded prefs object is changed in place; the variable is cleared first so a value
        // already in the environment cannot override the settings cases.
        var prefs = UiPrefs.Load();
        int original = prefs.CopyWorkers;
        try
        {
            Environment.SetEnvironmentVariable("NORVETRA_COPY_WORKERS", null);
            prefs.CopyWorkers = 6;
            Case(results, "复制并发", "取设置页里的值", CopyCommon.ResolveWorkers(100) == 6);
            // With setting 6 but only 2 items the result is 2, so there are never more workers
            // than items.
            Case(results, "复制并发", "商品比通道少时自动收敛", CopyCommon.ResolveWorkers(2) == 2);
            prefs.CopyWorkers = 99;
            // Setting 99 is capped to 12; setting 0 falls back to 4.
            Case(results, "复制并发", "超过上限被压到 12", CopyCommon.ResolveWorkers(100) == 12);
            prefs.CopyWorkers = 0;
            Case(results, "复制并发", "非法值回落默认 4", CopyCommon.ResolveWorkers(100) == 4);
            // The environment value 3 wins over the setting, which is still 0 here.
            Environment.SetEnvironmentVariable("NORVETRA_COPY_WORKERS", "3");
            Case(results, "复制并发", "环境变量优先", CopyCommon.ResolveWorkers(100) == 3);
            // "abc" is ignored, and the setting 0 again gives the default 4.
            Environment.SetEnvironmentVariable("NORVETRA_COPY_WORKERS", "abc");
            Case(results, "复制并发", "环境变量非法时忽略", CopyCommon.ResolveWorkers(100) == 4);
        }
        finally
        {
            // Clearing the variable and restoring CopyWorkers keeps these cases from changing
            // later behaviour.
            Environment.SetEnvironmentVariable("NORVETRA_COPY_WORKERS", null);
            prefs.CopyWorkers = original;
        }
    }

    // 复制/上架前置自检：模块未就绪识别 + 页面报错整批收敛停止。
    private static void PreflightCases(List<CaseResult> results)
    {
        Case(results, "复制前置自检", "模块未就绪文案（读取）", CopyService.IsModuleUnreadyMessage("商品编辑模块未就绪（等待约 30 秒），请刷新门店会话后重试"));
        Case(results, "复制前置自检", "模块未就绪文案（写入）", CopyService.IsModuleUnreadyMessage("页面商品模块未就绪（校验/保存方法缺失），请刷新门店会话后重试"));
        Case(results, "复制前置自检", "模块缺少读取方法文案", CopyService.IsModuleUnreadyMessage("页面商品模块缺少读取方法，请刷新门店会话后重试"));
        Case(results, "复制前置自检", "普通繁忙不算模块未就绪", !CopyService.IsModuleUnreadyMessage("美团临时繁忙，请稍后重试"));
        // 连续全败才停，有成功就不停。
        Case(results, "复制前置自检", "连续6条失败应停止", CopyService.ShouldAbortForModuleFailures(6, 6, 0));
        Case(results, "复制前置自检", "只有5条失败不停止", !CopyService.ShouldAbortForModuleFailures(5, 5, 0));
        Case(results, "复制前置自检", "有成功过就不停止", !CopyService.ShouldAbortForModuleFailures(6, 6, 1));
        Case(results, "复制前置自检", "混有其它失败不停止", !CopyService.ShouldAbortForModuleFailures(6, 7, 0));
        Case(results, "复制前置自检", "美团登录页识别", MerchantBrowserView.IsLoginUrl("https://e.waimai.meituan.com/new_fe/login_gw#/login"), "");
        Case(results, "复制前置自检", "统一登录页识别", MerchantBrowserView.IsLoginUrl("https://passport.meituan.com/account/unitivelogin"), "");
        Case(results, "复制前置自检", "正常后台页不误判", !MerchantBrowserView.IsLoginUrl("https://shangoue.meituan.com/reuse/sc/product/page/detail/add?wmPoiId=33840020"), "");
        Case(results, "复制前置自检", "空地址不误判", !MerchantBrowserView.IsLoginUrl(""));
        // 标签异常时按目标门店回查商品是否已存在，这里只校验回查脚本的形状。
        string verifyScript = typeof(CopyService).GetField("ProductExistsScript", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as string ?? "";
        Case(results, "复制前置自检", "标签异常按目标门店精确回查",
            verifyScript.Contains("searchListPageNew") && verifyScript.Contains("searchWord: wanted")
            && verifyScript.Contains("trim() !== wanted") && verifyScript.Contains("found: true"));
    }

    private static void FailureCases(List<CaseResult> results)
    {
        // 备份原文件再写入，測完还原，不污染已有清单。
        var backup = CopyCommon.LoadFailures();
        try
        {
            CopyCommon.SaveFailures("美团→饿了么", [new CopyJobItem("1001", "测试商品甲"), new CopyJobItem("1002", "测试商品乙")]);
            var loaded = CopyCommon.LoadFailures();
            Case(results, "失败清单", "写入后能读回来", loaded is { Items.Count: 2 });
            Case(results, "失败清单", "通道与商品名保留", loaded?.Channel == "美团→饿了么" && loaded.Items[0].Name == "测试商品甲");
            CopyCommon.ClearFailures();
            Case(results, "失败清单", "清空后读不到", CopyCommon.LoadFailures() == null);
            // Saving an empty item list must leave nothing to load.
            CopyCommon.SaveFailures("美团→美团", []);
            Case(results, "失败清单", "空清单不落盘", CopyCommon.LoadFailures() == null);
        }
        finally
        {
            CopyCommon.ClearFailures();
            // When there was no list before, the clear leaves none.
            if (backup != null) CopyCommon.SaveFailures(backup.Channel, backup.Items);
        }
    }

    // 用真实平台文案钉死识别结果。
    private static void MessageCases(List<CaseResult> results)
    {
        Case(results, "平台文案识别", "识别「渠道商品已存在」为重复", CrossCopyHelpers.LooksDuplicate("创建失败：渠道商品已存在"));
        Case(results, "平台文案识别", "普通失败不算重复", !CrossCopyHelpers.LooksDuplicate("网络超时，请稍后重试"));
        Case(results, "平台文案识别", "识别资质/类目受限", CrossCopyHelpers.LooksCategoryBlocked("该类目需要补充资质") && CrossCopyHelpers.LooksCategoryBlocked("属性未填写"));
        Case(results, "平台文案识别", "识别重资质类目", CrossCopyHelpers.LooksLicenceHeavy("宠物医疗 / 处方药"));
        Case(results, "平台文案识别", "识别宠物商品标题", CrossCopyHelpers.LooksPetTitle("宠物冻干鸡胸肉 80g") && !CrossCopyHelpers.LooksPetTitle("不锈钢保温杯"));
        // The score against a same-category title must be at least the score against an unrelated
        // one.
        Case(results, "平台文案识别", "关键词打分偏向同品类", CrossCopyHelpers.KeywordScore("猫粮 2kg 全价", "猫全价粮") >= CrossCopyHelpers.KeywordScore("猫粮 2kg 全价", "水杯"));
        Case(results, "平台文案识别", "识别美团标签延迟校验异常", CopyService.IsTargetTagMissingMessage("写入失败：传入的标签均不存在（1）"));
        Case(results, "平台文案识别", "普通错误不算标签异常", !CopyService.IsTargetTagMissingMessage("网络超时，请稍后重试"));
        // The tag-missing message must not be taken as a transient busy error, so it is not
        // retried automatically.
        Case(results, "平台文案识别", "标签异常不再自动重复写入", !CopyCommon.LooksTransientBusy("写入失败：传入的标签均不存在（1）"));
        Case(results, "平台文案识别", "识别美团门店权限/登录异常", CopyService.LooksMeituanStoreAccessError("B端门店访问权限校验失败（401）") && CopyService.LooksMeituanStoreAccessError("门店信息异常,请重新登录（1017）"));
        Case(results, "平台文案识别", "普通繁忙不算门店权限异常", !CopyService.LooksMeituanStoreAccessError("美团临时繁忙，请稍后重试"));
    }

    /// <summary>
    /// 按名称校正门店 ID 时，只接受同名且唯一的目标门店。
    /// 同名候选不止一个时必须拒绝，避免误把别家门店写成新 ID。
    /// </summary>
    private static void MeituanStoreRepairCases(List<CaseResult> results)
    {
        List<(string Id, string Name)> listed =
        [
            ("35254550", "示例小铺")
        ];
        // The stored name carries a parenthesised suffix and the listed name does not, so matching
        // must allow that suffix; the one match's ID is returned.
        var resolved = CopyService.FindSingleMeituanStoreByName("35218884", "示例小铺（宠物用品·猫粮·狗粮）", listed);
        Case(results, "门店ID校正", "旧 ID 可按唯一同名门店校正", resolved?.Id == "35254550");

        // When the ID passed in is already listed under that name, nothing is returned and the
        // store is left unchanged.
        Case(results, "门店ID校正", "当前 ID 已可访问时不改门店",
            CopyService.FindSingleMeituanStoreByName("35254550", "示例小铺", listed) == null);

        var listedWithOldId = new List<(string Id, string Name)>
        {
            ("35218884", "示例小铺(宠物用品·猫粮·狗粮)"),
            ("35254550", "示例小铺")
        };
        // Even with the old ID in the list, the candidates leave it out and only the other store
        // remains.
        var oldIdCandidates = CopyService.FindMeituanStoreCandidatesByName(
            "35218884", "示例小铺(宠物用品·猫粮·狗粮)", listedWithOldId);
        Case(results, "门店ID校正", "旧 ID 仍在账号列表时不跳过校正",
            oldIdCandidates.Count == 1 && oldIdCandidates[0].Id == "35254550");
        Case(results, "门店ID校正", "新旧 ID 同时存在时仍能唯一匹配",
            CopyService.FindSingleMeituanStoreByName(
                "35218884", "示例小铺(宠物用品·猫粮·狗粮)", listedWithOldId)?.Id == "35254550");

        var ambiguous = new List<(string Id, string Name)>
        {
            ("35254550", "示例小铺"),
            ("35254551", "示例小铺(猫粮、狗粮)")
        };
        // Two candidates make the single lookup return null, while the candidate list keeps both
        // for later checking.
        Case(results, "门店ID校正", "同名候选超过一个时不猜门店",
            CopyService.FindSingleMeituanStoreByName(
                "35218884", "示例小铺(宠物用品·猫粮·狗粮)", ambiguous) == null);
        Case(results, "门店ID校正", "同名候选全部保留给接口验证",
            CopyService.FindMeituanStoreCandidatesByName(
                "35218884", "示例小铺(宠物用品·猫粮·狗粮)", ambiguous).Count == 2);

        var mismatchedName = new List<(string Id, string Name)>
        {
            ("35254550", "另一家宠物店")
        };
        // A listed store with a different name is never matched.
        Case(results, "门店ID校正", "名称不一致时不改门店",
            CopyService.FindSingleMeituanStoreByName("35218884", "示例小铺", mismatchedName) == null);
    }

    // 字段解析：平台 JSON 的字段容错读取（候选字段名依次尝试，类型宽容）。
    private static void ParseCases(List<CaseResult> results)
    {
        // One document covers every case: an empty string, numbers, a float with a trailing zero,
        // a bool, a null, a numeric string, a nested price, empty and filled arrays, and a mixed
        // image list.
        using var doc = JsonDocument.Parse(
            "{\"name\":\"\",\"title\":\"猫粮 2kg\",\"id\":1500,\"weight\":15.0,\"onSale\":true,\"none\":null,"
            + "\"stock\":\"12\",\"price\":{\"value\":0,\"amount\":\"9.90\"},\"oldPrice\":0,\"list\":[],\"skus\":[{\"id\":1}],"
            + "\"pics\":[{\"url\":\"https://img.example.com/a.jpg\"},\"https://img.example.com/a.jpg\",\"short\",\"https://img.example.com/b.jpg\"]}");
        var root = doc.RootElement;
        // An empty string counts as missing, so the next name supplies the value; a number is not
        // read as text.
        Case(results, "字段解析", "文本字段按候选名依次取、空串算缺失",
            CrossCopyHelpers.Text(root, "name", "title") == "猫粮 2kg" && CrossCopyHelpers.Text(root, "id") == "");
        // RawText keeps a number's text as written, so 15.0 stays 15.0; the null field is skipped
        // and title is used.
        Case(results, "字段解析", "原样文本：数字保留原文、布尔转文本、null 跳过",
            CrossCopyHelpers.RawText(root, "id") == "1500" && CrossCopyHelpers.RawText(root, "weight") == "15.0"
            && CrossCopyHelpers.RawText(root, "onSale") == "true" && CrossCopyHelpers.RawText(root, "none", "title") == "猫粮 2kg");
        // A numeric string such as "12" is read as 12; a missing field gives 0.
        Case(results, "字段解析", "数字字段认数字与数字文本、缺失为 0",
            CrossCopyHelpers.Number(root, "id") == 1500 && CrossCopyHelpers.Number(root, "stock") == 12
            && CrossCopyHelpers.Number(root, "missing") == 0);
        // oldPrice is a bare 0, which counts as missing; price wraps its value one level down,
        // where value 0 is skipped and amount is read.
        Case(results, "字段解析", "包了一层的价格往里取、0 算缺失",
            CrossCopyHelpers.NumberDeep(root, "oldPrice", "price") == 9.9);
        // The object's url and the next bare string are the same address, so one copy is kept;
        // "short" is dropped.
        Case(results, "字段解析", "图片：对象取 url、去重、过短的丢掉",
            CrossCopyHelpers.Images(root, "pics").SequenceEqual(new[] { "https://img.example.com/a.jpg", "https://img.example.com/b.jpg" }));
        // The empty list is skipped and skus, with one element, is returned; title is a string,
        // not an array, so list then title gives null.
        Case(results, "字段解析", "数组字段跳过空数组、取第一个有内容的",
            CrossCopyHelpers.FirstArray(root, "list", "skus") is { } skus && skus.GetArrayLength() == 1
            && CrossCopyHelpers.FirstArray(root, "list", "title") == null);
    }
}

/*
 * Runs the program's account, store-session, smoke and update code against the local cloud server
 * that the cloud collection fixture starts, plus offline checks of session sealing and store
 * fingerprints. The three classes in that collection share one fixture and run one after another,
 * since the fixture sets the API endpoint for the whole process and both update tests rewrite the
 * same version.json. The fixture reads the SMS codes the server prints and opens accounts on
 * request, through CodeFor and Activate.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Norvetra.Tests;

[Collection("cloud")]
public class AccountTests(CloudStandIn cloud)
{
    [Fact]
    public async Task RegisterLoginValidateManageDevicesAndLogout()
    {
        var accounts = new AccountService(new OpenSslApiClient());
        var phone = CloudStandIn.NewPhone();
        Assert.True((await accounts.SendCodeAsync(phone, "register")).Success);
        var registered = await accounts.RegisterAsync(phone, cloud.CodeFor(phone, "register"), "secret-pass-1");
        Assert.True(registered.Success, registered.Error);
        // a new account waits for an administrator
        var early = await accounts.LoginAsync(phone, "secret-pass-1");
        Assert.False(early.Success);
        Assert.Contains("开通", early.Error);
        cloud.Activate(phone);
        var wrong = await accounts.LoginAsync(phone, "not-the-password");
        Assert.False(wrong.Success);
        Assert.Contains("密码", wrong.Error);
        // This login uses another device id, so the account holds two devices, matching its limit
        // of 2.
        var elsewhere = await CloudStandIn.LoginElsewhereAsync(phone, "secret-pass-1");

        var login = await accounts.LoginAsync(phone, "secret-pass-1");
        Assert.True(login.Success, login.Error);
        var token = login.Token!;
        Assert.True((await accounts.ValidateSessionAsync(token)).Valid);
        var info = await accounts.GetAccountInfoAsync(token);
        Assert.True(info.Success, info.Error);
        Assert.Equal(DateTimeKind.Utc, info.ExpiresAt!.Value.Kind);
        // Activate opens the account for 365 days, and 360 to 365 leaves room for how the days are
        // counted.
        Assert.InRange(info.DaysLeft, 360, 365);
        Assert.Equal(2, info.LoginLimit);

        var devices = await accounts.GetDevicesAsync(token);
        Assert.True(devices.Success, devices.Error);
        Assert.Equal(2, devices.Items.Count);
        // The device this client logged in from is the one marked Current and carries ThisDevice
        // as its name.
        Assert.Equal(AccountService.ThisDevice, Assert.Single(devices.Items, item => item.Current).DeviceName);
        var other = Assert.Single(devices.Items, item => !item.Current);
        var (ok, message) = await accounts.KickDeviceAsync(token, other.Id);
        Assert.True(ok, message);
        // The kicked device's token now validates as one that must log out, with a reason given.
        var kicked = await accounts.ValidateSessionAsync(elsewhere);
        Assert.True(kicked.ShouldLogout);
        Assert.False(string.IsNullOrEmpty(kicked.Error));
        // Only this device remains after the kick.
        Assert.Single((await accounts.GetDevicesAsync(token)).Items);

        await accounts.LogoutAsync(token);
        // After logout the token is invalid and flagged for logout, and account info is refused
        // with it.
        var after = await accounts.ValidateSessionAsync(token);
        Assert.False(after.Valid);
        Assert.True(after.ShouldLogout);
        Assert.False((await accounts.GetAccountInfoAsync(token)).Success);
    }
}

[Collection("cloud")]
public class StoreCloudTests(CloudStandIn cloud)
{
    [Fact]
    public async Task CloudRoundTripSmokePassesAgainstTheStandIn()
    {
        // The smoke run takes its account token from this variable.
        Environment.SetEnvironmentVariable("NORVETRA_SMOKE_TOKEN", await cloud.NewAccountTokenAsync());
        var report = Path.Combine(TestData.Root, "cloud-round-trip.txt");
        var failed = await CloudSyncRoundTripSmoke.RunAsync(report);
        // The report text is the failure message, so a failing run shows its own log.
        Assert.True(failed == 0, File.ReadAllText(report));
    }

    [Fact]
    public async Task SealedLoginStateIsKeptInTheAccountAndOpensAgain()
    {
        var token = await cloud.NewAccountTokenAsync();
        var sessions = new StoreSessionCloud(new OpenSslApiClient());
        var store = new Store(1, "登录态门店", "888", "美团", "", "", "", "", "", "", "", "", null, false);
        // DeriveKey gives the same key for the same phone and password, so this key opens the
        // downloaded text below.
        var key = StoreSessionSync.DeriveKey("13900000000", "secret-pass-1");
        var json = JsonSerializer.Serialize(new StoreSessionPayload([new("token", "abc", ".meituan.com", "/", null, true, true, "Lax")]));
        var sealedText = StoreSessionSync.Encrypt(key, json);

        Assert.True(await sessions.UploadAsync(token, store, sealedText));
        var (ok, items) = await sessions.TryListAsync(token);
        Assert.True(ok);
        var info = Assert.Single(items);
        // The listing key joins the store's platform field and store id, the name is the store
        // name, and the size is the sealed text's length.
        Assert.Equal(("美团:888", "登录态门店", sealedText.Length), (info.Key, info.Name, info.Size));
        Assert.Equal(json, StoreSessionSync.Decrypt(key, (await sessions.DownloadAsync(token, info.Key))!));
        // An unknown key downloads as null rather than throwing.
        Assert.Null(await sessions.DownloadAsync(token, "美团:999"));
        // A bad token makes the listing report failure through ok.
        Assert.False((await sessions.TryListAsync("no-such-token")).ok);
    }

    [Fact]
    public void FingerprintIgnoresSequenceAndRefreshTimeButSeesANoteEdit()
    {
        var store = new Store(1, "同名门店", "10001", "美团", "绵阳市", "0", "0", "营业中", "已授权", "默认", "李华", "2026-10-07 09:30", null, false);
        var original = CloudSyncPlanner.Fingerprint([store]);
        // Sequence and LastRefreshed are left out of the fingerprint, so changing them keeps it
        // equal, while the note is part of it.
        Assert.Equal(original, CloudSyncPlanner.Fingerprint([store with { Sequence = 99, LastRefreshed = DateTime.Now }]));
        Assert.NotEqual(original, CloudSyncPlanner.Fingerprint([store with { Note = "陈晨" }]));
    }
}

[Collection("cloud")]
public class UpdateCheckTests(CloudStandIn cloud)
{
    /// <summary>
    /// Puts the package and a version.json describing it into the folder the cloud server serves
    /// updates from, with a download URL built from the server's endpoint.
    /// </summary>
    private UpdateInfo Publish(string version, byte[] package, string sha256)
    {
        var file = $"Norvetra-{version}.zip";
        File.WriteAllBytes(Path.Combine(cloud.UpdatesFolder, file), package);
        var info = new UpdateInfo(version, cloud.Endpoint + "/updates/" + file, sha256, "修复若干问题", false);
        File.WriteAllText(Path.Combine(cloud.UpdatesFolder, "version.json"), JsonSerializer.Serialize(info));
        return info;
    }

    [Fact]
    public async Task NewerVersionIsFoundDownloadedAndHashChecked()
    {
        var package = RandomNumberGenerator.GetBytes(4096);
        // The published hash is the package's real SHA-256, so the pre-download passes its check.
        Publish("9.0.1", package, Convert.ToHexString(SHA256.HashData(package)));
        var updates = new UpdateService(new OpenSslApiClient());

        var found = await updates.CheckAsync();
        Assert.NotNull(found);
        Assert.Equal("9.0.1", found.Version);
        Assert.True(await updates.PreDownloadAsync(found));
        Assert.True(UpdateService.HasPreDownload(found.Version, found.Sha256));
        // The pre-downloaded file holds exactly the published bytes.
        Assert.Equal(package, File.ReadAllBytes(UpdateService.PreDownloadPath(found.Version)));
    }

    [Fact]
    public async Task PackageWithAWrongHashIsRefused()
    {
        // Sixty-four A's have the shape of a SHA-256 hex digest but do not match the random
        // package.
        Publish("9.0.2", RandomNumberGenerator.GetBytes(4096), new string('A', 64));
        var updates = new UpdateService(new OpenSslApiClient());

        var found = (await updates.CheckAsync())!;
        Assert.False(await updates.PreDownloadAsync(found));
        // A refused download leaves no file behind, and a full install from the same info throws.
        Assert.False(File.Exists(UpdateService.PreDownloadPath(found.Version)));
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndInstallAsync(found, _ => { }));
    }

    [Fact]
    public async Task FailedAgentDownloadReportsItsReasonAndLeavesNoFile()
    {
        var destination = Path.Combine(TestData.Root, "missing.zip");
        // No package of that name was published, so the server answers 404 and the download throws
        // with that status in its message.
        var error = await Assert.ThrowsAsync<IOException>(() => new OpenSslApiClient().DownloadAsync(cloud.Endpoint + "/updates/missing.zip", destination));
        Assert.Contains("HTTP 404", error.Message);
        Assert.False(File.Exists(destination));
    }
}

public class StoreSessionSyncTests
{
    [Fact]
    public void SealedStateOpensOnlyWithTheSameAccountsKey()
    {
        // Deriving twice from the same phone and password gives the same key.
        var key = StoreSessionSync.DeriveKey("13900000000", "secret-pass");
        Assert.Equal(key, StoreSessionSync.DeriveKey("13900000000", "secret-pass"));
        var json = "{\"Cookies\":[]}";
        var sealedText = StoreSessionSync.Encrypt(key, json);
        // A key from another password cannot open the sealed text, and text that is not valid
        // base64 also gives null instead of throwing.
        Assert.Null(StoreSessionSync.Decrypt(StoreSessionSync.DeriveKey("13900000000", "other"), sealedText));
        Assert.Null(StoreSessionSync.Decrypt(key, "not-base64-###"));
    }
}

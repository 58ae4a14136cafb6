/*
 * Checks a server for a newer version, gets the update as a patch or a full zip, checks its
 * SHA-256 and extracts it into a fresh temp folder. The copy itself is done by a generated
 * PowerShell script that runs once this process exits. DownloadAndInstallAsync tries
 * TryInstallPatchAsync first and only falls back to the full package when that returns false.
 * PreDownloadAsync fills a shared prefetch folder in the background, and the install path picks
 * those files up by version number. The script writes last-update.json, which ConsumeInstallResult
 * reads and deletes at the next start. Progress callbacks receive -1 to mean "indeterminate".
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Reflection;

namespace Norvetra;

public sealed class UpdateService
{
    /// <summary>
    /// Used to fetch version.json and as the second-chance downloader when the streamed HttpClient
    /// download fails.
    /// </summary>
    private readonly OpenSslApiClient client;
    /// <summary>
    /// Patch archives carry this list of relative paths. TakePruneManifest moves it out of the
    /// extracted folder so it is not copied into the install folder.
    /// </summary>
    private const string PruneManifestName = "_manifest.txt";

    public UpdateService(OpenSslApiClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Returns the info only when the remote version is strictly greater. The comparison is on
    /// Version objects, not strings, so remote "1.2.10" beats a local 1.2.9. An assembly without a
    /// version counts as 1.0.0.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        var info = await GetLatestAsync();
        if (info is null || !Version.TryParse(info.Version, out var remote)) return null;
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        return remote > current ? info : null;
    }

    public async Task<UpdateInfo?> GetLatestAsync()
    {
        // The t query value changes every second, so each call requests a different URL. The
        // response is an envelope with a "success" flag and a "body" string that itself holds the
        // UpdateInfo JSON, so it is parsed twice. A missing property makes GetProperty throw.
        using var document = JsonDocument.Parse(await client.GetAsync($"/updates/version.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"));
        if (!document.RootElement.GetProperty("success").GetBoolean()) return null;
        var info = JsonSerializer.Deserialize<UpdateInfo>(
            document.RootElement.GetProperty("body").GetString() ?? "",
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // An info whose Version does not parse is treated as "no update", the same as
        // success=false.
        if (info is null || !Version.TryParse(info.Version, out _)) return null;
        return info;
    }

    public async Task DownloadAndInstallAsync(UpdateInfo info, Action<string> progress, Action<double>? percent = null)
    {
        // A new GUID folder per call keeps leftovers from earlier attempts from mixing with this
        // run's package or extracted files.
        var updateRoot = Path.Combine(Path.GetTempPath(), "NorvetraUpdate", Guid.NewGuid().ToString("N"));
        var packagePath = Path.Combine(updateRoot, "update.zip");
        var extractedPath = Path.Combine(updateRoot, "files");
        Directory.CreateDirectory(updateRoot);
        // When the patch route succeeds, the installer script has already been started, so nothing
        // else runs. On false, extractedPath has been deleted again and the full package flow
        // starts clean.
        if (await TryInstallPatchAsync(info, updateRoot, extractedPath, progress, percent)) return;
        if (TryUsePreDownloaded(info, packagePath))
        {
            progress("已使用后台预下载好的更新包，正在校验……");
            percent?.Invoke(60);
        }
        else
        {
            progress("正在下载新版本，请稍候……");
            percent?.Invoke(-1);
            // Maps download progress 0–100 onto 0–80 and passes -1 through as indeterminate, for
            // example 50 becomes 40.
            await DownloadWithProgressAsync(info.DownloadUrl, packagePath, progress, value => percent?.Invoke(value < 0 ? -1 : Math.Min(value * 0.8, 80)));
        }
        progress("正在验证更新包……");
        percent?.Invoke(85);
        await using var packageStream = File.OpenRead(packagePath);
        // This check covers both sources: the prefetched copy is not hashed when it is taken, so a
        // stale or damaged prefetch file fails here. Convert.ToHexString produces upper case,
        // hence the case-insensitive compare.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(packageStream)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包校验失败，已停止安装。");
        progress("正在解压更新文件……");
        // Maps extraction progress 0–100 onto 85–100, for example 40 becomes 91.
        ExtractWithProgress(packagePath, extractedPath, progress, value => percent?.Invoke(85 + Math.Min(value * 0.15, 15)));
        // For a full package, the list of every extracted file becomes the keep-list, so the
        // script can delete installed files the new version no longer ships.
        var prune = WriteFolderManifest(extractedPath, updateRoot);
        await LaunchInstallerAsync(updateRoot, extractedPath, info.Version, progress, percent, prune);
    }

    private async Task LaunchInstallerAsync(string updateRoot, string extractedPath, string version, Action<string> progress, Action<double>? percent, string? pruneList = null)
    {
        progress("正在准备安装……");
        percent?.Invoke(100);
        // Throws IOException before any script is written when the drive lacks room for backup
        // plus new files. The update then stops without touching the install.
        EnsureEnoughDiskSpace(extractedPath);
        // The trailing separator is trimmed so the script's
        // Substring($Target.Length).TrimStart('\') yields paths that match the manifest entries.
        // It also keeps a quoted argument from ending in "\", which would escape the closing
        // quote.
        var appFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var scriptPath = Path.Combine(updateRoot, "install-update.ps1");
        // The script runs after this process exits. It waits for the PID, backs up the target,
        // copies with retries, prunes files not in the list, checks the installed Norvetra.dll
        // ProductVersion against the expected version, and rolls back from the backup when any
        // step fails. It then writes last-update.json and restarts the app whatever the outcome.
        var script = """
param([int]$ProcessId,[string]$Source,[string]$Target,[string]$ExpectedVersion,[string]$PruneList)
$ErrorActionPreference = 'Continue'
$log = Join-Path $env:TEMP ('norvetra-install-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.log')
$statusFile = Join-Path $env:LOCALAPPDATA 'Norvetra\Data\last-update.json'
function Write-Log($message) { Add-Content -Path $log -Value ((Get-Date -Format 'HH:mm:ss.fff') + ' ' + $message) -ErrorAction SilentlyContinue }
function Write-Status($ok, $rolledBack, $message) {
    try {
        $dir = Split-Path $statusFile -Parent
        if (-not (Test-Path $dir)) { New-Item -ItemType Directory -Path $dir -Force | Out-Null }
        $payload = [ordered]@{ version = $ExpectedVersion; ok = [bool]$ok; rolledBack = [bool]$rolledBack; at = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'); message = $message; log = $log }
        (($payload | ConvertTo-Json -Compress) + "`n") | Set-Content -Path $statusFile -Encoding UTF8
    } catch { Write-Log ('status write failed: ' + $_.Exception.Message) }
}
$backup = Join-Path $env:TEMP ('norvetra-backup-' + (Get-Date -Format 'yyyyMMdd-HHmmss'))
$ok = $false
$rolledBack = $false
$message = ''
try {
    Write-Log ("wait for pid " + $ProcessId)
    Wait-Process -Id $ProcessId -ErrorAction SilentlyContinue
    Start-Sleep -Milliseconds 700
    $need = 0
    try { $need = (Get-ChildItem -Path $Target -Recurse -File -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum } catch { $need = 0 }
    $free = -1
    try { $free = (New-Object System.IO.DriveInfo([System.IO.Path]::GetPathRoot($Target))).AvailableFreeSpace } catch { $free = -1 }
    Write-Log ("space check: need ~" + [math]::Round($need / 1MB) + " MB, free " + [math]::Round($free / 1MB) + " MB")
    if ($free -ge 0 -and $free -lt ($need + 64MB)) {
        Write-Log 'disk space low: skip backup and install in place'
        $message = 'disk-low'
    } else {
        try { Copy-Item -Path $Target -Destination $backup -Recurse -Force -ErrorAction Stop; Write-Log ("backup ok: " + $backup) }
        catch { Write-Log ("backup failed (continue): " + $_.Exception.Message) }
    }
    for ($attempt = 1; $attempt -le 20; $attempt++) {
        try { Copy-Item -Path (Join-Path $Source '*') -Destination $Target -Recurse -Force -ErrorAction Stop; $ok = $true; break }
        catch { Write-Log ("copy attempt " + $attempt + " failed: " + $_.Exception.Message); Start-Sleep -Milliseconds 600 }
    }
    Write-Log ("copy result: " + $ok)
    if ($ok) {
        $keep = @{}
        if ($PruneList -and (Test-Path -LiteralPath $PruneList)) {
            Get-Content -LiteralPath $PruneList | ForEach-Object { $rel = $_.Trim(); if ($rel) { $keep[$rel] = $true } }
            Write-Log ("prune list: keep " + $keep.Count + " files")
        }
        if ($keep.Count -lt 20 -or -not $keep.ContainsKey('Norvetra.exe') -or -not $keep.ContainsKey('Norvetra.dll')) {
            Write-Log ("skip prune: manifest missing or incomplete (" + $keep.Count + " entries)")
            $keep = @{}
        }
        Get-ChildItem -Path $Target -Recurse -File | ForEach-Object {
            $rel = $_.FullName.Substring($Target.Length).TrimStart('\')
            if ($keep.Count -eq 0 -or $keep.ContainsKey($rel)) { return }
            if ($_.Name -like '*.log' -or $_.Name -like '*.bak*' -or $_.Name -like '*.tmp' -or $_.Name -like 'state.dat*') { return }
            try { Remove-Item -LiteralPath $_.FullName -Force -ErrorAction Stop; Write-Log ('pruned: ' + $rel) } catch { Write-Log ('prune failed: ' + $rel + ' - ' + $_.Exception.Message) }
        }
    }
    if ($ok -and $ExpectedVersion) {
        $installed = ''
        try { $installed = (Get-Item (Join-Path $Target 'Norvetra.dll')).VersionInfo.ProductVersion } catch { $installed = '' }
        Write-Log ("installed version: " + $installed + " expected: " + $ExpectedVersion)
        if ($installed -ne $ExpectedVersion) { Write-Log 'version mismatch -> rollback'; $ok = $false; $message = 'version-mismatch' }
    }
} catch { Write-Log ("install failed: " + $_.Exception.Message); $ok = $false }
if (-not $ok -and (Test-Path $backup)) {
    try {
        Write-Log 'rolling back'
        Copy-Item -Path (Join-Path $backup '*') -Destination $Target -Recurse -Force -ErrorAction Stop
        $rolledBack = $true
        Write-Log 'rollback done'
    } catch { Write-Log ("rollback failed: " + $_.Exception.Message) }
}
if ($ok -and (Test-Path $backup)) { Remove-Item $backup -Recurse -Force -ErrorAction SilentlyContinue }
Write-Status $ok $rolledBack $message
try { Start-Process -FilePath (Join-Path $Target 'Norvetra.exe') -WorkingDirectory $Target } catch { Write-Log ('restart failed: ' + $_.Exception.Message) }
""";
        // Written as UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(false));
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // PruneList is passed only when a list exists. The script skips pruning when the list has
        // fewer than 20 entries or lacks Norvetra.exe or Norvetra.dll, so a small patch manifest
        // cannot delete most of the install.
        startInfo.Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\" -ProcessId {Environment.ProcessId} -Source \"{extractedPath}\" -Target \"{appFolder}\" -ExpectedVersion \"{version}\"" + (string.IsNullOrWhiteSpace(pruneList) ? "" : " -PruneList \"" + pruneList + "\"");
        try
        {
            // Once the process has started, the method returns. The script blocks on this
            // process's PID, so files are only copied after the app exits.
            var process = Process.Start(startInfo);
            if (process is null) throw new InvalidOperationException("无法启动 powershell.exe");
            AppLog.Write("安装脚本已启动：" + scriptPath);
        }
        catch (Exception first)
        {
            AppLog.Write("启动安装脚本失败，改用 pwsh 重试", first);
            // The same arguments are retried with pwsh.exe. If that also fails, the IOException
            // names extractedPath so the files can be copied by hand.
            startInfo.FileName = "pwsh.exe";
            try
            {
                var process = Process.Start(startInfo);
                if (process is null) throw new InvalidOperationException("无法启动 pwsh.exe");
            }
            catch (Exception second)
            {
                throw new IOException("无法启动安装脚本（系统的 powershell.exe / pwsh.exe 都不可用，或被执行策略拦截）。可以手动把更新文件复制到安装目录：" + extractedPath, second);
            }
        }
    }

    /// <summary>
    /// Lists every extracted file as a path relative to extractedPath, sorted ordinally, one per
    /// line in UTF-8 without BOM. Returns null on an empty folder or on any error, and then no
    /// -PruneList argument is passed and nothing is pruned.
    /// </summary>
    private static string? WriteFolderManifest(string extractedPath, string updateRoot)
    {
        try
        {
            var rels = Directory.EnumerateFiles(extractedPath, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(extractedPath, file))
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
            if (rels.Count == 0) return null;
            var path = Path.Combine(updateRoot, "prune-list.txt");
            File.WriteAllLines(path, rels, new UTF8Encoding(false));
            return path;
        }
        catch (Exception exception)
        {
            AppLog.WriteDebug("生成安装文件清单失败：" + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Moves the archive's own keep-list to updateRoot, overwriting any earlier one. Returns null
    /// when the patch has none or the move fails, and the patch then installs without pruning.
    /// </summary>
    private static string? TakePruneManifest(string extractedPath, string updateRoot)
    {
        try
        {
            var source = Path.Combine(extractedPath, PruneManifestName);
            if (!File.Exists(source)) return null;
            var target = Path.Combine(updateRoot, "prune-list.txt");
            // Taking the file out of extractedPath keeps the script's Copy-Item of Source\* from
            // placing it in the install folder.
            File.Move(source, target, true);
            return target;
        }
        catch (Exception exception)
        {
            AppLog.WriteDebug("读取增量包文件清单失败：" + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// The need is estimated as current install size plus extracted size plus 64 MiB. For example,
    /// 200 MB installed + 150 MB extracted gives about 414 MB.
    /// </summary>
    private static void EnsureEnoughDiskSpace(string extractedPath)
    {
        try
        {
            var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // 64L keeps the margin in long arithmetic so the sum cannot overflow int.
            long need = FolderBytes(target) + FolderBytes(extractedPath) + 64L * 1024 * 1024;
            var root = Path.GetPathRoot(Path.GetFullPath(target));
            // Without a root or a ready drive there is nothing to measure, so the check passes
            // silently.
            if (string.IsNullOrWhiteSpace(root)) return;
            var drive = new DriveInfo(root);
            if (!drive.IsReady) return;
            AppLog.Write($"更新前空间检查：需要约 {need / 1048576.0:0} MB，{root} 可用 {drive.AvailableFreeSpace / 1048576.0:0} MB");
            if (drive.AvailableFreeSpace < need)
                throw new IOException($"磁盘空间不足：这次更新临时需要约 {need / 1048576.0:0} MB（备份旧版本 + 解压新文件），{root} 只剩 {drive.AvailableFreeSpace / 1048576.0:0} MB。请清理磁盘后再更新。");
        }
        catch (IOException)
        {
            throw;
        }
        catch (Exception exception)
        {
            AppLog.WriteDebug("空间检查跳过：" + exception.Message);
        }
    }

    /// <summary>
    /// Sums file sizes recursively. Unreadable files count as 0 bytes, and a missing folder or
    /// failed enumeration gives 0.
    /// </summary>
    private static long FolderBytes(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(file).Length; } catch { }
            }
            return total;
        }
        catch { return 0; }
    }

    // 安装脚本回写的结果文件：记录这次更新到底有没有装成功、装上的版本是什么、有没有自动回滚。
    // 读完就删掉，不影响下一次启动。
    public static string? ConsumeInstallResult()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "Data", "last-update.json");
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            // The file is deleted before parsing, so a malformed result is reported at most once,
            // and a parse failure just yields null.
            try { File.Delete(path); } catch { }
            using var json = JsonDocument.Parse(text);
            var root = json.RootElement;
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            var rolledBack = root.TryGetProperty("rolledBack", out var rv) && rv.ValueKind == JsonValueKind.True;
            var logPath = root.TryGetProperty("log", out var lg) ? lg.GetString() ?? "" : "";
            // Formatted as major.minor.build to match the version strings shown to the user.
            var currentApp = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
            // Three outcomes: success without rollback, an automatic rollback, or anything else.
            // The last includes failures where no backup existed, such as the script's disk-low
            // path.
            if (ok && !rolledBack) return "已更新到最新版本 v" + version + "，请点击「登录」。";
            if (rolledBack) return "上次更新没有装成功，美宝已经自动恢复到原来的版本 v" + currentApp + "。" + Environment.NewLine + "可以稍后在「设置 → 立即检查更新」里重试；安装日志：" + logPath;
            return "上次更新可能没完成（当前版本 v" + currentApp + "），建议在「设置 → 立即检查更新」里重试；安装日志：" + logPath;
        }
        catch (Exception exception)
        {
            AppLog.WriteDebug("更新结果读取失败：" + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Picks the first patch whose From equals the current version text, ignoring case, and that
    /// has a URL. Null entries are skipped, and null is returned when nothing matches or the list
    /// is missing.
    /// </summary>
    public static UpdatePatch? PickPatch(UpdateInfo info, string currentVersionText)
    {
        var patches = info.Patches;
        if (patches is null) return null;
        return patches.FirstOrDefault(item => item is not null
            && string.Equals(item.From, currentVersionText, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(item.Url));
    }

    // 增量更新：只下载有变化的文件，体积小、速度快。
    // 安装过程中的任何异常，都回落到下面的完整更新流程。
    private async Task<bool> TryInstallPatchAsync(UpdateInfo info, string updateRoot, string extractedPath, Action<string> progress, Action<double>? percent)
    {
        if (info.Patches is null || info.Patches.Count == 0) return false;
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        // Build is -1 when the assembly version has only two parts, so it is clamped. For example,
        // Version(2,5) becomes "2.5.0", the form PickPatch compares against From.
        var currentText = $"{current.Major}.{current.Minor}.{Math.Max(current.Build, 0)}";
        var patch = PickPatch(info, currentText);
        // A patch without a hash is never used, because nothing could verify it.
        if (patch is null || string.IsNullOrWhiteSpace(patch.Sha256)) return false;
        var patchPath = Path.Combine(updateRoot, "patch.zip");
        try
        {
            // A prefetched patch is used only if its hash matches this patch. It is copied, so the
            // prefetch file stays in place for a later attempt.
            if (HasPreDownloadPatch(info.Version, patch.Sha256))
            {
                progress("已使用后台预下载好的增量更新包，正在校验……");
                percent?.Invoke(60);
                File.Copy(PreDownloadPatchPath(info.Version), patchPath, true);
            }
            else
            {
                progress($"正在下载增量更新包（v{currentText} → v{info.Version}，只下载有变化的文件）……");
                percent?.Invoke(-1);
                await DownloadWithProgressAsync(patch.Url, patchPath, progress, value => percent?.Invoke(value < 0 ? -1 : Math.Min(value * 0.8, 80)));
            }
            progress("正在校验增量更新包……");
            percent?.Invoke(85);
            await using (var patchStream = File.OpenRead(patchPath))
            {
                if (!Convert.ToHexString(await SHA256.HashDataAsync(patchStream)).Equals(patch.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("增量更新包校验失败。");
            }
            progress("正在解压增量文件……");
            ExtractWithProgress(patchPath, extractedPath, progress, value => percent?.Invoke(85 + Math.Min(value * 0.15, 15)));
            // An archive that yields no files throws, which sends control to the catch and on to
            // the full package.
            if (!Directory.EnumerateFiles(extractedPath, "*", SearchOption.AllDirectories).Any())
                throw new InvalidDataException("增量更新包里没有文件。");
            // The patch's own keep-list is used, not a listing of extractedPath, because that
            // folder holds only changed files. A listing of it would mark every unchanged file for
            // deletion.
            var prune = TakePruneManifest(extractedPath, updateRoot);
            await LaunchInstallerAsync(updateRoot, extractedPath, info.Version, progress, percent, prune);
            AppLog.Write($"增量更新：v{currentText} → v{info.Version}，只下载并安装了有变化的文件");
            return true;
        }
        catch (Exception exception)
        {
            // Every failure here, including a hash mismatch or a failure to start the script, is
            // logged and turned into false.
            AppLog.Write($"增量更新不可用（v{currentText} → v{info.Version}），改用完整更新包", exception);
            try { if (File.Exists(patchPath)) File.Delete(patchPath); } catch (Exception cleanup) { AppLog.WriteDebug("清理增量包失败：" + cleanup.Message); }
            // DownloadAndInstallAsync reuses extractedPath for the full package, so the folder is
            // removed to keep patch files from mixing with the full extraction.
            try { if (Directory.Exists(extractedPath)) Directory.Delete(extractedPath, true); } catch (Exception cleanup) { AppLog.WriteDebug("清理增量目录失败：" + cleanup.Message); }
            return false;
        }
    }

    // 更新包后台预下载：点「立即更新」时如果本地已经有校验通过的安装包，直接用，省去下载等待
    public static string PreDownloadFolder => Path.Combine(Path.GetTempPath(), "NorvetraUpdate", "prefetch");

    public static string PreDownloadPatchPath(string version)
    {
        return Path.Combine(PreDownloadFolder, "Norvetra-" + version + "-patch.zip");
    }

    /// <summary>
    /// Rehashes the whole file on each call. Returns false when no hash is known, even if the file
    /// exists.
    /// </summary>
    public static bool HasPreDownloadPatch(string version, string? sha256)
    {
        var path = PreDownloadPatchPath(version);
        return File.Exists(path) && !string.IsNullOrWhiteSpace(sha256) && HashOf(path).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static string PreDownloadPath(string version)
    {
        return Path.Combine(PreDownloadFolder, "Norvetra-" + version + ".zip");
    }

    /// <summary>
    /// Same check as HasPreDownloadPatch, but for the full package file name.
    /// </summary>
    public static bool HasPreDownload(string version, string? sha256)
    {
        var path = PreDownloadPath(version);
        return File.Exists(path) && !string.IsNullOrWhiteSpace(sha256) && HashOf(path).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    // 有增量包就先下增量包：它只含有变化的文件，后台下载更快；下载校验失败才退回完整包
    public async Task<bool> PreDownloadAsync(UpdateInfo info, Action<string>? log = null)
    {
        try
        {
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            var currentText = $"{current.Major}.{current.Minor}.{Math.Max(current.Build, 0)}";
            var patch = PickPatch(info, currentText);
            if (patch is not null && !string.IsNullOrWhiteSpace(patch.Sha256))
            {
                // A verified patch is enough, so the full package is not prefetched in that case.
                if (HasPreDownloadPatch(info.Version, patch.Sha256)) { log?.Invoke("v" + info.Version + " 增量更新包已预下载好"); return true; }
                Directory.CreateDirectory(PreDownloadFolder);
                var patchTarget = PreDownloadPatchPath(info.Version);
                // An existing final file reaching this point failed the hash check above, so it is
                // removed. The .part file is left alone so the download can resume from it.
                try { if (File.Exists(patchTarget)) File.Delete(patchTarget); } catch { }
                log?.Invoke("正在后台预下载 v" + info.Version + " 增量更新包…");
                // If the patch download or its verification fails, control falls through to
                // prefetching the full package.
                if (await DownloadWithResumeAsync(patch.Url, patchTarget, patch.Sha256, log))
                {
                    log?.Invoke("v" + info.Version + " 增量更新包已预下载完成，点更新会快很多");
                    return true;
                }
            }
            // Without a URL and a hash for the full package, nothing can be prefetched or
            // verified.
            if (string.IsNullOrWhiteSpace(info.DownloadUrl) || string.IsNullOrWhiteSpace(info.Sha256)) return false;
            if (HasPreDownload(info.Version, info.Sha256)) { log?.Invoke("v" + info.Version + " 更新包已预下载好"); return true; }
            Directory.CreateDirectory(PreDownloadFolder);
            var target = PreDownloadPath(info.Version);
            try { if (File.Exists(target)) File.Delete(target); } catch { }
            log?.Invoke("正在后台预下载 v" + info.Version + " 更新包…");
            var ok = await DownloadWithResumeAsync(info.DownloadUrl, target, info.Sha256, log);
            log?.Invoke(ok ? "v" + info.Version + " 更新包已预下载完成，点更新会快很多" : "预下载没完成，更新时仍会自动下载");
            return ok;
        }
        catch (Exception exception)
        {
            AppLog.WriteDebug("预下载更新包失败：" + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns upper-case hex, or an empty string when the file cannot be read. Callers have
    /// already ruled out a blank expected hash, so an empty result never matches.
    /// </summary>
    private static string HashOf(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only checks that the file exists. The hash check after the copy in DownloadAndInstallAsync
    /// decides whether the file is actually used.
    /// </summary>
    private bool TryUsePreDownloaded(UpdateInfo info, string packagePath)
    {
        try
        {
            var source = PreDownloadPath(info.Version);
            if (!File.Exists(source)) return false;
            File.Copy(source, packagePath, true);
            AppLog.Write("更新：直接使用预下载好的 v" + info.Version + " 安装包");
            return true;
        }
        catch (Exception exception)
        {
            AppLog.WriteDebug("使用预下载包失败：" + exception.Message);
            return false;
        }
    }

    private static async Task<bool> DownloadWithResumeAsync(string url, string destination, string expectedSha, Action<string>? log)
    {
        // Data goes to a .part file and is renamed to the destination only after its hash matches.
        // A destination file therefore only appears once verification has passed.
        var part = destination + ".part";
        long have = 0;
        try { if (File.Exists(part)) have = new FileInfo(part).Length; } catch { have = 0; }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Asks for the bytes after what the .part file already holds. For example, a 30 MB
            // .part requests "bytes=31457280-".
            if (have > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return false;
            // Appending is only valid on a 206 reply. A 200 means the server sent the whole file,
            // so the .part file is recreated from zero.
            var resuming = have > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            if (!resuming) have = 0;
            var remaining = response.Content.Headers.ContentLength ?? 0;
            // On resume, Content-Length covers only the remaining bytes. For example, 30 MB
            // already held plus a 70 MB reply gives a 100 MB total. Without a length and with
            // nothing held, total is 0 and the message omits the total.
            var total = remaining + have;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = new FileStream(part, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long received = have;
            var lastReport = DateTime.UtcNow;
            int count;
            while ((count = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, count));
                received += count;
                var now = DateTime.UtcNow;
                // Progress is logged at most every 4 seconds, since this runs in the background.
                if ((now - lastReport).TotalSeconds >= 4)
                {
                    lastReport = now;
                    log?.Invoke(total > 0 ? $"预下载中… {received / 1048576.0:0.0} MB / {total / 1048576.0:0.0} MB（{received * 100.0 / total:0}%）" : $"预下载中… {received / 1048576.0:0.0} MB");
                }
            }
            await target.FlushAsync();
        }
        catch (Exception exception)
        {
            // The .part file is kept on any exception, so the next call resumes from its current
            // length.
            AppLog.WriteDebug("预下载中断，下次会接着下：" + exception.Message);
            return false;
        }
        if (!HashOf(part).Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            // A completed but mismatching .part file is deleted, so the next attempt starts over
            // instead of appending to bad data.
            try { File.Delete(part); } catch { }
            AppLog.WriteDebug("预下载包校验不通过，已删除");
            return false;
        }
        try { File.Move(part, destination, true); }
        catch (Exception exception) { AppLog.WriteDebug("预下载包收尾失败：" + exception.Message); return false; }
        return true;
    }

    // 用 HttpClient 流式下载更新包（带进度），失败时再改用 OpenSslApiClient 的下载接口
    private async Task DownloadWithProgressAsync(string url, string destination, Action<string> progress, Action<double>? percent)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws and goes to the fallback download below.
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(destination);
            var buffer = new byte[81920];
            long received = 0;
            var lastReport = DateTime.UtcNow;
            int count;
            while ((count = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, count));
                received += count;
                var now = DateTime.UtcNow;
                // Reports at most every 150 ms, plus once when the last expected byte arrives, so
                // the UI sees the final size.
                if ((now - lastReport).TotalMilliseconds >= 150 || (total.HasValue && received >= total.Value))
                {
                    lastReport = now;
                    if (total.HasValue && total.Value > 0)
                    {
                        percent?.Invoke(received * 100.0 / total.Value);
                        progress($"正在下载更新包…… {received / 1048576.0:0.0} MB / {total.Value / 1048576.0:0.0} MB");
                    }
                    else
                    {
                        progress($"正在下载更新包…… 已下载 {received / 1048576.0:0.0} MB");
                    }
                }
            }
            percent?.Invoke(100);
        }
        catch (Exception exception)
        {
            AppLog.Write("流式下载更新包失败，改用安全网络组件", exception);
            // The partial file is removed before the fallback writes to the same path. That
            // download has no progress, hence the -1.
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            percent?.Invoke(-1);
            progress("正在下载新版本，请稍候……");
            await client.DownloadAsync(url, destination);
        }
    }

    private static void ExtractWithProgress(string packagePath, string extractedPath, Action<string> progress, Action<double>? percent)
    {
        Directory.CreateDirectory(extractedPath);
        // The trailing separator makes the prefix test exact, so a sibling folder such as "files2"
        // cannot pass as being inside "files".
        var folderBase = Path.GetFullPath(extractedPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(packagePath);
        var entries = archive.Entries;
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var target = Path.GetFullPath(Path.Combine(extractedPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Entries whose resolved path falls outside extractedPath, for example "../x.dll", are
            // skipped without an error and without a progress report.
            if (target.StartsWith(folderBase, StringComparison.OrdinalIgnoreCase))
            {
                // Entries with an empty Name are directory entries, so only the folder is created.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    var dir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    entry.ExtractToFile(target, true);
                }
                // Reports every 20th entry and the last one. For example, with 101 entries it
                // reports at indexes 0, 20, …, 100, where 100×100/101 is about 99, and then sends
                // 100 after the loop.
                if (index % 20 == 0 || index == entries.Count - 1)
                {
                    percent?.Invoke(index * 100.0 / Math.Max(entries.Count, 1));
                    progress($"正在解压更新文件…… {index + 1}/{entries.Count}");
                }
            }
        }
        percent?.Invoke(100);
    }
}

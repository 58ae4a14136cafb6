/*
 * Puts a launcher shortcut on the user's desktop once, on first run, through the WScript.Shell COM
 * object reached by late binding. TryCreateForFirstRun checks the prefs flag, resolves the desktop
 * folder and the executable path (injected or taken from Environment), then calls Create.
 * ReadTarget uses the same COM route to read back a shortcut's target. The flag is set only when a
 * shortcut already exists or creation succeeded, and the caller must persist prefs whenever
 * changed comes back true.
 */
using System;
using System.IO;

namespace Norvetra;

/// <summary>
/// 首次启动时自动在桌面放一个快捷方式（.lnk）。
/// 跟普通用户预期一致：双击桌面图标就启动应用，不是双击桌面上的 .exe 文件本身。
/// 只做一次（DesktopShortcutDone flag），用户手动删了快捷方式不会被再次补回。
/// </summary>
public static class DesktopShortcut
{
    public const string ShortcutName = "美宝.lnk";
    public const string Description = "美宝 - 美团/饿了么商品复制工具";

    /// <summary>
    /// Joins the given folder with the fixed file name; TryCreateForFirstRun passes the real
    /// desktop unless a test folder is supplied.
    /// </summary>
    public static string ShortcutPathFor(string desktopDirectory) =>
        Path.Combine(desktopDirectory, ShortcutName);

    public static string DefaultDesktopDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// 用 WSH（Windows Script Host）建一个 .lnk 快捷方式。
    /// 用延迟绑定（dynamic + COM ProgID 字符串），不需要引用 Windows.winmd/投影命名空间。
    /// 返回写入是否成功、文件是否可见；任何系统问题都吞掉（属于“额外便利”，不要因此崩掉启动）。
    /// </summary>
    public static bool Create(string shortcutPath, string targetPath)
    {
        try
        {
            // A null type means the ProgID is not registered, which is reported as false instead
            // of an exception.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return false;
            dynamic shell = Activator.CreateInstance(shellType)!;
            // CreateShortcut only builds an in-memory object for the path; nothing reaches disk
            // until Save.
            dynamic link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = targetPath;
            // The executable's own folder becomes the start directory; a path with no directory
            // part yields an empty string instead of null.
            link.WorkingDirectory = Path.GetDirectoryName(targetPath) ?? "";
            link.Description = Description;
            // ",0" selects the first icon resource inside the target executable.
            link.IconLocation = targetPath + ",0";
            link.Save();
            // Success is judged by the file existing after Save, not merely by Save returning
            // without an exception.
            return File.Exists(shortcutPath);
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("桌面快捷方式创建失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 读一个已有 .lnk 的 TargetPath，读不出来或为空就返回 null。
    /// </summary>
    public static string ReadTarget(string shortcutPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(shortcutPath);
            string target = link.TargetPath;
            // An empty or whitespace TargetPath is treated the same as an unreadable one.
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch (Exception ex)
        {
            AppLog.WriteDebug("桌面快捷方式读取失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 首次启动尝试补桌面快捷方式；changed 表示 prefs 是否被改动、需要调用方写回。
    /// 创建失败时不置 done，留着以后启动再试；一旦置 done，用户手动删了快捷方式也不会再补回来。
    /// 返回本次是否真的写出了一个新快捷方式（失败/已存在都返回 false）。
    /// 参数都可选，生产路径走真实 Environment，测试用临时目录/自定义路径注入。
    /// </summary>
    public static bool TryCreateForFirstRun(UiPrefs prefs, out bool changed, string exePath = null, string desktopDirectory = null)
    {
        changed = false;
        // Once the flag is set, nothing else is checked, so a shortcut deleted later is never
        // recreated.
        if (prefs.DesktopShortcutDone) return false;

        string shortcut = ShortcutPathFor(string.IsNullOrWhiteSpace(desktopDirectory) ? DefaultDesktopDirectory : desktopDirectory);
        // 桌面已有同名快捷方式（用户自己建的老的也算）：不碰它、不覆盖，只把 flag 置 done
        if (File.Exists(shortcut))
        {
            prefs.DesktopShortcutDone = true;
            changed = true;
            return false;
        }

        // For example, with exePath null or blank, the running process's own path is used.
        string target = string.IsNullOrWhiteSpace(exePath) ? Environment.ProcessPath : exePath;
        if (string.IsNullOrWhiteSpace(target)) return false;      // 没拿到自身路径（极端情况）-> 不标记 done，留着以后启动再试
        // A missing target file returns false without setting the flag, so the next start tries
        // again.
        if (!File.Exists(target)) return false;

        // When creation fails, changed stays false and prefs need no write-back.
        if (!Create(shortcut, target)) return false;
        prefs.DesktopShortcutDone = true;
        changed = true;
        return true;
    }
}

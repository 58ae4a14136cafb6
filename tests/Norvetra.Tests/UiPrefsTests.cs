/*
 * Checks that UiPrefs normalises bad values on load, saves the user's choices, and falls back to
 * defaults on an unreadable file. The file lives under the data folder that TestData points
 * XDG_DATA_HOME at, and each load happens in a new assembly context.
 */
using System.Runtime.Loader;
using System.Text.Json;

namespace Norvetra.Tests;

public class UiPrefsTests
{
    /// <summary>
    /// This path sits under the folder that TestData.Init assigns to XDG_DATA_HOME.
    /// </summary>
    private static readonly string PrefsFile = Path.Combine(TestData.Root, "data", "Norvetra", "Data", "ui-prefs.json");

    /// <summary>
    /// UiPrefs.Load reads the file once per process and keeps the result; each call here loads the program's
    /// assembly afresh, as a new start of the program would.
    /// </summary>
    private static dynamic LoadAtStart()
    {
        // The context is collectible and uniquely named, so each load gets a fresh copy of
        // UiPrefs' per-process state.
        var start = new AssemblyLoadContext("ui-prefs-" + Guid.NewGuid().ToString("N"), isCollectible: true);
        var type = start.LoadFromAssemblyPath(typeof(UiPrefs).Assembly.Location).GetType(typeof(UiPrefs).FullName!)!;
        // The returned object's type comes from the new context, not the test's compiled UiPrefs,
        // which is why it is used as dynamic.
        return type.GetMethod(nameof(UiPrefs.Load))!.Invoke(null, null)!;
    }

    [Fact]
    public void BadValuesAreNormalisedOnLoadAndSaveKeepsTheChoices()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile)!);
        File.WriteAllText(PrefsFile, """
            {"CopyWorkers":0,"MaxOpenStores":31,"AutoCheckLogins":false,"WindowLeft":120,"WindowTop":40,
             "WindowWidth":1280,"WindowHeight":120,"StoreSearch":"城南","Unknown":1}
            """);
        var prefs = LoadAtStart();
        // CopyWorkers 0 becomes 4 and MaxOpenStores 31 becomes 6. A height of 120 zeroes both
        // width and height, the unknown key is ignored, and the other values stay as written.
        Assert.Equal((4, 6, false, 120.0, 0.0, 0.0, "城南"),
            ((int)prefs.CopyWorkers, (int)prefs.MaxOpenStores, (bool)prefs.AutoCheckLogins, (double)prefs.WindowLeft,
             (double)prefs.WindowWidth, (double)prefs.WindowHeight, (string)prefs.StoreSearch));

        prefs.CopyWorkers = 8;
        // Saving an infinite width again writes zero for both dimensions, even with a valid height
        // of 700.
        prefs.WindowWidth = double.PositiveInfinity;
        prefs.WindowHeight = 700.0;
        prefs.Save();
        using (var saved = JsonDocument.Parse(File.ReadAllText(PrefsFile)))
        {
            Assert.Equal((8, 0.0, 0.0, "城南"), (saved.RootElement.GetProperty("CopyWorkers").GetInt32(),
                saved.RootElement.GetProperty("WindowWidth").GetDouble(), saved.RootElement.GetProperty("WindowHeight").GetDouble(),
                saved.RootElement.GetProperty("StoreSearch").GetString()));
        }

        var again = LoadAtStart();
        Assert.Equal((8, false), ((int)again.CopyWorkers, (bool)again.AutoCheckLogins));
    }

    [Fact]
    public void UnreadableFileGivesTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile)!);
        // The JSON is cut off and has a string where a number belongs, so every field comes back
        // as its default.
        File.WriteAllText(PrefsFile, "{\"CopyWorkers\": \"many\"");
        var prefs = LoadAtStart();
        Assert.Equal((4, 6, true, "全部平台"), ((int)prefs.CopyWorkers, (int)prefs.MaxOpenStores, (bool)prefs.AutoCheckLogins, (string)prefs.StorePlatformFilter));
    }
}

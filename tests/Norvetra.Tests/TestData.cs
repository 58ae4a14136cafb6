using System.Runtime.CompilerServices;

namespace Norvetra.Tests;

/// <summary>Points the program's data folder (and temp reports) at a fresh folder before any app class is touched.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "norvetra-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
    }
}

namespace Norvetra.Tests;

public class AppLogTests
{
    [Fact]
    public void WriteReachesTheDaysFileOnceFlushed()
    {
        // A fresh marker, so an earlier line in the same day's file cannot satisfy the check.
        var marker = "log-check-" + Guid.NewGuid().ToString("N");
        AppLog.Write(marker, new InvalidOperationException("boom"));
        // The line is only certain to be in the file after Flush.
        AppLog.Flush();
        var file = Path.Combine(AppLog.LogFolder, $"norvetra-{DateTime.Now:yyyyMMdd}.log");
        Assert.StartsWith(Path.Combine(TestData.Root, "data"), file);
        var text = File.ReadAllText(file);
        Assert.Contains(marker, text);
        Assert.Contains("boom", text);
    }
}

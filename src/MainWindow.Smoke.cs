namespace Norvetra;

/// <summary>冒烟与体检例程的报告输出。</summary>
public partial class MainWindow
{
    private readonly List<string> releaseCheckReport = new();

    /// <summary>One line of ReleaseEleCheckAsync's report, %TEMP%\norvetra-eleaudit.txt, rewritten on each line.</summary>
    private void ReleaseCheckLine(string line) => WriteEleAuditReport(releaseCheckReport, line);

    /// <summary>The stock scan smoke run against one store of this window (NORVETRA_SMOKE_STOCKSCAN).</summary>
    private sealed partial class StockScanSmoke
    {
        // The window the run drives, and the store used when the pick is empty or matches nothing:
        // the first Meituan store, else the first store.
        private readonly (MainWindow window, Store scanFallback) context;
        private readonly List<string> scanReport = new();

        internal StockScanSmoke(MainWindow window)
        {
            Store fallback = window.stores.FirstOrDefault(item => item.Platform == "美团")
                ?? window.stores.FirstOrDefault()
                ?? new Store(0, "", "", "美团", "", "", "", "", "", "", "", "", null, false);
            context = (window, fallback);
        }

        /// <summary>One line of the report, %TEMP%\norvetra-stockscan-probe.txt, rewritten on each line.</summary>
        private void ReportLine(string line) => WriteStockScanReport(scanReport, line);
    }
}

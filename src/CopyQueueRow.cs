/*
 * A bindable queue entry that pairs a source store with a target store and holds a status text
 * that notifies bound views when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Norvetra;

/// <summary>复制队列中的一条任务：来源门店、目标门店及状态。</summary>
public sealed class CopyQueueRow : INotifyPropertyChanged
{
    /// <summary>队列中的稳定任务号。日志可能并发追加，可见下标不能作为关联键。</summary>
    public string TaskNo { get; set; } = "";
    private string status = "等待";

    public CopyQueueRow(Store source, Store target)
    {
        Source = source;
        Target = target;
    }

    public Store Source { get; }
    public Store Target { get; }

    public string Status
    {
        get => status;
        set
        {
            // Assigning the same value raises no event, so bound views are not refreshed for
            // nothing.
            if (status == value) { return; }
            status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

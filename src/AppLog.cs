using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;

namespace Norvetra;

/// <summary>
/// The program's log. Lines go to the daily file norvetra-yyyyMMdd.log in <see cref="LogFolder"/>;
/// callers on any thread only queue the line, and one background writer appends the queue in batches.
/// </summary>
public static class AppLog
{
    private static readonly ConcurrentQueue<string> Pending = new();
    private static readonly object WriteLock = new();
    private static readonly AutoResetEvent Signal = new(false);

    /// <summary>The folder housekeeping trims and crash reports bundle.</summary>
    public static string LogFolder => StorageHousekeeping.LogFolder;

    /// <summary>Raised with each line written; may be raised from any thread.</summary>
    public static event Action<string>? Written;

    static AppLog()
    {
        var writer = new Thread(() =>
        {
            while (true)
            {
                Signal.WaitOne(TimeSpan.FromSeconds(2));
                Drain();
            }
        }) { IsBackground = true, Name = "AppLog writer" };
        writer.Start();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    public static void Write(string message, Exception? error = null)
    {
        Enqueue("INFO", error == null ? message : message + " | " + error.GetType().Name + ": " + error.Message);
        if (error != null)
        {
            Enqueue("TRACE", error.ToString());
        }
    }

    public static void WriteDebug(string message) => Enqueue("DEBUG", message);

    /// <summary>Records an exception that the caller deliberately swallows, with where it was swallowed.</summary>
    public static void WriteIgnored(Exception error,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
        var source = Path.GetFileName(file.Replace('\\', '/'));
        Enqueue("IGNORED", $"{source}:{line} {member}: {error.GetType().Name}: {error.Message}");
    }

    /// <summary>Writes every queued line to the file before it returns.</summary>
    public static void Flush() => Drain();

    private static void Enqueue(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        Pending.Enqueue(line);
        Signal.Set();
        try
        {
            Written?.Invoke(line);
        }
        catch
        {
            // A listener's fault must not stop logging.
        }
    }

    private static void Drain()
    {
        lock (WriteLock)
        {
            if (Pending.IsEmpty) return;
            var batch = new StringBuilder();
            while (Pending.TryDequeue(out var line))
            {
                batch.AppendLine(line);
            }
            try
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, $"norvetra-{DateTime.Now:yyyyMMdd}.log"), batch.ToString(), Encoding.UTF8);
            }
            catch (IOException)
            {
                // The disk is full or the file is held; the batch is dropped rather than the caller stopped.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

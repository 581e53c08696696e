namespace Reclaim.Service;

/// <summary>
/// The service's trace: timestamped lines appended to a file, and echoed to the console when the
/// process has one. Safe to write from any thread, and never throws: a trace that cannot be
/// written must not stop the service.
/// </summary>
public sealed class ServiceLog : IDisposable
{
    private readonly object _gate = new();
    private readonly StreamWriter? _file;

    /// <summary>A service runs with no console at all; only a foreground run echoes.</summary>
    private readonly bool _echo = Environment.UserInteractive;

    public ServiceLog(string directory, string fileName)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = System.IO.Path.Combine(directory, fileName);
            _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            Path = path;
        }
        catch (Exception ex)
        {
            Write($"no log file in {directory}: {ex.Message}");
        }
    }

    /// <summary>The file the lines go to; null when none could be opened.</summary>
    public string? Path { get; }

    public void Write(string line)
    {
        var stamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}";
        lock (_gate)
        {
            try { _file?.WriteLine(stamped); } catch (Exception) { }
            try { if (_echo) Console.WriteLine(stamped); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try { _file?.Dispose(); } catch (Exception) { }
        }
    }
}

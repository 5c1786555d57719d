// Stand-in for the host platform's core services (BRAVANIA.Core.Abstractions), with the plain
// implementations the example host registers.
namespace BRAVANIA.Core.Abstractions;

public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

public interface IStoragePathService
{
    /// <summary>The folder that holds the configuration files.</summary>
    string GetCfgRootPath();
}

/// <summary>Writes each log line out, with its time and level.</summary>
public sealed class TextWriterLogService(TextWriter writer) : ILogService
{
    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        lock (writer)
        {
            writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }
    }
}

/// <summary>The configuration folder set at start.</summary>
public sealed class StoragePathService(string cfgRootPath) : IStoragePathService
{
    public string GetCfgRootPath() => cfgRootPath;
}

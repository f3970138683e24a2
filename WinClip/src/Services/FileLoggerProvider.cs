using Microsoft.Extensions.Logging;

namespace WinClip.Services;

/// <summary>
/// Appends log lines to %AppData%\WinClip\logs\winclip.log, so problems can be read after the fact
/// (a tray app has no console).
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinClip", "logs", "winclip.log");
    /// <summary>
    /// There is one lock per provider, shared by all its loggers, so lines written from different
    /// threads are not interleaved in the file.
    /// </summary>
    private readonly object _lock = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string line)
    {
        lock (_lock)
        {
            try
            {
                // The folder is recreated on every write, so logging resumes if it is deleted
                // while the app runs.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // Logging must never break the app.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None passes here. The minimum level configured in Program.cs is
        /// applied by the logging framework.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {category}: {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            provider.Write(line);
        }
    }
}

using Microsoft.Extensions.Logging;

namespace Nexus.Gateway.ServiceHost.Logging;

/// <summary>
/// Appends the host's log lines to one file. A line that cannot be written is retried a bounded
/// number of times and then dropped; IsWriteHealthy stays false until a write succeeds again.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private const int MaxWriteAttempts = 3;
    private readonly string _path;
    private readonly object _gate = new();
    private volatile bool _writeHealthy = true;

    public FileLoggerProvider(string path)
    {
        _path = path;
    }

    public bool IsWriteHealthy => _writeHealthy;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(string line)
    {
        lock (_gate)
        {
            for (var attempt = 0; attempt < MaxWriteAttempts; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    File.AppendAllText(_path, line + Environment.NewLine);
                    _writeHealthy = true;
                    return;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Tried again up to MaxWriteAttempts times; logging never throws into the caller.
                }
            }

            _writeHealthy = false;
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.UtcNow:O} [{logLevel}] {_category}: {formatter(state, exception)}";
            _provider.Write(exception is null ? line : line + Environment.NewLine + exception);
        }
    }
}

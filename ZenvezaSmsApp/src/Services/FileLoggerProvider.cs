/*
 * Logging provider that appends formatted lines to one file per local day, named yyyy-MM-dd.log.
 * Each logger formats its entry and passes the line to the provider's Write. Write serializes
 * appends under a lock, recreates the directory if needed and drops I/O errors silently.
 */
using Microsoft.Extensions.Logging;

namespace Zenveza.Sms.App.Services;

/// <summary>Plain-text logs, one file per day, in the given directory.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string directory;
    /// <summary>
    /// Shared by all loggers from this provider, so concurrent appends cannot interleave.
    /// </summary>
    private readonly object _gate = new();

    public FileLoggerProvider(string directory) => this.directory = directory;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(string line)
    {
        try
        {
            lock (_gate)
            {
                System.IO.Directory.CreateDirectory(directory);
                // The file name comes from the time of each write, so entries after midnight go to
                // the next day's file.
                System.IO.File.AppendAllText(Path.Combine(directory, $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace are dropped; Information and above are written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // Keeps the text after the last dot: "A.B.Foo" becomes "Foo", and a name with no dot
            // is kept whole, since LastIndexOf returns -1.
            var name = category[(category.LastIndexOf('.') + 1)..];
            // Takes the first four letters of the level name: Information gives "INFO", Warning
            // gives "WARN", Error gives "ERRO" and Critical gives "CRIT".
            var line = $"{DateTime.Now:HH:mm:ss.fff} [{logLevel.ToString()[..4].ToUpperInvariant()}] {name}: {formatter(state, exception)}";
            // Appends the exception's full ToString, including its stack trace, on the following
            // lines.
            if (exception is not null) line += Environment.NewLine + exception;

            provider.Write(line);
        }
    }
}

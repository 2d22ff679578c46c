// Stand-in for the maker's SylaTor.Core logging library, which is not published on any
// package registry we can reach. It provides only the members that
// src/Services/LoggingService.cs calls: the LogLevels and LogTargets enums and a
// SerilogAdapter that writes to a file through Serilog and Serilog.Sinks.File.
//
// The file path is the value given for LogTargets.NLog (the original name of the target).
// Each event is written as one line, "<timestamp> [<Level>] <message>", and for errors
// " | Exception: <exception text with line breaks flattened>" is appended. The file is opened
// with shared: true, so several adapters (and tests) can use the same file at once, and each
// event is flushed as soon as it is written.

#nullable enable

using Serilog;
using Serilog.Events;
using SylaTor.Core.Common;

namespace SylaTor.Core.Common
{
    public enum LogLevels
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    public enum LogTargets
    {
        NLog
    }
}

namespace SylaTor.Core.Adapters
{
    public class SerilogAdapter
    {
        private const string OutputTemplate =
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message:lj}{NewLine}";

        private readonly ILogger _logger;

        public SerilogAdapter(LogLevels minimumLevel, Dictionary<LogTargets, object> targets)
        {
            ArgumentNullException.ThrowIfNull(targets);
            if (!targets.TryGetValue(LogTargets.NLog, out var target) ||
                string.IsNullOrWhiteSpace(Convert.ToString(target)))
            {
                throw new ArgumentException("A file path is required for LogTargets.NLog.", nameof(targets));
            }

            var path = Convert.ToString(target)!;
            var level = ToSerilogLevel(minimumLevel);

            _logger = new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .WriteTo.File(
                    path,
                    restrictedToMinimumLevel: level,
                    outputTemplate: OutputTemplate,
                    shared: true,
                    buffered: false)
                .CreateLogger();
        }

        public void WriteInformation(string message)
        {
            // The text is passed as a property, not as the template, so braces in it are kept.
            _logger.Information("{Text:l}", OneLine(message));
        }

        public void WriteError(string message, Exception exception)
        {
            if (exception is null)
            {
                _logger.Error("{Text:l}", OneLine(message));
                return;
            }

            _logger.Error(exception, "{Text:l} | Exception: {ExceptionText:l}",
                OneLine(message), OneLine(exception.ToString()));
        }

        private static string OneLine(string? text) =>
            (text ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

        private static LogEventLevel ToSerilogLevel(LogLevels level) => level switch
        {
            LogLevels.Verbose => LogEventLevel.Verbose,
            LogLevels.Debug => LogEventLevel.Debug,
            LogLevels.Information => LogEventLevel.Information,
            LogLevels.Warning => LogEventLevel.Warning,
            LogLevels.Error => LogEventLevel.Error,
            LogLevels.Fatal => LogEventLevel.Fatal,
            _ => throw new ArgumentOutOfRangeException(nameof(level), level, null)
        };
    }
}

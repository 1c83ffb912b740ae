// Stand-in for the framework's trace logging: writes to standard output and standard error.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.MessageBus
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        void Log(TracePoint point, string message, params object[] args);

        void Error(string message, params object[] args);

        void Error(Error error);
    }

    /// <summary>
    /// A named switch for trace output; enabled when the setting SKYLINE_TRACE lists its name or "*".
    /// </summary>
    public class TracePoint
    {
        public TracePoint(string name, bool isEnabled)
        {
            Name = name;
            IsEnabled = isEnabled;
        }

        public string Name { get; }

        public bool IsEnabled { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Logging
{
    public class ConsoleTraceLogger : ITraceLogger
    {
        public const string TraceSetting = "SKYLINE_TRACE";

        private readonly string _source;

        public ConsoleTraceLogger(string source)
        {
            _source = source;
        }

        public TracePoint MakeTracePoint(string name)
        {
            var enabled = (Environment.GetEnvironmentVariable(TraceSetting) ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(entry => entry == "*" || entry.Equals(name, StringComparison.OrdinalIgnoreCase));
            return new TracePoint(name, enabled);
        }

        public void Log(TracePoint point, string message, params object[] args)
        {
            if (point != null && point.IsEnabled)
            {
                Console.Out.WriteLine($"{DateTime.UtcNow:O} [{_source}:{point.Name}] {Format(message, args)}");
            }
        }

        public void Error(string message, params object[] args)
        {
            Console.Error.WriteLine($"{DateTime.UtcNow:O} [{_source}] ERROR {Format(message, args)}");
        }

        public void Error(Error error)
        {
            Error(error?.ToString());
        }

        /// <summary>
        /// Arguments fill {n} placeholders; without placeholders they are appended.
        /// </summary>
        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            return Regex.IsMatch(message ?? string.Empty, @"\{\d+\}")
                ? string.Format(message, args)
                : message + " " + string.Join(" ", args);
        }
    }
}

// Stand-in for the TracerX logging library, which no package registry serves.
// Only the members that this program calls are here. Each logger writes real log lines
// (time, thread, level, logger name, message) to the console's error stream and, when
// Logger.LogFilePath is set or the TRACERX_LOG variable names a file, to that file.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace TracerX
{
    /// <summary>Levels of a log line, from the most to the least important.</summary>
    public enum TraceLevel { Fatal = 1, Error, Warn, Info, Debug, Verbose }

    /// <summary>A named logger that writes lines through the shared writer.</summary>
    public class Logger
    {
        private static readonly ConcurrentDictionary<string, Logger> _loggers = new ConcurrentDictionary<string, Logger>();
        private static readonly object _writeLock = new object();

        /// <summary>The file the lines also go to; null writes to the console only.</summary>
        public static string LogFilePath = Environment.GetEnvironmentVariable("TRACERX_LOG");

        /// <summary>The lowest level written (by default Info; TRACERX_LEVEL overrides it).</summary>
        public static TraceLevel MaxLevel = Enum.TryParse(Environment.GetEnvironmentVariable("TRACERX_LEVEL"), true, out TraceLevel level) ? level : TraceLevel.Info;

        /// <summary>The logger's name.</summary>
        public string Name { get; private set; }

        private Logger(string name) { Name = name; }

        /// <summary>Returns the one logger of this name.</summary>
        public static Logger GetLogger(string name) { return _loggers.GetOrAdd(name ?? "Root", n => new Logger(n)); }

        /// <summary>Returns the one logger named after the type's full name.</summary>
        public static Logger GetLogger(Type type) { return GetLogger(type.FullName); }

        /// <summary>The event log that warnings meant for an administrator are written to.</summary>
        public static class EventLogging
        {
            public static EventLog EventLog { get; set; } = new EventLog("Application", ".", "TracerX");
        }

        public void Fatal(params object[] msg) { Write(TraceLevel.Fatal, Join(msg)); }
        public void Error(params object[] msg) { Write(TraceLevel.Error, Join(msg)); }
        public void Warn(params object[] msg) { Write(TraceLevel.Warn, Join(msg)); }
        public void Info(params object[] msg) { Write(TraceLevel.Info, Join(msg)); }
        public void Debug(params object[] msg) { Write(TraceLevel.Debug, Join(msg)); }
        public void Verbose(params object[] msg) { Write(TraceLevel.Verbose, Join(msg)); }

        public void ErrorFormat(string fmt, params object[] args) { Write(TraceLevel.Error, Format(fmt, args)); }
        public void WarnFormat(string fmt, params object[] args) { Write(TraceLevel.Warn, Format(fmt, args)); }
        public void InfoFormat(string fmt, params object[] args) { Write(TraceLevel.Info, Format(fmt, args)); }
        public void DebugFormat(string fmt, params object[] args) { Write(TraceLevel.Debug, Format(fmt, args)); }
        public void VerboseFormat(string fmt, params object[] args) { Write(TraceLevel.Verbose, Format(fmt, args)); }

        public CallEnder ErrorCall(string methodName = null) { return Call(TraceLevel.Error, methodName); }
        public CallEnder InfoCall(string methodName = null) { return Call(TraceLevel.Info, methodName); }
        public CallEnder DebugCall(string methodName = null) { return Call(TraceLevel.Debug, methodName); }
        public CallEnder VerboseCall(string methodName = null) { return Call(TraceLevel.Verbose, methodName); }

        private CallEnder Call(TraceLevel level, string methodName)
        {
            if (methodName == null)
            {
                var method = new StackFrame(2).GetMethod();
                methodName = method == null ? "?" : method.Name;
            }
            Write(level, "{ " + methodName);
            return new CallEnder(this, level, methodName);
        }

        internal void Write(TraceLevel level, string text)
        {
            if (level > MaxLevel) return;
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-7} {3} - {4}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, Name, text);
            lock (_writeLock)
            {
                Console.Error.WriteLine(line);
                if (!string.IsNullOrEmpty(LogFilePath))
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }

        private static string Join(object[] msg)
        {
            return msg == null ? "" : string.Concat(msg.Select(m => m == null ? "" : m.ToString()));
        }

        private static string Format(string fmt, object[] args)
        {
            try { return string.Format(CultureInfo.InvariantCulture, fmt, args); }
            catch (FormatException) { return fmt + " " + Join(args); }
        }
    }

    /// <summary>Returned by the …Call methods: disposing it logs the end of the call.</summary>
    public sealed class CallEnder : IDisposable
    {
        private readonly Logger _logger;
        private readonly TraceLevel _level;
        private readonly string _methodName;
        private bool _ended;

        internal CallEnder(Logger logger, TraceLevel level, string methodName)
        {
            _logger = logger; _level = level; _methodName = methodName;
        }

        public void Dispose()
        {
            if (_ended) return;
            _ended = true;
            _logger.Write(_level, "} " + _methodName);
        }
    }
}

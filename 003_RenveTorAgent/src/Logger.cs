using System;
using System.IO;
using System.Text;

namespace RenveTor.Agent
{
    /// <summary>
    /// Structured logger for the RenveTor Windows agent.
    /// Writes to agent.log (or pluginhost.log for the plugin host) under CommonApplicationData\RenveTor\logs
    /// with timestamps and log levels.
    /// Also writes to console if not redirected (for interactive debugging).
    /// </summary>
    public sealed class Logger : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the Logger once, even when two threads touch Instance first at the
        /// same moment.
        /// </summary>
        private static readonly Lazy<Logger> _instance = new(() => new Logger());
        public static Logger Instance => _instance.Value;

        private readonly object _lock = new();
        private StreamWriter? _fileWriter;
        private bool _disposed;
        private static readonly bool _writeToConsole = !Console.IsOutputRedirected;

        private Logger()
        {
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RenveTor", "logs");
                Directory.CreateDirectory(logDir);

                var exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "agent");
                var logName = exeName.Contains("PluginHost", StringComparison.OrdinalIgnoreCase)
                    ? "pluginhost.log"
                    : "agent.log";

                var logPath = Path.Combine(logDir, logName);

                // Rotate if > 10MB
                var oldPath = Path.Combine(logDir, logName + ".1");
                // Rotation only happens at startup, so a long-running process can grow the file
                // well past 10 MB. Only one older generation is kept, and any previous ".1" file
                // is lost.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 10 * 1024 * 1024)
                {
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                    File.Move(logPath, oldPath);
                }

                // AutoFlush keeps each line on disk as it is written, at the cost of a flush per
                // call.
                _fileWriter = new StreamWriter(logPath, append: true, Encoding.UTF8) { AutoFlush = true };
            }
            catch { /* Can't log to file — continue to console only. */ }
        }

        public void Info(string msg)  => Write("INFO",  msg);
        public void Warn(string msg)  => Write("WARN",  msg);
        public void Error(string msg) => Write("ERROR", msg);

        private void Write(string level, string msg)
        {
            var line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] [{level}] {msg}";
            lock (_lock)
            {
                if (_writeToConsole) Console.WriteLine(line);
                // A failing file write is swallowed so logging never throws. After Dispose the
                // writer is null and only the console output remains.
                try { _fileWriter?.WriteLine(line); } catch { }
            }
        }

        public void Dispose()
        {
            // The flag is set outside the lock, so a second Dispose call returns at once without
            // waiting on a writer.
            if (_disposed) return;
            _disposed = true;
            lock (_lock)
            {
                _fileWriter?.Dispose();
                _fileWriter = null;
            }
        }
    }
}

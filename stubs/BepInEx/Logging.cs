// Stand-in for BepInEx's logging: log sources, the listeners every line goes to, and the console
// and disk (LogOutput.log) listeners.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners)) listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        /// <summary>
        /// The source is only made here, while BepInEx's CreateLogSource also adds it to
        /// Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    // The console shows everything but debug lines.
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level != LogLevel.Debug) Console.WriteLine(eventArgs);
        }
    }

    public class DiskLogListener : ILogListener, IDisposable
    {
        private readonly StreamWriter m_writer;

        public DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            m_writer = new StreamWriter(path, false) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (m_writer) m_writer.WriteLine(eventArgs);
        }

        public void Dispose() => m_writer.Dispose();
    }
}

// Small working replacement of BepInEx.Logging: named log sources whose lines go to the registered
// listeners, or to the console when there is none. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>Receives every log line of every source (see <see cref="Logger.Listeners"/>).</summary>
    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Stand-in convenience for hosts (not BepInEx API): a listener that hands each line,
    /// formatted "[Level  :    Source] message", to a callback such as Console.WriteLine.</summary>
    public sealed class StandInLogListener : ILogListener
    {
        private readonly Action<string> _writeLine;
        public StandInLogListener(Action<string> writeLine) { _writeLine = writeLine; }
        public void LogEvent(object sender, LogEventArgs eventArgs) => _writeLine(eventArgs.ToString());
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            if (Logger.Listeners.Count == 0) System.Console.WriteLine(e);
            else foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, e);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static partial class Logger
    {
        private static readonly ManualLogSource _bepInEx = new ManualLogSource("BepInEx");
        /// <summary>Where every source's lines go; add a listener (e.g. StandInLogListener) to see them.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Warn(object data) => _bepInEx.LogWarning(data);
    }
}

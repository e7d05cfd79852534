using BepInEx.Logging;
using Belriro.Common.Abstractions;

namespace Belriro.Common.Managers;

/// <summary>
/// Makes a plugin's log: a BepInEx log source named after the plugin, behind ILogIt.
/// </summary>
public static class LogManager
{
    public static void Init(string pluginId, out ILogIt log)
    {
        log = new SourceLog(Logger.CreateLogSource(pluginId));
    }

    /// <summary>
    /// Each ILogIt level goes to the BepInEx level of the same name.
    /// </summary>
    private sealed class SourceLog : ILogIt
    {
        private readonly ManualLogSource _source;

        public SourceLog(ManualLogSource source)
        {
            _source = source;
        }

        public void Debug(string message) => _source.LogDebug(message);
        public void Info(string message) => _source.LogInfo(message);
        public void Message(string message) => _source.LogMessage(message);
        public void Warning(string message) => _source.LogWarning(message);
        public void Error(string message) => _source.LogError(message);
        public void Fatal(string message) => _source.LogFatal(message);
    }
}

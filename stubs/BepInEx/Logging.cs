// BepInEx stand-in (plain): log sources; each line is handed to Logger.Logged for the host to print.
namespace BepInEx.Logging;

using System;

public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

public static class Logger
{
    public static event Action<string> Logged;
    internal static void Write(string line) => Logged?.Invoke(line);
}

public class ManualLogSource
{
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public void Log(LogLevel level, object data) => Logger.Write("[" + level + ":" + SourceName + "] " + data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

// Stand-in for BepInEx's logging (BepInEx.Logging): a named log source writing to the console.
namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // One line per entry, "[Info   :Elder Dragons] text".
        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

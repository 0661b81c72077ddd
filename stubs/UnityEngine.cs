// Stand-in for the Unity engine: MonoBehaviour, the Application flags and log event, and Debug.Log,
// which raises Application.logMessageReceived as the engine's log does.
namespace UnityEngine
{
    public class MonoBehaviour { }

    public enum LogType { Error, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        internal static void Raise(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message?.ToString(), LogType.Log);
        public static void LogError(object message) => Application.Raise(message?.ToString(), LogType.Error);
    }
}

// Stand-in for UnityEngine.Debug: log lines go to the console.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);

        public static void LogException(System.Exception e) => System.Console.WriteLine("[Error  : Unity] " + e);
    }
}

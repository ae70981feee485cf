// Stand-in for UnityEngine.Debug: log lines go to the console.
namespace UnityEngine
{
    public static class Debug
    {
        public static void LogException(System.Exception e) => System.Console.WriteLine("[Error  : Unity] " + e);
    }
}

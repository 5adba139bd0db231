/*
 * Writes INFO and WARN lines to standard output as "yyyy-MM-dd HH:mm:ss LEVEL message", stamped in
 * local time.
 */
using System;

namespace ZalraDor.Helpers
{
    static class Logger
    {
        public static void LogInfo(string message = "")
        {
            Log("INFO", message);
        }

        public static void LogWarn(string message)
        {
            Log("WARN", message);
        }

        static void Log(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
        }
    }
}

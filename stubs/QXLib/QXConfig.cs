// Replacement for the settings and log part of the maker's QXLib library (not served by any
// registry): settings in memory, log lines on the console.
using System.Collections.Concurrent;

namespace QXLib
{
    public static class QXConfig
    {
        private static readonly ConcurrentDictionary<string, string?> Values = new();

        public static string? GetConfigValue(string key)
        {
            return Values.TryGetValue(key, out var value) ? value : null;
        }

        public static void UpdateConfigValue(string key, string? value)
        {
            Values[key] = value;
        }
    }

    public static class QXLog
    {
        private static string Line(string text) => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}";

        public static Task AddLog(string text)
        {
            Console.WriteLine(Line(text));
            return Task.CompletedTask;
        }

        public static Task AddLogAsync(string text) => AddLog(text);

        public static void AddErrLog(string text)
        {
            Console.Error.WriteLine(Line(text));
        }

        public static Task AddErrLogAsync(string text)
        {
            AddErrLog(text);
            return Task.CompletedTask;
        }
    }
}

/*
 * Shared in-raid flag and logging helpers that write through the plug-in's logger, do nothing
 * before Instance is set, and add a "[source] " prefix when a source is given.
 */
namespace Dravanix.Core.Main.Utils
{
    internal static class DravanixGlobals
    {
        public static bool IsInRaid { get; internal set; }

        public static void LogInfo(string message, string source = null)
        {
            DravanixPlugin.Instance?.DravanixLogger.LogInfo(Format(message, source));
        }

        public static void LogWarning(string message, string source = null)
        {
            DravanixPlugin.Instance?.DravanixLogger.LogWarning(Format(message, source));
        }

        private static string Format(string message, string source)
        {
            return source == null ? message : $"[{source}] {message}";
        }
    }
}

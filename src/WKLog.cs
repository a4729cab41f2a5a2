/*
 * Forwards messages to the BepInEx log source at info, warning or error level; until Source is
 * set, every message is dropped.
 */
using BepInEx.Logging;

namespace BrisaVio
{
    internal static class WKLog
    {
        internal static ManualLogSource Source;
        internal static void Info(string message) { if (Source != null) Source.LogInfo(message); }
        internal static void Warn(string message) { if (Source != null) Source.LogWarning(message); }
        internal static void Error(string message) { if (Source != null) Source.LogError(message); }
    }
}

using MelonLoader;

namespace K9_Patrol;

/// <summary>
/// The mod's log, over MelonLoader's. Debug lines are written only while DebugLogging is on.
/// </summary>
internal static class Logger
{
    internal static void Msg(string message) => MelonLogger.Msg(message);

    internal static void Warning(string message) => MelonLogger.Warning(message);

    internal static void Error(string message) => MelonLogger.Error(message);

    internal static void Debug(string message)
    {
        if (K9Config.DebugLogging != null && K9Config.DebugLogging.Value) MelonLogger.Msg("[DEBUG] " + message);
    }
}

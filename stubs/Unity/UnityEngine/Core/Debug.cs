// Stand-in for Unity's Debug: every log line goes to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        // Exceptions that escaped the game's code so far; the player exits 1 when any did.
        internal static int ExceptionCount;

        public static void Log(object message) => Write(null, message, null);

        public static void LogWarning(object message) => Write("Warning", message, null);

        public static void LogWarning(object message, Object context) => Write("Warning", message, context);

        public static void LogError(object message) => Write("Error", message, null);

        public static void LogError(object message, Object context) => Write("Error", message, context);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context) => Write("Exception", exception, context);

        // An exception thrown out of a message, coroutine or hook: Unity logs it and goes on.
        internal static void LogUnhandled(Exception exception, Object context = null)
        {
            ExceptionCount++;
            Write("Exception", exception, context);
        }

        private static void Write(string level, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            if (level != null) text = level + ": " + text;
            if (!(context is null) && !context.m_Destroyed) text += " (" + context.name + ")";
            Console.Error.WriteLine(text);
        }
    }
}

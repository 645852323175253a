// Stand-in for Unity's Debug: log messages go to the console, as they go to a player's log.
using System;
using System.Diagnostics;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Writes log messages as plain lines: messages to standard output, warnings, errors and
    /// exceptions to standard error. Each message is also told to <see cref="Logged"/>.
    /// </summary>
    public static class Debug
    {
        private static readonly object _writeLock = new object();

        [ThreadStatic]
        private static bool _telling;

        /// <summary>
        /// Each message logged, with its stack trace (empty where there is none) and its kind, on
        /// the thread that logged it. Application hooks this for its log callbacks. A message
        /// logged by a handler is written but not told again.
        /// </summary>
        internal static event Action<string, string, LogType> Logged;

        /// <summary>False, as in a release player. The engine may set it for a development build.</summary>
        public static bool isDebugBuild { get; internal set; }

        public static void Log(object message)
        {
            Write(LogType.Log, Text(message), string.Empty);
        }

        public static void Log(object message, Object context)
        {
            Write(LogType.Log, Text(message), string.Empty);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, Text(message), string.Empty);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, Text(message), string.Empty);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, Text(message), CallerStack());
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, Text(message), CallerStack());
        }

        public static void LogException(Exception exception)
        {
            WriteException(exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            WriteException(exception);
        }

        /// <summary>Draws nothing: there is no scene view.</summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        /// <summary>The stack of whoever called Debug, without Debug's own frames.</summary>
        private static string CallerStack()
        {
            return new StackTrace(2, true).ToString();
        }

        private static void WriteException(Exception exception)
        {
            if (exception == null)
            {
                Write(LogType.Exception, "Null", string.Empty);
                return;
            }
            // Like Unity: the innermost exception leads, and each outer one follows as a rethrow.
            Exception inner = exception;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            var stack = new StringBuilder();
            stack.Append(inner.StackTrace);
            for (Exception outer = OuterOf(exception, inner); outer != null; outer = OuterOf(exception, outer))
            {
                if (stack.Length > 0)
                {
                    stack.AppendLine();
                }
                stack.Append("Rethrow as ").Append(Condition(outer));
                if (!string.IsNullOrEmpty(outer.StackTrace))
                {
                    stack.AppendLine().Append(outer.StackTrace);
                }
            }
            Write(LogType.Exception, Condition(inner), stack.ToString());
        }

        /// <summary>The exception in the chain from <paramref name="top"/> that holds <paramref name="inner"/>.</summary>
        private static Exception OuterOf(Exception top, Exception inner)
        {
            for (Exception e = top; e != null; e = e.InnerException)
            {
                if (e.InnerException == inner)
                {
                    return e;
                }
            }
            return null;
        }

        private static string Condition(Exception exception)
        {
            return exception.GetType().Name + ": " + exception.Message;
        }

        private static void Write(LogType type, string condition, string stack)
        {
            lock (_writeLock)
            {
                try
                {
                    var writer = type == LogType.Log ? Console.Out : Console.Error;
                    writer.WriteLine(condition);
                    if (type == LogType.Exception && !string.IsNullOrEmpty(stack))
                    {
                        writer.WriteLine(stack);
                    }
                }
                catch (Exception)
                {
                    // A closed console loses the line, as a full disk loses a log line.
                }
            }
            Tell(condition, stack, type);
        }

        private static void Tell(string condition, string stack, LogType type)
        {
            Action<string, string, LogType> logged = Logged;
            if (logged == null || _telling)
            {
                return;
            }
            _telling = true;
            try
            {
                logged(condition, stack, type);
            }
            catch (Exception e)
            {
                lock (_writeLock)
                {
                    Console.Error.WriteLine("A log handler threw: " + e);
                }
            }
            finally
            {
                _telling = false;
            }
        }
    }
}

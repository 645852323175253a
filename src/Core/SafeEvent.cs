/*
 * Calls every subscriber of an Action or Action<T> in invocation-list order, each in its own try
 * block, logging any exception with Debug.LogException; a null event does nothing.
 */
using System;
using UnityEngine;

namespace Core
{
    /// <summary>Raises an event so that one failing handler does not stop the rest.</summary>
    public static class SafeEvent
    {
        public static void Raise(Action e)
        {
            if (e == null) return;
            // A handler that throws is logged, and the loop goes on to the next.
            foreach (Delegate handler in e.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Same as Raise, passing arg to each handler.
        /// </summary>
        public static void Raise<T>(Action<T> e, T arg)
        {
            if (e == null) return;
            foreach (Delegate handler in e.GetInvocationList())
            {
                try
                {
                    ((Action<T>)handler)(arg);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modes
{
    /// <summary>
    /// One stage's worth of work, walked as a flattened enumerator stack rather than with
    /// <c>yield return StartCoroutine(...)</c> at every level. This walk is plain enumerators,
    /// so the controller can own it as a plain field and drive it one <see cref="MoveNext"/>
    /// at a time.
    /// <para>
    /// Nested enumerators are unfolded instead of yielded onward. Anything else a step
    /// yields — <c>WaitForSecondsRealtime</c>, an <c>AsyncOperation</c> — is handed up
    /// unchanged.</para>
    /// <para>
    /// Forward-only: <see cref="Reset"/> is not supported.</para></summary>
    public sealed class FlowSteps : IEnumerator
    {
        private readonly Action<Exception> _failed;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _current;
        /// <summary>
        /// Set by TryFinishNow: a step is already taken, and its Current has not yet been handed
        /// out.
        /// </summary>
        private bool _pending;

        /// <param name="failed">Where a step's exception is reported. Without it, someone has
        /// to read <see cref="Error"/> after <see cref="Finished"/> — a step that throws is
        /// otherwise only a stopped walk.</param>
        public FlowSteps(IEnumerator root, Action<Exception> failed = null)
        {
            _failed = failed;
            // With no root the stack is empty, and the first step finishes the walk.
            if (root != null)
            {
                _stack.Push(root);
            }
        }

        /// <summary>Whether the walk is over: every step has answered, or one of them threw.</summary>
        public bool Finished { get; private set; }

        /// <summary>The exception that ended the walk early, if any. Always null when
        /// <see cref="Finished"/> is false.</summary>
        public Exception Error { get; private set; }

        public object Current => _current;

        /// <summary>
        /// Take one step now. True when the walk is over; false when a step yielded
        /// something, which the next <see cref="MoveNext"/> hands out.
        /// </summary>
        public bool TryFinishNow()
        {
            if (Finished)
            {
                return true;
            }
            if (!Step())
            {
                return true;
            }
            // One step's worth of Current is waiting; the next MoveNext hands it out
            // instead of stepping again.
            _pending = true;
            return false;
        }

        public bool MoveNext()
        {
            // A step taken by TryFinishNow is handed out here without stepping again.
            if (_pending)
            {
                _pending = false;
                return true;
            }
            // Once finished, MoveNext keeps returning false and never touches the stack.
            return !Finished && Step();
        }

        public void Reset() => throw new NotSupportedException();

        private bool Step()
        {
            while (_stack.Count > 0)
            {
                // Peeked, not popped: the top stays until it runs out.
                var top = _stack.Peek();
                bool more;
                try
                {
                    // A throw at any depth ends the whole walk.
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Fail(e);
                    return false;
                }

                // A spent enumerator is dropped, and its parent resumes in the same call, so
                // finishing a nested step costs no extra frame.
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }

                switch (top.Current)
                {
                    // A nested enumerator runs at once, ahead of its parent. One that yields
                    // itself is not pushed; it is handed up as a value.
                    case IEnumerator nested when nested != top:
                        _stack.Push(nested);
                        break;
                    case { } yielded:
                        _current = yielded;
                        return true;
                    // A yield of null still counts as a step, and the caller sees one frame's
                    // wait.
                    default:
                        _current = null;
                        return true;
                }
            }
            _current = null;
            Finished = true;
            return false;
        }

        private void Fail(Exception e)
        {
            // The walk is finished and Error is set before the handler runs, so the handler sees
            // the final state.
            _stack.Clear();
            _current = null;
            Finished = true;
            Error = e;
            // A throw from the handler is logged, not rethrown, so Step still returns false.
            try
            {
                _failed?.Invoke(e);
            }
            catch (Exception reported)
            {
                Debug.LogException(reported);
            }
        }
    }
}

// Stand-in for Steamworks.NET's Callback<T> and CallResult<T>: handlers kept by type or by call, run from SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>A handler for every callback of type <typeparamref name="T"/> the client posts.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> _registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }
            var callback = new Callback<T>(func);
            lock (LocalSteam.Gate)
            {
                _registered.Add(callback);
            }
            return callback;
        }

        public void Unregister()
        {
            lock (LocalSteam.Gate)
            {
                _registered.Remove(this);
            }
        }

        public void Dispose() => Unregister();

        /// <summary>Runs every handler registered now; called on the dispatching thread.</summary>
        internal static void Dispatch(T param)
        {
            Callback<T>[] now;
            lock (LocalSteam.Gate)
            {
                now = _registered.ToArray();
            }
            foreach (var callback in now)
            {
                LocalSteam.Run(() => callback._func(param));
            }
        }
    }

    /// <summary>A handler for the answer to one asynchronous call.</summary>
    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        // Answers by call, held until a CallResult set on that call takes them.
        private static readonly Dictionary<ulong, (T result, bool failed)> _answers = new Dictionary<ulong, (T, bool)>();
        private static readonly Dictionary<ulong, CallResult<T>> _waiting = new Dictionary<ulong, CallResult<T>>();

        private APIDispatchDelegate _func;
        private SteamAPICall_t _call = SteamAPICall_t.Invalid;

        private CallResult(APIDispatchDelegate func)
        {
            _func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        /// <summary>Waits for the answer to <paramref name="hAPICall"/>, dropping any call waited for before.</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                _func = func;
            }
            if (_func == null)
            {
                throw new InvalidOperationException("CallResult.Set: no handler to call");
            }
            bool answered;
            lock (LocalSteam.Gate)
            {
                Forget();
                _call = hAPICall;
                if (hAPICall == SteamAPICall_t.Invalid)
                {
                    return;
                }
                _waiting[hAPICall.m_SteamAPICall] = this;
                answered = _answers.ContainsKey(hAPICall.m_SteamAPICall);
            }
            if (answered)
            {
                LocalSteam.Queue(() => Dispatch(hAPICall));
            }
        }

        public bool IsActive()
        {
            lock (LocalSteam.Gate)
            {
                return _call != SteamAPICall_t.Invalid;
            }
        }

        public void Cancel()
        {
            lock (LocalSteam.Gate)
            {
                Forget();
            }
        }

        public void Dispose() => Cancel();

        private void Forget()
        {
            if (_call != SteamAPICall_t.Invalid && _waiting.TryGetValue(_call.m_SteamAPICall, out var held) && held == this)
            {
                _waiting.Remove(_call.m_SteamAPICall);
            }
            _call = SteamAPICall_t.Invalid;
        }

        /// <summary>Keeps the answer to a call and asks for it to be handed over on the next RunCallbacks.</summary>
        internal static void Answer(SteamAPICall_t call, T result, bool failed = false)
        {
            lock (LocalSteam.Gate)
            {
                _answers[call.m_SteamAPICall] = (result, failed);
            }
            LocalSteam.Queue(() => Dispatch(call));
        }

        private static void Dispatch(SteamAPICall_t call)
        {
            CallResult<T> target;
            (T result, bool failed) answer;
            lock (LocalSteam.Gate)
            {
                // An answer nobody waits for yet stays kept for a later Set.
                if (!_waiting.TryGetValue(call.m_SteamAPICall, out target) || !_answers.TryGetValue(call.m_SteamAPICall, out answer))
                {
                    return;
                }
                _waiting.Remove(call.m_SteamAPICall);
                _answers.Remove(call.m_SteamAPICall);
                target._call = SteamAPICall_t.Invalid;
            }
            LocalSteam.Run(() => target._func(answer.result, answer.failed));
        }
    }
}

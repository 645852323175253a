using Net.Wire;
using UnityEngine;

namespace Net
{
    /// <summary>
    /// Requests a client makes of the world process, and their handlers there. Handlers are kept
    /// here from boot on, and handed to each session's runtime when it is installed.
    /// </summary>
    public static class Requests
    {
        public const byte StockOpen = 60;
        public const byte StockDeal = 61;
        public const byte StockClose = 62;

        private static readonly RequestHandler[] Handlers = new RequestHandler[256];
        private static IRequests _impl;

        /// <summary>The running session's requests; null offline. Setting it hands over every handler kept.</summary>
        public static IRequests Impl
        {
            get => _impl;
            set
            {
                _impl = value;
                if (value == null) return;
                for (int i = 0; i < Handlers.Length; i++)
                    if (Handlers[i] != null) value.Handle((byte)i, Handlers[i]);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _impl = null;
            System.Array.Clear(Handlers, 0, Handlers.Length);
        }

        /// <summary>Sets the world process's handler for a request code; a later one replaces it.</summary>
        public static void Handle(byte req, RequestHandler handler)
        {
            Handlers[req] = handler;
            _impl?.Handle(req, handler);
        }

        public static RequestHandler HandlerFor(byte req) => Handlers[req];

        /// <summary>Sends a request to the world process; 0 when no session can carry it.</summary>
        public static ushort Send(byte req, BitWriter args, Prediction prediction = null, ReplyHandler done = null)
            => _impl != null ? _impl.Send(req, args, prediction, done) : (ushort)0;

        public static void Peek(TargetRef target) => _impl?.Peek(target);
    }
}

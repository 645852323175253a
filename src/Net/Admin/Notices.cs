using System;
using UnityEngine;
using Net.Chat;

namespace Net.Admin
{
    /// <summary>
    /// A line of chat that did not come from a person, for everybody or for
    /// one player. It goes to Impl when one is set, otherwise to the chat
    /// server when there is one; with neither, nothing is printed.
    /// </summary>
    public static class Notices
    {
        /// <summary>The name over a line of our own, beside the players'.</summary>
        public const string Server = "Server";

        /// <summary>
        /// What prints the lines, when something other than the chat is to
        /// hold them. Null is the chat.
        /// </summary>
        public static INotices Impl { get; set; }

        /// <summary>
        /// Impl takes precedence. The chat counts only while a chat server is running, so this is
        /// looked up on every call.
        /// </summary>
        static INotices Current => Impl ?? (ChatServer.Current != null ? Chat : null);

        /// <summary>Whether a line would be printed anywhere.</summary>
        public static bool Delivered => Current != null;

        /// <summary>
        /// One shared instance; it holds nothing and asks for the chat server each time.
        /// </summary>
        static readonly INotices Chat = new ChatNotices();

        /// <summary>The chat server's, to everybody or privately to one player.</summary>
        sealed class ChatNotices : INotices
        {
            public bool ToAll(string from, string text)
            {
                var chat = ChatServer.Current;
                if (chat == null)
                    return false;
                chat.Notice(from, text);
                return true;
            }

            public bool ToPeer(ulong peer, string from, string text, ulong fromPeer)
            {
                var chat = ChatServer.Current;
                // A peer not on the roster gets nothing, and the call returns false.
                var who  = Roster.ByPeer(peer);
                if (chat == null || who == null)
                    return false;
                chat.Private(from, who, text, fromPeer);
                return true;
            }
        }

        /// <summary>
        /// A line for everybody, under the server's name unless another is
        /// given. False when it went nowhere.
        /// </summary>
        public static bool ToAll(string from, string text)
        {
            INotices impl = Current;
            // An empty line is never sent. A failing printer is logged and reported as false
            // instead of throwing to the caller.
            if (impl == null || string.IsNullOrEmpty(text))
                return false;
            // A null sender prints under the server's name.
            try   { return impl.ToAll(from ?? Server, text); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }

        /// <summary>A line for one player; false when it went nowhere.</summary>
        public static bool ToPeer(ulong peer, string from, string text, ulong fromPeer = 0)
        {
            INotices impl = Current;
            if (impl == null || string.IsNullOrEmpty(text))
                return false;
            try   { return impl.ToPeer(peer, from ?? Server, text, fromPeer); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }
    }
}

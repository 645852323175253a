/*
 * Client side of chat: outgoing lines, typing flags and roster requests are encoded into one
 * reused writer and sent reliably to the server. Incoming Chat records, once Attach has registered
 * the handler, are handed straight to the ChatInbox.
 */
using System;
using Net.Wire;

namespace Net.Chat
{
    /// <summary>Sends lines, typing and roster requests; the inbox keeps what comes back.</summary>
    public sealed class ChatClient
    {
        private readonly INetHub _hub;

        /// <summary>
        /// Shared by every send; each sender resets it before writing.
        /// </summary>
        private readonly BitWriter _out = new BitWriter(512);

        private bool _attached;

        public readonly ChatInbox Inbox;

        /// <summary>Attach to start taking chat records; Detach when the link ends.</summary>
        public ChatClient(INetHub hub, ChatInbox inbox)
        {
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));
            Inbox = inbox ?? new ChatInbox();
        }

        public void Attach()
        {
            // Repeated Attach or Detach calls do nothing, so the handler is registered or cleared
            // only once.
            if (_attached)
            {
                return;
            }
            _attached = true;
            _hub.OnRecord(Rec.Chat, OnRecord);
        }

        public void Detach()
        {
            if (!_attached)
            {
                return;
            }
            _attached = false;
            _hub.OnRecord(Rec.Chat, null);
        }

        /// <summary>Send a line: cleaned and checked before it goes out.</summary>
        public bool Send(ChatChannel channel, string text, string to = null)
        {
            var clean = ChatRules.Clean(text);
            // Nothing is sent, and false is returned, when cleaning leaves no text or the channel
            // may not be sent on.
            if (clean.Length == 0 || !ChatRules.Sendable(channel))
            {
                return false;
            }
            _out.Reset();
            ChatWire.WriteSay(_out, channel, clean, to);
            _hub.SendToServer(Channel.Reliable, _out);
            return true;
        }

        public void SendTyping(bool on)
        {
            _out.Reset();
            // Typing on is sent as the text "1", and typing off as empty text.
            ChatWire.WriteSay(_out, ChatChannel.Typing, on ? "1" : "");
            _hub.SendToServer(Channel.Reliable, _out);
        }

        public void AskPeople()
        {
            _out.Reset();
            ChatWire.WriteSay(_out, ChatChannel.AskPeople, "");
            _hub.SendToServer(Channel.Reliable, _out);
        }

        private void OnRecord(uint tick, ref BitReader r)
        {
            Inbox.Read(ref r);
        }
    }
}

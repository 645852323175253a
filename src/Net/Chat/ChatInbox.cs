using System;
using System.Collections.Generic;
using Net.Wire;

namespace Net.Chat
{
    /// <summary>Everything a client keeps from chat: who is here, what was heard, who is typing.</summary>
    public sealed class ChatInbox
    {
        /// <summary>Who is here.</summary>
        public readonly PeopleBook People = new PeopleBook();

        /// <summary>The lines heard.</summary>
        public readonly ChatLog Log = new ChatLog();

        /// <summary>Who is typing, and the tick they said so.</summary>
        public readonly Dictionary<ulong, uint> Typing = new Dictionary<ulong, uint>();

        /// <summary>Somebody said something worth seeing.</summary>
        public event Action<ChatLine> Heard;

        /// <summary>The time each heard line is stamped with.</summary>
        public Func<double> Clock = () => 0.0;

        /// <summary>Put a line in the log and tell whoever is listening.</summary>
        public void Hear(in ChatLine line)
        {
            Log.Add(in line, Clock());
            // The line is logged before listeners run. A listener that throws is logged, so the
            // record still finishes.
            try
            {
                Heard?.Invoke(line);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }

        /// <summary>Take one chat record off the wire.</summary>
        public void Read(ref BitReader r)
        {
            // Record types not listed here are skipped without reading their body.
            switch ((ChatRecord)r.U8())
            {
                case ChatRecord.Line:
                    {
                        var line = ChatWire.ReadLine(ref r);
                        Hear(in line);
                        break;
                    }
                case ChatRecord.People:
                    // The same scratch list is refilled and handed over every time.
                    ChatWire.ReadPeople(ref r, _scratch);
                    People.SetAll(_scratch);
                    break;
                case ChatRecord.Joined:
                    {
                        var p = ChatWire.ReadPerson(ref r);
                        People.Upsert(in p);
                        break;
                    }
                case ChatRecord.Left:
                {
                    var peer = r.U64();
                    People.Remove(peer);
                    // Someone who leaves also stops showing as typing.
                    Typing.Remove(peer);
                    break;
                }
                case ChatRecord.Typing:
                    {
                        var peer = r.U64();
                        var on = r.U8() != 0;
                        // The tick is optional on the wire. When fewer than 32 bits remain, 0 is
                        // stored.
                        uint tick = r.BitsLeft >= 32 ? r.U32() : 0;
                        if (on)
                        {
                            Typing[peer] = tick;
                        }
                        else
                        {
                            Typing.Remove(peer);
                        }
                        break;
                    }
            }
        }

        /// <summary>Nothing carries over.</summary>
        public void Clear()
        {
            People.Clear();
            Log.Clear();
            Typing.Clear();
        }

        private readonly List<Person> _scratch = new List<Person>();
    }
}

using System;

namespace Net.Chat
{
    /// <summary>Where a chat line goes; one byte on the wire. Typing and AskPeople carry no speech.</summary>
    public enum ChatChannel : byte
    {
        None = 0,
        Say = 1,
        Shout = 2,
        Ooc = 3,
        Me = 4,
        Whisper = 5,
        Notice = 6,
        System = 7,
        Typing = 8,
        AskPeople = 9,
    }

    /// <summary>How a delivered line stands to the one who reads it.</summary>
    [Flags]
    public enum LineFlags : byte
    {
        None = 0,
        /// <summary>The reader said it.</summary>
        Mine = 1,
        /// <summary>Said to the reader alone.</summary>
        ToYou = 2,
        /// <summary>Said by staff.</summary>
        Staff = 4,
        /// <summary>Nobody was near enough to hear it.</summary>
        Unheard = 8,
    }

    /// <summary>What one chat record (Rec.Chat) carries: its first byte.</summary>
    public enum ChatRecord : byte
    {
        Line = 1,
        People = 2,
        Joined = 3,
        Left = 4,
        Typing = 5,
    }

    /// <summary>What a typed line asks for.</summary>
    public enum ChatAsk : byte
    {
        Nothing = 0,
        Send = 1,
        Reply = 2,
        Help = 3,
        Clear = 4,
        Emote = 5,
        Error = 6,
    }

    /// <summary>One typed line, read: what it asks, and with what.</summary>
    public struct ChatCommand
    {
        public ChatAsk Ask;
        public ChatChannel Channel;
        public string Text;
        /// <summary>Whom a whisper is for.</summary>
        public string To;
        /// <summary>The emote's name, lowercased.</summary>
        public string Emote;
        /// <summary>Why it could not be read, as a format, and the word it is about.</summary>
        public string Error;
        public string ErrorArg;
    }
}

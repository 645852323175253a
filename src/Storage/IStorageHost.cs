using Interaction;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Storage
{
    /// <summary>A thing in the world whose contents the storage window shows: a chest, a box or a trader's stock.</summary>
    public interface IStorageHost
    {
        /// <summary>The contents shown on the screen.</summary>
        StorageModel Model { get; }
        string Title { get; }
        /// <summary>The picture beside the title; null for none.</summary>
        PixelPaint Picture { get; }
        /// <summary>The owner's name shown on the screen; empty for none.</summary>
        string OwnerName { get; }
        /// <summary>How the contents stand towards who.</summary>
        Ownership WhoseTo(Character who);
        /// <summary>Who is robbed when the contents are taken unlawfully; null for no one.</summary>
        Character Victim();
        /// <summary>The lock on it; null for none.</summary>
        Lock LockPart { get; }
        bool IsOpen { get; }
        /// <summary>Called as the first window opens on it and as the last one closes.</summary>
        void Opened(bool open);
        /// <summary>Called as the screen turns to it or away from it.</summary>
        void Turned(bool open);
        /// <summary>The component in the scene that holds it.</summary>
        MonoBehaviour Body { get; }
    }
}

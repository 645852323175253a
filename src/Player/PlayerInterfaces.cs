/*
 * Declares the interfaces that drive a character, report a held item's use, play an instrument,
 * give an NPC's daily blocks of time, paint and damage a shield face, and carry a body's SimLod.
 */
using System.Collections.Generic;
using Modding.Graphs;
using UnityEngine;

namespace Player
{
    public interface ICharacterDriver
    {
        /// <summary>
        /// Drive gets the intent by ref, so it can change the caller's struct in place without a
        /// copy.
        /// </summary>
        void Drive(Character body, ref BodyIntent intent);
        bool Move(Character body, float fixedDt);
    }

    public interface IHeldUse
    {
        bool Using { get; }
        float HandAngle { get; }
        float BladeAngle { get; }
        float Radius { get; }
    }

    public interface IInstrument
    {
        bool Using { get; }
        bool Takes(int code);
        void Sound(int code);
    }

    [NoModNode]
    public interface INpcDay
    {
        int HeldBlock { get; }
        int BlockAt(float hour);
        int BlockAfter(float hour);
        bool LeaveEarly { get; }
        int CurrentBlock { get; }
        float HoursUntil(int block, float hour);
        float TravelMinutes(int block);
    }

    public interface IShieldFace
    {
        List<(Vector2 at, Color32 colour)> Chips { get; }
        List<ShieldTorn> Pieces { get; }
        float Left { get; }
        int Planks { get; }
        int Width { get; }
        int Height { get; }
        void Struck(Vector2 at, Vector2 way, WoundKind kind, float strength, float share);
        void Shatter();
        void Repaint(Color32[] front);
        /// <summary>
        /// The Draw methods write into arrays the caller supplies instead of returning new ones.
        /// </summary>
        void DrawFront(Color32[] into);
        void DrawBack(Color32[] into);
        void DrawSide(Color32[] into);
    }

    public interface ISimLodBody
    {
        SimLod Lod { get; set; }
        bool LodEngaged { get; }
        float LodReach { get; }
    }
}

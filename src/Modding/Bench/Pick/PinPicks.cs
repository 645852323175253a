using System;
using Modding.Graphs;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// What each input pin wants to be chosen from: a text pin by its node
    /// and its name, an object pin by the type it is built as.
    /// </summary>
    public static class PinPicks
    {
        /// <summary>
        /// Is this kind of object (a type, by name) one of the game's
        /// settings. Set from outside; with none set, no such pin is offered.
        /// </summary>
        public static Func<string, bool> AssetTypes;

        /// <summary>
        /// What to offer for an input pin; null when nothing fits.
        /// </summary>
        public static PickWant For(NodeDef def, PinDef pin)
        {
            // Only inputs are offered choices; an output pin or no pin gives null.
            if (pin == null || pin.Out) return null;
            switch (pin.Kind)
            {
                // With no node def, the pin-name cases still match, but not the node-dependent
                // ones: "" neither starts with a call nor contains "Merchant".
                case PinKind.Text: return ForText(def?.Id ?? "", pin.Name);
                case PinKind.Object: return ForObject(pin.Type);
            }
            return null;
        }
        public static PickWant ForObject(string type)
        {
            switch (type)
            {
                case "Player.ItemData": return new PickWant("an item", PickKind.Item);
                case "UnityEngine.GameObject": return new PickWant("a thing", PickKind.Thing);
                case "Story.Quest": return new PickWant("a quest", PickKind.Quest);
                case "UnityEngine.Sprite":
                case "UnityEngine.Texture2D":
                case "UnityEngine.Texture":
                    // Pictures and sounds carry the "res/" prefix; the other kinds carry none.
                    return new PickWant("a picture", PickKind.Picture) { Prefix = "res/" };
                case "UnityEngine.AudioClip":
                    return new PickWant("a sound", PickKind.Sound) { Prefix = "res/" };
                default:
                    // Any other type is offered only when AssetTypes is set and accepts it.
                    if (type == null || AssetTypes == null || !AssetTypes(type)) return null;
                    return new PickWant("one of the game's " + Short(type), PickKind.Asset) { Of = type };
            }
        }
        /// <summary>
        /// node must not be null; For passes "" in its place.
        /// </summary>
        public static PickWant ForText(string node, string pin)
        {
            switch (pin)
            {
                // A sound pin on a Game.Play call names a sound to play.
                case "sound" when node.StartsWith("call/Game.Play", StringComparison.Ordinal):
                    return new PickWant("a sound", PickKind.SoundSet);
                case "situation": return new PickWant("a situation", PickKind.Bark) { Optional = false };
                // "key" means a merchant only on a node whose id contains "Merchant", matched
                // case-sensitively.
                case "key" when node.Contains("Merchant"): return new PickWant("a merchant", PickKind.Merchant);
                case "itemId":
                // Both pin names pick from the "items" table.
                case "item": return new PickWant("an RP item", PickKind.Rp) { Of = "items" };
            }
            return null;
        }
        public static string Short(string type)
        {
            // "UnityEngine.Sprite" gives "Sprite"; a name without a dot comes back whole, and null
            // gives "".
            int d = type?.LastIndexOf('.') ?? -1;
            return d < 0 ? type ?? "" : type.Substring(d + 1);
        }
    }
}

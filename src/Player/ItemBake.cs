using System.Collections.Generic;
using static Core.Enums;
using Environment;
using Modes;
using Modes.ArenaAlpha;
using Modes.Battle;
using Modes.Brawl;
using Net;
using Net.Items;
using Saving;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player {
    /// <summary>
    /// The floor remembers what was dropped: a thing left lying in the world becomes a
    /// print of itself on the ground (CorpseBake), and the thing is taken away.
    ///
    /// Only a thing nobody has touched goes: not one in a hand, on a rack, in the air,
    /// claimed, or placed by the saved world. In a battle a thing goes once it has lain
    /// still long enough - sooner the more things lie around it. In a field a thing that
    /// fell with a death goes after a minute; anything else only when a heap lies where
    /// someone died lately. A thing a player threw, or one lying within a player's reach
    /// when first seen, stays in a field, and so does one in a private area. Anything
    /// with a living body beside it has its clock started again.
    /// </summary>
    public sealed class ItemBake : MonoBehaviour {
        public const float BattleWait = 60f;        // in a battle, with nothing else lying near
        public const float BattleLeast = 15f;       // and never sooner than this however big the heap
        public const float Heap = 8f;               // how far around a thing counts as its heap, m
        public const float FieldWait = 180f;        // in a field, before anything is looked at
        public const float FieldDeathNear = 12f;    // a death this near makes a field heap go
        public const float FieldDeathFor = 600f;    // for this long after it
        public const float DeathWait = 60f;         // a thing that fell with a death, in a field
        public const float DeathFallNear = 3f;      // how near a death a thing has to land to have fallen with it
        public const float DeathFallFor = 6f;       // and how soon after
        public const int FieldHeap = 8;             // how many others make a heap in a field
        /// <summary>
        /// Looks once a second, not every frame.
        /// </summary>
        private const float Every = 1f;
        /// <summary>
        /// A living body within 1.5 m starts a due thing's clock again.
        /// </summary>
        private const float Reach = 1.5f;
        /// <summary>
        /// Shifts under 5 cm do not count as moving.
        /// </summary>
        private const float Moved = 0.05f;
        private const float PlayersOwn = 3f;
        /// <summary>
        /// At most eight baked in one pass; the rest wait for the next second.
        /// </summary>
        private const int MostAtOnce = 8;

        private static ItemBake _runner;
        private float _next;

        private static readonly Dictionary<GameObject, Watch> Watched = new Dictionary<GameObject, Watch>();
        private static readonly List<GameObject> Lying = new List<GameObject>(128);
        private static readonly List<GameObject> Gone = new List<GameObject>(32);
        private static readonly List<GameObject> Due = new List<GameObject>(16);
        /// <summary>
        /// Kept oldest first, so scans from the end can stop at the first one too old.
        /// </summary>
        private static readonly List<(Vector2, float)> Deaths = new List<(Vector2, float)>();
        private static readonly List<Vector2> Players = new List<Vector2>();

        private sealed class Watch {
            public Vector2 At;
            public float Since;
            public bool Seen;
            public bool Kept;
            public bool Battle;
            public bool Fell;
        }

        // Statics outlive a play session in the editor: start each one clean.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            Watched.Clear();
            Deaths.Clear();
            _runner = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin() {
            // One runner, kept across scene loads.
            if (_runner != null) return;
            GameObject holder = new GameObject("Item bake") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(holder);
            _runner = holder.AddComponent<ItemBake>();
            // Taken off before it is added, so the handler is never attached twice.
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
            // Deaths in one scene never make things go in the next.
            SceneManager.sceneLoaded += (scene, mode) => Deaths.Clear();
        }

        public static bool Battle {
            get {
                GameMode mode = GameModes.Current;
                return mode is BrawlMode || mode is BattleMode || mode is ArenaMode;
            }
        }

        private static void Died(Damagable dead) {
            if (dead == null) return;
            Deaths.Add((dead.transform.position, Time.time));
            // Only the newest 256 deaths are kept.
            if (Deaths.Count > 256) Deaths.RemoveRange(0, Deaths.Count - 256);
        }

        // Prints the thing on the ground where it lies.
        public static bool Draw(GameObject thing) {
            if (thing == null || !thing.activeInHierarchy) return false;
            return CorpseBake.Bake(thing, null);
        }

        // Prints the thing and takes it away; with networked things the server expires it.
        public static void Bake(GameObject thing) {
            if (thing == null) return;
            // Forgotten first, so no clock is left for a thing that is going.
            Watched.Remove(thing);
            if (WorldThings.Live) {
                // Networked things are left for the server to print and remove; nothing is
                // destroyed here.
                ItemsServer.Expire(thing, true);
                return;
            }
            Draw(thing);
            Destroy(thing);
        }

        private void Update() {
            if (Time.time < _next) return;
            _next = Time.time + Every;
            // A client leaves this to the server, and so does a networked brawl.
            if (Authority.IsClient || (WorldThings.Live && GameModes.Current is BrawlMode)) {
                // Clocks are dropped, so when this side judges again every thing starts fresh.
                Watched.Clear();
                return;
            }
            bool battle = Battle;
            Gather(battle);
            Look(battle);
        }

        // Everything lying loose this second.
        private static void Gather(bool battle) {
            Lying.Clear();
            foreach (WeaponPickup weapon in WeaponPickup.LooseWeapons) {
                if (weapon != null && !weapon.IsEquipped && !weapon.IsFlying && weapon.RackSlot == null
                    && weapon.enabled && weapon.Interactable)
                    Lying.Add(weapon.gameObject);
            }
            foreach (Shield shield in Shield.All) {
                if (shield != null && shield.Dropped && !shield.Planted && shield.Owner == null && shield.Interactable)
                    Lying.Add(shield.gameObject);
            }
            foreach (LooseArmor armor in LooseArmor.All) {
                if (armor != null && armor.Interactable)
                    Lying.Add(armor.gameObject);
            }
            foreach (ItemPickup item in ItemPickup.All) {
                // Worn armour always counts; any other item only in a battle, and only a plain
                // one.
                if (item != null && !item.IsEquipped && item.Interactable && (Worn(item) || battle && Plain(item)))
                    Lying.Add(item.gameObject);
            }
            // Walked backwards so removing one does not skip the next.
            for (int i = Lying.Count - 1; i >= 0; i--) {
                GameObject thing = Lying[i];
                if (thing.transform.parent != null || !thing.activeInHierarchy || Placed(thing)
                    || (thing.TryGetComponent<FlyingPart>(out FlyingPart part) && part.Moving)
                    || InteractNet.Claimed(thing))
                    Lying.RemoveAt(i);
            }
        }

        private static bool Worn(ItemPickup item) {
            return item.GetComponentInChildren<ArmorPiece>(true) != null;
        }

        // An everyday thing, not one the story or a game hangs on.
        private static bool Plain(ItemPickup item) {
            ItemData data = item.ItemData;
            if (data == null) return false;
            switch (data.ItemType) {
                case ItemType.Key:
                case ItemType.Dice:
                case ItemType.Quest:
                case ItemType.Book:
                case ItemType.Tool:
                    return false;
                default:
                    return true;
            }
        }

        // Put there by the saved world and not yet taken by anyone.
        private static bool Placed(GameObject go) {
            string id = SaveWorld.BornIdOf(go);
            return id != null && !SaveWorld.Taken.Contains(id);
        }

        private static void Look(bool battle) {
            float now = Time.time;
            Players.Clear();
            IReadOnlyList<PlayerMovement> bodies = PlayerBodies.All;
            for (int i = 0; i < bodies.Count; i++) {
                if (bodies[i] != null && bodies[i].IsAlive)
                    Players.Add(bodies[i].transform.position);
            }

            // Anything not seen again this pass is forgotten below.
            foreach (Watch w in Watched.Values) w.Seen = false;
            foreach (GameObject thing in Lying) {
                Vector2 at = thing.transform.position;
                if (!Watched.TryGetValue(thing, out Watch w)) {
                    // Whether it fell with a death and whether it is kept are judged only the
                    // first time it is seen.
                    w = new Watch { At = at, Since = now, Battle = battle, Fell = !battle && FellAt(at, now) };
                    w.Kept = ItemBakeRules.Kept(battle, at, Players, PlayersOwn,
                        thing.TryGetComponent<WeaponPickup>(out WeaponPickup weapon) && weapon.ThrownBy is PlayerMovement);
                    Watched[thing] = w;
                }
                w.Seen = true;
                // Moved, or the mode changed under it: its clock starts again.
                if ((at - w.At).sqrMagnitude > Moved * Moved || w.Battle != battle) {
                    w.At = at;
                    w.Since = now;
                    w.Battle = battle;
                }
            }

            Gone.Clear();
            foreach (KeyValuePair<GameObject, Watch> pair in Watched) {
                // A destroyed thing reads as null here and is dropped as well.
                if (!pair.Value.Seen || pair.Key == null) Gone.Add(pair.Key);
            }
            foreach (GameObject thing in Gone) Watched.Remove(thing);

            Due.Clear();
            foreach (GameObject thing in Lying) {
                // Every thing in Lying was given a watch above and marked seen, so this never
                // misses.
                Watch w = Watched[thing];
                if (w.Kept) continue;
                // The shortest wait comes first: 15 s in a battle, 60 s for a thing that fell with
                // a death, 180 s otherwise.
                if (now - w.Since < (battle ? BattleLeast : w.Fell ? DeathWait : FieldWait)) continue;
                if (Reached(w.At)) {
                    w.Since = now;
                    continue;
                }
                int near = Near(w.At);
                if (battle) {
                    // Nothing near waits 60 s; ten others near wait 60 / 2.5 = 24 s; thirty wait
                    // 10.9 s, raised to 15.
                    if (now - w.Since < Mathf.Clamp(BattleWait / (1f + 0.15f * near), BattleLeast, BattleWait)) continue;
                } else if (!w.Fell && (near < FieldHeap || !DiedNear(w.At, now))) {
                    continue;
                }
                if (!w.Fell && PrivateArea.At(w.At) != null) continue;
                Due.Add(thing);
                if (Due.Count >= MostAtOnce) break;
            }
            // Baked after the scan, so every heap count in this pass sees the same things.
            foreach (GameObject thing in Due) Bake(thing);
        }

        // A living body within reach of it.
        private static bool Reached(Vector2 at) {
            foreach (Character body in Character.All) {
                if (body != null && body.IsAlive && ((Vector2)body.transform.position - at).sqrMagnitude <= Reach * Reach)
                    return true;
            }
            return false;
        }

        // How many other things lie in its heap.
        private static int Near(Vector2 at) {
            int count = 0;
            foreach (GameObject thing in Lying) {
                if (((Vector2)thing.transform.position - at).sqrMagnitude <= Heap * Heap) count++;
            }
            // The thing itself is within its own heap, so it is taken off the count.
            return count - 1;
        }

        // Whether it landed beside a death just now.
        private static bool FellAt(Vector2 at, float now) {
            for (int i = Deaths.Count - 1; i >= 0; i--) {
                (Vector2 where, float when) = Deaths[i];
                // Deaths older than 6 s end the scan, since everything before them is older still.
                if (now - when > DeathFallFor) break;
                if ((where - at).sqrMagnitude <= DeathFallNear * DeathFallNear) return true;
            }
            return false;
        }

        // Whether anyone died near it lately.
        private static bool DiedNear(Vector2 at, float now) {
            for (int i = Deaths.Count - 1; i >= 0; i--) {
                if (now - Deaths[i].Item2 > FieldDeathFor) break;
                if ((Deaths[i].Item1 - at).sqrMagnitude <= FieldDeathNear * FieldDeathNear) return true;
            }
            return false;
        }
    }
}

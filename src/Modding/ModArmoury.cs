/*
 * Lays the mods' weapons, armour pieces and whole outfits out on the ArenaAlpha map each time that
 * scene loads. Weapons and Stands work out where each new rack, floor weapon and stand goes from
 * the grid the map's own racks and stands stand in, as measured by Grid. They queue each spot with
 * a deferred build action in the shared Laying list. Loaded then runs every action at once or,
 * past AtOnce entries, hands the list to a Nearby component, which builds an entry only when a
 * player body comes within 18 units of it, up to six per tenth of a second.
 */
using System;
using System.Collections.Generic;
using Interaction;
using Player;
using Testing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modding
{
    // The mods' weapons and pieces, put out on the ArenaAlpha map: weapons go on copies of the
    // map's weapon racks or on the floor, pieces and whole outfits on copies of its armour
    // stands.
    public static class ModArmoury
    {
        /// <summary>
        /// Filled by Weapons and Stands during one Loaded call with where each rack, floor weapon
        /// or stand goes and the action that builds it; emptied before and after, so entries never
        /// carry over to the next load.
        /// </summary>
        private static readonly List<(Vector2 at, Action make)> Laying = new List<(Vector2, Action)>();

        // Past this many, racks and stands are made only as somebody comes near.
        private const int AtOnce = 150;
        private const float Near = 18f;

        // Weapons too long for a rack: they are laid on the floor, like the firearms.
        private static readonly HashSet<string> Long = new HashSet<string>
        {
            "Maul", "Pike", "HandCannon", "Zweihander", "Flamberge",
            "Gigacleaver", "Gigascythe", "Gigamaul", "Gigagreataxe",
        };

        /// <summary>
        /// Registers Loaded with the scene manager once the game starts; Loaded itself decides for
        /// each scene whether to act.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // Taken off first, so the handler is never added twice.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Nothing is laid out outside play mode, on any other scene, or when the mods bring no
            // weapon, piece or outfit.
            if (!Application.isPlaying || scene.name != "ArenaAlpha"
                || (Mods.Weapons.Count == 0 && Mods.Pieces.Count == 0 && ModSets.Sets.Count == 0))
            {
                return;
            }
            Laying.Clear();
            try
            {
                // Both calls only queue entries in Laying; nothing is built until their total
                // count has chosen how the building is done.
                Weapons(scene);
                Stands(scene);
                // Example: 200 entries exceed AtOnce (150), so a Nearby holder in the arena scene
                // builds them as players approach; 40 entries are all built right away.
                if (Laying.Count > AtOnce)
                {
                    GameObject holder = new GameObject("Mod armoury");
                    SceneManager.MoveGameObjectToScene(holder, scene);
                    // AddRange copies the entries into Nearby's own list, so clearing Laying
                    // afterwards leaves them queued there.
                    holder.AddComponent<Nearby>().Take(Laying);
                    Debug.Log("[Mods] the Test Map's " + Laying.Count
                        + " mod racks and stands are made as you come near them");
                }
                else
                {
                    foreach ((_, Action make) in Laying)
                    {
                        make();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while measuring or building stops the rest of the layout here and is
                // only logged; the map itself still loads.
                Debug.LogWarning("[Mods] the Test Map's mod armoury could not be laid out: " + ex.Message);
            }
            Laying.Clear();
        }

        private static void Weapons(Scene scene)
        {
            // Firearms and long weapons lie on the floor; the rest go on racks.
            var racked = new List<GameObject>();
            var standing = new List<GameObject>();
            foreach (string path in Mods.Weapons)
            {
                GameObject prefab = Saving.Content.Prefab("thing/" + path);
                if (prefab == null || prefab.GetComponentInChildren<WeaponPickup>(true) == null)
                {
                    continue;
                }
                // Firearms go to the floor, as do weapons whose Mods.BaseOf id, or their own path
                // when that gives none, is in Long.
                bool own = prefab.GetComponentInChildren<Firearms.Firearm>(true) != null
                    || Long.Contains(Mods.BaseOf(path) ?? path);
                (own ? standing : racked).Add(prefab);
            }
            if (racked.Count == 0 && standing.Count == 0)
            {
                return;
            }
            var all = new List<WeaponRack>();
            // Only active racks in the loading scene with at least one slot count; racks in other
            // loaded scenes are skipped.
            foreach (WeaponRack rack in UnityEngine.Object.FindObjectsByType<WeaponRack>(FindObjectsInactive.Exclude))
            {
                if (rack.gameObject.scene == scene && rack.slots.Length > 0)
                {
                    all.Add(rack);
                }
            }
            // Racks kept under "Weapons" are preferred when there are any.
            var test = all.FindAll(r => r.transform.parent != null && r.transform.parent.name == "Weapons");
            if (test.Count > 0)
            {
                all = test;
            }
            (_, float right, float top, float beneath, float across, float down) =
                ModArmoury.Grid(all.ConvertAll(r => (Vector2)r.transform.position), 1.5f, 2.6f);
            // Grid returned zeros for the empty list, so the floor row is placed from fixed
            // numbers instead: it starts at x = -6 + 1.5 = -4.5 and lies at y = 1 - 2.6 = -1.6.
            if (all.Count == 0)
            {
                // No racks at all: every weapon goes on the floor.
                standing.AddRange(racked);
                racked.Clear();
                right = -6f;
                beneath = 1f;
                across = 1.5f;
                down = 2.6f;
            }
            WeaponRack template = all.Count > 0 ? all[0] : null;
            // New racks continue the grid the map's racks stand in, to the right of them, as
            // many rows deep as the map's.
            int depth = all.Count > 0
                ? Mathf.Max(1, Mathf.RoundToInt((top - beneath) / down) + 1) : 1;
            int each = template != null ? template.slots.Length : 3;
            // Each pass queues one new rack holding the next each weapons, filling a column depth
            // rows deep before the next column. Example: map racks at y 10 and 7.4 with down 2.6
            // give depth 2; with 3 slots and 7 weapons, passes 0, 1, 2 land at column 0 rows 0 and
            // 1, then column 1 row 0, and that last rack holds only weapon 6.
            for (int pair = 0; pair * each < racked.Count; pair++)
            {
                int column = pair / depth;
                int row = pair % depth;
                // The for variable is shared by every pass, so the lambda captures this copy to
                // keep its own rack number and weapon range.
                int start = pair;
                // Column 0 sits one step right of the rightmost map rack: with right 10 and across
                // 1.5, it is at x 11.5.
                Vector3 at = new Vector3(right + across * (column + 1), top - down * row,
                    template.transform.position.z);
                // The action reads racked and template when it runs, which may be well after this
                // method has returned.
                Laying.Add((at, () =>
                {
                    GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, at,
                        template.transform.rotation, template.transform.parent);
                    copy.name = "Mod rack " + (start + 1);
                    WeaponRack rack = copy.GetComponent<WeaponRack>();
                    var on = new List<WeaponPickup>();
                    // Weapons start*each up to the next rack's first go on this rack, stopping at
                    // the list's end; a copy without a pickup is left off.
                    for (int i = start * each; i < racked.Count && i < (start + 1) * each; i++)
                    {
                        WeaponPickup made = Made(racked[i], at, scene);
                        if (made != null)
                        {
                            on.Add(made);
                        }
                    }
                    rack.startingWeapons = on.ToArray();
                }));
            }
            // The floor weapons lie in a row one step below the lowest racks.
            float beyond = beneath - down;
            for (int i = 0; i < standing.Count; i++)
            {
                GameObject prefab = standing[i];
                // Example: right 10 and across 1.5 put floor weapons at x 11.5, 13.1, 14.7 and so
                // on, one down-step below the lowest racks.
                Vector3 at = new Vector3(right + across + i * 1.6f, beyond, 0f);
                Laying.Add((at, () => Made(prefab, at, scene)));
            }
            Debug.Log("[Mods] the Test Map has the mods' " + (racked.Count + standing.Count)
                + " weapons laid out");
        }

        private static WeaponPickup Made(GameObject prefab, Vector3 at, Scene scene)
        {
            // Instantiate with no parent puts the copy in the active scene, which need not be the
            // one loading, hence the move below.
            GameObject copy = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            copy.name = prefab.name;
            if (copy.scene != scene)
            {
                SceneManager.MoveGameObjectToScene(copy, scene);
            }
            // Null when the copy has no pickup; the rack builder leaves such a copy off its rack.
            return copy.GetComponentInChildren<WeaponPickup>(true);
        }

        private static void Stands(Scene scene)
        {
            if (Mods.Pieces.Count == 0 && ModSets.Sets.Count == 0)
            {
                return;
            }
            var ours = new List<ArmorStand>();
            foreach (ArmorStand stand in UnityEngine.Object.FindObjectsByType<ArmorStand>(FindObjectsInactive.Exclude))
            {
                // Only stands with a body prefab can serve as the template that Dress copies from.
                if (stand.gameObject.scene == scene && stand.bodyPrefab != null)
                {
                    ours.Add(stand);
                }
            }
            if (ours.Count == 0)
            {
                return;
            }
            (float left, float right, _, float beneath, float across, float down) =
                ModArmoury.Grid(ours.ConvertAll(s => (Vector2)s.transform.position), 1.2f, 3.4f);
            // Stands per row, from the width of the map's stands: stands at x 0, 1.2 and 2.4 give
            // round(2.4 / 1.2) + 1 = 3.
            int rowed = Mathf.Max(1, Mathf.RoundToInt((right - left) / across) + 1);
            int i = 0;
            // One stand per piece, in rows as wide as the map's stands, below them.
            foreach (string path in Mods.Pieces)
            {
                GameObject prefab = Saving.Content.Prefab("thing/" + path);
                if (prefab == null)
                {
                    continue;
                }
                // Piece i sits in column i % rowed of row 1 + i / rowed below the lowest map
                // stand; with rowed 3, piece i 4 is in column 1, two rows down.
                Vector3 at = new Vector3(left + across * (i % rowed), beneath - down * (1 + i / rowed),
                    ours[0].transform.position.z);
                // i counts only pieces with a prefab and is bumped here, so names start at Mod
                // stand 1 and i ends as the number of stands queued.
                string named = "Mod stand " + (++i);
                Laying.Add((at, () =>
                {
                    // ours[0] is the template for every new stand, and ModOutfit.Dressed is called
                    // only when the stand is built.
                    ModArmoury.Dress(ours[0], named, at, ModOutfit.Dressed(prefab, 2).ToArray());
                }));
            }
            Debug.Log("[Mods] the Test Map has the mods' " + i + " pieces on stands");
            // The mods' whole outfits (ModSets), one stand apiece on the rows beneath the pieces.
            int later = (i + rowed - 1) / rowed;
            int full = 0;
            foreach (ModSets.Set worn in ModSets.Sets)
            {
                Vector3 at = new Vector3(left + across * (full % rowed), beneath - down * (1 + later + full / rowed),
                    ours[0].transform.position.z);
                Laying.Add((at, () => ModArmoury.Dress(ours[0], "Mod set " + worn.Title, at, worn.Pieces.ToArray())));
                full++;
            }
            if (full > 0)
            {
                Debug.Log("[Mods] the Test Map has the mods' " + full + " whole outfits on stands");
            }
        }

        private static void Dress(ArmorStand template, string name, Vector3 at, GameObject[] pieces)
        {
            GameObject holder = new GameObject(name);
            // Parented without keeping the world position, then moved to at, which is a world
            // position.
            holder.transform.SetParent(template.transform.parent, false);
            holder.transform.position = at;
            ArmorStand stand = holder.AddComponent<ArmorStand>();
            stand.bodyPrefab = template.bodyPrefab;
            stand.offset = template.offset;
            stand.pieces = pieces;
            // The new stand gets a trigger circle matching the template's, so its trigger area is
            // the same.
            var copied = holder.AddComponent<CircleCollider2D>();
            copied.isTrigger = true;
            // the template's trigger circle, or a default one when it has none
            if (template.TryGetComponent(out CircleCollider2D bound))
            {
                copied.radius = bound.radius;
                copied.offset = bound.offset;
            }
            else
            {
                copied.radius = 0.5f;
                copied.offset = new Vector2(0f, 0.6f);
            }
        }

        // The bounds of the given positions (left, right, top, bottom) and the smallest step
        // between neighbours along a row and down a column; the given steps where there is none.
        private static (float left, float right, float top, float bottom, float across, float down) Grid(
            List<Vector2> at, float across, float down)
        {
            // With no positions the bounds are all zero and callers get the given steps back.
            if (at.Count == 0)
            {
                return (0f, 0f, 0f, 0f, across, down);
            }
            float left = float.MaxValue;
            float right = float.MinValue;
            float top = float.MinValue;
            float bottom = float.MaxValue;
            float stepAcross = float.MaxValue;
            float stepDown = float.MaxValue;
            foreach (Vector2 p in at)
            {
                left = Mathf.Min(left, p.x);
                right = Mathf.Max(right, p.x);
                top = Mathf.Max(top, p.y);
                bottom = Mathf.Min(bottom, p.y);
                // Every pair is compared, so the cost grows with the square of the count. Pairs
                // within 0.3 in y are row neighbours, within 0.3 in x column neighbours; a point
                // against itself is neither. Example: (0,0), (1.5,0), (0,-2.6) give across 1.5 and
                // down 2.6.
                foreach (Vector2 q in at)
                {
                    float dx = Mathf.Abs(p.x - q.x);
                    float dy = Mathf.Abs(p.y - q.y);
                    if (dx > 0.3f && dy < 0.3f)
                    {
                        stepAcross = Mathf.Min(stepAcross, dx);
                    }
                    if (dy > 0.3f && dx < 0.3f)
                    {
                        stepDown = Mathf.Min(stepDown, dy);
                    }
                }
            }
            return (left, right, top, bottom,
                stepAcross < float.MaxValue ? stepAcross : across,
                stepDown < float.MaxValue ? stepDown : down);
        }
    }

    // Holds the racks and stands still to be made and makes them, a few at a time, once a
    // player comes within reach of where they go.
    internal sealed class Nearby : MonoBehaviour
    {
        /// <summary>
        /// Entries still waiting; each is removed just before it is built, so one that throws is
        /// not tried again.
        /// </summary>
        private readonly List<(Vector2 at, Action make)> _left = new List<(Vector2, Action)>();
        private const int EachLook = 6;
        private const float LookEvery = 0.1f;
        private float _next;

        public void Take(List<(Vector2 at, Action make)> laid)
        {
            _left.AddRange(laid);
        }

        private void Update()
        {
            // Once every entry is built the component stops updating.
            if (_left.Count == 0)
            {
                enabled = false;
                return;
            }
            // Unscaled time, so the checks keep going while the game's time scale is slowed or
            // zero.
            if (Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 0.1f;
            // from the far end, so one taken does not shift the indexes of the ones to come
            for (int turned = 0, i = _left.Count - 1; i >= 0 && turned < 6; i--)
            {
                // At most six entries are built per look, and only those within reach of a player,
                // so a crowd of racks appears over several looks rather than in one frame.
                if (!Close(_left[i].at))
                {
                    continue;
                }
                Action make = _left[i].make;
                _left.RemoveAt(i);
                turned++;
                // A failing build is logged and the rest of this look goes on.
                try
                {
                    make();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Mods] a mod rack or stand could not be made: " + ex.Message);
                }
            }
        }

        private static bool Close(Vector2 at)
        {
            foreach (PlayerMovement body in PlayerBodies.All)
            {
                // Squared distance against 18 squared avoids a square root; any one player body
                // within 18 units is enough, and null entries are skipped.
                if (body != null && ((Vector2)body.transform.position - at).sqrMagnitude < 18f * 18f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

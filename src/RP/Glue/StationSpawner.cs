using System;
using System.Collections.Generic;
using Environment;
using Interaction;
using RP.Crafting;
using RP.Data;
using RP.Mining;
using RP.Stations;
using RP.Weapons;
using UnityEngine;

namespace RP.Glue
{
    /// <summary>
    /// The craft plan's places, built under one root with nothing in the scene editor.
    ///
    /// A station's look is made of GenKit props whose positions live in plan_stations.json.
    ///
    /// A station can also be found in the scene rather than built (its Reuse name), so a prefab
    /// already placed in a scene stands and only gets the functionality.
    /// </summary>
    public static class StationSpawner
    {
        /// <summary>The plan, beside the other hand-edited RP data.</summary>
        public const string PlanFile = "plan_stations.json";

        /// <summary>
        /// Spawn looks up the root by this name, so repeated spawns put their stations under the
        /// same root.
        /// </summary>
        public const string RootName = "RP Village Stations";

        public static StationPlan LoadPlan()
        {
            string json = RpResources.ReadText(PlanFile);
            // A missing or empty plan gives an empty plan, so the village spawns nothing and does
            // not fail.
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogWarning("[RP stations] Resources/RP/plan_stations.json is missing");
                return new StationPlan();
            }
            return StationPlan.Parse(json);
        }

        public static List<GameObject> SpawnVillage(Data.RpWorldState world = null)
        {
            StationHost host = StationHost.Ensure(world);
            var plan = LoadPlan();

            RpDataSet data = RpItemRegistry.Data;
            // The host world's station types are used when it has a world, else the registry's.
            // Problems only warn and spawning still goes ahead.
            foreach (string problem in plan.Validate(host.World?.Data.Stations ?? data.Stations,
                data.Traders, data.Recipes))
            {
                Debug.LogWarning("[RP stations] plan: " + problem);
            }

            List<GameObject> spawned = Spawn(plan);
            Debug.Log($"[RP stations] {spawned.Count} stations of the {plan.Village} plan in place " +
                      $"({plan.Stations.Count} planned)");
            return spawned;
        }

        /// <summary>All of <paramref name="plan"/>'s stations that are not built yet, each with
        /// a trigger area and the component its type implies. Reused scene GameObjects are found
        /// before a new one is built. The scene is listed once for all of them.</summary>
        public static List<GameObject> Spawn(StationPlan plan)
        {
            var spawned = new List<GameObject>();
            var root = GameObject.Find(RootName) ?? new GameObject(RootName);
            RpDataSet data = RpItemRegistry.Data;
            // The scene is listed lazily, only when some entry has a Reuse name. Objects built
            // later in this loop are not in the list.
            List<Transform> scene = null;

            foreach (PlannedStation station in plan.Stations)
            {
                // Skipping entries that already stand lets Spawn run again without duplicating
                // stations.
                if (Already(station)) continue;
                StationType def = data.Stations.Type(station.Type);
                if (def == null)
                {
                    Debug.LogWarning($"[RP stations] {station}: unknown type, skipped");
                    continue;
                }

                GameObject go = null;
                if (!string.IsNullOrEmpty(station.Reuse))
                {
                    scene ??= SceneTransforms();
                    go = Find(scene, station.Reuse, new Vector2((float)station.X, (float)station.Y), (float)plan.ReuseRadius);
                    if (go == null)
                        Debug.Log($"[RP stations] {station.Id}: no '{station.Reuse}' within {plan.ReuseRadius} u " +
                                  "- building its look instead");
                }

                bool found = go != null;
                if (!found)
                {
                    // Already checks for this "RP " + Id name.
                    go = new GameObject("RP " + station.Id);
                    go.transform.SetParent(root.transform, false);
                    go.transform.position = new Vector3((float)station.X, (float)station.Y, 0f);
                }
                else
                {
                    // A child by the built name under the found object, so it counts as built.
                    var built = new GameObject("RP " + station.Id);
                    built.transform.SetParent(go.transform, false);
                }

                // A reused scene object already has its art, so it only gets the entry's own Look,
                // if any. A built object gets the plan's full look.
                List<LookPart> look = found ? (station.Look ?? new List<LookPart>()) : plan.LookOf(station);
                List<GameObject> parts = Build(go.transform, look, station.Flip);

                var area = go.AddComponent<BoxCollider2D>();
                area.isTrigger = true;
                // The trigger is at least 0.8 x 0.6 units: a type 0.5 wide gets 0.8.
                area.size = new Vector2(Mathf.Max(0.8f, (float)def.Width), Mathf.Max(0.6f, (float)def.Height));
                // The size is in its own local units, so the plan's flip leaves it alone.
                Vector3 lossy = go.transform.lossyScale;
                // Dividing by the lossy scale keeps the world size: at scale 2 the local 0.4
                // covers 0.8 units. Abs keeps the size positive, and 0.01 keeps it from dividing
                // by zero.
                area.size = new Vector2(area.size.x / Mathf.Max(0.01f, Mathf.Abs(lossy.x)),
                                        area.size.y / Mathf.Max(0.01f, Mathf.Abs(lossy.y)));

                Attach(go, station, parts);
                spawned.Add(go);
            }

            return spawned;
        }

        /// <summary>Whether a plan entry stands already: the active host holds its station, or a
        /// scene object already uses its name.</summary>
        static bool Already(PlannedStation s)
        {
            if (StationHost.Active != null && StationHost.Active.Station(s.Key) != null)
                return true;
            // GameObject.Find only sees active objects, so an inactive built station is not
            // counted here.
            return GameObject.Find("RP " + s.Id) != null;
        }

        static void Attach(GameObject at, PlannedStation s, List<GameObject> parts)
        {
            switch (s.Type)
            {
                // Grindstones and mine entrances get their own component, never a CraftStation. An
                // existing one on a reused object is kept.
                case "Grindstone":
                    if (at.GetComponent<Grindstone>() == null) at.AddComponent<Grindstone>();
                    return;
                case "MineEntrance":
                    MineEntrance mine = at.GetComponent<MineEntrance>();
                    if (mine == null) mine = at.AddComponent<MineEntrance>();
                    mine.mineKey = s.Id;
                    return;
            }

            var station = at.AddComponent<CraftStation>();
            station.stationType = s.Type;
            station.planId = s.Id;
            station.trader = s.Trader ?? "";
            // An OwnerActor of 0 means no owner; otherwise the owner is "steam:" plus the number.
            station.ownerAccount = s.OwnerActor != 0 ? "steam:" + s.OwnerActor : "";
            if (s.Type == "CharcoalPile") station.stateLooks = PileLooks(at.transform, parts, s.Flip);
        }

        /// <summary>The pile's four looks over the props its plan built: the pile itself,
        /// Milier_Smoking, Milier_Burned, and Milier_Smoking again with a vent flame. Only the
        /// first stays active.</summary>
        static GameObject[] PileLooks(Transform under, List<GameObject> built, bool flip)
        {
            var looks = new GameObject[4];
            // If the plan built no props, this is null, and state 0 shows nothing.
            looks[0] = built.Count > 0 ? built[0] : null;

            // Each Build call makes its own "RP look" child. Milier_Smoking is built twice, so the
            // vent flame can go on one copy only.
            List<GameObject> smoking = Build(under, new List<LookPart>
                { new LookPart { Prop = "Milier_Smoking" } }, flip);
            List<GameObject> burned = Build(under, new List<LookPart>
                { new LookPart { Prop = "Milier_Burned" } }, flip);
            List<GameObject> flame = Build(under, new List<LookPart>
                { new LookPart { Prop = "Milier_Smoking" } }, flip);
            looks[1] = smoking.Count > 0 ? smoking[0] : null;
            looks[2] = burned.Count > 0 ? burned[0] : null;
            looks[3] = flame.Count > 0 ? flame[0] : null;

            // The downdraught: a contained flame at the vent of the last look.
            if (looks[3] != null) VentFlame(looks[3].transform);

            // Each hidden entry is the prop itself, not its "RP look" parent.
            for (int i = 1; i < looks.Length; i++)
                if (looks[i] != null) looks[i].SetActive(false);
            return looks;
        }

        /// <summary>A small contained flame on the pile's look, shown and hidden with the look
        /// it sits on.</summary>
        static void VentFlame(Transform pile)
        {
            var go = new GameObject("RP vent");
            // The object stays inactive while Fire is set up, so the component first wakes with
            // these settings.
            go.SetActive(false);
            go.transform.SetParent(pile, false);
            // At the prefab's vent.
            go.transform.localPosition = new Vector3(0.25f, 0.55f, 0f);
            var fire = go.AddComponent<Fire>();
            fire.spreading = Fire.Spreading.Contained;
            fire.radius = 0.12f;
            fire.size = 0.45f;
            fire.onSurface = false;
            fire.height = 0.5f;
            fire.rainPutsOut = false;
            // The vent flame stays put: it never spreads, catches people, scorches or goes out in
            // rain.
            fire.catchesPeople = 0f;
            fire.scorch = false;
            fire.embers = false;
            fire.smokeColour = new Color(0.78f, 0.7f, 0.25f, 0.6f);
            fire.lightIntensity = 0.6f;
            fire.lightRadius = 2.5f;
            go.SetActive(true);
        }

        static List<GameObject> Build(Transform under, List<LookPart> look, bool flip)
        {
            var objects = new List<GameObject>();
            GenKit kit = GenKit.Loaded;
            // An empty look returns before the kit check, so it raises no missing-kit warning.
            if (look == null || look.Count == 0) return objects;
            if (kit == null)
            {
                Debug.LogWarning("[RP stations] Resources/Generators/GenKit is missing: stations are built without props");
                return objects;
            }

            // The props go under a child that undoes a mirrored owner's sign, so the plan's
            // flip alone decides their facing.
            var prop = new GameObject("RP look").transform;
            prop.SetParent(under, false);
            Vector3 st = under.lossyScale;
            // For example, an owner at lossy x -2 gets a -1 child here, so the props see +2.
            prop.localScale = new Vector3(st.x < 0 ? -1f : 1f, 1f, 1f);
            foreach (LookPart part in look)
            {
                GameObject source = kit.Find(part.Prop);
                if (source == null)
                {
                    Debug.LogWarning($"[RP stations] GenKit has no '{part.Prop}'");
                    continue;
                }
                // Offsets mirror with the station: Dx 0.3 becomes -0.3 when flipped.
                float dx = (float)part.Dx * (flip ? -1f : 1f);
                GameObject made = UnityEngine.Object.Instantiate(source, prop);
                // The position is set in world space, so Dx and Dy are world units whatever the
                // owner's scale.
                made.transform.position = under.position + new Vector3(dx, (float)part.Dy, 0f);
                // A part mirrors only when its own flip differs from the station's. A flipped part
                // in a flipped station keeps the prefab's facing.
                if (part.Flip != flip)
                {
                    Vector3 ls = made.transform.localScale;
                    made.transform.localScale = new Vector3(-ls.x, ls.y, ls.z);
                }
                objects.Add(made);
            }
            return objects;
        }

        static List<Transform> SceneTransforms()
        {
            return new List<Transform>(UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        }

        static GameObject Find(List<Transform> scene, string name, Vector2 near, float radius)
        {
            GameObject best = null;
            // Starting at radius squared admits only objects within the radius. On equal distance
            // the later one wins, and radius 0 needs an exact match.
            float bestDist = radius * radius;
            foreach (Transform t in scene)
            {
                // A transform destroyed since listing compares equal to null.
                if (t == null || t.name != name) continue;
                float d = ((Vector2)t.position - near).sqrMagnitude;
                if (d <= bestDist) { bestDist = d; best = t.gameObject; }
            }
            return best;
        }
    }
}

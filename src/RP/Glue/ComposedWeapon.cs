using System;
using System.Collections.Generic;
using Net.Replication;
using Newtonsoft.Json.Linq;
using Player;
using RP.Weapons;
using Saving;
using UnityEngine;

namespace RP.Glue
{
    /// <summary>
    /// Makes a weapon be its build: swap the build and the weapon becomes that - the prefab it
    /// maps to, its durability and its stats written back into the components the game already has.
    /// </summary>
    public class ComposedWeapon : MonoBehaviour, ISaved
    {
        // The build the weapon is now, as text: what is saved, and applied at Start on a weapon placed in a scene.
        [Tooltip("The weapon's parts (RP.Weapons.WeaponBuild text), e.g. blade:BladeLong@q72|guard:GuardS|grip:GripWire|pommel:PommelPear. On a weapon placed in a scene it is applied when the scene starts; the prefab must be the one the blade or head maps to.")]
        [SerializeField] private string build;

        /// <summary>The build the weapon is now — to the held weapon's display and the edge rules.</summary>
        public WeaponBuild Build { get; private set; }

        /// <summary>The numbers it was made with — what the hit delivers, the swing carries and the edge is shaped by.</summary>
        public WeaponStats Stats { get; private set; }

        /// <summary>What the weapon was before the first change, taken from the prefab the first time this
        /// runs (Baseline's own words).</summary>
        [Serializable]
        private struct Own
        {
            public bool read;
            public float[] damage;       // per hitbox, in the hierarchy's order
            public float[] poise;
            public float windup, recovery, swing, handGuard, armorPierce;
            public bool oneHanded;
            public Sprite sprite, sheathed, scabbard;
            public string name, description;
        }
        /// <summary>
        /// Serialized with the component, so an instance of a prefab starts with the prefab's
        /// originals. Stats are always scaled from these, never from values an earlier build wrote.
        /// </summary>
        [SerializeField, HideInInspector] private Own own;

        private bool _found;
        private Baseline _base;
        private ProceduralWeapon _weapon;
        private MeleeWeapon _melee;
        private WeaponPickup _pickup;
        private readonly List<WeaponDamage> _hitboxes = new List<WeaponDamage>();

        public string SavedText => build ?? "";
        public SavePhase Phase => SavePhase.Early;

        private void Start()
        {
            // The scene placed the weapon with its build in the Inspector: apply it now, the game being
            // ready - Awake of a Start-of-scene weapon runs before its components are.
            if (Build == null && !string.IsNullOrEmpty(build)) Apply(build);
        }

        /// <summary>The component, wherever the weapon is composed — the prefab's, the instance's, which often differ.</summary>
        public static ComposedWeapon Ensure(GameObject weapon)
        {
            if (weapon == null) return null;
            // Adds the component when the object has none.
            return weapon.TryGetComponent(out ComposedWeapon c) ? c : weapon.AddComponent<ComposedWeapon>();
        }

        /// <summary>
        /// Become this build: the prefab it maps to with its parts on it, durability and stats. A nonsense
        /// build leaves the weapon as it was (and says so); a build that makes nothing is made as its mended
        /// one where it can be. The text is kept either way.
        /// </summary>
        public bool Apply(string text)
        {
            // Empty text returns before the text is kept, so the old build stays.
            if (string.IsNullOrEmpty(text)) return false;
            bool made;
            if (!WeaponBuild.TryParse(text, out var b, out var why))
            {
                // The text is still what the weapon IS: the next save writes the parts the
                // reader could not read, untouched — only what can be made is applied.
                Debug.LogWarning($"[RP weapons] {name}: a build that does not read ('{text}': {why}) - left as it is, kept for the next save", this);
                made = false;
            }
            else if (Make(b, out why)) made = true;
            else
            {
                // Still a weapon, but not of this patch (an old parts list, a prefab given away): made
                // of what it can be made of, and the text — the saved text is still what it IS — keeps the parts
                // the reader could not read, to reach the next patch that can make them.
                var mended = WeaponRules.Mend(WeaponLooks.Book, b);
                // A mend equal to the build would fail the same way, so it is only tried when it
                // differs.
                made = mended != null && !mended.Equals(b) && Make(mended, out _);
                Debug.LogWarning(made
                    ? $"[RP weapons] {name}: {b} no longer makes a weapon ({why}) - made as {mended}; its own parts are kept for the next save"
                    : $"[RP weapons] {name}: {b}: {why} - left as it is, kept for the next save", this);
            }
            // This overwrites the text Make stored, so the save keeps exactly what was given,
            // including parts that did not read or make.
            build = text;
            return made;
        }

        /// <summary>Become this build; a build that makes nothing leaves the weapon as it was (and says so).</summary>
        public bool Apply(WeaponBuild b)
        {
            // Unlike the text form, a build that fails is not kept.
            if (Make(b, out var why)) return true;
            if (b != null) Debug.LogWarning($"[RP weapons] {name}: {b}: {why} - left as it is", this);
            return false;
        }

        /// <summary>Make the weapon become <paramref name="b"/> — the prefab it maps to with its parts on it, durability and stats.</summary>
        private bool Make(WeaponBuild b, out string why)
        {
            why = null;
            if (b == null) { why = "no build"; return false; }
            // Applying the same build again succeeds with nothing redone.
            if (Build != null && Build.Equals(b)) return true;

            var book = WeaponLooks.Book;
            why = WeaponRules.Check(book, b);
            if (why != null) { why = "makes no weapon: " + FitReason.Words(why); return false; }
            string prefab = WeaponRules.PrefabOf(book, b);
            string held = Saving.Content.ThingId(gameObject);
            // A build never swaps the object; only a weapon already of its prefab is composed,
            // matched as "thing/" plus the prefab name.
            if (held != "thing/" + prefab) { why = $"is a {prefab}, this is {held}"; return false; }
            if (!Find()) { why = "no ProceduralWeapon to compose"; return false; }

            var stats = WeaponStats.Derive(book, b, _base, RpItemRegistry.Defs);
            if (stats == null) { why = "no numbers for it"; return false; }

            // The hit: every hitbox (a wooden sword's own is 0 — a toy does no harm, 149).
            float k = (float)WeaponStats.Ratio(stats.Damage, _base.Damage);
            float p = (float)WeaponStats.Ratio(stats.Poise, _base.Poise);
            for (int i = 0; i < _hitboxes.Count; i++)
            {
                // Scaled from the originals, so applying builds in turn never compounds.
                _hitboxes[i].damage = own.damage[i] * k;
                _hitboxes[i].poiseDamage = own.poise[i] * p;
            }
            // Timing is written only on melee weapons.
            if (_melee != null)
            {
                _melee.windupTime = (float)stats.Windup;
                _melee.recovery = (float)stats.Recovery;
                _melee.swingDurationScale = (float)stats.Swing;
            }
            _weapon.handGuard = (float)stats.HandGuard;
            _weapon.armorPierce = (float)stats.ArmorPierce;

            // The edge: its quality, its brittleness, its dulling — and the sharpness held
            // under what the quality allows.
            _weapon.edgeQuality = stats.Quality;
            _weapon.edgeBrittle = stats.Brittle;
            _weapon.edgeDullRate = (float)stats.DullRate;
            float keen = Sharpening.Edge.KeenCap(stats.Quality);
            // Sharpness is only lowered to the cap, never raised.
            _weapon.sharpness = Mathf.Min(_weapon.sharpness, keen);
            if (_weapon.edgeKeenness != null)
                for (int i = 0; i < _weapon.edgeKeenness.Length; i++) _weapon.edgeKeenness[i] = Mathf.Min(_weapon.edgeKeenness[i], keen);

            // The face: a sword wears the look of its build, or its own faces where none matches.
            if (b.Kind == BuildKind.Sword)
            {
                // Other kinds keep whatever look they have. A sword with no matching look returns
                // to its own faces with no edge sprite.
                var look = WeaponLooks.For(b, own.sprite);
                if (look != null)
                    _weapon.SetLook(look.Drawn, look.Sheathed, look.Scabbard, look.Edge);
                else
                    _weapon.SetLook(own.sprite, own.sheathed, own.scabbard, null);     // the supplied sword (or an unmatched metal): its own faces
            }

            // What it is called and how it reads — on the pickup it becomes once dropped.
            if (_pickup != null)
            {
                // A build with no name of its own takes the prefab's.
                _pickup.displayName = stats.Name ?? own.name;
                _pickup.description = WeaponText.Describe(b, stats, Core.Loc.T, id => RpItemRegistry.Defs.Item(id)?.NameEn, own.description);
            }
            Build = b;
            Stats = stats;
            // The build's own text form; Apply(string) then puts back the text it was given.
            build = b.ToText();
            return true;
        }

        /// <summary>Find the weapon's parts and record what it was made of — once, from the prefab as it came (from an instance they are edited).</summary>
        private bool Find()
        {
            // Read once per component, so hitboxes added later are not seen.
            if (_found) return true;
            // Inactive children are included.
            _weapon = GetComponentInChildren<ProceduralWeapon>(true);
            if (_weapon == null) return false;
            _melee = _weapon as MeleeWeapon;
            _pickup = GetComponent<WeaponPickup>();
            _hitboxes.Clear();
            _hitboxes.AddRange(GetComponentsInChildren<WeaponDamage>(true));

            // The serialized record is kept while it matches the hitboxes, and read afresh when
            // never read or when the hitbox count differs. A non-melee weapon records 0.3 windup,
            // 0.2 recovery and 1 swing.
            if (!own.read || own.damage == null || own.poise == null || own.damage.Length != _hitboxes.Count)
            {
                own = new Own
                {
                    read = true,
                    damage = new float[_hitboxes.Count], poise = new float[_hitboxes.Count],
                    windup = _melee != null ? _melee.windupTime : 0.3f,
                    recovery = _melee != null ? _melee.recovery : 0.2f,
                    swing = _melee != null ? _melee.swingDurationScale : 1f,
                    handGuard = _weapon.handGuard, armorPierce = _weapon.armorPierce, oneHanded = _weapon.oneHanded,
                    sprite = _weapon.Icon, sheathed = _weapon.sheathedSprite, scabbard = _weapon.scabbardSprite,
                    name = _pickup != null ? _pickup.displayName : null, description = _pickup != null ? _pickup.description : null,
                };
                for (int i = 0; i < _hitboxes.Count; i++) { own.damage[i] = _hitboxes[i].damage; own.poise[i] = _hitboxes[i].poiseDamage; }
            }
            // The baseline is the first hitbox's damage and poise, or 1 where there is no hitbox.
            _base = new Baseline
            {
                Damage = own.damage.Length > 0 ? own.damage[0] : 1f,
                Poise = own.poise.Length > 0 ? own.poise[0] : 1f,
                Windup = own.windup, Recovery = own.recovery, Swing = own.swing,
                HandGuard = own.handGuard, ArmorPierce = own.armorPierce, OneHanded = own.oneHanded,
            };
            _found = true;
            return true;
        }

        /// <summary>
        /// With no build, nothing is saved.
        /// </summary>
        public JToken Save() => string.IsNullOrEmpty(build) ? null : new JValue(build);

        public void Load(JToken data)
        {
            // Only a string is applied; anything else leaves the weapon as it is.
            if (data is JValue v && v.Type == JTokenType.String) Apply((string)v);
        }
    }

    /// <summary>Making a weapon from a build where it is made.</summary>
    public static class ComposedWeapons
    {
        /// <summary>
        /// Spawn a weapon of <paramref name="b"/> where it would be made. The prefab it maps to,
        /// carrying the build, so a pickup gives the same weapon back into a hand; a rotation other than
        /// none is applied. Null when the build is no weapon.
        /// </summary>
        public static GameObject Spawn(WeaponBuild b, Vector3 at, Quaternion rotation)
        {
            var book = WeaponLooks.Book;
            string why = WeaponRules.Check(book, b);
            // The build is checked before the catalog is touched.
            if (why != null) { Debug.LogWarning($"[RP weapons] {b} makes no weapon: {FitReason.Words(why)}"); return null; }
            string prefab = "thing/" + WeaponRules.PrefabOf(book, b);

            var source = Saving.Content.Prefab(prefab);
            // The catalog entry must exist and hold a ProceduralWeapon.
            if (source == null || source.GetComponentInChildren<ProceduralWeapon>(true) == null)
            {
                Debug.LogWarning($"[RP weapons] {b}: '{prefab}' is no weapon in the catalog");
                return null;
            }

            // The build rides the thing, as it rides a preserved one (Saving.Things): appearing
            // through the host's own path it reaches every viewer as a create, and the weapon reads its
            // build at bind (one spawner to maintain).
            var blob = Saving.Things.Pack(WeaponState.Write(null, b.ToText(), null));
            var thing = Net.Items.WorldItems.SpawnThing(source, at, Vector2.zero, blob);
            if (thing == null) return null;
            // An identity rotation leaves the rotation the spawn gave.
            if (rotation != Quaternion.identity) thing.transform.rotation = rotation;
            // A weapon that cannot become its build is not handed out.
            if (!ComposedWeapon.Ensure(thing).Apply(b))
            {
                // Through the host's own removal: the viewers are told, the thing leaves the saved pack,
                // and a destroyed object is not left registered for the next one to reuse its id.
                Net.Replication.NetEntities.Remove(Net.Replication.NetEntities.IdOf(thing), (byte)Net.Wire.Sim.DespawnReason.Destroyed);
                UnityEngine.Object.Destroy(thing);
                return null;
            }
            return thing;
        }

        public static GameObject Spawn(string buildText, Vector3 at, Quaternion rotation)
        {
            // Text that does not read is logged and gives null, like a build that makes nothing.
            if (!WeaponBuild.TryParse(buildText, out var b, out var why)) return Fail(buildText, why);
            return Spawn(b, at, rotation);
        }

        private static GameObject Fail(string text, string why)
        {
            Debug.LogWarning($"[RP weapons] build '{text}' does not read: {why}");
            return null;
        }

        /// <summary>
        /// Hand a crafted weapon to a character: carried into the hand if there is room, else
        /// dropped at <paramref name="at"/>.
        /// </summary>
        public static GameObject Give(Crafting.CraftEvent e, CharacterInventory to, Vector3 at)
        {
            // Only an assembled event with a build yields a weapon.
            if (e == null || e.Kind != Crafting.CraftEventKind.Assembled || string.IsNullOrEmpty(e.Build)) return null;
            var weapon = Spawn(e.Build, at, Quaternion.identity);
            if (weapon == null) return null;

            var pickup = weapon.GetComponent<WeaponPickup>();
            // A weapon with no pickup stays where it spawned, and one that cannot be carried is
            // dropped at at. Either way the weapon is returned.
            if (to != null && pickup != null && to.Carry(pickup)) return weapon;
            if (pickup != null) pickup.Drop(at);
            return weapon;
        }
    }
}

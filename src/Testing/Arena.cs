using UnityEngine;

namespace Testing
{
    /// <summary>
    /// Brings people into a fight to order - that many, of that quality, at those gates - and
    /// takes them out again. What the player does when they do is its own concern; this is only
    /// the bringing and the taking away. <para />
    /// The player is never added to either side; those sent as foes go for the player, those sent
    /// as friends go for the nearest foe.
    /// </summary>
    public class Arena : MonoBehaviour
    {
        /// <summary>
        /// A kind of fighter, spelled over a kit that is already made (<see cref="Player.NpcKit"/>) -
        /// the brigand, the watchman, the mercenary - plus how good it is.
        /// </summary>
        [System.Serializable]
        public class Kind
        {
            [Tooltip("What dialogue commands call them by.")]
            public string id;

            [Tooltip("The name on the roll, in English.")]
            public string name;

            [Tooltip("What they wear and fight with: a kit in Resources/Kits (NpcKit).")]
            public string kit;

            [Tooltip("How unwilling they are to kill until their foe shows it means to (NpcBrain.chivalry).")]
            [Range(0f, 1f)]
            public float chivalry;

            [Tooltip("How well they fight before the roll's skill is laid over it.")]
            [Range(0f, 1f)]
            public float skill = 0.5f;
        }

        /// <summary>Which half of the scene someone is to be brought in on.</summary>
        public enum Side
        {
            Foes,
            Friends
        }

        /// <summary>The arena in this scene, or null where there is none.</summary>
        public static Arena Instance { get; private set; }

        public Kind[] kinds = new Kind[0];

        [Tooltip("Where those against the player come in.")]
        public Transform[] foeGates = new Transform[0];

        [Tooltip("Where those beside the player come in.")]
        public Transform[] friendGates = new Transform[0];

        [Tooltip("Seconds a body lies before it is carried off.")]
        public float corpseTime = 40f;

        /// <summary>Handed to the outfitter for those sent as friends.</summary>
        private const string FriendsArms = "Zvolen";

        /// <summary>A skill above 1 makes a fighter perfect; this is such a skill.</summary>
        public const float Perfect = 2f;

        public GameObject npcPrefab;

        public GameObject horsePrefab;

        private readonly System.Collections.Generic.List<Player.Character> _sent =
            new System.Collections.Generic.List<Player.Character>();

        private readonly System.Collections.Generic.List<GameObject> _gear =
            new System.Collections.Generic.List<GameObject>();

        private int _nextGate;

        private void Awake()
        {
            // The last arena to wake becomes the one the dialogue commands use.
            Instance = this;
        }

        private void OnEnable()
        {
            Damagable.AnyDied += Fell;
        }

        private void OnDisable()
        {
            Damagable.AnyDied -= Fell;
            // The instance is cleared only if it is this one, so disabling a second arena does not
            // hide the first.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>How many of those sent are still on their feet.</summary>
        public int Standing
        {
            get
            {
                int standing = 0;
                foreach (var body in _sent)
                {
                    if (body != null && body.IsAlive)
                    {
                        standing++;
                    }
                }
                return standing;
            }
        }

        private void Update()
        {
            // The count is written to dialogue memory every frame, so conversations can read how
            // many are left.
            Dialogue.DialogueManager.Memory.Set("arena_standing", Standing);
        }

        /// <summary>The kind with that id (case-blind), or null.</summary>
        public Kind Find(string id)
        {
            foreach (var kind in kinds)
            {
                if (kind != null && string.Equals(kind.id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    return kind;
                }
            }
            return null;
        }

        /// <summary>
        /// Brings <paramref name="count"/> of <paramref name="kind"/> in on <paramref name="side"/>,
        /// spaced along its gates, and sets them fighting: the Friendly's move toward the nearest foe,
        /// the Foe's toward the player. <paramref name="skill"/>, where not negative, overrides the
        /// kind's own.
        /// </summary>
        public void Send(Kind kind, int count, Side side, float skill = -1f)
        {
            if (kind == null || npcPrefab == null)
            {
                return;
            }

            var gates = side == Side.Foes ? foeGates : friendGates;
            for (int i = 0; i < count; i++)
            {
                // Gates are taken in turn, and the turn carries on across calls, so two single
                // sends land at different gates. With no gates, everyone comes in at the arena
                // itself, each scattered within 0.8 units.
                var spot = (Vector2)(gates.Length > 0 ? gates[_nextGate++ % gates.Length] : transform).position
                    + Random.insideUnitCircle * 0.8f;
                // A negative skill means "use the kind's own", so any value of zero or more
                // overrides it.
                StartCoroutine(Come(kind, spot, side, skill >= 0f ? skill : kind.skill));
            }
        }

        private System.Collections.IEnumerator Come(Kind kind, Vector2 at, Side side, float skill)
        {
            var body = Player.BodyKit.Make(npcPrefab, at);
            body.name = TestText.T(kind.name);
            var brain = body.GetComponent<Player.NpcBrain>();
            if (brain != null)
            {
                brain.faction = side == Side.Foes ? Core.Enums.Faction.Bandit : Core.Enums.Faction.Player;
                brain.setCourage = true;
                brain.courageLevel = 0.95f;
                brain.fearless = true;
                brain.setSkill = true;
                // Skill is capped at 1 here, and anything over 1 makes the fighter perfect
                // instead. For example, Perfect (2) gives skillLevel 1 with perfect set.
                brain.skillLevel = Mathf.Min(skill, 1f);
                brain.perfect = skill > 1f;
                brain.chivalry = kind.chivalry;
                brain.wanderRadius = 4f;
            }

            // Only friends get FriendsArms; foes pass null. The seed is drawn from 0 up to, but
            // not including, int.MaxValue.
            var armed = Player.Outfitter.Dress(brain, Player.NpcKit.Find(kind.kit),
                side == Side.Friends ? FriendsArms : null, Random.Range(0, int.MaxValue), false);
            Player.BodyKit.Wake(body);
            // The body is listed before the wait. Everyone from the same call is therefore already
            // in _sent when friends look for a foe after it, as when test_battle sends foes and
            // friends together.
            _sent.Add(body.GetComponent<Player.Character>());

            // The given gear is read and a target chosen only after this wait. The body may have
            // died or gone in the meantime, hence the check below.
            yield return new WaitForSeconds(0.3f);
            if (armed != null && armed.Given != null)
            {
                _gear.Add(armed.Given.gameObject);
            }

            if (brain == null || !brain.IsAlive)
            {
                yield break;
            }
            brain.SetHome(transform.position);
            // Friends only look among bodies this arena sent. With no standing foe, they are left
            // without a target.
            var target = side == Side.Foes ? Player.PlayerMovement.Find() : NearestFoe(brain.transform.position);
            if (target != null)
            {
                brain.Attack(target);
            }
        }

        /// <summary>The standing body of the opposite side that stands nearest.</summary>
        private Player.Character NearestFoe(Vector2 from)
        {
            Player.Character nearest = null;
            float best = float.MaxValue;
            foreach (var body in _sent)
            {
                // Only the Bandit faction counts as a foe, because that is the faction Come gives
                // to those sent as foes.
                if (body == null || !body.IsAlive || body.faction != Core.Enums.Faction.Bandit)
                {
                    continue;
                }
                float d = ((Vector2)body.transform.position - from).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = body;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Puts things to a body by each piece's own layer - the way the pickup puts a takeoff on,
        /// minus the animator.
        /// </summary>
        public static void Dress(GameObject body, System.Collections.Generic.IEnumerable<GameObject> clothes)
        {
            if (clothes is null)
            {
                return;
            }

            foreach (var piece in clothes)
            {
                if (piece == null || !piece.TryGetComponent(out Player.ArmorPiece armour))
                {
                    continue;
                }
                var part = Player.Outfit.SpotOf(armour.layer);
                // Hands and feet take a pair, one per side; head pieces go on the head; any other
                // spot goes on the body.
                var stops = part == Player.Outfit.Spot.Hands
                    ? new[] { "HandL", "HandR" }
                    : part == Player.Outfit.Spot.Feet ? new[] { "FootL", "FootR" }
                    : part == Player.Outfit.Spot.Head ? new[] { "Head" }
                    : new[] { "Body" };
                foreach (var stop in stops)
                {
                    // A body lacking a stop simply gets nothing there.
                    var spot = Player.BodyKit.Find(body.transform, stop);
                    if (spot == null)
                    {
                        continue;
                    }
                    var mine = Object.Instantiate(piece, spot);
                    mine.name = piece.name;
                    mine.transform.localPosition = Vector3.zero;
                    mine.transform.localRotation = Quaternion.identity;
                }
            }
            // Arranged once, after every piece is on.
            Player.Outfit.Arrange(body.transform);
        }

        private void Fell(Damagable who)
        {
            if (who == null)
            {
                return;
            }
            var character = who.GetComponent<Player.Character>();
            // Only bodies this arena sent are carried off. The player and others who die are left
            // alone.
            if (character != null && _sent.Contains(character))
            {
                Player.DespawnFade.Schedule(character.gameObject, corpseTime, 2f);
            }
        }

        /// <summary>Takes everyone brought in back out, and the things brought for them.</summary>
        public void Clear()
        {
            var inventory = Player.CharacterInventory.Instance;
            foreach (var gear in _gear)
            {
                if (gear == null)
                {
                    continue;
                }
                var pickup = gear.GetComponentInChildren<Player.WeaponPickup>(true);
                // Gear the player holds (a weapon pickup in a hand or a quickslot) is kept.
                // Everything else goes, including all of it when there is no inventory.
                if (pickup == null || inventory == null || !Holds(inventory, pickup))
                {
                    Destroy(gear);
                }
            }

            foreach (var body in _sent)
            {
                if (body != null)
                {
                    Destroy(body.gameObject);
                }
            }
            _sent.Clear();
            // Kept gear is dropped from the list too, so a later Clear never takes it.
            _gear.Clear();
        }

        /// <summary>
        /// Whether the player holds <paramref name="item"/>: in either hand or in a quickslot.
        /// </summary>
        public static bool Holds(Player.CharacterInventory inventory, Component item)
        {
            if (inventory == null || item == null)
            {
                return false;
            }
            if (inventory.CurrentWeaponHeld == item || inventory.OffHandHeld == item)
            {
                return true;
            }
            // Only quickslots 0 to 4 are looked at.
            for (int i = 0; i < 5; i++)
            {
                if (inventory.InSlot(i) == item)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Restores the player's body and its wounds.</summary>
        public static void Heal()
        {
            var player = Player.PlayerMovement.Find();
            if (player == null || !player.IsAlive)
            {
                return;
            }
            var stats = player.GetComponent<Player.CharacterStats>();
            if (stats != null)
            {
                stats.SetHealth(stats.MaxHealth, false);
            }
            var wounds = player.GetComponent<Player.Wounds>();
            if (wounds != null)
            {
                // A copy is walked so that dressing a wound can change wounds.All without breaking
                // the loop.
                foreach (var wound in new System.Collections.Generic.List<Player.Wounds.Wound>(wounds.All))
                {
                    wounds.Dress(wound);
                }
            }
        }

        /// <summary>
        /// Brings a horse in by the player's side - plain for a ride, or decked for war - set not
        /// to wander, so what gets tested is the tack and the armour.
        /// </summary>
        public void BringHorse(bool war)
        {
            var player = Player.PlayerMovement.Find();
            if (horsePrefab == null || player == null)
            {
                return;
            }
            // 1.6 units to the right of the player and 0.4 below.
            var at = (Vector2)player.transform.position + new Vector2(1.6f, -0.4f);
            var mount = Object.Instantiate(horsePrefab, at, Quaternion.identity);
            mount.name = "Horse";
            if (mount.TryGetComponent(out Animals.Horse horse))
            {
                horse.wander = 0f;
                if (war)
                {
                    horse.Tack(true, Animals.Saddle.War, Animals.Livery.Red);
                    horse.Armour(true, Animals.ArmourSkin.Plate, Animals.ArmourFinish.Bright);
                }
                else
                {
                    horse.Tack(true, Animals.Saddle.Riding, Animals.Livery.Own);
                }
            }
        }

        /// <summary>
        /// Registered once after the first scene loads. Each command reads Instance when it runs,
        /// so it uses whichever arena is current, or does nothing without one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Commands()
        {
            Dialogue.DialogueManager.RegisterCommand("test_wave", (conversation, command) =>
            {
                var arena = Instance;
                if (arena == null)
                {
                    return false;
                }
                var kind = arena.Find(command.Arg(0));
                // A bad or missing count leaves 0 or 1, and the clamp below turns either into at
                // least 1 and at most 12.
                int.TryParse(command.Arg(1, "1"), out int count);
                var side = string.Equals(command.Arg(2, "foes"), "friends",
                    System.StringComparison.OrdinalIgnoreCase) ? Side.Friends : Side.Foes;
                // The invariant culture reads "0.8" the same on every locale. An unparseable skill
                // leaves 0, which counts as an override, not the kind's own.
                float.TryParse(command.Arg(3, "-1"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float skill);
                if (kind == null)
                {
                    Debug.LogWarning($"[Arena] <<test_wave {command.Arg(0)}>>: no such kind - "
                        + $"peasant, brigand, watchman, shieldman, marksman, mercenary or knight.");
                }
                else
                {
                    arena.Send(kind, Mathf.Clamp(count, 1, 12), side, skill);
                }
                return false;
            });
            Dialogue.DialogueManager.RegisterCommand("test_spar", (conversation, command) =>
            {
                // An unknown kind comes back null, and Send then brings nobody.
                Instance?.Send(Instance.Find(command.Arg(0, "mercenary")), 1, Side.Foes);
                return false;
            });
            Dialogue.DialogueManager.RegisterCommand("test_battle", (conversation, command) =>
            {
                var arena = Instance;
                if (arena != null)
                {
                    arena.Send(arena.Find("brigand"), 3, Side.Foes);
                    arena.Send(arena.Find("watchman"), 3, Side.Friends);
                }
                return false;
            });
            Dialogue.DialogueManager.RegisterCommand("test_clear", (conversation, command) =>
            {
                Instance?.Clear();
                return false;
            });
            Dialogue.DialogueManager.RegisterCommand("test_heal", (conversation, command) =>
            {
                Heal();
                return false;
            });
            Dialogue.DialogueManager.RegisterCommand("test_horse", (conversation, command) =>
            {
                // Anything but "war" (case-blind), including no argument, brings a riding horse.
                Instance?.BringHorse(string.Equals(command.Arg(0), "war",
                    System.StringComparison.OrdinalIgnoreCase));
                return false;
            });
        }
    }
}

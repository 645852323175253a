using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// Shows every combatant as an arrowhead above them, coloured by what they are about to do, so blocking the
    /// wrong way no longer needs a reticle to tell you which way is open.
    ///
    /// White  — stance only: nothing is swung at them right now.
    /// Green  — a guard up on the lane a strike is coming into.
    /// Orange — winding up: the blow is pulled back, and the mark turns from white to orange as it chambers.
    /// Red    — the swing has started.
    /// Yellow — the parry moment: a block now would parry.
    ///
    /// Drawn only in combat mode, and only for the player's actual opponents: the engaged enemy near you, the
    /// locked target, and a duel. No markers for every NPC on screen.
    ///
    /// One static spawns it the first time anything loads, which keeps it out of every scene and prefab, and a
    /// single sprite made in code is used by every mark. The direction a mark points comes from Lane.Direction.
    public class StanceMarks : MonoBehaviour
    {
        const float Within = 5f; // a stance can be met at most a blade's reach away
        const float Around = 0.5f; // how far from the body's centre a mark stands
        const float WallAround = 0.3f; // how far from the body's centre a wall mark stands

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Make()
        {
            if (Core.Headless.Active) return; // no sprites device, no renderer.
            // Returns if one already exists, so a StanceMarks placed in a scene is not doubled.
            if (FindAnyObjectByType<StanceMarks>() != null) return;
            var go = new GameObject("Stance Marks");
            go.AddComponent<StanceMarks>();
        }

        void Awake()
        {
            // The spawn runs once, so this object must survive scene loads or the marks would stop
            // after the first scene.
            DontDestroyOnLoad(gameObject);
            // Unlit sprite renderer: plain sprite materials read broken under the URP
            // world lighting.
            var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            // Shader.Find returns null when the URP shader is absent from the build, so the
            // built-in sprite shader is used instead.
            if (shader == null) shader = Shader.Find("Sprites/Default");
            _material = new Material(shader) { name = "Stance Marks", hideFlags = HideFlags.HideAndDontSave };
            _chevron = Chevron();
        }

        // A filled arrowhead with a dark rim, so it reads against the sky and against pale ground. 13x9 px at
        // 32 px/unit: about 0.4 units across, small enough not to cover the head it stands for.
        static readonly string[] Shape =
        {
            "......#......",
            ".....#o#.....",
            "....#ooo#....",
            "...#ooooo#...",
            "..#ooo#ooo#..",
            ".#ooo#.#ooo#.",
            "#ooo#...#ooo#",
            "#oo#.....#oo#",
            ".##.......##."
        };

        static Sprite Chevron()
        {
            // Every row of Shape must be as long as the first, or line[x] throws. 13 px wide at 32
            // px/unit is about 0.41 units.
            int w = Shape[0].Length, h = Shape.Length;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            for (int row = 0; row < h; row++)
            {
                var line = Shape[h - 1 - row]; // the texture's row 0 is the bottom
                for (int x = 0; x < w; x++)
                {
                    char c = line[x];
                    // The fill is white so the renderer's colour tints it exactly, and the
                    // near-black rim stays dark under any tint. Any other character is
                    // transparent.
                    Color colour = c == '#' ? new Color(0.05f, 0.04f, 0.04f, 1f)
                        : c == 'o' ? Color.white
                        : Color.clear;
                    tex.SetPixel(x, row, colour);
                }
            }
            // Apply uploads the SetPixel writes; without it the sprite shows none of them.
            tex.Apply();
            // The pivot is at the centre, so a mark rotates about its own middle.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 32f);
        }

        Material _material;
        Sprite _chevron;

        class Mark
        {
            public float shown;
            public int lane = int.MinValue;
            public float angle = float.NaN;
            public float pop;
            // The arrowhead, and two copies of it standing either side of the body when a full guard walls it.
            public SpriteRenderer sprite;
            public readonly SpriteRenderer[] wall = new SpriteRenderer[2];

            public void Enable(bool main, bool walled)
            {
                sprite.enabled = main;
                foreach (var w in wall) w.enabled = walled;
            }
        }

        readonly Dictionary<Character, Mark> _marks = new();
        readonly List<Character> _fighting = new();
        readonly List<Character> _gone = new();

        // Colours
        static readonly Color Resting = new(1f, 1f, 1f, 0.45f);
        static readonly Color Up = Color.white;
        static readonly Color Met = new(0.35f, 1f, 0.45f, 1f);
        static readonly Color Winding = new(1f, 0.55f, 0.1f, 1f);
        static readonly Color Coming = new(1f, 0.12f, 0.08f, 1f);
        static readonly Color Perfect = new(1f, 0.92f, 0.35f, 1f);

        readonly Dictionary<Character, MeleeWeapon> _weapons = new();
        float _nextWeaponLook;
        float _nextPlayerLook;
        int _localSeen;
        PlayerMovement _player;

        void LateUpdate()
        {
            // The local player can change with no event to wait on (load, respawn, own-character flip), so it is
            // looked up again whenever it is missing or the local binding has changed.
            if (_player == null && Time.unscaledTime >= _nextPlayerLook || Net.Bodies.LocalBinding.Changed(ref _localSeen))
            {
                // Unscaled time, so the lookup keeps retrying while the game is paused.
                _nextPlayerLook = Time.unscaledTime + 0.25f; // a character can arrive without changing the
                _player = PlayerMovement.Find();             // combatant set, and nothing else retries.
            }
            if (Time.time >= _nextWeaponLook)
            {
                // Re-reads who is wielding what every few frames, so a sheathed or disarmed combatant stops showing —
                // and a character who arrived after the first reading gets looked at. Cheap next to a GetComponent for
                // every NPC on screen, every frame.
                _nextWeaponLook = Time.time + 0.5f;
                // Clearing makes the next WeaponOf call for each body look its weapon up afresh.
                // Time.time is scaled, so with the time scale at 0 the cache is not refreshed.
                _weapons.Clear();
            }
            Gather();

            // Keys are collected and removed after the loop, because removing from a Dictionary
            // while enumerating it throws.
            _gone.Clear();
            foreach (var pair in _marks)
            {
                // Unity's == reports a destroyed character as null while the dictionary still
                // holds its key. The marks are children of this object, not of the character, so
                // they outlive it and must be destroyed here.
                if (pair.Key == null) // the character was destroyed
                {
                    if (pair.Value.sprite != null) Destroy(pair.Value.sprite.gameObject);
                    foreach (var wall in pair.Value.wall)
                        if (wall != null) Destroy(wall.gameObject);
                    _gone.Add(pair.Key);
                    continue;
                }
                // Bodies out of the fight are hidden but kept, so their marks are reused if they
                // return.
                if (!_fighting.Contains(pair.Key)) pair.Value.Enable(false, false);
            }
            foreach (var gone in _gone) _marks.Remove(gone);

            // _fighting is empty whenever _player is null, because Gather returns early, so
            // _player.FaceLock is only read with a player present. Only the player and the locked
            // target get the whole mark; everyone else shows just their blows.
            foreach (var who in _fighting)
                Show(who, who == _player || who == _player.FaceLock);
        }

        /// Whoever the player can be fighting right now: an enemy close enough to be in the fight, the
        /// character being locked onto, or an opponent in a duel. Everyone else on screen is left unmarked.
        void Gather()
        {
            _fighting.Clear();
            // The marks stand for the fight: out of combat mode and without a lock-on there are none.
            if (_player == null || !_player.IsAlive || (!_player.InCombatMode && _player.FaceLock == null)) return;

            var here = (Vector2)_player.transform.position;
            foreach (var other in NpcSquad.After(_player))
            {
                var offset = (Vector2)other.transform.position - here;
                // Flag checks run before the range test, which compares squared distances: within
                // 5 units means at most 25.
                if (!other.IsFighting || other.Downed || other.IsRangedFighter || offset.sqrMagnitude > Within * Within) continue;
                if (WeaponOf(other) == null) continue; // unarmed: nothing to read off it.
                if (Visor.Sight(_player, offset) < 0.6f) continue; // not marked where the player cannot see it.
                _fighting.Add(other);
            }

            // A player opponent: marked when locked onto, or when standing, near and in sight.
            var bodyGuard = PlayerBodies.Foe(_player, Within);
            // A locked-on player foe skips the range, down and sight tests. Any other player foe
            // must be standing, within 5 units, with sight of at least 0.6.
            if (bodyGuard != null && bodyGuard.IsAlive && WeaponOf(bodyGuard) != null
                && (_player.FaceLock == bodyGuard
                    || (!bodyGuard.IsDown && ((Vector2)bodyGuard.transform.position - here).sqrMagnitude <= Within * Within
                        && Visor.Sight(_player, (Vector2)bodyGuard.transform.position - here) >= 0.6f)))
                _fighting.Add(bodyGuard);
            var locked = _player.FaceLock;
            // The lock is the one exception to distance.
            if (locked is NpcBrain targetNpc && targetNpc.IsAlive && !targetNpc.Downed && !targetNpc.IsRangedFighter && WeaponOf(locked) != null && !_fighting.Contains(locked))
                _fighting.Add(locked);

            // Once anyone is in the fight, the armed player's own mark is shown too.
            if (_fighting.Count > 0 && WeaponOf(_player) != null) _fighting.Add(_player);
        }

        MeleeWeapon WeaponOf(Character who)
        {
            // A cached weapon is reused only while it exists, is enabled and is not stowed.
            // Anything else, a cached null included, is looked up again.
            if (!_weapons.TryGetValue(who, out var weapon) || weapon == null || !weapon.enabled || weapon.Stowed)
            {
                weapon = ProceduralWeapon.Wielded(who) as MeleeWeapon;
                _weapons[who] = weapon;
            }
            return (weapon != null && weapon.enabled) ? weapon : null;
        }

        void Show(Character who, bool whole)
        {
            var weapon = WeaponOf(who);
            var stance = who.Stance;
            // A guarding body is never treated as attacking, whatever its weapon is doing.
            var attacking = weapon != null && (weapon.IsAttacking || WindingUp(weapon, who)) && !who.IsGuarding;

            if (!whole)
            {
                // A distant body shows only what it is about to swing — its stance is in its animation.
                if (attacking) ShowBlow(who, weapon);
                else Hide(who);
                return;
            }

            // Recovering from a hit: a faint red mark on the stance.
            if (who.GuardRecovering)
            {
                Place(who, stance, new Color(1f, 0.3f, 0.3f, 0.35f), 0.7f);
                return;
            }

            // A raised shield that cannot parry, or a full block: the body is walled on every lane.
            var shield = Shield.On(who);
            // && binds tighter than ||: a raised non-parrying shield walls the body even
            // mid-attack, while a full block walls it only when not attacking. Guard recovery is
            // checked first, so a recovering body never shows the wall.
            if (shield != null && !shield.canParry && shield.Raised || who.FullBlock && !attacking)
            {
                Wall(who, Met, 1f);
                return;
            }

            if (attacking) ShowBlow(who, weapon);
            // Yellow when this block would parry, whichever lane the guard was read on first.
            else if (ParryMomentIn(who, stance)) Place(who, stance, Flash(), 1.25f);
            else if (who.IsGuarding) Place(who, stance, Meets(who, stance) ? Met : Up, 1f);
            else Place(who, stance, Resting, 0.8f);
        }

        /// What a body about to swing is showing: yellow in the parry moment, orange while the
        /// weapon is being pulled back, red once it is moving.
        void ShowBlow(Character who, MeleeWeapon weapon)
        {
            // Mid-swing, the head shows the lane the blow is on, not the lane it is about to take.
            var lane = weapon.IsAttacking ? weapon.StrikeLane : weapon.NextLane;
            // The parry moment is checked before the swing, so it shows yellow even while the
            // weapon is attacking.
            if (weapon.ParryMoment) Place(who, lane, Flash(), 1.35f);
            else if (weapon.IsAttacking) Place(who, lane, Coming, 1.25f);
            else
            { // the whole back-pull, including the repositioning that comes first
                // Example: a Windup of 0.5 gives a colour halfway from white to orange and a size
                // of 0.925.
                var w = Mathf.Clamp01(weapon.Windup);
                Place(who, lane, Color.Lerp(Up, Winding, w), Mathf.Lerp(0.75f, 1.1f, w));
            }
        }

        /// <summary>
        /// Two NPCs are never foes to each other, and no one is their own foe.
        /// </summary>
        bool Foe(Character who, Character other)
            => other != who && (who == _player || other == _player); // only the player's own fight is read out

        // Whether an opponent's blow in its parry moment is on this lane.
        bool ParryMomentIn(Character who, int lane)
        {
            foreach (var other in _fighting)
                if (Foe(who, other) && WeaponOf(other) is MeleeWeapon w && w.ParryMoment
                    && (w.IsAttacking ? w.StrikeLane : w.NextLane) == lane) return true;
            return false;
        }

        /// <summary>
        /// PingPong over 0 to 0.6 at 12/s repeats every 0.1 s, blending up to 60% toward white.
        /// Unscaled time keeps it flashing through a hitstop.
        /// </summary>
        static Color Flash() => Color.Lerp(Perfect, Color.white, Mathf.PingPong(Time.unscaledTime * 12f, 0.6f));

        /// Whether an opponent's blow is coming at this lane. A wind-up counts too, so the mark turns green
        /// before the swing starts.
        bool Meets(Character who, int lane)
        {
            foreach (var other in _fighting)
            {
                if (!Foe(who, other)) continue;
                var weapon = WeaponOf(other);
                if (weapon == null) continue;
                if (weapon.IsAttacking ? weapon.StrikeLane == lane : WindingUp(weapon, other) && weapon.NextLane == lane) return true;
            }
            return false;
        }

        /// A weapon pulled back and not yet swinging. The player's own weapon says so itself; anyone else's
        /// counts once its `Windup` has left rest.
        static bool WindingUp(MeleeWeapon weapon, Character who)
            => !weapon.IsAttacking && (who is PlayerMovement ? weapon.IsWindingUp : weapon.Windup > 0.05f);

        // A guard up means no lane can be hit, so the mark stands straight up over the body with a wall on
        // either side of it.
        void Wall(Character who, Color colour, float size)
        {
            var centre = Aiming.CenterMass(who) + Vector2.up * 0.1f;
            // Place sets size, colour, fade and lane 0 but enables only the main mark. The main
            // mark is then moved out by WallAround and the walls are switched on after it, so this
            // order must stay.
            Place(who, 0, colour, size, centre);
            var m = MarkOf(who);
            m.sprite.transform.position = centre + Vector2.up * WallAround;
            for (int i = 0; i < m.wall.Length; i++)
            {
                var side = Lane.Direction(i == 0 ? -1 : 1);
                var t = m.wall[i].transform;
                t.position = centre + side * WallAround;
                t.rotation = Quaternion.Euler(0f, 0f, Vector2.SignedAngle(Vector2.up, side));
                // The side marks copy the main mark's scale and faded colour, so all three pop and
                // fade together.
                t.localScale = m.sprite.transform.localScale;
                m.wall[i].color = m.sprite.color;
            }
            m.Enable(true, true);
        }

        void Place(Character who, int lane, Color colour, float size)
            => Place(who, lane, colour, size, Aiming.CenterMass(who) + Vector2.up * 0.1f);

        void Place(Character who, int lane, Color colour, float size, Vector2 centre)
        {
            var m = MarkOf(who);

            // A new or hidden mark holds int.MinValue, so its first placement counts as a lane
            // change and pops.
            if (m.lane != lane)
            {
                // A lane change is when the player needs to see the new offence, so it gets a brief pop.
                m.lane = lane;
                m.pop = 1f;
            }

            var step = Time.unscaledDeltaTime;
            // runs on unscaled time, so the marks keep easing through a hitstop

            m.pop = Mathf.MoveTowards(m.pop, 0f, step * 5f);
            m.shown = Mathf.MoveTowards(m.shown, 1f, step * 10f);

            // The head eases between lanes rather than jumping.
            var target = Vector2.SignedAngle(Vector2.up, Lane.Direction(lane));
            // Frame-rate independent easing: at 60 fps, 1 - e^(-18/60) ≈ 0.26 of the gap closes
            // each frame. A NaN angle, set on creation and by Hide, snaps straight to the lane.
            m.angle = float.IsNaN(m.angle) ? target : Mathf.LerpAngle(m.angle, target, 1f - Mathf.Exp(-18f * step));

            var t = m.sprite.transform;
            t.position = centre + (Vector2)(Quaternion.Euler(0f, 0f, m.angle) * Vector3.up * Around);
            t.rotation = Quaternion.Euler(0f, 0f, m.angle);
            // Pop decays at 5/s and adds up to 25%; shown rises at 10/s and scales from half to
            // full size. Example: size 1.25, a fresh pop and fully shown gives 1.25 × 1.25 =
            // 1.5625.
            t.localScale = Vector3.one * size * (1f + m.pop * 0.25f) * Mathf.Lerp(0.5f, 1f, m.shown);
            // colour is a copy, so fading its alpha leaves the shared static colours untouched.
            colour.a *= m.shown;
            m.sprite.color = colour;
            m.Enable(true, false);
        }

        void Hide(Character who)
        {
            if (!_marks.TryGetValue(who, out var m)) return;
            m.Enable(false, false);
            // Reset so the next appearance fades in, pops and snaps to its lane instead of
            // swinging from the old one.
            m.shown = 0f;
            m.lane = int.MinValue;
            m.angle = float.NaN;
        }

        Mark MarkOf(Character who)
        {
            if (_marks.TryGetValue(who, out var m)) return m;
            var go = new GameObject("Stance " + who.name);
            // Parented to this persistent object, so the marks survive scene loads. That is why
            // destroyed characters are cleaned up in LateUpdate.
            go.transform.SetParent(transform, false);
            m = new Mark { sprite = Chevron(go) };
            for (int i = 0; i < m.wall.Length; i++)
            {
                var wall = new GameObject("Wall " + who.name);
                wall.transform.SetParent(transform, false);
                m.wall[i] = Chevron(wall);
                m.wall[i].enabled = false;
            }
            _marks[who] = m;
            return m;
        }

        SpriteRenderer Chevron(GameObject on)
        {
            var r = on.AddComponent<SpriteRenderer>();
            r.sprite = _chevron;
            r.sharedMaterial = _material;
            r.sortingLayerName = "UI"; // in front of the characters, behind status labels
            r.sortingOrder = 50;
            return r;
        }
    }
}

using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Bound steel. A blade driven into a wooden haft stays in it while both fighters hold
    /// on. Either side may tug at it; the more has been pulled, the likelier it gives, and
    /// a winded opponent may lose his weapon with it. An NPC holding the haft may give up
    /// and let go. Steel on steel chips or breaks blades, and a haft may break outright.
    /// Only the deciding side judges the bite; other copies follow what they are told.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HaftBind : MonoBehaviour
    {
        private static readonly System.Random Dice = new System.Random();
        private const float GiveUpAfter = 7f;     // a lock held this long is let go
        private const float NetLostAfter = 1.5f;  // a copy told of the bind that no longer
                                                  // holds is freed after this long
        private const float TearsAt = 0.7f;

        private MeleeWeapon _edge;
        private MeleeWeapon _haft;
        private Character _cutter;    // who owns the stuck blade
        private Character _holder;
        private float _hold;          // force needed to pull it free of that much steel
        private float _pulled;        // force spent pulling, ever
        private float _since;
        private float _nextCutter, _nextHolder;
        private bool _net;            // the bind was told by another copy, which decides
        private uint _cutterId;
        private bool _off;
        private const float Grace = 0.6f;

        public MeleeWeapon Edge => _edge;
        public MeleeWeapon Haft => _haft;

        /// <summary>
        /// A blow has landed on a fighter holding a weapon. Steel on steel wears or breaks
        /// the blades; an edge on a wooden haft notches it, lodges in it or breaks it.
        /// Only the side that decides runs it.
        /// </summary>
        public static void Met(MeleeWeapon edge, Character victim, float dealt,
            StuckBlade.Held laid)
        {
            // Offline the rule always runs; online only the deciding copy judges a blow, and the
            // others learn the result through StuckNet.
            if (Net.Authority.Online && !Net.Authority.Decides)
                return;
            if (edge == null || victim == null || edge.player == null || edge.practice
                || Lightsaber.Is(edge))
                return;
            MeleeWeapon haft = ProceduralWeapon.Wielded(victim) as MeleeWeapon;
            if (haft == null || haft == edge || haft.practice || Lightsaber.Is(haft))
                return;
            // One bind per weapon: a blade already stuck, or a haft already held by a bind, takes
            // no new bite.
            if (edge.IsStuck || haft.BoundBy != null)
                return;

            // the stroke as it was laid, else as the blade lies now
            Vector2 enter = laid.Known ? laid.Hilt
                : (Vector2)edge.transform.position;
            Vector2 dir = laid.Known ? laid.Dir
                : (edge.BladeTip - (Vector2)edge.transform.position).normalized;
            float reach = Vector2.Distance(edge.transform.position, edge.BladeTip);

            // the blade must actually cross the struck weapon
            if (!Contact(enter, enter + dir * reach, haft, out Vector2 point,
                    out Vector2 along))
                return;
            // Damage is scaled to 0..1 at 30: 15 dealt gives 0.5, and anything from 30 up gives 1.
            float force = Mathf.Clamp01(dealt / 30f);
            // Perpendicular to the haft and turned toward the side the stroke travels, so chips
            // fly on through. With no haft direction, the stroke itself is used.
            Vector2 across = along.sqrMagnitude > 0f
                ? new Vector2(-along.y, along.x) * Mathf.Sign(Vector2.Dot(dir,
                    new Vector2(-along.y, along.x)))
                : dir;

            // Not wood: steel on steel wears both blades, anything else does nothing.
            HaftMap.Stuff what = HaftMap.At(haft.weaponSprite, point, haft.spriteBladeAngle,
                out float along2);
            // wood only counts on a hafted weapon
            bool wood = what == HaftMap.Stuff.Wood
                && HaftMap.Hafted(haft.weaponSprite != null ? haft.weaponSprite.sprite : null);
            if (!wood)
            {
                if (edge.madeOf == HitMaterial.Metal && haft.madeOf == HitMaterial.Metal)
                {
                    Steel(edge, force, edge.Heft, point, dir);
                    // The struck weapon takes 0.7 of the force and is pushed the opposite way.
                    Steel(haft, force * TearsAt, edge.Heft, point, -dir);
                }
                return;
            }
            // A cut needs an edged, non-spear weapon, and any other blow that is not a thrust
            // counts as blunt. A cut with a blunt weapon batters, and a thrust does nothing to
            // wood.
            bool cut = edge.Current == Strike.Cut
                && edge.WoundType != WeaponType.Blunt
                && edge.WoundType != WeaponType.Spear;
            bool blunt = !cut && edge.Current != Strike.Thrust;
            if (!cut && !blunt)
                return;

            // For unit vectors, square is the sine of the angle between stroke and haft: 1
            // straight across, 0 running along it.
            Breakage.Blow blow = new Breakage.Blow
            {
                force = force,
                heft = edge.Heft,
                keen = Mathf.Clamp(edge.EdgeFactor, 0f, 1.3f),
                square = Mathf.Abs(dir.x * along.y - dir.y * along.x),
                axe = edge.AxeEdge,
                blunt = blunt
            };
            WeaponWear wear = WeaponWear.Of(haft);
            Breakage.Haft result = Breakage.OnHaft(in blow, wear.wood,
                wear.NotchedAt(along2), wear.Haft, Dice, out float depth);
            switch (result)
            {
                case Breakage.Haft.Glance:
                    // the blow skitters along the haft: no notch, though a blunt blow
                    // still weakens it a little.
                    if (blunt) Wore(haft, wear, along2, 0f, 0.02f * force * blow.heft);
                    return;
                case Breakage.Haft.Notched:
                    Wore(haft, wear, along2, depth, 0f);
                    Chips(haft, point, across, 0.5f);
                    return;
                case Breakage.Haft.Lodged:
                    Wore(haft, wear, along2, depth, 0f);
                    Chips(haft, point, across, TearsAt);
                    Bite(edge, haft, point, depth);
                    return;
                default:
                    BreakAt(haft, point, across, false);
                    return;
            }
        }
        private static void Wore(MeleeWeapon haft, WeaponWear wear,
            float along, float depth, float knock)
        {
            wear.Cut(along, depth);
            wear.Weaken(knock);
            // Other copies get depth and knock as one amount.
            Net.Combat.StuckNet.Wore(haft, Net.Combat.WearNews.Notch, along,
                depth + knock);
        }

        /// <summary>
        /// Steel against steel: the blade may break or chip.
        /// </summary>
        private static void Steel(MeleeWeapon weapon, float force, float heft,
            Vector2 point, Vector2 toward)
        {
            if (weapon.Blade == null)
                return;
            WeaponWear wear = WeaponWear.Seen(weapon);
            // A weapon with no wear record counts as a whole blade (1); a record is made only once
            // it chips.
            float had = wear != null ? wear.Blade : 1f;
            if (Breakage.BladeBreaks(force, heft, had, Dice))
            {
                BreakAt(weapon, point, toward, true);
                return;
            }
            if (!Breakage.Chips(force, heft, Dice))
                return;
            WeaponWear worn = WeaponWear.Of(weapon);
            float nick = UnityEngine.Random.Range(0.03f, 0.07f);
            worn.Chip(nick);
            ImpactEffects.Hit(HitMaterial.Metal, point, toward, Grace, 0.5f);
            Net.Combat.StuckNet.Wore(weapon, Net.Combat.WearNews.Chip, 0f, nick);
        }

        // ------------------------------------------------------------------ breaking apart

        /// <summary>
        /// Breaks the weapon at the sprite row under the point, here and on the other
        /// copies, which are told the row.
        /// </summary>
        public static void BreakAt(MeleeWeapon weapon, Vector2 point, Vector2 toward,
            bool blade)
        {
            SpriteRenderer look = weapon.weaponSprite;
            if (look == null || !HaftMap.Pixel(look, point, out Vector2 px))
                return;
            // For a blade whose span runs from row 10 to row 70, the break is kept within rows
            // 30..67.
            int row = Mathf.RoundToInt(px.y);
            // a blade breaks within the upper part of its span, not at the grip
            if (blade && HaftMap.Span(look.sprite, out int below, out int above))
                row = Mathf.Clamp(row, below + (above - below) / 3, above - 3);
            // Broken here first, then told; receivers call Broke with the same row, so every copy
            // breaks at one place.
            Broke(weapon, row, toward, blade);
            Net.Combat.StuckNet.Snapped(weapon, row, toward, blade);
        }

        public static void Broke(MeleeWeapon weapon, int row, Vector2 toward, bool blade)
        {
            if (weapon == null)
                return;
            // A bound weapon is released first, so no bind outlives the break.
            if (weapon.BoundBy != null)
                weapon.BoundBy.Free(0);
            // Taken before Break changes the weapon.
            Vector2 at = weapon.weaponSprite != null
                ? (Vector2)weapon.weaponSprite.transform.position
                : (Vector2)weapon.transform.position;
            WeaponWear.Of(weapon).Break(row, toward, blade);
            ImpactEffects.Hit(blade ? HitMaterial.Metal : HitMaterial.Wood, at, toward);
            Audio.GameSounds.At(blade ? "Combat/Break/Blade" : "Combat/Break/Haft", at,
                1f, 26f, Audio.AudioBus.Combat);
            if (!blade) Splinters(at, toward, 18);
            if (PlayerMovement.Mine(weapon.player))
                Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Block, 1f);
        }

        // -------------------------------------------------------------------- what was struck

        private static void Chips(MeleeWeapon haft, Vector2 point, Vector2 toward,
            float strength)
        {
            ImpactEffects.Hit(HitMaterial.Wood, point, toward, strength);
            // A strength of 0.5 gives 3 splinters, 0.7 gives 4, and 0.4 gives 2.
            Splinters(point, toward, Mathf.RoundToInt(6f * strength));
        }

        private static void Splinters(Vector2 at, Vector2 toward, int count)
        {
            float high = 0.9f;
            // The origin is lowered by the same 0.9 that is passed as height.
            Vector2 origin = at - new Vector2(0f, high);
            Color32 light = new Color32(214, 182, 132, 255);
            Color32 dark = new Color32(150, 108, 66, 255);
            for (int i = 0; i < count; i++)
            {
                Vector2 driven = toward * UnityEngine.Random.Range(0.8f, 2.4f)
                    + UnityEngine.Random.insideUnitCircle * 1.4f;
                Debris.Throw(origin, high, new Vector3(driven.x, driven.y,
                        UnityEngine.Random.Range(Grace, 2f)),
                    i % 2 == 0 ? light : dark,
                    UnityEngine.Random.value < 0.3f ? 2 : 1);
            }
        }

        /// <summary>
        /// Where the stroke meets the haft, and which way the haft runs.
        /// </summary>
        private static bool Contact(Vector2 a1, Vector2 a2, MeleeWeapon haft,
            out Vector2 point, out Vector2 along)
        {
            point = default;
            along = default;
            SpriteRenderer look = haft.weaponSprite;
            if (look == null || !HaftMap.Span(look.sprite, out int below, out int above))
                return false;
            Sprite sprite = look.sprite;
            HaftMap.BaseName(sprite, out int grip);
            float x = sprite.pivot.x;
            // x at the pivot puts the haft line on the pivot column; the top end takes one row
            // more so the top row is covered.
            Vector2 b = Ends(look, sprite, x, below - grip);
            Vector2 t = Ends(look, sprite, x, above - grip + 1);
            // A zero-length span falls back to straight up.
            along = (t - b).sqrMagnitude > 0f ? (t - b).normalized : Vector2.up;

            Vector2 step = a2 - a1;
            Vector2 pole = t - b;
            float cross = step.x * pole.y - step.y * pole.x;
            // A nearly parallel stroke and haft have no useful crossing, so they go to the
            // closest-approach search.
            if (Mathf.Abs(cross) > 0.00001f)
            {
                Vector2 gap = b - a1;
                float onStep = (gap.x * pole.y - gap.y * pole.x) / cross;
                float onPole = (gap.x * step.y - gap.y * step.x) / cross;
                // The stroke may overshoot by 5% of its length at either end, but the crossing
                // must fall on the haft itself.
                if (onStep >= -0.05f && onStep <= 1.05f && onPole >= 0f && onPole <= 1f)
                {
                    point = b + pole * onPole;
                    return true;
                }
            }
            // otherwise the closest approach of the stroke to the haft
            Vector2 best = b;
            float bestGap = float.MaxValue;
            // Thirteen evenly spaced points of the stroke are each projected onto the haft and
            // clamped to its ends.
            for (int i = 0; i <= 12; i++)
            {
                Vector2 from = Vector2.Lerp(a1, a2, i / 12f);
                Vector2 near = b + pole * Mathf.Clamp01(
                    Vector2.Dot(from - b, pole) / Mathf.Max(0.0001f, pole.sqrMagnitude));
                float gap = (near - from).sqrMagnitude;
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = near;
                }
            }
            point = best;
            // close enough when within 0.3 of the haft's line
            return bestGap < 0.3f * 0.3f;
        }

        private static Vector2 Ends(SpriteRenderer look, Sprite sprite, float x, float y)
        {
            Vector2 local = (new Vector2(x, y) - sprite.pivot) / sprite.pixelsPerUnit;
            // Flips are mirrored in local space before the transform.
            if (look.flipX) local.x = -local.x;
            if (look.flipY) local.y = -local.y;
            return look.transform.TransformPoint(local);
        }

        // --------------------------------------------------------------------------- the bond

        private static void Bite(MeleeWeapon edge, MeleeWeapon haft, Vector2 point,
            float depth)
        {
            HaftBind bind = edge.GetComponent<HaftBind>();
            if (bind == null)
                bind = edge.gameObject.AddComponent<HaftBind>();
            Vector2 blade = edge.transform.position;
            Vector2 to = point - blade;
            // With the point on the blade's own position there is no direction, so the blade's
            // current angle is used.
            float angle = to.sqrMagnitude > 0.0001f
                ? Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg
                : edge.transform.eulerAngles.z + edge.spriteBladeAngle;
            // the hilt sits back from the point along the stroke, never further than
            // most of the blade's length.
            float got = Vector2.Distance(blade, edge.BladeTip);
            // With a blade length of 1 and the point 0.5 away, the hilt is 0.55 back from the
            // point; with the point 2 away, it is capped at 0.85.
            Vector2 hilt = point - (to.sqrMagnitude > 0.0001f ? to.normalized : Vector2.right)
                * Mathf.Min(got * 0.85f, to.magnitude + 0.05f);
            // Bound here before the other copies are told.
            bind.Begin(edge, haft, hilt, angle, depth, false);
            if (Net.Authority.Online)
                Net.Combat.StuckNet.HaftBit(edge, haft, hilt, angle, depth);
        }

        /// <summary>A bite told by the deciding side.</summary>
        public static void FromNet(MeleeWeapon edge, MeleeWeapon haft, Vector2 hiltLocal,
            float angleLocal, float depth)
        {
            if (edge == null || haft == null || edge == haft)
                return;
            // Reuses the blade's one HaftBind; an existing bind is ended without sending anything,
            // since this copy does not decide.
            HaftBind bind = edge.GetComponent<HaftBind>();
            if (bind == null)
                bind = edge.gameObject.AddComponent<HaftBind>();
            else if (bind.enabled && bind._haft != null)
                bind.Free(0, false);
            // Hilt and angle arrive relative to the haft and are turned back into world space.
            Vector2 hilt = haft.transform.TransformPoint(hiltLocal);
            bind.Begin(edge, haft, hilt, angleLocal + haft.transform.eulerAngles.z, depth,
                true);
        }

        private void Begin(MeleeWeapon edge, MeleeWeapon haft, Vector2 hilt, float angle,
            float depth, bool net)
        {
            _edge = edge;
            _haft = haft;
            _cutter = edge.player;
            _holder = haft.player;
            _net = net;
            _cutterId = Net.Npcs.NpcNet.IdOfAny(_cutter);
            _off = edge.InOffHand;
            // Depth 0 gives 0.8, 0.3 gives 1.6, and 0.6 or more gives 2.4; an axe edge needs 1.3
            // times as much, so 2.4 becomes 3.12.
            _hold = Mathf.Lerp(0.8f, 2.4f, Mathf.Clamp01(depth / Grace))
                * (edge.AxeEdge ? 1.3f : 1f);
            _pulled = 0f;
            _since = 0f;
            // No tug counts in the first 0.35 s.
            _nextCutter = _nextHolder = Time.time + 0.35f;
            enabled = true;

            edge.BoundBy = null;
            edge.Bitten(0.4f, hilt, angle, net ? 0.08f : 0.03f);
            edge.PinBiteTurning(haft.transform);
            // Both weapons name this bind only after the blade is set; Free clears BoundBy only
            // where it still names this bind.
            edge.BoundBy = this;
            haft.BoundBy = this;
            haft.HoldOff(0.5f);
            Vector2 at = hilt;
            WeaponDamage damage = edge.GetComponentInChildren<WeaponDamage>();
            if (damage != null)
                damage.StuckSound(false);
            ImpactEffects.Hit(HitMaterial.Wood, at, Vector2.up, 0.8f);
            if (PlayerMovement.Mine(_cutter) || PlayerMovement.Mine(_holder))
                Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Block, 0.9f);
        }

        // ---------------------------------------------------------------------------- the bind
        private void Update()
        {
            // A destroyed weapon ends the bind.
            if (_edge == null || _haft == null)
            {
                Free(0);
                return;
            }
            _since += Time.deltaTime;
            // These are renewed every frame with short spans, so they lapse soon after Update
            // stops.
            _edge.KeepBite(0.25f);
            _edge.HoldOff(0.2f);
            _haft.HoldOff(0.2f);    // both hand off: no fresh strike while bound
            if (!Holds())
            {
                // On a told copy, a failed hold ends the bind only once it is older than 1.5 s,
                // leaving time for the deciding side's word.
                if (!_net || _since > NetLostAfter)
                    Free(0);
                return;
            }

            // A copy told of the bind only shows the local player's presses.
            if (_net)
            {
                // This only shows presses and adds no force; Pressed counts only the local player.
                if (Pressed(_cutter) && Time.time >= _nextCutter)
                {
                    Shake(_cutter, 0.35f);
                    _nextCutter = Time.time + 0.18f;
                }
                if (Pressed(_holder) && Time.time >= _nextHolder)
                {
                    Shake(_holder, 0.35f);
                    _nextHolder = Time.time + 0.18f;
                }
                return;
            }
            // Freed once the cutter has moved too far from his blade, or after too long.
            if ((Vector2.Distance(_cutter.transform.position, _edge.BladeTip)
                    - _edge.Reach > TearsAt && _since > Grace) || _since > GiveUpAfter)
            {
                // With reach 1.2 and the tip 2.0 from the cutter, 0.8 is past 0.7, so the bind
                // frees once the first 0.6 s are over.
                Free(0);
                return;
            }
            Work(_cutter, ref _nextCutter, 1);
            if (_edge != null)
                Work(_holder, ref _nextHolder, 2);
        }

        private bool Holds()
        {
            // The bind also ends if the holder switches weapons or the blade changes hands.
            return Up(_cutter) && Up(_holder) && !_edge.Stowed && !_haft.Stowed
                && ProceduralWeapon.Wielded(_holder) == _haft
                && _edge.player == _cutter;
        }

        private bool Up(Character c)
        {
            // During the first 0.6 s, rolling and knock-back do not break the bind.
            return c != null && c.IsAlive && (_since < Grace
                || (!c.IsRolling && !c.IsKnockedBack));
        }

        private static bool Pressed(Character c)
        {
            return c is PlayerMovement p && PlayerMovement.Mine(c) && p.AttackPressed;
        }

        private void Work(Character who, ref float next, int side)
        {
            if (Time.time < next)
                return;
            if (who is PlayerMovement p)
            {
                if (!p.AttackPressed)
                    return;
                // A held button tugs every 0.2 s.
                next = Time.time + 0.2f;
                Heave(who, 0.35f, side); // a held button is a steady tug
                return;
            }
            // an NPC's skill makes its tugs quicker and stronger; without one it
            // counts as 0.5.
            float skill = who is NpcBrain ai && ai.skill >= 0f
                ? Mathf.Clamp01(ai.skill) : 0.5f;
            // Only an NPC holder gives up, after 1.2 s, when below 30% stamina or past 3.5 s. On
            // each turn it may, it lets go 40% of the time and otherwise tugs.
            if (side == 2 && _since > 1.2f)
            {
                // The holder may give up when winded or after a while.
                if ((who.Stamina != null && who.Stamina.Fraction < 0.3f) || _since > 3.5f)
                {
                    if (UnityEngine.Random.value < 0.4f)
                    {
                        LetGo(who);
                        return;
                    }
                }
            }
            // Skill 0 waits 1.2 times as long and pulls 0.22; skill 1 waits 0.8 times as long and
            // pulls 0.4.
            next = Time.time + UnityEngine.Random.Range(0.3f, 0.55f) * Mathf.Lerp(1.2f, 0.8f, skill);
            Heave(who, Mathf.Lerp(0.22f, 0.4f, skill), side);
        }

        private void Heave(Character who, float power, int side)
        {
            CharacterStats stats = who.GetComponent<CharacterStats>();
            // The strength factor is kept within 0.6..1.6.
            power = Breath(who, power)
                * (stats != null ? Mathf.Clamp(stats.PhysicalDamageMultiplier, 0.6f, 1.6f) : 1f);
            _pulled += power * UnityEngine.Random.Range(0.8f, 1.3f);
            // each tug is told to the other copies
            Net.Combat.StuckNet.HaftTugged(_cutterId, _off, (byte)side, power);
            Shake(who, power);

            // The more the pulling has cost, the likelier the bind gives; a winded or
            // tired opponent may lose his weapon with it.
            float strain = Mathf.Clamp01(_pulled / _hold);
            // Chance the bind gives: 6% with nothing pulled, 61% once the pull reaches the hold.
            // Pulling half the hold gives about 20%.
            if (UnityEngine.Random.value >= 0.06f + strain * strain * 0.55f)
                return;
            Character other = side == 1 ? _holder : _cutter;
            float otherStamina = other.Stamina != null ? other.Stamina.Fraction : 1f;
            bool otherWinded = other.Stamina != null && !other.Stamina.CanAct;
            // The other side loses his weapon only when winded (75%) or under 20% stamina (40%);
            // otherwise the bind just gives.
            int freed = (!otherWinded && otherStamina >= 0.2f
                || UnityEngine.Random.value >= (otherWinded ? 0.75f : 0.4f)) ? 0
                : (side == 1 ? 2 : 1);
            Free(freed);
        }

        /// <summary>
        /// A tug costs stamina; a winded body pulls at half strength.
        /// </summary>
        private static float Breath(Character who, float power)
        {
            if (who == null || who.Stamina == null)
                return power;
            power *= who.Stamina.CanAct ? 1f : 0.5f;
            // Spent after CanAct is read, so the tug that winds a body is still at full strength.
            who.Stamina.Spend(6f); // a single tug, not a sustained shaking out
            return power;
        }

        /// <summary>
        /// The feedback of a tug: a push on whoever did it and on the other side, the
        /// stuck blade's sound, and a camera bump for a local player.
        /// </summary>
        private void Shake(Character who, float power)
        {
            if (who == null)
                return;
            Character other = who == _cutter ? _holder : _cutter;
            // The tugger is pushed away from the other side, and the other is pushed harder along
            // the same line toward him. At zero distance a random direction is picked.
            Vector2 away = (other != null ? (Vector2)who.transform.position
                - (Vector2)other.transform.position : Vector2.zero);
            away = away.sqrMagnitude > 0.0001f ? away.normalized
                : UnityEngine.Random.insideUnitCircle.normalized;
            who.AddLunge(away * (power * 1.5f), 0.1f);
            // Puppets are not pushed here.
            if (other != null && !Net.Authority.IsPuppet(other))
                other.AddLunge(away * (power * 2f), 0.12f);
            WeaponDamage steel = _edge != null ? _edge.GetComponentInChildren<WeaponDamage>() : null;
            if (steel != null) steel.StuckSound(false);
            if (PlayerMovement.Mine(who) || PlayerMovement.Mine(other))
                Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Bump, 0.5f);
        }

        /// <summary>
        /// A tug told by another copy: shown here unless the local player made it.
        /// </summary>
        internal void TugHeard(byte side, float power)
        {
            Character other = side == 1 ? _cutter : _holder;
            // The local player's own presses already shook in Update, so they are not shown twice.
            if (!PlayerMovement.Mine(other))
                Shake(other, power);
        }

        private void LetGo(Character who)
        {
            // Giving up costs the holder his weapon.
            Free(2);
        }

        /// <summary>
        /// Out of the bind. disarmed: 1 = the cutter loses his weapon, 2 = the holder.
        /// Only the deciding side disarms and tells the other copies.
        /// </summary>
        public void Free(int disarmed, bool tell = true)
        {
            MeleeWeapon edge = _edge;
            MeleeWeapon haft = _haft;
            Character cutter = _cutter;
            Character holder = _holder;
            // Cleared before enabled = false, so OnDisable finds no edge and does not free the
            // bind a second time.
            _edge = _haft = null;
            if (edge != null)
            {
                // Another bind may own the weapon by now; only this bind's claim is dropped.
                if (edge.BoundBy == this)
                    edge.BoundBy = null;
                edge.Unbite();
            }
            if (haft != null && haft.BoundBy == this)
                haft.BoundBy = null;
            enabled = false;
            // A told copy never disarms or sends; the deciding copy does both.
            if (tell && !_net)
            {
                if (disarmed == 1 && cutter != null)
                    MeleeWeapon.Disarm(cutter);
                else if (disarmed == 2 && holder != null)
                    MeleeWeapon.Disarm(holder);
                // On the wire, the bind is named by its cutter's id and hand.
                Net.Combat.StuckNet.HaftFreed(_cutterId, _off, (byte)disarmed);
            }
            if (edge != null)
                Chips(haft, edge.BladeTip, Vector2.up, 0.4f);
        }

        /// <summary>
        /// The deciding side freed the bind: it ends here quietly, with nothing sent back.
        /// </summary>
        internal void OutHeard()
        {
            Free(0, false);
        }

        private void OnDisable()
        {
            // A bind disabled or destroyed from outside still releases its weapons, quietly.
            if (_edge != null)
                Free(0, false);
        }
    }
}

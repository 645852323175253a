using UnityEngine;
using Animals;
using Camera;
using Net.Zenrilin;
using Player;
using UI.Pixel;

namespace Zenrilin
{
    // ==== Still =============================================================
    //
    // The body every character has before anything is put in it: no input, no say, no motion of its
    // own.

    public sealed class ZenrilinStill : ICharacterDriver
    {
        public static readonly ZenrilinStill Instance = new ZenrilinStill();

        public void Drive(Character body, ref BodyIntent intent)
        {
        }

        // It stands where it is put rather than sliding off on its own.
        public bool Move(Character body, float fixedDt) => false;
    }

    // ==== Hands =============================================================
    //
    // His own body's hands: the words come from this machine's keys and go through the same Apply
    // that a remote pilot's words go through.

    public sealed class ZenrilinHands : ICharacterDriver
    {
        private readonly ZenrilinKeys _keys = new ZenrilinKeys();

        public void Drive(Character body, ref BodyIntent intent)
        {
            var p = _keys.Read(body);
            Apply(p, body, ref intent,
                ZenrilinWorld.CharacterOf(p.AimTarget), ZenrilinWorld.CharacterOf(p.FaceLock));
        }

        public bool Move(Character body, float fixedDt) => false;

        // The whole of what his words do to a body, in one place so that his own body and a pilot's man
        // cannot quietly come to mean different things.
        public static void Apply(in ZenrilinWire.Pilot p, Character body, ref BodyIntent intent,
            Character aimTarget, Character faceLock)
        {
            // A pilot's stick can arrive any length, so it is cut to one here as the keys' is:
            // (3,4) becomes (0.6,0.8).
            intent.Move = Vector2.ClampMagnitude(p.Move, 1f);
            intent.Sprint = p.Sprint;
            intent.Crouch = p.Crouch;
            intent.Block = p.Block;

            // A point that is not finite, or one too far from the body, falls back to just ahead of
            // where the man faces rather than flooding his intent with infinities.
            intent.AimPoint = ZenrilinCheck.Finite(p.Aim) && (p.Aim - (Vector2)body.transform.position).sqrMagnitude < 3600f
                ? p.Aim
                : (Vector2)body.transform.position + body.FacingVector;
            // Only a live body other than his own is kept as a target. The same rule holds for the
            // face lock below.
            intent.AimTarget = aimTarget != null && aimTarget != body && aimTarget.IsAlive ? aimTarget : null;
            intent.FaceLock = faceLock != null && faceLock != body && faceLock.IsAlive ? faceLock : null;
            // Stance is one of three lanes, 0 to 2, whatever number the word carries.
            intent.Stance = Mathf.Clamp(p.Stance, 0, 2);

            intent.AttackPressed = p.AttackPressed;
            intent.AttackHeld = p.AttackHeld;
            intent.AttackReleased = p.AttackReleased;
            intent.OffPressed = p.OffPressed;
            intent.OffHeld = p.OffHeld;
            intent.Secondary = p.Secondary;

            // This must come after Move is set, since Ride takes Move as the horse's lead and then
            // zeroes it.
            ZenrilinActs.Ride(body, p, ref intent);
        }
    }

    // ==== Things Zenrilin does, not ways a body is driven =======================
    //
    // Shared by every driver that reads his words.

    public static class ZenrilinActs
    {
        /// Close enough to walk up and put a hand on its reins.
        public const float MountReach = 3f;

        /// His riding flags, to a horseman: rein on, lead a step to either side before that, ask off. A
        /// body that is not riding anything ignores them.
        public static void Ride(Character body, in ZenrilinWire.Pilot p, ref BodyIntent intent)
        {
            var riding = body != null ? body.Riding : null;
            // A horse that is not busy leaves the body's own Move and Sprint untouched.
            if (riding == null || !riding.Busy) return;

            // The stick goes to the horse as the lead, so the body's own feet stand still.
            var lead = intent.Move;
            intent.Move = Vector2.zero;
            intent.Sprint = false;

            riding.Rein(lead, p.RideStep, false);
            // If both flags come in one word, Leap wins over GetOff.
            if (p.Leap) riding.AskOff(true, lead);
            else if (p.GetOff) riding.AskOff(false, lead);
        }

        /// Everything he does to a body's things, once.
        public static void Inventory(Character body, in ZenrilinWire.Pilot p)
        {
            var bag = CharacterInventory.Of(body);
            // While his hands are busy the whole word's inventory part is dropped, not saved for
            // later.
            if (bag == null || body == null || !body.IsAlive || bag.HandsBusy) return;

            var mounted = body.Riding != null && body.Riding.Busy;

            // Only one act is taken a step, in this order: weapon key, holster, cycle. The item
            // acts come last.
            if (p.WeaponKey >= 1 && p.WeaponKey <= 5)
            {
                // Keys arrive as 1 to 5 and the bag counts them 0 to 4.
                var at = bag.SlotForKey(p.WeaponKey - 1);
                if (at >= 0 && bag.InSlot(at) != null) bag.DrawSlot(at, offHand: false);
                return;
            }
            if (p.Cycle == 3)
            {
                if (bag.CurrentWeaponHeld != null) bag.PutAway(bag.CurrentWeaponHeld);
                return;
            }
            if (p.Cycle == 1 || p.Cycle == 2)
            {
                Turn(bag, p.Cycle == 1 ? 1 : -1);
                return;
            }
            // A rider can still draw, cycle and holster, but cannot drop, use or step through
            // items.
            if (mounted) return;

            if (p.DropWeapon && bag.CurrentWeaponHeld != null) { bag.DropMain(); return; }
            if (p.DropItem) { bag.DropItem(1, physically: true); return; }
            if (p.UseItem) { bag.UseSelected(); return; }
            if (p.ItemStep > 0) bag.SelectNext();
            else if (p.ItemStep < 0) bag.SelectPrev();
        }

        // The same order the keys cycle in: walk from what is in the hand to the next slot that holds
        // something, and draw it.
        private static void Turn(CharacterInventory bag, int way)
        {
            var n = 5;
            int from;
            // With nothing in hand, a forward turn starts at -1, so key 0 is tried first. A
            // backward turn starts at 0, so key 4 is tried first.
            if (bag.CurrentWeaponHeld != null) from = bag.KeyForSlot(bag.SlotOf(bag.CurrentWeaponHeld));
            else from = way > 0 ? -1 : 0;

            // The fifth step lands back on the key it started from.
            for (var k = 1; k <= n; k++)
            {
                // C# keeps the sign of the left side in %, so the +n is needed: (-1 % 5 + 5) % 5 =
                // 4.
                var key = ((from + k * way) % n + n) % n;
                var at = bag.SlotForKey(key);
                if (at >= 0 && bag.InSlot(at) != null) { bag.DrawSlot(at, offHand: false); return; }
            }
        }

        /// Putting a hand on a horse's reins. Returns what the man should say about a failure, or null
        /// for it going through.
        public static string Mount(Character body, Horse horse)
        {
            if (body == null || horse == null || !body.IsAlive) return "Nothing to get on.";
            // Already sitting on something counts as going through.
            if (body.Riding != null && body.Riding.Busy) return null;

            // Squared distances are compared: 9 is three units.
            if (((Vector2)horse.transform.position - (Vector2)body.transform.position).sqrMagnitude > MountReach * MountReach)
                return "Too far.";
            if (!horse.CanBeRidden || horse.Rider != null) return "That horse cannot be ridden now.";

            // Sit may still refuse after the checks above pass.
            return Riding.Of(body).Sit(horse) ? null : "That horse cannot be ridden now.";
        }
    }

    // ==== Remote hands ======================================================
    //
    // A body driven by pilot words heard from another machine. Nothing here reads a keyboard.

    public sealed class ZenrilinRemote : ICharacterDriver
    {
        public readonly ulong Peer;

        private ZenrilinWire.Pilot _last;
        private ZenrilinWire.Pilot _pressed;
        /// <summary>
        /// Starting at negative infinity means a body that has heard nothing counts as silent.
        /// </summary>
        private float _heardAt = float.NegativeInfinity;

        // How long a word stays held if the next one never comes. The man has gone if it has been
        // quiet this long; holding still is the safe answer, not carrying the last thing he said.
        private const float Holds = 0.4f;

        public ZenrilinRemote(ulong peer) { Peer = peer; }

        public void Heard(in ZenrilinWire.Pilot p)
        {
            // Held things follow only the newest word. Edges are gathered below so none is lost
            // between steps.
            _last = p;
            _heardAt = Time.time;

            // Edges are gathered until a fixed step takes them: presses are kept, pending choices
            // replaced by the newest.
            _pressed.AttackPressed |= p.AttackPressed;
            _pressed.AttackReleased |= p.AttackReleased;
            _pressed.OffPressed |= p.OffPressed;
            _pressed.Secondary |= p.Secondary;
            _pressed.DropWeapon |= p.DropWeapon;
            _pressed.DropItem |= p.DropItem;
            _pressed.UseItem |= p.UseItem;
            _pressed.GetOff |= p.GetOff;
            _pressed.Leap |= p.Leap;
            // Zero means no choice, so a quiet word never wipes a pending one.
            if (p.WeaponKey != 0) _pressed.WeaponKey = p.WeaponKey;
            if (p.Cycle != 0) _pressed.Cycle = p.Cycle;
            if (p.ItemStep != 0) _pressed.ItemStep = p.ItemStep;
            if (p.RideStep != 0) _pressed.RideStep = p.RideStep;
        }

        public void Drive(Character body, ref BodyIntent intent)
        {
            var p = _last;
            p.AttackPressed = _pressed.AttackPressed;
            p.AttackReleased = _pressed.AttackReleased;
            p.OffPressed = _pressed.OffPressed;
            p.Secondary = _pressed.Secondary;
            p.DropWeapon = _pressed.DropWeapon;
            p.DropItem = _pressed.DropItem;
            p.UseItem = _pressed.UseItem;
            p.GetOff = _pressed.GetOff;
            p.Leap = _pressed.Leap;
            p.WeaponKey = _pressed.WeaponKey;
            p.Cycle = _pressed.Cycle;
            p.ItemStep = _pressed.ItemStep;
            p.RideStep = _pressed.RideStep;
            // This is cleared so each edge acts on exactly one fixed step.
            _pressed = default;

            // The man's stick has stopped arriving, so the body stands rather than walking off with
            // the last direction that came in.
            if (Time.time - _heardAt > Holds)
            {
                p.Move = Vector2.zero;
                // Only held things are dropped. Crouch, aim and stance stay as last heard.
                p.Sprint = p.Block = p.AttackHeld = p.OffHeld = false;
            }

            // Things are handled against the riding state before this step's rein and get-off
            // words run.
            ZenrilinActs.Inventory(body, p);
            ZenrilinHands.Apply(p, body, ref intent,
                ZenrilinWorld.CharacterOf(p.AimTarget), ZenrilinWorld.CharacterOf(p.FaceLock));
        }

        public bool Move(Character body, float fixedDt) => false;
    }
}

using Camera;
using Core;
using Net.Zenrilin;
using Player;
using UnityEngine;
using UI.Pixel;

namespace Zenrilin
{
    // Where Zenrilin's keys go: this machine's keyboard and pad, read into pilot words through the same
    // Control bindings as any player's.
    public sealed class ZenrilinKeys
    {
        private bool _crouch;
        private bool _combat;
        private Character _lock;
        // His last stance reading, kept while the aim sits too close to read a new one.
        private int _stance;

        /// What the keyboard says a body's driver says it says. Called from [ZenrilinHands.Drive], and
        /// answering nothing when there is no body, the game is behind a menu, or he is typing.
        public ZenrilinWire.Pilot Read(Character body)
        {
            // A read that answers nothing still carries the last stance, so pausing does not snap
            // him to lane 0.
            var none = new ZenrilinWire.Pilot { Stance = _stance };
            if (body == null || PauseMenu.IsOpen || MenuInput.Typing) return none;

            var dir = Vector2.zero;
            if (Held(Control.MoveUp)) dir.y += 1f;
            if (Held(Control.MoveDown)) dir.y -= 1f;
            if (Held(Control.MoveLeft)) dir.x -= 1f;
            if (Held(Control.MoveRight)) dir.x += 1f;
            // The pad is read past a 0.2 dead zone and added to the keys. The clamp below keeps it
            // at one: (1,0) + (0.5,0) gives (1,0).
            if (Pad.Connected && Pad.Move.sqrMagnitude > 0.04f) dir += Pad.Move;

            none.Move = Vector2.ClampMagnitude(dir, 1f);
            none.Sprint = Held(Control.Sprint);
            // Crouch toggles on each press and holds between reads.
            if (Down(Control.Crouch)) _crouch = !_crouch;
            none.Crouch = _crouch;
            none.Block = Held(Control.Guard);

            none.AttackPressed = Down(Control.Attack);
            none.AttackHeld = Held(Control.Attack);
            none.AttackReleased = Up(Control.Attack);
            none.Secondary = Down(Control.Special);

            // Weapons by key, like everyone else's: a body carries its own slot keys, not a meaning
            // for the same digit.
            for (var k = 0; k < 5; k++)
                if (Down(Control.Weapon1 + k)) none.WeaponKey = (byte)(k + 1);
            // One cycle word a read: Next beats Previous, which beats Holster. The codes 1, 2 and
            // 3 are the ones ZenrilinActs.Inventory reads.
            none.Cycle = Down(Control.NextWeapon) ? (byte)1
                         : Down(Control.PreviousWeapon) ? (byte)2
                         : Down(Control.Holster) ? (byte)3 : (byte)0;
            none.DropWeapon = Down(Control.DropWeapon);
            none.DropItem = Down(Control.DropItem);
            none.UseItem = Down(Control.UseItem);
            none.ItemStep = Down(Control.NextItem) ? (sbyte)1 : Down(Control.PreviousItem) ? (sbyte)-1 : (sbyte)0;
            none.RideStep = Down(Control.RideFaster) ? (sbyte)1 : Down(Control.RideSlower) ? (sbyte)-1 : (sbyte)0;
            var riding = body.Riding != null && body.Riding.Busy;
            // While riding, interact also means getting off.
            none.GetOff = Down(Control.GetOff) || (riding && Down(Control.Interact));
            none.Leap = riding && Down(Control.Roll);

            // Where he is looking: the cursor, or the pad's look stick when it is pushed.
            var center = Aiming.CenterMass(body);
            var cam = CameraMovement.Active != null ? CameraMovement.Active.GetComponent<UnityEngine.Camera>() : null;
            var aim = cam != null ? (Vector2)cam.ScreenToWorldPoint(Pointer.At) : center + body.FacingVector;
            // A pushed look stick overrides the cursor and aims four units out from his centre.
            if (Pad.Connected && Pad.Look.sqrMagnitude > 0.04f) aim = center + Pad.Look.normalized * 4f;
            none.Aim = aim;

            // Pointing within 0.6 of a character snaps the aim onto it.
            if (Aiming.Pick(body, aim, 0.6f, out var pointed, out var spot)) { none.Aim = spot; none.AimTarget = ZenrilinWorld.IdOf(pointed); }
            if (Down(Control.CombatMode))
            {
                _combat = !_combat;
                // Turning combat on locks the nearest to the aim. Turning it off clears the lock.
                _lock = _combat ? Nearest(body, aim) : null;
            }
            // A lock is lost past 14 units (196 squared) or on death. It is only picked again
            // while combat is on.
            if (_lock != null && (!_lock.IsAlive || ((Vector2)_lock.transform.position - (Vector2)body.transform.position).sqrMagnitude > 196f))
                _lock = _combat ? Nearest(body, aim) : null;
            // Zero is sent when nothing is locked.
            none.FaceLock = (uint)(_lock != null ? ZenrilinWorld.IdOf(_lock) : 0);

            // Stance follows where he is looking relative to himself, or to whoever he is locked on.
            var a = _lock != null ? Aiming.CenterMass(_lock) : center;
            var off = aim - a;
            // Inside 0.2 of the anchor the old lane is kept, since the direction there is too
            // short to read.
            if (off.sqrMagnitude > 0.04f) _stance = Lane.Of(off);
            none.Stance = _stance;
            return none;
        }

        /// Whether the interact control went down this frame.
        public static bool InteractDown() => Down(Control.Interact);

        // ==== What he picked ==================================================
        private static Character Nearest(Character body, Vector2 near)
        {
            Character best = null;
            // A pick must be within 9 of the aim and 12 of him. Since a lock only breaks past 14,
            // it does not flicker at the edge.
            var bestScore = 81f;
            foreach (var c in Character.All)
            {
                if (c == null || c == body || !c.IsAlive) continue;
                var score = ((Vector2)c.transform.position - near).sqrMagnitude;
                if (score >= bestScore) continue;
                if (((Vector2)c.transform.position - (Vector2)body.transform.position).sqrMagnitude >=
                    144f) continue;
                best = c;
                bestScore = score;
            }
            return best;
        }

        private static bool Held(Control c) => Pointer.KeyHeld(Controls.Key(c)) ||
            (Pad.Connected && Pad.Held(Controls.PadKey(c)));

        private static bool Down(Control c) => Pointer.KeyDown(Controls.Key(c)) ||
            (Pad.Connected && Pad.Down(Controls.PadKey(c)));

        private static bool Up(Control c) => Pointer.KeyUp(Controls.Key(c)) ||
            (Pad.Connected && Pad.Up(Controls.PadKey(c)));
    }
}

using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;

namespace World
{
    /// <summary>
    /// The character working a station of a tank: held at the seat, with the local player's
    /// input passed on to the tank.
    /// </summary>
    public sealed class TankCrew : ICharacterDriver
    {
        private readonly List<Behaviour> _off = new List<Behaviour>();
        public Character Body => _body;

        /// <summary>How long after taking a seat before a press gets them out again: the keys
        /// still down from climbing in would have them off at once.</summary>
        private const float SettleIn = .4f;

        private Tank _tank;
        private Tank.Seat _seat;
        private Character _body;
        private ICharacterDriver _was;
        private bool _simulated;
        private float _since, _heightWas;

        public static TankCrew Take(Tank tank, Tank.Seat seat)
        {
            // No one in the seat means no crew; callers get null and must check it.
            if (seat.who == null) return null;
            var crew = new TankCrew { _tank = tank, _seat = seat, _body = seat.who, _since = Time.time };

            var body = seat.who;
            // The old driver is kept so Give can hand the body back to it.
            crew._was = body.Driver;
            body.Driver = crew;
            body.SetCrouch(false);
            crew._heightWas = body.standingHeight;

            if (body.rb != null)
            {
                // Kept out of the physics world. A character's own controller says nothing
                // about the tank under it; left off, he is simply the tank's.
                crew._simulated = body.rb.simulated;
                body.rb.linearVelocity = Vector2.zero;
                body.rb.simulated = false;
            }

            // Pose machinery, switched off while seated.
            foreach (var part in body.GetComponentsInChildren<Behaviour>(true))
                if ((part is ProceduralLegs || part is BodyPartSway) && part.enabled)
                {
                    if (part is BodyPartSway s) s.Rest();
                    part.enabled = false;
                    // Only parts that were on are listed, so Give never turns on one that was
                    // already off.
                    crew._off.Add(part);
                }

            return crew;
        }

        /// <summary>
        /// The settle delay starts again at each new seat.
        /// </summary>
        public void MoveTo(Tank.Seat seat) { _seat = seat; _since = Time.time; }

        /// <summary>Back into the world, in the doorway. Normal again; the world takes him as he is.</summary>
        public void Give(Vector2 at)
        {
            if (_body == null) return;
            _body.transform.position = new Vector3(at.x, at.y, _body.transform.position.z);
            _body.standingHeight = _heightWas;
            _body.ClearFacingOverride();
            if (_body.rb != null)
            {
                // Straight back where he was, and free to move however he likes from then on.
                _body.rb.position = at;
                _body.rb.simulated = _simulated;
                _body.rb.linearVelocity = Vector2.zero;
            }

            // Parts destroyed while seated are passed over.
            foreach (Behaviour part in _off) if (part != null) part.enabled = true;
            _off.Clear();

            // Handed back only if this is still the driver; anything that took over since keeps
            // the body.
            if (_body.Driver == (ICharacterDriver)this) _body.Driver = _was;
        }

        public void Drive(Character who, ref BodyIntent intent)
        {
            if (_tank == null || _seat == null) return;

            // They face their work.
            if (_seat.gun != null)
                intent.AimPoint = _tank.Drawn(_seat.gun.data.at) + _tank.WayOf(_seat.gun.Bearing) * 6f;

            // Everyone else only faces their gun; input is read for the local player alone.
            if (!(who is PlayerMovement lay) || lay != PlayerMovement.Local) return;

            // Taking a seat at 10.0 s, a press first counts after 10.4 s.
            if (Time.time - _since > SettleIn && Out())
            {
                _tank.AskLeave(who);
                return;
            }
            // Five controls in a row from Weapon1 ask for seats 0 to 4.
            for (int i = 0; i < 5; i++)
                if (Controls.Down(Control.Weapon1 + i)) _tank.AskSeat(who, i);
            if (Controls.Down(Control.NextWeapon))
                _tank.AskSeat(who, _tank.FreeSeat((_seat.index + 1) % _tank.Seats.Count));

            bool blocked = Controls.Blocked;
            Vector2 run = blocked ? Vector2.zero : Controls.Move();

            // The gun follows wherever they look or point, exactly as a carried one does - held
            // still, so what it does next comes only from them.
            float want = _seat.aim;
            Vector2 look = lay.AimPoint;
            if (_seat.gun != null && !blocked)
            {
                Vector2 at = _tank.Drawn(_seat.gun.data.at);
                // The stick wins once it is past 0.2 long (0.04 squared); otherwise the mouse,
                // taken from the gun's mount.
                Vector2 where = Pad.Look.sqrMagnitude > 0.04f ? Pad.Look : (Vector2)UnityEngine.Camera.main.ScreenToWorldPoint(Input.mousePosition) - at;
                // Under 0.1 from the mount, the seat's last aim is kept.
                if (where.sqrMagnitude > 0.01f) want = _seat.gun.Clamp(_tank.BearingOf(where));
                look = at + _tank.WayOf(want) * 6f;
            }

            // He simply sits there: his own move is not passed to the body, only to the tank
            // through the seat he's at.
            intent.AimPoint = look;
            intent.Move = Vector2.zero;
            _tank.Ask(_seat, run, want, !blocked && Controls.Held(Control.Attack),
                     !blocked && Controls.Down(Control.Attack), !blocked && Controls.Down(Control.Special),
                     !blocked && Controls.Down(Control.AltAttack));
        }

        /// <summary>Held at the station, the body and its rigidbody both.</summary>
        public bool Move(Character who, float fixedDt)
        {
            if (_tank == null || _seat == null) return true;

            Vector2 at = _tank.StationOf(_seat, out float height);
            who.transform.position = new Vector3(at.x, at.y, who.transform.position.z);
            if (who.rb != null) who.rb.position = at;
            who.standingHeight = height;

            // Facing the way their gun points, or the seat's own bearing without one.
            who.SetFacingOverride(_tank.WayOf(_seat.gun != null ? _seat.gun.Bearing : _seat.data.bearing));
            return true;
        }

        /// <summary>
        /// GetOff always counts; Interact only while controls aren't blocked.
        /// </summary>
        private static bool Out() =>
            Controls.Down(Control.GetOff) || !Controls.Blocked && Input.GetKeyDown(Controls.Key(Control.Interact));
    }
}

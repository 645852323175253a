using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>Drives a body as a puppet of the world process: its intent is read off the latest sample the
    /// feed holds for its id, and its rigidbody is steered onto the sampled path.</summary>
    public class PuppetDriver : Player.ICharacterDriver
    {
        public NetId Id;
        protected InterpSample Sample;
        protected bool HasSample;
        protected uint ReachedTick;
        protected bool Reached;
        private NetBody _net;
        /// <summary>
        /// Defaults to the shared feed; assign another to drive from a different source.
        /// </summary>
        public IBodyFeed Feed = EntitiesFeed.Instance;
        public readonly PuppetSteer Steer = new();

        public PuppetDriver(NetId id = default)
        {
            Id = id;
        }

        public virtual void Drive(Player.Character body, ref Player.BodyIntent intent)
        {
            HasSample = false;
            // With no id given, it is resolved from the feed on each call until the feed knows the
            // body.
            if (Id.IsNone && body != null) Id = Feed.IdOf(body.gameObject);
            // With no sample the intent is left untouched this frame and HasSample stays false.
            if (Id.IsNone || !Feed.Sample(Id, out Sample)) return;
            HasSample = true;
            Steer.Feed(in Sample, Time.timeAsDouble);
            // True on the first sample, and whenever the tick differs from the last one reached.
            bool fresh = !Reached || Sample.Tick != ReachedTick;   // a tick not seen before
            ReachedTick = Sample.Tick;
            Reached = true;
            Intent(body, fresh, ref intent);
        }

        /// <summary>The intent the sample's discrete state describes: its move, and where it aims or looks.</summary>
        protected virtual void Intent(Player.Character body, bool fresh, ref Player.BodyIntent intent)
        {
            EntityState state = Sample.Discrete;
            intent.Move = Quant.Move(state.Move);
            // A non-zero Aim wins over Look; zero means the field carries nothing.
            if (state.Aim != 0)
            {
                Quant.Aim(state.Aim, out Vector2 direction, out float reach);
                // The reach is floored at 0.5, so a reach of 0.1 still puts the aim point 0.5
                // units out.
                intent.AimPoint = (Vector2)body.transform.position + direction * Mathf.Max(0.5f, reach);
                return;
            }
            if (state.Look != 0)
                intent.AimPoint = (Vector2)body.transform.position + Quant.Angle8(state.Look);
        }

        public bool Move(Player.Character body, float fixedDt)
        {
            Rigidbody2D rb = body != null ? body.rb : null;
            // Every path returns true. With no rigidbody or while mounted, nothing is moved.
            if (rb == null || body.Mounted) return true;
            if (_net == null) _net = NetBody.Of(body);
            // A dead body is stopped rather than steered, and its NetBody is told zero.
            if (!body.IsAlive)
            {
                rb.linearVelocity = Vector2.zero;
                if (_net != null) _net.Command(Vector2.zero);
                return true;
            }

            SteerStep step = Steer.Step(rb.position, Time.fixedTimeAsDouble, fixedDt);
            if (step.Place)
            {
                rb.position = step.PlaceAt;
                // The transform is moved with the rigidbody, keeping its z.
                body.transform.position = new Vector3(step.PlaceAt.x, step.PlaceAt.y, body.transform.position.z);
            }
            rb.linearVelocity = step.Velocity;
            if (_net != null) _net.Command(step.Velocity);
            return true;
        }
    }
}

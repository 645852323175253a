/*
 * Woodlot wraps a FellingSim as the side that decides about standing trees. Chop turns away a
 * repeated swing stamp, asks the host for the chopper and the tree, and then lets the simulation
 * chop. After each Chop or Tick, Pump drains the simulation's events into host calls, merging runs
 * of gains and publishing each changed tree once. Views and Republish send every non-default tree
 * view again in key order, as after a restored save. With no host, events are dropped and every
 * fresh blow is refused as TooFar.
 */
using System;
using System.Collections.Generic;
using Net.Crafting;
using Net.Wire;

namespace RP.Woodcutting
{
    /// <summary>
    /// The authority over the standing trees: the felling simulation, the
    /// refusal of repeated blows, and the simulation's events handed to the
    /// <see cref="IWoodlotHost"/>.
    /// </summary>
    public sealed class Woodlot
    {
        public readonly FellingSim Sim;
        public IWoodlotHost Host;

        /// <summary>
        /// The last swing stamp seen from each actor; Forget drops an actor's entry.
        /// </summary>
        private readonly Dictionary<ulong, uint> _lastSwing = new Dictionary<ulong, uint>();
        /// <summary>
        /// Changed keys in first-seen order; the set beside it keeps each key in the list once per
        /// Pump, and both are cleared together.
        /// </summary>
        private readonly List<TreeKey> _changed = new List<TreeKey>();
        private readonly HashSet<TreeKey> _changedSet = new HashSet<TreeKey>();
        /// <summary>
        /// A buffer reused for every gain run, so the list handed to Host.Give is cleared and
        /// refilled at the next run.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> _wood = new List<KeyValuePair<string, int>>();

        public Woodlot(TreesConfig config, ulong seed, IWoodlotHost host = null)
        {
            Sim = new FellingSim(config, seed);
            Host = host;
        }

        public TreesConfig Config => Sim.Config;

        // ----------------------------------------------------------- the boundary

        public FellDeny Chop(ulong actor, TreeKey key, double now, uint swing = 0)
        {
            // Freshness is checked first, so a repeated stamp returns TooSoon without any Refused
            // call. A stamp is recorded even when the blow is then refused for distance or a
            // missing tree.
            if (!Fresh(actor, swing)) return FellDeny.TooSoon;
            if (Host == null || !Host.Actor(actor, out Chopper chopper)) return Refuse(actor, key, FellDeny.TooFar);
            if (!TreeAt(key, out TreeInfo tree)) return Refuse(actor, key, FellDeny.NoTree);
            // The simulation's answer is returned only after Pump, so the host already has every
            // event this blow raised.
            FellDeny denied = Sim.Chop(tree, actor, chopper.X, chopper.Y, chopper.Tool, chopper.Woodcutting, now);
            Pump();
            return denied;
        }

        public void Forget(ulong actor) => _lastSwing.Remove(actor);

        public void Tick(double now, double gameMinutes)
        {
            Sim.Tick(now, gameMinutes);
            Pump();
        }

        /// <summary>The receiving door (for the Requests module).</summary>
        public FellDeny Receive(byte kind, ulong actor, ref BitReader args, BitWriter reply, double now)
        {
            // Only kind 184 chops; any other kind answers NoTree. The reply gets one byte, and
            // only for a refusal; a null reply is allowed.
            FellDeny result = kind == 184
                ? Chop(actor, TreeWire.ReadBlow(ref args, out uint swing), now, swing)
                : FellDeny.NoTree;
            if (result != FellDeny.None) reply?.U8((byte)result);
            return result;
        }

        // --------------------------------------------------- the first connection

        /// <summary>Every tree the simulation holds that is not in its default
        /// state, in a fixed order.</summary>
        public List<KeyValuePair<TreeKey, TreeView>> Views()
        {
            var views = new List<KeyValuePair<TreeKey, TreeView>>();
            foreach (TreeRecord r in Sim.Records)
            {
                TreeView view = r.View();
                if (!view.IsDefault) views.Add(new KeyValuePair<TreeKey, TreeView>(r.Key, view));
            }
            // Sorting on the packed key keeps the order independent of how Sim.Records enumerates.
            views.Sort((a, b) => a.Key.Packed.CompareTo(b.Key.Packed));
            return views;
        }

        public TreesSection Section()
        {
            return new TreesSection(() => Sim) { Restored = Republish };
        }

        public void Republish()
        {
            if (Host == null) return;
            foreach (KeyValuePair<TreeKey, TreeView> v in Views()) Host.Publish(v.Key, v.Value);
        }

        // ------------------------------------------------------------ the wood

        /// <summary>Whether a chopper stands within
        /// <see cref="TreesConfig.GiveReach"/> of the tree's foot, so the wood
        /// goes in the pack rather than on the ground.</summary>
        private bool ByTheFoot(in Chopper c, TreeKey key)
        {
            // Squared distances avoid a square root: with reach 2 and the chopper 1 across and 1.5
            // up from the foot, 1 + 2.25 = 3.25 <= 4, so the wood goes in the pack.
            double dx = c.X - key.FootX, dy = c.Y - key.FootY;
            double reach = Config.GiveReach;
            return dx * dx + dy * dy <= reach * reach;
        }

        // ---------------------------------------------------------------- events

        public void Pump()
        {
            List<FellEvent> events = Sim.Events;
            if (Host == null)
            {
                events.Clear();
                return;
            }
            for (int i = 0; i < events.Count; i++)
            {
                FellEvent e = events[i];
                switch (e.Kind)
                {
                    case FellEventKind.Gain:
                    {
                        // consecutive gains of one actor at one tree go out
                        // together
                        _wood.Clear();
                        _wood.Add(new KeyValuePair<string, int>(e.Item, e.Count));
                        // For example Gain(a, k, logs 2), Gain(a, k, bark 1), Changed: both stacks
                        // go out in one Give or Drop, and i stops on the bark so the loop goes on
                        // at Changed.
                        while (i + 1 < events.Count
                               && events[i + 1].Kind == FellEventKind.Gain
                               && events[i + 1].Actor == e.Actor
                               && events[i + 1].Key == e.Key)
                        {
                            i++;
                            _wood.Add(new KeyValuePair<string, int>(events[i].Item, events[i].Count));
                        }

                        // into the pack at the tree's foot, else on the ground
                        if (e.Actor != 0 && Host.Actor(e.Actor, out Chopper at) && ByTheFoot(in at, e.Key))
                            Host.Give(e.Actor, e.Key, _wood);
                        else
                            foreach (KeyValuePair<string, int> w in _wood)
                                Host.Drop(e.Actor, w.Key, w.Value, e.X, e.Y);
                        break;
                    }
                    case FellEventKind.Changed:
                        // A tree changed several times in one Pump is published once, with the
                        // view read after every event is handled.
                        if (_changedSet.Add(e.Key)) _changed.Add(e.Key);
                        break;
                    case FellEventKind.Shook:
                    // A shaken tree is reported like a denial, with the event's own reason.
                    case FellEventKind.Denied:
                        Host.Refused(e.Actor, e.Key, e.Deny);
                        break;
                    case FellEventKind.Shout:
                        Host.Shout(e.Actor, e.Key);
                        break;
                    case FellEventKind.Xp:
                        Host.Xp(e.Actor, e.Item, e.Count);
                        break;
                    case FellEventKind.Wear:
                        Host.Wear(e.Actor, e.Item, e.A);
                        break;
                    case FellEventKind.Landed:
                        Host.Cue(in e);
                        // A landing is always cued; it hurts only when its amount is positive.
                        if (e.A > 0) Host.Hurt(e.Key, e.Zone, e.A, e.Side);
                        break;
                    default:
                        Host.Cue(in e);
                        break;
                }
            }
            // The events are cleared before publishing, so a tree's view is read from the
            // simulation and not from the events.
            events.Clear();
            if (_changed.Count > 0)
            {
                foreach (TreeKey key in _changed) Host.Publish(key, Sim.View(key));
                _changed.Clear();
                _changedSet.Clear();
            }
        }

        // ------------------------------------------------------------ the feet

        private bool TreeAt(TreeKey key, out TreeInfo tree)
        {
            // The host's tree is used first; otherwise the simulation's record supplies the kind
            // and full height, with the last flag false.
            if (Host != null && Host.Tree(key, out tree)) return true;
            // otherwise the record's own kind stands
            TreeRecord record = Sim.Record(key);
            if (record != null) { tree = new TreeInfo(key, record.Kind, record.FullTall, false); return true; }
            tree = default;
            return false;
        }

        private bool Fresh(ulong actor, uint swing)
        {
            // A zero stamp skips the check and leaves the stored stamp as it was.
            if (swing == 0) return true; // unstamped blows are never repeats
            if (_lastSwing.TryGetValue(actor, out uint seen) && seen == swing) return false;
            _lastSwing[actor] = swing;
            return true;
        }

        private FellDeny Refuse(ulong actor, TreeKey key, FellDeny why)
        {
            Host?.Refused(actor, key, why);
            return why;
        }
    }
}

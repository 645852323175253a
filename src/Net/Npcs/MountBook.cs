using System.Collections.Generic;

namespace Net.Npcs
{
    /// <summary>
    /// Who has taken riding in hand - a pure book: one horse per computer at
    /// a time, a horse keeping who laid hold of it, and a computer's hold
    /// freed all at once.
    /// </summary>
    public sealed class MountBook
    {
        public struct Grant
        {
            public uint Horse;
            public ulong Peer;
            public HorseHold How;
            public double Since;
        }

        readonly Dictionary<uint, Grant> _byHorse = new Dictionary<uint, Grant>();
        readonly Dictionary<ulong, uint> _byPeer = new Dictionary<ulong, uint>();

        public int Count => _byHorse.Count;

        /// <summary>
        /// Checks run in a fixed order: bad input, taken, too far, unable. A peer that already
        /// holds another horse gives it up, and that horse is returned in released.
        /// </summary>
        public MountDeny Ask(uint horse, ulong peer, HorseHold how, float distance, float reach, bool horseAble, bool riderAble, double now, out uint released)
        {
            released = 0;
            // None is for taking somebody off, which Release is the answer to
            if (horse == 0 || how == HorseHold.None)
            {
                return MountDeny.Gone;
            }
            // Another peer's grant blocks the request. The same peer asking again renews its own
            // grant.
            if (_byHorse.TryGetValue(horse, out Grant cur) && cur.Peer != peer)
            {
                return MountDeny.Taken;
            }
            // Written as a negation so that a NaN distance is refused as too far.
            if (!(distance <= reach))
            {
                return MountDeny.TooFar;
            }
            if (!horseAble || !riderAble)
            {
                return MountDeny.NotAble;
            }
            // released is set only when the peer switches horses. Asking again for the same horse
            // frees nothing.
            if (_byPeer.TryGetValue(peer, out uint mine) && mine != horse)
            {
                _byHorse.Remove(mine);
                released = mine;
            }
            // A renewal keeps the first Since. With no earlier grant, cur is default with Horse 0,
            // which never matches because horse is nonzero.
            _byHorse[horse] = new Grant { Horse = horse, Peer = peer, How = how, Since = cur.Horse == horse && cur.Peer == peer ? cur.Since : now };
            _byPeer[peer] = horse;
            return MountDeny.None;
        }

        /// <summary>
        /// Only the peer holding the horse can release it; otherwise this returns false and nothing
        /// changes.
        /// </summary>
        public bool Release(uint horse, ulong peer)
        {
            if (!_byHorse.TryGetValue(horse, out Grant cur) || cur.Peer != peer)
            {
                return false;
            }
            _byHorse.Remove(horse);
            _byPeer.Remove(peer);
            return true;
        }

        /// <summary>Frees what a computer held, adding the horse to
        /// <paramref name="into"/>; returns how many were freed.</summary>
        public int ReleaseAll(ulong peer, List<uint> into)
        {
            // A peer holds at most one horse, so this frees 0 or 1.
            if (!_byPeer.TryGetValue(peer, out uint mine))
            {
                return 0;
            }
            _byPeer.Remove(peer);
            _byHorse.Remove(mine);
            into?.Add(mine);
            return 1;
        }

        /// <summary>A horse gone, returning what was holding it.</summary>
        public ulong Forget(uint horse)
        {
            // Returns 0 when nothing held the horse, so peer 0 stands for nobody.
            if (!_byHorse.TryGetValue(horse, out Grant cur))
            {
                return 0;
            }
            _byHorse.Remove(horse);
            _byPeer.Remove(cur.Peer);
            return cur.Peer;
        }

        public bool TryGet(uint horse, out Grant grant)
        {
            return _byHorse.TryGetValue(horse, out grant);
        }

        public ulong HolderOf(uint horse)
        {
            return _byHorse.TryGetValue(horse, out Grant g) ? g.Peer : 0;
        }

        public HorseHold HowOf(uint horse)
        {
            return _byHorse.TryGetValue(horse, out Grant g) ? g.How : HorseHold.None;
        }

        public uint HorseOf(ulong peer)
        {
            return _byPeer.TryGetValue(peer, out uint h) ? h : 0;
        }

        public void All(List<Grant> into)
        {
            // into is cleared first, so it holds only the current grants.
            into.Clear();
            into.AddRange(_byHorse.Values);
        }

        public void Clear()
        {
            _byHorse.Clear();
            _byPeer.Clear();
        }
    }
}

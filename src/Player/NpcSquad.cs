using System.Collections.Generic;
using Core;
using UnityEngine;
using Time = UnityEngine.Time;

namespace Player
{
    //who else is out there with the prey. the brain leans on this now instead of scanning the crowd
    public static class NpcSquad
    {
        /// <summary>
        /// Rebuilt at most once a frame by Build. A list handed out by After is cleared and pooled
        /// on the next frame's rebuild, so it must not be kept across frames.
        /// </summary>
        static readonly Dictionary<Character, List<NpcBrain>>   On    = new();
        static readonly Stack<List<NpcBrain>>                   Spare = new();
        /// <summary>
        /// Shared by every caller that asks about a null or unhunted target, so nothing may be
        /// added to it.
        /// </summary>
        static readonly List<NpcBrain>                          Nobody = new();

        static readonly List<(NpcBrain who, float off)>         Ring   = new();
        /// <summary>
        /// Starts at -1 so the first call in any frame, frame 0 included, builds.
        /// </summary>
        static int                                              _built = -1;

        static readonly Comparer<(NpcBrain who, float off)>     ByOff  = Comparer<(NpcBrain who, float off)>.Create((a, b) => a.off.CompareTo(b.off));
        static readonly Dictionary<Character, (float front, int frame)>                 Fronts     = new();
        static readonly Dictionary<Character, (float time, NpcBrain who)>               LastWindup = new();
        static readonly Dictionary<Character, (float at, float until, Character by)>    Hooks      = new();
        static readonly List<Character>                                                 Shut       = new();

        public static List<NpcBrain> After(Character target)
        {
            Build();
            return target != null && On.TryGetValue(target, out var l) ? l : Nobody;
        }
        static void Build()
        {
            if (_built == Time.frameCount) return;
            _built = Time.frameCount;

            //return last frame's lists to the pool, otherwise every frame allocates a fresh dictionary
            foreach (var l in On.Values) { l.Clear(); Spare.Push(l); }
            On.Clear();

            var all = Character.All;
            for (int i = 0; i < all.Count; i++)
            {
                // Only living brains with a target are listed. Players and dead bodies never
                // appear in anyone's crowd.
                if (all[i] is not NpcBrain brain || !brain.IsAlive || brain.Target == null) continue;

                if (!On.TryGetValue(brain.Target, out var l)) { l = Spare.Count > 0 ? Spare.Pop() : new List<NpcBrain>(); On[brain.Target] = l; }
                l.Add(brain);
            }
        }

        //how many of the other bodies in on this one right now are mid-swing
        public static int Swinging(Character target, NpcBrain except)
        {
            int swings = 0;
            var crowd = After(target);
            for (int i = 0; i < crowd.Count; i++)
                if (crowd[i] != except && crowd[i].Current == NpcBrain.State.Attack) swings++;
            return swings;
        }
        //close enough to have already stopped -- queuing behind someone still walking is not the press the rule is aimed at
        public static int Friends(NpcBrain self, Character target, float within)
        {
            int n = 0;
            var at     = (Vector2)target.transform.position;
            var crowd  = After(target);
            for (int i = 0; i < crowd.Count; i++)
            {
                var mate = crowd[i];
                if (mate != self && !mate.Downed && mate.IsFighting
                 && Factions.AreAllies(self, mate)
                 && Vector2.Distance(mate.transform.position, at) <= within) n++;
            }
            return n;
        }

        public static int Willing(NpcBrain self, Character target, float within)
        {
            int n = 0;
            var at    = (Vector2)target.transform.position;
            var crowd = After(target);
            for (int i = 0; i < crowd.Count; i++)
            {
                var mate = crowd[i];
                if (mate != self && !mate.Downed && mate.IsArmed && !mate.IsFrightened
                 && Factions.AreAllies(self, mate)
                 && Vector2.Distance(mate.transform.position, at) <= within) n++;
            }
            return n;
        }
        //anyone who can be hurt by this body standing closer than the given reach
        public static bool Pressed(NpcBrain self, float within)
        {
            var at = (Vector2)self.transform.position;
            //the player counts, even standing still
            var player = self.Target;
            if (player != null && player.IsAlive && player is not NpcBrain
             && Factions.CanHarm(self, player)
             && Vector2.Distance(player.transform.position, at) < within) return true;
            // After(self) lists the bodies whose target is this one, not the bodies this one is
            // after.
            var crowd = After(self);
            for (int i = 0; i < crowd.Count; i++)
            {
                var near = crowd[i];
                if (Factions.CanHarm(self, near) && Vector2.Distance(near.transform.position, at) < within) return true;
            }
            return false;
        }

        //an ally already swinging at it from the same angle, close enough that one more body there is queuing rather than pressing
        public static bool SwingingBeside(NpcBrain self, Character target, float degrees)
        {
            var at    = (Vector2)target.transform.position;
            var from  = (Vector2)self.transform.position - at;
            // A body standing on the target has no direction to compare, so it never counts as
            // beside anyone.
            if (from.sqrMagnitude < 0.0001f) return false;

            var crowd = After(target);
            for (int i = 0; i < crowd.Count; i++)
            {
                var near = crowd[i];
                if (near == self || near.Current != NpcBrain.State.Attack) continue;
                if (!Factions.AreAllies(self, near)) continue;
                var other = (Vector2)near.transform.position - at;
                if (other.sqrMagnitude > 0.0001f && Vector2.Angle(from, other) < degrees) return true;
            }
            return false;
        }
        //which way round they're standing -- the point facing the target, handed over when that moves first, so the ring keeps turning with them until the two catch up
        static float RingFront(Character target, Vector2 middle)
        {
            bool has = Fronts.TryGetValue(target, out var f);
            // Cached per frame, so every brain asking in the same frame gets the same front and
            // the turn step is taken once.
            if (has && f.frame == Time.frameCount) return f.front;

            // A target seen for the first time starts from its facing, or straight down if it
            // faces nowhere.
            float now = has ? f.front : Angle(target.FacingVector.sqrMagnitude > 0.0001f ? target.FacingVector : Vector2.down);
            // middle is a sum of unit vectors. Length above 0.5 means the crowd leans to one side;
            // two bodies directly opposite sum to about zero and leave the front where it was.
            if (middle.sqrMagnitude > 0.25f)
            {
                float to = Angle(middle);
                // Turns at 40 degrees a second, about 0.67 a frame at 60 fps. The very first
                // reading snaps straight to the crowd.
                now = has ? Mathf.MoveTowardsAngle(now, to, 40f * Time.deltaTime) : to;
            }

            Fronts[target] = (now, Time.frameCount);
            // Past 64 targets the whole cache is dropped, and every front restarts from facing.
            if (Fronts.Count > 64) Fronts.Clear();
            return now;
        }
        static float Angle(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;

        //the last swing wound up against each target, and who wound it up
        public static void NoteWindup(Character target, NpcBrain who)
        {
            if (target == null) return;
            if (LastWindup.Count >= 32) GoneKeys.Drop(LastWindup);
            LastWindup[target] = (Time.time, who);
        }
        //how long ago an ally wound up against this target, or infinity if none did
        public static float SinceOtherWindup(Character target, NpcBrain self)
        {
            if (target == null || !LastWindup.TryGetValue(target, out var w)
             || w.who == self || w.who == null || !Factions.AreAllies(self, w.who)) return float.PositiveInfinity;
            return Time.time - w.time;
        }

        //a body pulled in by another, open to follow-ups for the given seconds
        public static void Hooked(Character target, Character by, float seconds)
        {
            // A newer hook on the same target replaces the older one, along with who made it.
            if (target != null && by != null && seconds > 0f) Hooks[target] = (Time.time, Time.time + seconds, by);
        }

        //nearest body an ally has hooked that this one can still hurt; expired hooks are swept here
        public static Character HookOpen(NpcBrain self, float within, out float at, out float until)
        {
            at = until = 0f;
            if (Hooks.Count == 0) return null;
            Character best = null;
            // Squared distances throughout. reach shrinks as closer hooks are found.
            float    reach = within * within;
            var      here  = (Vector2)self.transform.position;

            // Removal waits until after the loop, because removing from a Dictionary while
            // enumerating it throws.
            Shut.Clear();
            foreach (var kv in Hooks)
            {
                var l = kv.Key;
                // Expiry is checked before ownership, so stale hooks are swept whoever made them.
                if (l == null || !l.IsAlive || Time.time >= kv.Value.until) { Shut.Add(l); continue; }
                if (kv.Value.by == self || kv.Value.by == null || !Factions.AreAllies(self, kv.Value.by) || !Factions.CanHarm(self, l)) continue;
                float d = ((Vector2)l.transform.position - here).sqrMagnitude;
                if (d < reach) { reach = d; best = l; at = kv.Value.at; until = kv.Value.until; }
            }
            foreach (var l in Shut) Hooks.Remove(l);
            return best;
        }

        //an ally circling the same target that has waited longer than this one did
        public static bool WaitedLonger(NpcBrain self, Character target, float since)
        {
            var crowd = After(target);
            for (int i = 0; i < crowd.Count; i++)
            {
                var mate = crowd[i];
                if (mate == self || mate.Downed) continue;
                if (mate.Current != NpcBrain.State.Circle) continue;
                if (!Factions.AreAllies(self, mate)) continue;
                // The mate must have started waiting over half a second earlier. With since 10,
                // 9.4 counts and 9.6 does not, so two who start together don't both give way.
                if (mate.WaitingSince < since - 0.5f) return true;
            }
            return false;
        }
        //among people on the same side who are actually fighting right now, not all attackers of that side
        public static NpcBrain Nearest(NpcBrain self, Character target)
        {
            NpcBrain best = null;
            float bd = float.MaxValue;
            var at    = (Vector2)target.transform.position;
            var crowd = After(target);
            for (int i = 0; i < crowd.Count; i++)
            {
                var mate = crowd[i];
                if (mate.Downed || !mate.IsFighting || !Factions.AreAllies(self, mate)) continue;
                float d = ((Vector2)mate.transform.position - at).sqrMagnitude;
                if (d < bd) { bd = d; best = mate; }
            }
            return best;
        }

        //an angle that leaves room between people already out there, if there is one to leave
        //now      -- where this body is from the target
        //ringed   -- how many hold a slot of their own, the room everyone is spacing for
        public static float SurroundAngle(NpcBrain self, Character target, float within, out float now, out int ringed)
        {
            var at   = (Vector2)target.transform.position;
            var from = (Vector2)self.transform.position - at;
            now = Mathf.Atan2(from.y, from.x) * Mathf.Rad2Deg;

            var taken = Vector2.zero;
            var crowd = After(target);
            for (int i = 0; i < crowd.Count; i++)
            {
                var near = crowd[i];
                if (near.Downed) continue;
                // This body always takes a slot. Other allies only do if they fight close in.
                if (near != self && (!Factions.AreAllies(self, near) || near.IsRangedFighter)) continue;
                var pos = (Vector2)near.transform.position - at;
                if (pos.sqrMagnitude > within * within || pos.sqrMagnitude <= 0.0001f) continue;
                taken += pos.normalized;
            }
            var front = RingFront(target, taken);

            Ring.Clear();
            for (int i = 0; i < crowd.Count; i++)
            {
                var near = crowd[i];
                if (near.Downed) continue;
                if (near != self && (!Factions.AreAllies(self, near) || near.IsRangedFighter)) continue;
                var pos = (Vector2)near.transform.position - at;
                if (pos.sqrMagnitude > within * within) continue;
                // Offset from the front in (-180, 180], so sorting lays the ring out round the
                // target starting behind it.
                Ring.Add((near, Mathf.DeltaAngle(front, Mathf.Atan2(pos.y, pos.x) * Mathf.Rad2Deg)));
            }
            // Never below 1, since this body counts itself.
            ringed = Mathf.Max(1, Ring.Count);
            // NaN means no spacing to do: alone, or this body is outside within. Callers have to
            // test for it.
            if (Ring.Count <= 1) return float.NaN;

            Ring.Sort(ByOff);
            //the one nearest the front, which the whole arrangement reads from
            int turned = 0, wanted = -1;
            // The body nearest the front is given the front itself; everyone else is spaced from
            // it by sorted position.
            for (int i = 1; i < Ring.Count; i++) if (Mathf.Abs(Ring[i].off) < Mathf.Abs(Ring[turned].off)) turned = i;
            for (int i = 0; i < Ring.Count; i++) if (Ring[i].who == self) { wanted = i; break; }
            if (wanted < 0) return float.NaN;
            // Four in the ring, the front-most at index 1 and this one at 3: front + 2 * 90. Not
            // wrapped, so 170 + 180 comes back as 350.
            return front + (wanted - turned) * (360f / Ring.Count);
        }
    }
}

/*
 * Connects carcass laying to the dressing chores. When Carcasses.Laid fires while dressing is
 * allowed and this side is not a client, Laid creates the shared CarcassBook on first use from
 * rules read out of animals.json. It then records the kill's kind, sex, age, skin and meat
 * availability and owner, and tags the body. Static state is cleared at subsystem registration so
 * nothing carries over between play sessions. Actor ids come from the account for characters with
 * a roster slot, and otherwise from a cached id built from the object's save id. WorkOrder carries
 * one request to a worker.
 */
using System.Collections.Generic;
using Animals;
using Modes;
using RP.Glue;
using RP.Husbandry;
using UnityEngine;
namespace Work.Glue
{
    public static class Dressing
    {
        /// <summary>The animal that is not to be worked on.</summary>
        public static System.Func<UnityEngine.Component, bool> Kept;

        /// <summary>
        /// Decides whether an actor may dress a carcass owned by the given owner. While it is
        /// unset, MayDress is false for everyone.
        /// </summary>
        public static System.Func<ulong, ulong, bool> Household;

        public static CarcassBook Book { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Book = null;
            Kept = null;
            Household = null;
            Actors.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Hook() => Carcasses.Laid += Laid;

        public static bool On => GameModes.Allows(Feature.Dressing) && !Net.Authority.IsClient;

        /// <summary>
        /// Real time since startup, unaffected by the time scale.
        /// </summary>
        public static double Clock() => Time.realtimeSinceStartupAsDouble;

        static void Laid(Component body, Drops.Body drop)
        {
            // Bodies that Kept claims are skipped before any record exists.
            if (!On || body == null || Kept != null && Kept(body)) return;
            bool skin = Drops.Has(drop, DropTable.When.Skinned);
            bool meat = Drops.Has(drop, DropTable.When.Butchered);
            // The book is created on the first carcass. MayDress reads Household at each call, so
            // assigning Household later still takes effect.
            if (Book == null)
            {
                Book = new CarcassBook(Rules());
                Book.MayDress = (c, actor) => Household != null && Household(c.Owner, actor);
            }
            CarcassRecord record = Book.Add(drop.kind, drop.female, drop.male, drop.young, skin, meat, OwnerOf(body));
            // When Add returns null, no tag is attached and the body offers no chores.
            if (record != null) CarcassTag.Add(body, record.Id, drop);
        }

        /// <summary>Whose the kill was.</summary>
        static ulong OwnerOf(Component body)
        {
            // Owners are tracked only online or when livestock is allowed; 0 means no owner.
            if (!Net.Authority.Online && !GameModes.Allows(Feature.Livestock)) return 0;
            if (body == null || !body.TryGetComponent(out Environment.Breakable hit)) return 0;
            // Without a recorded hitter, the owner falls back to the nearest living character
            // within 3 units of where the last hit came from. That character must hold a roster
            // slot, or the result is 0.
            Player.Character stock = hit.LastBy != null ? hit.LastBy : Nearest(hit.LastFrom, 3f);
            if (stock == null || Net.Roster.ByBody(stock) == null) return 0;
            return ActorOf(stock);
        }

        static Player.Character Nearest(Vector2 at, float most)
        {
            Player.Character best = null;
            // Compares squared distances with a strict less-than, so a character exactly 3 units
            // away is not chosen, and on a tie the first character found is kept.
            float bestSq = most * most;
            foreach (Player.Character who in Player.Character.All)
            {
                if (who == null || !who.IsAlive) continue;
                float d = ((Vector2)who.transform.position - at).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = who; }
            }
            return best;
        }

        public static DressingRules Rules()
        {
            var rules = new DressingRules();
            try
            {
                string text = RpResources.ReadText("animals.json");
                // Empty or missing text keeps every default.
                if (string.IsNullOrEmpty(text)) return rules;
                AnimalsConfig chores = AnimalsConfig.Parse(text);
                rules.SkinTools.Clear(); rules.SkinTools.AddRange(chores.SkinTools);
                rules.ButcherTools.Clear(); rules.ButcherTools.AddRange(chores.ButcherTools);
                rules.SkinSeconds = chores.SkinSeconds;
                rules.ButcherSeconds = chores.ButcherSeconds;
                rules.GroundSpeed = chores.GroundSpeed;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Work] dressing: animals.json not read (" + e.Message + ") - the default tools and times");
            }
            return rules;
        }

        public static ulong ActorOf(Player.Character who)
        {
            if (who == null) return 0UL;
            Net.PlayerSlot slot = Net.Roster.ByBody(who);
            if (slot != null) return Net.Crafting.HusbandryServer.AccountId(slot.Account);

            if (Actors.TryGetValue(who, out ulong id)) return id;
            // Past 1024 entries the cache is emptied whole rather than trimmed, and ids are
            // recomputed on demand.
            if (Actors.Count > 1024) Actors.Clear();
            return Actors[who] = Net.Crafting.HusbandryServer.AccountId("npc:" + Saving.SaveId.Of(who.gameObject));
        }

        /// <summary>
        /// Keyed by character object. Entries stay until the cache is cleared, either past 1024
        /// entries or when statics are reset.
        /// </summary>
        static readonly Dictionary<Player.Character, ulong> Actors = new();
    }

    /// <summary>What is asked of a worker: one thing, with what it needs, where it is done from, and who is to hear how it went.</summary>
    public sealed class WorkOrder
    {
        public IChoreLink Link;
        public ChoreOffer Offer;
        public Transform Target;
        public Vector2 Point, Approach;
        public bool AtFrame;
        /// <summary>
        /// 0.2 is only a default, because OrderFor always sets this from WorkHeight.
        /// </summary>
        public float WorkHeight = 0.2f;
        public System.Action Granted;
        public System.Action<WorkJob> Ended;
    }
}

using Newtonsoft.Json.Linq;
using Saving;
using Work;
using Work.Glue;
using UnityEngine;

namespace RP.Husbandry.Glue
{
    /// <summary>
    /// One living beast on the HOST. Tendable: milkable, shearable, pluckable, leadable --
    /// Husbandry's own chores arriving through Work's chore target. Gone when the body is
    /// destroyed.
    /// </summary>
    public class AnimalTag : ChoreTarget, Interaction.IRequestsItself
    {
        public uint Animal { get; private set; }
        /// <summary>The stocked kind when the tag was added -- fallback prompt text for a client
        /// that has not seen the beast yet.</summary>
        public string Kind { get; private set; }

        /// <summary>Stamp this body's tag (idempotent).</summary>
        public static AnimalTag Add(GameObject body, uint animal, string kind = null)
        {
            // Reuses an existing tag, so stamping again overwrites Animal and Kind instead of
            // adding a second component.
            if (!body.TryGetComponent(out AnimalTag tag)) tag = body.AddComponent<AnimalTag>();
            tag.Animal = animal;
            tag.Kind = kind;
            return tag;
        }

        /// <summary>The animal still exists in the sim; `CareAccess` owns the rule.</summary>
        protected override bool Usable => CareAccess.CanTend(
            Husbandry.Route, Husbandry.Active && Husbandry.Sim.Animal(Animal) != null,
            UI.Pixel.PixelGameHost.IsOpen);

        public override string InteractionText
        {
            get
            {
                // On the host, text comes from the live sim record. A client uses its last-seen
                // view, and falls back to the stamped Kind as alive with condition -1.
                if (Husbandry.Active)
                {
                    var record = Husbandry.Sim.Animal(Animal);
                    return record != null ? CareAccess.TendText(record.Kind, record.Alive,
                        (int)System.Math.Round(record.Condition)) : null;
                }
                // With the sim inactive and no client role there is nothing to show.
                if (!Husbandry.AsClient) return null;
                var view = Husbandry.LastSeen(CareTarget.Animal(Animal));
                if (view != null && view.Exists) return CareAccess.TendText(view.Kind, view.Stage == AnimalStage.Alive, view.Condition);
                return CareAccess.TendText(Kind, true, -1);
            }
        }

        /// <summary>The beast's care link wrapped as a herd chore at the body; null when there
        /// is nothing to do.</summary>
        protected override IChoreLink MakeLink(Player.Character worker)
        {
            var care = Husbandry.CareLink(worker, CareTarget.Animal(Animal));
            // A null link means no chore is offered at this body.
            if (care == null) return null;
            return new HerdChoreLink(care, WorkSpot.Body, Husbandry.Config,
                new System.Func<string, string>(Husbandry.ItemName), null,
                () => HusbandryWorld.IntoPen(Animal, (Vector2)worker.transform.position, Husbandry.ActorOf(worker)));
        }

        protected override bool AtFrame(Player.Character worker) => WorldHost.NearFrame(worker);
        protected override float WorkHeight(ChoreOffer offer) => offer.Kind switch
        {
            ChoreKind.Milk => 0.14f,                         // kneels at the udder
            ChoreKind.Shear or ChoreKind.Pluck => 0.26f,     // visibly handling the beast
            ChoreKind.Slaughter => 0.3f,
            ChoreKind.Lead or ChoreKind.LetGo => 0.40f,      // hand on the halter at the muzzle
            _ => 0.05f,
        };

        public override UnityEngine.Vector2 ApproachFor(UnityEngine.Vector2 from, Work.ChoreOffer offer, bool atFrame)
        {
            var spot = WorkPoint;
            // The worker stands on the side it approaches from, at the chore's stand-off, a little
            // below the work point.
            float side = from.x >= spot.x ? 1f : -1f;
            return spot + new UnityEngine.Vector2(side * ChoreLook.For(offer.Kind, atFrame).StandOff, -0.06f);
        }

        protected override void Granted(Work.ChoreOffer offer, Player.Character worker)
        {
            // The hold lasts as long as the offer takes, so the beast stays put for the chore.
            if (HusbandryWorld.Holds(offer.Kind))
                HusbandryWorld.HoldStill(Animal, HusbandryWorld.HoldFor(offer.Seconds));
        }

        protected override void Ended(Work.WorkJob job, Player.Character worker)
        {
            // Clear OUR animal's hold -- a by-kind clear would yank a sibling hand's restraint
            // mid-settle (two pails in one pen).
            if (HusbandryWorld.Holds(job.Offer.Kind)) HusbandryWorld.HoldStill(Animal, 0f);
        }
    }

    /// <summary>
    /// Saving: the husbandry sim's snapshot under the "animals" key.
    /// </summary>
    public sealed class AnimalsSection : IStoreSection
    {
        public string Key => "animals";
        /// <summary>
        /// Returns null when there is no sim, so nothing is written under this key. "v" tags the
        /// layout of the saved object.
        /// </summary>
        public JToken Capture()
            => Husbandry.Sim is not null
                ? new JObject { ["v"] = 1, ["husbandry"] = Husbandry.Sim.Snapshot() } : null;
        public void Restore(JToken data, int phase)
        {
            // Only phase 0 is handled; the world is rebuilt afterwards so the bodies match the
            // restored sim.
            if (phase != 0 || Husbandry.Sim is null) return;
            Husbandry.Sim.Restore(data?["husbandry"] as JObject);
            Glue.HusbandryWorld.Rebuild();
        }
    }

    /// <summary>
    /// A butchering spot: live frames register themselves so a point can be checked for one in
    /// reach.
    /// </summary>
    public class ButcherFrame : UnityEngine.MonoBehaviour
    {
        static readonly System.Collections.Generic.List<ButcherFrame> All = new System.Collections.Generic.List<ButcherFrame>();

        /// <summary>
        /// Clears the static list at startup so frames from a previous play session do not linger
        /// when domain reload is skipped.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>Whether a point is within reach of any live frame.</summary>
        public static bool Near(UnityEngine.Vector2 at, float reach)
        {
            foreach (var f in All)
                if (f != null && ((UnityEngine.Vector2)f.transform.position - at).sqrMagnitude <= reach * reach)
                    return true;
            return false;
        }
    }
}

/*
 * Binds a laid animal body to its entry in the shared carcass book and turns that entry into a
 * chore target. Add stores the record id and drop data on the body. Every read looks the record up
 * again in Dressing.Book, so the target stops being usable once the book no longer holds it. When
 * a chore completes, Done drops the matching items, tints the body sprite after skinning, and
 * destroys the object when the record reports the carcass gone. Destroying it also removes the
 * record from the book.
 */
using UnityEngine;

namespace Work.Glue
{
    public class CarcassTag : ChoreTarget
    {
        public uint Carcass { get; private set; }
        public Animals.Drops.Body Drop { get; private set; }
        SpriteRenderer _look;

        /// <summary>
        /// Reuses a tag already on the body instead of adding a second one, so calling this again
        /// only overwrites the id and drop.
        /// </summary>
        public static CarcassTag Add(Component body, uint carcass, Animals.Drops.Body drop)
        {
            if (!body.TryGetComponent(out CarcassTag tag)) tag = body.gameObject.AddComponent<CarcassTag>();
            tag.Carcass = carcass;
            tag.Drop = drop;
            return tag;
        }

        protected override void Awake()
        {
            base.Awake();
            // The sprite is looked up on a child named "Body". If there is no such child, _look
            // stays null and skinning leaves the color unchanged.
            Transform sheet = transform.Find("Body");
            if (sheet != null) sheet.TryGetComponent(out _look);
        }

        void OnDestroy() => Dressing.Book?.Remove(Carcass);

        CarcassRecord Record => Dressing.Book?.Get(Carcass);
        protected override bool Usable => Record != null;

        public override string InteractionText
        {
            get
            {
                CarcassRecord record = Record;
                if (record == null) return null;
                return record.Stage == CarcassStage.Skinned
                    ? Core.Loc.T("Skinned carcass")
                    : Core.Loc.F("Dead {0}", Core.Loc.T(CarcassBook.Spaced(record.Kind)).ToLowerInvariant());
            }
        }

        protected override IChoreLink MakeLink(Player.Character worker)
        {
            Player.CharacterInventory pockets = worker.GetComponentInChildren<Player.CharacterInventory>(true);
            // The link is built for this one worker: its inventory serves as the bag, plus its
            // actor id, the shared clock, and callbacks for frame reach, completion and naming.
            return new CarcassLink(Dressing.Book, Dressing.ActorOf(worker), Carcass, new RP.Glue.RpBagStore(pockets),
                Dressing.Clock, () => AtFrame(worker), Done,
                key => Core.Loc.T(CarcassBook.Spaced(key)), RP.Husbandry.Glue.Husbandry.ItemName);
        }

        protected override bool AtFrame(Player.Character worker) => worker != null
            && RP.Husbandry.Glue.ButcherFrame.Near(worker.transform.position, 3.25f);

        protected override float WorkHeight(ChoreOffer offer) => 0.05f;

        public override Vector2 ApproachFor(Vector2 from, ChoreOffer offer, bool atFrame)
        {
            Vector2 p = WorkPoint;
            // The worker stands on whichever side it comes from, and a worker level in x counts as
            // the right side. For example, from.x 4 and p.x 4 give side 1, so it stands StandOff
            // to the right and 0.05 below.
            float side = from.x >= p.x ? 1f : -1f;
            return p + new Vector2(side * ChoreLook.For(offer.Kind, atFrame).StandOff, -0.05f);
        }

        void Done(CarcassDone done)
        {
            RP.Glue.RpItemRegistry.Boot(null);
            var when = done.Kind == ChoreKind.Skin ? Animals.DropTable.When.Skinned : Animals.DropTable.When.Butchered;
            Animals.Drops.Fall(Drop, transform.position, Vector2.down, when, 0.3f);
            if (done.Kind == ChoreKind.Skin && _look != null) _look.color = Raw;
            if (done.Gone) Destroy(gameObject);
        }

        public static readonly Color Raw = new Color(0.86f, 0.5f, 0.46f, 1f);
    }
}

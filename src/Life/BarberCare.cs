using Core;
using Interaction;
using Net;
using Net.Npcs;
using Net.Wire;
using Player;
using RP.Glue;
using UI.Pixel;
using Unity.Netcode;
using UnityEngine;

namespace Life
{
    /// <summary>
    /// The barber as a craft: a Merchant NPC his trade tends bodies, and who
    /// pays denars for the binding. It is modern craft fiction, not canon:
    /// bloodletting left the medicine a century before this world, and medgolod
    /// patches the wound really - this is the world giving "bind your wound" a
    /// place and a coin instead of a menu, hung on the shopkeeper the player
    /// already knows.
    ///
    /// Built beside the merchant rather than being him, so his name, mood and
    /// dialogue are untouched; no money is taken he does not also tend, and a
    /// body that is whole is turned away - he is not a clock to be stood next
    /// to. The bill is on their feet so asking the price is not buying.
    ///
    /// Sim (R1): the answer travels, the denars change hands one authority-side
    /// spend through a Requests port, and the bind is the owner's own
    /// DressMedical - it already sends its toll and its log.
    /// </summary>
    public sealed class BarberCare : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>The child object the installer adds; the marker its reach
        /// check and the host's childless firewall know it by.</summary>
        public const string Child = "Barber Care";

        /// <summary>The merchant kind this is crafted on - matched by kind rather
        /// than NPC name, so the same craft lands on any seeded barber.</summary>
        public const string Kind = "Barber";

        /// <summary>Own reach: how close the asker must stand to the barber.</summary>
        public const float Reach = 3.2f;

        /// <summary>What a patching in the scale costs at best - already mending -
        /// and at worst, a body gone past hurting.</summary>
        const int Least = 4, Most = 24;

        Character _body;
        Merchant _shop;

        /// <summary>This craft's parent merchant is beside it; read off the body
        /// once rather than on every test.</summary>
        void Awake()
        {
            // Must run with the craft already parented under the barber's Character, which is why
            // the installer parents it before adding this component.
            _body = GetComponentInParent<Character>();
            // A null merchant means Interactable applies no willingness gate; the wire handler
            // still requires a willing merchant of kind Barber.
            _shop = _body != null ? _body.GetComponent<Merchant>() : null;
        }

        /// <summary>Always the local body: there is no target picker - the barber
        /// tends the one asking, and the authority side re-reads this from the
        /// asker's own slot.</summary>
        static Character Me => Net.Roster.Local == null ? null : Net.Roster.Local.Body;

        /// <summary>
        /// Shown only while there is something to tend: this barber is willing,
        /// the body asking is alive and is hurt on some account - an open wound
        /// needing a dressing or health still short. Pure read, safe from
        /// a prompt UI.
        /// </summary>
        public bool Interactable
        {
            get
            {
                if (!isActiveAndEnabled || _body == null || !_body.IsAlive)
                    return false;
                if (_shop != null && !_shop.Willing)
                    return false;
                Character me = Me;
                return me is not null && me.IsAlive && Hurt(me);
            }
            // Assignments are discarded; the value is always recomputed from the live bodies.
            set { }
        }

        /// <summary>The one choice, named for its coin - opening the surface is
        /// free, the money leaves when the binding is asked.</summary>
        public string InteractionText => Loc.F("Have your wounds seen to ({0} d)", Fee(Me));
        public Vector3? PromptAt => transform.position + Vector3.up * 1.6f;
        public float ReachBehind => 0.25f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        /// <summary>
        /// Interact never reads the option.
        /// </summary>
        public void OnInteracted() => Interact(Me, -1);

        /// <summary>
        /// Ask the tending - client to authority; the host runs it on itself. A
        /// whole body asking is a do-nothing the host confirms without a bind,
        /// so a duplicate ask is harmless; the spend is re-checked on the slot's
        /// own player (R3).
        /// </summary>
        public void Interact(Character actor, int option)
        {
            // Re-checked here so a prompt that has gone stale (body healed, barber unwilling)
            // sends nothing.
            if (actor == null || !Interactable) return;
            // A client sends only the barber's id; who is tended, the price and the spend are all
            // decided authority-side.
            if (Authority.IsClient) { Ask(_body); return; }
            // The authority's own ask skips the wire and speaks its result directly.
            Said(_body, Tend(actor, _body, out int fee), fee);
        }

        /// <summary>
        /// Whether this body has anything to bind: health short of its most, or
        /// a wound that needs dressing. Read on the authority's live body.
        /// </summary>
        public static bool Hurt(Character who)
        {
            if (who == null || who.Health == null || who.Health.stats == null)
                return false;
            CharacterStats st = who.Health.stats;
            // Half a point of slack stops float drift near the top from keeping the offer open:
            // with MaxHealth 100, 99.6 reads whole and 99.4 hurt.
            if (st.health < st.MaxHealth - 0.5f) return true;
            if (who.Wounds != null)
                foreach (Wounds.Wound w in who.Wounds.All)
                    if (w != null && w.NeedsDressing) return true;
            return false;
        }

        /// <summary>The price of the binding, grown with how far the body has to
        /// come back - a scratch is a few coins, a spent body is most of them.
        /// The least price for a body that cannot be read.</summary>
        public static int Fee(Character who)
        {
            if (who == null || who.Health == null || who.Health.stats == null)
                return Least;
            CharacterStats st = who.Health.stats;
            // gap is the missing share of health, from 0 to 1; a MaxHealth of zero or less prices
            // as unhurt.
            float gap = st.MaxHealth > 0f ? Mathf.Clamp01(1f - st.health / st.MaxHealth) : 0f;
            // Least*5 = 20 is spread over the gap and rounded up: gap 0 gives 4, 0.001 gives 5,
            // 0.5 gives 14, 1 gives 24. At full health with only undressed wounds the fee is 4,
            // and 4+20 already tops out at Most.
            return Mathf.Clamp(Least + Mathf.CeilToInt(gap * (Least * 5)), Least, Most);
        }

        /// <summary>
        /// The binding itself, authority's own: every open wound dressed and the
        /// health restored, paid for. Status out: null = bound, else a reason the
        /// surface speaks ("whole", "no_coin"). The fee comes back out too, so the
        /// same call prices what it takes - and the request's reply uses both.
        /// </summary>
        public static string Tend(Character who, Character barber, out int fee)
        {
            fee = 0;
            if (who == null || !who.IsAlive || !Hurt(who)) return "whole";
            CharacterInventory bag = CharacterInventory.Of(who);
            // Priced before healing, because once health is restored the gap, and so the fee,
            // drops to the least.
            fee = Fee(who);
            // Coin is taken before anything is dressed or healed, so a failed spend leaves the
            // body untouched.
            if (bag == null || !new RpCoinWallet(bag).Spend(fee)) return "no_coin";
            if (who.Wounds != null)
                foreach (Wounds.Wound w in who.Wounds.All)
                    if (w != null && !w.dressed) who.Wounds.Dress(w);
            who.Health.stats.SetHealth(who.Health.stats.MaxHealth, false);
            return null;
        }

        /// <summary>The barber's line over his head - his voice, whether his
        /// own surface closed shut or the reply spoke here. A status is a
        /// phrase (no_coin/whole); null is a binding, spoken with its price.</summary>
        static void Said(Character barber, string why, int fee)
        {
            if (barber == null) return;
            // Any status other than null or no_coin is spoken as the whole-body line.
            string s = why == null ? Loc.F("There, bound up and clean. {0} denars.", fee)
                     : why == "no_coin" ? Loc.T("That costs money, and you have none of it.")
                     : Loc.T("There is nothing on you that needs me.");
            DialogueView.Say(barber, s);
        }

        // ---------------------------------------------------- binding to the wire

        /// <summary>
        /// The ask handler: the asker is the sender's own slot body, the barber
        /// is read off the NPC id and must be a willing merchant of this kind;
        /// both must be within the same reach the surface itself had. The reply
        /// carries the fee charged so the asker's surface speaks the real price
        /// without guessing it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() => Requests.Handle(149, OnTend);

        /// <summary>
        /// Ask the barber to tend us - the host running the surface arrives
        /// through this same port, and so does every client.
        /// </summary>
        static void Ask(Character barber)
        {
            // With no network id there is no request, and the ask does nothing.
            uint id = NpcNet.IdOfAny(barber);
            if (id == 0u) return;
            var w = BitWriter.Rent();
            w.VarU(id);
            // 149 is the same port Boot registers; this callback and OnTend must agree on it and
            // on the reply layout.
            Requests.Send(149, w, null, (Deny result, ref BitReader rep) =>
            {
                // NotAllowed covers a whole body and an unwilling or wrong-kind merchant alike;
                // Gone and TooFar fall through with no line.
                switch (result)
                {
                    // The fee came back with the binding - speak it where the
                    // asker stands, above the barber.
                    case Deny.None: Said(barber, null, (int)rep.VarU()); break;
                    case Deny.NoMoney: Said(barber, "no_coin", 0); break;
                    case Deny.NotAllowed: Said(barber, "whole", 0); break;
                }
            });
            w.Return();
        }

        static Deny OnTend(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint id = args.VarU();
            // The patient is always the sender's own slot body and is never named in the args, so
            // an ask cannot point the tending at anyone else.
            Character from = who != null ? who.Body : null;
            Character barber = NpcNet.CharacterOf(id);
            if (from == null || !from.IsAlive || barber == null || !barber.IsAlive)
                return Deny.Gone;
            // Distance is measured on x and y only; 3.2 squared is 10.24.
            float gap = ((Vector2)barber.transform.position - (Vector2)from.transform.position).sqrMagnitude;
            if (gap > Reach * Reach) return Deny.TooFar;
            // The one asked must be a willing barber.
            var merchant = barber.GetComponent<Merchant>();
            // Checked here because any NPC id can arrive: only a willing merchant of kind Barber
            // tends.
            if (merchant is null || merchant.kind != Kind || !merchant.Willing) return Deny.NotAllowed;
            string why = Tend(from, barber, out int fee);
            if (why == "no_coin") return Deny.NoMoney;
            if (why != null) return Deny.NotAllowed;
            // Written only on success, matching the one case in which the asker reads it.
            reply.VarU((uint)fee);
            return Deny.None;
        }

        /// <summary>
        /// Putting the barber craft onto every barber merchant that lacks it. It
        /// is an installer, not a subclass of Merchant: the craft is a trade the
        /// seeded shopkeeper keeps.
        /// </summary>
        public static void OnBarbers()
        {
            foreach (Merchant m in Merchant.All)
            {
                // Skipping merchants that already carry the Child object lets this run any number
                // of times without doubling the craft.
                if (m == null || m.kind != Kind || m.transform.Find(Child) != null) continue;
                // DontSave keeps the added child out of saved scenes.
                var go = new GameObject(Child) { hideFlags = HideFlags.DontSave };
                go.transform.SetParent(m.transform, false);
                // Shares the merchant's layer, so layer-filtered queries that reach the merchant
                // also reach the trigger.
                go.layer = m.gameObject.layer;
                CircleCollider2D c = go.AddComponent<CircleCollider2D>();
                c.isTrigger = true;
                c.radius = 0.5f;
                // Added last, after parenting, because Awake runs as the component is added and
                // reads the parent Character.
                go.AddComponent<BarberCare>();
            }
        }
    }
}

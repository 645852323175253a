using System.Collections;
using Player;
using UnityEngine;

namespace Showcase
{
    /// <summary>
    /// <para>
    /// One actor in a scene - an NPC it is made from with its brain left running, dressed and armed, set to do one 
    /// thing. Standing where it is put, walking a short way, following a patrol, going for another cast's body until
    /// there is nothing left to fight, or settling on a spot. Several of these side by side is a battle or a village
    /// square.
    /// </para>
    /// <para>
    /// The armour goes on inside out - cap before the helmet, padding before the mail, mail before the plate - and
    /// anything that will not fit is left off with a warning.
    /// </para>
    /// </summary>
    public class Cast : MonoBehaviour
    {
        public enum Doing { Stand, Walk, Patrol, Fight, Idle, UseSpot }

        [Tooltip("The NPC it is made from.")]
        public GameObject body;
        [Tooltip("In its hand.")]
        public GameObject weapon;
        [Tooltip("A shield on its arm, or a one-handed weapon in the other hand.")]
        public GameObject offHand;
        [Tooltip("What it wears, inside out: cap before helmet, padding before mail before plate.")]
        public GameObject[] wear = new GameObject[0];

        public Doing doing;

        [Tooltip("Which way it looks while it stands.")]
        public Vector2 facing = Vector2.down;

        [Tooltip("Walk and Patrol: where it goes, in the world.")]
        public Vector2[] route = new Vector2[0];

        [Tooltip("How fast it goes, 0.1 a dawdle to 1 a run.")]
        [Range(0.1f, 1f)] public float speed = 0.35f;

        [Tooltip("Fight: who it goes for.")]
        public Cast foe;

        [Tooltip("Use Spot: the seat, fire, bed or block it settles on. Empty: the nearest free one round it whose name starts with the name below - spots laid as the village streams in are only there once play begins.")]
        public Spot spot;

        [Tooltip("Seconds after play begins before it sets off - so people do not all move at once.")]
        [Min(0f)] public float delay;

        /// <summary>
        /// Use Spot only: the start of a spot's name to look for. Empty means no looking at all
        /// when no spot is given.
        /// </summary>
        public string spotName = "";

        public GameObject Body { get; private set; }
        public NpcBrain Brain { get; private set; }

        /// <summary>
        /// Nothing happens at all without a body. After that the steps come a frame apart and in
        /// this order: body, then wear, then hands, then brain. Each later step looks up parts of
        /// the body made in the earlier one.
        /// </summary>
        private IEnumerator Start()
        {
            if (body == null) { yield break; }
            Body = Instantiate(body, transform.position, Quaternion.identity);
            // The body in the hierarchy bears this cast's name, which is also the name in the
            // warnings from Dress.
            Body.name = name;

            // Next frame, once it has woken up.
            yield return null;

            Dress();

            // The weapon is put into its hand at once, for it to be there from the first frame instead of appearing after a second or two.
            WeaponPickup held = null;
            if (weapon != null)
            {
                var spawned = Instantiate(weapon, transform.position, Quaternion.identity);
                held = spawned.GetComponentInChildren<WeaponPickup>(true);
                // A weapon with no pickup on it is thrown away, and the hand stays empty.
                if (held == null) { Destroy(spawned); }
            }

            yield return null;
            var hands = Body.GetComponentInChildren<CharacterInventory>(true);
            if (hands != null)
            {
                if (held != null) { hands.EquipDirect(held, inHand: true); }
                if (offHand != null) { hands.EquipOffHand(offHand); }
            }

            yield return null;
            Brain = Body.GetComponentInChildren<NpcBrain>(true);
            if (Brain == null) { yield break; }
            Brain.SetHome(transform.position);
            Brain.SetIdleFacing(facing);

            if (delay > 0f)
            {
                // Occupy and Deoccupy bracket the wait. Without Deoccupy a delayed walker or
                // fighter would stay held still.
                Brain.Occupy();                 // held still until the row is on its turn
                yield return new WaitForSeconds(delay);
                Brain.Deoccupy();
            }

            switch (doing)
            {
                case Doing.Stand:
                    // Held still for good at its home, facing the given way.
                    Brain.Occupy();
                    yield break;

                case Doing.Walk:
                    yield return Walk();
                    yield break;

                case Doing.Patrol:
                    // With no route it is left to its own brain, with only its home and facing
                    // set.
                    if (route.Length == 0) { yield break; }
                    Brain.SetPatrol(route);
                    yield break;

                case Doing.Fight:
                    // This waits for as long as the foe has no body, and a foe with nothing in its
                    // body field never gets one.
                    while (foe != null && foe.Body == null) { yield return null; }   // its body may not be built yet
                    var foeHit = foe != null ? foe.Body.GetComponentInChildren<Character>(true) : null;
                    if (foeHit == null) { yield break; }
                    Brain.Attack(foeHit);       // and the brain keeps it here until it has no one left to fight
                    yield break;

                case Doing.UseSpot:
                    yield return Settle();
                    yield break;
            }
        }

        /// <summary>
        /// A named seat, fire or bath nothing was given here for: the nearest one of that name this body may use - found
        /// once play begins, for villagers settle on seats laid as the village streams in and are not here yet when it
        /// built, and keeps looking a few seconds for one left free rather than giving up on whoever got there first.
        /// </summary>
        private IEnumerator Settle()
        {
            Spot target = spot;
            // Ten seconds of looking, once every half second: about twenty tries before it gives
            // up.
            float until = Time.time + 10f;
            while (target == null && !string.IsNullOrEmpty(spotName) && Time.time < until)
            {
                target = Nearest();
                if (target == null) { yield return new WaitForSeconds(0.5f); }
            }
            if (target == null || Brain == null) { yield break; }

            // Put straight on the approach point instead of walking there.
            Brain.transform.position = target.Approach;
            yield return null;              // facings once this has moved
            Brain.UseSpot(target, true);
        }

        private Spot Nearest()
        {
            Character body = Body != null ? Body.GetComponentInChildren<Character>(true) : null;
            Spot found = null;
            // Squared distance, so 144 means only spots within 12 world units of this marker are
            // weighed.
            float best = 144f;
            foreach (var each in Spot.All)
            {
                // The spot must begin with spotName and be free for this very body. Spots in use
                // by others are passed over.
                if (each == null || !each.name.StartsWith(spotName) || !each.IsFreeFor(body)) { continue; }
                // Measured from the marker where the cast was laid, not from where the body has
                // got to.
                float gap = ((Vector2)each.transform.position - (Vector2)transform.position).sqrMagnitude;
                if (gap < best) { found = each; best = gap; }
            }
            return found;
        }

        /// <summary>
        /// Point to point, beginning to end. A goal not reached within 60 seconds - a wall, a door, a cliff in the
        /// way - is given up for the next one.
        /// </summary>
        private IEnumerator Walk()
        {
            foreach (var point in route)
            {
                Brain.Travel(point, speed);
                // The errand is given a frame to begin before OnErrand is read.
                yield return null;

                float until = Time.time + 60f;
                while (Brain != null && Brain.OnErrand && Time.time < until) { yield return null; }
            }
            // Wherever it stopped becomes home and it is held there. With an empty route that is
            // where it was laid.
            if (Brain != null) { Brain.SetHome(Brain.transform.position); Brain.Occupy(); }
        }

        /// <summary>
        /// Each piece of wear in the order given, inside out, because a visor closes inside a cap and mail goes over
        /// padding. A piece that will not go on is taken away again - and says so, because a whole set with nothing
        /// in it is a puzzle later.
        /// </summary>
        private void Dress()
        {
            var wearer = Body.GetComponentInChildren<Outfit>(true);
            if (wearer == null) { return; }

            foreach (var piece in wear)
            {
                if (piece == null) { continue; }
                var spawned = Instantiate(piece, Body.transform.position, Quaternion.identity);
                var worn = spawned.GetComponentInChildren<ArmorPiece>(true);
                if (worn == null || !wearer.Wear(worn, out var knocked))
                {
                    Debug.LogWarning($"[Cast] {name}: {piece.name} could not go on.", this);
                    Destroy(spawned);
                    continue;
                }
                // Out with what was taken off to make room.
                foreach (var was in knocked) { if (was != null) { Destroy(was.gameObject); } }
            }
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = doing == Doing.Fight ? new Color(1f, 0.3f, 0.2f) : new Color(0.4f, 0.8f, 1f);
            Gizmos.DrawWireSphere(transform.position, 0.4f);
            Gizmos.DrawLine(transform.position, transform.position + (Vector3)(facing.normalized * 0.8f));

            Vector3 last = transform.position;
            foreach (var corner in route) { Gizmos.DrawLine(last, corner); last = corner; }

            if (foe != null) { Gizmos.DrawLine(transform.position, foe.transform.position); }
        }
    }
}

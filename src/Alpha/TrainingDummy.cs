using Core;
using static Core.Enums;
using UI.Pixel;
using Player;
using Testing;
using UnityEngine;

namespace Alpha
{
    /// <summary>
    /// The Test Map's foe: a man who stands where he is put and is struck, and
    /// says what each blow cost and what it did, as a line over his head. Not
    /// an enemy to fight; a punching bag that answers.
    /// </summary>
    public class TrainingDummy : MonoBehaviour
    {
        /// <summary>
        /// Put one down at a spot, standing the given body. Null when there is
        /// no body to stand.
        /// </summary>
        public static TrainingDummy At(Vector2 at, GameObject npcPrefab)
        {
            // With no prefab, no GameObject is made at all.
            if (npcPrefab == null) return null;
            // Only an anchor here; the body is made in Start, at this position.
            var dummy = new GameObject("Training Dummy") { transform = { position = at } };
            var form = dummy.AddComponent<TrainingDummy>();
            form.npcPrefab = npcPrefab;
            return form;
        }

        /// <summary>The body to stand up.</summary>
        [Tooltip("The body to stand up.")]
        public GameObject npcPrefab;

        /// <summary>What it wears (Resources/Kits) - never what it would carry.</summary>
        [Tooltip("What it wears (Resources/Kits) - never what it would carry.")]
        public string kit = "peasant";

        /// <summary>Seconds a cut-down dummy lies before it is cleared and another stood up.</summary>
        [Tooltip("Seconds a cut-down dummy lies before it is cleared and another stood up.")]
        public float respawnAfter = 4f;

        /// <summary>
        /// Null while no body stands, between a death and the next Stand; Update then does nothing.
        /// </summary>
        private NpcBrain _body;
        private Damagable _health;
        private Wounds _wounds;
        /// <summary>
        /// _taken and _hits add up the hits since the last readout, and are cleared when it shows.
        /// </summary>
        private float _taken;
        private int _hits;
        /// <summary>
        /// Below zero means no readout is pending.
        /// </summary>
        private float _showAt = -1f;
        /// <summary>
        /// The last status shown. It stays null until the first readout, so status changes before
        /// the first hit are not read back.
        /// </summary>
        private string _was;
        /// <summary>
        /// Shared by every dummy and cleared at each use.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> Parts =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// Every body's hits arrive through this class-wide event; Damaged keeps only this body's.
        /// </summary>
        private void OnEnable() { Damagable.AnyDamaged += Damaged; }
        private void OnDisable() { Damagable.AnyDamaged -= Damaged; }

        /// <summary>
        /// Run as a coroutine so Hold can wait a frame after the body wakes.
        /// </summary>
        private void Start() { StartCoroutine(Stand()); }

        /// <summary>The body is made, set up, dressed and woken; a frame later it is held in place.</summary>
        private System.Collections.IEnumerator Stand()
        {
            var fellow = BodyKit.Make(npcPrefab, transform.position);
            fellow.name = "Training Dummy";

            var brain = fellow.GetComponent<NpcBrain>();
            if (brain != null)
            {
                // A bandit, muted so he does not chat over the readout, and
                // pinned to his spot so he does not wander off it.
                brain.faction = Faction.Bandit;
                brain.mute = true;
                brain.wanderRadius = 0f;
                brain.SetHome(transform.position);
            }

            // this.kit is the field's name; the local is the kit found for it. When none is found,
            // the body is left undressed.
            var kit = NpcKit.Find(this.kit);
            if (kit != null)
            {
                // One seed for both, so the clothes and their colours match.
                var look = Random.Range(0, int.MaxValue);
                Arena.Dress(fellow, Outfitter.Pick(kit, new System.Random(look), null).Clothes);
                Outfitter.Colour(fellow, kit, new System.Random(look), null);
            }

            // Woken only after it is set up and dressed.
            BodyKit.Wake(fellow);

            // Everything counted belongs to the previous body, so all of it starts over here.
            _body = brain;
            _health = fellow.GetComponent<Damagable>();
            _wounds = fellow.GetComponentInChildren<Wounds>(true);
            _taken = 0f;
            _hits = 0;
            _showAt = -1f;
            _was = null;

            // Possession is taken a frame after waking, not in the same frame.
            yield return null;
            Hold();
        }

        /// <summary>
        /// Keep possession while he stands, so he does not wander off.
        /// </summary>
        private void Hold()
        {
            // Called every frame from Update; once held, or once dead, it does nothing.
            if (_body != null && _body.IsAlive && !_body.Occupied) _body.Occupy();
        }

        /// <summary>
        /// A blow on this man: its damage is added up and shown shortly after.
        /// Counted only when it lands on this man - the class-wide stream
        /// carries every body's hits.
        /// </summary>
        private void Damaged(Damagable hurt, Character attacker, float damage)
        {
            // Before the first body stands, _health is null and every hit is ignored.
            if (_health == null || hurt != _health) return;
            _taken += hurt.LastHealthDamage;
            _hits++;
            // Each hit pushes the readout 0.15 s on, so a quick flurry shows as one line with
            // "xN".
            _showAt = Time.time + 0.15f; // let the whole reaction land first
        }

        private void Update()
        {
            if (_body == null) return;

            if (!_body.IsAlive)
            {
                // Cut down: let him lie, then clear him and stand another.
                StartCoroutine(Again(_body));
                // Cleared at once so Again starts only once for each death.
                _body = null;
                return;
            }

            Hold();
            var status = Status();

            if (_showAt >= 0f && Time.time >= _showAt)
            {
                _showAt = -1f;
                _was = status;
                Show(Readout(status));
                // Cleared only after the line is built, so the line covers every hit in the
                // flurry.
                _taken = 0f;
                _hits = 0;
            }
            else if (_showAt < 0f && _was != null && status != _was)
            {
                _was = status;
                if (status.Length > 0) Show(status);
            }
        }

        /// <summary>"N damage[ xHits][, status]" - the damage first, however small, with what it did to him after.</summary>
        private string Readout(string status)
        {
            // One decimal below 10, whole numbers above: 3.25 shows as "3.3", 12.6 as "13".
            var line = string.Format(Loc.T("{0} damage"), _taken.ToString(_taken < 10f ? "0.#" : "0"));
            // The count appears only when more than one hit landed, e.g. "7 damage x3".
            if (_hits > 1) line += " x" + _hits;
            return status.Length > 0 ? line + ", " + status : line;
        }

        /// <summary>What state he is in, empty when there is nothing to read back.</summary>
        private string Status()
        {
            Parts.Clear();
            // Bleeding is read back only above 0.01.
            if (_wounds != null && _wounds.Bleeding > 0.01f) Parts.Add(Loc.T("Bleeding"));
            // Knocked down wins over staggered; both are never shown together.
            if (_body.IsDown) Parts.Add(Loc.T("Knocked down"));
            else if (_body.IsStaggered) Parts.Add(Loc.T("Staggered"));
            // Empty when nothing applies, which callers test with Length.
            return string.Join(", ", Parts);
        }

        /// <summary>One line over his head.</summary>
        private void Show(string text)
        {
            DialogueView.Say(_body, text, 0f);
        }

        /// <summary>Lie a while, then be cleared and another stood up.</summary>
        private System.Collections.IEnumerator Again(NpcBrain fallen)
        {
            yield return new WaitForSeconds(respawnAfter);
            // The fallen body may already be gone; then there is nothing to destroy.
            if (fallen != null) Destroy(fallen.gameObject);
            // Runs the next Stand inside this coroutine, so the new body follows the wait.
            yield return Stand();
        }
    }
}

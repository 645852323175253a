using UnityEngine;

namespace Player
{
    /// <summary>
    /// Dresses a body the way its party would dress it: a tabard of its arms, the party's livery, a
    /// stripe down its lance, the party's caparison on the horse it rides, and its heater shields
    /// painted in its arms.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Liveried : MonoBehaviour
    {
        [Tooltip("Whose arms: Celje, Austria, Hungary, Zvolen, Kremnica, Stiavnica, Hunyadi, Chalice.")]
        public string arms = "Celje";

        [Tooltip("Their party's tabard put on over what they wear.")] public bool tabard = true;

        [Tooltip("Their party's livery put on - doublet, hose and hood in its colours - for a groom, a " +
            "squire, a servant.")]
        public bool livery;

        [Tooltip("Any horse they get on dressed in the party's caparison - a knight's at the lists or in " +
            "the field. Off: the horse is left as it is (a hired or borrowed one).")]
        public bool caparison = true;

        Character _who;
        Outfit _outfit;

        // What they are wearing now, and each shield and plume met already - so shields are painted
        // once and plumes are looked up once, not every look.
        readonly System.Collections.Generic.HashSet<Shield> _shieldsSeen = new System.Collections.Generic.HashSet<Shield>();
        string _dressedIn;
        Animals.Horse _horseDressed;
        readonly System.Collections.Generic.Dictionary<ArmorPiece, bool> _plumes = new System.Collections.Generic.Dictionary<ArmorPiece, bool>();
        float _nextLook;
        string _paintedArms;   // the arms the shields were last painted in - painted again when it changes

        /// <summary>Puts the party's dress on a body, or updates it; a change of tabard or livery
        /// dresses it again.</summary>
        public static Liveried Bear(Character who, string arms, bool tabard = true, bool livery = false)
        {
            // A null body gets no dress and no component.
            if (who == null) return null;
            if (!who.TryGetComponent(out Liveried l)) l = who.gameObject.AddComponent<Liveried>();
            // A change of tabard or livery clears the arms last dressed in, so the next look
            // dresses again even when the arms stay the same.
            if (l.tabard != tabard || l.livery != livery) l._dressedIn = null;
            l.arms = arms;
            l.tabard = tabard;
            l.livery = livery;
            // The next Update looks at once instead of waiting out the rest of the half second.
            l._nextLook = 0;
            return l;
        }

        void Awake() => _who = GetComponent<Character>();

        void Update()
        {
            // The body is looked over twice a second, not every frame.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 0.5f;
            HeraldryCatalog.Party party = HeraldryCatalog.Of(arms);
            if (party == null || _who == null) return;
            // The outfit is searched for, inactive children included, until one is found; until
            // then Dress and Plume do nothing.
            if (_outfit == null) _outfit = _who.GetComponentInChildren<Outfit>(true);
            // The party's dress - a tabard, a livery - is put on once its arms are known.
            if ((tabard || livery) && _dressedIn != arms) Dress(party);
            // New arms: every shield is painted again.
            if (_paintedArms != party.arms) { _shieldsSeen.Clear(); _paintedArms = party.arms; }
            // Each heater shield worn is painted in the arms once; the plume is dyed to the party's colour.
            _who.GetComponentsInChildren(true, Shields);
            foreach (Shield shield in Shields)
            {
                // Shields that are not heater shields are marked seen too, so their names are
                // checked only once.
                if (shield == null || _shieldsSeen.Contains(shield)) continue;
                if (shield.name.StartsWith("HeaterShield")) ShieldArms.Paint(shield, party.arms);
                _shieldsSeen.Add(shield);
            }
            // The buffer is static and shared by every instance, so it is emptied before the next
            // body uses it.
            Shields.Clear();
            // Destroyed shields are pruned only once more than 16 are held.
            if (_shieldsSeen.Count > 16) _shieldsSeen.RemoveWhere(s => s == null);
            Plume(party.plume);
            Mounted(party);
        }

        // The party's dress put on - the tabard, the livery. Put on by instancing a catalogued piece and
        // wearing it.
        void Dress(HeraldryCatalog.Party party)
        {
            if (_outfit == null) return;
            if (tabard && party.tabard != null) Put(party.tabard);
            if (livery && party.livery != null)
                foreach (GameObject piece in party.livery) if (piece != null) Put(piece);
            _dressedIn = party.arms;
        }

        void Put(GameObject prefab)
        {
            GameObject clone = Object.Instantiate(prefab, transform.position, Quaternion.identity);
            ArmorPiece armour = clone.GetComponentInChildren<ArmorPiece>(true);
            // A clone with no armour piece, or one the outfit will not take, is destroyed at once.
            if (armour == null || !_outfit.Wear(armour, out System.Collections.Generic.List<ArmorPiece> displaced))
            {
                Object.Destroy(clone);
                return;
            }
            // What the catalogued piece displaces is destroyed, not dropped to the ground.
            foreach (ArmorPiece d in displaced) if (d != null) Object.Destroy(d.gameObject);
        }

        // A plume is dyed one colour its whole length (only the plume is, of what is worn).
        void Plume(Color colour)
        {
            if (_outfit == null) return;
            foreach (ArmorPiece piece in _outfit.Worn)
            {
                if (piece == null) continue;
                if (!_plumes.TryGetValue(piece, out bool plume))
                {
                    // Past 32 entries the whole cache is dropped and rebuilt by name, so removed
                    // pieces do not pile up in it.
                    if (_plumes.Count > 32) _plumes.Clear();
                    _plumes[piece] = plume = piece.name.StartsWith("Plume");
                }
                if (!plume) continue;
                piece.GetComponentsInChildren(true, Drawn);
                // The colour is written only when it differs.
                foreach (SpriteRenderer renderer in Drawn) if (renderer.color != colour) renderer.color = colour;
                Drawn.Clear();
            }
        }

        // The horse a body is mounted on gets the caparison - done again when the horse changes.
        void Mounted(HeraldryCatalog.Party party)
        {
            Riding riding = _who.Riding;
            // A horse counts only when the riding owns the root; otherwise no horse is dressed.
            Animals.Horse horse = riding != null && riding.OwnsRoot ? riding.Horse : null;
            // Getting back on the horse already dressed does not dress it again.
            if (caparison && horse != null && horse != _horseDressed)
            {
                horse.Caparison(party.first, party.second);
                _horseDressed = horse;
            }
            // The lance is painted in the party's colours - its shaft, and a second colour as a stripe.
            if (TryGetComponent(out Lance lance))
            {
                lance.paint = party.paint;
                lance.second = party.stripe;
            }
        }

        /// <summary>
        /// Shared scratch lists, reused so each look allocates nothing.
        /// </summary>
        static readonly System.Collections.Generic.List<Shield> Shields = new System.Collections.Generic.List<Shield>();
        static readonly System.Collections.Generic.List<SpriteRenderer> Drawn = new System.Collections.Generic.List<SpriteRenderer>();
    }
}

using UnityEngine;
using Core;
using static Core.Enums;
using Environment;

namespace Player
{
    /// <summary>What the village needs to know to make one head of a house a living pattern.</summary>
    public sealed class Villager
    {
        /// <summary>What the village decided - the placed spots, owners unset, for all to share.</summary>
        public VillageBook Book;
        /// <summary>This one's household - the bed, the door, the table, the trade.</summary>
        public VillageBook.Household Home;
        /// <summary>1 for the head of the house, then 2, 3, ... for the others.</summary>
        public int Rank;
        /// <summary>This one's place in the day - personal, a few minutes here and there.</summary>
        public int Index;
        /// <summary>This one's own seed.</summary>
        public int Seed;
        /// <summary>The Brain that will lay these claims ON this npc, once and for good.</summary>
        public NpcBrain Brain;

        /// <summary>When this one gets up - first light.</summary>
        public float Wake;
        /// <summary>When this one goes to work in the morning.</summary>
        public float Work;
        /// <summary>When dinner is - the big meal of the day.</summary>
        public float Dinner;
        /// <summary>When this one goes back out of an afternoon.</summary>
        public float Afternoon;
        /// <summary>When the afternoon work is put away for the day, ready for supper.</summary>
        public float Back;
        /// <summary>When this one is home for supper - the household with the table.</summary>
        public float Supper;
        /// <summary>When the light goes - an hour or so of playing out before bed.</summary>
        public float Evening;
        /// <summary>When this one goes to bed.</summary>
        public float Bed;
        /// <summary>When this one is next thirsty enough to go and drink.</summary>
        public float Thirst;

        /// <summary>This one's own work place in a field - one per place there is worked.</summary>
        private readonly Spot[] _fields = new Spot[2]; // one for each of the two fields

        /// <summary>
        /// Hands out this one's field spots in order, making each one the first time it is asked
        /// for. A spot this Brain already stands in is passed over, so a second call while at work
        /// gives the other field. Returns null when this one already occupies both.
        /// </summary>
        public Spot FieldPlace()
        {
            for (int i = 0; i < _fields.Length; i++)
            {
                if (_fields[i] != null && Brain != null && _fields[i].Occupant == Brain) continue;
                if (_fields[i] == null)
                {
                    var go = new GameObject("Field Work");
                    go.SetActive(false); // a Spot catches its own claim in Awake, so awake it unclaimed
                    var s = go.AddComponent<Spot>();
                    s.posture = Spot.Posture.Stand;
                    s.forIdlers = false; // a field in someone's hand is claimed once at dawn, not rolled for every stop
                    s.owner = Brain; // and only this one can ever take it - not some stranger's turn
                    s.blowEffects = true; // the wind bends it as it would anything else the men are at
                    s.blowVolume = 0.35f;
                    s.workHeight = 0f;
                    s.stayFor = new Vector2(600f, 900f); // the work fills the day - it is put down in the evening, not kicked
                    _fields[i] = s;
                }
                return _fields[i];
            }
            return null;
        }

        /// <summary>
        /// Drops both field spots, so they are made afresh the next time one is asked for.
        /// </summary>
        public void Forget()
        {
            for (int i = 0; i < _fields.Length; i++)
            {
                // Destroy only takes effect at the end of the frame, so the slot is cleared now.
                // The next FieldPlace then builds a new spot instead of handing back the dying
                // one.
                if (_fields[i] != null) Object.Destroy(_fields[i].gameObject);
                _fields[i] = null;
            }
        }
    }
}

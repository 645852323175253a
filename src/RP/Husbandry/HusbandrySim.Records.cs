/*
 * Holds the sim's records and keeps three views of them in step: sorted dictionaries for the
 * public views, hash lookups by id, and id-ordered lists that every loop walks. Put, Drop, PutPen
 * and RemovePen update all three together. The file also holds the caps check, ownership and
 * presence queries, and pen and animal administration. Advance moves the clock in steps of at most
 * StepMinutes and then lets carcasses rot. Events collect in one buffer that Tick reads from and
 * TakeEvents drains.
 */
using System.Collections.Generic;
using RP.Util;

namespace RP.Husbandry
{
    public sealed partial class HusbandrySim
    {
        public readonly AnimalsConfig Config;
        public readonly HusbandrySettings Settings;

        /// <summary>
        /// Keyed by id, backing the public Animals and Pens views.
        /// </summary>
        private readonly SortedDictionary<uint, AnimalRecord> _animals = new SortedDictionary<uint, AnimalRecord>();
        private readonly SortedDictionary<uint, PenRecord> _pens = new SortedDictionary<uint, PenRecord>();

        // Lookups by id and the walk order by id, kept alongside the sorted dictionaries that
        // the public views expose.
        private readonly Dictionary<uint, AnimalRecord> _animalById = new Dictionary<uint, AnimalRecord>();
        private readonly Dictionary<uint, PenRecord> _penById = new Dictionary<uint, PenRecord>();
        private readonly List<AnimalRecord> _list = new List<AnimalRecord>();
        private readonly List<PenRecord> _penList = new List<PenRecord>();

        /// <summary>
        /// The next ids to hand out; Restore lifts them past any loaded id.
        /// </summary>
        uint _nextAnimal = 1, _nextPen = 1;
        /// <summary>
        /// NaN until the first Advance sets the clock.
        /// </summary>
        double _now = double.NaN;

        /// <summary>
        /// Events collect here until TakeEvents drains them.
        /// </summary>
        readonly List<HusbandryEvent> _events = new List<HusbandryEvent>();
        /// <summary>
        /// Shared scratch list used by Step, Dawn and Rot; none of them runs while another is
        /// walking it.
        /// </summary>
        readonly List<AnimalRecord> _scratch = new List<AnimalRecord>();

        static readonly HusbandryEnv NoEnv = new HusbandryEnv();

        public HusbandrySim(AnimalsConfig config, HusbandrySettings settings = null)
        {
            // A missing config falls back to the default, and missing settings to a fresh
            // instance.
            Config = config ?? AnimalsConfig.Default();
            Settings = settings ?? new HusbandrySettings();
        }

        public double Now => _now;
        public IReadOnlyDictionary<uint, AnimalRecord> Animals => _animals;
        public IReadOnlyDictionary<uint, PenRecord> Pens => _pens;

        // Ordered by id: the order animals and pens are stepped, saved and walked in.
        public IReadOnlyList<AnimalRecord> AnimalList => _list;
        public IReadOnlyList<PenRecord> PenList => _penList;

        /// <summary>
        /// Scans back from the end to keep id order, and an equal id lands after the existing one.
        /// Example: inserting 5 into 1, 3, 7 puts it at index 2.
        /// </summary>
        static void Insert<T>(List<T> list, T item, System.Func<T, uint> id)
        {
            int at = list.Count;
            while (at > 0 && id(list[at - 1]) > id(item)) at--;
            list.Insert(at, item);
        }

        void Put(AnimalRecord a)
        {
            // A record with an existing id replaces the old one in every view.
            if (_animalById.TryGetValue(a.Id, out AnimalRecord old)) _list.Remove(old);
            _animals[a.Id] = a;
            _animalById[a.Id] = a;
            Insert(_list, a, x => x.Id);
        }

        /// <summary>
        /// Unlike Remove, this leaves jobs on the beast in place.
        /// </summary>
        bool Drop(uint id)
        {
            if (!_animalById.TryGetValue(id, out AnimalRecord a)) return false;
            _animals.Remove(id);
            _animalById.Remove(id);
            _list.Remove(a);
            return true;
        }

        void PutPen(PenRecord p)
        {
            if (_penById.TryGetValue(p.Id, out PenRecord old)) _penList.Remove(old);
            _pens[p.Id] = p;
            _penById[p.Id] = p;
            Insert(_penList, p, x => x.Id);
        }

        public AnimalRecord Animal(uint id) => _animalById.TryGetValue(id, out AnimalRecord a) ? a : null;
        public PenRecord Pen(uint id) => _penById.TryGetValue(id, out PenRecord p) ? p : null;

        /// <summary>
        /// A linear search that returns the first pen in id order with the key.
        /// </summary>
        public PenRecord PenByKey(string key)
        {
            for (int i = 0; i < _penList.Count; i++)
                if (_penList[i].Key == key) return _penList[i];
            return null;
        }

        public KindDef KindOf(AnimalRecord a) => Config.Kind(a?.Kind);
        public SpeciesDef SpeciesOf(AnimalRecord a) => Config.SpeciesOfKind(a?.Kind);

        // Keeping and ownership - a beast is kept by its owner and by whoever keeps its pen.

        public bool Keeps(AnimalRecord a, ulong actor)
        {
            // Actor 0 keeps nothing; otherwise the owner, or a keeper of the beast's pen, keeps
            // it.
            if (a == null || actor == 0) return false;
            if (a.Owner == actor) return true;
            PenRecord p = Pen(a.Pen);
            return p != null && p.Keeps(actor);
        }

        public bool Keeps(uint animal, ulong actor) => Keeps(Animal(animal), actor);

        /// true only when we are CERTAIN at least one owner is connected. With no presence
        /// callback the whole idea is switched off and starvation runs exactly as it always has.
        public bool AnyOwnerOnline(AnimalRecord a, System.Func<ulong, bool> online)
        {
            // With no presence callback, everyone counts as online.
            if (online == null) return true;
            if (a.Owner != 0 && online(a.Owner)) return true;
            PenRecord p = Pen(a.Pen);
            if (p == null) return false;
            // The pen's owner is asked only when they are not the beast's owner, who was already
            // asked.
            if (p.Owner != 0 && p.Owner != a.Owner && online(p.Owner)) return true;
            for (int i = 0; i < p.Keepers.Count; i++)
                if (online(p.Keepers[i])) return true;
            return false;
        }

        /// would THIS peer know of an animal in `pen`: their own pen, or a beast of their own
        /// there.
        public bool KnownIn(uint pen, ulong actor)
        {
            // Dead beasts count too, since the walk does not check Alive.
            if (actor == 0) return false;
            PenRecord p = Pen(pen);
            if (p != null && p.Keeps(actor)) return true;
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Pen == pen && _list[i].Owner == actor) return true;
            return false;
        }

        public int CountAlive()
        {
            int n = 0;
            for (int i = 0; i < _list.Count; i++) if (_list[i].Alive) n++;
            return n;
        }

        public int CountOwnedBy(ulong owner)
        {
            int n = 0;
            for (int i = 0; i < _list.Count; i++) if (_list[i].Alive && _list[i].Owner == owner) n++;
            return n;
        }

        public int CountInPen(uint pen)
        {
            int n = 0;
            for (int i = 0; i < _list.Count; i++) if (_list[i].Alive && _list[i].Pen == pen) n++;
            return n;
        }

        /// <summary>
        /// Each living beast counts once, plus its species' LitterMin (at least 1) if it is
        /// carrying. Example: PerPen 6 and three beasts, one carrying with LitterMin 2, gives 5 in
        /// the pen and room for 1. The result is the least of the pen, player and server caps,
        /// floored at 0.
        /// </summary>
        public int Room(uint pen, ulong owner)
        {
            int inPen = 0, mine = 0, all = 0;
            for (int i = 0; i < _list.Count; i++)
            {
                AnimalRecord a = _list[i];
                if (!a.Alive) continue;
                int later = 1 + (a.Carrying ? System.Math.Max(1, Config.SpeciesOfKind(a.Kind)?.LitterMin ?? 1) : 0);
                all += later;
                if (a.Pen == pen) inPen += later;
                if (a.Owner == owner) mine += later;
            }
            return System.Math.Max(0, System.Math.Min(Config.PerPen - inPen,
                                                      System.Math.Min(Config.PerPlayer - mine, Config.PerServer - all)));
        }

        // ---- Pens ----------------------------------------------------------

        public PenRecord AddPen(string key, ulong owner, bool shelter, bool pasture,
                                float x = 0, float y = 0, float w = 6f, float h = 4f)
        {
            // A known key reuses that pen; an empty key always makes a new one.
            PenRecord p = string.IsNullOrEmpty(key) ? null : PenByKey(key);
            if (p == null)
            {
                // Without a key, one is generated from the id counter.
                p = new PenRecord { Id = _nextPen++, Key = string.IsNullOrEmpty(key) ? "pen:" + _nextPen : key };
                PutPen(p);
            }
            // Owner, flags and layout are overwritten even for a pen that already exists.
            p.Owner = owner; p.Shelter = shelter; p.Pasture = pasture;
            p.X = x; p.Y = y; p.W = w; p.H = h;
            Changed(CareTarget.PenOf(p.Id));
            return p;
        }

        public bool RemovePen(uint id)
        {
            // Refuses while any living beast is in the pen; carcasses do not block removal.
            if (!_penById.TryGetValue(id, out PenRecord p) || CountInPen(id) > 0) return false;
            _pens.Remove(id);
            _penById.Remove(id);
            _penList.Remove(p);
            return true;
        }

        // ---- Animals - administration --------------------------------------

        public string CanAdd(string kind, ulong owner, uint pen)
        {
            KindDef k = Config.Kind(kind);
            // Reasons come back in order: unknown kind or species, unknown pen, then no room.
            if (k == null || Config.SpeciesOf(k.Species) == null) return "unknown";
            if (!_penById.ContainsKey(pen)) return "not_here";
            return Room(pen, owner) > 0 ? null : "caps";
        }

        /// Administrative path. Never fails for missing items - it is an order, not a purchase.
        public AnimalRecord Add(string kind, ulong owner, uint pen, string look = null, uint mother = 0, bool? female = null)
        {
            if (CanAdd(kind, owner, pen) != null) return null;
            return Make(kind, owner, pen, look, mother, female);
        }

        /// <summary>
        /// Makes a beast with no caps check. Add checks the caps first, and Birth caps the litter
        /// by Room before calling this.
        /// </summary>
        AnimalRecord Make(string kind, ulong owner, uint pen, string look, uint mother, bool? female)
        {
            KindDef k = Config.Kind(kind);
            // An unstarted clock counts as minute 0.
            double now = double.IsNaN(_now) ? 0 : _now;
            uint id = _nextAnimal++;
            var a = new AnimalRecord
            {
                Id = id, Kind = kind, Owner = owner, Pen = pen, Look = look, Mother = mother,
                Seed = RpRandom.Mix(Settings.WorldSeed, id),
                Female = female ?? (k.Young ? (RpRandom.Mix(Settings.WorldSeed, id) & 1UL) == 0 : k.Female),
                BornAt = k.Young ? now : now - Config.AdultAfterDays * 1440.0,
                Hunger = Config.StartNeeds, Thirst = Config.StartNeeds, Comfort = Config.StartNeeds,
                Health = 100
            };
            Put(a);
            Changed(CareTarget.Animal(id));
            return a;
        }

        public bool Remove(uint id)
        {
            if (!Drop(id)) return false;
            CancelJobsAt(CareTarget.Animal(id));
            return true;
        }

        /// <summary>
        /// Any existing pen is accepted, with no caps or keeping checks.
        /// </summary>
        public bool Move(uint animal, uint pen)
        {
            AnimalRecord a = Animal(animal);
            if (a == null || !_penById.TryGetValue(pen, out _)) return false;
            a.Pen = pen;
            Changed(CareTarget.Animal(animal));
            return true;
        }

        /// Settles every game-minute up to `now` and returns the events that caused. Passing the
        /// same span in smaller pieces produces the exact same records and events.
        public List<HusbandryEvent> Tick(double now, HusbandryEnv env = null)
        {
            // Returns only the events raised by this call; they also stay in the buffer until
            // TakeEvents.
            int from = _events.Count;
            Advance(now, env);
            var got = new List<HusbandryEvent>(System.Math.Max(0, _events.Count - from));
            for (int i = from; i < _events.Count; i++) got.Add(_events[i]);
            return got;
        }

        public void Advance(double now, HusbandryEnv env = null)
        {
            env = env ?? NoEnv;
            // The first call only starts the clock, and a time at or before the clock does
            // nothing.
            if (double.IsNaN(_now)) { _now = now; return; }
            if (now <= _now) return;

            while (now > _now)
            {
                // Steps are at most StepMinutes long. Example: from 0 to 40 runs 0–15, 15–30 and
                // 30–40.
                double next = System.Math.Min(now, _now + StepMinutes);
                Step(_now, next, env);
                _now = next;
            }
            // Carcasses are checked once, after all the steps.
            Rot(now);
        }

        /// Everything in the buffer, and empties it; nothing is ever drained twice.
        public List<HusbandryEvent> TakeEvents()
        {
            // Copies the buffer and then clears it.
            var got = new List<HusbandryEvent>(_events);
            _events.Clear();
            return got;
        }

        /// drains into a list the caller keeps and reuses, so no fresh list is made each time
        public void TakeEvents(List<HusbandryEvent> into)
        {
            into.Clear();
            into.AddRange(_events);
            _events.Clear();
        }

        void Emit(HusbandryEvent e) => _events.Add(e);

        /// adds an event raised outside the sim to the buffer
        public void Note(HusbandryEvent e)
        {
            // Null events are ignored.
            if (e != null) _events.Add(e);
        }

        void Emit(HusbandryOutcome o, HusbandryEvent e)
        {
            // The outcome may be null; the event always goes into the buffer.
            o?.Events.Add(e);
            _events.Add(e);
        }

        /// <summary>
        /// A pen target fills Pen and leaves Animal 0, and an animal target does the opposite.
        /// </summary>
        void Changed(CareTarget t) => _events.Add(new HusbandryEvent { Kind = HusbandryEventKind.Changed, Animal = t.IsPen ? 0U : t.Id, Pen = t.IsPen ? t.Id : 0U });
    }
}

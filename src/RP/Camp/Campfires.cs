using System;
using System.Collections.Generic;
using Player;
using Net.Camp;
using RP.Glue;

namespace RP.Camp
{
  /// <summary>
  /// Front for every fire at either end. The host works on Book, a client only mirrors Told, and
  /// each id has at most one view in Views.
  /// </summary>
  public static class Campfires
  {
    public static bool Active => Hunger.Active;

    /// <summary>Any fire lit, cold or gone.</summary>
    public static event Action<CampfireState> Changed;
    public static event Action<uint> Removed;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
      // This runs at SubsystemRegistration so that, with domain reload off, no fires, views or
      // event subscribers carry over from the last play session.
      Book.Clear(); Told.Clear(); Views.Clear(); Changed = null; Removed = null;
    }

    /// <summary>
    /// With no world clock, times read as 0, so anything stamped then starts at minute 0.
    /// </summary>
    public static double Now => World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0;
    public static float  Rain => World.WeatherSystem.Instance != null ? World.WeatherSystem.Instance.Rain : 0f;

    /// <summary>What this end believes is burning.</summary>
    public static IReadOnlyDictionary<uint, CampfireState> Known => Net.Authority.IsClient ? Told : Book.Fires;

    /// <summary>
    /// A fire in Known wins over a chimney's state with the same id, so a hearth someone has worked
    /// on shows its real state.
    /// </summary>
    public static CampfireState Get(uint id) =>
      Known.TryGetValue(id, out var fire) ? fire :
      (Hearths.TryGetValue(id, out var hearth) ? hearth : null);

    /// <summary>
    /// Chimney states are kept per end and outside the book. They last only while the local body is
    /// near, and they are what comes back when a worked hearth is forgotten.
    /// </summary>
    static readonly Dictionary<uint, CampfireState> Hearths = new();
    static readonly List<UnityEngine.Vector2> HearthsSeen = new();
    static readonly List<uint> HearthsGone = new();

    /// <summary>Ask the world for the chimneys near `at`, name each, keep a
    /// state for the ones not already known, and drop those left far behind.</summary>
    public static void HearthsAround(UnityEngine.Vector2 at, float within)
    {
      Environment.Furnishing.HearthsNear(at, within, HearthsSeen);
      foreach (var p in HearthsSeen)
      {
        var id = CampBook.HearthId(p.x, p.y);
        // A chimney already known or already kept must not get a second state.
        if (Known.ContainsKey(id) || Hearths.ContainsKey(id)) continue;
        var hearth = new CampfireState { Id = id, Kind = CampKind.Hearth, X = p.x, Y = p.y, Lit = true, Fuel = 600, AsOf = Now, Sheltered = true };
        Hearths[id] = hearth;
        Show(hearth);
      }

      // The ids are gathered first because removing from Hearths while enumerating its Values
      // would throw.
      HearthsGone.Clear();
      foreach (var hearth in Hearths.Values)
        if ((new UnityEngine.Vector2(hearth.X, hearth.Y) - at).sqrMagnitude > within * within * 2.5f
            && !Known.ContainsKey(hearth.Id))
          HearthsGone.Add(hearth.Id);
      foreach (var id in HearthsGone) { Hearths.Remove(id); Unshow(id); }
    }

    /// <summary>The book's state for a hearth, or a fresh one for the chimney
    /// near `near` with that id.</summary>
    public static CampfireState HearthFor(uint id, UnityEngine.Vector2 near)
    {
      // Non-hearth ids always give null. Otherwise the book's state comes first, then a new book
      // entry for the chimney within 1.5 of `near` whose position names this id.
      if (!CampBook.IsHearthId(id)) return null;
      var fire = Book.Get(id);
      if (fire != null) return fire;
      Environment.Furnishing.HearthsNear(near, 1.5f, HearthsSeen);
      foreach (var p in HearthsSeen)
        if (CampBook.HearthId(p.x, p.y) == id) return Book.Hearth(p.x, p.y, Now);
      return null;
    }

    /// <summary>Stand a candle from their bag on whatever they are facing.</summary>
    public static bool StandCandle(global::Player.Character body, out string why)
    {
      // Early returns leave this message, since an out value must be set on every path.
      why = "There is no wood on it.";
      // Only the deciding end changes the book. Elsewhere this returns false.
      if (!Active || body == null || !Net.Authority.Decides) return false;
      var inv = body.GetComponentInChildren<global::Player.CharacterInventory>();
      if (inv == null) return false;

      var at = (UnityEngine.Vector2)body.transform.position + Facing(body) * 0.45f;
      // This tells the book whether any fire is burning within 2.5 of the spot.
      var lit = NearestLit(at, 2.5f) != null;
      var fire = Book.StandCandle(new CampBag(inv), Work.Glue.Dressing.ActorOf(body), at.x, at.y,
        Now, new WorldGround(body), lit, out why);
      if (fire == null) return false;
      Tell(fire);
      return true;
    }

    /// <summary>The fires burning near enough to shelter by, nearest first.</summary>
    public static void LitNear(UnityEngine.Vector2 at, float within, List<CampfireState> into)
    {
      into.Clear();
      var now = Now;
      foreach (var fire in Known.Values)
        if (fire.Burning(now)
            && (new UnityEngine.Vector2(fire.X, fire.Y) - at).sqrMagnitude <= within * within)
          into.Add(fire);
      // Squared distances order the same as distances, without a square root. List.Sort is not
      // stable, so fires at equal distance come out in no fixed order.
      into.Sort((a, b) =>
      {
        var da = new UnityEngine.Vector2(a.X, a.Y) - at;
        var db = new UnityEngine.Vector2(b.X, b.Y) - at;
        return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
      });
    }

    /// <summary>The nearest fire burning near `at`, or null: who is warmed.</summary>
    public static CampfireState NearestLit(UnityEngine.Vector2 at, float within)
    {
      // This overwrites the shared Near list, so the result is only good until the next LitNear or
      // NearestLit on Near.
      LitNear(at, within, Near);
      return Near.Count > 0 ? Near[0] : null;
    }

    /// <summary>Where the people going around it stand, one per seat.</summary>
    public static void SitSpots(CampfireState fire, int count, List<UnityEngine.Vector2> into)
    {
      into.Clear();
      CampBook.SitSpots(fire, count, Spots);
      foreach (var (x, y) in Spots)
        into.Add(new UnityEngine.Vector2(x, y));
    }

    /// <summary>Is there a fire close enough to be warm by.</summary>
    public static bool WarmBy(UnityEngine.Vector2 at, float within = 2.2f) =>
      NearestLit(at, within) != null;

    /// <summary>
    /// Scratch lists reused on every call, so nothing is allocated per query. They are not safe to
    /// use re-entrantly.
    /// </summary>
    static readonly List<CampfireState> Near = new();
    static readonly List<(float, float)> Spots = new();

    /// <summary>Lay `wood` on whatever they are facing, taking it out of
    /// the bag.</summary>
    public static bool Lay(global::Player.Character body, string wood, out string why)
    {
      why = "There is no wood on it.";
      if (!Active || body == null || !Net.Authority.Decides) return false;
      var inv = body.GetComponentInChildren<global::Player.CharacterInventory>();
      if (inv == null) return false;

      var at = (UnityEngine.Vector2)body.transform.position + Facing(body) * 0.7f;
      var ground = new WorldGround(body);
      // The companions come from the build system and are handed to the book with the wood.
      var companions = RP.Build.Builds.ForFires();
      var fire = Book.Lay(new CampBag(inv), Work.Glue.Dressing.ActorOf(body), wood,
        at.x, at.y, Now, ground, out why, companions);
      if (fire == null) return false;
      Tell(fire);
      return true;
    }

    /// <summary>Where someone faces: their aim where there is one, the way
    /// the walking faces otherwise.</summary>
    static UnityEngine.Vector2 Facing(global::Player.Character body)
    {
      var aim = body.AimPoint - (UnityEngine.Vector2)body.transform.position;
      // The aim counts only between 0.2 and 20 units away (squared 0.04 and 400). An aim 0.1 or 25
      // away falls back to FacingVector.
      return aim.sqrMagnitude > 0.04f && aim.sqrMagnitude < 400f ? aim.normalized : body.FacingVector;
    }

    /// <summary>Something has been done to a fire: show it and say so.</summary>
    public static void Tell(CampfireState fire)
    {
      if (fire == null) return;
      // The view is updated before Changed is raised.
      Show(fire);
      Changed?.Invoke(fire);
    }

    // ---- one camp book, either end --------------------------------------

    /// <summary>The book of the fires the host keeps.</summary>
    public static readonly CampBook Book = new();

    /// <summary>What the host has said about each fire, on a client.</summary>
    public static readonly Dictionary<uint, CampfireState> Told = new();

    /// <summary>One fire put out (or gone): unshow it and forget it.</summary>
    public static void Forget(uint id)
    {
      // Removed is raised after the view is gone.
      Book.Remove(id);
      Unshow(id);
      Removed?.Invoke(id);
      // The chimney underneath, back to what it first said.
      if (Hearths.TryGetValue(id, out var hearth)) Show(hearth);
    }

    /// <summary>The host said how one fire stands: a client keeps and shows it.</summary>
    public static void Heard(CampfireState fire)
    {
      if (fire == null) return;
      // A later report for the same id replaces the earlier one.
      Told[fire.Id] = fire;
      Show(fire);
    }

    /// <summary>The host has put a fire out: a client removes it.</summary>
    public static void HeardGone(uint id)
    {
      Told.Remove(id);
      Unshow(id);
      // Unlike Forget, this leaves the book alone and raises no Removed.
      if (Hearths.TryGetValue(id, out var hearth)) Show(hearth);
    }

    /// <summary>Replace the book with the given fires.</summary>
    public static void Restore(List<CampfireState> fires)
    {
      // Keys are copied so that clearing the book cannot disturb the enumeration. Neither Changed
      // nor Removed is raised for the swap.
      foreach (var id in new List<uint>(Book.Fires.Keys)) Unshow(id);
      Book.Clear();
      foreach (var fire in fires)
      {
        Book.Put(fire);
        Show(fire);
      }
    }

    static void Show(CampfireState fire)
    {
      // Headless ends keep no views, so Views stays empty there.
      if (Core.Headless.Active) return;
      // A view destroyed by a scene change compares equal to null under Unity's ==, and is made
      // again here.
      if (!Views.TryGetValue(fire.Id, out var view) || view == null)
        Views[fire.Id] = view = CampfireView.Make(fire);
      view.Shown(fire);
    }

    static void Unshow(uint id)
    {
      // The entry is dropped whether or not its object still existed.
      if (Views.TryGetValue(id, out var view) && view != null)
        UnityEngine.Object.Destroy(view.gameObject);
      Views.Remove(id);
    }

    public static void ShowAll() { foreach (var fire in Known.Values) Show(fire); }

    /// <summary>Drop every view, what the host told, and the hearths.</summary>
    public static void ForgetAll()
    {
      // The book is untouched, so on the host the fires still run.
      foreach (var view in Views.Values)
        if (view != null) UnityEngine.Object.Destroy(view.gameObject);
      Views.Clear();
      Told.Clear();
      Hearths.Clear();
    }

    static readonly Dictionary<uint, CampfireView> Views = new();
    static readonly List<uint> Drop = new();

    /// <summary>Advance the host's fires by `seconds`.</summary>
    internal static void Step(float seconds)
    {
      var now = Now;
      var rain = Rain;
      // Gone fires are collected first because Forget removes them from Book.Fires, which is being
      // enumerated.
      Drop.Clear();
      foreach (var fire in Book.Fires.Values)
      {
        var change = Book.Tick(fire, seconds, now, rain);
        // A fire that is gone is never Told, even if other flags are set.
        if ((change & CampChange.Gone) != 0) Drop.Add(fire.Id);
        else if (change != CampChange.None) Tell(fire);
      }
      foreach (var id in Drop) Forget(id);
    }
  }

  /// <summary>What the world you are standing in looks like, for where a
  /// fire can be made.</summary>
  public sealed class WorldGround : ICampGround
  {
    readonly global::Player.Character _who;
    public WorldGround(global::Player.Character who) { _who = who; }

    public bool Indoors(float x, float y)
    {
      var p = new UnityEngine.Vector2(x, y);
      return Audio.InteriorZone.At(p) != null
          || Audio.InteriorZone.Covers(p)
          || Environment.Platform.At(p) != null;
    }

    /// <summary>
    /// A negative kind means no road.
    /// </summary>
    public bool OnRoad(float x, float y) => Environment.Road.KindAt(new UnityEngine.Vector2(x, y)) >= 0;
    public bool InWard(float x, float y)
    {
      var p = new UnityEngine.Vector2(x, y);
      foreach (var area in Environment.CastleArea.All)
        if (area != null && area.Inside(p)) return true;
      return false;
    }
    public bool InWater(float x, float y)
    {
      var p = new UnityEngine.Vector2(x, y);
      // Any depth over 0.01 counts as water, and so does marsh over 0.5.
      return Environment.WaterArea.DepthAt(p) > 0.01f || Environment.WaterArea.MarshAt(p) > 0.5f;
    }
    /// <summary>
    /// This probes solids at 0.15 height, against 1.6 for Sheltered.
    /// </summary>
    public bool Blocked(float x, float y) =>
      WorldLight.HeightVolume.SolidAtAny(new UnityEngine.Vector2(x, y), 0.15f) != null;

    /// <summary>
    /// Without a character there is no ownership check, so this reads false.
    /// </summary>
    public bool NotTheirs(float x, float y) =>
      _who != null && !Environment.PrivateArea.Free(_who, new UnityEngine.Vector2(x, y));

    /// <summary>Under something solid at roof height.</summary>
    public bool Sheltered(float x, float y) =>
      WorldLight.HeightVolume.SolidAtAny(new UnityEngine.Vector2(x, y), 1.6f) != null;

    public bool OutsideWorld(float x, float y) =>
      !Modes.GameModes.Current.InWorld(new UnityEngine.Vector2(x, y));

    public bool InVillage(float x, float y) =>
      Environment.VillageArea.Covers(new UnityEngine.Vector2(x, y), Environment.VillageArea.Round(null), 25f);
  }

  /// <summary>The wood, cooking, roasting, drying and plucking a carried
  /// item need, off a body's bag.</summary>
  public sealed class CampBag : IFoodBag, RP.Items.IItemStore
  {
    readonly global::Player.CharacterInventory _inv;
    readonly RpBagStore _store;
    public CampBag(global::Player.CharacterInventory inv)
    {
      _inv = inv;
      _store = new RpBagStore(inv);
    }
    public int Count(string id) => _store.Count(id);
    public int Count(string id, RP.Items.ItemTag tag) => _store.Count(id, tag);
    public bool HasTool(string id) => _store.HasTool(id);
    public System.Collections.Generic.List<RP.Items.ItemStack> Take(string id, int count, System.Nullable<RP.Items.ItemTag> only = null) =>
      _store.Take(id, count, only);
    public int Give(string id, int count, RP.Items.ItemTag tag = default) =>
      _store.Give(id, count, tag);

    /// <summary>Each stack of one kind in the bag, in bag order: how many and
    /// how it is tagged.</summary>
    public void Stacks(string id, System.Collections.Generic.List<RP.Items.ItemStack> into)
    {
      into.Clear();
      var item = RpItemRegistry.Item(id);
      if (item == null || _inv == null) return;
      // Each matching row gives one stack, with rows of plain items tagged None.
      foreach (var key in _inv.Rows)
      {
        if (key.Item != item) continue;
        into.Add(new RP.Items.ItemStack(id, (int)_inv.AmountOf(key), key.IsPlain ? RP.Items.ItemTag.None : Net.Items.Instances.TagOf(key.Inst)));
      }
    }
  }

  /// <summary>Every fire in the world is moved along here.  The host owns the
  /// game, so it owns the fires.</summary>
  public sealed class CampfireRunner : UnityEngine.MonoBehaviour
  {
    /// <summary>
    /// This clears the runner so that Boot makes a new one when domain reload is off.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { _runner = null; }

    static CampfireRunner _runner;
    float _due;
    float _hearthsIn;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
      if (_runner != null) return;
      // This object is hidden and survives scene loads, so only one runner ever ticks.
      var host = new UnityEngine.GameObject("Campfires")
        { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
      UnityEngine.Object.DontDestroyOnLoad(host);
      _runner = host.AddComponent<CampfireRunner>();
      UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
    }

    static void Loaded(
      UnityEngine.SceneManagement.Scene scene,
      UnityEngine.SceneManagement.LoadSceneMode mode)
    {
      // Views lost with the old scene are made again for every known fire.
      if (Campfires.Active) Campfires.ShowAll();
    }

    void Update()
    {
      if (Campfires.Active && !Core.Headless.Active)
      {
        var local = Net.Roster.Local?.Body;
        // Every end with visuals looks for chimneys twice a second, around the local body.
        // Unscaled time keeps this going while the game is paused.
        if (local != null && (_hearthsIn -= UnityEngine.Time.unscaledDeltaTime) <= 0f)
        {
          _hearthsIn = 0.5f;
          Campfires.HearthsAround(local.transform.position, 6f);
        }
      }
      if (!Campfires.Active || !Net.Authority.Decides) return;
      // Scaled time is used here, so fires stand still while paused. Steps come at least 0.25 s
      // apart.
      _due += UnityEngine.Time.deltaTime;
      if (_due < 0.25f) return;
      // A long stall is capped. After a 5 s hitch one 2 s step runs and the other 3 s are lost.
      var dt = UnityEngine.Mathf.Min(_due, 2f);
      _due = 0;
      using (Net.Admin.PerfClock.Time(Net.Admin.PerfClock.Slot.Vitals))
        Campfires.Step(dt);
    }
  }
}

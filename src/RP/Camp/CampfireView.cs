/*
 * Shows one camp spot, either an open fire, a hearth or a candle, and offers its chores to
 * players. Make builds the object and its child sprites once for its kind. Each later state from
 * the camp's book arrives through Shown, which plays sounds for what changed since the previous
 * state and redraws. Update redraws every frame and, on a client, moves cooking progress forward
 * between host updates. MakeLink chooses a local link when this side has authority and a networked
 * link on a client.
 */
using Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Work;
using Work.Glue;

namespace RP.Camp
{
    /// <summary>
    /// A fire is a fire: a flame with the mod's own crackle, the ring of stones,
    /// and the wood lying on it as it burns down. One build for every client,
    /// taking its state from the camp's book like a drop does from its pile.
    /// </summary>
    public sealed class CampfireView : ChoreTarget
    {
        private uint _id;
        private CampfireState _state;
        private SpriteRenderer _ring, _ash, _wood, _embers;
        private SpriteRenderer _spit, _spitFood, _pot, _rack;
        private SpriteRenderer[] _hung;
        private Environment.Fire _fire;
        /// <summary>
        /// The previous state's values. Hear compares the new state against these to decide which
        /// sounds to play.
        /// </summary>
        private bool _wasLit, _hadRing;
        private double _wasFuel;
        private float _wasWet;
        /// <summary>
        /// An animation counter that goes up at a randomised interval and is shared by the flame,
        /// ember and candle sprites.
        /// </summary>
        private int _frame;
        private float _frameIn;
        private CampKind _kind;
        private SpriteRenderer _candle;
        private Light2D _candleLight;

        public uint Id { get { return _id; } }

        public static CampfireView Make(CampfireState state)
        {
            var go = new GameObject("Campfire " + state.Id) { layer = 2 };
            go.transform.position = new Vector3(state.X, state.Y, 0f);
            // The footprint of the stones: trigger, nothing solid.
            var col = go.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 0.6f;
            var view = go.AddComponent<CampfireView>();
            view._id = state.Id;
            view.Build(state.Kind);
            // Seeds the previous values from the first state, so no sound plays just because the
            // view was created.
            view._wasLit = state.Lit;
            view._hadRing = state.Ring;
            view._wasFuel = state.Fuel;
            view._wasWet = state.Wet;
            return view;
        }

        private SpriteRenderer Part(string name, string layer, Vector2 at, int order = 0)
        {
            var g = new GameObject(name);
            g.transform.SetParent(transform, false);
            g.transform.localPosition = at;
            var sr = g.AddComponent<SpriteRenderer>();
            sr.sortingLayerName = layer;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>
        /// Candle and hearth kinds get only cooking parts, with the candle also getting a sprite
        /// and a point light. The fire kind also gets ash, a stone ring, embers, wood and a flame
        /// object.
        /// </summary>
        private void Build(CampKind kind)
        {
            _kind = kind;
            if (kind == CampKind.Candle)
            {
                // A candle with its own small light.
                _candle = Part("Candle", "Default", Vector2.zero, 0);
                var lg = new GameObject("Light");
                lg.transform.SetParent(transform, false);
                lg.transform.localPosition = new Vector3(0f, 0.35f, 0f);
                _candleLight = lg.AddComponent<Light2D>();
                _candleLight.lightType = Light2D.LightType.Point;
                _candleLight.color = new Color(1f, 0.72f, 0.38f);
                _candleLight.intensity = 0.65f;
                _candleLight.pointLightOuterRadius = 2.4f;
                _candleLight.pointLightInnerRadius = 0.2f;
                _candleLight.falloffIntensity = 0.7f;
                // A TorchLight added to the light, set to vary intensity between 0.55 and 0.75 and
                // radius between 2.3 and 2.5.
                var wob = lg.AddComponent<Environment.TorchLight>();
                wob.intensityMin = 0.55f;
                wob.intensityMax = 0.75f;
                wob.radiusMin = 2.3f;
                wob.radiusMax = 2.5f;
            }
            // Candles also pass this test, so a candle gets the same pot, spit and rack parts as a
            // hearth.
            if (kind != CampKind.Fire)
            {
                // A hearth is the kitchen: the same cooking, no fire in it.
                _pot = Part("Pot", "Default", new Vector2(0.38f, -0.32f), 0);
                _spit = Part("Spit", "Default", new Vector2(0f, -0.38f), 0);
                _spitFood = Part("Roast", "Default", new Vector2(0f, 0.08f), 1);
                // The roast hangs from the spit, so it moves with the spit and sits 0.55 above it.
                _spitFood.transform.SetParent(_spit.transform, false);
                _spitFood.transform.localPosition = new Vector3(0f, 0.55f, 0f);
                _spitFood.transform.localScale = Vector3.one * 0.8f;
                _rack = Part("Rack", "Default", new Vector2(-0.6f, -0.1f), 0);
                _hung = new SpriteRenderer[3];
                for (int i = 0; i < _hung.Length; i++)
                {
                    var h = Part("Hung " + i, "Default", Vector2.zero, 1);
                    h.transform.SetParent(_rack.transform, false);
                    // Three hooks spaced 0.22 apart, at x = -0.22, 0 and 0.22 on the rack.
                    h.transform.localPosition = new Vector3(-0.22f + i * 0.22f, 0.55f, 0f);
                    h.transform.localScale = Vector3.one * 0.5f;
                    _hung[i] = h;
                }
                return;
            }
            // The ring of stones, over the trodden ground.
            _ash = Part("Ash", "GroundClutter", new Vector2(0f, 0.02f), 1);
            _ash.sprite = CampArt.Ash;
            _ring = Part("Ring", "GroundClutter", Vector2.zero, 2);
            _ring.sprite = CampArt.Ring;
            // The glowing coals lie down: under the wood, over the ground.
            _embers = Part("Embers", "GroundClutter", new Vector2(0f, 0.02f), 3);
            _wood = Part("Wood", "Default", Vector2.zero, 0);
            _pot = Part("Pot", "Default", new Vector2(0.42f, -0.14f), 0);
            _spit = Part("Spit", "Default", new Vector2(0f, -0.2f), 0);
            _spitFood = Part("Roast", "Default", new Vector2(0f, 0.08f), 1);
            _spitFood.transform.SetParent(_spit.transform, false);
            _spitFood.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            _spitFood.transform.localScale = Vector3.one * 0.8f;
            _rack = Part("Rack", "Default", new Vector2(-0.55f, 0.18f), 0);
            _hung = new SpriteRenderer[3];
            for (int i = 0; i < _hung.Length; i++)
            {
                var h = Part("Hung " + i, "Default", Vector2.zero, 1);
                h.transform.SetParent(_rack.transform, false);
                h.transform.localPosition = new Vector3(-0.22f + i * 0.22f, 0.55f, 0f);
                h.transform.localScale = Vector3.one * 0.5f;
                _hung[i] = h;
            }
            // The fire itself, with the mod's own crackle.
            var go = new GameObject("Flames");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            // The flame object stays inactive while the Fire is added and set up, so the Fire
            // component's Awake runs only once these settings are in place, when the object is
            // activated.
            go.SetActive(false);
            _fire = go.AddComponent<Environment.Fire>();
            _fire.spreading = Environment.Fire.Spreading.Contained;
            _fire.onSurface = false;
            _fire.radius = 0.22f;
            _fire.startLit = false;
            _fire.rainPutsOut = false;
            _fire.catchesPeople = 0f;
            _fire.scorch = false;
            _fire.lightRadius = 6.5f;
            _fire.lightIntensity = 1.3f;
            _fire.crackleVolume = 0.08f;
            var clip = CampArt.Crackle;
            if (clip != null) _fire.crackle = clip;
            go.SetActive(true);
        }

        public void Shown(CampfireState state)
        {
            // The first state skips Hear, because there is no earlier state to compare it with.
            bool first = _state == null;
            _state = state;
            if (!first) Hear(state);
            _wasLit = state.Lit;
            _hadRing = state.Ring;
            _wasFuel = state.Fuel;
            _wasWet = state.Wet;
            // Drawn with no time passing, so the animation frame stays the same and the flame
            // block in Draw is skipped until the next Update.
            Draw(0f);
        }

        private void Hear(CampfireState s)
        {
            Vector2 at = transform.position;
            // Only one of lit, doused or burnt out can sound in a single update. Going out counts
            // as doused when wetness rose by more than 0.3, and as burnt out when fuel dropped to
            // nothing from above 1.
            if (s.Lit && !_wasLit) Audio.GameSounds.At("World/Torch/Light", at, 0.9f, 8f, Audio.AudioBus.World);
            else if (!s.Lit && _wasLit && s.Wet > _wasWet + 0.3f)
                Audio.GameSounds.At("World/Torch/Out", at, 1f, 8f, Audio.AudioBus.World);
            else if (!s.Lit && _wasLit && s.Fuel <= 0 && _wasFuel > 1)
                Audio.GameSounds.At("World/Wood/Break", at, 0.7f, 8f, Audio.AudioBus.World);
            // Added wood is heard only when fuel rises by more than 5.
            if (s.Fuel > _wasFuel + 5) Audio.GameSounds.At("World/Drop/Wood", at, 0.8f, 8f, Audio.AudioBus.World);
            if (s.Ring && !_hadRing) Audio.GameSounds.At("World/Drop/Stone", at, 0.9f, 8f, Audio.AudioBus.World);
        }

        protected override void Update()
        {
            base.Update();
            if (_state == null) return;
            // A client keeps the cooking going between the host's updates.
            if (Net.Authority.IsClient)
            {
                double now = Campfires.Now;
                float heat = Cookery.Heat(_state.Lit, _state.FuelAt(now));
                float dt = Time.deltaTime;
                // These changes are made to the received state itself, so the next Shown from the
                // host replaces them.
                if (_state.Spit != null)
                    _state.Spit.Done += Cookery.Cooked(dt, heat, Cookery.SpitSeconds(
                        FoodBook.Of(_state.Spit.Item), _state.Spit.Count));
                if (_state.Pot != null)
                    _state.Pot.Done += Cookery.Cooked(dt, heat, 80f);
            }
            Draw(Time.deltaTime);
        }

        private void Draw(float dt)
        {
            CampfireState s = _state;
            if (_kind != CampKind.Fire)
            {
                if (_candle != null)
                {
                    bool lit = s.Burning(Campfires.Now);
                    // Candle frames last 0.12 to 0.22 seconds.
                    if ((_frameIn -= dt) <= 0f) { _frameIn = 0.12f + Random.value * 0.1f; _frame++; }
                    _candle.sprite = lit ? CampArt.Candle(_frame) : CampArt.CandleOut;
                    _candleLight.enabled = lit;
                }
                DrawCooking(s);
                return;
            }
            double now = Campfires.Now;
            bool burning = s.Burning(now);
            double fuel = s.FuelAt(now);
            float ash = s.Ashes(now);
            _ring.enabled = s.Ring;
            _ash.enabled = ash > 0f;
            _ash.color = new Color(1f, 1f, 1f, Mathf.Clamp01(ash * 1.5f));
            // Fire frames last 0.16 to 0.26 seconds. At 0.4 ash the ash sprite is drawn at 0.6
            // opacity.
            if ((_frameIn -= dt) <= 0f) { _frameIn = 0.16f + Random.value * 0.1f; _frame++; }
            // Burning shows the flame animation. Fuel on a fire that has never gone out (OutAt <
            // 0) shows laid wood. Leftover fuel, or more than 0.3 ash, shows charred wood.
            // Otherwise no wood is drawn.
            if (burning) _wood.sprite = CampArt.Burn(_frame);
            else if (fuel > 0 && s.OutAt < 0) _wood.sprite = CampArt.Laid;
            else if (fuel > 0 || ash > 0.3f) _wood.sprite = CampArt.Charred;
            else _wood.sprite = null;
            // The coals glow on a while after the flames are out; a hard rain drowns them.
            bool coals = burning || (s.OutAt >= 0 && now - s.OutAt < 15 && s.Wet < 0.5f);
            _embers.enabled = coals;
            // Halving the counter makes the embers animate at half the speed of the flames.
            if (coals) _embers.sprite = CampArt.Embers(_frame / 2);
            float flame = s.Flames(now);
            if (_fire != null && dt > 0f)
            {
                // The flame never drops below 0.35 in size, even as it dies down.
                _fire.size = Mathf.Max(0.35f, flame);
                if (burning != _fire.IsLit) _fire.SetLit(burning);
            }
            DrawCooking(s);
        }

        private void DrawCooking(CampfireState s)
        {
            _spit.enabled = s.Spit != null;
            _spitFood.enabled = s.Spit != null;
            if (s.Spit != null)
            {
                _spit.sprite = CampArt.Spit;
                var item = RP.Glue.RpItemRegistry.Item(s.Spit.Item);
                var look = RoastLook.AtDoneness(s.Spit.Done);
                // Uses the item's ground sprite, changed by RoastLook when the doneness has a
                // look, and no sprite at all if the item id is unknown.
                _spitFood.sprite = item == null ? null
                    : look.HasValue ? RoastLook.Of(item.GroundSprite, look.Value) : item.GroundSprite;
                _spitFood.color = Color.white;
            }
            _pot.enabled = s.Pot != null;
            if (s.Pot != null) _pot.sprite = CampArt.Pot(s.Pot.Item);
            _rack.enabled = s.Rack != null;
            if (s.Rack != null)
            {
                _rack.sprite = CampArt.Rack;
                var look = RP.Glue.RpItemRegistry.Item(s.Rack.Item);
                // Grows more smoke-brown as Done goes up. Values above 1 are clamped, so 1 gives
                // the full brown.
                Color smoked = Color.Lerp(Color.white, new Color(0.62f, 0.45f, 0.3f), s.Rack.Done);
                for (int k = 0; k < _hung.Length; k++)
                {
                    // One hook is used for every two pieces, rounded up, up to three: 1 piece uses
                    // 1 hook, 4 use 2, and 5 or more use all 3.
                    _hung[k].enabled = k < Mathf.Min(3, (s.Rack.Count + 1) / 2);
                    _hung[k].sprite = look != null ? look.GroundSprite : null;
                    _hung[k].color = smoked;
                }
            }
        }

        protected override IChoreLink MakeLink(Character worker)
        {
            // Single player and the host keep the books themselves. A client goes through the
            // networked link instead.
            if (!Net.Authority.IsClient) return new LocalCampLink(worker, _id);
            return new Net.Camp.NetCampLink(worker, _id);
        }

        protected override bool Usable { get { return Campfires.Active && _state != null; } }
        public override string InteractionText
        {
            get
            {
                return Core.Loc.T(_kind == CampKind.Hearth ? "Hearth" :
                    _kind == CampKind.Candle ? "Candle" : "Campfire");
            }
        }
        public override Vector2 WorkPoint { get { return transform.position; } }
        // Kettle and kit sit at the feet; kindling and meat hang by their hooks.
        protected override float WorkHeight(ChoreOffer offer)
        {
            // Hang and TakeDown are worked at the hook height of 0.5. Every other chore is at the
            // feet, at 0.1.
            if (offer.Kind != ChoreKind.Hang && offer.Kind != ChoreKind.TakeDown)
                return 0.1f;
            return 0.5f;
        }
    }
}

/*
 * Holds the mod's camp sprites and the campfire crackle clip, loading each from the mod's
 * resources the first time it is asked for and keeping it for later calls. The main sprites are
 * loaded together on the first property read. The candle sprites, the spent candle and the crackle
 * each load on their own first use. Animated sprites are picked by a frame counter that wraps.
 * Doneness turns a cooking progress value into a tint.
 */
using Modding;
using UnityEngine;

namespace RP.Camp
{
    /// <summary>
    /// The sprites and sounds that ship with this mod, loaded once.
    /// </summary>
    public static class CampArt
    {
        private static Sprite _ring, _ash, _laid, _charred, _spit, _pot, _cauldron, _rack;
        private static Sprite[] _burn, _embers;
        /// <summary>
        /// Set before loading begins, so every later call to Load returns at once.
        /// </summary>
        private static bool _loaded;
        private static Sprite[] _candles;
        private static Sprite _candleOut;
        private static AudioClip _crackle;
        /// <summary>
        /// A separate flag rather than a null check, so a clip that fails to load is asked for only
        /// once.
        /// </summary>
        private static bool _crackleLoaded;

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _ring = ModResources.Load<Sprite>("Camp/Ring");
            _ash = ModResources.Load<Sprite>("Camp/Ash");
            _laid = ModResources.Load<Sprite>("Camp/Laid");
            _charred = ModResources.Load<Sprite>("Camp/Charred");
            _spit = ModResources.Load<Sprite>("Camp/Spit");
            _pot = ModResources.Load<Sprite>("Camp/Pot");
            _cauldron = ModResources.Load<Sprite>("Camp/Cauldron");
            _rack = ModResources.Load<Sprite>("Camp/Rack");
            _burn = new Sprite[6];
            _embers = new Sprite[4];
            for (int i = 0; i < _burn.Length; i++) _burn[i] = ModResources.Load<Sprite>("Camp/Burn_" + i);
            for (int i = 0; i < _embers.Length; i++) _embers[i] = ModResources.Load<Sprite>("Camp/Embers_" + i);
        }
        public static Sprite Ring { get { Load(); return _ring; } }
        public static Sprite Ash { get { Load(); return _ash; } }
        public static Sprite Laid { get { Load(); return _laid; } }
        public static Sprite Charred { get { Load(); return _charred; } }
        public static Sprite Spit { get { Load(); return _spit; } }
        /// <summary>
        /// Only the vessel "IronCauldron" gets the cauldron sprite; any other name, null included,
        /// gets the plain pot.
        /// </summary>
        public static Sprite Pot(string vessel) { Load(); return vessel == "IronCauldron" ? _cauldron : _pot; }
        public static Sprite Rack { get { Load(); return _rack; } }
        /// <summary>
        /// The double modulo keeps negative frames in range: frame -1 gives -1 % 6 = -1, then (-1 +
        /// 6) % 6 = 5, the last burn sprite.
        /// </summary>
        public static Sprite Burn(int frame) { Load(); return _burn[((frame % _burn.Length) + _burn.Length) % _burn.Length]; }
        public static Sprite Embers(int frame) { Load(); return _embers[((frame % _embers.Length) + _embers.Length) % _embers.Length]; }

        public static Sprite Candle(int frame)
        {
            if (_candles == null)
            {
                _candles = new Sprite[3];
                for (int i = 0; i < _candles.Length; i++) _candles[i] = ModResources.Load<Sprite>("Camp/Candle_" + i);
            }
            // The same wrap as Burn over three candle sprites, so a frame of -4 picks sprite 2.
            return _candles[((frame % 3) + 3) % 3];
        }
        public static Sprite CandleOut
        {
            get
            {
                if (_candleOut == null) _candleOut = ModResources.Load<Sprite>("Camp/CandleOut");
                return _candleOut;
            }
        }
        public static AudioClip Crackle
        {
            get
            {
                if (!_crackleLoaded)
                {
                    _crackleLoaded = true;
                    _crackle = ModResources.Load<AudioClip>("Camp/CampfireLoop");
                }
                return _crackle;
            }
        }

        /// <summary>The roasting colour the meat or fish wavers through.</summary>
        public static Color Doneness(float done)
        {
            var raw = new Color(1f, 0.86f, 0.86f);
            var done1 = new Color(0.78f, 0.55f, 0.36f);
            var burnt = new Color(0.22f, 0.17f, 0.14f);
            // Below 1 the tint moves from raw to done. From 1 up to 1.2 it stays at the done
            // colour. After that it darkens toward burnt and is fully burnt at 2.8. For example,
            // done = 2.0 gives (2.0 - 1.2) / 1.6 = 0.5, halfway between done and burnt.
            return done < 1f ? Color.Lerp(raw, done1, Mathf.Clamp01(done))
                : Color.Lerp(done1, burnt, Mathf.Clamp01((done - 1.2f) / 1.6f));
        }
    }
}

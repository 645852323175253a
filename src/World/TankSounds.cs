using Audio;
using Player;
using UnityEngine;

namespace World
{
    /// The tank's sounds: the engine loop that follows speed and turning, the crank when someone takes the seat,
    /// the hatch, the ping, and the suspension creak.
    public sealed partial class TankSounds
    {
        private const string Root = "Tanks/Sounds/";
        private const float EngineRange = 70f;
        private const float TrackRange = 28f;
        // Someone takes the seat: the crank plays first, then the engine spins up.
        private const float CrankFor = 1.6f;
        private const float SpinUp = 1.5f;
        private readonly Tank _tank;
        private AudioSource _engine;          // the engine's looping voice
        private float _running;               // 0 asleep .. 1 fully running
        private float _left, _right;
        private float _creakAt;               // time the suspension may creak again
        private bool _wanted;                 // whether the engine should be running
        /// <summary>
        /// The start value puts the last crank well over CrankFor seconds back, so no crank delay
        /// is applied before the first crank.
        /// </summary>
        private float _since = -9f;           // when the crank last started

        public TankSounds(Tank tank)
        {
            _tank = tank;
            SoundSets.Warm("Tanks/Sounds/Engine", "Tanks/Sounds/Track", "Tanks/Sounds/Creak", "Tanks/Sounds/Hatch/Open", "Tanks/Sounds/Hatch/Close",
                "Tanks/Sounds/Ping", "Tanks/Sounds/Burst", "Tanks/Sounds/Crank");
        }

        /// Someone takes the seat - the crank plays unless the engine is already running.
        public void Seated(bool crank) { if (crank && !(_tank.Manned && _running > 0.2f)) { _since = Time.time; Play("Crank", _tank.transform.position, 1f, 20f); } }

        /// A hatch opening or closing.
        public void Hatch(bool open, Vector2 at) => Play(open ? "Hatch/Open" : "Hatch/Close", at, 1f, 22f);
        /// The ping of something striking the tank.
        public void Ping(Vector2 at) => Play("Ping", at, 1f, 40f);

        /// One tick: the engine's spin-up, pitch and loudness, the tracks, and the creak.
        public void Tick(float dt)
        {
            // The crank must finish before the engine runs, so the engine starts CrankFor seconds
            // after the seat is taken. With _since at -9, a tank that is manned from the start
            // runs at once.
            var going = _tank.Manned && Time.time - _since > CrankFor;
            _wanted = going;
            // Moves at most dt / SpinUp per tick, so a full spin-up or wind-down takes SpinUp
            // (1.5) seconds.
            _running = Mathf.MoveTowards(_running, going ? 1f : 0f, dt / SpinUp);
            var loud = PlayerMovement.Local != null && _tank.SeatOf(PlayerMovement.Local) != null;
            // Max guards against a zero top speed. The result is held to 0..1.
            var pace = Mathf.Clamp01(Mathf.Abs(_tank.Speed) / Mathf.Max(0.1f, _tank.topSpeed));
            if (_running > 0.001f)
            {
                if (_engine == null)
                {
                    var clip = SoundSets.Pick("Tanks/Sounds/Engine");
                    if (clip != null)
                        _engine = AudioManager.SpawnSound(clip, _tank.transform.position, true, EngineRange, 0f, false, 0.9f, 1.1f,
                            1f, true, false, _tank.transform, 1f, AudioBus.World, false, false);
                    // Starts the loop at a random point so several tanks don't play in lockstep.
                    // clip is never null here, because _engine is only spawned from a clip.
                    if (_engine != null) _engine.time = Random.value * Mathf.Max(0f, clip.length - 0.1f);
                }
                if (_engine != null)
                {
                    // Pitch rises with speed and turning, and is lower while the engine is still spinning up.
                    _engine.pitch = (0.85f + 0.25f * pace + 0.1f * Mathf.Abs(_tank.Turning) / 14f) * Mathf.Lerp(0.6f, 1f, _running);
                    // Louder by 1.8 when the local player sits in this tank. Example: running 1,
                    // pace 0.5 gives 0.8, or 1.44 from inside.
                    SoundPlace.Loudness(_engine, _running * (0.6f + 0.4f * pace) * (loud ? 1.8f : 1f));
                }
            }
            else if (_engine != null) { AudioManager.StopSound(_engine); _engine = null; }

            Tracks(dt, loud);
            // The suspension creaks now and then while turning hard.
            if (Mathf.Abs(_tank.Turning) > 2f && Time.time >= _creakAt) { _creakAt = Time.time + Random.Range(1.2f, 2.8f); Play("Creak", _tank.transform.position, 0.8f, 18f); }
        }

        /// Stops the engine at once; without this the loop would play on for good.
        public void Quiet()
        {
            if (_engine != null) AudioManager.StopSound(_engine);
            // _running is zeroed so the next manned tick spins up from asleep.
            _engine = null; _running = 0f;
        }

        private static void Play(string set, Vector2 at, float volume, float range, float pitch = 1f) =>
            SoundSets.Play(Root + set, at, volume, range, pitch, AudioBus.World);
    }
}

/*
 * Plays either one AudioClip or a MusicCue node graph on the DSP clock. Play walks the graph once
 * and flattens it into a time-sorted list of pieces (clips at offsets from cue time zero) and a
 * second sorted list of deferred repeats for endless loops and repeating waves. Update then waits
 * for near-term clip data, fixes the DSP start time, expands due repeats and hands due pieces to
 * pooled AudioSource voices through PlayScheduled. Clip audio data is reference-counted in a
 * static table shared by all players, so loads and unloads balance across instances. Update must
 * be called regularly after Play.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
namespace Audio
{
    public class CuePlayer
    {
        public UnityEngine.Object Sound { get; private set; }
        public int Seed { get; private set; }
        public bool Endless { get; private set; }
        /// <summary>
        /// Starts true so Update does nothing before the first Play.
        /// </summary>
        public bool Done { get; private set; } = true;
        public float Volume = 1f;
        public AudioMixerGroup Output;

        /// <summary>
        /// Before the start is fixed this reports the requested offset; afterwards it is cue
        /// seconds on the DSP clock, never below it. Example: from 2 at dsp 10 gives _start 8.06,
        /// so at dsp 11 Time is 2.94.
        /// </summary>
        public double Time => double.IsNaN(_start)
            ? _from : Math.Max(_from, AudioSettings.dspTime - _start);
        /// <summary>
        /// Seconds the plan runs: +Infinity when endless, 0 when nothing in it sounds.
        /// </summary>
        public double Length => _length;

        /// <summary>
        /// One pooled AudioSource, the DSP time it is no longer needed, and its piece volume before
        /// Level is applied.
        /// </summary>
        class Voice
        {
            public AudioSource Source;
            public double Until;
            public float Volume;
        }

        readonly Transform _host;
        readonly List<Voice> _voices = new();
        readonly List<Piece> _pieces = new();
        readonly List<Later> _later = new();
        /// <summary>
        /// Per Random node index, which inputs without-replacement picking has already given.
        /// </summary>
        readonly Dictionary<int, bool[]> _used = new();
        /// <summary>
        /// Clips this play has counted in Holds; Stop releases each once.
        /// </summary>
        readonly List<AudioClip> _held = new();

        MusicCue _cue;
        System.Random _random;
        double _from;
        double _length;
        /// <summary>
        /// DSP time of the last Play, measured against LoadWait.
        /// </summary>
        double _asked;
        /// <summary>
        /// DSP time of cue time zero; NaN until Update sees clips loaded or stops waiting.
        /// </summary>
        double _start = double.NaN;

        /// <summary>
        /// How many players hold each clip's audio data; only the last release unloads it.
        /// </summary>
        static readonly Dictionary<AudioClip, int> Holds = new();

        /// <summary>
        /// Lookahead is how far ahead pieces go onto voices, Horizon how far ahead deferred repeats
        /// become pieces, Lead the minimum margin before any scheduled start, LoadWait the seconds
        /// Update waits for clip data before starting anyway.
        /// </summary>
        const double Lookahead = 1.5;
        const double Horizon = 8.0;
        const double Lead = 0.06;
        const double LoadWait = 4.0;

        struct Piece
        {
            public AudioClip Clip;
            public double At;
            public float Volume;
            public bool Loop;
        }

        struct Later
        {
            public double At;
            public int Node;
            public float Volume;
        }

        public CuePlayer(Transform host) => _host = host;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Holds.Clear();

        public void Play(UnityEngine.Object sound, double from = 0.0,
            bool endless = false, int seed = 0)
        {
            // Releases the previous sound's holds and clears its timeline first.
            Stop();
            // Anything other than a cue or a clip leaves the player stopped.
            if (!(sound is MusicCue) && !(sound is AudioClip)) return;
            Sound = sound;
            // Zero means choose a seed; Random.Range never returns 0 here, and passing the stored
            // Seed back repeats the same picks and delays.
            Seed = seed != 0 ? seed : UnityEngine.Random.Range(1, int.MaxValue);
            Endless = endless;
            Done = false;
            // One generator serves every Delay and Random choice in planning order, so the same
            // seed and graph give the same plan.
            _random = new System.Random(Seed);
            _from = Math.Max(0.0, from);
            _asked = AudioSettings.dspTime;
            if (sound is MusicCue cue)
            {
                _cue = cue;
                cue.Clips(_held);
                var end = Plan(cue.root, 0.0, 1f);
                // -Infinity means nothing in the graph sounds.
                _length = double.IsNegativeInfinity(end) ? 0.0 : end;
            }
            else
            {
                var clip = (AudioClip)sound;
                _held.Add(clip);
                // A lone endless clip loops natively instead of through deferral.
                Add(clip, 0.0, 1f, endless);
                _length = endless ? double.PositiveInfinity : Seconds(clip);
            }
            // Starts loading any unloaded data; Update's Loaded check waits on this.
            foreach (var clip in _held) Hold(clip);
        }

        /// <summary>Stops every voice and lets go of the clips' loaded audio data
        /// where nothing else is holding them.</summary>
        public void Stop()
        {
            // Voices are kept for reuse; a null clip marks one free for Free.
            foreach (var voice in _voices)
                if (voice.Source != null)
                {
                    voice.Source.Stop();
                    voice.Source.clip = null;
                }
            foreach (var clip in _held) if (clip != null) Let(clip);
            _held.Clear();
            _pieces.Clear();
            _later.Clear();
            _used.Clear();
            _cue = null;
            // NaN makes the next Play wait for loading again.
            _start = double.NaN;
            _length = 0.0;
            Sound = null;
            Done = true;
        }

        public void Dispose()
        {
            Stop();
            foreach (var voice in _voices)
                if (voice.Source != null)
                {
                    // Destroy is for play mode; edit mode needs DestroyImmediate.
                    if (Application.isPlaying) UnityEngine.Object.Destroy(voice.Source.gameObject);
                    else UnityEngine.Object.DestroyImmediate(voice.Source.gameObject);
                }
            _voices.Clear();
        }

        public void Update()
        {
            if (Done) return;
            var dsp = AudioSettings.dspTime;
            if (double.IsNaN(_start))
            {
                // Hold the start until near-term clip data is in, but no longer than LoadWait
                // seconds after Play.
                if (!Loaded() && dsp - _asked < LoadWait) return;
                // Cue time _from lands Lead seconds from now: dsp 10, from 2 gives _start 8.06, so
                // a piece at 2.0 plays at 10.06.
                _start = dsp + Lead - _from;
            }
            var now = dsp - _start;

            // Repeats are expanded first so pieces they add inside Lookahead get scheduled in this
            // same call; both lists are sorted, so only heads are checked.
            while (_later.Count > 0 && _later[0].At <= now + Horizon)
            {
                var later = _later[0];
                _later.RemoveAt(0);
                Again(later);
            }
            while (_pieces.Count > 0 && _pieces[0].At <= now + Lookahead)
            {
                var piece = _pieces[0];
                _pieces.RemoveAt(0);
                Begin(piece, dsp);
            }
            // Changes to Volume or the cue's volume reach running voices every frame.
            var level = Level;
            var playing = false;
            foreach (var voice in _voices)
            {
                if (voice.Source == null || voice.Source.clip == null) continue;
                // A voice past its end is freed; looping voices have an infinite Until and run
                // until Stop.
                if (dsp > voice.Until)
                {
                    voice.Source.Stop();
                    voice.Source.clip = null;
                    continue;
                }
                voice.Source.volume = level * voice.Volume;
                playing = true;
            }
            // Deferred repeats keep this false for as long as they keep re-adding themselves.
            if (!playing && _pieces.Count == 0 && _later.Count == 0) Done = true;
        }

        float Level => Volume * (_cue != null ? _cue.volume : 1f);

        /// <summary>Walks the graph, writes the result as pieces on a timeline, and returns
        /// where it runs out of track - -Infinity if nothing was said, +Infinity if it
        /// goes on forever.</summary>
        double Plan(int n, double t, float volume)
        {
            // Any bad index, including -1 for an empty input, counts as silence.
            if (_cue == null || n < 0 || n >= _cue.nodes.Length || _cue.nodes[n] == null)
                return double.NegativeInfinity;
            var node = _cue.nodes[n];
            switch (node.type)
            {
                case CueNodeType.Wave:
                    if (node.clip == null) return double.NegativeInfinity;
                    Add(node.clip, t, volume, false);
                    // A finite wave ends at its clip length: t 2 with a 3 s clip returns 5.
                    if (!Endless || node.repeatEvery <= 0f) return t + Seconds(node.clip);
                    Defer(t + node.repeatEvery, n, volume);
                    return double.PositiveInfinity;
                case CueNodeType.Mixer:
                {
                    var end = double.NegativeInfinity;
                    for (var i = 0; i < node.children.Length; i++)
                        end = Math.Max(end, Plan(node.children[i], t, volume * node.Volume(i)));
                    return end;
                }
                case CueNodeType.Delay:
                {
                    // A value from delayMax toward delayMin, clamped at 0. Example: min 1, max 3,
                    // roll 0.25 gives 2.5.
                    var delay = Math.Max(0.0,
                        node.delayMax + (node.delayMin - node.delayMax) * _random.NextDouble());
                    return Plan(node.Child(0), t + delay, volume);
                }
                case CueNodeType.Random:
                {
                    var i = Pick(n, node);
                    return i >= 0 ? Plan(node.Child(i), t, volume) : double.NegativeInfinity;
                }
                case CueNodeType.Sequence:
                {
                    // Each input starts where the last ended; silent inputs add no time, and an
                    // endless one ends the sequence since later inputs would never come.
                    var end = t;
                    var any = false;
                    for (var i = 0; i < node.children.Length; i++)
                    {
                        var to = Plan(node.children[i], end, volume * node.Volume(i));
                        if (double.IsNegativeInfinity(to)) continue;
                        any = true;
                        if (double.IsPositiveInfinity(to)) return to;
                        end = to;
                    }
                    return any ? end : double.NegativeInfinity;
                }
                case CueNodeType.Loop:
                {
                    // A forever loop under Endless plans one pass and defers the rest; without
                    // Endless it plays once.
                    if (node.forever && Endless) return Round(n, t, volume);
                    var times = node.forever ? 1 : Math.Max(1, node.count);
                    var end = t;
                    var any = false;
                    for (var i = 0; i < times; i++)
                    {
                        var to = Plan(node.Child(0), end, volume);
                        if (double.IsNegativeInfinity(to)) break;
                        any = true;
                        // A pass that never ends or moves time nowhere stops the loop instead of
                        // repeating at one instant.
                        if (double.IsPositiveInfinity(to) || to <= end) return to;
                        end = to;
                    }
                    return any ? end : double.NegativeInfinity;
                }
            }
            return double.NegativeInfinity;
        }

        /// <summary>Under Endless, plans one pass of a forever Loop's input and schedules
        /// the next pass where this one ends.</summary>
        double Round(int n, double t, float volume)
        {
            var end = Plan(_cue.nodes[n].Child(0), t, volume);
            // A pass that does not advance is not deferred, else it would repeat at the same time
            // forever.
            if (double.IsNegativeInfinity(end) || double.IsPositiveInfinity(end) || end <= t)
                return end;
            Defer(end, n, volume);
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Expands a deferred entry once Update brings it within Horizon; Delay and Random choices
        /// are made again for each new pass.
        /// </summary>
        void Again(Later later)
        {
            if (_cue == null) return;
            var node = _cue.nodes[later.Node];
            if (node.type == CueNodeType.Loop)
            {
                Round(later.Node, later.At, later.Volume);
                return;
            }
            // Entries that are not Loop nodes come only from repeating Wave nodes.
            Add(node.clip, later.At, later.Volume, false);
            Defer(later.At + node.repeatEvery, later.Node, later.Volume);
        }

        /// <summary>Which input a Random gives, by weight: without replacement none comes
        /// again until all have been given, then the set starts over.</summary>
        int Pick(int n, CueNode node)
        {
            // Inputs beyond the shorter of children and weights are ignored.
            var count = Math.Min(node.children.Length, node.weights.Length);
            if (count == 0) return -1;
            // Kept across passes until Stop clears _used.
            if (!_used.TryGetValue(n, out var used)) _used[n] = used = new bool[count];
            var without = node.withoutReplacement;
            var total = 0f;
            for (var i = 0; i < count; i++)
                if (!without || !used[i]) total += node.weights[i];
            // Weights 1 and 3 give total 4; roll 2.5 passes index 0 (total 1) and picks 1. When no
            // running total exceeds the roll, index 0 is returned.
            var roll = _random.NextDouble() * total;
            var pick = 0;
            total = 0f;
            for (var i = 0; i < count; i++)
            {
                if (without && used[i]) continue;
                total += node.weights[i];
                if (roll < total) { pick = i; break; }
            }
            if (without)
            {
                used[pick] = true;
                // Once all are used the set restarts with the last pick still marked, so it cannot
                // come twice in a row: after A, C, B the next is A or C.
                if (Array.IndexOf(used, false) < 0)
                {
                    Array.Clear(used, 0, count);
                    used[pick] = true;
                }
            }
            return pick;
        }

        void Add(AudioClip clip, double at, float volume, bool loop)
        {
            // Inserting from the end keeps the list sorted by At, equal times in insertion order.
            var i = _pieces.Count;
            while (i > 0 && _pieces[i - 1].At > at) i--;
            _pieces.Insert(i, new Piece { Clip = clip, At = at, Volume = volume, Loop = loop });
        }

        void Defer(double at, int node, float volume)
        {
            // Same sorted insertion as Add.
            var i = _later.Count;
            while (i > 0 && _later[i - 1].At > at) i--;
            _later.Insert(i, new Later { At = at, Node = node, Volume = volume });
        }

        void Begin(Piece piece, double dsp)
        {
            var length = Seconds(piece.Clip);
            // Zero-length clips, including those with no frequency, are skipped.
            if (length <= 0.0) return;
            var start = _start + piece.At;
            var skip = 0.0;
            // A piece already due, or due within Lead, starts at dsp + Lead and skips what it
            // missed: due at 9.5 with dsp 10 starts at 10.06 with 0.56 s skipped. Looping skips
            // wrap; a finished one-shot is dropped.
            if (start < dsp + Lead)
            {
                skip = dsp + Lead - start;
                start = dsp + Lead;
                if (piece.Loop) skip %= length;
                else if (skip >= length) return;
            }
            var voice = Free();
            var source = voice.Source;
            source.clip = piece.Clip;
            source.loop = piece.Loop;
            source.outputAudioMixerGroup = Output;
            source.volume = Level * piece.Volume;
            // The skip in samples, capped at the last sample.
            source.timeSamples = skip > 0.0 ? Math.Min(piece.Clip.samples - 1,
                (int)(skip * piece.Clip.frequency)) : 0;
            source.PlayScheduled(start);
            voice.Volume = piece.Volume;
            // End on the DSP clock, shortened by the skipped part.
            voice.Until = piece.Loop ? double.PositiveInfinity
                : start + length - skip;
        }

        Voice Free()
        {
            // Reuses the first voice with no clip.
            foreach (var voice in _voices)
                if (voice.Source != null && voice.Source.clip == null) return voice;
            // A child of the host with its hideFlags, so edit-time voices hide like the host.
            var go = new GameObject($"Voice {_voices.Count + 1}")
            {
                hideFlags = _host.gameObject.hideFlags,
            };
            go.transform.SetParent(_host, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Non-spatial, no Doppler, top priority, no reverb zones, heard through listener
            // pause; silent until Begin sets volume.
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = 0;
            source.volume = 0f;
            source.bypassReverbZones = true;
            source.ignoreListenerPause = true;
            // Drops entries whose source object was destroyed.
            _voices.RemoveAll(v => v.Source == null);
            var made = new Voice { Source = source };
            _voices.Add(made);
            return made;
        }

        bool Loaded()
        {
            foreach (var piece in _pieces)
            {
                // Only pieces due within Lookahead of the start offset are checked; the list is
                // sorted, so the rest can be skipped.
                if (piece.At > _from + Lookahead) break;
                var state = piece.Clip.loadState;
                if (state == AudioDataLoadState.Unloaded ||
                    state == AudioDataLoadState.Loading) return false;
            }
            return true;
        }

        static double Seconds(AudioClip clip) => clip.frequency <= 0 ? 0.0
            : (double)clip.samples / clip.frequency;

        static void Hold(AudioClip clip)
        {
            Holds.TryGetValue(clip, out var held);
            Holds[clip] = held + 1;
            // Counts first, then starts loading if the data is not in.
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }

        static void Let(AudioClip clip)
        {
            // Clips never held here are ignored.
            if (!Holds.TryGetValue(clip, out var held)) return;
            if (held > 1) { Holds[clip] = held - 1; return; }
            Holds.Remove(clip);
            // The last release unloads only data that is loaded and not set to preload.
            if (!clip.preloadAudioData && clip.loadState == AudioDataLoadState.Loaded)
                clip.UnloadAudioData();
        }
    }
}

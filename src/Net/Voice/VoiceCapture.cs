using UI.Pixel;
using UnityEngine;
using Core;

namespace Net.Voice {
    /// <summary>The microphone side: take what Steam has captured, decide whether this tick is
    /// speech, and send what is.
    ///
    /// Takes heard while the gate is closed are kept unsent for a short while; when the sound
    /// crosses the gate, the recent held takes go first, then the sound itself.</summary>
    public sealed class VoiceCapture : MonoBehaviour {
        // Gathered takes are sent every 60 ms, or at once when the mic closes.
        const float Hold = 0.06f;

        // How long 'Open' mic holds its level after the sound falls under the threshold.
        const float GateHang = 0.45f;

        // Drained takes kept unsent while the gate has not decided.
        const int PreTakes = 3;

        // The measuring decode: cheap, and at the rate the meter is judged in.
        const int MeasureRate = 16000;

        readonly byte[] _take = new byte[8192];                                     // one drained take
        /// <summary>
        /// Each take costs 2 length bytes plus its data, so a take only fits if 2 + n is at most
        /// 1100.
        /// </summary>
        readonly byte[] _frames = new byte[1100];                                   // length-prefixed takes waiting to be sent
        readonly byte[] _pcm = new byte[32768];                                     // the throwaway decode for the meter
        readonly byte[][] _pre = new byte[PreTakes][];                              // what the mic heard before the gate said so
        readonly int[] _preCount = new int[PreTakes];
        readonly float[] _preAtTime = new float[PreTakes];
        int _preAt;
        int _count;
        ushort _seq;
        float _since = -1f;
        float _heldAt = -10f;
        float _loudAt = -10f;
        float _lastCaught = -10f;                                                   // unscaled clock, not the game's
        float _openedAt = -1f;

        // The mic has been open for over three seconds and Steam has given nothing.
        public static bool Nothing { get; private set; }
        bool _open;
        bool _everCaught;
        bool _toldNothing;

        // When the voice level or the self-mute was last changed.
        public static float ChangedAt { get; private set; } = -10f;

        // Static state is not wiped when domain reload is off: reset it on entering play.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            ChangedAt = -10f;
            Nothing = false;
        }

        void Awake() {
            // Each held slot is as large as a take, so Keep's copy of n bytes always fits.
            for (int i = 0; i < PreTakes; i++) _pre[i] = new byte[_take.Length];
        }

        void Update() {
            bool live = VoiceNet.CanSpeak && Steam.Ready;

            // Cycle the voice level: talk, shout, whisper.
            if (live && Controls.Down(Control.VoiceLevel)) {
                VoiceNet.Effort =
                    VoiceNet.Effort == Effort.Talk  ? Effort.Shout :
                    VoiceNet.Effort == Effort.Shout ? Effort.Whisper : Effort.Talk;
                ChangedAt = Time.unscaledTime;
            }

            if (VoiceNet.Live && Controls.Down(Control.MuteMic)) {
                VoiceNet.SelfMuted = !VoiceNet.SelfMuted;
                ChangedAt = Time.unscaledTime;
            }

            // The test ends the moment the pause menu closes.
            if (VoiceNet.Testing && !PauseMenu.IsOpen) VoiceNet.Testing = false;
            bool testing = VoiceNet.Testing;

            if (TalkHeld()) _heldAt = Time.unscaledTime;
            // Testing opens the mic regardless of mute or mode. Push-to-talk stays open
            // ReleaseDelay seconds after the key is let go.
            bool gate = testing || (live && !VoiceNet.SelfMuted && (
                VoiceNet.MicMode == VoiceNet.Mic.Open ||                    // no button: the level gate in Take decides
                (VoiceNet.MicMode == VoiceNet.Mic.PushToTalk &&
                 Time.unscaledTime - _heldAt <= VoiceNet.ReleaseDelay)));
            _open = gate;
            Steam.Recording(gate);

            // While testing, takes are played back but never sent, because can is false.
            Take(live && !testing && !VoiceNet.SelfMuted, testing);
        }

        static bool TalkHeld() {
            if (MenuInput.Typing) return false;         // not while typing into a text field
            KeyCode key = Controls.Key(Control.Talk);
            return (key != KeyCode.None && Input.GetKey(key)) ||
                   Pad.Held(Controls.PadKey(Control.Talk));
        }

        void Take(bool can, bool testing) {
            bool caught = false;
            // Push-to-talk uses a zero gate, so every take it lets through counts as loud.
            float gate = VoiceNet.MicMode == VoiceNet.Mic.Open ? VoiceNet.Gate : 0f;
            // At most four takes are drained per frame.
            for (int packet = 0; packet < 4; packet++) {
                int n = Steam.TakeVoice(_take);
                if (n <= 0) break;
                caught = true;
                float level = Measure(n);
                if (testing) VoiceNet.HearSelf(_take, n);
                if (!can) continue;
                if (gate <= 0f || level >= gate) _loudAt = Time.unscaledTime;
                // Once the sound has been under the gate for more than GateHang (0.45 s), takes
                // are held, not sent.
                if (Time.unscaledTime - _loudAt > GateHang) { Keep(n); continue; }

                // Sound at last: the held takes go out ahead of it, then the sound itself.
                // Held takes older than 300 ms are dropped rather than sent late.
                for (int i = 0; i < PreTakes; i++) {
                    // Starting at _preAt, the oldest slot, sends the held takes oldest first.
                    int j = (_preAt + i) % PreTakes;
                    if (_preCount[j] > 0 && Time.unscaledTime - _preAtTime[j] < 0.3f)
                        Gather(_pre[j], _preCount[j]);
                    // A slot is cleared even when it is too old to send, so no held take goes out
                    // twice.
                    _preCount[j] = 0;
                }
                Gather(_take, n);
            }

            bool spoke = Time.unscaledTime - _loudAt <= GateHang;
            VoiceNet.Speaking = (can && spoke || testing) && (caught || _count > 0 ||
                Time.unscaledTime - _lastCaught < 0.25f);         // hold the readout through a short gap between takes
            if (caught) _lastCaught = Time.unscaledTime;

            if (!_open) _openedAt = -1f;
            else if (_openedAt < 0f) _openedAt = Time.unscaledTime;
            if (caught) _everCaught = true;
            else if (_open && !_everCaught && !_toldNothing && Time.unscaledTime - _openedAt > 6f) {
                _toldNothing = true;
                Debug.LogWarning($"Voice: microphone open 6 s and Steam gave nothing (last answer {Steam.LastVoice})");
            }
            // Nothing shows after 3 s of an open mic with no take, while the warning above is
            // logged only once, after 6 s.
            Nothing = _open && !_everCaught && _openedAt >= 0f && Time.unscaledTime - _openedAt > 3f;

            // A flush happens 60 ms after the first gathered take, or at once when the gate
            // closes.
            if (_count > 0 && (Time.unscaledTime - _since >= Hold || !_open)) Flush();
        }

        // Amplitude of this take at MeasureRate: shapes the meter, never touches the wire.
        float Measure(int n) {
            // Halved because each 16-bit sample is two bytes.
            int produced = Steam.OpenVoice(_take, n, _pcm, MeasureRate, out _) / 2;
            if (produced <= 0) return 0f;
            float sum = 0f;
            for (int s = 0; s < produced; s++) {
                // Samples are little-endian signed 16-bit values, low byte first.
                float v = (short)(_pcm[s * 2] | (_pcm[s * 2 + 1] << 8)) / 32768f;
                sum += v * v;
            }
            // The RMS is scaled by 6 and the gain, then clamped: an RMS of 0.05 at gain 1 gives a
            // level of 0.3.
            float level = Mathf.Clamp01(Mathf.Sqrt(sum / produced) * 6f * VoiceNet.MicGain);
            // The meter keeps the loudest take of the frame, and LateUpdate lowers it by 1.5 per
            // second.
            VoiceNet.MicLevel = Mathf.Max(VoiceNet.MicLevel, level);
            return level;
        }

        void Keep(int n) {
            System.Buffer.BlockCopy(_take, 0, _pre[_preAt], 0, n);
            _preCount[_preAt] = n;
            _preAtTime[_preAt] = Time.unscaledTime;
            // The ring wraps after three takes, so the oldest held take is overwritten.
            _preAt = (_preAt + 1) % PreTakes;
        }

        void Gather(byte[] take, int n) {
            if (_count + 2 + n > _frames.Length) Flush();           // full: send what is gathered first
            if (2 + n > _frames.Length) return;                    // a take too large for the buffer is dropped
            // The length prefix is two bytes, low byte first.
            _frames[_count] = (byte)(n & 255);
            _frames[_count + 1] = (byte)(n >> 8);
            System.Buffer.BlockCopy(take, 0, _frames, _count + 2, n);
            _count += 2 + n;
            if (_since < 0f) _since = Time.unscaledTime;
        }

        void Flush() {
            if (_count <= 0) return;
            // The sequence number rises once per packet and wraps past 65535 to 0.
            VoiceNet.Send(VoiceNet.Effort, VoiceNet.MicGain, ++_seq, _frames, _count);
            _count = 0;
            _since = -1f;
        }

        // The meter falls back toward silence between takes.
        void LateUpdate() => VoiceNet.MicLevel = Mathf.MoveTowards(VoiceNet.MicLevel, 0f, Time.unscaledDeltaTime * 1.5f);

        void OnDestroy() {
            // Recording is stopped and the shared readouts are cleared so nothing stays on after
            // this component is gone.
            Steam.Recording(false);
            Nothing = false;
            VoiceNet.Speaking = false;
            VoiceNet.MicLevel = 0f;
        }
    }
}

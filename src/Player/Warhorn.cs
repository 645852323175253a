using System.Collections.Generic;
using Audio;
using Core;
using Net.Bodies;
using UnityEngine;

namespace Player {
/// <summary>
/// A warhorn: a <see cref="MeleeWeapon"/> that is played rather than swung. Hold attack and it sounds
/// the call picked by how far off the mouse or stick points; letting go sounds the call's ending.
/// Calls are sent to the other players through <see cref="LuteNet"/> and are heard by the listening
/// through <see cref="Noise.Make"/>.
/// </summary>
[RequireComponent(typeof(MeleeWeapon))]
public class Warhorn : MonoBehaviour, IHeldUse, IInstrument {
  [Tooltip("The mouse between these, units from the player, any way round: the deepest call nearest, the highest farthest.")]
  public float nearest = 0.6f;
  public float farthest = 3.8f;
  /// <summary>How far out the calls are heard, in game units.</summary>
  [Tooltip("How far it is heard, units.")] [MinAttribute(1)] public float carries = 60f;
  [Range(0f, 2f)] public float volume = 1f;

  /// <summary>The code that stops the call sounding.</summary>
  public const int Stop = 2;
  /// <summary>
  /// The grip the horn is played in; Using needs it, and the special key moves to grip 1.
  /// </summary>
  public const int PlayGrip = 0;

  /// <summary>The calls it can sound, as note numbers, deepest first.</summary>
  public static readonly int[] Calls = { 31, 43, 55, 67 };

  MeleeWeapon _weapon;
  WeaponPickup _pickup;
  AudioSource _sounding;
  float _soundingLoud;
  float _blewAt;
  LuteMarks _marks;

  [Header("Held to play")]
  [Tooltip("Degrees off the aim the hands rest, on their side.")] public float handAngle = 6f;
  [Tooltip("Degrees the horn is turned off the hand line as it is lifted to the lips; it tips up further while it sounds.")] public float bladeAngle = 10f;
  [Tooltip("Degrees more it tips up while blown.")] public float lift = 18f;
  /// <summary>How far out from the shoulder it is held.</summary>
  [Tooltip("How far out from the shoulder it is held.")] [MinAttribute(0)] public float radius = 0.08f;
  /// <summary>Eased 0-1 as it is lifted to the lips.</summary>
  float _up;
  /// <summary>How long the call has been blown.</summary>
  float _blownFor;
  /// <summary>
  /// The call this horn is sounding, blown here or received through Sound; -1 when silent.
  /// </summary>
  int _call = -1;
  /// <summary>The call this player is holding, or -1.</summary>
  int _blowing = -1;
  /// <summary>Sounds let go, each fading on its own schedule.</summary>
  readonly List<(AudioSource source, float loud, float age, float fall)> _letGo = new();

  /// <summary>The grips and where they rest.</summary>
  Transform _mainGrip, _offGrip;
  Vector3 _mainRest, _offRest;

  /// <summary>The horn's clips, loaded once and remembered.</summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics() => Clips.Clear();
  /// <summary>
  /// Clips that fail to load are stored as null, so the load is not tried again.
  /// </summary>
  static readonly Dictionary<string, AudioClip> Clips = new();

  void Awake() {
    _weapon = GetComponent<MeleeWeapon>();
    // With no pickup found, Using treats the horn as always equipped.
    _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
    _mainGrip = _weapon.mainGrip;
    _offGrip = _weapon.offGrip;
    // Rest positions taken once; Move offsets from these and puts them back.
    if (_mainGrip) _mainRest = _mainGrip.localPosition;
    if (_offGrip) _offRest = _offGrip.localPosition;
  }

  /// <summary>Whether a player has it in hand, in the playing grip, drawn and able to blow it.</summary>
  public bool Using => _weapon != null 
    && (_pickup == null || _pickup.IsEquipped) 
    && _weapon.player is PlayerMovement 
    && _weapon.Grip == PlayGrip
    && !_weapon.IsSheathed && !_weapon.Mounted && !_weapon.player.IsDown;

  public float HandAngle => handAngle + _up * 4f;

  public float BladeAngle => bladeAngle + _up * lift + Shake;

  /// <summary>How far out from the shoulder the mouthpiece is held.</summary>
  public float Radius => radius + _up * 0.02f;

  /// <summary>The horn shudders while a call sounds, the deeper calls the more.</summary>
  float Shake {
    get {
      if (_call < 0) return 0f;
      var index = System.Array.IndexOf(Calls, _call);
      // The deepest call shakes most; a note not in Calls gets the deepest scale too.
      var scale = index <= 0 ? 1.2f : index == 1 ? .6f : .25f;
      // At most 1.2 degrees of shudder plus 1.2 of slow sway, 2.4 in all.
      return (Mathf.Sin(Time.time * 37f) * .6f + Mathf.Sin(Time.time * 23f) * .4f) * scale + Mathf.Sin(_blownFor * 2.2f) * 1.2f;
    }
  }

  /// <summary>Whether this note is one of the horn's calls.</summary>
  public static bool Plays(int note) => System.Array.IndexOf(Calls, note) >= 0;

  /// <summary>Whether the code is one this horn answers to: a call, or <see cref="Stop"/>.</summary>
  public bool Takes(int code) => code == Stop || Plays(code);

  public void Sound(int code) {
    if (code == Stop) { Hush(); return; }
    Blow(code);
  }

  void Update() {
    var dt = Time.deltaTime;
    LetGo(dt);
    Move(dt);
    if (Using) _weapon.KeepDrawn();

    // Only the local player, holding it drawn, with no Driver, blows it; otherwise it goes quiet.
    if (!(Using && _weapon.IsDrawn && _weapon.player is PlayerMovement mePlayer) || mePlayer != PlayerMovement.Local || mePlayer.Driver != null) {
      // Gone off with the hands off it mid-call: stopped here, once, not every frame after.
      if (_blowing >= 0 && _weapon != null && _weapon.player is PlayerMovement stopped && stopped == PlayerMovement.Local) Play(Stop);
      _blowing = -1;
      _marks?.Show(false);
      return;
    }

    // The call is stopped before the grip changes, so the others hear it end too.
    if (mePlayer.SpecialKeyPressed && _weapon.GripCount > 1) {
      if (_blowing >= 0) Play(Stop);
      _blowing = -1;
      _marks?.Show(false);
      _weapon.SwitchGrip(1);
      return;
    }
    var octave = Octave(mePlayer, out var way);
    int note = Calls[octave];
    if (!mePlayer.AttackHeld) {
      // _blowing is cleared first, so the stop is sent once per release.
      if (_blowing >= 0) { _blowing = -1; Play(Stop); }
    } else if (note != _blowing) {
      // _blewAt only resets on a fresh call, not on a change of note.
      if (_blowing < 0) _blewAt = Time.time;
      _blowing = note;
      Play(note);
    }
    _marks ??= new LuteMarks(Calls.Length);
    _marks.Show(true);
    // Each mark sits in the middle of its band: with the defaults bands are 0.8 wide, mark 0 at
    // 1.0 and mark 3 at 3.4.
    _marks.Place(mePlayer.transform.position, way, i => Mathf.Lerp(nearest, farthest, (i + .5f) / Calls.Length), octave, _blowing >= 0 ? 0f : Time.time - _blewAt);
  }

  /// <summary>The call picked by how far the mouse is from the player, or how far the stick is pushed.</summary>
  int Octave(PlayerMovement me, out Vector2 way) {
    if (me.StickAim) {
      var look = Pad.Look;
      way = look.sqrMagnitude > .01f ? look.normalized : _weapon.AimDirection;
      // Mapped out and back, this is the stick's push times four, floored: 0.6 gives call 2; full
      // push gives 4, clamped to 3.
      return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(nearest, farthest, Mathf.Lerp(nearest, farthest, Mathf.Clamp01(look.magnitude))) * Calls.Length), 0, Calls.Length - 1);
    }
    var to = me.Cursor - (Vector2)me.transform.position;
    way = to.sqrMagnitude > .0001f ? to.normalized : _weapon.AimDirection;
    // Closer than nearest gives call 0, beyond farthest call 3; with the defaults 2.2 units gives
    // call 2.
    return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(nearest, farthest, to.magnitude) * Calls.Length), 0, Calls.Length - 1);
  }

  /// <summary>A call or a stop: sounded here and sent to the others.</summary>
  void Play(int code) {
    // Heard here at once, not waiting on the network.
    Sound(code);
    LuteNet.Send(code);
  }

  /// <summary>Sounds a call from where the player stands, letting go of the one before.</summary>
  public void Blow(int note) {
    if (!Plays(note) || _weapon == null || _weapon.player == null) return;
    _weapon.KeepDrawn();
    var where = (Vector2)_weapon.player.transform.position;
    // The noise reaches six tenths as far as the sound.
    Noise.Make(where, carries * .6f, NoiseKind.Music, _weapon.player);
    var restart = _call >= 0;
    // A note change fades the old sound more slowly than a fresh call does.
    Release(restart ? .08f : .05f);
    // A fresh call starts its shake from nothing; a change of note keeps it.
    if (!restart) _blownFor = 0f;
    _call = note;
    var loud = volume * AudioMix.Get(MixVolume.Instruments);
    var clip = ClipOf("Warhorn" + note);
    // Even with no clip or at zero volume, the noise is made and _call set, so the horn still
    // lifts.
    if (clip == null || loud <= .0001f) return;
    _sounding = AudioManager.SpawnSound(clip, where, true, carries, loud, false, .9f, 1.1f, 1f, false, true, _weapon.player.transform, 1f, AudioBus.World);
    _soundingLoud = loud;
  }

  /// <summary>Stops the call: its ending clip is sounded and the call itself fades out.</summary>
  public void Hush() {
    if (_call >= 0 && _sounding != null && _weapon != null && _weapon.player != null) {
      var end = ClipOf("Warhorn" + _call + "End");
      var ending = volume * AudioMix.Get(MixVolume.Instruments);
      // The ending stays where it was sounded, not following the player.
      if (end != null && ending > .0001f) AudioManager.SpawnSound(end, _weapon.player.transform.position, true, carries, ending, false, .9f, 1.1f, 1f, false, true, null, 1f, AudioBus.World);
    }
    Release(.05f);
    _call = -1;
  }

  void Release(float fall) {
    // Sources already finished are simply dropped.
    if (_sounding != null && _sounding.isPlaying) _letGo.Add((_sounding, _soundingLoud, 0f, fall));
    _sounding = null;
  }

  /// <summary>A clip from the horn's resources, loaded on first use.</summary>
  static AudioClip ClipOf(string name) {
    if (!Clips.TryGetValue(name, out var clip)) {
      clip = Resources.Load<AudioClip>("World/Warhorn/" + name);
      Clips[name] = clip;
    }
    return clip;
  }

  /// <summary>Fades out the sounds let go, stopping each once it is near silent.</summary>
  void LetGo(float dt) {
    // A call whose sound has ended on its own counts as over.
    if (_sounding != null && !_sounding.isPlaying) { _sounding = null; _call = -1; }
    for (var i = _letGo.Count - 1; i >= 0; i--) {
      var (source, loudAtStop, age, fall) = _letGo[i];
      if (source == null || !source.isPlaying) { _letGo.RemoveAt(i); continue; }
      age += dt;
      // Falls below 0.004 after about 5.5 fall times: 0.28 s at 0.05, 0.44 s at 0.08.
      var amount = Mathf.Exp(-age / fall);
      SoundPlace.Loudness(source, loudAtStop * amount);
      if (amount < .004f) { source.Stop(); _letGo.RemoveAt(i); }
      else _letGo[i] = (source, loudAtStop, age, fall);
    }
  }

  /// <summary>Lifts the horn while a call sounds and lowers it after; the grips follow.</summary>
  void Move(float dt) {
    var high = Using && _call >= 0;
    // Rises quickly and settles slowly, at the same pace whatever the frame rate.
    _up = Mathf.Lerp(_up, high ? 1 : 0, 1f - Mathf.Exp(-dt * (high ? 14f : 4f)));
    _blownFor = high ? _blownFor + dt : 0f;
    if (!Using) {
      if (_mainGrip) _mainGrip.localPosition = _mainRest;
      if (_offGrip) _offGrip.localPosition = _offRest;
      return;
    }
    // At full lift the off hand drops 0.03 and the main hand 0.015.
    if (_offGrip) _offGrip.localPosition = _offRest + new Vector3(0, -0.03f * _up, 0);
    if (_mainGrip) _mainGrip.localPosition = _mainRest + new Vector3(0, -0.015f * _up, 0);
  }

  void OnDisable() {
    _marks?.Show(false);
    Release(.05f);
    foreach (var item in _letGo) if (item.source != null) item.source.Stop();
    _letGo.Clear();
    _call = -1;
    if (_blowing >= 0 && _weapon != null && _weapon.player is PlayerMovement stopped && stopped == PlayerMovement.Local) LuteNet.Send(Stop);
    _blowing = -1;
    _up = 0f;
    if (_mainGrip) _mainGrip.localPosition = _mainRest;
    if (_offGrip) _offGrip.localPosition = _offRest;
  }

  void OnDestroy() => _marks?.Destroy();
}
}

using Audio;
using Player;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

// A set of human sounds and when and from where to play them:
// hurt (`PlayVoice`), death (`Scream`) and joy (`Cheer`).
public class HumanVoice : MonoBehaviour
{
    // The folder under Resources/Voices/<language>/ their spoken lines are recorded in. Empty: Default.
    [Tooltip("The folder under Resources/Voices/<language>/ their spoken lines are recorded in. Empty: Default.")]
    public string voiceSet = "";
    
    // A character's voice is selected when its game starts when playing (in Awake)
    public AudioResource[] voices;  // Collection of hit sounds
    
    // Shouts of joy - a win, a friend's blow landing. One is picked each time; empty, it cheers silently.
    [Tooltip("Shouts of joy - a win, a friend's blow landing. One is picked each time; empty, it cheers silently.")]
    public AudioResource[] cheers;
    
    // The selected voice resource
    private AudioResource _selectedVoice;
    
    // the character whose voice it is - found once on the way up, not once per cry
    private Character _owner;

    // Select a random voice clip
    private void Awake()
    {
        // Picked once per instance, so every cry and scream from this character uses the same
        // voice. With no voices it stays null.
        if (voices != null && voices.Length > 0)
            _selectedVoice = voices[UnityEngine.Random.Range(0, voices.Length)];
    }

    // The character this voice belongs to. Null off a character:
    // the sound still plays, but no one is meant by it.
    private Character Owner => _owner != null ? _owner : _owner = GetComponentInParent<Character>();

    // Play the pain cry
    public void PlayVoice()
    {
        Cry(_selectedVoice);
        // A cry is heard as pain
        Noise.Make(transform.position, 10f, NoiseKind.Pain, Owner);
    }
    
    // Play the scream sound
    public void Scream()
    {
        // The same voice as the pain cry, pitched up by 1.15 to 1.45 and heard farther away (28
        // rather than the default 20).
        Cry(_selectedVoice, 1f, UnityEngine.Random.Range(1.15f, 1.45f), 28f);
        Noise.Make(transform.position, 14f, NoiseKind.Scream, Owner);
    }

    // A cry, spoken by the character's own voice when it has one and a clip resolves,
    // otherwise a sound spawned in the world on the voice bus.
    private void Cry(AudioResource sound, float volume = 1f, float pitch = 1f, float range = 20f)
    {
        // When spoken, the clip's own volume and pitch multiply the caller's: a cheer at 0.8 on a
        // clip at 1.2 plays at 0.96.
        var clip = AudioManager.Resolve(sound, out var soundVolume, out var soundPitch);
        if (clip != null && Owner != null)
            Voices.Say(Owner, clip, volume * soundVolume, range, pitch * soundPitch, false);
        else
            AudioManager.SpawnSound(sound, transform.position, true, 15f, volume, false, 0.9f, 1.1f, pitch, false, true, null, 1f, AudioBus.Voice, false, false);
    }

    // A shout of joy, with a random cheer at a random volume and pitch.
    public void Cheer()
    {
        // A null or empty list gives no sound at all.
        if (cheers is not { Length: > 0 }) return;

        var sound = cheers[Random.Range(0, cheers.Length)];
        // an empty entry stays silent
        if (sound != null)
            Cry(sound, Random.Range(0.7f, 1f), Random.Range(0.92f, 1.12f), 24f);
    }
}

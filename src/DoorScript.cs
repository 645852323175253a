/*
 * Plays a sound when a Player-tagged collider enters this 2D trigger: the locked clip while
 * isLocked is set, otherwise the door clip.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;
using Audio;

public class DoorScript : MonoBehaviour
{
    public bool isLocked = false;

    public AudioResource doorSound;
    public AudioResource doorLocked;

    private void OnTriggerEnter2D(Collider2D other){
        if (!other.CompareTag("Player")){return;} // not player

        AudioManager.SpawnSound2D(isLocked ? doorLocked : doorSound);
    }
}

namespace Player {
using UnityEngine;

  /// <summary>Everything that begins on a player body's death: the body stops, once, and the mode is
  /// told (<see cref="Modes.ModeFlow.PlayerDied"/>).</summary>
  public class PlayerDeath : MonoBehaviour {
    [Tooltip("Seconds between dying and the level restarting, so the death reads before the cut.")] public float restartDelay = 2f;
    [Tooltip("Stops the body taking input the moment it dies.")] public bool freezeOnDeath = true;

    bool _restarting;
    Damagable _health;

    /// <summary>
    /// The search also looks in inactive children, so a health component that starts disabled still
    /// reports the death.
    /// </summary>
    void Awake() { _health = GetComponentInChildren<Damagable>(true); if (_health != null) _health.onDied.AddListener(OnDied); }

    public void OnDied() {
      // A second onDied call does nothing, so the mode hears about a death only once.
      if (_restarting) return;
      _restarting = true;
      // Only the Character component is disabled; everything else on the body keeps running.
      if (freezeOnDeath && TryGetComponent(out Character c)) c.enabled = false;
      // What follows is the mode's to decide; who did it is handed along for the brawler's rule.
      Modes.ModeFlow.PlayerDied(GetComponent<PlayerMovement>(), _health != null ? _health.LastAttacker : null);
    }
  }
}

using UnityEngine;

namespace Environment {
  // Lays the logs of a destroyed barrier where it stood, then goes.
  public class BarLogDrop : MonoBehaviour {
    void Start() {
      // Online the server lays them; only offline does this.
      if (!Net.Authority.Online) BarLogs.Lay((Vector2)transform.position, false);
      // It goes whether or not it laid anything.
      Destroy(gameObject);
    }
  }
}

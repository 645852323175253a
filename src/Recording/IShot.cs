using UnityEngine;

namespace Recording
{
  /// <summary>
  /// A scripted shot, loaded from the plug-in a record job names: set up once the world is built, begun
  /// when the frames start, ticked each frame, told each frame taken, and ended with the job. It may steer
  /// the camera's aim and size.
  /// </summary>
  public interface IShot
  {
    void Setup();
    void Begin();
    void Tick();
    void Frame(int n);
    void End();

    /// <summary> Where the camera looks this frame, if the shot says. </summary>
    bool Aim(out Vector2 at);

    /// <summary> The camera's size this frame, if the shot says. </summary>
    bool Size(out float size);
  }
}

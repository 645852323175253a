using System;
using Newtonsoft.Json.Linq;
using Saving;

namespace Storage
{
  /// <summary>The registry as a save section, so the scene's saver captures and restores it with
  /// the rest of the scene's sections. Restored in phase 0.</summary>
  public sealed class ContainersSection : IStoreSection
  {
    public const string SectionKey = "containers";

    readonly ContainerRegistry _registry;

    /// <param name="registry">The registry to fill and read; the shared one, or one each of the tests'.</param>
    public ContainersSection(ContainerRegistry registry)
    {
      _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public string Key { get { return SectionKey; } }

    /// <summary>Every model's contents - including one not registered yet, whose contents the
    /// restore left waiting, so saving again does not drop them.</summary>
    public JToken Capture() { return _registry.Snapshot(); }

    public void Restore(JToken data, int phase)
    {
      // Every phase but 0 is ignored, so one load restores the registry only once.
      if (phase != 0) return;

      _registry.Restore(data);
      // Raised even when the data was not an object and only the waiting contents were cleared.
      Restored?.Invoke();
    }

    /// <summary>Called after the registry has been restored.</summary>
    public Action Restored;
  }
}

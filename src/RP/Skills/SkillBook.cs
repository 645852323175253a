/*
 * Holds one skill sheet per actor id, made on first request, and turns the whole set to and from a
 * JSON object keyed by the ids written as decimal strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Skills
{
    // Skill sheets per actor id, saved and restored as one JSON object keyed by that id.
    public sealed class SkillBook
    {
        public static SkillBook Process;

        public ActorSkills Of(ulong actor)
        {
            // Creates a sheet for an unknown id, so Has is the way to test without adding one.
            if (!_actors.TryGetValue(actor, out var s)) _actors[actor] = s = new ActorSkills();
            return s;
        }

        public bool Has(ulong actor) => _actors.ContainsKey(actor);

        public void Forget(ulong actor) => _actors.Remove(actor);

        public JObject Snapshot()
        {
            var o = new JObject();
            foreach (var kv in _actors) o[kv.Key.ToString()] = kv.Value.Snapshot();
            return o;
        }

        public void Restore(JObject o)
        {
            // Replaces rather than merges; property names that do not parse as a ulong are
            // skipped.
            _actors.Clear();
            if (o == null) return;
            foreach (var p in o.Properties())
                if (ulong.TryParse(p.Name, out var id)) Of(id).Restore(p.Value);
        }

        readonly Dictionary<ulong, ActorSkills> _actors = new Dictionary<ulong, ActorSkills>();
    }
}

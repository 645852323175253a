// Stand-in for Unity's AudioMixer, its groups and snapshots: they hold the routing and the values the game sets; nothing is mixed.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Groups in a tree under "Master", snapshots (the first, "Snapshot", is current to begin with)
    /// and exposed parameters. A value set with SetFloat stands until ClearFloat, which hands the
    /// parameter back to the snapshots; a snapshot transition blends their values over its time
    /// (game time). A mixer that declares no parameters takes any name it is given.
    /// </summary>
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();
        private readonly List<AudioMixerSnapshot> _snapshots = new List<AudioMixerSnapshot>();
        private readonly Dictionary<string, float> _exposed = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _set = new Dictionary<string, float>(StringComparer.Ordinal);
        private Dictionary<string, float> _from = new Dictionary<string, float>(StringComparer.Ordinal);
        private Dictionary<string, float> _to = new Dictionary<string, float>(StringComparer.Ordinal);
        private double _transitionStart;
        private float _transitionTime;

        private AudioMixer()
            : this("Mixer")
        {
        }

        internal AudioMixer(string name)
        {
            this.name = name;
            AddGroup("Master", null);
            AddSnapshot("Snapshot");
        }

        // ---------------------------------------------------------------- building (for the asset loader)

        internal AudioMixerGroup AddGroup(string name, AudioMixerGroup parent)
        {
            var group = new AudioMixerGroup(this, name, parent ?? (_groups.Count > 0 ? _groups[0] : null));
            _groups.Add(group);
            return group;
        }

        internal AudioMixerSnapshot AddSnapshot(string name)
        {
            var snapshot = new AudioMixerSnapshot(this, name);
            _snapshots.Add(snapshot);
            return snapshot;
        }

        /// <summary>Declares an exposed parameter and the value the snapshots give it unless they say otherwise.</summary>
        internal void Expose(string parameter, float value)
        {
            _exposed[parameter] = value;
        }

        /// <summary>
        /// A mixer asset (.mixer) as JSON: "groups" names each group's parent (parents first),
        /// "exposed" each parameter's value, "snapshots" each snapshot's own values. Null for any other file.
        /// </summary>
        internal static Object Read(string file)
        {
            if (!file.EndsWith(".mixer", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            using (System.Text.Json.JsonDocument document = SerialReader.Parse(System.IO.File.ReadAllText(file)))
            {
                System.Text.Json.JsonElement root = document.RootElement;
                var mixer = new AudioMixer(System.IO.Path.GetFileNameWithoutExtension(file));
                var groups = new Dictionary<string, AudioMixerGroup> { { "Master", mixer._groups[0] } };
                foreach (System.Text.Json.JsonProperty group in root.GetProperty("groups").EnumerateObject())
                {
                    groups[group.Name] = mixer.AddGroup(group.Name, groups[group.Value.GetString()]);
                }
                foreach (System.Text.Json.JsonProperty parameter in root.GetProperty("exposed").EnumerateObject())
                {
                    mixer.Expose(parameter.Name, parameter.Value.GetSingle());
                }
                foreach (System.Text.Json.JsonProperty snapshot in root.GetProperty("snapshots").EnumerateObject())
                {
                    AudioMixerSnapshot made = mixer.AddSnapshot(snapshot.Name);
                    foreach (System.Text.Json.JsonProperty value in snapshot.Value.EnumerateObject())
                    {
                        made.Set(value.Name, value.Value.GetSingle());
                    }
                }
                return mixer;
            }
        }

        // ---------------------------------------------------------------- the game's side

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup group in _groups)
            {
                if (string.IsNullOrEmpty(subPath) || group.Path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found.Add(group);
                }
            }
            return found.ToArray();
        }

        public AudioMixerSnapshot FindSnapshot(string name)
        {
            foreach (AudioMixerSnapshot snapshot in _snapshots)
            {
                if (string.Equals(snapshot.name, name, StringComparison.Ordinal))
                {
                    return snapshot;
                }
            }
            return null;
        }

        public bool SetFloat(string name, float value)
        {
            if (!Knows(name))
            {
                return false;
            }
            _set[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (_set.TryGetValue(name, out value))
            {
                return true;
            }
            if (!_exposed.ContainsKey(name))
            {
                value = 0f;
                return false;
            }
            value = SnapshotValue(name);
            return true;
        }

        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
        {
            if (snapshots == null || weights == null || snapshots.Length != weights.Length)
            {
                throw new ArgumentException("Snapshots and weights must be arrays of the same length.");
            }
            float total = 0f;
            foreach (float weight in weights)
            {
                total += Math.Max(0f, weight);
            }
            var blend = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string parameter in _exposed.Keys)
            {
                float sum = 0f;
                for (int i = 0; i < snapshots.Length; i++)
                {
                    float weight = total > 0f ? Math.Max(0f, weights[i]) / total : 1f / snapshots.Length;
                    sum += weight * (snapshots[i] is null ? _exposed[parameter] : snapshots[i].ValueOf(parameter, _exposed[parameter]));
                }
                blend[parameter] = sum;
            }
            Transition(blend, timeToReach);
        }

        internal void Transition(Dictionary<string, float> target, float timeToReach)
        {
            var now = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string parameter in _exposed.Keys)
            {
                now[parameter] = SnapshotValue(parameter);
            }
            _from = now;
            _to = target;
            _transitionStart = Time.timeAsDouble;
            _transitionTime = Math.Max(0f, timeToReach);
        }

        private bool Knows(string name)
        {
            return name != null && (_exposed.Count == 0 || _exposed.ContainsKey(name));
        }

        /// <summary>Where the snapshots have the parameter now, part way through a transition or at its end.</summary>
        private float SnapshotValue(string name)
        {
            float fallback = _exposed.TryGetValue(name, out float exposed) ? exposed : 0f;
            float to = _to.TryGetValue(name, out float target) ? target : fallback;
            if (_transitionTime <= 0f)
            {
                return to;
            }
            float from = _from.TryGetValue(name, out float start) ? start : fallback;
            float t = Mathf.Clamp01((float)((Time.timeAsDouble - _transitionStart) / _transitionTime));
            return Mathf.Lerp(from, to, t);
        }
    }

    public class AudioMixerGroup : Object
    {
        private readonly AudioMixerGroup _parent;

        private AudioMixerGroup()
        {
        }

        internal AudioMixerGroup(AudioMixer mixer, string name, AudioMixerGroup parent)
        {
            audioMixer = mixer;
            _parent = parent;
            this.name = name;
        }

        public AudioMixer audioMixer { get; private set; }

        /// <summary>The names from Master down to this group, joined by slashes.</summary>
        internal string Path
        {
            get { return _parent is null ? name : _parent.Path + "/" + name; }
        }
    }

    public class AudioMixerSnapshot : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>(StringComparer.Ordinal);

        private AudioMixerSnapshot()
        {
        }

        internal AudioMixerSnapshot(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
        }

        public AudioMixer audioMixer { get; private set; }

        /// <summary>Gives an exposed parameter this snapshot's own value (for the asset loader).</summary>
        internal void Set(string parameter, float value)
        {
            _values[parameter] = value;
        }

        internal float ValueOf(string parameter, float fallback)
        {
            return _values.TryGetValue(parameter, out float value) ? value : fallback;
        }

        public void TransitionTo(float timeToReach)
        {
            if (audioMixer is null)
            {
                return;
            }
            audioMixer.TransitionToSnapshots(new[] { this }, new[] { 1f }, timeToReach);
        }
    }
}

/*
 * Instant story actions that act on scene objects: birds, flies, activation, destruction, blood
 * bursts and spawning. Each Do skips missing targets and does its work in one call. SetActive and
 * Destroy call SaveWorld.Switch before changing each object, and Spawn passes each new instance to
 * SaveWorld.Spawned. Describe gives the editor a label, and most actions draw a gizmo line from
 * the event to each target.
 */
using System;
using Environment;
using UnityEngine;
using Player;
using Saving;

namespace Story
{
    [Serializable]
    [StoryMenu("World/Scare Birds")]
    public class ScareBirdsAction : InstantAction
    {
        public BirdFlock flock;

        protected override void Do(StoryContext ctx) { if (flock != null) flock.Frighten(); }

        public override string Describe() => "scare " + (flock != null ? flock.name : "(no flock)");

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = new Color(0.3f, 0.3f, 0.35f);
            StoryTargets.GizmoLine(owner, flock);
        }
    }

    [Serializable]
    [StoryMenu("World/Call Birds")]
    public class CallBirdsAction : InstantAction
    {
        public BirdFlock flock;

        protected override void Do(StoryContext ctx) { if (flock != null) flock.Call(); }

        public override string Describe() => "call " + (flock != null ? flock.name : "(no flock)") + " in";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = new Color(0.3f, 0.3f, 0.35f);
            StoryTargets.GizmoLine(owner, flock);
        }
    }

    [Serializable]
    [StoryMenu("World/Flies On Or Off")]
    public class FliesAction : InstantAction
    {
        public FlySwarm swarm;
        [Tooltip("On: the flies are there. Off: they are gone.")]
        public bool on = true;

        /// <summary>
        /// off is the inverse of on, so on=true clears it.
        /// </summary>
        protected override void Do(StoryContext ctx) { if (swarm != null) swarm.off = !on; }

        public override string Describe() => "flies " + (on ? "on" : "off")
            + " at " + (swarm != null ? swarm.name : "(no swarm)");

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = new Color(0.3f, 0.3f, 0.3f);
            StoryTargets.GizmoLine(owner, swarm);
        }
    }

    [Serializable]
    [StoryMenu("World/Set Active")]
    public class SetActiveAction : InstantAction
    {
        public enum Mode { On, Off, Toggle }

        public Mode mode;
        public GameObject[] objects = new GameObject[0];

        protected override void Do(StoryContext ctx)
        {
            foreach (GameObject go in objects)
            {
                if (go == null) continue;
                // Toggle flips activeSelf, the object's own flag, regardless of whether its
                // parents are active.
                bool on = mode == Mode.Toggle ? !go.activeSelf : mode == Mode.On;
                // Called before SetActive, while the object still holds its previous state.
                SaveWorld.Switch(go);
                go.SetActive(on);
            }
        }

        public override string Describe() => string.Format("{0}: {1}", StoryTargets.Names(objects), mode);
        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.grey;
            foreach (var go in objects) StoryTargets.GizmoLine(owner, go);
        }
    }

    [Serializable]
    [StoryMenu("World/Destroy")]
    public class DestroyAction : InstantAction
    {
        public GameObject[] objects = new GameObject[0];

        protected override void Do(StoryContext ctx)
        {
            foreach (GameObject go in objects)
            {
                if (go == null) continue;
                // Called before Destroy; Unity removes the object at the end of the frame.
                SaveWorld.Switch(go);
                UnityEngine.Object.Destroy(go);
            }
        }

        public override string Describe() => "Destroy " + StoryTargets.Names(objects);
    }

    [Serializable]
    [StoryMenu("World/Blood Burst")]
    public class BloodBurstAction : InstantAction
    {
        public BloodBurst[] bursts = new BloodBurst[0];

        protected override void Do(StoryContext ctx)
        {
            foreach (BloodBurst b in bursts) if (b != null) b.Play();
        }

        public override string Describe() => "Blood burst " + StoryTargets.Names(bursts);
        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = new Color(0.7f, 0.05f, 0.05f, 0.6f);
            foreach (var b in bursts) StoryTargets.GizmoLine(owner, b);
        }
    }

    [Serializable]
    [StoryMenu("World/Spawn")]
    public class SpawnAction : InstantAction
    {
        public GameObject prefab;
        [Min(1)] public int count = 1;
        [Tooltip("Scatter when spawning more than one, so they do not stack.")]
        [Min(0f)] public float spread = 0.5f;
        [Tooltip("Where it appears, turned the same way.")]
        public Transform at;

        protected override void Do(StoryContext ctx)
        {
            if (prefab == null) return;
            // Without at, the object spawns at the event's own position with no rotation.
            Vector3 origin = at != null ? at.position : ctx.Event.transform.position;
            Quaternion rot = at != null ? at.rotation : Quaternion.identity;
            for (int i = 0; i < count; i++)
            {
                // Scatters only when count > 1, to a random point within spread of the origin in
                // the XY plane. For example, spread 0.5 keeps each copy within 0.5 units.
                Vector3 offset = count > 1 ? (Vector3)(UnityEngine.Random.insideUnitCircle * spread) : Vector3.zero;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, origin + offset, rot);
                // Each copy is passed to SaveWorld together with the prefab it came from.
                SaveWorld.Spawned(spawned, prefab);
            }
        }

        public override string Describe() => "Spawn " + (count > 1 ? count + "x " : "")
            + (prefab != null ? prefab.name : "(nothing)");

        // The spawn point, drawn as wide as the spread.
        public override void DrawGizmos(Vector3 owner)
        {
            if (at == null) return;
            Gizmos.color = Color.magenta;
            // The radius is at least 0.2, so a zero spread is still visible.
            Gizmos.DrawWireSphere(at.position, Mathf.Max(0.2f, spread));
        }
    }
}

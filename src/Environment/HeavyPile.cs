using System.Collections.Generic;
using Interaction;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A heap that a heavy load is taken up from. It settles itself onto the
    /// nearest wall walk or floor in reach, and its drawing is raised to the
    /// height of that floor.
    /// </summary>
    [ExecuteAlways]
    public class HeavyPile : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Holds every enabled pile; OnEnable skips one already listed.
        /// </summary>
        public static readonly List<HeavyPile> All = new List<HeavyPile>();
        [Tooltip("What is taken up from it.")]
        public Player.Heavy heavy;
        [Tooltip("The heap as drawn - raised by itself to the floor it stands on.")]
        public Transform look;
        private const float Reach = 2.5f;

        /// <summary>
        /// The top of the floor under the pile, refreshed by LateUpdate.
        /// </summary>
        public float Raised => _raised;

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable() => All.Remove(this);
        private float _raised;   // the floor's top under the pile, refreshed each look

        public bool Interactable
        {
            // Derived each time, so the setter ignores what it is given.
            get => heavy != null && isActiveAndEnabled;
            set { }
        }

        public string InteractionText => heavy != null ? heavy.takeText : null;

        // Just above the heap, at the height of the floor it stands on.
        public Vector3? PromptAt =>
            transform.position + Vector3.up * (_raised + 0.45f);

        /// <summary>
        /// With ExecuteAlways this also runs in the editor, where it previews the settling.
        /// </summary>
        private void LateUpdate()
        {
            // Only when moved, or once a second.
            if (!transform.hasChanged && Time.realtimeSinceStartup - _lookedAt < 1f)
                return;
            // Cleared before the pile moves itself, then cleared again so its own snap does not
            // count as a move next frame.
            transform.hasChanged = false;
            _lookedAt = Time.realtimeSinceStartup;

            var pos = (Vector2)transform.position;
            var at = Placed(pos, out _raised);
            // The transform is moved only in play mode. In the editor the drawing is offset
            // instead, and the placed position is left alone.
            if (Application.isPlaying && (pos - at).sqrMagnitude > 1e-6f)
            {
                transform.position = new Vector3(at.x, at.y, transform.position.z);
                transform.hasChanged = false;
            }
            var local = Application.isPlaying
                ? Vector2.zero
                : (Vector2)transform.InverseTransformVector(at - (Vector2)transform.position);
            if (look != null)
                look.localPosition = new Vector3(local.x, local.y + _raised, look.localPosition.z);
        }

        // Where a pile belongs: the nearest wall walk or floor line in reach,
        // else the floor under it.
        private static Vector2 Placed(Vector2 at, out float raised)
        {
            // Nothing farther than 2.5 counts. Walls go first, and a floor replaces a wall only
            // when strictly closer.
            float near = Reach;
            var spot = at;
            // -1 means no floor was found, and FloorUnder gives the height instead.
            raised = -1f;
            foreach (var wall in CastleWall.All)
                if (wall != null && wall.WalkNear(at, near, out var s, out var h, out var d))
                {
                    near = d;
                    spot = s;
                    raised = h;
                }
            // Floors with an area, floors that claim no ground, lines under two points, and floors
            // inside a wall are skipped.
            foreach (var plat in Platform.All)
                if (plat != null && !plat.HasArea && plat.claimsGround && plat.line.Count >= 2
                    && plat.GetComponentInParent<CastleWall>() == null
                    && Strip(plat, at, out var s, out var d) && d < near)
                {
                    near = d;
                    spot = s;
                    raised = plat.height;
                }
            if (raised < 0f)
                raised = FloorUnder(at);
            return spot;
        }

        // The closest point on a floor's line, measured from the spot and
        // from the spot lowered by the floor's height, pushed out to the
        // edge of the strip on that side.
        private static bool Strip(Platform floor, Vector2 at,
            out Vector2 spot, out float away)
        {
            spot = at;
            away = float.MaxValue;
            var over = at;
            var down = at;
            var across = Vector2.right;
            // Measures from the spot and from the spot lowered by the floor's height, keeping the
            // nearer result.
            for (int pass = 0; pass < 2; pass++)
            {
                var bottom = pass == 0 ? at : at - Vector2.up * floor.height;
                for (int i = 0; i + 1 < floor.line.Count; i++)
                {
                    var a = floor.line[i];
                    var b = floor.line[i + 1] - a;
                    var t = b.sqrMagnitude > 1e-8f
                        ? Mathf.Clamp01(Vector2.Dot(bottom - a, b) / b.sqrMagnitude)
                        : 0f;
                    var d = Vector2.Distance(bottom, a + b * t);
                    // Zero-length segments never count.
                    if (d < away && b.sqrMagnitude > 1e-8f)
                    {
                        away = d;
                        over = a + b * t;
                        down = bottom;
                        across = b.normalized;
                    }
                }
            }
            if (away == float.MaxValue)
                return false;
            var up = new Vector2(-across.y, across.x);
            // A point on the line goes to the up side.
            var side = Mathf.Sign(Vector2.Dot(down - over, up) + 1e-5f);
            // Set in from the line by half the width less 0.15: a width of 2 gives 0.85, and 0.3
            // or less stays on the line.
            spot = over + up * (side * Mathf.Max(0f, floor.width * 0.5f - 0.15f));
            return true;
        }

        private static float FloorUnder(Vector2 at)
        {
            // Checks a floor first, then a wall walk, then cliffs, and otherwise 0.
            var plat = Platform.At(at);
            if (plat != null)
                return plat.height;
            foreach (var wall in CastleWall.All)
                if (wall != null && wall.WalkAt(at, out var h))
                    return h;
            if (Cliff.All.Count <= 0)
                return 0f;
            return Cliff.HeightAt(at);
        }

        private bool Usable(Player.Character who)
        {
            // Taking needs a Carrying component and a character who is alive, standing and on
            // foot.
            if (heavy == null || who == null || !who.IsAlive || who.IsDown || who.Mounted || who.Carrying == null)
                return false;
            if (who.Carrying.Load == heavy)
                return false;
            if (Levels.StepsOf(who) != null)
                return false;
            // The character must stand within 0.5 of the floor the pile sits on.
            if (Mathf.Abs(who.standingHeight - _raised) >= 0.5f)
                return false;
            return true;
        }

        public void OnInteractionBegin() {}
        public void OnInteractionEnd() {}

        public void OnInteracted()
        {
            // Usable also turns away a null body.
            Interact(Net.Roster.Local?.Body, -1);
        }

        public bool CanInteract(Player.Character actor) => Usable(actor);

        public void Interact(Player.Character actor, int option)
        {
            if (!Usable(actor))
                return;

            actor.Carrying.Take(heavy);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.7f, 0.7f, 0.65f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, 0.25f);
        }

        private float _lookedAt = -100f;
    }
}

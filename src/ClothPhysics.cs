using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D.Animation;

/// <summary>What it does: springs a sprite-skin's hair/cloth bones so they trail behind the head
/// when the head rotates and settle back toward their rest shape when still. Two more effects:
/// bones STRETCH and SQUASH with how hard they are swinging, and a bone FURTHER from the head swings
/// more than the one closest, so a strand trails instead of hanging in lockstep.
///
/// How it works: keeps per-bone spring state and, each LateUpdate, reads the HEAD's rotation (the
/// parent bone - at LateUpdate the animator has already written this frame's pose into the
/// transforms, so we react to the real motion rather than to a one-frame lag). Inertia makes the
/// bone lag the head's turn by that fraction; gravity, the bone's own velocity and wind add on top;
/// a spring holds it on the rest shape. Every bone's angle is clamped to +-MaxBend from its rest
/// angle so hair cannot wrap itself inside out. Bones are sorted by depth first so a child always
/// reads its parent's already-updated rotation.
///
/// Stretch is driven by SPEED: a bone at rest has no velocity and so stays its true length; flick
/// the head and the fastest bones swing up to StretchAmount longer and thinner, settling back as
/// they do. It needs no knowledge of which way we are facing: it only ever responds to movement.
/// Each bone is scaled RELATIVE to its parent - the parent's change divides back out - so every
/// bone ends up at its own stretch in world space rather than inheriting the parent's.
///
/// Sits late in the order (120) so the pose is written before this reads the head's rotation.</summary>
[RequireComponent(typeof(SpriteSkin))]
[DefaultExecutionOrder(120)]
public class ClothPhysics : MonoBehaviour
{
    [Header("Spring Settings")]
    [Tooltip("HOW FAST the hair moves, not how far. Higher snaps back quickly, lower feels like syrup. Does not change how far it swings - that is Flow.")]
    public float SpringStiffness = 30f;
    [Tooltip("How quickly the swinging dies down. 1 stops dead with no overshoot, low values keep swinging past and back for a while. Under about 0.15 it never really settles.")]
    public float SpringDampen = 0.25f;
    [Tooltip("Stiffness multiplier at the tip of a strand. Under 1 the ends swing more than the roots, which is what makes it read as hair and not as a rod.")]
    public float TipLooseness = 0.55f;
    [Tooltip("Damping multiplier at the tip. Under 1 the ends carry on wobbling after the roots have settled.")]
    public float TipDamping = 0.5f;

    [Header("Shape Settings")]
    [Tooltip("HOW FAR the hair swings - the exaggeration knob. Degrees of bend per unit of pull, where the pull is your movement, wind and gravity added up. Raise this for flowing hair, drop it for hair that barely reacts.")]
    public float Flow = 6f;
    [Tooltip("Extra hold on the rest shape, on top of Flow. Higher keeps its styled shape and droops less; lower hangs loose. Set this per strand - long hair wants less.")]
    public float ShapeStiffness = 1f;
    [Tooltip("The hard stop: how far a bone may ever get from its rest angle, in degrees. Keeps a strand from folding back through itself. Raise it if the hair looks like it is hitting an invisible wall.")]
    public float MaxBend = 85f;
    [Tooltip("How far a bone is left behind when the head turns, as a fraction of the turn. This is the trailing / follow-through. 0 turns rigidly with the head, 1 barely follows at all. Note gravity does nothing for hair that already hangs straight down, so this and Wind Drag are what actually move it.")]
    [Range(0f, 1f)] public float Inertia = 0.55f;

    [Header("Stretch Settings")]
    [Tooltip("How much a bone lengthens when whipping, as a fraction. 0.4 = up to 40% longer. Set to 0 for rotation only, with no squash and stretch.")]
    public float StretchAmount = 0.45f;
    [Tooltip("The turn rate that counts as a full whip, in degrees per second. Lower makes the stretch kick in on gentler movement.")]
    public float StretchSpeed = 260f;
    [Tooltip("How much the hair thins while stretched. 0 stretches without thinning, 1 thins enough to roughly keep its area.")]
    [Range(0f, 1f)] public float Squash = 0.6f;
    [Tooltip("How quickly the stretch follows the whip. Lower lags behind and smears, higher snaps with the motion.")]
    public float StretchSmoothing = 16f;

    [Header("Environment Settings")]
    [Tooltip("How hard the air pushes on the hair as it moves through it. This is what makes the hair stream behind you when you run, and the main thing that moves it at all. Higher also damps its own swinging a little.")]
    public float WindDrag = 4f;
    [Tooltip("Steady wind pushing the hair, in world space. Leave at zero for no wind.")]
    public Vector2 WindDirection = Vector2.zero;
    [Tooltip("How much the weather's wind pushes it, on top of Wind Direction. 0 = the weather leaves it alone.")]
    public float WeatherInfluence = 1f;
    [Tooltip("How much the wind gusts up and down around Wind Direction. Does nothing while Wind Direction is zero.")]
    public float WindTurbulence = 1f;
    [Tooltip("Multiplier on the world's gravity for this hair. Note it does nothing to a strand already hanging straight down - gravity only bends hair that sticks out sideways.")]
    public float GravityScale = 1f;

    /// <summary>Global wind set by weather; every strand picks it up, scaled by its own
    /// WeatherInfluence.</summary>
    public static Vector2 WeatherWind;

    SpriteSkin skin;
    Player.Character _owner;
    Player.Wetness _wet;
    bool _lookedForOwner;
    Node[] nodes;
    int[] order;
    float noiseSeed;

    class Node
    {
        public Transform transform;
        public Vector3 restScale;
        public float restLocal;
        public float angle;
        public float velocity;
        public Vector2 lastPosition;
        public float lastWorldAngle;
        public int parent = -1;
        public float stiffMul = 1f;
        public float dampMul = 1f;
        /// <summary>How long the bone is right now as a multiplier - 1 at rest, more when whipping.</summary>
        public float stretch = 1f;
    }

    void Awake()
    {
        skin = GetComponent<SpriteSkin>();
        // Each strand gets its own point on the noise, so separate strands do not gust in unison.
        noiseSeed = UnityEngine.Random.value * 100f;

        Transform[] bones = skin.boneTransforms;
        int n = bones == null ? 0 : bones.Length;
        nodes = new Node[n];

        var lookup = new Dictionary<Transform, int>();
        for (int i = 0; i < n; i++)
        {
            // Null entries stay out of the lookup, so they can never be found as a parent.
            if (bones[i] != null) lookup[bones[i]] = i;
        }

        int[] depth = new int[n];
        for (int i = 0; i < n; i++)
        {
            Transform t = bones[i];
            nodes[i] = new Node
            {
                transform = t,
                parent = ParentOf(t, lookup),
                restScale = t != null ? t.localScale : Vector3.one,
                restLocal = t != null ? t.localEulerAngles.z : 0f,
                lastPosition = t != null ? (Vector2)t.position : Vector2.zero,
                lastWorldAngle = t != null ? t.eulerAngles.z : 0f
            };
            nodes[i].angle = nodes[i].restLocal;
        }

        // Depth from the root: used to order the update so each bone folds in the swing its parent
        // already made this frame, and to loosen bones toward the tip.
        int maxDepth = 0;
        for (int i = 0; i < n; i++)
        {
            int d = 0;
            int p = nodes[i].parent;
            // The walk is capped at n+1 steps, so a loop in the parent indices cannot hang Awake.
            while (p >= 0 && d <= n)
            {
                d++;
                p = nodes[p].parent;
            }
            depth[i] = d;
            maxDepth = Mathf.Max(maxDepth, d);
        }

        // The tip must be able to swing MORE than the root: with the same stiffness and damping
        // everything moves as one rigid block. Interpolate from the inspector value at the root to the tip.
        for (int i = 0; i < n; i++)
        {
            // The first bone under a root gets 0 and the deepest gets 1; roots clamp to 0. With
            // maxDepth 3, a depth-2 bone gets 0.5, so stiffMul = lerp(1, 0.55, 0.5) = 0.775.
            float t = maxDepth > 1 ? Mathf.Clamp01((float)(depth[i] - 1) / (maxDepth - 1)) : 0f;
            nodes[i].stiffMul = Mathf.Lerp(1f, TipLooseness, t);
            nodes[i].dampMul = Mathf.Lerp(1f, TipDamping, t);
        }

        // Root first, so every bone's parent has already been updated this frame.
        order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        Array.Sort(order, (a, b) => depth[a].CompareTo(depth[b]));
    }

    static int ParentOf(Transform t, Dictionary<Transform, int> lookup)
    {
        // This skips transforms that are not bones and returns the nearest ancestor that is one.
        Transform p = t == null ? null : t.parent;
        while (p != null)
        {
            if (lookup.TryGetValue(p, out int i)) return i;
            p = p.parent;
        }
        return -1;
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // A zero delta, as when paused, would divide by zero in the velocity below.
        if (dt <= 0f || nodes == null || nodes.Length == 0) return;

        Vector2 wind = Wind();
        float grow = Core.Smooth.Factor(StretchSmoothing, dt);

        // The owner is looked up once, on the first frame. If none is found, it stays null from
        // then on.
        if (!_lookedForOwner)
        {
            _lookedForOwner = true;
            _owner = GetComponentInParent<Player.Character>();
            _wet = _owner != null ? _owner.GetComponent<Player.Wetness>() : null;
        }

        bool inWater = Environment.WaterArea.Waterline(_owner, out float surface);
        Vector2 flow = inWater ? Environment.WaterArea.FlowAt(transform.position) : Vector2.zero;

        float wetness = _wet != null ? _wet.Value : 0f;

        foreach (int i in order)
        {
            Node node = nodes[i];
            // Bones with no bone ancestor are never driven. They keep the animated pose and serve
            // only as heads, and their stretch stays 1.
            if (node.transform == null || node.parent < 0) continue;

            Node head = nodes[node.parent];

            // Velocity straight off the transform - LateUpdate runs after the Animator wrote the
            // pose, so this is this frame's motion rather than last frame's.
            Vector2 pos = node.transform.position;
            Vector2 vel = (pos - node.lastPosition) / dt;
            node.lastPosition = pos;

            // In water the strand reads the SURFACE, not the air above it: once it is under the
            // waterline gravity is weakened, drag is stronger and it follows the current rather than
            // the wind. Above the surface wetness makes it heavier and less moved by the wind.
            Vector2 pull;
            if (inWater && node.transform.position.y < surface)
            {
                // Under the waterline, gravity is cut to 15%, the current counts three times over,
                // and drag is four times stronger.
                pull = Physics2D.gravity * (GravityScale * 0.15f) + flow * 3f - vel * (WindDrag * 4f);
            }
            else
            {
                // At wetness 1, the wind is halved and gravity is 1.5 times as strong.
                float windIn = 1f - wetness * 0.5f;
                pull = Physics2D.gravity * (GravityScale * (1f + wetness * 0.5f)) + wind * windIn
                     - vel * WindDrag;
            }

            // How much the head turned since last frame, signed.
            float headAngle = head.transform.eulerAngles.z;
            // Subtracting a fraction of the head's world turn from the local angle is what makes
            // the bone lag. If the head turns 10° and Inertia is 0.55, the local angle drops 5.5°,
            // so the bone turns only 4.5° in the world. DeltaAngle takes the short way, so a turn
            // from 350° to 10° counts as +20°.
            node.angle -= Mathf.DeltaAngle(head.lastWorldAngle, headAngle) * Inertia;

            Vector2 normal = Direction(headAngle + node.angle);
            // This is the 2D cross product of the bone's direction and the pull, so a pull along
            // the bone gives zero. For a bone pointing (1,0) under gravity (0,-9.81) with Flow 6
            // and ShapeStiffness 1, it comes to -9.81*6/2 = -29.4° of bend. A negative
            // ShapeStiffness counts as 0.
            float torque = (normal.x * pull.y - normal.y * pull.x) * Flow
                         / (1f + Mathf.Max(0f, ShapeStiffness));
            torque = Mathf.Clamp(torque, -MaxBend, MaxBend);

            // The target is written as the current angle plus the shortest delta, so the spring
            // never runs the long way round the 360° wrap. From 350° toward 10°, the target is
            // 370°.
            float target = node.angle + Mathf.DeltaAngle(node.angle, node.restLocal + torque);
            Core.Spring.Step(ref node.angle, ref node.velocity, target,
                             SpringStiffness * node.stiffMul, SpringDampen * node.dampMul, dt);

            // Hard clamp too, so a spring overshoot or a violent flick cannot leave this bone folded
            // back through its parent. The velocity is killed only when it was pushing INTO the wall,
            // so a strand turning away off the stop stays loose.
            float offset = Mathf.DeltaAngle(node.restLocal, node.angle);
            if (Mathf.Abs(offset) > MaxBend)
            {
                node.angle = node.restLocal + Mathf.Sign(offset) * MaxBend;
                // Mathf.Sign returns 1 for 0, so a zero velocity on the positive side is also
                // cleared.
                if (Mathf.Sign(node.velocity) == Mathf.Sign(offset)) node.velocity = 0f;
            }

            // Only node.angle carries this bone's rotation from frame to frame, so whatever the
            // animator writes to it is overwritten here.
            node.transform.localRotation = Quaternion.Euler(0f, 0f, node.angle);

            // Stretch from the spring's own velocity: a bone carrying none stays its true length;
            // the faster it turns, the longer it gets, up to StretchAmount. Ease it up and down
            // rather than snapping.
            float whip = Mathf.Clamp01(Mathf.Abs(node.velocity) / Mathf.Max(1f, StretchSpeed));
            node.stretch = Mathf.Lerp(node.stretch, 1f + whip * StretchAmount, grow);

            // Scaled RELATIVE to the parent, so the parent's stretch divides back out and this bone
            // ends up at its own stretch. The side-across scale thins as it lengthens.
            float length = node.stretch / Mathf.Max(0.01f, head.stretch);
            float across = Across(node.stretch) / Mathf.Max(0.01f, Across(head.stretch));
            node.transform.localScale = new Vector3(
                node.restScale.x * length, node.restScale.y * across, node.restScale.z);
        }

        // Last thing: record each bone's world angle, for the NEXT frame's turn.
        foreach (Node node in nodes)
        {
            if (node.transform != null) node.lastWorldAngle = node.transform.eulerAngles.z;
        }
    }

    /// <summary>How much the bone narrows while it lengthens - Squash leaving the volume alone, so
    /// the strand is not also swelling as it stretches.</summary>
    float Across(float stretch)
    {
        // At Squash 1 the width is 1/stretch, so length times width stays 1. At Squash 0.6 with
        // stretch 1.25, the lerp gives 1.15 and the width is 0.87.
        return 1f / Mathf.Max(0.01f, Mathf.Lerp(1f, stretch, Squash));
    }

    Vector2 Wind()
    {
        Vector2 w = WindDirection + WeatherWind * WeatherInfluence;
        if (WindTurbulence <= 0f) return w;

        // Perlin noise is mapped to about -1..1. It scales only the wind's strength, not its
        // direction. At turbulence 1 the wind swings between 0 and twice its value, and above 1 it
        // can briefly reverse.
        float gust = Mathf.PerlinNoise(Time.time * 0.6f, noiseSeed) * 2f - 1f;
        return w * (1f + gust * WindTurbulence);
    }

    static Vector2 Direction(float degrees)
    {
        float r = degrees * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
    }
}

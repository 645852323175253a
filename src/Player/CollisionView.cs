using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using WorldLight;

namespace Player
{
    using Camera = UnityEngine.Camera;
    // The collision view: every body that can connect is outlined in its own colour, read off
    // the collider the damage is done through, so what shows is what connects.
    public static class CollisionView
    {
        static readonly Color Idle = new Color(0.75f, 0.75f, 0.75f, 0.6f);
        static readonly Color Live = new Color(1f, 0.15f, 0.1f, 1f);
        static readonly Color Edge = new Color(1f, 0.6f, 0.1f, 1f);
        static readonly Color Guard = new Color(0.3f, 0.6f, 1f, 1f);

        const float TrailSeconds = 0.35f;

        // Where each blade's edge has been, oldest first, hilt to tip.
        struct Swept
        {
            public Vector2 hilt;
            public Vector2 tip;
            public float at;
        }

        static readonly List<Swept> Trail = new List<Swept>();

        // The shared line, lit-free, drawn over the scene after the camera renders it.
        static Material _material;

        // Reused forms, so a frame collecting its shapes allocates nothing.
        static readonly List<Vector2> Points = new List<Vector2>();
        static readonly PhysicsShapeGroup2D Shapes = new PhysicsShapeGroup2D(1, 8);

        public static bool On => WorldLighting.Instance != null && WorldLighting.Instance.debugView == WorldLighting.DebugView.Collision;

        // Runs with every load, so the handler is taken off before it is put on again.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            RenderPipelineManager.endCameraRendering -= Draw;
            RenderPipelineManager.endCameraRendering += Draw;
        }

        static void Draw(ScriptableRenderContext context, Camera cam)
        {
            if (cam != Camera.main) return;
            if (!On)
            {
                Trail.Clear();
                return;
            }

            // Without a shader nothing is drawn and the trail is not kept either.
            if (!Material()) return;
            KeepTrail();

            GL.PushMatrix();
            // The camera's own matrices let the world positions passed to Line be used as they
            // are.
            GL.LoadProjectionMatrix(cam.projectionMatrix);
            GL.modelview = cam.worldToCameraMatrix;
            _material.SetPass(0);

            GL.Begin(GL.LINES);
            foreach (var part in Hurtbox.All) DrawHurtbox(part);
            foreach (var shield in Shield.All)
            {
                // Only a raised shield is outlined, never a dropped or stowed one.
                if (shield != null && shield.Box != null && shield.Box.enabled && !shield.Dropped && !shield.Stowed)
                    DrawCollider(shield.Box, Guard);
            }
            foreach (var weapon in WeaponDamage.All) DrawWeapon(weapon);

            // The sweep, fading with age.
            float now = Time.time;
            foreach (var swept in Trail)
            {
                // Entries past TrailSeconds were removed in KeepTrail this frame, so fade stays
                // between 0 and 1. An entry 0.175 s old gives fade 0.5 and alpha 0.25.
                float fade = 1f - (now - swept.at) / TrailSeconds;
                GL.Color(new Color(Edge.r, Edge.g, Edge.b, 0.5f * fade));
                Line(swept.hilt, swept.tip);
            }

            GL.End();
            GL.PopMatrix();
        }

        static bool Material()
        {
            if (_material != null) return true;

            // The plain colour shader, asked for both ways so a stripped build still has one.
            Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            if (shader == null) return false;
            // Kept out of saved scenes and alive across scene loads, so one material serves every
            // frame.
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Depth test off, so the outlines are drawn over the sprites instead of behind them.
            if (_material.HasProperty("_ZTest")) _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (_material.HasProperty("_ZWrite")) _material.SetInt("_ZWrite", 0);
            return true;
        }

        // The trail is kept once a frame, however often the drawing runs.
        static int _trailFrame = -1;

        static void KeepTrail()
        {
            // The draw hook can run more than once a frame, and without this check each run would
            // add the same swept edges again.
            if (_trailFrame == Time.frameCount) return;
            _trailFrame = Time.frameCount;

            float now = Time.time;
            Trail.RemoveAll(s => now - s.at > TrailSeconds);

            // Only what can hit is recorded: not mid-throw, and not the arrow.
            foreach (var hand in WeaponDamage.All)
            {
                if (hand == null || !hand.isDamaging || hand.Weapon == null || hand.IsThrown) continue;
                // Arrows leave no trail and show no edge.
                if (hand.GetComponent<Arrow>() != null) continue;
                Trail.Add(new Swept { hilt = hand.Weapon.transform.position, tip = hand.Weapon.BladeTip, at = now });
            }

            // The oldest entries go once the trail grows too long.
            if (Trail.Count > 2048) Trail.RemoveRange(0, Trail.Count - 2048);
        }

        // The part's box in its region colour; for a standing torso also the depth band around
        // the ground line and a mark from the ground up to the box's centre.
        static void DrawHurtbox(Hurtbox part)
        {
            if (part == null || part.Box == null) return;

            Color colour = Hurtbox.RegionColour(part.region);
            // A fallen part is still outlined, only dimmed.
            if (part.Fallen) colour.a = 0.4f;
            DrawCollider(part.Box, colour);

            // The depth band and ground mark are drawn only for a standing torso.
            if (part.region != Hurtbox.Region.Torso || part.Fallen) return;

            Bounds bounds = part.Box.bounds;
            float ground = part.GroundY;

            // The depth band, as wide as the box.
            GL.Color(new Color(colour.r, colour.g, colour.b, TrailSeconds));
            Rect(new Vector2(bounds.min.x, ground - part.depth), new Vector2(bounds.max.x, ground + part.depth));

            // One line from the ground to the centre is the mark.
            Line(new Vector2(bounds.center.x, ground), bounds.center);
        }

        // The weapon's hitbox, red while it deals damage, and its edge from hilt to tip.
        static void DrawWeapon(WeaponDamage weapon)
        {
            if (weapon == null || weapon.Hitbox == null || !weapon.isActiveAndEnabled) return;

            Color colour = weapon.isDamaging ? Live : Idle;
            DrawCollider(weapon.Hitbox, colour);

            // The edge, hilt to tip, so the sweep shows which way it is cutting.
            if (weapon.Weapon == null) return;
            if (weapon.GetComponent<Arrow>() != null) return;
            GL.Color(weapon.isDamaging ? Edge : new Color(Idle.r, Idle.g, Idle.b, 0.3f));
            // The edge runs from the weapon's transform position to its BladeTip.
            Line(weapon.Weapon.transform.position, weapon.Weapon.BladeTip);
        }

        static void DrawCollider(Collider2D collider, Color colour)
        {
            GL.Color(colour);
            Transform at = collider.transform;

            // Local-space shapes, carried into the world through the collider's transform.
            switch (collider)
            {
                case BoxCollider2D box:
                {
                    // Corners are built in local space so the transform's rotation and scale reach
                    // the outline.
                    Vector2 half = box.size * 0.5f;
                    var a = (Vector2)at.TransformPoint(box.offset + new Vector2(-half.x, -half.y));
                    var b = (Vector2)at.TransformPoint(box.offset + new Vector2(half.x, -half.y));
                    var c = (Vector2)at.TransformPoint(box.offset + new Vector2(half.x, half.y));
                    var d = (Vector2)at.TransformPoint(box.offset + new Vector2(-half.x, half.y));
                    Line(a, b); Line(b, c); Line(c, d); Line(d, a);
                    break;
                }
                case CircleCollider2D circle:
                    LocalCapsule(at, circle.offset, Vector2.zero, circle.radius);
                    break;
                case CapsuleCollider2D capsule:
                {
                    bool upright = capsule.direction == CapsuleDirection2D.Vertical;
                    // The radius comes from the size across the axis. A vertical capsule of size
                    // (1, 3) has radius 0.5 and reach 1.
                    float radius = (upright ? capsule.size.x : capsule.size.y) * 0.5f;
                    // When the size along the axis is no more than across it, reach clamps to 0
                    // and a circle is drawn. A vertical (2, 1) gives -0.5, which becomes 0.
                    float reach = Mathf.Max(0f, (upright ? capsule.size.y : capsule.size.x) * 0.5f - radius);
                    LocalCapsule(at, capsule.offset, upright ? new Vector2(0f, reach) : new Vector2(reach, 0f), radius);
                    break;
                }
                default:
                {
                    // Any other collider, read through its physics shapes.
                    Shapes.Clear();
                    // No shapes means nothing to outline.
                    if (collider.GetShapes(Shapes) <= 0) return;
                    // Shape vertices come back in the group's space and are carried into the world
                    // with this matrix.
                    Matrix4x4 local = Shapes.localToWorldMatrix;
                    GL.Color(colour);

                    for (int i = 0; i < Shapes.shapeCount; i++)
                    {
                        var shape = Shapes.GetShape(i);
                        Points.Clear();
                        Shapes.GetShapeVertices(i, Points);

                        for (int p = 0; p < Points.Count; p++) Points[p] = local.MultiplyPoint3x4(Points[p]);

                        switch (shape.shapeType)
                        {
                            case PhysicsShapeType2D.Circle:
                                // A circle shape gives one vertex, its centre.
                                Circle(Points[0], shape.radius);
                                break;
                            case PhysicsShapeType2D.Capsule:
                            {
                                // A capsule is its two ends read as circles, the body between.
                                Circle(Points[0], shape.radius);
                                Circle(Points[1], shape.radius);
                                Vector2 side = Vector2.Perpendicular((Points[1] - Points[0]).normalized) * shape.radius;
                                Line(Points[0] + side, Points[1] + side);
                                Line(Points[0] - side, Points[1] - side);
                                break;
                            }
                            case PhysicsShapeType2D.Polygon:
                                // The modulo joins the last vertex back to the first to close the
                                // polygon. Edges below stay open.
                                for (int p = 0; p < Points.Count; p++) Line(Points[p], Points[(p + 1) % Points.Count]);
                                break;
                            case PhysicsShapeType2D.Edges:
                                for (int p = 0; p + 1 < Points.Count; p++) Line(Points[p], Points[p + 1]);
                                break;
                        }
                    }
                    break;
                }
            }
        }

        // A capsule around the offset, its half-length along the axis; a zero half draws a circle.
        static void LocalCapsule(Transform at, Vector2 middle, Vector2 half, float radius)
        {
            // A zero half has no direction, so any axis will do and the outline is a plain circle.
            Vector2 axis = half.sqrMagnitude > 0f ? half.normalized : Vector2.right;
            // Starts a quarter turn before the axis, so the first half of the loop sweeps the end
            // at +half. The jump at N/2 then draws one straight side, and the closing line draws
            // the other.
            float start = Mathf.Atan2(axis.y, axis.x) - Mathf.PI * 0.5f;
            const int N = 24;
            Vector2 first = default, last = default;

            for (int i = 0; i <= N; i++)
            {
                float angle = start + i * Mathf.PI * 2f / N;
                // With N = 24, points 0 to 12 lie on the +half end and 13 to 24 on the -half end.
                Vector2 cap = i <= N / 2 ? half : -half;
                var point = (Vector2)at.TransformPoint(middle + cap + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                if (i == 0) first = point; else Line(last, point);
                last = point;
            }
            Line(last, first);
        }

        static void Circle(Vector2 middle, float radius)
        {
            const int N = 16;
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N, b = (i + 1) * Mathf.PI * 2f / N;
                Line(middle + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius,
                     middle + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
            }
        }

        static void Line(Vector2 a, Vector2 b)
        {
            // Everything is drawn flat at z = 0.
            GL.Vertex3(a.x, a.y, 0f);
            GL.Vertex3(b.x, b.y, 0f);
        }

        static void Rect(Vector2 min, Vector2 max)
        {
            Line(min, new Vector2(max.x, min.y));
            Line(new Vector2(max.x, min.y), max);
            Line(max, new Vector2(min.x, max.y));
            Line(new Vector2(min.x, max.y), min);
        }
    }
}

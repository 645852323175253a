using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Player;

namespace Animals
{
    public sealed partial class HorseRider
    {
    /// <summary>
    /// Seats and poses the rider for this frame, and has the reins and stirrups taken where his hands
    /// and feet reach them. False when the horse cannot be ridden as it is.
    /// </summary>
    public bool Step(float dt, HorseLook look, HorsePose pose, float yaw, HorseGait gait, float pace, float unit,
        float rise, float spin, bool down, HorseHair hair, HorseDrape drape, HorseShape shape, float scale)
    {
        _drape = drape;
        var cut = HorseTack.Of(look.saddle);
        // Unridden with no tack, with a saddle cut that cannot be ridden, or when down.
        bool ridden = look.tack && cut.Ridden && !down;
        Show(ridden);
        if (!ridden)
        {
            // An unridden horse's reins and stirrups are let go.
            hair.Free();
            return false;
        }
        // Refitting builds a still horse, so it runs only when saddle, weight or size change.
        if (look.saddle != _fitSaddle || !Mathf.Approximately(look.heavy, _fitHeavy)
            || !Mathf.Approximately(look.size, _fitSize))
            Fit(look, cut);
        var head = HorseModel.HeadOf(look, pose);
        // Side -1 is right and 1 left throughout, for bits, irons, reins and legs.
        var bitR = cut.curb ? HorseTack.Shank(head, -1f) : HorseTack.Ring(head, -1f);
        var bitL = cut.curb ? HorseTack.Shank(head, 1f) : HorseTack.Ring(head, 1f);
        _seat.Step(dt, pose, yaw, gait, pace, unit, rise, spin, bitR, bitL, scale);
        _tall = _seat.tall;
        _scale = scale;
        if (drape != null)
        {
            // The stirrup eyes are pushed off the horse's drape by FootNearer.
            drape.Push(ref _seat.eyeNearAt, FootNearer);
            drape.Push(ref _seat.eyeFarAt, FootNearer);
        }
        // The seated pose is always made, so an act starts from it each frame.
        _seat.Pose(_seated);
        var p = _seated;
        if (Act != null)
        {
            var frame = new RiderFrame
            {
                pose = pose, yaw = yaw, unit = unit, scale = scale, pace = pace, spin = spin,
                bob = Mathf.Round(rise * scale) / scale,
                at = _horse != null ? (Vector2)_horse.position : Vector2.zero,
                seat = _seat, tops = SaddleTops.Of(look), cut = cut, shape = shape,
                ironTakenR = _ironR, ironTakenL = _ironL,
                ironSinceR = Time.time - _ironRAt, ironSinceL = Time.time - _ironLAt,
                ironOffR = _ironROff, ironOffL = _ironLOff,
            };
            frame.ironKnownR = hair.IronAt(-1f, out frame.ironNowR);
            frame.ironKnownL = hair.IronAt(1f, out frame.ironNowL);
            Act.Pose(in frame, _seated, _acted, dt);
            p = _acted;
        }
        // Before the irons are measured, so a stirrup is only taken by a foot the leg can reach.
        Reach(p);
        _posed = p;
        Faced(p, yaw, dt);
        bool seated = Act == null;
        // The stirrup tread sits 0.55 tall above the foot; 0.1 tall is about 0.055 when tall is
        // 0.1.
        var stirrupR = p.footR + Vector3.up * (0.55f * _tall);
        var stirrupL = p.footL + Vector3.up * (0.55f * _tall);
        // To catch the frame an iron is taken.
        bool hadR = _ironR, hadL = _ironL;
        // A seated rider has his irons and reins at once; an acting one takes them when he reaches them.
        _ironR = p.ironR && (seated || _ironR
            || Arrived(hair.IronAt(-1f, out var ironR), ironR, stirrupR, FootNearer));
        _ironL = p.ironL && (seated || _ironL
            || Arrived(hair.IronAt(1f, out var ironL), ironL, stirrupL, FootNearer));
        if (_ironR && !hadR)
        {
            _ironRAt = Time.time;
            // The foot's offset from the point a leather's length below its eye, when it took the
            // iron.
            _ironROff = p.footR - (_seat.eyeNearAt + Vector3.down * (0.55f * _tall));
        }
        if (_ironL && !hadL)
        {
            _ironLAt = Time.time;
            _ironLOff = p.footL - (_seat.eyeFarAt + Vector3.down * (0.55f * _tall));
        }
        // A hand takes a rein within 0.04 units of it.
        _reinR = p.reinR && (seated || _reinR || Arrived(hair.ReinAt(-1f, out var reinR), reinR, p.handR, 0.04f));
        _reinL = p.reinL && (seated || _reinL || Arrived(hair.ReinAt(1f, out var reinL), reinL, p.handL, 0.04f));
        // One hand on the reins holds both of them.
        Vector3? holdR = _reinR ? p.handR : _reinL ? p.handL : (Vector3?)null;
        Vector3? holdL = _reinL ? p.handL : _reinR ? p.handR : (Vector3?)null;
        // Acting: 1.04; seated above pace 0.4: 1.03; otherwise 1.1 to 1.18 as graze goes from 0 to
        // 1.
        hair.Hold(holdR, holdL, !seated ? 1.04f : pace > 0.4f ? 1.03f : Mathf.Lerp(1.1f, 1.18f, _seat.graze));
        hair.Stand(_ironR ? stirrupR : (Vector3?)null, _ironL ? stirrupL : (Vector3?)null);
        return true;
    }

    static bool Arrived(bool known, Vector3 at, Vector3 by, float within)
    {
        // An unknown position never counts as reached; the distance is compared squared.
        return known && (at - by).sqrMagnitude <= within * within;
    }

    float Thigh => ThighPx / _scale;
    float Shin => ShinPx / _scale;
    /// <summary>
    /// 95% of the whole leg, about 0.95 * 21.6 / 24.8 = 0.83 at scale 24.8.
    /// </summary>
    float Reaches => 0.95f * (Thigh + Shin);

    // A foot further from its hip than the leg reaches is drawn in to where it can.
    void Reach(RiderPose p)
    {
        // Only a leg weighted above 0.5 is drawn in.
        if (p.legR > 0.5f) p.footR = Reached(p, LegRoot(p, -1f), p.footR);
        if (p.legL > 0.5f) p.footL = Reached(p, LegRoot(p, 1f), p.footL);
    }

    Vector3 Reached(RiderPose p, Vector3 root, Vector3 foot)
    {
        // Measured from 0.1 tall above the foot, which is put back after the reach is clamped,
        // keeping the leg's direction.
        var leg = foot + Vector3.up * (0.1f * _tall) - root;
        if (leg.sqrMagnitude <= Reaches * Reaches) return foot;
        return root + leg.normalized * Reaches - Vector3.up * (0.1f * _tall);
    }

    Vector3 LegRoot(RiderPose p, float side)
    {
        var across = RiderFrame.Dir(p.face - 90f);
        // At scale 24.8 this is 1.28.
        float size = 31.744f / _scale;
        return p.hip - across * (side * 0.07f * size) + Vector3.up * (0.04f * size)
            - RiderFrame.Dir(p.face) * (0.01f * size);
    }

    void Faced(RiderPose p, float yaw, float dt)
    {
        // Yaw comes in radians; the pose's angles are added in degrees.
        float body = yaw * Mathf.Rad2Deg + p.face;
        float head = yaw * Mathf.Rad2Deg + p.look;
        _bodyWant = RiderSeat.Facing(body, _bodyWant, 8f);
        // The head starts from where the body wants to face.
        int want = RiderSeat.Facing(head, _headWant < 0 ? _bodyWant : _headWant, 8f);
        // The head never looks straight back over the body.
        _headWant = want == RiderSeat.Opposite(_bodyWant) ? _bodyWant : want;
        _width = Turned(ref _bodyFacing, _bodyWant, ref _bodyTurn, dt);
        _headWidth = Turned(ref _headFacing, _headWant, ref _headTurn, dt);
    }

    /// <summary>
    /// Walks a turn over TurnTime, switching the facing shown half way, and gives how wide the half is
    /// drawn meanwhile: narrowest at the switch, whole at either end.
    /// </summary>
    static float Turned(ref int shown, int want, ref float turn, float dt)
    {
        // The first facing is taken at once, with no turn.
        if (shown < 0) shown = want;
        if (turn <= 0f && want == shown) return 1f;
        // At TurnTime 0.22 and 60 frames a second, a turn takes about 13 frames.
        turn += dt / TurnTime;
        if (turn >= 0.5f) shown = want;
        // The frame the turn ends returns width 1, and the next one stops stepping if nothing more
        // is wanted.
        if (turn >= 1f) turn = 0f;
        // At turn 0.5 the width is 0.55; at 0 or 1 it is 1.
        return Mathf.Lerp(0.55f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Abs(turn * 2f - 1f)));
    }

    void Fit(HorseLook look, TackCut cut)
    {
        _fitSaddle = look.saddle;
        _fitHeavy = look.heavy;
        _fitSize = look.size;
        var still = HorseModel.Build(look, default(HorsePose));
        _seat.seat = cut.seat;
        _seat.hands = cut.hands;
        _seat.tall = HorseTack.Tall(cut.iron);
        _seat.gineta = look.saddle == Saddle.Bohemian || look.saddle == Saddle.Hungarian;
        _seat.eyeNear = Eye(still, cut, -1f);
        _seat.eyeFar = Eye(still, cut, 1f);
        _halfWide = SaddleTops.Of(look).halfWide;
    }

    public Vector2 World(Vector3 drawn)
    {
        // 24 pixels per unit, from drawn pixels to the rider's frame and then the world.
        var at = Px(drawn, _yaw, _scale);
        return transform.TransformPoint(new Vector3(at.x, at.y, 0f) / 24f);
    }

    /// <summary>
    /// Where a weapon hung at the hip starts in the world, and the angle it hangs at.
    /// </summary>
    public bool Hang(out Vector2 throat, out float angle)
    {
        throat = default;
        angle = 0f;
        // False before the first Step, with no body, or when hidden.
        if (!_shown || _body == null || _posed == null) return false;
        HangPoints(Shown, out var top, out var way);
        throat = World(top);
        var along = World(top + way * 0.4f) - throat;
        // A way too short to give an angle is refused.
        if (along.sqrMagnitude < 1e-8f) return false;
        angle = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
        return true;
    }

    void HangPoints(RiderPose p, out Vector3 top, out Vector3 way)
    {
        float size = 31.744f / _scale;
        // At least 0.09 size out from the centre, and never inside the saddle's half width plus
        // 0.02.
        float side = Mathf.Max(0.09f * size, _halfWide + 0.02f);
        // On the +z side, which Step uses for the left stirrup and rein.
        top = p.hip + new Vector3(0.03f * size, 0.02f * size, side);
        way = new Vector3(-0.75f, -0.62f, 0.2f).normalized;
    }

    // How deep a weapon sits: in the hand when drawn, at the hip when hung there, else with the torso.
    float Carried(ProceduralWeapon weapon, RiderPose p, float yaw, float hand, float torso)
    {
        if (weapon == null) return torso;
        if (weapon.DrawnAmount > 0.5f) return hand;
        if (!weapon.HangsAtHip) return torso;
        HangPoints(p, out var top, out var way);
        // The nearer of the hilt and a point 0.3 along the hang, brought nearer by HandNearer.
        return Mathf.Min(Depth(top, yaw), Depth(top + way * 0.3f, yaw)) - HandNearer;
    }

    // Where a stirrup leather hangs to on one side, kept off the horse's body.
    static Vector3 Eye(HorseShape still, TackCut cut, float side)
    {
        var outward = new Vector3(0f, 0f, side);
        // Projected onto the horse from 0.6 outside it, then set 0.012 off its surface.
        var hung = HorseModel.Surface(still, cut.bar + outward * 0.6f, -outward, false) + outward * 0.012f;
        var end = hung + Vector3.down * cut.leather;
        // A leather end inside the horse, or too near it, is pushed back out, and the leather
        // keeps its length towards it.
        if (still.Field(end, false) < 0.03f)
            end = HorseModel.Surface(still, end + outward * 0.6f, -outward, false) + outward * 0.03f;
        return hung + (end - hung).normalized * cut.leather;
    }

    public Vector3 TreadRight => Shown.footR + Vector3.down * (0.45f * _tall);
    /// <summary>
    /// The tread 0.45 tall below the foot.
    /// </summary>
    public Vector3 TreadLeft => Shown.footL + Vector3.down * (0.45f * _tall);

    /// <summary>
    /// Places the body, head, hands and feet on the pixel grid for this frame, then paints the front
    /// pictures and moves the shadow.
    /// </summary>
    public void Place(float yaw, float scale, float unit, HorsePicture body, HorseLayer layer)
    {
        if (!_shown || _body == null) return;
        var p = Shown;
        _yaw = yaw;
        Beneath = body;
        BeneathParts = layer != null ? layer.picture : null;
        Face();
        float px = 24f;
        float width = _width;
        // The body is narrowed by its turn width.
        _body.localScale = new Vector3(_bodyScale.x * width, _bodyScale.y, _bodyScale.z);
        // The children are scaled back out of the body's width, and the head into its own.
        if (_headHolder != null)
            _headHolder.localScale = new Vector3(_headScale.x * _headWidth / width, _headScale.y, _headScale.z);
        if (_handLeft != null)
            _handLeft.localScale = new Vector3(_handLeftScale.x / width, _handLeftScale.y, _handLeftScale.z);
        if (_handRight != null)
            _handRight.localScale = new Vector3(_handRightScale.x / width, _handRightScale.y, _handRightScale.z);
        // The neck is 4.5 pixels up the body from the hip.
        var neck = Px(p.hip + p.up * (4.5f / scale), yaw, scale);
        var up = Px(p.hip + p.up, yaw, scale) - Px(p.hip, yaw, scale);
        // Negated, as a lean towards +x turns the body clockwise.
        float lean = -Mathf.Atan2(up.x, up.y) * Mathf.Rad2Deg;
        var pivot = _bodyRenderer != null && _bodyRenderer.sprite != null ? _bodyRenderer.sprite.pivot : Vector2.zero;
        // The pivot is scaled with the body, so the snapping below holds for the narrowed sprite.
        pivot.x *= width;
        // The sprite's corner lands on whole pixels, and the pivot is added back.
        var snapped = new Vector2(Mathf.Round(neck.x - pivot.x), Mathf.Round(neck.y - pivot.y));
        _body.localPosition = new Vector3(snapped.x + pivot.x, snapped.y + pivot.y, 0f) / px;
        _body.localRotation = Quaternion.Euler(0f, 0f, lean);
        if (_headHolder != null)
        {
            float nodWay = _headFacing == 3 ? -1f : _headFacing == 2 ? 1f : 0f;
            // Whole pixels, no more than 2 down or 1 up.
            float give = Mathf.Clamp(Mathf.Round(p.give * scale), -2f, 1f);
            _headHolder.localPosition = _headRest + new Vector3(0f, give, 0f) / px;
            _headHolder.localRotation = Quaternion.Euler(0f, 0f, -0.3f * lean + p.nod * nodWay);
        }
        Put(_handRight, p.handR, yaw, scale);
        Put(_handLeft, p.handL, yaw, scale);
        Put(_footRight, p.footR, yaw, scale);
        Put(_footLeft, p.footL, yaw, scale);
        // Toes turn the opposite way to the nod for the same facing.
        float toeWay = _bodyFacing == 3 ? 1f : _bodyFacing == 2 ? -1f : 0f;
        if (_footRight != null) _footRight.localRotation = Quaternion.Euler(0f, 0f, p.toeR * toeWay);
        if (_footLeft != null) _footLeft.localRotation = Quaternion.Euler(0f, 0f, p.toeL * toeWay);
        // A seated rider's far foot is behind the horse, and not drawn.
        float apart = Depth(p.footR, yaw) - Depth(p.footL, yaw);
        // Within 0.05 of each other, both feet are shown; an acting rider always shows both.
        bool hideR = Act == null && apart > 0.05f;
        bool hideL = Act == null && apart < -0.05f;
        foreach (var piece in _pieces)
        {
            if (piece.renderer == null) continue;
            if (piece.kind == Kind.FootRight || piece.kind == Kind.FootLeft)
                piece.renderer.enabled = piece.kind == Kind.FootRight ? !hideR : !hideL;
        }
        // After every part is placed, so the boxes read this frame's transforms.
        Front(yaw, scale, body, layer, p);
        if (_shadow != null)
        {
            // The shadow stands on the ground under the hip, and its base rises with the hip as
            // far as the rider is seated.
            var at = HorsePainter.Project(new Vector3(p.hip.x, 0f, p.hip.z), yaw) * unit;
            _shadow.transform.localPosition = new Vector3(at.x, at.y, 0f);
            _shadow.baseHeight = p.seated * p.hip.y * unit;
            _shadow.MarkChanged();
        }
    }

    static Vector2 Px(Vector3 p, float yaw, float scale)
    {
        return HorsePainter.Project(p, yaw) * scale;
    }

    // At the centre of the pixel the point falls in.
    void Put(Transform part, Vector3 at, float yaw, float scale)
    {
        if (part == null) return;
        var px = Px(at, yaw, scale);
        // The centre of the pixel: 10.7 becomes 10.5.
        part.position = transform.TransformPoint(new Vector3(Mathf.Floor(px.x) + 0.5f, Mathf.Floor(px.y) + 0.5f, 0f) / 24f);
    }

    void Face()
    {
        // Overrides and hand sorting are written only when the facing shown changes.
        if (_bodyFacing != _facedBody)
        {
            _facedBody = _bodyFacing;
            Turn(_bodyFlippers, _bodyHair, _facedBody);
            // Each hand goes behind the body when the body turns it away.
            int behind = _facedBody == 0 || _facedBody == 2 ? HandBehind : HandFront;
            int away = _facedBody == 0 || _facedBody == 3 ? HandBehind : HandFront;
            foreach (var part in _pieces)
            {
                if (part.kind == Kind.HandRight) part.renderer.sortingOrder = behind;
                else if (part.kind == Kind.HandLeft) part.renderer.sortingOrder = away;
            }
        }
        if (_headFacing != _facedHead)
        {
            _facedHead = _headFacing;
            Turn(_headFlippers, _headHair, _facedHead);
        }
    }

    static void Turn(List<DirectionFlipper> flippers, List<HairVisibility> hairs, int facing)
    {
        var dir = (Core.Enums.Dir)facing;
        foreach (var flipper in flippers)
            if (flipper != null) flipper.SetOverride(dir);
        // HairVisibility only watches the player's own facing, so the rider's hair is shown for the
        // way the rider is facing instead.
        foreach (var group in hairs)
        {
            if (group == null || group._hairs == null) continue;
            foreach (var hair in group._hairs)
            {
                if (hair?.obj == null) continue;
                hair.renderer ??= hair.obj.GetComponent<SpriteRenderer>();
                if (hair.renderer != null)
                    hair.renderer.enabled = hair.showDirection == dir;
            }
        }
    }

    public void Baked(bool on)
    {
        if (_baked == on) return;
        _baked = on;
        var group = GetComponent<SortingGroup>();
        // Baked, the group sorts above both front pictures.
        if (group != null) group.sortingOrder = on ? BakedOrder : Order;
        // The front pictures are not drawn while the rider is baked.
        foreach (var sprite in new[] { _frontBody, _frontParts })
            if (sprite != null) sprite.enabled = !on;
        if (!on) transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Paints the two front pictures: every pixel of the horse's body and of its parts that lies
    /// nearer than the rider's sprite covering it, judged per pixel by how deep that sprite sits.
    /// </summary>
    void Front(float yaw, float scale, HorsePicture body, HorseLayer layer, RiderPose p)
    {
        // Needs both pictures and both horse layers; otherwise the front pictures keep last
        // frame's pixels.
        if (_frontBody == null || _frontParts == null || body == null || layer == null) return;
        var owners = layer.picture;
        float cy = Depth(p.hip, yaw);
        // Seated fully at hip depth 0.3, the torso counts as 0.18; a standing rider's torso counts
        // at its hip.
        float torsoNearer = cy - TorsoNearer * p.seated;
        float headNearer = cy - HeadNearer * p.seated;
        float handsNearer = Depth(p.handR, yaw) - HandNearer;
        float handlessNearer = Depth(p.handL, yaw) - HandNearer;
        float treadR = Depth(TreadRight, yaw) - FootNearer;
        float treadL = Depth(TreadLeft, yaw) - FootNearer;
        _boxes.Clear();
        // The union of every box, in the horse picture's pixels.
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
        foreach (var part in _pieces)
        {
            var sprite = part.renderer;
            if (sprite == null || !sprite.enabled || sprite.forceRenderingOff
                || sprite.sprite == null || !sprite.gameObject.activeInHierarchy) continue;
            // The tight mesh bounds, so empty margins of a sprite do not stand in front of the
            // horse.
            var b = Tight(sprite.sprite);
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                var c = new Vector3(i % 2 == 0 ? b.min.x : b.max.x, i < 2 ? b.min.y : b.max.y, 0f);
                var local = transform.InverseTransformPoint(sprite.transform.TransformPoint(c));
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
            float sixFour = 24f;
            var box = new Box
            {
                x0 = Mathf.FloorToInt(min.x * sixFour + body.pivot.x),
                y0 = Mathf.FloorToInt(min.y * sixFour + body.pivot.y),
                x1 = Mathf.CeilToInt(max.x * sixFour + body.pivot.x) - 1,
                y1 = Mathf.CeilToInt(max.y * sixFour + body.pivot.y) - 1,
                depth = part.kind == Kind.Head ? headNearer : part.kind == Kind.HandRight ? handsNearer
                    : part.kind == Kind.HandLeft ? handlessNearer
                    : part.kind == Kind.FootRight ? treadR
                    : part.kind == Kind.FootLeft ? treadL
                    : part.kind == Kind.Weapon ? Carried(part.weapon, p, yaw, handsNearer, torsoNearer)
                    : part.kind == Kind.Shield ? handlessNearer
                    : torsoNearer,
            };
            _boxes.Add(box);
            x0 = Mathf.Min(x0, box.x0); y0 = Mathf.Min(y0, box.y0);
            x1 = Mathf.Max(x1, box.x1); y1 = Mathf.Max(y1, box.y1);
        }
        // A leg over the horse's back: the card is widened to cover it from hip to foot.
        bool stride = p.overR || p.overL;
        // The layer owner of the part the leg is thrown over, 9 for the right leg and 10 for the
        // left.
        byte over = (byte)(p.overR ? 9 : 10);
        if (stride)
        {
            var from = Px(LegRoot(p, p.overR ? -1f : 1f), yaw, scale) + body.pivot;
            var to = Px(p.overR ? p.footR : p.footL, yaw, scale) + body.pivot;
            // Three pixels of margin around the leg.
            x0 = Mathf.Min(x0, Mathf.FloorToInt(Mathf.Min(from.x, to.x)) - 3);
            y0 = Mathf.Min(y0, Mathf.FloorToInt(Mathf.Min(from.y, to.y)) - 3);
            x1 = Mathf.Max(x1, Mathf.CeilToInt(Mathf.Max(from.x, to.x)) + 3);
            y1 = Mathf.Max(y1, Mathf.CeilToInt(Mathf.Max(from.y, to.y)) + 3);
        }
        // How deep the rider is at each pixel: the nearest of the sprites covering it.
        x0 = Mathf.Max(x0, 0); y0 = Mathf.Max(y0, 0);
        // Also cut to the horse picture and to BoxW by BoxH from the lower corner.
        x1 = Mathf.Min(Mathf.Min(x1, body.width - 1), x0 + BoxW - 1);
        y1 = Mathf.Min(Mathf.Min(y1, body.height - 1), y0 + BoxH - 1);
        // Reset each frame; float.MaxValue marks no rider here.
        for (int i = 0; i < _depthAt.Length; i++) _depthAt[i] = float.MaxValue;
        foreach (var box in _boxes)
            for (int y = Mathf.Max(box.y0, y0); y <= Mathf.Min(box.y1, y1); y++)
                for (int x = Mathf.Max(box.x0, x0); x <= Mathf.Min(box.x1, x1); x++)
                {
                    int i = (y - y0) * BoxW + (x - x0);
                    _depthAt[i] = Mathf.Min(_depthAt[i], box.depth);
                }
        for (int y = 0; y < BoxH; y++)
            for (int x = 0; x < BoxW; x++)
            {
                int i = y * BoxW + x, sx = x + x0, sy = y + y0;
                float torso = _depthAt[i];
                _colourAt[i] = _partsAt[i] = default;
                _bumpAt[i] = new Color32(128, 128, 255, 0);
                // Pixels outside the clamped box stay clear.
                if (sx > x1 || sy > y1) continue;
                // Row by row in the horse picture, which is body.width wide.
                int j = sy * body.width + sx;
                // The part a leg is thrown over is drawn over it wherever it shows.
                if (stride && owners.colour[j].a > 0 && layer.OwnerAt(j) == over)
                    _partsAt[i] = owners.colour[j];
                else if (torso == float.MaxValue) continue;
                else
                {
                    // Only horse pixels nearer than the rider here go into the front pictures.
                    if (body.colour[j].a > 0 && body.depth[j] < torso)
                    {
                        _colourAt[i] = body.colour[j];
                        _bumpAt[i] = body.normal[j];
                    }
                    if (owners.colour[j].a > 0 && owners.depth[j] < torso)
                    {
                        _partsAt[i] = owners.colour[j];
                    }
                }
            }
        // Uploaded every frame; the pictures follow the rider's pose.
        _frontColour.SetPixelData(_colourAt, 0);
        _frontColour.Apply(false);
        _frontBumps.SetPixelData(_bumpAt, 0);
        _frontBumps.Apply(false);
        _frontPartsColour.SetPixelData(_partsAt, 0);
        _frontPartsColour.Apply(false);
        // The bottom-left pixel of the box, in units from the horse picture's pivot.
        var at = new Vector3(x0 - body.pivot.x, y0 - body.pivot.y, 0f) / 24f;
        _frontBody.transform.localPosition = at;
        _frontParts.transform.localPosition = at;
    }

    /// <summary>
    /// How far forward of the horse's centreline a point is, in the body's own scale.
    /// </summary>
    static float Depth(Vector3 p, float yaw)
    {
        HorsePainter.Project(p, yaw, out var cy);
        return cy;
    }

    /// <summary>
    /// The bounds of the pixels a sprite's mesh actually covers, smaller than its rectangle,
    /// cached since a mesh does not change.
    /// </summary>
    readonly Dictionary<Sprite, Bounds> _tight = new Dictionary<Sprite, Bounds>();

    Bounds Tight(Sprite sprite)
    {
        // Sprites are never dropped from the cache.
        if (_tight.TryGetValue(sprite, out var cached)) return cached;
        var verts = sprite.vertices;
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        foreach (var v in verts)
        {
            min = Vector2.Min(min, v);
            max = Vector2.Max(max, v);
        }
        var b = verts.Length > 0
            ? new Bounds((min + max) * 0.5f, max - min)
            : sprite.bounds;
        _tight[sprite] = b;
        return b;
    }

    /// <summary>
    /// Three shades of the rider's trousers, read from the sprite's own colours under its tint, with
    /// a brown default where they cannot be read.
    /// </summary>
    static Tones HoseOf(Transform body)
    {
        var baked = new Tones { colours = new[]
        {
            new Color32(0x46, 0x38, 0x2C, 0xFF), new Color32(0x5A, 0x48, 0x38, 0xFF),
            new Color32(0x6E, 0x5A, 0x4A, 0xFF),
        }, steps = new float[] { 0.55f, 0.75f } };
        SpriteRenderer hose = null;
        // The hose sprite by name where the body has one.
        foreach (var q in body.GetComponentsInChildren<SpriteRenderer>(true))
            if (q.sprite != null && q.name.IndexOf("Hose", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hose = q;
                break;
            }
        // Otherwise the body's own sprite.
        if (hose == null) hose = body.GetComponent<SpriteRenderer>();
        if (hose == null || hose.sprite == null) return baked;
        var colours = Read(hose.sprite, out var width);
        if (colours == null) return baked;
        // Only the bottom rows of the sprite, which are the trousers.
        var shades = new List<Color32>();
        // The texture's rows start at the bottom, so the first 4 * width pixels are the bottom
        // four rows.
        for (int i = 0; i < colours.Length && i / width < 4; i++)
            if (colours[i].a > 128) shades.Add(colours[i]);
        // Fewer than three solid pixels keep the defaults.
        if (shades.Count < 3) return baked;
        // From dark to light, weighting red 3, green 6 and blue 1.
        shades.Sort((a, b) => (a.r * 3 + a.g * 6 + a.b).CompareTo(b.r * 3 + b.g * 6 + b.b));
        var tint = hose.color;
        for (int i = 0; i < 3; i++)
            baked.colours[i] = shades[Mathf.Clamp((int)(shades.Count * (0.2f + 0.3f * i)), 0, shades.Count - 1)] * tint;
        return baked;
    }

    /// <summary>
    /// A sprite's own pixels, read back from its texture.
    /// </summary>
    static Color32[] Read(Sprite sprite, out int width)
    {
        width = 0;
        var tex = sprite.texture;
        if (tex == null) return null;
        var rect = sprite.textureRect;
        width = Mathf.Max(1, (int)rect.width);
        // The whole texture is drawn into a temporary target and read back, so the texture itself
        // need not be readable.
        var readable = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        var was = RenderTexture.active;
        Graphics.Blit(tex, readable);
        RenderTexture.active = readable;
        var crop = new Texture2D(width, Mathf.Max(1, (int)rect.height), TextureFormat.RGBA32, false);
        crop.ReadPixels(new Rect(rect.x, rect.y, width, crop.height), 0, 0);
        crop.Apply(false);
        // The active target is put back before the temporary one is released.
        RenderTexture.active = was;
        RenderTexture.ReleaseTemporary(readable);
        var colours = crop.GetPixels32();
        Object.Destroy(crop);
        return colours;
    }
    }
}

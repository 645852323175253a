/*
 * Runs one tending session at a time for its character. Begin, Show or BeginOnDead each choose a
 * patient and a tool, kneel, and add the patient to a set shared by every instance. Stop undoes
 * all of that and saves any partial progress. While a session is active, Update drives it every
 * frame: it breaks off on rolling, attacks, damage or distance, moves a progress fraction toward
 * one, paints cloth marks as that fraction grows, then dresses or stitches the wound and moves on
 * to the next. A needle outside Show runs one timer that mends the whole body instead. Work on a
 * dead body goes on until a random delay raises Understood.
 */
using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Net.Bodies;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using EntityId = UnityEngine.EntityId;

namespace Player
{
    // Binds up a body's wounds one at a time, each with a few seconds of someone kneeling and getting
    // on with it: a bandage winding the limb, or a needle doing the sutures.
    [DefaultExecutionOrder(105)]
    public class Bandaging : MonoBehaviour
    {
        public enum Tool
        {
            Bandage = 0,
            Stitch = 1,
        }

        /// <summary>
        /// Seconds a needle kit takes to mend a whole body, on someone else or on itself, before
        /// hand impairment stretches the time.
        /// </summary>
        public const float KitTakes = 15f;
        public const float KitTakesOnSelf = 20f;

        [Tooltip("Heard now and then while it is winding.")]
        public AudioResource wrapSound;

        [Tooltip("Seconds to bind one wound, with sound hands.")]
        public float perWound = 3f;
        [Tooltip("How fast its own wounds are bound walking, as a share of its speed. Somebody else's, it kneels still.")]
        [Range(0f, 1f)]
        public float walkingPace = 0.35f;
        /// <summary>
        /// UseOne counts this down, never below zero, for a character that isn't the player. Has
        /// reads it only for bandages, so such a character can never stitch.
        /// </summary>
        [Tooltip("Bandages an NPC carries. The player's come from the inventory.")]
        [Min(0f)]
        public int carried = 2;
        [Tooltip("Seconds to sew one wound shut, with sound hands.")]
        public float perStitch = 8f;
        [Tooltip("How far off a wounded friend can be, faced, to be the one a bandage or needle goes on.")]
        public float reach = 1f;
        [Header("Look")]
        public Color32 cloth = new Color32(226, 218, 196, 255);

        // Seconds it works on somebody already dead before it understands.
        [Tooltip("Seconds it works on somebody already dead before it understands.")]
        public Vector2 beforeItKnows = new Vector2(3f, 7f);
        /// <summary>
        /// Points where cloth or stitches go, kept in the wounded part's local space so they follow
        /// the limb. They are shuffled, and Paint works through them from the front.
        /// </summary>
        private readonly List<Vector2> _band = new List<Vector2>();

        /// <summary>
        /// Shared by every Bandaging: the characters and dead bodies being worked on now. Entries
        /// are added when a session starts and removed only in Stop.
        /// </summary>
        private static readonly HashSet<UnityEngine.Object> Tended = new HashSet<UnityEngine.Object>();

        private Character _self;
        private Character _patient;
        private Transform _dead;
        private Wounds.Wound _wound;
        private Tool _tool;
        /// <summary>
        /// Runs from zero to one, over the current wound or, in kit stitching, over the whole mend.
        /// Stop saves it back onto the wound.
        /// </summary>
        private float _progress;
        private float _knowsAt;
        private float _nextWrap;
        /// <summary>
        /// How many entries of _band are already painted, so Paint adds only the new ones.
        /// </summary>
        private int _painted;
        private ProceduralHands _hands;
        private CharacterInventory _inventory;
        /// <summary>
        /// Set by Show: such a session uses nothing up, needs no kit, and keeps working at the body
        /// once no wounds are left.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Together with _wasCrouched, this lets Stop stand the character up only if it wasn't
        /// crouching before the session.
        /// </summary>
        private bool _knelt;
        private bool _wasCrouched;
        private bool _faced;

        public event Action<Transform> Understood;

        public Tool Using => _tool;

        public bool Active => _patient != null || _dead != null;

        public Character Patient => _patient;

        /// <summary>
        /// Movement multiplier: 1 when idle, walkingPace only while bandaging itself, and 0 for any
        /// other session, stitching itself included.
        /// </summary>
        public float Pace
        {
            get
            {
                if (!Active) return 1f;
                if (_patient != _self || _tool != Tool.Bandage) return 0f;
                return walkingPace;
            }
        }

        public bool HasBandage => Has(Tool.Bandage);

        /// <summary>
        /// Decides whether a cloth band goes across the limb and whether wrap sounds play; a broken
        /// wound is wound even when the tool is a needle.
        /// </summary>
        private bool Winds => _tool == Tool.Bandage || (_wound != null && _wound.Broken);

        /// <summary>
        /// An item with both effects counts as a needle, because Stitch is checked first. Items
        /// with neither give null.
        /// </summary>
        public static Tool? ToolOf(ItemData item)
        {
            if (item == null || item.Effects == null) return null;
            if (Array.Exists(item.Effects, e => e.type == EffectType.Stitch)) return Tool.Stitch;
            if (Array.Exists(item.Effects, e => e.type == EffectType.Bandage)) return Tool.Bandage;
            return null;
        }

        public static bool IsTended(UnityEngine.Object who)
        {
            return who != null && Tended.Contains(who);
        }

        private void Awake()
        {
            _self = GetComponent<Character>();
        }

        private void Start()
        {
            _hands = GetComponentInChildren<ProceduralHands>(true);
            _inventory = GetComponentInChildren<CharacterInventory>(true);
            // Any damage taken breaks off the session through Stop, which keeps the partial
            // progress.
            if (_self != null && _self.Health != null)
                _self.Health.onDamaged.AddListener(new UnityAction(Stop));
        }

        private void OnDisable()
        {
            Stop();
        }

        public bool Has(Tool tool)
        {
            // Other characters carry only bandages, counted in carried; the player needs a
            // matching item in the inventory.
            if (!(_self is PlayerMovement)) return tool == Tool.Bandage && carried > 0;
            return ToolItem(tool) != null;
        }

        private ItemData ToolItem(Tool tool)
        {
            if (_inventory == null) return null;
            foreach (var item in _inventory.ToDictionary().Keys)
            {
                if (ToolOf(item) == tool) return item;
            }
            return null;
        }

        private void UseOne()
        {
            if (_self is PlayerMovement)
            {
                var item = ToolItem(_tool);
                // Infinite items are never removed.
                if (item == null || item.IsInfinite) return;
                _inventory.RemoveItem(item, 1u);
                return;
            }
            carried = Mathf.Max(0, carried - 1);
        }

        private Wounds.Wound NextFor(Character patient)
        {
            if (patient == null || patient.Wounds == null) return null;
            return _tool == Tool.Stitch ? patient.Wounds.NextToStitch() : patient.Wounds.NextToDress();
        }

        /// <summary>
        /// Picks the nearest living character within reach that is ahead of this one (offset
        /// direction dot facing at least 0.2, waived under 0.05 units), needs this tool, and isn't
        /// tended by someone else. A character tending itself can be picked, since Begin takes
        /// over. Otherwise it falls back to itself, so it returns null only without a Character.
        /// </summary>
        public Character PatientFor(Tool tool)
        {
            if (_self == null) return null;
            Vector2 from = _self.transform.position;
            var facing = _self.FacingVector;
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (var other in Character.All)
            {
                if (other == null || other == _self || !other.IsAlive || other.Wounds == null) continue;
                Vector2 offset = (Vector2)other.transform.position - from;
                float distance = offset.magnitude;
                if (distance > reach || distance >= bestDistance) continue;
                if (distance > 0.05f && Vector2.Dot(offset / distance, facing) < 0.2f) continue;
                if (tool == Tool.Stitch ? !Hurt(other) : other.Wounds.NextToDress() == null) continue;
                if (IsTended(other) && (other.Bandaging == null || other.Bandaging.Patient != other)) continue;
                best = other;
                bestDistance = distance;
            }
            return best != null ? best : _self;
        }

        private static bool Hurt(Character c)
        {
            // For a needle, hurt means a wound left to stitch or health more than half a point
            // below maximum. Of 100, a health of 99.6 isn't hurt and 99.4 is.
            return c != null && c.Wounds != null
                && (c.Wounds.NextToStitch() != null
                    || (c.Health != null && c.Health.Health < c.Health.MaxHealth - 0.5f));
        }

        public bool Begin(Character patient = null, Tool tool = Tool.Bandage)
        {
            if (patient == null) patient = _self;
            if (_self == null || !_self.IsAlive || !Has(tool) || patient == null || patient.Wounds == null) return false;
            // Starting allows 0.2 beyond reach, but Update breaks off past 1.2 units whatever
            // reach is.
            if (patient != _self && Vector2.Distance(patient.transform.position, _self.transform.position) > reach + 0.2f)
                return false;
            // Someone tending itself is interrupted and taken over; someone tended by another is
            // refused.
            if (patient != _self && IsTended(patient))
            {
                if (patient.Bandaging == null || patient.Bandaging.Patient != patient) return false;
                patient.Bandaging.Stop();
            }
            var wound = tool == Tool.Stitch ? patient.Wounds.NextToStitch() : patient.Wounds.NextToDress();
            // A hurt patient can still get a needle with no wound to stitch; the session then runs
            // kit stitching with _wound null. Only the local player's refused needle gets a chat
            // note.
            if (wound == null && (tool != Tool.Stitch || !Hurt(patient)))
            {
                if (tool == Tool.Stitch && _self == PlayerMovement.Local)
                    Net.Chat.ChatNet.Note("{0}", Loc.T(patient == _self ? "You are not hurt." : "They are not hurt."));
                return false;
            }
            // Stop first ends any earlier session, saving its progress and freeing its tended
            // entry, before these fields are overwritten.
            Stop();
            _shown = false;
            _tool = tool;
            _patient = patient;
            Tended.Add(patient);
            Kneel();
            if (wound != null) StartOn(wound);
            else _wound = null;
            // Kit stitching times the whole mend from zero and ignores the stitching progress
            // StartOn loaded.
            if (tool == Tool.Stitch) _progress = 0f;
            return true;
        }

        /// <summary>
        /// Like Begin, but with no range, kit, tended or hurt checks. Update never uses anything up
        /// for it, and it carries on once the wounds run out.
        /// </summary>
        public bool Show(Character patient, Tool tool = Tool.Bandage)
        {
            if (patient == null) patient = _self;
            if (_self == null || !_self.IsAlive || patient == null) return false;
            Stop();
            _shown = true;
            _tool = tool;
            _patient = patient;
            Tended.Add(patient);
            Kneel();
            var wound = NextFor(patient);
            if (wound != null) StartOn(wound);
            else _wound = null;
            return true;
        }

        public bool BeginOnDead(Transform body)
        {
            if (_self == null || !_self.IsAlive || body == null || IsTended(body)) return false;
            Stop();
            _tool = Tool.Bandage;
            _dead = body;
            Tended.Add(body);
            Kneel();
            // Example: with beforeItKnows (3, 7), it understands somewhere between 3 and 7 seconds
            // from now.
            _knowsAt = Time.time + UnityEngine.Random.Range(beforeItKnows.x, beforeItKnows.y);
            return true;
        }

        private void StartOn(Wounds.Wound wound)
        {
            _wound = wound;
            if (_self != null && Winds)
                Audio.GameSounds.At("World/Bandage/Tear", _self.transform.position, 0.9f, 7f, Audio.AudioBus.World);
            // Picks up the progress an earlier Stop saved on this wound.
            _progress = Mathf.Clamp01(_tool == Tool.Stitch ? wound.stitching : wound.dressing);
            _painted = 0;
            _band.Clear();
            var look = wound.part != null ? wound.part.Renderer : null;
            if (!BodyMarks.Takes(look)) return;
            float pixel = BodyMarks.PixelSize(look);
            var bounds = look.bounds;
            var centre = WoundPoint();
            var part = wound.part.transform;
            // Stitches are seven points one pixel apart across the wound, zigzagging: even i goes
            // a pixel up and odd i a pixel down, so i = -3 lands at (-3, -1) pixels.
            if (!Winds)
            {
                for (int i = -3; i <= 3; i++)
                {
                    var point = centre + new Vector2(i * pixel, (i & 1) == 0 ? pixel : -pixel);
                    if (OnFlesh(look, point)) _band.Add(part.InverseTransformPoint(point));
                }
                return;
            }
            // A bandage gets three pixel rows centred on the wound, each spanning the renderer
            // bounds, keeping only points that fall on visible flesh.
            for (int row = 0; row < 3; row++)
            {
                for (float x = bounds.min.x; x <= bounds.max.x; x += pixel)
                {
                    var point = new Vector2(x, centre.y + (row - 1f) * pixel);
                    if (OnFlesh(look, point)) _band.Add(part.InverseTransformPoint(point));
                }
            }
            // Fisher–Yates shuffle, so the cloth fills in scattered over the band rather than
            // sweeping along it.
            for (int k = _band.Count - 1; k > 0; k--)
            {
                int l = UnityEngine.Random.Range(0, k + 1);
                (_band[k], _band[l]) = (_band[l], _band[k]);
            }
        }

        /// <summary>
        /// Turns a world point into sprite texture pixels through the pivot and pixels per unit,
        /// undoing any flips. On an unreadable texture, every point inside the rect counts as
        /// flesh; a readable one needs alpha above one half.
        /// </summary>
        private static bool OnFlesh(SpriteRenderer look, Vector2 world)
        {
            var sprite = look.sprite;
            if (sprite == null) return false;
            Vector2 local = look.transform.InverseTransformPoint(world);
            if (look.flipX) local.x = -local.x;
            if (look.flipY) local.y = -local.y;
            var rect = sprite.textureRect;
            float px = local.x * sprite.pixelsPerUnit + sprite.pivot.x;
            float py = local.y * sprite.pixelsPerUnit + sprite.pivot.y;
            if (px < 0f || py < 0f || px >= rect.width || py >= rect.height) return false;
            if (!sprite.texture.isReadable) return true;
            return sprite.texture.GetPixel((int)(rect.x + px), (int)(rect.y + py)).a > 0.5f;
        }

        private void Kneel()
        {
            // Only the first Kneel of a session records whether the character was already
            // crouched.
            if (_knelt || _self == null) return;
            _knelt = true;
            _wasCrouched = _self.IsCrouching;
        }

        public void Stop()
        {
            if (_faced && _self != null)
            {
                _faced = false;
                _self.ClearFacingOverride();
            }
            if (_knelt && _self != null)
            {
                _knelt = false;
                // Update sets the crouch every frame, and this releases it only if the character
                // wasn't crouching before kneeling.
                if (!_wasCrouched) _self.SetCrouch(false);
            }
            if (_patient != null) Tended.Remove(_patient);
            if (_dead != null) Tended.Remove(_dead);
            // Partial progress is saved on an unfinished wound without lowering what it already
            // had, so a later StartOn resumes from it.
            if (_wound != null && _tool == Tool.Bandage && !_wound.dressed)
                _wound.dressing = Mathf.Max(_wound.dressing, _progress);
            else if (_wound != null && _tool == Tool.Stitch && !_wound.stitched)
                _wound.stitching = Mathf.Max(_wound.stitching, _progress);
            _patient = null;
            _dead = null;
            _wound = null;
            _shown = false;
        }

        private Vector2 WoundPoint()
        {
            if (_wound == null || _wound.part == null)
            {
                if (_patient == null) return transform.position;
                return (Vector2)_patient.transform.position + Vector2.up * 0.5f;
            }
            return _wound.part.transform.TransformPoint(_wound.local);
        }

        private void Update()
        {
            if (_self == null || !Active) return;
            // Any of these breaks off the session, and they are checked before anything else each
            // frame.
            if (!_self.IsAlive || _self.IsStaggered || _self.IsRolling || _self.IsSprinting || _self.IsGuarding
                || _self.AttackPressed || _self.OffAttackPressed)
            {
                Stop();
                return;
            }
            // Weapons are sheathed and the crouch set every frame, so drawing a weapon or standing
            // up is undone while working.
            SheatheAll();
            if (_knelt) _self.SetCrouch(true);
            if (_dead != null)
            {
                TendTheDead();
                return;
            }
            if (_patient != _self
                && (_patient == null || Vector2.Distance(_patient.transform.position, _self.transform.position) > 1.2f))
            {
                Stop();
                return;
            }
            // A patient who dies mid-work becomes a dead body to tend, at the ragdoll's torso when
            // there is one.
            if (!_patient.IsAlive)
            {
                var ragdoll = _patient.GetComponent<Ragdoll>();
                var body = ragdoll != null ? ragdoll.Torso : _patient.transform;
                Stop();
                BeginOnDead(body);
                return;
            }
            // Kit stitching runs one timer for the whole body. Example: on itself with Hands 0.5,
            // it takes 20 × 1.5 = 30 seconds. Only the authority applies the mend, through the
            // roster slot when the body has one, but every peer uses up the kit.
            if (_tool == Tool.Stitch && !_shown)
            {
                Work(_wound != null ? WoundPoint() : (Vector2)_patient.transform.position + Vector2.up * 0.4f);
                float shaking = _self.Impairment != null ? _self.Impairment.Hands : 0f;
                _progress += Time.deltaTime / ((_patient == _self ? KitTakesOnSelf : KitTakes) * (1f + shaking));
                if (_wound != null) Paint();
                if (_progress < 1f) return;
                if (Net.Authority.Decides)
                {
                    var slot = Net.Roster.ByBody(_patient);
                    if (slot != null) MendNet.Whole(slot);
                    else BodyMend.Whole(_patient);
                }
                UseOne();
                Stop();
                return;
            }
            // When the current wound is finished or missing, a shown session with nothing left
            // idles at the body; any other session moves on.
            if (_wound == null || (_tool == Tool.Stitch ? _wound.stitched : _wound.dressed))
            {
                if (_shown && NextFor(_patient) == null)
                {
                    Work((Vector2)_patient.transform.position + Vector2.up * 0.4f);
                    return;
                }
                Next();
                return;
            }
            var at = WoundPoint();
            Work(at);
            float clumsy = _self.Impairment != null ? _self.Impairment.Hands : 0f;
            // A stitch gets here only in a shown session. Example: perStitch 8 on itself with
            // Hands 0.5 takes 8 × 1.5 × 1.5 = 18 seconds; a bandage with sound hands takes
            // perWound, 3.
            float takes = _tool == Tool.Stitch ? perStitch * (_patient == _self ? 1.5f : 1f) : perWound;
            _progress += Time.deltaTime / (takes * (1f + clumsy));
            Paint();
            if (_progress < 1f) return;
            if (_tool == Tool.Stitch)
            {
                _patient.Wounds.Stitch(_wound);
            }
            else
            {
                // The band is copied into a new list because the next StartOn clears _band.
                _wound.band = new List<Vector2>(_band);
                _patient.Wounds.Dress(_wound);
            }
            if (!_shown)
            {
                // Besides runs before UseOne so the item is still in the inventory when its
                // effects are read.
                Besides();
                UseOne();
            }
            Next();
        }

        /// <summary>
        /// Applies the player's tool item's other effects, leaving out Stitch, Bandage and Rush.
        /// Without authority, it does so only when the player tends itself.
        /// </summary>
        private void Besides()
        {
            var item = _self is PlayerMovement ? ToolItem(_tool) : null;
            var stats = _patient != null && _patient.Health != null ? _patient.Health.stats : null;
            if (item == null || stats == null || (!Net.Authority.Decides && _patient != _self)) return;
            foreach (var effect in item.Effects)
            {
                if (effect.type != EffectType.Stitch && effect.type != EffectType.Bandage && effect.type != EffectType.Rush)
                    stats.AddEffect(effect.type, effect.value, effect.duration, effect.cooldown, default(EntityId));
            }
        }

        private void Next()
        {
            var wound = NextFor(_patient);
            if (_shown && wound == null)
            {
                _wound = null;
                return;
            }
            // Ends the session when the wounds run out, or when a real session has used its last
            // tool.
            if (wound == null || (!_shown && !Has(_tool)))
            {
                Stop();
                return;
            }
            StartOn(wound);
        }

        private void TendTheDead()
        {
            if (_dead == null || Vector2.Distance(_dead.position, _self.transform.position) > 1.4f)
            {
                Stop();
                return;
            }
            // Hands work at the body with a small jitter until _knowsAt. Stop then runs before
            // Understood, so listeners find the session already over.
            Work((Vector2)_dead.position + UnityEngine.Random.insideUnitCircle * 0.02f);
            if (Time.time < _knowsAt) return;
            var body = _dead;
            Stop();
            Understood?.Invoke(body);
        }

        private void Work(Vector2 at)
        {
            if (_hands != null)
                _hands.Tend(at, Winds, _wound != null && _wound.part != null ? _wound.part.Renderer : null);
            var toward = at - (Vector2)_self.transform.position;
            // Faces the work only when it is more than 0.02 units away, which avoids a zero
            // direction.
            if (toward.sqrMagnitude > 0.0004f)
            {
                _self.SetFacingOverride(toward);
                _faced = true;
            }
            // Wrap sounds come every 0.6 to 1.1 seconds, and only while winding. The wrapSound
            // asset is used when set, otherwise the named sound.
            if (Time.time < _nextWrap || !Winds) return;
            _nextWrap = Time.time + UnityEngine.Random.Range(0.6f, 1.1f);
            if (wrapSound != null)
            {
                Audio.AudioManager.SpawnSound(wrapSound, at, true, 6f, 0.5f, true, 0.9f, 1.1f, 1f, false, true, null, 1f,
                    Audio.AudioBus.World, false, false);
                return;
            }
            Audio.GameSounds.At("World/Bandage/Wrap", at, 0.9f, 6f, Audio.AudioBus.World);
        }

        private void Paint()
        {
            if (_band.Count == 0 || _wound.part == null || _wound.part.Renderer == null) return;
            var look = _wound.part.Renderer;
            if (!BodyMarks.Takes(look)) return;
            // Paints up to the share reached. Example: 20 points at progress 0.33 gives ceil(6.6)
            // = 7; after resuming at 0.5, the first call paints ten at once.
            int upTo = Mathf.Min(_band.Count, Mathf.CeilToInt(_progress * _band.Count));
            var part = _wound.part.transform;
            while (_painted < upTo)
            {
                BodyMarks.Put(look, part.TransformPoint(_band[_painted]), 0, Mark.Cloth, 255, BodyMarks.From.Outside);
                _painted++;
            }
        }

        /// <summary>
        /// Presses a hand on a wound outside any session. Without a part, the hand goes half a unit
        /// above _self.Drawn. Torso wounds are held low on the part: bounds from y 0 to 2 give y
        /// 0.3.
        /// </summary>
        public void Clutch(Wounds.Wound wound)
        {
            if (wound == null || Active) return;
            SheatheAll();
            var at = _self.Drawn + Vector2.up * 0.5f;
            if (wound.part != null)
            {
                at = wound.part.transform.TransformPoint(wound.local);
                if (wound.region == Hurtbox.Region.Torso && wound.part.Renderer != null)
                {
                    var b = wound.part.Renderer.bounds;
                    at = new Vector2(b.center.x, b.min.y + b.extents.y * 0.3f);
                }
            }
            if (_hands != null) _hands.Tend(at, false, null);
            if (_self.Wounds != null) _self.Wounds.Press(wound);
        }

        private void SheatheAll()
        {
            if (_inventory == null) return;
            if (_inventory.CurrentWeaponHeld != null && _inventory.CurrentWeaponHeld.Weapon != null)
                _inventory.CurrentWeaponHeld.Weapon.Sheathe();
            if (_inventory.OffHandHeld != null && _inventory.OffHandHeld.Weapon != null)
                _inventory.OffHandHeld.Weapon.Sheathe();
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.Audio;
using Net.Combat;
using Core;
using static Core.Enums;
using Audio;
using MyBox;

namespace Player {
	/// <summary>
	/// A crossbow. Holding primary spans the string in strokes, by hand or on a crank, with the muzzle tipped down toward the feet. It then lays a bolt drawn from the quiver on the nut.
	///
	/// Holding primary while it is loaded raises it, and letting go looses the bolt. Secondary lowers it, or starts a reload when it is empty.
	/// </summary>
	public class CrossbowWeapon : ProceduralWeapon, IShooting {
		[Tooltip("Taken from the back and laid in the groove. None = it shoots nothing.")]
		public Arrow arrowPrefab;

		[Header("String")]
		public LineRenderer stringRenderer;
		[Tooltip("The two ends the string is tied to - the tips of the prod.")]
		public Transform stringAnchorStart;
		public Transform stringAnchorEnd;
		[Tooltip("Where the middle of the string lies slack, straight across the prod.")]
		public Transform stringRest;
		[Tooltip("The nut - where the string is caught once spanned, and where the bolt sits.")]
		public Transform nut;
		[Header("Crossbow")]
		[Tooltip("Speed the bolt leaves at - always full, a crossbow has no half measure. Damage scales with it against the arrow's Full Damage Speed.")]
		public float boltSpeed = 41.0f;
		[Tooltip("Stamina the whole span costs, spread over it.")] [Min(0f)]
		public float spanStamina;
		[Tooltip("Degrees the hand sits off the aim line once it is shouldered.")]
		public float aimHandOffset = 6.0f;
		[Tooltip("0 = the hand hauls the string itself. Above that the hand turns a crank of this radius at the Crank, one turn a stroke, and the string winds back on its own.")]
		public float crankRadius;

		[Tooltip("Walk speed multiplier with it shouldered.")] [Range(0f, 1f)]
		public float aimSpeedMultiplier = 0.85f;

		public Transform crank;

		[Tooltip("Spring on the string. Loose damping makes it ring after the shot.")]
		public float stringStiffness = 1400f;
		public float stringDamping = 0.18f;

		[Header("Spanning")]
		[Tooltip("Seconds to haul the string onto the nut, from the moment the hauling starts.")] public float spanDuration = 1.6f;
		[Tooltip("How many strokes the span takes. Each lands with a jolt and a creak.")]
		[Min(1)] public int hauls = 2;
		[Tooltip("Walk speed multiplier while spanning and loading. 0 = rooted to the spot.")]
		[Range(0f, 1f)]
		public float spanSpeedMultiplier = 0.5f;
		[Tooltip("How far it tips toward muzzle-down to span, 0 to 1.")] [Range(0f, 1f)]
		public float spanTip = 0.85f;
		[Tooltip("Where it is held while spanning, from the feet. X mirrors with the facing.")]
		public Vector2 spanHold = new Vector2(0.12f, 0.30f);
		[Tooltip("Degrees each stroke jolts it as it lands.")]
		public float haulKick = 14f;
		[Tooltip("How hard each stroke rocks the body.")] public float haulSway = 0.15f;
		[Tooltip("Spring tipping it down and back up. Below 1 damping it swings past and settles.")]
		public float poseStiffness = 70.0f;
		public float poseDamping = 0.55f;

		[Header("Loose")]
		[Tooltip("How hard the shot shoves the shooter back.")] public float shootKnockback = 2.5f;
		[Tooltip("How hard the shot shakes the body parts.")] public float shootSway = 0.35f;
		[Tooltip("Degrees the muzzle kicks up and over on the shot.")] public float shootKick = 18f;
		[Tooltip("How hard it kicks back along the arm.")] public float shootRecoil = 2.5f;

		[Header("Bolts")]
		[Tooltip("Where a bolt is drawn from, relative to the pivot. X mirrors with the facing.")]
		public Vector2 quiverOffset = new Vector2(-0.18f, -0.05f);
		[Tooltip("Which way a bolt points in the quiver, degrees, facing right. It mirrors when you turn.")]
		public float quiverAngle = 160f;
		[Tooltip("The high point a bolt swings through on its way to the groove, relative to the pivot.")]
		public Vector2 overheadOffset = new Vector2(0.1f, 0.35f);
		[Tooltip("Seconds to lay a bolt in the groove once the hand has it.")] public float loadDuration = 0.35f;

		[Header("Sound")]
		[Tooltip("Each stroke of the span landing - or each turn of the crank.")]
		public AudioResource haulSound;
		[Tooltip("The string dropping onto the nut.")]
		public AudioResource spannedSound;
		[Tooltip("A bolt coming out of the quiver.")]
		public AudioResource loadSound;
		public AudioResource shootSound;
		public float soundRange = 10.0f;

		private const float ReachTimeout = 0.6f;
		private const float LoadPose = 0.3f;
		private const float KickStiffness = 180f;
		private const float KickDamping = 0.3f;

		public bool IsAiming { get; private set; }
		public bool IsReloading => _spanning || _loading;
		public bool Loaded => _loaded;
		public bool Spanned => _spanned;

		public override bool IsRanged => true;
		public override bool OffHandUnder => true;
		public override bool HandlesSecondary => true;

		protected override bool ReadsInputThisFrame => true;
		protected override bool BusyHands => IsReloading;
		protected override float BladeTarget => 0f;
		protected override float HandTarget => IsAiming ? Side * aimHandOffset : base.HandTarget;

		// Drawn down toward the feet as the span pose comes in.
		protected override Vector2 PosedPosition {
			get {
				Vector2 posed = base.PosedPosition;
				// With the pose at rest, the base position is returned untouched.
				if (Mathf.Abs(_pose) < 0.0001f) {
					return posed;
				}

				// Without a player, the pivot stands in for the feet.
				Vector2 feet = player != null ? player.Drawn : (Vector2)pivot.position;
				return Vector2.LerpUnclamped(posed, feet + Mirrored(spanHold), _pose);
			}
		}

		private bool FacingLeft => player != null && player.FacingLeft;

		/// <summary>
		/// Negative infinity keeps Ready false until something has happened.
		/// </summary>
		private float _readyAt = float.NegativeInfinity;
		private bool _spanned;
		private bool _spanning;
		private float _spanProgress;

		private int _stroke;
		private Arrow _bolt;
		private SpriteRenderer _boltSprite;
		private bool _loaded;
		private bool _loading;
		private bool _reaching;
		private float _reachTime;
		private float _loadProgress;
		private float _pose;
		private float _poseVelocity;
		private float _kick;
		private float _kickVelocity;
		private Vector2 _stringPosition;
		private Vector2 _stringVelocity;
		private Vector2 _foreGrip;
		/// <summary>
		/// Two prod tips and the middle of the string.
		/// </summary>
		private readonly Vector3[] _stringPoints = new Vector3[3];

		private Character _rollSource;
		private bool _toldFirst;
		private float _toldAt;
		private bool _lowered;

		// The quiver the current bolt was drawn from.
		private Quiver _from;

		protected override void Awake() {
			base.Awake();

			if (stringRenderer == null) {
				stringRenderer = GetComponentInChildren<LineRenderer>();
			}

			if (offGrip != null) {
				_foreGrip = offGrip.localPosition;
			}

			// It starts slack, with the string at rest.
			_stringPosition = StringTarget(0f);
			UpdateString();
		}

		protected override void OnDisable() {
			base.OnDisable();

			// The bolt falls free, but a spanned string stays spanned.
			CancelReload();
			IsAiming = false;
			if (_bolt != null) {
				_bolt.Drop(Vector2.zero);
				_bolt = null;
			}
			_loaded = false;
		}

		protected override void OnStowed() {
			CancelReload();
			IsAiming = false;
			_lowered = false;
		}

		protected override void HandleAttackInput(float dt) {
			if (!Held) {
				_lowered = false;
			}

			// This is checked before the reload, so secondary while raised never starts a reload.
			if (player.SecondaryPressed && IsAiming) {
				// Lowering it is a decision of its own - the key going back up does not bring it straight back.
				Lower();
				_lowered = true;
				return;
			}

			// Secondary reloads whether or not primary is held.
			if (player.SecondaryPressed && !_loaded && !IsReloading && MountedHands.CanLoad(player)) {
				BeginReload();
			}

			if (!Held) {
				return;
			}

			if (_loaded) {
				// Held with a bolt in raises it, unless it was lowered during this hold.
				if (!_lowered) {
					IsAiming = true;
				}
				_timeSinceAttack = 0f;
			} else if (Pressed && !IsReloading && MountedHands.CanLoad(player)) {
				BeginReload();
			}
		}

		protected override void BeginAttack() {
			if (_loaded) {
				// Only raised while the key is still held.
				IsAiming = Held;
			} else if (!IsReloading && MountedHands.CanLoad(player)) {
				BeginReload();
			}
		}

		protected override void ResetAttackState() {
			CancelReload();
			IsAiming = false;
		}

		protected override void StepBlade(float dt) {
			// Follows the aim and tips toward muzzle-down as the span pose comes in; aimed straight up, the facing picks which way it swings down.
			float horizontal = _aimAngle;
			float above = Mathf.DeltaAngle(horizontal, -90f);
			if (Mathf.Abs(above) > 170f) {
				above = FacingLeft ? 180f : -180f;
			}

			// Aiming level (0) with a full pose and spanTip 0.85 gives 0 + (-90 × 0.85) = -76.5
			// degrees, before the kick is added.
			float target = horizontal + above * _pose * spanTip + Side * _kick;

			// The angle is set outright each frame, and no blade velocity carries over.
			_bladeOffset = Mirror * Mathf.DeltaAngle(WeaponAngle, target);
			_bladeVelocity = 0f;
		}

		protected override void StepAttack(float dt) {
			// && binds tighter than ||, so this reads (Stowed and busy) or (Mounted, reloading and
			// no longer allowed to load). Either way it stands down through OnStowed.
			if (Stowed && (IsAiming || IsReloading) || Mounted && IsReloading && !MountedHands.CanLoad(player)) {
				OnStowed();
			}

			// Only the span runs at the mounted load pace. Laying the bolt keeps real time.
			StepSpan(dt * MountedHands.LoadPace(player));
			StepLoad(dt);
			// This is stamped every frame the weapon is busy, so Ready(grace) stays true for grace
			// seconds afterwards.
			if (_loaded || IsReloading || IsAiming || Held) {
				_readyAt = Time.time;
			}

			if (IsReloading) {
				_timeSinceAttack = 0f;
				Slow(spanSpeedMultiplier);
			} else if (IsAiming) {
				_timeSinceAttack = 0f;
				Slow(aimSpeedMultiplier);
				if (!Held) {
					Shoot();
				}
			}

			// Full tip while spanning, LoadPose (0.3) while laying a bolt, and upright otherwise.
			float poseTarget = _spanning ? 1f : _loading ? LoadPose : 0f;
			Spring.Step(ref _pose, ref _poseVelocity, poseTarget, poseStiffness, poseDamping, dt);
			Spring.Step(ref _kick, ref _kickVelocity, 0f, KickStiffness, KickDamping, dt);

			// Tied to the prod at both ends and on the nut when spanned - the middle is what gives at each.
			float span = _spanned ? 1f : _spanning ? StrokeEase(_spanProgress) : 0f;
			Spring.Step(ref _stringPosition, ref _stringVelocity, StringTarget(span), stringStiffness, stringDamping, dt);

			PlaceOffHand();
			UpdateString();
		}

		protected override void AfterPose() {
			PlaceBolt();
		}

		protected override void ApplySorting(int order) {
			// Negative orders are pushed to -4 or lower. With that, the string (+2) and bolt (+3)
			// stay below zero when the weapon itself is behind.
			if (order < 0)
				order = Mathf.Min(order, -4);
			base.ApplySorting(order);
			if (weaponSprite == null) {
				return;
			}

			int sorting = weaponSprite.sortingOrder;
			bool behind = DrawnAmount < 0.5f;

			if (stringRenderer != null) {
				stringRenderer.sortingLayerID = weaponSprite.sortingLayerID;
				stringRenderer.sortingOrder = behind ? sorting : sorting + 2;
			}

			if (_bolt != null && _boltSprite != null) {
				_boltSprite.sortingLayerID = weaponSprite.sortingLayerID;
				_boltSprite.sortingOrder = sorting + 3;
			}
		}

		private void Slow(float multiplier) {
			if (playerStats != null && multiplier < 1f) {
				// The effect takes a percentage. A multiplier of 0.85 gives -15.
				playerStats.AddEffect(EffectType.MovementSpeedMultiplier, -(1f - multiplier) * 100f, 0f, 0f, default);
			}
		}

		[ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
		public void BeginReload() {
			if (_loaded || IsReloading) {
				return;
			}

			IsAiming = false;
			ListenForRolls();

			if (_spanned) {
				// The string is already drawn - this is laying the bolt, the same gesture a bow loads with.
				BeginLoad();
				return;
			}

			_spanning = true;
			_spanProgress = 0f;
			_stroke = 0;
			_timeSinceAttack = 0f;
		}

		public void Lower() {
			IsAiming = false;
		}

		public void CancelReload() {
			StopListeningForRolls();
			_spanning = false;
			_spanProgress = 0f;

			if (_loading) {
				if (hands != null) {
					hands.StopReachingForItem();
				}
				if (_bolt != null) {
					_bolt.Drop(Vector2.zero);
				}
				_bolt = null;
				_loading = false;
			}
		}

		private void StepSpan(float dt) {
			if (!_spanning) {
				return;
			}

			if (IsSheathed) {
				CancelReload();
				return;
			}

			// Nothing is done to the string until the pose is down - the hand would otherwise already be turning its crank when it landed.
			if (_spanProgress <= 0f && _pose < ReachTimeout) {
				return;
			}

			// Stamina is spent in proportion to each progress step, so a full span costs about
			// spanStamina in total. A spanDuration of 0 or less finishes in one step.
			float rate = spanDuration > 0f ? dt / spanDuration : 1f;
			_spanProgress = Mathf.Min(1f, _spanProgress + rate);

			if (player != null && player.Stamina != null && spanStamina > 0f) {
				player.Stamina.Spend(spanStamina * rate);
			}

			// Gameplay-wise whether the stroke came by the hand or the crank is this, and nothing else.
			int strokes = Mathf.Min(hauls, Mathf.FloorToInt(_spanProgress * hauls + 0.0001f));
			if (strokes > _stroke) {
				_stroke = strokes;
				// The opposite sign to the shot's kick, so each stroke jolts the muzzle the other
				// way. With haulKick 14 that is -168 added to the kick velocity.
				_kickVelocity -= haulKick * 12f;
				_poseVelocity += 2f;
				ShoveBody(Vector2.down, haulSway);
				PlaySound(strokes >= hauls && spannedSound != null ? spannedSound : haulSound);
			}

			if (_spanProgress < 1f) {
				return;
			}

			_spanning = false;
			_spanned = true;
			// On to the bolt in the same gesture - the string stays drawn while it is laid.
			BeginLoad();
		}

		// What the span looks like at a given progress: the crank completes each turn where it is; the hand gets a push-pull curve with a dwell between strokes, from 0 to 1.
		// The hand strokes use SmoothStep's flat slopes at both ends to tell a stroke from a motionless hand; a crank never stops turning.
		private float StrokeEase(float progress) {
			if (crankRadius > 0f) {
				return progress;
			}

			float stroked = progress * hauls;
			float stroke = Mathf.Floor(stroked);
			// With hauls = 2: progress 0.25 gives 0.25, but progress 0.1 gives only about 0.052,
			// because each stroke starts and ends slowly.
			return Mathf.Min(1f, (stroke + Mathf.SmoothStep(0f, 1f, stroked - stroke)) / hauls);
		}

		// The string's two ends stay tied to the prod tips; only its middle travels between the slack bow and the line over the nut.
		private Vector2 StringTarget(float span) {
			Vector2 rest = stringRest != null ? (Vector2)transform.InverseTransformPoint(stringRest.position) : Vector2.zero;
			Vector2 held = nut != null ? (Vector2)transform.InverseTransformPoint(nut.position) : rest;
			return Vector2.LerpUnclamped(rest, held, span);
		}

		// The hand stays on its fore grip unless spanning - by hand it rides the string as it pulls; on the crank it circles the crank and the string comes back on its own.
		private void PlaceOffHand() {
			if (offGrip == null) {
				return;
			}

			if (!_spanning) {
				offGrip.localPosition = _foreGrip;
				return;
			}

			if (crankRadius > 0f && crank != null) {
				Vector2 at = transform.InverseTransformPoint(crank.position);
				// One full turn per stroke, so 2 hauls sweep 4π over the span.
				float turn = _spanProgress * hauls * Mathf.PI * 2f;
				offGrip.localPosition = at + new Vector2(Mathf.Cos(turn), Mathf.Sin(turn)) * crankRadius;
				return;
			}

			// Spanning by hand, the hand follows the string's middle as it springs toward the nut.
			offGrip.localPosition = _stringPosition;
		}

		private void UpdateString() {
			if (stringRenderer == null || stringAnchorStart == null || stringAnchorEnd == null) {
				return;
			}

			_stringPoints[0] = transform.InverseTransformPoint(stringAnchorStart.position);
			_stringPoints[1] = _stringPosition;
			_stringPoints[2] = transform.InverseTransformPoint(stringAnchorEnd.position);

			// The count is only written when it differs.
			if (stringRenderer.positionCount != _stringPoints.Length) {
				stringRenderer.positionCount = _stringPoints.Length;
			}

			stringRenderer.SetPositions(_stringPoints);
		}

		private void BeginLoad() {
			if (arrowPrefab == null) {
				// Nothing to shoot - the weapon still reports loaded so the reload completes, but no arrow object exists.
				_loaded = true;
				StopListeningForRolls();
				return;
			}

			// The quiver is noted before drawing from it. If Draw fails, nothing is laid and
			// _spanned stays set, so the next reload goes straight to laying a bolt.
			_from = Quiver.On(player, true);
			ItemData kind;
			Arrow carried;
			if (!Quiver.Draw(player, true, out kind, out carried)) {
				StopListeningForRolls();
				return;
			}

			// A carried arrow of its own kind wins over the prefab. It appears at the quiver mouth
			// and is parented keeping its world pose.
			_bolt = Instantiate(carried != null ? carried : arrowPrefab, QuiverPoint, Quaternion.Euler(0f, 0f, QuiverAngle));
			_bolt.Kind = kind;
			_bolt.Carry();
			_bolt.IsBolt = true;
			_bolt.transform.SetParent(transform, true);
			_boltSprite = _bolt.GetComponentInChildren<SpriteRenderer>();

			_loading = true;
			_reaching = true;
			_reachTime = 0f;
			_loadProgress = 0f;

			if (hands != null) {
				hands.ReachForTransform(_bolt.transform);
			}

			PlaySound(loadSound);
		}

		private void StepLoad(float dt) {
			// Sheathing with a bolt on the nut puts it back in the quiver. The string stays
			// spanned.
			if (IsSheathed && _loaded && _bolt != null) {
				Quiver.Return(player, true, _bolt);
				_bolt = null;
				_loaded = false;
				IsAiming = false;
			}

			if (!_loading) {
				return;
			}

			if (IsSheathed || _bolt == null) {
				CancelReload();
				return;
			}

			if (_reaching) {
				_reachTime += dt;
				// Nothing to lay until the hand has the bolt - waiting here keeps the crossbow pose up, so the reach reads.
				if (hands != null && !hands.IsAttached && _reachTime < ReachTimeout) {
					return;
				}

				_reaching = false;
			}

			// A loadDuration of 0 or less lays the bolt at once.
			_loadProgress = loadDuration > 0f ? Mathf.Min(1f, _loadProgress + dt / loadDuration) : 1f;

			if (_loadProgress < 1f) {
				return;
			}

			_loading = false;
			_loaded = true;
			StopListeningForRolls();
			if (hands != null) {
				hands.StopReachingForItem();
			}
		}

		// While it is laid the bolt swings from the quiver through the arc's high point to the nut. Loaded, it simply sits there.
		private void PlaceBolt() {
			if (_bolt == null) {
				return;
			}

			_bolt.KeepSize();

			float z = _bolt.transform.position.z;
			float angle = BladeAngle - 90f;
			Vector2 seat = nut != null ? (Vector2)nut.position : (Vector2)transform.position;

			if (_loaded) {
				_bolt.transform.SetPositionAndRotation(new Vector3(seat.x, seat.y, z), Quaternion.Euler(0f, 0f, angle));
				return;
			}

			float t = Mathf.SmoothStep(0f, 1f, _loadProgress);
			Vector2 position = QuadraticBezier(QuiverPoint, ArcTop(seat), seat, t);
			// From a side quiver the bolt keeps its quiver angle for the first quarter of the arc,
			// then eases round. Otherwise it turns evenly along the arc.
			float rotation = Mathf.LerpAngle(QuiverAngle, angle, From != null && From.AtTheSide ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, t)) : t);
			_bolt.transform.SetPositionAndRotation(new Vector3(position.x, position.y, z), Quaternion.Euler(0f, 0f, rotation));
		}

		private Vector2 Mirrored(Vector2 offset) {
			return new Vector2(FacingLeft ? -offset.x : offset.x, offset.y);
		}

		// From the quiver's own mouth when there is one, and from the offset beside the pivot when there is not.
		private Quiver From => _from != null && _from.isActiveAndEnabled && _from.Stowed ? _from : null;
		private Vector2 QuiverPoint => From != null ? From.MouthPoint : (Vector2)pivot.position + Mirrored(quiverOffset);
		private float QuiverAngle => From != null ? From.MouthAngle : (FacingLeft ? -quiverAngle : quiverAngle);

		// Where a bolt swings through on its way down - a hip quiver dips each shot past its own shoulder rather than clawing it around from behind, so the path goes through its higher side instead.
		private Vector2 ArcTop(Vector2 seat) {
			if (From == null || !From.AtTheSide) {
				return (Vector2)pivot.position + Mirrored(overheadOffset);
			}
			// With the default overhead height of 0.35, the high point sits 0.28 out from the
			// mouth.
			return QuiverPoint + From.MouthOut * (overheadOffset.y * 0.8f);
		}

		private static Vector2 QuadraticBezier(Vector2 a, Vector2 b, Vector2 c, float t) {
			float u = 1f - t;
			return u * u * a + 2f * u * t * b + t * t * c;
		}

		public void Shoot() {
			IsAiming = false;
			// When Shots.Told is set, nothing is loosed and the bolt stays on the nut. Only the
			// aim is dropped.
			if (!_loaded || Shots.Told(player)) {
				return;
			}

			if (_bolt != null) {
				ushort seq;
				int bought;
				// The sequence number ties this flight to its sync message. The bought count is
				// passed into Stray.
				seq = Shots.Next(player, out bought);
				ArrowFlight flight = RP.Skills.Glue.SkillArms.Stray(_bolt.Aim(boltSpeed, player), player, this, bought);
				_bolt.Loose(in flight, player);
				Shots.Loosed(player, this, seq, in flight, new[] { _bolt });
				_bolt = null;
			}

			_loaded = false;
			_spanned = false;
			Released();

			if (player != null) {
				player.AddKnockback(AimDirection * -shootKnockback);
			}
		}

		private void Released() {
			// Past its nearest point and back at rest - the same give a bowstring has when the arrow goes.
			_stringVelocity += StringTarget(0f) - StringTarget(1f);

			StartAttack(swingCooldown);
			_kickVelocity += shootKick * 12f;
			_reachVelocity -= shootRecoil;
			ShoveBody(AimDirection, shootSway);
			PlaySound(shootSound);

			Noise.Make(transform.position, 4f, NoiseKind.Scuffle, player);
		}

		// Ammunition

		public Arrow Ammunition => arrowPrefab;
		public float MostSpeed => boltSpeed;
		public int MostArrows => 1;
		public float Spread(int count) { return 0f; }
		public float Variance(int count) { return 0f; }
		/// <summary>
		/// Defaults give (1.6 + 0.35) × 0.8 = 1.56 s, with 0.5 s as the floor.
		/// </summary>
		public float LeastGap => Mathf.Max(0.5f, (spanDuration + loadDuration) * 0.8f);

		public bool Ready(float grace) {
			return _loaded || IsReloading || Time.time - _readyAt <= grace;
		}

		/// <summary>
		/// This clears every span and load state and plays the release without spawning a flight. A
		/// held bolt is destroyed here, not dropped.
		/// </summary>
		public void Loosed(int count, float speed) {
			IsAiming = false;
			
			_toldFirst = true;
			_toldAt = Time.time;
			
			StopListeningForRolls();
			_spanning = false;
			_spanProgress = 0f;

			if (_loading && hands != null) {
				hands.StopReachingForItem();
			}

			if (_bolt != null) {
				Destroy(_bolt.gameObject);
			}

			_bolt = null;
			_loading = false;
			_loaded = false;
			_spanned = false;
			
			Released();
		}

		public void NetworkDraw(bool reloading, bool aiming) {
			if (IsSheathed || !isActiveAndEnabled) {
				return;
			}
			
			// For half a second after Loosed, aiming reports are ignored so that they do not start
			// a fresh reload. A report without aiming, or any later report, clears the flag.
			if (_toldFirst) {
				if (aiming && Time.time - _toldAt < 0.5f) {
					return;
				}
				
				_toldFirst = false;
			}

			if (reloading || aiming) {
				if (!_loaded && !IsReloading) {
					BeginReload();
				}
			}
		}

		private void PlaySound(AudioResource sound) {
			if (sound == null) {
				return;
			}
			
			AudioManager.SpawnSound(sound, transform.position, true, soundRange, 1f, true, 0.9f, 1.1f, 1f,
				false, true, null, 1f, AudioBus.Combat, false, false);
		}

		private void ListenForRolls() {
			// It subscribes once per player. A different player unsubscribes the old one first.
			if (_rollSource == player) {
				return;
			}

			StopListeningForRolls();

			if (player == null) {
				return;
			}

			// A roll cancels the reload, whether spanning or laying.
			player.RollStarted += CancelReload;
			_rollSource = player;
		}

		private void StopListeningForRolls() {
			if (_rollSource == null) {
				return;
			}

			_rollSource.RollStarted -= CancelReload;
			_rollSource = null;
		}
	}
}

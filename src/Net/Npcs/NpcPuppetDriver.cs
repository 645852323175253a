namespace Net.Npcs
{
    using Bodies;
    using Combat;
    using Player;
    using UnityEngine;
    using Wire;

    /// <summary>Drives an NPC's body on a peer from the sampled <see cref="NpcPose"/> while its brain stays off: movement, aim, weapon, seat, falls, flames, hiding and death all follow the host's sample.</summary>
    public sealed class NpcPuppetDriver : PuppetDriver
    {
        private bool _looked;
        private NpcBrain _brain;
        private Visor _visor;
        private FallOver _fall;
        private Crawl _crawl;
        private SpotUser _spotUser;
        /// <summary>
        /// _hasWas stays false until the first host step is applied, since before that there are no
        /// previous flags to take edges against.
        /// </summary>
        private bool _hasWas;
        private ushort _was;
        private uint _spot;
        private bool _deadShown;
        private bool _hidden;
        private uint _targetId;
        private Character _target;
        private ProceduralWeapon _weapon;
        private float _weaponCheck;
        /// <summary>
        /// Each driver has its own replay, so every NPC keeps its own swing sequence.
        /// </summary>
        private readonly SwingReplay _swings = new SwingReplay();
        private readonly System.Collections.Generic.List<Renderer> _hiddenRenderers = new System.Collections.Generic.List<Renderer>();
        private readonly System.Collections.Generic.List<Collider2D> _hiddenColliders = new System.Collections.Generic.List<Collider2D>();

        /// <summary>Creates the driver for the body with the given network id.</summary>
        public NpcPuppetDriver(NetId id = default) : base(id) { }

        /// <summary>Swings shipped and witnessed for this body.</summary>
        public int Swings => _swings.Swings;

        /// <summary>The body is let go: anything this driver hid is shown again.</summary>
        public void Let(Character body)
        {
            if (body != null) { Hidden(body, false); }
        }

        /// <summary>The outfit has been redressed, so the held weapon is looked up again.</summary>
        public void Rearmed() => _weaponCheck = 0f;

        /// <summary>The held weapon, looked up at most every half second unless the cached one is gone, disabled or stowed.</summary>
        private ProceduralWeapon Wielded(Character body)
        {
            float now = Time.time;
            // A destroyed weapon still holds a reference but compares equal to null under Unity's
            // rules, so it is looked up again at once. An empty cache waits for the half-second
            // check like any other.
            if (!ReferenceEquals(_weapon, null) && (_weapon == null || !_weapon.enabled || _weapon.Stowed) || now >= _weaponCheck)
            {
                _weaponCheck = now + 0.5f;
                _weapon = ProceduralWeapon.Wielded(body);
            }
            return _weapon;
        }

        /// <inheritdoc />
        protected override void Intent(Character body, bool fresh, ref BodyIntent intent)
        {
            Look(body);
            NpcPose pose = NpcStates.Read(Sample.Discrete);
            // Flag 16 marks the NPC dead. A dead body gets no movement, windup or draw, and only
            // the steps up to Die below run for it.
            bool alive = !pose.Has(16);

            // Standing height, vaulting and what it carries are told to the body every frame.
            body.TellHeight(pose.StandingHeight);
            if (body.Vault != null) { body.Vault.Told(pose.Vaulting, pose.VaultWay); }

            if (body.Carrying != null) { body.Carrying.Told(pose.Carried); }

            // Movement, stance, aim and the weapon's windup follow the sample.
            intent.Move = alive ? pose.Move : Vector2.zero;
            intent.Sprint = pose.Has(1);
            intent.Crouch = pose.Has(2);
            intent.Block = pose.Has(4);
            // The aim keeps the host's offset from its own position and is laid on where this body
            // is now. For a sample at (10, 0) aiming at (13, 4), with the body at (9.5, 0), the
            // aim is (12.5, 4).
            intent.AimPoint = (Vector2)body.transform.position + (pose.AimPoint - pose.Position);
            intent.Stance = pose.Lane;
            Character target = TargetOf(pose.Target);
            // Flag 16384 locks aim onto the target, and only while that target is alive.
            if (pose.Has(16384) && target != null && target.IsAlive)
            {
                intent.AimTarget = target;
            }

            ProceduralWeapon weapon = Wielded(body);
            // A swing in progress keeps its own windup, and the sample does not write over it.
            if (weapon != null && !weapon.IsAttacking)
            {
                weapon.Windup = alive ? pose.Weapon.Windup : 0f;
            }
            if (alive) { Ranged(weapon, pose.Weapon.Bow, ref intent); }
            // Everything above runs every frame. What follows runs only on a new host step, so
            // edges are not taken twice from one sample.
            if (!fresh) { return; }

            // What is new at a host step: edges are taken against the flags of the previous step.
            ushort was = _hasWas ? _was : (ushort)0;
            _was = pose.Flags;
            bool first = !_hasWas;
            _hasWas = true;
            Mind(pose, target);
            // Hiding needs the NPC alive as well as flag 128, so a dead body is shown again.
            Hidden(body, alive && pose.Has(128));
            // A dead NPC stops here, since Die leaves the seat and puts out flames itself.
            if (!alive) { Die(body, pose); return; }
            Blade(weapon, pose.Weapon, fresh);
            Shut(pose.Has(512));
            Seat(pose.Spot, first);
            Down(body, pose, was, first);
            // Flames are lit whenever the flag is set. They are put out only if the previous step
            // had the flag or this is the first step, so flames lit here by anything else are left
            // alone.
            Flames(body, pose.Has(64), (was & 64) != 0 || first);

            // Stamina follows the latest record while the body has health.
            EntityState state = Sample.Discrete;
            // A record with zero health leaves stamina as it is.
            if (body.Stamina != null && state.Health != 0) { body.Stamina.Sync(Quant.Unit(state.Stamina) * body.Stamina.Max); }
        }

        /// <summary>Applies the sampled draw to a held bow or crossbow.</summary>
        private static void Ranged(ProceduralWeapon weapon, float draw, ref BodyIntent intent)
        {
            if (weapon is BowWeapon bow)
            {
                // The draw arrives in fifteenths. Any step from 1/15 counts as drawing, since it
                // is above 1/30. The amount itself is passed only from 2/15, which is above 0.1,
                // and -1 is passed below that.
                bow.NetworkDraw(draw >= 0.033333335f, draw >= 0.10000001f ? draw : -1f);
            }
            else if (weapon is CrossbowWeapon crossbow)
            {
                // 0.5 falls between steps 7/15 and 8/15. Steps 8 and up are wound and hold the
                // attack, while steps 1 to 7 are winding.
                bool wound = draw >= 0.5f;
                crossbow.NetworkDraw(draw > 0f && !wound, wound);
                intent.AttackHeld = wound;
            }
        }

        /// <summary>Fetches the body's parts once.</summary>
        private void Look(Character body)
        {
            if (_looked) { return; }
            // Parts are fetched on the first call only, so parts added to the body afterwards are
            // not seen.
            _looked = true;
            _brain = body as NpcBrain;
            _visor = Visor.Movable(body, true);
            _fall = body.GetComponentInChildren<FallOver>(true);
            _crawl = body.GetComponentInChildren<Crawl>(true);
            _spotUser = body.GetComponent<SpotUser>();
        }

        /// <summary>Who an NPC stares at: a player as much as an NPC. The resolved body is cached until the id changes or the body is gone.</summary>
        private Character TargetOf(uint id)
        {
            if (id == 0) { _targetId = 0; _target = null; return null; }
            // Unity's null check also catches a destroyed body, which is then resolved again by
            // id.
            if (_targetId != id || _target == null) { _targetId = id; _target = NpcNet.CharacterOf(id); }
            return _target;
        }

        /// <summary>Mirrors the host's mind state, target and look direction onto the brain.</summary>
        private void Mind(NpcPose p, Character target)
        {
            if (_brain == null) { return; }
            int raw = p.Mind.State;
            // A state number outside the enum falls back to the default, so no undefined value
            // reaches the brain.
            NpcBrain.State state = System.Enum.IsDefined(typeof(NpcBrain.State), raw) ? (NpcBrain.State)raw : default(NpcBrain.State);
            _brain.NetMirror(state, target, p.Mind.Edgy);
            _brain.NetLook(p.Look);
        }

        /// <summary>Plays a swing that is new since the last on the held melee weapon; otherwise keeps the weapon drawn or sheathed and its grip as the host has it.</summary>
        private void Blade(ProceduralWeapon weapon, NpcWeapon w, bool fresh)
        {
            NpcWeapon swing = default;
            // The swing word is read before the weapon check so the sequence stays current while
            // nothing is held. A swing shipped then is not played later.
            bool swung = fresh && _swings.Next(Sample.Discrete.Weapon, out swing);
            if (weapon == null) { return; }
            // Only a melee weapon plays the swing, and a played swing skips drawing, sheathing and
            // grip for this step.
            if (swung && weapon is MeleeWeapon melee)
            {
                melee.PlaySwing((Strike)swing.Strike, swing.Lane, swing.Grip, swing.SidePositive ? 1 : -1);
                return;
            }
            // While an attack runs, draw state and grip are left to it.
            if (!weapon.IsAttacking)
            {
                if (w.Drawn)
                {
                    if (!weapon.IsSheathed) { weapon.KeepDrawn(); }
                    else if (!weapon.WantsHands) { weapon.Draw(); }
                }
                else if (!weapon.IsSheathed && (weapon.IsDrawn || !weapon.WantsHands)
                    && !(weapon is MeleeWeapon held && held.Committed))
                {
                    weapon.Sheathe();
                }
                // A grip beyond what this weapon has is ignored.
                if (weapon is MeleeWeapon gripWeapon && gripWeapon.Grip != w.Grip && w.Grip < gripWeapon.GripCount)
                {
                    gripWeapon.SwitchGrip(w.Grip);
                }
            }
        }

        /// <summary>Opens or shuts the visor when it differs from the host's.</summary>
        private void Shut(bool shut)
        {
            if (_visor != null && _visor.closed != shut) { _visor.Sync(shut); }
        }

        /// <summary>Sits down where the host's NPC sits, at the step where it changed, and gets back up when it leaves the seat.</summary>
        private void Seat(uint key, bool first)
        {
            if (_spotUser == null) { return; }
            if (key == _spot) { return; }
            // The old seat is left before the new one is looked up.
            if (_spot != 0 && _spotUser.HoldsBody) { _spotUser.Leave(); }
            // The key is kept even when no seat matches it, so an unknown key is not searched for
            // again until the host's key changes.
            _spot = key;
            if (key == 0) { return; }
            Spot spot = FindSpot(key);
            if (spot != null) { _spotUser.Use(spot, first); }
        }

        /// <summary>The seat with a network key.</summary>
        /// <remarks>
        /// Keys are computed once per seat and cached; the cache is cleared when it has grown well past the current seat count.
        /// </remarks>
        private static Spot FindSpot(uint key)
        {
            System.Collections.Generic.List<Spot> all = Spot.All;
            // The cache is dropped once it passes twice the seat count plus 64, for example past
            // 144 keys for 40 seats, so keys of destroyed seats do not pile up.
            if (SpotKeyOf.Count > all.Count * 2 + 64) { SpotKeyOf.Clear(); }
            for (int i = 0; i < all.Count; i++)
            {
                Spot spot = all[i];
                if (spot == null) { continue; }
                if (!SpotKeyOf.TryGetValue(spot, out uint found))
                {
                    Vector3 at = spot.transform.position;
                    // The key comes from the seat's id and position when first met, through the
                    // same SpotKeys.Of as NpcTrack.SpotKey, so both agree only while the seat has
                    // not moved since.
                    SpotKeyOf[spot] = found = SpotKeys.Of(spot.id, at.x, at.y);
                }
                if (found == key) { return spot; }
            }
            return null;
        }

        /// <summary>Clears the seat key cache so a new session does not hand out seats of the last one.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => SpotKeyOf.Clear();

        /// <summary>Starts the crawl when the NPC starts crawling, and lies the body down when it is knocked down without crawling.</summary>
        private void Down(Character body, NpcPose p, ushort was, bool first)
        {
            bool crawling = p.Has(32);
            if (crawling)
            {
                // Crawling starts on the flag's rising edge or the first step, and only if the
                // body is not crawling already.
                if (first || (was & 32) == 0)
                {
                    if (_crawl != null && !_crawl.IsCrawling) { CombatNet.Replay(() => _crawl.Begin(false)); }
                }
            }
            // Flag 8 lies the body down only when it is not crawling, again on its rising edge.
            if (p.Has(8) && !crawling)
            {
                if (first || (was & 8) == 0)
                {
                    if (_fall != null && !_fall.IsDown)
                    {
                        // Motion slower than 0.1 units a second (a square under 0.01) counts as
                        // standing still, and the body then falls backwards from its facing.
                        Vector2 way = p.Velocity.sqrMagnitude > 0.01f ? p.Velocity : -body.FacingVector;
                        CombatNet.Replay(() => _fall.Fall(way));
                    }
                }
            }
        }

        /// <summary>Flames follow their flag: the burning emitters are idle without it.</summary>
        private static void Flames(Character body, bool burning, bool wasOrFirst)
        {
            if (burning == Burning.IsBurning(body)) { return; }
            if (burning || wasOrFirst) { Burning.Show(body, burning); }
        }

        /// <summary>Hides or shows the body's renderers and colliders as the host's NPC is hidden.</summary>
        /// <remarks>
        /// Only what this switched off is remembered and switched back on, so what was already off stays off.
        /// </remarks>
        private void Hidden(Character body, bool hidden)
        {
            // Nothing is done unless the hidden state changes, so the lists are filled once per
            // hiding.
            if (hidden == _hidden) { return; }
            _hidden = hidden;
            if (hidden)
            {
                foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>())
                {
                    if (!renderer.enabled) { continue; }
                    renderer.enabled = false;
                    _hiddenRenderers.Add(renderer);
                }
                foreach (Collider2D collider in body.GetComponentsInChildren<Collider2D>())
                {
                    if (!collider.enabled) { continue; }
                    collider.enabled = false;
                    _hiddenColliders.Add(collider);
                }
                return;
            }
            // Components destroyed while hidden are skipped.
            foreach (Renderer renderer in _hiddenRenderers) { if (renderer != null) { renderer.enabled = true; } }
            foreach (Collider2D collider in _hiddenColliders) { if (collider != null) { collider.enabled = true; } }
            _hiddenRenderers.Clear();
            _hiddenColliders.Clear();
        }

        /// <summary>Lands a death once: leaves any seat, puts out flames and kills the body in the direction of the sample's motion, or away from its facing when it stands still.</summary>
        private void Die(Character body, NpcPose p)
        {
            // This runs once per driver, and later dead samples do nothing.
            if (_deadShown) { return; }
            _deadShown = true;
            if (_spotUser != null && _spotUser.HoldsBody) { _spotUser.Leave(true); }
            Burning.Show(body, false);
            Damagable health = body.Health;
            // A body already dead here still leaves its seat and has its flames put out, but is
            // not killed again.
            if (health == null || health.IsDead) { return; }
            Vector2 way = p.Velocity.sqrMagnitude > 0.01f ? p.Velocity.normalized : -body.FacingVector;
            CombatNet.Replay(() => health.KillFrom(way));
        }

        /// <summary>
        /// This is static, so every driver shares the key cache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Spot, uint> SpotKeyOf = new System.Collections.Generic.Dictionary<Spot, uint>();
    }
}

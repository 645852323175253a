#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// Puts living characters into the world.
    /// </summary>
    public sealed class BodySpawner : Modes.IBodySpawner, Modes.IBodyRebinder
    {
        /// <summary>The one instance.</summary>
        public static readonly BodySpawner Instance = new BodySpawner();

        /// <summary>
        /// Private so that Instance stays the only spawner the game rules are handed.
        /// </summary>
        private BodySpawner() { }

        /// <summary>
        /// Hand the game rules the way to make bodies.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered at subsystem registration, before any scene loads, so the rules have a
            // spawner before they first ask.
            Modes.ModeHooks.Bodies = Instance;
        }

        /// <summary>The spare camera kept showing the round after this side's own body went.</summary>
        private static GameObject? _parked;

        /// <summary>
        /// Drop what outlives a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _parked = null; }

        /// <summary>Spawn the body for this slot, as the authority.</summary>
        /// <returns>The body, or null - no slot, or no body could be made.</returns>
        public PlayerMovement? Spawn(PlayerSlot slot, Modes.SpawnPlan plan, BodyMode mode)
        {
            if (slot == null) return null;
            BodySpec spec = new()
            {
                Mode       = mode,
                Owner      = mode == BodyMode.Puppet ? slot.Peer : 0,
                At         = plan.Position,
                Facing     = plan.Facing.sqrMagnitude > 0.01f ? plan.Facing : Vector2.down,
                StartingKit = Modes.GameModes.Allows(Modes.Feature.StartingKit),
                Name       = CharacterName.Of(slot),
            };
            PlayerMovement? body = SpawnPlayer(in spec);
            if (body == null) return null;

            // The entity is registered only after the body is built, so a failed build leaves no
            // entity behind.
            ushort idx  = PrefabTable.IndexOf("body/Player");
            NetId  bid  = NetEntities.Add(body.gameObject, Net.Wire.EntityKind.Player, Net.Wire.Binding.Body(idx, 0u), spec.Owner);
            // Must follow Add: the id only exists once the entity layer has handed it out.
            Name(body, bid);
            slot.BodyId = bid;
            return body;
        }

        /// <summary>Take a body out of the world, as the authority.</summary>
        public void Despawn(PlayerSlot? slot, PlayerMovement? body)
        {
            if (body == null) return;
            NetBody? nb = NetBody.Of(body);
            // A body with no id is not removed from the entity layer; Leave clears the id, so this
            // also covers a body that is already leaving.
            if (nb != null && !nb.Id.IsNone)
                NetEntities.Remove(nb.Id, DespawnReason(body));
            // The slot is only cleared while it still points at this body; it may already hold a
            // newer one.
            if (slot != null && nb != null && slot.BodyId == nb.Id) slot.BodyId = NetId.None;
            Remove(body);
        }

        /// <summary>What a removed body is reported as: 3 when it died, 2 when it was only taken out.</summary>
        public static byte DespawnReason(Character? body)
            => body != null && !body.IsAlive ? (byte)3 : (byte)2;

        /// <summary>Keep a body attached to the slot that was handed its id.</summary>
        public void Rebind(PlayerSlot slot, PlayerMovement body)
        {
            if (slot == null || body == null) return;
            if (NetBody.Of(body) is { } nb) {
                string name    = CharacterName.Of(slot);
                // The entity is only touched when the name actually changed.
                bool   renamed = nb.PlayerName != name;
                nb.PlayerName  = name;
                // Same owner rule as Spawn: the slot's peer for a puppet, 0 for anything else.
                nb.Owner = body.NetMode == BodyMode.Puppet ? slot.Peer : 0;
                if (!nb.Id.IsNone)
                {
                    NetEntities.SetOwner(nb.Id, nb.Owner);
                    slot.BodyId = nb.Id;
                    if (renamed) Net.Replication.NetEntities.Touch(nb.Id);
                }
            }
            // The follower restarts from where the body is now: the rigidbody position if there is
            // one, otherwise the transform's.
            if (body.Driver is FollowDriver drive) drive.Rebind(slot.Peer, body.rb != null ? body.rb.position : (Vector2)body.transform.position);
        }

        /// <summary>Spawn OUR OWN player body, in reply to the server's answer.</summary>
        /// <remarks>An owned body: the client drives the rigidbody itself and streams where it is.</remarks>
        /// <param name="appearance">The look the server sent, if it sent one.</param>
        public static PlayerMovement? SpawnOwn(NetId id, Vector2 at, byte[]? appearance, string? name = null)
        {
            PlayerMovement? body = SpawnPlayer(new BodySpec
            {
                Mode   = BodyMode.Owner,
                Id     = id,
                At     = at,
                Facing = Vector2.down,
                Appearance = appearance,
                Name       = name,
            });
            // The local slot is only claimed on a client, and only when the body was actually
            // made.
            PlayerSlot? me = body != null && Authority.IsClient ? Roster.Local : null;
            if (me != null && me.IsLocal) { me.Body = body; me.BodyId = id; }
            return body;
        }

        /// <summary>Spawn a player body.</summary>
        /// <returns>The body, or null - the prefab is missing, is not a body, or could not build one.</returns>
        public static PlayerMovement? SpawnPlayer(in BodySpec spec)
        {
            using Environment.BuildTimes.Timer total = Environment.BuildTimes.Time("Player body made");
            GameObject? original = PrefabTable.Get("body/Player");
            if (original == null) return null;

            AppearanceData? look = Looks(spec.Appearance);

            // The flag is saved rather than cleared, so a spawn inside another spawn hands the
            // outer one its flag back in the finally block.
            bool wasSpawning = PlayerMovement.Spawning;
            PlayerMovement.Spawning = true;
            GameObject? made = null;
            PlayerMovement? body = null;
            try
            {
                using (Environment.BuildTimes.Timer kit = Environment.BuildTimes.Time("Player body: prefab")) made = BodyKit.Make(original, spec.At);
                body = made.GetComponentInChildren<PlayerMovement>(true);
                if (body == null)
                {
                    Debug.LogError("[Bodies] Player.prefab has no PlayerMovement - nothing to spawn");
                    // No driver has been set yet, so there is nothing to unbind.
                    Discard(made, null);
                    return null;
                }

                // DestroyImmediate rather than Destroy, so these components are already gone when
                // the body is woken below.
                foreach (Testing.StartArmed arm in made.GetComponentsInChildren<Testing.StartArmed>(true))
                    UnityEngine.Object.DestroyImmediate(arm);
                foreach (Liveried prefab in made.GetComponentsInChildren<Liveried>(true))
                    UnityEngine.Object.DestroyImmediate(prefab);

                if (look == null) BodyKit.Dress(made, null, null);

                // A named body becomes "Player <name>"; an unnamed one is labelled with its mode,
                // such as "Player (Puppet)".
                made.name = !string.IsNullOrEmpty(spec.Name) ? "Player " + spec.Name : "Player (" + spec.Mode + ")";
                // Where the spec said, not the prefab's own placement.
                body.transform.position = new Vector3(spec.At.x, spec.At.y, body.transform.position.z);

                // Another player's body has no place owning a camera or a listener here.
                // A headless owner has no viewer to own.
                bool puppet = spec.Mode == BodyMode.Puppet;
                // Only bodies that lose their viewer get held still on death.
                if (puppet || Core.Headless.Active) { StripViewer(made, body); StillOnDeath(body); }

                // The NetBody must exist before SetMode gives it its driver.
                NetBody nb = body.gameObject.AddComponent<NetBody>();
                nb.Id           = spec.Id;
                nb.Owner        = spec.Owner;
                nb.StartingKit  = spec.StartingKit;
                nb.PlayerName   = !string.IsNullOrWhiteSpace(spec.Name) ? spec.Name : look?.Name;
                nb.SetMode(spec.Mode, DriverFor(body, in spec));

                // Every non-puppet body gets an uplink, but only an Owner-mode body has it send.
                if (!puppet) body.gameObject.AddComponent<OwnerUplink>().Sends = spec.Mode == BodyMode.Owner;

                if (look != null) using (Environment.BuildTimes.Timer dress = Environment.BuildTimes.Time("Player body: dressed")) Appearance.Dress(body.gameObject, look);
                // Held for half a second, then released by LetFacingGo.
                if (spec.Facing.sqrMagnitude > 0.01f) body.SetFacingOverride(spec.Facing);
                // A body of our own that can see takes over from any parked camera.
                if (!puppet && !Core.Headless.Active) Unpark();

                using (Environment.BuildTimes.Timer woke = Environment.BuildTimes.Time("Player body: woken"))
                {
                    // Woken last, once id, mode, driver and look are all in place.
                    BodyKit.Wake(made);
                    Appearance.Woke(body);
                }
                // The owner's body is excluded; every other body with a look has it held by
                // Appearance.Hold.
                if (look != null && nb != null && spec.Mode != BodyMode.Owner) nb.StartCoroutine(Appearance.Hold(body, look));
                if (nb != null) nb.StartCoroutine(LetFacingGo(body));
                return body;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // The body is passed as well, so its driver is unbound before the GameObject goes.
                Discard(made, body);
                return null;
            }
            finally { PlayerMovement.Spawning = wasSpawning; }
        }

        /// <summary>Spawn an NPC body.</summary>
        /// <returns>The body, or null - nothing spawned.</returns>
        public static Character? SpawnNpc(in NpcSpec spec)
        {
            // A spec with no prefab falls back to the default NPC prefab.
            GameObject? original = PrefabTable.Get(string.IsNullOrEmpty(spec.Prefab) ? "body/NPC" : spec.Prefab);
            if (original == null) return null;

            AppearanceData? look = Looks(spec.Appearance);

            GameObject? made = null;
            Character?  body = null;
            try
            {
                made = BodyKit.Make(original, spec.At);
                body = made.GetComponentInChildren<Character>(true);
                if (body == null) { Debug.LogError($"[Bodies] {original.name} has no Character - nothing to spawn"); Discard(made, null); return null; }

                NetBody nb = body.gameObject.AddComponent<NetBody>();
                nb.Id = spec.Id;
                nb.Owner = spec.Owner;
                // Only the authority gives an NPC its starting kit.
                nb.StartingKit = Authority.Decides;
                // A puppet always gets a driver, a fresh PuppetDriver when the spec has none;
                // other modes take the spec's driver, which may be null.
                nb.SetMode(spec.Mode, spec.Mode == BodyMode.Puppet ? spec.Driver ?? new PuppetDriver(spec.Id) : spec.Driver);

                if (look != null) Appearance.Dress(made, look);
                if (spec.Facing.sqrMagnitude > 0.01f) body.SetFacingOverride(spec.Facing);
                BodyKit.Wake(made);
                Appearance.Woke(body);
                if (look != null && spec.Mode == BodyMode.Puppet) nb.StartCoroutine(Appearance.Hold(body, look));
                nb.StartCoroutine(LetFacingGo(body));
                return body;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Discard(made, body);
                return null;
            }
        }

        /// <summary>Read a look from its bytes, dropping a blob that does not read - a bad look is not worth losing the body.</summary>
        private static AppearanceData? Looks(byte[]? blob)
        {
            // Null or empty bytes mean no look and are never decoded.
            if (blob == null || blob.Length == 0) return null;
            try { return AppearanceCodec.FromBytes(blob); }
            catch (Exception e)
            {
                Debug.LogWarning($"[Bodies] an appearance that does not read ({e.Message}) - the body comes undressed");
                return null;
            }
        }

        /// <summary>Undo a body's build when anything after it throws.</summary>
        /// <remarks>
        /// Unbound FIRST, so the driver lets go before the GameObject is destroyed.
        /// The parent and not the GameObject: a body spawned under its wrapper must go with it.
        /// </remarks>
        private static void Discard(GameObject? made, Character? body)
        {
            if (body != null && body.Driver is FollowDriver drive) drive.Unbind();
            // Destroying the wrapper takes the body with it; with no wrapper, the body's own
            // GameObject goes.
            if (made != null) UnityEngine.Object.Destroy(made.transform.parent != null ? made.transform.parent.gameObject : made);
        }

        /// <summary>
        /// Stop a body and hold it still once it dies.
        /// </summary>
        private static void StillOnDeath(Character? body)
        {
            Damagable? dmg = body != null ? body.GetComponentInChildren<Damagable>(true) : null;
            if (dmg == null) return;
            dmg.onDied.AddListener(() =>
            {
                // The listener can fire after the body has been destroyed.
                if (body == null) return;
                body.enabled = false;
                // A static rigidbody has no velocity to zero.
                if (body.rb != null && body.rb.bodyType != RigidbodyType2D.Static)
                    body.rb.linearVelocity = Vector2.zero;
            });
        }

        /// <summary>Take a body off its driver, out of the shared world, and clean up what it left behind.</summary>
        /// <remarks>
        /// A player body goes with its wrapper; the ragdoll's corpse lives outside the body, so it is destroyed separately.
        /// </remarks>
        public static void Remove(Character? body)
        {
            if (body == null) return;
            using Environment.BuildTimes.Timer timer = Environment.BuildTimes.Time(body is PlayerMovement ? "Player body gone" : "Body gone");

            // Off the driver first, so nothing drives a body that is about to be gone.
            if (body.Driver is FollowDriver drive) drive.Unbind();
            body.Driver = null;

            // Only a player body is wrapped; an NPC goes on its own transform.
            Transform made = body.transform.parent != null && body is PlayerMovement ? body.transform.parent : body.transform;
            // Parking must come before Destroy, so the kept camera is detached from the wrapper
            // before the wrapper goes.
            if (Own(body)) Park(made.gameObject, (PlayerMovement)body);
            if (body.GetComponentInChildren<Ragdoll>(true) is { CorpseRoot: { } corpse }) UnityEngine.Object.Destroy(corpse.gameObject);

            UnityEngine.Object.Destroy(made.gameObject);
        }

        /// <summary>Leave a body standing, finish everything else, and let it go over a few seconds.</summary>
        public static void Leave(Character? body, float seconds)
        {
            if (body == null) return;
            // Off the driver first, for the reason Remove gives: nothing drives a body that is about to go.
            if (body.Driver is FollowDriver drive) drive.Unbind();
            // LyingStill zeroes velocity on every move, so physics cannot carry the standing body
            // off.
            body.Driver = LyingStill.Instance;
            body.enabled = false;

            Transform made = body.transform.parent != null && body is PlayerMovement ? body.transform.parent : body.transform;
            if (body is PlayerMovement self)
            {
                // On our own body the camera is parked; on anyone else's every viewer is stripped,
                // so a leaving body keeps no camera.
                if (Own(body)) Park(made.gameObject, self);
                else StripViewer(made.gameObject, self);
            }
            if (body.rb != null && body.rb.bodyType != RigidbodyType2D.Static) body.rb.linearVelocity = Vector2.zero;

            // No more streaming a body that is standing still.
            if (body.TryGetComponent(out OwnerUplink uplink)) UnityEngine.Object.Destroy(uplink);

            // With no id, a later Despawn of this body skips removing it from the entity layer.
            if (NetBody.Of(body) is { } nb) nb.Id = NetId.None;

            // The wait is never below 0.1 s: seconds 0 fades after 0.1 s.
            DespawnFade.Schedule(made.gameObject, Mathf.Max(0.1f, seconds), 2f);
            // The corpse lives outside this body, so it fades on its own.
            if (body.GetComponentInChildren<Ragdoll>(true) is { CorpseRoot: { } corpse }) DespawnFade.Schedule(corpse.gameObject, Mathf.Max(0.1f, seconds), 2f);
        }

        /// <summary>Name a body the entity layer has just given an id to.</summary>
        public static void Name(Character? body, NetId id)
        {
            if (NetBody.Of(body) is { } nb) nb.Id = id;
            // A body has at most one of these drivers, so only one of the two branches ever binds
            // the id.
            if (body != null && body.Driver is FollowDriver drive) drive.Bind(id);
            else if (body != null && body.Driver is PuppetDriver pup) pup.Id = id;
        }

        private static ICharacterDriver? DriverFor(PlayerMovement body, in BodySpec spec)
        {
            // Owner and authority-side bodies return no driver; movement drives them itself.
            if (spec.Mode != BodyMode.Puppet) return null;      // movement drives this body itself
            if (Authority.Decides)
            {
                // On the authority a puppet follows its owner's reports from the spawn point
                // onward.
                FollowDriver follow = new FollowDriver(body, spec.Id, spec.Owner);
                follow.Start(spec.At);
                return follow;
            }
            return new PlayerPuppetDriver(spec.Id);
        }

        /// <summary>
        /// Take every viewer out of one copy of a character.
        /// </summary>
        /// <param name="keep">The body; a camera on it or above it loses only the component, any other camera goes with its GameObject.</param>
        private static void StripViewer(GameObject made, PlayerMovement keep)
        {
            foreach (UnityEngine.Camera cam in made.GetComponentsInChildren<UnityEngine.Camera>(true))
            {
                if (cam == null) continue;
                // This camera sits on the wrapper, on the body or above it; destroying its
                // GameObject would take the body, so only the component goes.
                if (cam.gameObject == made || cam.gameObject == keep.gameObject || keep.transform.IsChildOf(cam.transform))
                    UnityEngine.Object.DestroyImmediate(cam);
                else
                    UnityEngine.Object.DestroyImmediate(cam.gameObject);
            }
            foreach (Camera.CameraMovement c in made.GetComponentsInChildren<Camera.CameraMovement>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (AudioListener listener in made.GetComponentsInChildren<AudioListener>(true)) UnityEngine.Object.DestroyImmediate(listener);
            // PlayerDeath is stripped with the viewers.
            foreach (PlayerDeath dying in made.GetComponentsInChildren<PlayerDeath>(true)) UnityEngine.Object.DestroyImmediate(dying);
        }

        /// <summary>Whether this side is the one controlling a player body rather than mirroring one - a headless side has no screen to own.</summary>
        private static bool Own(Character? body)
            => body is PlayerMovement pm && pm.NetMode != BodyMode.Puppet && !Core.Headless.Active;

        /// <summary>Keep the first spare camera in a leaving body's wrapper, detached from it, and strip the rest of its viewers.</summary>
        private static void Park(GameObject made, PlayerMovement body)
        {
            // Only one parked camera exists at a time; the old one goes first.
            Unpark();
            foreach (UnityEngine.Camera cam in made.GetComponentsInChildren<UnityEngine.Camera>(true))
            {
                // Same rule as StripViewer: a camera whose GameObject carries the body cannot be
                // lifted out.
                if (cam == null || cam.gameObject == made || cam.gameObject == body.gameObject
                    || body.transform.IsChildOf(cam.transform)) continue;
                // Detached and kept in place in the world, so it survives the wrapper being
                // destroyed.
                cam.transform.SetParent(null, true);
                _parked = cam.gameObject;
                break;
            }
            // Runs after the detach, so the parked camera is no longer under the wrapper and is
            // not stripped.
            StripViewer(made, body);
        }

        /// <summary>Drop the parked camera once a body of our own is watching again.</summary>
        private static void Unpark()
        {
            if (_parked != null) UnityEngine.Object.DestroyImmediate(_parked);
            _parked = null;
        }

        /// <summary>Hand the round a camera to show when nothing is watching it.</summary>
        /// <remarks>
        /// Builds a player body from its prefab only to take its camera, then throws the rest away.
        /// </remarks>
        public static void EnsureViewer(Vector2 at)
        {
            // Nothing is built when there is no screen or when something can already show the
            // round.
            if (Core.Headless.Active || _parked != null || Camera.CameraMovement.Active != null || PlayerMovement.Local != null) return;
            GameObject? prefab = PrefabTable.Get("body/Player");
            if (prefab == null) return;
            GameObject made = BodyKit.Make(prefab, at);
            PlayerMovement? body = made.GetComponentInChildren<PlayerMovement>(true);
            Transform parent = made.transform.parent;
            UnityEngine.Camera? cam = null;
            foreach (UnityEngine.Camera c in made.GetComponentsInChildren<UnityEngine.Camera>(true))
                if (c != null && c.gameObject != made && (body == null || (c.gameObject != body.gameObject && !body.transform.IsChildOf(c.transform)))) { cam = c; break; }
            // With no usable camera the whole build is thrown away.
            if (cam == null) { UnityEngine.Object.Destroy(parent != null ? parent.gameObject : made); return; }
            Transform t = cam.transform;
            // Moved under the wrapper first, so destroying made does not take the camera with it.
            t.SetParent(parent, true);
            UnityEngine.Object.DestroyImmediate(made);
            t.position = new Vector3(at.x, at.y, t.position.z);
            // Placed first, then detached keeping its world position, so it survives the wrapper
            // being destroyed.
            t.SetParent(null, true);
            if (parent != null) UnityEngine.Object.Destroy(parent.gameObject);
            _parked = t.gameObject;
        }

        /// <summary>Clear a body's facing override half a second after it was made.</summary>
        private static IEnumerator LetFacingGo(Character body)
        {
            yield return new WaitForSeconds(0.5f);
            if (body != null) body.ClearFacingOverride();
        }

        /// <summary>The driver a leaving body is given - it holds the body still.</summary>
        private sealed class LyingStill : ICharacterDriver
        {
            public static readonly LyingStill Instance = new LyingStill();
            public void Drive(Character body, ref BodyIntent intent) { }
            public bool Move(Character body, float fixedDt)
            {
                // Runs on every physics step, zeroing any velocity the body picks up.
                if (body != null && body.rb != null && body.rb.bodyType != RigidbodyType2D.Static)
                    body.rb.linearVelocity = Vector2.zero;
                return true;
            }
        }
    }
}

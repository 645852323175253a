/*
 * Lets the local player mount a horse, or let go of one they are leading, through the interaction
 * system. Usable gates the prompt, and OnInteracted checks it again before acting. Online, the
 * mount request goes through MountNet; offline, the static Mounting event is raised directly,
 * along with the side the player stands on.
 */
using System;
using Interaction;
using Player;
using UnityEngine;

namespace Animals
{
    [RequireComponent(typeof(Horse))]
    [DisallowMultipleComponent]
    public class HorseMount : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// Horse.Speed above this blocks mounting in Usable.
        /// </summary>
        private const float Catchable = 8.5f;
        private Horse _horse;
        public static event Action<PlayerMovement, Horse, float> Mounting;
        public static void Mount(PlayerMovement player, Horse horse, float side) => Mounting?.Invoke(player, horse, side);
        /// <summary>
        /// The setter discards its value; the getter reruns Usable on every read.
        /// </summary>
        public bool Interactable { get => Usable(); set { } }
        /// <summary>
        /// "Let Go" takes precedence; "Vault On" needs the horse faster than Paced(3f) and the
        /// local player sprinting.
        /// </summary>
        public string InteractionText => LetsGo(PlayerMovement.Local) ? "Let Go" : _horse && _horse.Speed > _horse.Paced(3f) && PlayerMovement.Local && PlayerMovement.Local.IsSprinting ? "Vault On" : "Mount";
        /// <summary>
        /// When letting go, the prompt sits 0.4 horse units above the mouth; otherwise it sits 0.45
        /// above the seat, placed through DrawnAt.
        /// </summary>
        public Vector3? PromptAt => _horse == null ? (Vector3?)null : LetsGo(PlayerMovement.Local) ? (Vector3)(_horse.Mouth + Vector2.up * (0.4f * _horse.UnitSize)) : (Vector3)_horse.DrawnAt(_horse.Cut.seat + Vector3.up * 0.45f);
        private void Awake()
        {
            _horse = GetComponent<Horse>();
            HorseLead.Fit(_horse);
            HorsePet.Fit(_horse);
            if (!TryGetComponent<HorseTrample>(out _)) gameObject.AddComponent<HorseTrample>();
        }
        private bool Leads(PlayerMovement player) => player != null && _horse != null && player.Leading != null && player.Leading.Led == _horse;
        /// <summary>
        /// A leader standing at the flank gets the mount options instead of "Let Go".
        /// </summary>
        private bool LetsGo(PlayerMovement player) => Leads(player) && !Beside(player);
        private bool Beside(PlayerMovement player)
        {
            var local = _horse.ToLocal(player.transform.position);
            float abs = Mathf.Abs(local.y);
            // Horse-local window: x from -0.5 to just past the bar, |y| from 0.6 to 1.7 when
            // HalfWidth is 1.
            return local.x > -0.5f && local.x < _horse.Cut.bar.x + 0.3f && abs > 0.6f * _horse.HalfWidth && abs < _horse.HalfWidth + 0.7f;
        }
        private bool Usable()
        {
            var player = PlayerMovement.Local;
            // Letting go is checked first, so it works even when a check below would block
            // mounting.
            if (LetsGo(player)) return true;
            if (_horse == null || !_horse.isActiveAndEnabled || !_horse.CanBeRidden || _horse.Rider != null || _horse.Held && !Leads(player) || _horse.Speed > Catchable) return false;
            if (player == null || Net.Authority.IsPuppet(player) || !player.IsAlive || player.IsDown || player.IsRolling || player.IsStaggered || player.IsScripted) return false;
            if (player.Panic != null || player.standingHeight > 0.05f || (player.Bandaging != null && player.Bandaging.Active)) return false;
            if (Net.Authority.Online && !Net.Npcs.MountNet.MayAsk(_horse)) return false;
            if (Environment.Levels.On(player) != null || Environment.Levels.StepsOf(player) != null) return false;
            return true;
        }
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted()
        {
            if (!Usable()) return;
            var player = PlayerMovement.Local;
            if (LetsGo(player)) { player.Leading.Release(); return; }
            var local = _horse.ToLocal(player.transform.position);
            // Example: local y of -0.4 gives side -1; within 0.15 of the centreline, NearSide
            // decides.
            float side = Mathf.Abs(local.y) > 0.15f ? Mathf.Sign(local.y) : _horse.NearSide;
            if (Net.Authority.Online) Net.Npcs.MountNet.AskMount(player, _horse, side);
            else Mounting?.Invoke(player, _horse, side);
        }
    }
}

/*
 * Lets the local player pet a horse and shows the stroke to nearby players. Fit hangs a small
 * trigger object under the horse, and LateUpdate keeps that object beside the horse on the side
 * where the player stands. A press runs Play at once on the presser's machine. A client that does
 * not decide then asks the authority through Ask and OnPet. The host, or the authority after
 * checking a request, broadcasts through Tell. OnPetted replays the stroke on other machines,
 * skipping the petter's own, whose stroke already played at the press.
 */
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Animals
{
    [DisallowMultipleComponent]
    public class HorsePet : MonoBehaviour, Interaction.IInteractable
    {
        /// <summary>
        /// Fit looks up the child by this name first, so calling Fit again on the same horse reuses
        /// one listener instead of adding another.
        /// </summary>
        const string Reach = "Pet Reach";
        /// <summary>
        /// Seconds a stroke lasts: Play sets _strokingUntil to now plus 1.3, and LateUpdate's stage
        /// runs from 0 to 1 across that span.
        /// </summary>
        const float Stroke = 1.3f;
        /// <summary>
        /// Extra wait after a stroke ends before Usable allows another one, so a new press can come
        /// 2.1 s after the last at the earliest.
        /// </summary>
        const float Again = 0.8f;

        Horse _horse;
        ProceduralHands _hands;
        Character _petter;
        /// <summary>
        /// Starts at negative infinity so the first Usable check passes and LateUpdate does not
        /// animate a stroke before any press.
        /// </summary>
        float _strokingUntil = float.NegativeInfinity;
        /// <summary>
        /// Whatever Horse.SideOf returns; it scales the sideways offset of the listener and of the
        /// hand.
        /// </summary>
        float _sideOf = 1f;

        /// <summary>
        /// Radius around the horse that Tell broadcasts the petted event to.
        /// </summary>
        const float Near = 30f;
        const float Beside = 3f;

        /// <summary>
        /// Creates the trigger child on the first call, or adds the component if the child exists
        /// without one, then points it at the horse.
        /// </summary>
        public static HorsePet Fit(Horse horse)
        {
            Transform listener = horse.transform.Find(Reach);
            if (listener == null)
            {
                listener = new GameObject(Reach).transform;
                listener.SetParent(horse.transform, false);
                listener.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
                var hit = listener.gameObject.AddComponent<CircleCollider2D>();
                hit.isTrigger = true; hit.radius = 0.35f;
            }
            if (!listener.TryGetComponent(out HorsePet pet))
                pet = listener.gameObject.AddComponent<HorsePet>();
            pet._horse = horse;
            return pet;
        }

        /// <summary>
        /// The setter does nothing; availability is worked out fresh from Usable on every read.
        /// </summary>
        public bool Interactable { get => Usable(); set { } }
        public string InteractionText => "Pet";

        public Vector3? PromptAt => _horse != null
            ? (Vector3?)_horse.DrawnAt(new Vector3(0.45f, 1.2f, 0f))
            : null;

        public float ReachBehind
        {
            get
            {
                PlayerMovement me = PlayerMovement.Local;
                if (_horse == null || me == null) return 0f;
                Vector2 body = me.transform.position;
                Vector2 mouth = _horse.MouthGround;
                // All three are squared distances from the player, so the result is a difference
                // of squares. For example, with the player at the origin, the horse at (2,0), the
                // listener at (1,0) and the mouth at (3,0): 9 minus 1 is 8, plus 0.02 gives 8.02.
                float here = ((Vector2)_horse.transform.position - body).sqrMagnitude;
                float beside = ((Vector2)transform.position - body).sqrMagnitude;
                float there = (mouth - body).sqrMagnitude;
                return Mathf.Max(0f, Mathf.Max(here, there) - beside) + 0.02f;
            }
        }

        void LateUpdate()
        {
            if (_horse == null) return;
            // During a stroke the listener follows the petter's side; otherwise it follows the
            // local player's.
            Character subject = Time.time < _strokingUntil && _petter != null ? _petter : PlayerMovement.Local;
            if (subject != null) _sideOf = _horse.SideOf(subject.transform.position);

            Vector2 beside = _horse.ToWorld(new Vector2(0.4f, _sideOf * (_horse.HalfWidth + 0.35f)));
            transform.position = new Vector3(beside.x, beside.y, transform.position.z);

            if (Time.time < _strokingUntil && _hands != null)
            {
                // Work the hand back and forth along the mane
                float stage = 1f - (_strokingUntil - Time.time) / Stroke;
                // stage 0 gives 0.5 and stage 1/6 gives 0.35, so the hand sweeps between 0.35 and
                // 0.65 for one and a half cycles over the stroke.
                float along = 0.5f - 0.15f * Mathf.Sin(stage * Mathf.PI * 3f);
                _hands.Touch(_horse.DrawnAt(new Vector3(along, 0.95f, _sideOf * 0.1f)));
            }
        }

        bool Usable()
        {
            PlayerMovement me = PlayerMovement.Local;
            if (_horse == null || !_horse.isActiveAndEnabled || _horse.IsDown) return false;
            if (_horse.Rider != null || _horse.Speed > 0.6f) return false;
            if (me == null || !me.IsAlive || me.IsDown || me.IsRolling || me.IsStaggered || me.Mounted || me.IsScripted) return false;
            // The comparison is strict, so the cooldown has to have fully passed.
            return Time.time > _strokingUntil + Again;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted()
        {
            // Usable is checked again because the state may have changed since the prompt was
            // shown.
            if (!Usable()) return;
            PlayerMovement me = PlayerMovement.Local;
            Play(me);                        // you hear and see it at the press

            // A client that does not decide only asks the authority. An online host broadcasts
            // itself. Offline, only the local Play runs.
            if (Net.Authority.Online && !Net.Authority.Decides) { Ask(_horse); return; }
            if (Net.Authority.Online)
                Tell(_horse, me);            // host says it for everyone else
        }

        // Run locally for the petter and, on clients, for others - by then the horse
        // is remote and replicated, and _horse is already set.
        void Play(Character by)
        {
            if (by == null || _horse == null) return;
            _petter = by;
            _hands = by.OnBody<ProceduralHands>(true);
            _sideOf = _horse.SideOf(by.transform.position);
            _strokingUntil = Time.time + Stroke;
            _horse.Notice(by.transform.position, 4f);
            if (UnityEngine.Random.value < 0.6f) _horse.Sounds?.Nicker(0.45f);
            else _horse.Sounds?.Snort(0.35f);
        }

        static void Ask(Horse horse)
        {
            // An id of zero means the horse has no network id, so nothing is sent.
            uint id = NetEntities.IdOf(horse.gameObject).Value;
            if (id == 0) return;
            BitWriter args = BitWriter.Rent();
            args.VarU(id);
            Net.Requests.Send(Receive, args);
            args.Return();
        }

        /// <summary>
        /// Runs on the authority. It rejects a request whose sender has no living body, whose horse
        /// id cannot be found, or whose body is more than 3 units from the horse (squared distance
        /// compared with 9).
        /// </summary>
        static Net.Deny OnPet(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint id = args.VarU();
            Character body = who?.Body;
            GameObject go = NetEntities.Find(new NetId(id));
            Horse horse = go != null ? go.GetComponentInChildren<Horse>() : null;
            if (body == null || !body.IsAlive || horse == null) return Net.Deny.Gone;
            if (((Vector2)horse.transform.position - (Vector2)body.transform.position).sqrMagnitude > 3f * 3f) return Net.Deny.TooFar;
            // The broadcast also reaches the petter, and OnPetted drops it there through
            // PlayerMovement.Mine.
            Tell(horse, body);
            return Net.Deny.None;
        }

        const int Receive = ReqNpcsPet.Pet;
        const int Petted = EvNpcsPet.Petted;

        static void Tell(Horse horse, Character by)
        {
            uint hid = NetEntities.IdOf(horse.gameObject).Value;
            uint bid = NetEntities.IdOf(by.gameObject).Value;
            // Both ids must exist, or receivers could not look up the horse and the petter.
            if (hid == 0 || bid == 0) return;
            BitWriter w = BitWriter.Rent();
            w.VarU(hid);
            w.VarU(bid);
            Net.NetEvents.ToRadius(horse.transform.position, Near, Petted, w);
            w.Return();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Registered before the first scene loads, so requests and events have handlers from
            // the start.
            Net.Requests.Handle(Receive, OnPet);
            Net.NetEvents.On(Petted, OnPetted, true);
        }

        static void OnPetted(uint tick, ref BitReader r)
        {
            uint hid = r.VarU(), bid = r.VarU();
            GameObject go = NetEntities.Find(new NetId(hid));
            GameObject by = NetEntities.Find(new NetId(bid));
            Horse horse = go != null ? go.GetComponentInChildren<Horse>() : null;
            Character ch = by != null ? by.GetComponentInChildren<Character>() : null;
            if (horse == null || ch == null || PlayerMovement.Mine(ch)) return;
            // On a remote machine the horse may not have a listener yet, so Fit makes or reuses
            // one before the stroke plays.
            Fit(horse).Play(ch);
        }
    }
}

using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Work.Glue
{
    /// <summary>
    /// Runs one worker's chore: asks the link to begin the order, then steps the job while the
    /// work is held - the interact key for the one playing, always for anyone else - and asks for
    /// the result when it is full. A ring over the worker shows how far it has got. One runner per
    /// character, made when first asked for.
    /// </summary>
    public sealed class WorkRunner : MonoBehaviour
    {
        /// <summary>How far from where the work is done a worker may stray before it breaks off.</summary>
        public const float Reach = 1.6f;

        /// <summary>The words for a refusal reason.</summary>
        public static Func<string, string> Words = WorkDeny.Words;

        static readonly Dictionary<int, Sprite> Rings = new Dictionary<int, Sprite>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Words = WorkDeny.Words;
            Rings.Clear();
        }

        Character _worker;
        WorkOrder _order;
        WorkDriver _driver;
        SpriteRenderer _ring;
        SpriteRenderer _carried;

        /// <summary>The runner of a character, made when it has none.</summary>
        public static WorkRunner For(Character who)
        {
            if (who == null) return null;
            var runner = who.GetComponent<WorkRunner>();
            if (runner == null) runner = who.gameObject.AddComponent<WorkRunner>();
            runner._worker = who;
            return runner;
        }

        /// <summary>The one who would work at a point: the body played here.</summary>
        public static Character Here(Vector2 at)
        {
            var slot = Net.Roster.Local;
            if (slot != null && slot.Body != null) return slot.Body;
            return PlayerMovement.Local;
        }

        /// <summary>Whether the body played here is at work.</summary>
        public static bool LocalBusy
        {
            get
            {
                var me = Here(Vector2.zero);
                var runner = me != null ? me.GetComponent<WorkRunner>() : null;
                return runner != null && runner.Busy;
            }
        }

        /// <summary>The progress ring at one of its <see cref="WorkRingArt.Steps"/> steps; row 0 is
        /// held, 1 waiting, 2 theft - the rows of <see cref="WorkRingArt.Sheet"/>.</summary>
        public static Sprite Ring(int step, int row)
        {
            step = Mathf.Clamp(step, 0, WorkRingArt.Steps);
            row = Mathf.Clamp(row, 0, 2);
            int key = row * (WorkRingArt.Steps + 1) + step;
            if (Rings.TryGetValue(key, out Sprite made) && made != null) return made;
            var paint = WorkRingArt.Paint(step / (float)WorkRingArt.Steps, row != 1, row == 2);
            var texture = paint.Make();
            made = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 32f);
            made.hideFlags = HideFlags.DontSave;
            return Rings[key] = made;
        }

        public bool Busy => _driver != null && _driver.Running;

        public WorkJob Job => _driver != null ? _driver.Job : null;

        /// <summary>Takes an order; refused while another is running.</summary>
        public bool Begin(WorkOrder order, ulong actor = 0)
        {
            if (order == null || order.Link == null || order.Offer == null || Busy) return false;
            if (_worker == null) _worker = GetComponent<Character>();
            _order = order;
            var driver = new WorkDriver(order.Link, order.Offer, actor);
            driver.Granted = order.Granted;
            driver.Ended = job =>
            {
                if (_driver == driver) _driver = null;
                ShowRing(null);
                order.Ended?.Invoke(job);
            };
            _driver = driver;
            driver.Start();
            return true;
        }

        /// <summary>Breaks the work off; broken says it was cut short rather than let go.</summary>
        public void Stop(bool broken)
        {
            var driver = _driver;
            if (driver == null) return;
            driver.Stop();
            _driver = null;
            ShowRing(null);
        }

        /// <summary>What a worker shows in hand for an offer: its tool, else what it is done with.</summary>
        public string Shown(ChoreOffer offer) => offer == null ? null : offer.Tool ?? offer.Item;

        /// <summary>Shows an item in the worker's hand.</summary>
        public void Carry(string item)
        {
            var data = string.IsNullOrEmpty(item) ? null : RP.Glue.RpItemRegistry.Item(item);
            if (data == null || data.ItemSprite == null) { Uncarry(); return; }
            if (_carried == null)
            {
                var held = new GameObject("Carried") { hideFlags = HideFlags.DontSave };
                held.transform.SetParent(transform, false);
                held.transform.localPosition = new Vector3(0.25f, 0.45f, 0f);
                _carried = held.AddComponent<SpriteRenderer>();
                _carried.sortingLayerName = "Effects";
            }
            _carried.sprite = data.ItemSprite;
            _carried.enabled = true;
        }

        public void Uncarry()
        {
            if (_carried != null) _carried.enabled = false;
        }

        void Update()
        {
            var driver = _driver;
            if (driver == null) return;
            if (_worker == null) _worker = GetComponent<Character>();

            bool mine = _worker is PlayerMovement me && PlayerMovement.Mine(me);
            bool held = !mine || Core.Controls.Held(Core.Control.Interact);
            bool broken = _worker == null || !_worker.IsAlive
                // A target that was given and has since been destroyed.
                || (!ReferenceEquals(_order.Target, null) && _order.Target == null)
                || ((Vector2)transform.position - _order.Approach).sqrMagnitude > Reach * Reach;

            driver.Step(Time.deltaTime, held, broken);
            if (_driver == driver && driver.Running)
                ShowRing(Ring(WorkRingArt.Step(driver.Job.Fraction), driver.Job.Offer.Theft ? 2 : driver.Job.Held ? 0 : 1));
        }

        void ShowRing(Sprite sprite)
        {
            if (sprite == null)
            {
                if (_ring != null) _ring.enabled = false;
                return;
            }
            if (_ring == null)
            {
                var dot = new GameObject("Work Ring") { hideFlags = HideFlags.DontSave };
                dot.transform.SetParent(transform, false);
                dot.transform.localPosition = new Vector3(0f, 1.1f, 0f);
                _ring = dot.AddComponent<SpriteRenderer>();
                _ring.sortingLayerName = "Effects";
                _ring.sortingOrder = 5;
            }
            _ring.sprite = sprite;
            _ring.enabled = true;
        }

        void OnDisable()
        {
            if (_driver != null) Stop(true);
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // A window laid over the page, closed by its own button or by a click on the veil around it,
    // which leaves the page as it was.
    public sealed class BenchModal
    {
        public readonly VisualElement Veil;
        public readonly VisualElement Body, Foot;

        public BenchModal(VisualElement root, string title, float width = 460)
        {
            Veil = BenchLook.Box("b-veil");
            var m = BenchLook.Box("b-modal");
            m.style.width = width;
            var head = BenchLook.Box("b-modal-head");
            head.Add(BenchLook.Strong(title));
            head.Add(BenchLook.Box("sp"));
            var x = BenchLook.Btn(null, Close, "x", "sm ghost");
            x.tooltip = "Close";
            head.Add(x);
            Body = BenchLook.Box("b-modal-body");
            Foot = BenchLook.Box("b-modal-foot");
            m.Add(head);
            m.Add(Body);
            m.Add(Foot);
            Veil.Add(m);
            // Presses inside the window target its children, so only the bare veil closes it.
            Veil.RegisterCallback<PointerDownEvent>(e => { if (e.target == Veil) Close(); });
            root.Add(Veil);
        }

        /// <summary>
        /// True from construction, since the veil is attached at once, until Close detaches it.
        /// </summary>
        public bool Open => Veil.parent != null;

        Label _status;

        /// <summary>
        /// A line above the footer buttons telling what is wrong; made on first use.
        /// </summary>
        public string Status
        {
            get => _status?.text;
            set
            {
                if (_status == null)
                {
                    _status = BenchLook.Text("", "b-hint", "error");
                    Foot.Insert(0, _status);
                }
                _status.text = value ?? "";
            }
        }
        public void Close() => Veil.RemoveFromHierarchy();

        public Button Button(string text, Action click, string kinds = "")
        {
            var b = BenchLook.Btn(text, click, null, kinds);
            // Footer buttons appear in the order they are added.
            Foot.Add(b);
            return b;
        }
    }
}

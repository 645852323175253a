using Modding.Graphs;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// One wire's body -- the visible stroke between two ports. A wire is data in the graph, but a visible
    /// curve is ink on the canvas, so it gets its own element. The canvas draws it at draw time (not frozen
    /// at creation), so the wire follows its nodes and the canvas only has to re-run the draw chain.
    /// </summary>
    public sealed class WireView : VisualElement
    {
        /// <summary>The model wire this element draws.</summary>
        public readonly Wire Wire;

        private readonly GraphCanvas _canvas;

        public WireView(GraphCanvas canvas, Wire wire)
        {
            _canvas = canvas; Wire = wire;
            // Ignore keeps the stroke out of pointer picking, so clicks reach what lies beneath
            // it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("f-layer");
            // Runs on each repaint rather than once, so the curve follows its nodes.
            generateVisualContent += mgc => _canvas.DrawWire(mgc, Wire);
        }
    }
}

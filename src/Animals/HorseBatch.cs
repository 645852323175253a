using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// The live horses' repaints of a frame, gathered as they are asked for and painted together on
    /// Flush - across the cores, each into its own canvas with its own scratch - before anything reads
    /// a canvas again.
    /// </summary>
    public static class HorseBatch
    {
        /// <summary> Rays a side in each pixel, as the frames are painted. </summary>
        const int Sub = 3;

        struct Asked
        {
            public HorseShape shape;
            public float yaw;
            public float scale;
            public HorseColours colours;
            public HorsePicture canvas;
            public HorsePainter.Scratch scratch;
        }

        static readonly List<Asked> Waiting = new List<Asked>();

        /// <summary> A horse's shape to be painted into its canvas on the next Flush; a later ask for the same canvas replaces it. </summary>
        public static void Paint(HorseShape shape, float yaw, float scale, HorseColours colours, HorsePicture canvas, HorsePainter.Scratch scratch)
        {
            if (shape == null || canvas == null || scratch == null) return;
            Asked asked = new Asked { shape = shape, yaw = yaw, scale = scale, colours = colours, canvas = canvas, scratch = scratch };
            for (int i = 0; i < Waiting.Count; i++)
                if (Waiting[i].canvas == canvas) { Waiting[i] = asked; return; }
            Waiting.Add(asked);
        }

        /// <summary> Every repaint asked for, done now. </summary>
        public static void Flush()
        {
            if (Waiting.Count == 0) return;
            Asked[] now = Waiting.ToArray();
            Waiting.Clear();

            if (now.Length == 1) One(now[0]);
            else Parallel.For(0, now.Length, i => One(now[i]));
        }

        static void One(Asked a)
        {
            HorsePicture canvas = a.canvas;
            PaintSetup u = HorsePainter.Prepare(a.shape, a.yaw, a.scale, Sub, a.scratch, canvas.width, canvas.height, canvas.pivot);
            int cells = u.w * u.h;
            float[] coarse = new float[cells];
            RaySample[] samples = new RaySample[Sub * Sub];
            RayPixel[] pixels = new RayPixel[cells];
            System.ReadOnlySpan<HorseShape.Blob> blobs = new System.ReadOnlySpan<HorseShape.Blob>(a.scratch.blobs);

            // Every coarse value is laid before the first fine pass reads its neighbours.
            for (int cell = 0; cell < cells; cell++)
                coarse[cell] = HorseRays.Coarse(cell, in u, blobs, a.scratch.boxes, a.scratch.middles, a.scratch.reaches);
            for (int cell = 0; cell < cells; cell++)
            {
                HorseRays.Fine4(cell, in u, blobs, a.scratch.boxes, a.scratch.middles, a.scratch.reaches, coarse, samples);
                pixels[cell] = HorseRays.Reduce(samples);
            }

            HorsePainter.Resolve(in u, pixels, a.shape, a.yaw, a.colours, canvas, a.scratch);
        }
    }
}

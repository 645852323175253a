/*
 * Boots the engine host with fixed 0.1 s frames and runs the game's own code one frame at a time,
 * so a count of frames is a span of game time. Each test builds its objects in code and then
 * checks the result. The tests cover a corpse fading and being removed, a rot started again after
 * it stopped, a click on a bench menu row, and a pixel document's layers surviving a save and a
 * load.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Modding.Bench;
using Player;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Program.Tests
{
    /// <summary>The stand-in engine, through the game's own code that rests on it.</summary>
    [Collection("Engine")]
    public class StandInTests
    {
        /// <summary>
        /// The frame length is set before booting, so every Frame call after it moves the clock on
        /// by exactly a tenth of a second.
        /// </summary>
        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.1f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
        }

        [Fact]
        public void ACorpseFadesFrameByFrameAndIsDestroyedAtTheEnd()
        {
            Boot();
            var corpse = new GameObject("corpse");
            var part = new GameObject("arm");
            part.transform.SetParent(corpse.transform);
            SpriteRenderer sprite = part.AddComponent<SpriteRenderer>();

            DespawnFade.Schedule(corpse, 1f, 2f);
            // Twenty frames of 0.1 s are 2 s, where the test expects the sprite's alpha near half;
            // eleven more frames reach 3.1 s, by which time the corpse must be gone.
            for (int i = 0; i < 20; i++) EngineHost.Frame();

            Assert.InRange(sprite.color.a, 0.45f, 0.55f);
            for (int i = 0; i < 11; i++) EngineHost.Frame();
            // A destroyed Unity object compares equal to null, so this checks the destruction
            // rather than the variable.
            Assert.True(corpse == null);
        }

        [Fact]
        public void ABodyRestartedAfterItDriedOutIsRemovedAtItsNewTime()
        {
            Boot();
            var body = new GameObject("body");
            Rot.Begin(body, 0f, 1f, 0f);
            Rot rot = body.GetComponent<Rot>();
            // Frames run only until the component turns itself off, at most 100 of them.
            for (int i = 0; i < 100 && rot.enabled; i++) EngineHost.Frame();
            Assert.False(rot.enabled);

            Rot.Begin(body, 0f, 1f, 0.5f);
            for (int i = 0; i < 200 && body != null; i++) EngineHost.Frame();
            Assert.True(body == null);
        }

        [Fact]
        public void AClickOnABenchMenuRowPicksItAndClosesTheMenu()
        {
            Boot();
            var document = new GameObject("bench").AddComponent<UIDocument>();
            document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            VisualElement root = document.rootVisualElement;
            var under = new VisualElement();
            under.style.width = 100;
            under.style.height = 20;
            root.Add(under);
            // One frame lets the panel lay out the element the menu is placed under before the
            // menu is shown.
            EngineHost.Frame();
            int picked = -1;

            BenchMenu.Show(root, under, new List<string> { "one", "two", "three" }, 0, i => picked = i);
            EngineHost.Frame();
            PanelInput.Click(root.Query(null, "b-item").ToList()[1]);

            Assert.Equal(1, picked);
            Assert.Null(root.Q(null, "b-pop"));
        }

        [Fact]
        public void APixelDocumentSavedAsPngLayersLoadsBackPixelForPixel()
        {
            Boot();
            string work = Path.Combine(Path.GetTempPath(), "pixeldoc-" + Path.GetRandomFileName());
            var doc = new PixelDoc();
            var bottom = new Color32[6];
            var top = new Color32[6];
            // Six pixels fill the 3 by 2 picture; the top layer's alpha runs 0, 50 up to 250, so
            // its first pixel is fully transparent yet must still come back with its colour.
            for (int i = 0; i < 6; i++)
            {
                bottom[i] = new Color32((byte)(i * 40), 10, 200, 255);
                top[i] = new Color32(5, (byte)(250 - i), 7, (byte)(i * 50));
            }
            doc.Reset(bottom, 3, 2);
            doc.Layers.Add(new PixelLayer { Name = "Layer 2", Px = top, Hidden = true });

            doc.Save(work, "pictures/shield");
            PixelDoc back = PixelDoc.Load(work, "pictures/shield");

            Assert.Equal(2, back.Layers.Count);
            Assert.Equal(bottom, back.Layers[0].Px);
            Assert.Equal(top, back.Layers[1].Px);
            Assert.True(back.Layers[1].Hidden);
            Directory.Delete(work, true);
        }
    }
}

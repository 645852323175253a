using System.Collections.Generic;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// Keeps characters from being drawn for the frame in which they were asked to be hidden.
    /// Their renderers are switched off when a render pass begins and switched back on when it ends.
    public static class Unseen
    {
        private static bool _hooked;

        /// How long, in seconds, a character's list of renderers is kept before it is gathered again.
        private const float PartsFor = 0.5f;

        /// The frame in which each character was last asked to be hidden.
        private static readonly Dictionary<Character, int> Asked = new();

        /// Each hidden character's renderers, and the time at which that list goes stale.
        private static readonly Dictionary<Character, (float lifeEnds, List<Renderer> parts)> Parts = new();

        /// The renderers switched off for the pass being drawn.
        private static readonly List<Renderer> Off = new();

        /// Characters that are no longer asked for and will be dropped.
        private static readonly List<Character> Gone = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Asked.Clear();
            Parts.Clear();
            Off.Clear();
        }

        /// Hides the character for this frame. It does nothing in batch mode or for the local player.
        public static void Hide(Character who)
        {
            if(who == null|| Application.isBatchMode||who==Player.PlayerMovement.Local)return;
            // The render hooks are added on the first hide only, so nothing runs per pass before
            // anyone is hidden.
            if(!_hooked)
            {
                _hooked=true;
                UnityEngine.Rendering.RenderPipelineManager.beginContextRendering+=Drawing;
                UnityEngine.Rendering.RenderPipelineManager.endContextRendering+=Drawn;
            }
            // Drawing and Is accept this frame or the next, so Hide must be called at least every
            // other frame.
            Asked[who]=Time.frameCount;
        }

        /// Whether the character was asked to be hidden in this frame or the frame before.
        public static bool Is(Character who)=>who!=null&&Asked.TryGetValue(who,out int frames)&&Time.frameCount-frames<=1;

        private static void Drawing(ScriptableRenderContext context,List<Camera> cameras)
        {
            if(Asked.Count==0)return;
            int now=Time.frameCount;
            Gone.Clear();
            foreach(var pair in Asked)
            {
                Character who=pair.Key;
                // An entry older than one frame, or for a destroyed character, is dropped together
                // with its renderer list.
                if(who == null || now - pair.Value > 1)
                {
                    Gone.Add(who);
                    continue;
                }
                // Renderers are gathered again every half second of unscaled time. One added in
                // between stays visible until then.
                if(!Parts.TryGetValue(who,out var cached)||Time.unscaledTime>=cached.lifeEnds)
                {
                    List<Renderer> found=cached.parts??new List<Renderer>();
                    // Inactive renderers are not gathered.
                    who.GetComponentsInChildren(false,found);
                    cached=(Time.unscaledTime+PartsFor,found);
                    Parts[who]=cached;
                }
                foreach(Renderer part in cached.parts)
                {
                    // Renderers that were already off are not recorded, so Drawn never switches on
                    // one hidden by something else. A renderer shared between characters is also
                    // recorded only once.
                    if(part==null||part.forceRenderingOff)continue;
                    part.forceRenderingOff=true;
                    Off.Add(part);
                }
            }
            // Entries are removed only after the loop, because the dictionary cannot change while
            // it is enumerated.
            foreach(Character who in Gone)
            {
                Asked.Remove(who);
                Parts.Remove(who);
            }
        }

        private static void Drawn(ScriptableRenderContext context,List<Camera> cameras)
        {
            foreach(Renderer part in Off)
            {
                if(part!=null)part.forceRenderingOff=false;
            }
            Off.Clear();
        }
    }
}

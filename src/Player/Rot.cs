using Environment;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A body left where it fell ages, and anybody near can see how long it has lain there. Its
    /// parts darken toward <see cref="Rotten"/> over a while, and its blood toward
    /// <see cref="Dried"/>; parts drawn beneath the skin fade out as it dries. Given a time to be
    /// gone, the body is faded out and removed then.
    /// </summary>
    public class Rot : MonoBehaviour
    {
        /// <summary>
        /// Begin (or restart, for a body somebody lies back down beside) the rotting of the body
        /// <paramref name="body"/> is attached to.
        /// </summary>
        public static void Begin(GameObject body, float starts, float takes, float gone)
        {
            // A null body is ignored, and a body that already rots is restarted rather than given
            // a second Rot.
            if (body == null) return;
            if (!body.TryGetComponent(out Rot rot)) rot = body.AddComponent<Rot>();
            rot.enabled = true;
            rot._starts = starts;
            // At least one second, so the progress below never divides by zero and a tiny time
            // cannot jump straight to fully dry.
            rot._takes = Mathf.Max(1f, takes);
            rot._gone = gone;
            rot._age = 0f;
            rot._nextStep = 0f;
            // The parts get back the colours they had when gathered.
            for (int i = 0; i < rot._flesh.Count; i++)
            {
                Flesh f = rot._flesh[i];
                if (f.sprite != null) f.sprite.color = f.colour;
                if (f.blood != null) f.blood.color = f.bloodColour;
            }
            // Emptying the list makes the next step gather the parts and their colours afresh.
            rot._flesh.Clear();
        }

        private float _starts, _takes, _gone;
        private float _age;
        private float _nextStep;
        private bool _ending;

        private static readonly Color Rotten = new Color(0.46f, 0.43f, 0.34f);
        private static readonly Color Dried = new Color(0.22f, 0.12f, 0.08f);

        private struct Flesh
        {
            public SpriteRenderer sprite;
            public Color colour;
            public bool bones;

            public SpriteRenderer blood;
            public Color bloodColour;
        }

        private readonly System.Collections.Generic.List<Flesh> _flesh = new System.Collections.Generic.List<Flesh>();

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age < _nextStep) return;
            // Colours change every half second rather than every frame.
            _nextStep = _age + 0.5f;

            // The fade is scheduled only once. A time of zero or less means the body is never
            // removed.
            if (_gone > 0f && _age >= _gone && !_ending)
            {
                _ending = true;
                DespawnFade.Schedule(gameObject, 0.01f, 6f);
            }
            if (_age < _starts) return;

            // Parts are gathered at the first step past the start, not in Begin.
            if (_flesh.Count == 0) Gather();

            // Wet reaches 1 halfway through takes, and dry runs over the second half. With starts
            // 10 and takes 20, age 20 gives wet 1 and dry 0, and age 30 gives dry 1.
            float t = (_age - _starts) / _takes;
            float wet = Mathf.Clamp01(t * 2f);
            float dry = Mathf.Clamp01(t * 2f - 1f);
            for (int i = 0; i < _flesh.Count; i++)
            {
                Flesh f = _flesh[i];
                if (f.sprite == null) continue;
                Color colour = Color.Lerp(f.colour, Rotten * f.colour.a, wet * 0.75f);
                // Skin with something drawn beneath it fades to nothing as it dries, showing what
                // lies under it. Other skin keeps its alpha.
                colour.a = f.colour.a * (f.bones ? 1f - dry : 1f);
                f.sprite.color = colour;
                if (f.blood != null)
                {
                    Color blood = Color.Lerp(f.bloodColour, Dried, wet * 0.8f);
                    blood.a = f.bloodColour.a * (f.bones ? 1f - dry : 1f);
                    f.blood.color = blood;
                }
            }
            // With a removal time set, it keeps ticking until then.
            if (dry >= 1f && _gone <= 0f) enabled = false;
        }

        /// <summary>
        /// The body's drawn parts: the skin of every <see cref="Hurtbox"/>, with the blood canvas
        /// among its children, and marked as having bones when any other drawn child (not a
        /// hurtbox of its own) sorts beneath it.
        /// </summary>
        private void Gather()
        {
            Hurtbox[] all = GetComponentsInChildren<Hurtbox>(true);
            for (int a = 0; a < all.Length; a++)
            {
                SpriteRenderer skin = all[a].Renderer;
                if (skin == null) continue;

                Flesh flesh = new Flesh { sprite = skin, colour = skin.color };
                foreach (Transform part in skin.transform)
                {
                    if (!part.TryGetComponent<SpriteRenderer>(out SpriteRenderer kept)) continue;
                    // Child hurtboxes are gathered on their own. A blood canvas is the blood and
                    // never counts as bones.
                    if (part.GetComponent<Hurtbox>() != null) continue;
                    if (part.GetComponent<BloodCanvas>() != null) { flesh.blood = kept; flesh.bloodColour = kept.color; continue; }

                    if (kept.sprite != null && DrawnBefore(kept, skin)) flesh.bones = true;
                }
                _flesh.Add(flesh);
            }
        }

        /// <summary>
        /// The layer decides first, then the order within the layer. An equal order does not count
        /// as beneath.
        /// </summary>
        private static bool DrawnBefore(SpriteRenderer under, SpriteRenderer over) =>
            SortingLayer.GetLayerValueFromID(under.sortingLayerID)
                .CompareTo(SortingLayer.GetLayerValueFromID(over.sortingLayerID)) is var layer &&
            (layer < 0 || (layer == 0 && under.sortingOrder < over.sortingOrder));
    }
}

using Animals;
using UnityEngine;

namespace Alpha
{
    /// Makes a horse with freshly rolled looks where it stands, once, at Awake, so no
    /// particular horse is fixed into the scene.
    public class RandomHorse : MonoBehaviour
    {
        [Tooltip("How far it wanders from where it stands.")]
        public float wander = 0.6f;

        /// The horse to make.
        public GameObject horsePrefab;

        void Awake() => Make(horsePrefab, transform.position, wander, transform);

        /// Make one horse out of whatever the game has of it, with a fresh roll of its
        /// looks, so a horse can be made somewhere the starting scene does not have one, too.
        public static Horse Make(GameObject prefab, Vector2 at, float wander, Transform parent = null)
        {
            if (prefab == null) return null;

            GameObject holder = new GameObject("Horse (making)");
            // The horse is created under an inactive parent, so its Awake and OnEnable wait until
            // the looks below are set.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, holder.transform);
            made.name = "Horse";

            Horse horse;
            if (made.TryGetComponent(out horse))
            {
                // Seeded from Unity's random, so each horse made in a session rolls differently.
                HorseDice.Roll(horse.look, new System.Random(Random.Range(int.MinValue, int.MaxValue)));
                // Run before the horse goes live, so it never starts with a shape no sheets fit.
                ToSheets(horse.look);
                horse.facing = Random.Range(0f, 360f);
                horse.wander = wander;
            }

            // worldPositionStays keeps the horse at `at`. Moving it out first keeps it from being
            // destroyed with the holder.
            made.transform.SetParent(parent, true);
            Destroy(holder);
            // Null when the prefab has no Horse, although the object is still made.
            return horse;
        }

        /// Where no baked sheets fit the rolled look, its shape falls back to the standard one.
        internal static void ToSheets(HorseLook look)
        {
            // Only the shape falls back. Size, coat, markings and tack stay as rolled.
            if (Sheets(look) != null) return;

            HorseLook standard = new HorseLook();
            look.heavy = standard.heavy;
            look.neck = standard.neck;
            look.head = standard.head;
            look.tail = standard.tail;
            look.mane = standard.mane;
            look.maneLeft = standard.maneLeft;
        }

        static World.BakedSet Sheets(HorseLook look)
        {
            World.BakedSet set = World.BakedSet.Of("Horses", HorseArt.KindOf(look));
            if (set != null) return set;
            // A set at another baked size counts as a fit. The look itself keeps its own size.
            foreach (float size in HorseArt.BakedSizes)
            {
                HorseLook copy = look.Copy();
                copy.size = size;
                World.BakedSet nearest = World.BakedSet.Of("Horses", HorseArt.KindOf(copy));
                if (nearest != null) return nearest;
            }
            return null;
        }
    }
}

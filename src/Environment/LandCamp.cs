using UnityEngine;

namespace Environment
{
    /// A camp brush: a gathering of tents, fire circles and pens, built by the camp generator.
    public class LandCamp : LandLaid
    {
        public override void Lay(in LandLaid.Data data)
        {
            var camp = gameObject.AddComponent<CampGenerator>();
            // A seed of 0 falls back to a fixed one, so the layout stays repeatable.
            camp.seed = data.s != 0 ? data.s : 1438;
            camp.placeKey = "country";

            // With no label the name becomes just "Camp ".
            camp.siteKey = data.l ?? "";

            // v is clamped into the six camp kinds.
            camp.camp.kind = (CampKind)Mathf.Clamp(data.v, 0, 5);
            camp.camp.people = Mathf.Clamp(Mathf.RoundToInt(data.w), 1, 24);
            camp.camp.beasts = Mathf.Clamp(Mathf.RoundToInt(data.e), 0, 16);
            camp.camp.settled = Mathf.Clamp01(data.h);

            name = "Camp " + camp.siteKey;
            camp.Generate();
        }
    }
}

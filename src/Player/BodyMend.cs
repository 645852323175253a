/*
 * Bandaging calls Whole on the authority when a needle kit finishes on a body with no roster slot.
 * Each step is skipped when its component is missing.
 */
using Net.Bodies;
using UnityEngine;

namespace Player
{
    // Mends a whole body: health back to full, and its wounds, concussion and impairments cleared.
    public static class BodyMend
    {
        public static void Whole(Character body)
        {
            // Dead bodies are left as they are, and health is set to the maximum rather than added
            // to.
            if (body == null || !body.IsAlive) return;
            var stats = body.Health != null ? body.Health.stats : null;
            if (stats != null) stats.SetHealth(stats.MaxHealth, false);
            var wounds = body.GetComponentInChildren<Wounds>(true);
            if (wounds != null) wounds.Mend();
            var concussion = body.GetComponentInChildren<Concussion>(true);
            if (concussion != null) concussion.Mend();
            var impairment = body.GetComponentInChildren<Impairment>(true);
            if (impairment != null) impairment.ClearAll();
        }
    }
}

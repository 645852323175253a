using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A churchyard, laid from one table: the plot of ground a church is buried in, the church's
    /// porch at the gate, the graves by their age and the wealth of the place, the paths between,
    /// the bone house and the cross.
    /// </summary>
    public class ChurchyardGenerator : PlaceGenerator
    {
        public ChurchyardSettings churchyard = new ChurchyardSettings();

        protected override void Lay(GenPlan into, GenRoll roll) => ChurchyardPlan.Lay(into, churchyard, roll);

        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
            Gizmos.color = new Color(0.6f, 0.6f, 0.9f, 0.6f);
            // A Vector2 size gives the box zero depth.
            Gizmos.DrawWireCube(transform.position, churchyard.size);          // the yard's edge
            var c = churchyard.church;
            // Width 0 means no church, so only the yard is drawn. The church box is placed by the
            // Rect's centre.
            if (c.width > 0f) Gizmos.DrawWireCube(transform.position + (Vector3)c.center, c.size);   // the church in it
        }
    }
}

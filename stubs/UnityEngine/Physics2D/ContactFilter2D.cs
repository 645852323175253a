// Stand-in for Unity's ContactFilter2D: which colliders a query or contact list takes (triggers, layers).
namespace UnityEngine
{
    public struct ContactFilter2D
    {
        /// <summary>Triggers are taken only when this is set; a default filter leaves them out.</summary>
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        /// <summary>A filter that takes everything, triggers included.</summary>
        public static ContactFilter2D noFilter
        {
            get { return new ContactFilter2D().NoFilter(); }
        }

        /// <summary>Turns filtering off (triggers taken, every layer) and hands back the filter.</summary>
        public ContactFilter2D NoFilter()
        {
            useTriggers = true;
            useLayerMask = false;
            layerMask = -1;
            return this;
        }

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }

        /// <summary>The filter the plain query overloads use: a layer mask, triggers as the world's queries-hit-triggers setting says.</summary>
        internal static ContactFilter2D ForMask(int mask)
        {
            return new ContactFilter2D { useTriggers = PhysicsWorld.QueriesHitTriggers, useLayerMask = true, layerMask = mask };
        }

        internal bool Takes(Collider2D collider)
        {
            if (!useTriggers && collider.isTrigger)
            {
                return false;
            }
            return !useLayerMask || (layerMask.value & (1 << collider.gameObject.layer)) != 0;
        }
    }
}

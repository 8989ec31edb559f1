using UnityEngine;

namespace BlueCollarTrolls
{
    // Hides the vanilla model once a GLB model is attached: every renderer of the object but Keep
    // and what lies under it. Safe to run again on the same object.
    public class UnionRepHider : MonoBehaviour
    {
        public Renderer Keep;

        public void HideVanilla()
        {
            if (Keep == null) return;
            Transform keep = Keep.transform;
            // Inactive children are included too, so their renderers stay off when those objects
            // are activated later.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r != null && r.transform != keep && !r.transform.IsChildOf(keep)) r.enabled = false;
        }
    }
}

using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A Material instance created for EXACTLY ONE renderer must not outlive that renderer.
    /// Unity destroys the renderer but never the material, so adding this component to the
    /// renderer's GameObject frees the material with it.
    /// </summary>
    public sealed class RanOwnedMaterial : MonoBehaviour
    {
        private Material material;

        /// <summary>Own <paramref name="material"/> for <paramref name="holder"/>'s lifetime.</summary>
        public static void Own(GameObject holder, Material material)
        {
            if (holder == null || material == null) return;
            // Each call adds its own component, so one holder can own several materials.
            var owned = holder.AddComponent<RanOwnedMaterial>();
            owned.material = material;
        }

        private void OnDestroy()
        {
            // The null check also covers a material already destroyed elsewhere.
            if (material != null) Destroy(material);
            material = null;
        }
    }
}

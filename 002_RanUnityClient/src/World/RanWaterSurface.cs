/*
 * Animates a water surface by moving two scroll offsets on its MeshRenderer each visible frame
 * through a MaterialPropertyBlock. The reflection colour is set once in Awake, from fog settings
 * if fog is on.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class RanWaterSurface : MonoBehaviour
    {
        [SerializeField] private float velocity = 0.6f;
        private const float DefaultSpeed = 0.1f;
        private static readonly int Scroll1Id = Shader.PropertyToID("_Scroll1");
        private static readonly int Scroll2Id = Shader.PropertyToID("_Scroll2");
        private static readonly int ReflectId = Shader.PropertyToID("_ReflectColor");

        private MeshRenderer meshRenderer;
        private MaterialPropertyBlock block;
        private float time;
        private Vector2 scroll1;
        private Vector2 scroll2;

        public void Configure(float vel)
        {
            velocity = vel;
        }

        private void ApplyReflection()
        {
            if (meshRenderer == null) return;
            // Reads the existing block first so that properties already set on it are kept.
            meshRenderer.GetPropertyBlock(block);
            // With fog, the colour is the fog colour moved 15 percent toward white. Without fog, a
            // fixed blue-grey is used.
            block.SetColor(ReflectId, RenderSettings.fog
                ? Color.Lerp(RenderSettings.fogColor, Color.white, 0.15f)
                : new Color(0.66f, 0.72f, 0.78f));
            meshRenderer.SetPropertyBlock(block);
        }

        private void Awake()
        {
            meshRenderer = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();
            ApplyReflection();
        }

        private void Update()
        {
            // Offsets only advance while the renderer is visible.
            if (meshRenderer == null || block == null || !meshRenderer.isVisible) return;

            float dt = Time.deltaTime;
            time += dt;
            float t = time * DefaultSpeed;
            float step = dt * DefaultSpeed;
            // Each offset drifts along a slowly turning direction, and scroll2 stays a quarter
            // turn ahead. At 60 fps with velocity 0.6, each step moves 1/60 × 0.1 × 0.6 = 0.001.
            scroll1 += new Vector2(Mathf.Sin(t), Mathf.Cos(t)) * (step * velocity);
            scroll2 += new Vector2(Mathf.Sin(t + Mathf.PI * 0.5f),
                                   Mathf.Cos(t + Mathf.PI * 0.5f)) * (step * velocity);

            block.SetVector(Scroll1Id, scroll1);
            block.SetVector(Scroll2Id, scroll2);
            meshRenderer.SetPropertyBlock(block);
        }
    }
}

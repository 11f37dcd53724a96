using UnityEngine;

namespace RanUnityClient.World
{
    /// One knob for how much an effect wants to light its surroundings, handed to the
    /// effect shader as a global uniform.
    public static class RanEffectStrength
    {
        // The level the project runs at. Values are clamped to 0.01..8 when set.
        public const float Default = 1.6f;

        static readonly int StrengthId = Shader.PropertyToID("_RanEffectStrength");
        static float current = Default;

        public static float Multiplier
        {
            get => current;
            set
            {
                // The shader never sees zero or a negative value; 20 is stored as 8.
                current = Mathf.Clamp(value, 0.01f, 8f);
                Shader.SetGlobalFloat(StrengthId, current);
            }
        }

        /// <summary>
        /// Writes the uniform before the first scene loads, since only the setter ever writes it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply() => Multiplier = current;
    }
}

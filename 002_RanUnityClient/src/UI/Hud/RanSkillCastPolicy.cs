using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>How a skill picks where it lands, as the skill bar casts it.</summary>
    public static class RanSkillCastPolicy
    {
        /// <summary>A skill's impact target (<see cref="RanSkillTable.Skill.ImpactTarget"/>).</summary>
        public enum ImpactTarget
        {
            Self = RanSkillTable.TarSelf,
            /// <summary>From the caster out toward the target, always round the caster.</summary>
            TowardSelf = RanSkillTable.TarSelfToSpec,
            /// <summary>The caster and a ring round them.</summary>
            InImpactRange = RanSkillTable.TarLand,
        }
    }
}

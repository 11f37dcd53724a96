namespace RanUnityClient.World
{
    /// <summary>Skill table values the targeting rules read.</summary>
    public static class RanSkillContract
    {
        /// <summary>A skill's spec rows (<see cref="RanSkillTable.Skill.HasSpecType"/>).</summary>
        public enum SpecType
        {
            /// <summary>Brings the fallen back to life, so a party cast of it reaches dead mates too.</summary>
            ALLLIFE = RanSkillTable.SpecRebirth,
        }
    }
}

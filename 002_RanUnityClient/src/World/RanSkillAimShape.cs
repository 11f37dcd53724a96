using UnityEngine;

namespace RanUnityClient.World
{
    // The footprint a skill actually lands on, so the green/red ring shown to
    // the player while dragging is the area that gets hit on release.
    public static class RanSkillAimShape
    {
        /// Reference body radius added before any range/hitbox test.
        public const float BodyRadius = 4f;

        /// Then the net's own allowance: every check adds a fixed 2m
        /// "revision" on top of range and body radius, so a target this far
        /// past the stated range can still land, and the ring has to reach to
        /// match.
        public const float RevisionRange = 2f;

        /// Body radius assumed for a target.
        public const float MobBodyRadius = BodyRadius;

        const int TargetSelf = 0;
        const int TargetSingle = 1;
        const int TargetSelfToSpec = 2;
        const int TargetMulti = 3;
        const int TargetPosition = 4;

        const int RealmPhysical = 0;
        const int RealmRange = 1;
        const int RealmBuff = 3;

        const int SideEnemy = 1;

        /// <summary>
        /// Example: an applyRange of 10 with the caster's 4m body gives 4 + 4 + 10 + 2 = 20.
        /// </summary>
        public static float FanRadius(float applyRange, float anchorBody) => anchorBody + BodyRadius + applyRange + RevisionRange;
        public static Shape Of(RanSkillTable.Skill skill, int level)
        {
            if (skill == null || skill.Role == "PASSIVE") return NotAimable;

            // A level below 1 reads level 1's data. That data may be null, so angle and pierce
            // fall back to 0.
            var data = skill.At(Mathf.Max(1, level));
            var applyRange = skill.ApplyRangeOf(data);
            var angle = data?.Angle ?? 0;
            var pierce = data?.Pierce ?? 0;
            // A target check measures the caster only - the target's own
            // radius is never added, and only the net's 2m revision widens it.
            var reach = BodyRadius + skill.TarRange + RevisionRange;
            // Example: an applyRange of 6 gives a 4 + 6 + 2 = 12 disc.
            var selfExtent = BodyRadius + applyRange + RevisionRange;
            // A fan anchors on the caster's own body.
            var fanRadius = FanRadius(applyRange, anchorBody: BodyRadius);
            // Example: an angle of 90 gives a half angle of 45, while 0 gives 180, which is a full
            // circle.
            var halfAngle = angle > 0 ? angle * 0.5f : 180f; // 0 = full 360

            var target = skill.ImpactTarget;
            var realm = skill.ImpactRealm;
            var side = skill.ImpactSide;

            // Target and realm codes not listed here, including realm 2, produce no ring.
            switch (target)
            {
                case TargetSelf:
                    // an area around the caster, only for a ranged realm
                    return realm == RealmRange && applyRange > 0f
                        ? new Shape(Kind.SelfCircle, selfExtent, selfExtent, selfExtent, 0, 0)
                        : NotAimable;

                case TargetSingle:
                    switch (realm)
                    {
                        case RealmPhysical:   // one body in a straight line
                            return new Shape(Kind.Arrow, reach, 0, reach, 0, 0);
                        case RealmRange:      // disc around the named target
                            // The reach is how far away the named target may stand, and the radius
                            // is the splash disc drawn around it.
                            return new Shape(Kind.TargetCircle, reach, selfExtent, reach, 0, 0);
                        case RealmBuff:       // a fan in front of the caster
                            if (side != SideEnemy) return NotAimable;
                            return new Shape(Kind.Fan, reach, 0, fanRadius, halfAngle, 0);
                        default:
                            return NotAimable;
                    }

                case TargetSelfToSpec:        // line along it, widened by range
                    if (side != SideEnemy) return NotAimable;
                    // The width is half the apply range but never thinner than a body. Example: an
                    // applyRange of 10 gives radius 5 and length 4 + 4 + 10 + 2 = 20. Pierce is
                    // always at least 1.
                    return new Shape(Kind.Line, reach, Mathf.Max(applyRange * 0.5f, BodyRadius),
                        BodyRadius + BodyRadius + applyRange + RevisionRange, 0, Mathf.Max(1, pierce));

                case TargetMulti:
                    if (realm == RealmBuff) return new Shape(Kind.Fan, reach, 0, fanRadius, halfAngle, 0);
                    if (realm == RealmRange) return new Shape(Kind.TargetCircle, reach, selfExtent, reach, 0, 0);
                    return NotAimable;

                case TargetPosition:          // a ground point, not an audience
                    // A zero apply range still draws a 1m ground marker.
                    return new Shape(Kind.Ground, reach, Mathf.Max(applyRange, 1f), reach, 0, 0);

                default:
                    return NotAimable;
            }
        }

        /// Whether a skill opens an aim ring at all.
        public static bool CanAim(RanSkillTable.Skill skill, int level) => Of(skill, level).Aimable;

        /// <summary>
        /// Kind.None is the only kind for which Aimable is false, so every refusal returns this
        /// shared value.
        /// </summary>
        public static readonly Shape NotAimable = new Shape(Kind.None, 0, 0, 0, 0, 0);

        /// <summary>
        /// Reach is how far the aim point may go, and HalfAngle is in degrees. Pierce is non-zero
        /// only for Line.
        /// </summary>
        public readonly struct Shape
        {
            public readonly Kind Kind;
            public readonly float Reach;
            public readonly float Radius;
            public readonly float Length;
            public readonly float HalfAngle;
            public readonly int Pierce;

            public Shape(Kind kind, float reach, float radius, float length, float halfAngle, int pierce)
            {
                Kind = kind;
                Reach = reach;
                Radius = radius;
                Length = length;
                HalfAngle = halfAngle;
                Pierce = pierce;
            }

            public bool Aimable => Kind != Kind.None;

            public bool AimsAtGround => Kind == Kind.Ground;
        }

        public enum Kind
        {
            None,
            Arrow,
            Line,
            Fan,
            TargetCircle,
            Ground,
            SelfCircle,
        }
    }
}

/*
 * Grants components by product tier. A fixed table maps each tier to a set of rule levels, and
 * Allows and CountRules read that table. ParseKind turns free text into a tier by marker matching.
 * GetLabel maps a tier to a resource label, and Describe joins the tier name, its rule count and
 * that label. SuiteTier.None and any tier absent from the table enable nothing.
 */
using System.Collections.Generic;

namespace Trading
{
    /// <summary>
    /// Maps product tiers to the components they enable.
    /// </summary>
    public static class ComponentRegistry
    {
        /// <summary>
        /// Returns whether the given tier enables the component.
        /// </summary>
        public static bool Allows(SuiteTier tier, ComponentRule rule)
        {
            // None returns false here without consulting the table.
            if (tier == SuiteTier.None)
                return false;

            HashSet<ComponentRule> rules;
            // A tier missing from the table also yields false. A rule is allowed only when it is a
            // member of that tier's set.
            if (_rules.TryGetValue(tier, out rules))
                return rules.Contains(rule);
            return false;
        }

        /// <summary>
        /// Number of components enabled for the tier.
        /// </summary>
        public static int CountRules(SuiteTier tier)
        {
            if (tier == SuiteTier.None)
                return 0;

            HashSet<ComponentRule> rules;
            // This is the set size, so Lite gives 2, Standard 6, Pro 7 and Custom 2.
            if (_rules.TryGetValue(tier, out rules))
                return rules.Count;
            return 0;
        }

        /// <summary>
        /// Display label of the tier.
        /// </summary>
        public static string GetLabel(SuiteTier tier)
        {
            switch (tier)
            {
                case SuiteTier.Lite:
                    return Resources.TextResources.GX();
                case SuiteTier.Standard:
                    return Resources.TextResources.Gx();
                case SuiteTier.Pro:
                    return Resources.TextResources.GY();
                case SuiteTier.Custom:
                    return Resources.TextResources.Gy();
                // The default case covers None and any value without a case of its own.
                default:
                    return Resources.TextResources.GZ();
            }
        }

        /// <summary>
        /// Short description of the tier with its component count and label.
        /// </summary>
        public static string Describe(SuiteTier tier)
        {
            if (tier == SuiteTier.None)
                return Resources.TextResources.Gz();

            int count = CountRules(tier);
            string label = GetLabel(tier);
            // The tier appears by its enum name, followed by its count, for example 7 for Pro, and
            // then its label, with resource separators in between.
            return $"{Resources.TextResources.gA()}{tier}{Resources.TextResources.Df()}{count}{Resources.TextResources.ga()}{label}";
        }

        /// <summary>
        /// Derives the tier from a product or licence text.
        /// </summary>
        public static SuiteTier ParseKind(string text)
        {
            if (string.IsNullOrEmpty(text))
                return SuiteTier.None;

            // The text is upper-cased with the invariant culture before the marker checks, so the
            // result does not depend on the current culture.
            string upper = text.ToUpperInvariant();
            // Checks run in a fixed order and the first hit wins, so text carrying both the Custom
            // marker and a Pro marker yields Custom.
            if (upper.Contains(Resources.TextResources.gB()))
                return SuiteTier.Custom;
            if (upper.Contains(Resources.TextResources.gb()) || upper.Contains(Resources.TextResources.gC()))
                return SuiteTier.Pro;
            if (upper.Contains(Resources.TextResources.gc()))
                return SuiteTier.Standard;
            if (upper.Contains(Resources.TextResources.gD()) || upper.Contains(Resources.TextResources.gd()))
                return SuiteTier.Lite;
            return SuiteTier.None;
        }

        /// <summary>
        /// Pro is Standard plus Level15, and Standard is Lite plus Level13, Level1, Level11 and
        /// Level16. Custom lacks Level0 and shares only Level13 with the other tiers.
        /// </summary>
        private static readonly Dictionary<SuiteTier, HashSet<ComponentRule>> _rules = new Dictionary<SuiteTier, HashSet<ComponentRule>>
        {
            { SuiteTier.Lite, new HashSet<ComponentRule> { ComponentRule.Level0, ComponentRule.Level2 } },
            { SuiteTier.Standard, new HashSet<ComponentRule> { ComponentRule.Level0, ComponentRule.Level2, ComponentRule.Level13, ComponentRule.Level1, ComponentRule.Level11, ComponentRule.Level16 } },
            { SuiteTier.Pro, new HashSet<ComponentRule> { ComponentRule.Level0, ComponentRule.Level2, ComponentRule.Level13, ComponentRule.Level1, ComponentRule.Level11, ComponentRule.Level16, ComponentRule.Level15 } },
            { SuiteTier.Custom, new HashSet<ComponentRule> { ComponentRule.Level13, ComponentRule.Level17 } }
        };

        /// <summary>
        /// Levels 3 to 10, 12 and 14 are in no tier's set, so Allows returns false for them with
        /// every tier.
        /// </summary>
        public enum ComponentRule
        {
            Level0 = 0,
            Level1 = 1,
            Level2 = 2,
            Level3 = 3,
            Level4 = 4,
            Level5 = 5,
            Level6 = 6,
            Level7 = 7,
            Level8 = 8,
            Level9 = 9,
            Level10 = 10,
            Level11 = 11,
            Level12 = 12,
            Level13 = 13,
            Level14 = 14,
            Level15 = 15,
            Level16 = 16,
            Level17 = 17,
            /// <summary>
            /// This alias has the value 1, so Allows treats it exactly as Level1: Standard and Pro
            /// enable it, while Lite and Custom do not.
            /// </summary>
            ReloadMarkersModule = Level1,
        }
    }
}

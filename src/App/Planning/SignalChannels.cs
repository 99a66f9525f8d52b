/*
 * Declares planning value containers: six impulse-channel numbers with a label, a strong and weak
 * color pair per signal kind, and four offsets with a label and an activation value.
 */
namespace App.Planning
{
    using System.Drawing;

    internal struct Extent
    {
        public double A, a, B, gjd, C, c;
        public string Text;

        // Bull, bear, rejection from the top and the bottom, absorption at the bottom and the top.
        public double MigrationUp { get => A; set => A = value; }
        public double MigrationDown { get => a; set => a = value; }
        public double RejectUpTest { get => B; set => B = value; }
        /// <summary>
        /// RejectDownTest maps to gjd, not to a lowercase b as in Vector. Each named property reads
        /// and writes its short field in place.
        /// </summary>
        public double RejectDownTest { get => gjd; set => gjd = value; }
        public double AbsorbUpTest { get => C; set => C = value; }
        public double AbsorbDownTest { get => c; set => c = value; }
    }

    internal struct ColorScheme
    {
        /// <summary>
        /// Color is a value type, so every unassigned entry equals Color.Empty rather than null.
        /// </summary>
        public Color EntryStrong,
            EntryWeak,
            BreakStrong,
            BreakWeak,
            AbsorbStrong,
            AbsorbWeak,
            SweepStrong,
            SweepWeak,
            TransitionStrong,
            TransitionWeak,
            AccumulationStrong,
            AccumulationWeak,
            LandingStrong,
            LandingWeak;
    }

    /// <summary>
    /// gjo is null until assigned.
    /// </summary>
    internal struct Offsets
    {
        public double A, a, B, b;
        public string gjo;
        public double TransitionActivation;
    }
}

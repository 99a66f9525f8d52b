/*
 * Mutable value records hold per-bar data: Timing holds one bar, Schedule one layer reading of the
 * kind MtfDecision embeds three times, and Profile a hold and storm status. Each is a struct, so
 * assigning or passing one copies it, and a change made to the copy never reaches the original.
 * The properties are pass-through aliases over the declared fields. Several names can therefore
 * read and write the same storage, and a write under one name is visible under all the others.
 */
namespace App.Planning
{
    using System;
    using Model;

    /// <summary>
    /// Unset time and timeRight are DateTime.MinValue, so a span taken between an unset and a set time
    /// is huge rather than zero.
    /// </summary>
    internal struct Timing
    {
        /// <summary>
        /// In a new Timing, index and the five doubles are 0. A Volume of 0 therefore cannot tell
        /// an empty bar from a record that was never filled.
        /// </summary>
        public int index;
        public DateTime time, timeRight;
        public double open, high, low, close, volume;

        // The bar as the feeders name it: index, open and close time, open, high, low, close and
        // volume.
        public int Index { get => index; set => index = value; }
        /// <summary>
        /// BarTime and TimeLeft both read and write time, so setting TimeLeft to t makes BarTime
        /// return t as well. TimeRight is the only name for timeRight.
        /// </summary>
        public DateTime BarTime { get => time; set => time = value; }
        public DateTime TimeLeft { get => time; set => time = value; }
        public DateTime TimeRight { get => timeRight; set => timeRight = value; }
        public double Open { get => open; set => open = value; }
        public double High { get => high; set => high = value; }
        public double Low { get => low; set => low = value; }
        public double Close { get => close; set => close = value; }
        public double Volume { get => volume; set => volume = value; }
    }

    /// <summary>
    /// A and gmf default to null. glp and glq default to DateTime.MinValue.
    /// </summary>
    internal struct Schedule
    {
        /// <summary>
        /// A and gmf are plain strings with no property over them. Other fields are reachable under
        /// a second name only where one of the properties below maps them.
        /// </summary>
        public string A;
        public bool glo,
            a,
            B,
            b;
        public DateTime glp,
            glq;
        public int glr;
        public double gls,
            glt;
        public MarketRegime glu;
        public SignalStrength glv;
        public double glw;
        public int glx,
            gly,
            glz;
        public double gma,
            C,
            c;
        public bool gmb,
            gmc;
        public int gmd,
            gme;
        public string gmf;

        /// <summary>
        /// Each of these six properties forwards to a single field: Valid to glo, BarTime to glp,
        /// Direction to glr, Confidence to gls, Regime to glu and Strength to glv. Fields with no
        /// property, such as glq or glt, are reached only by their own names.
        /// </summary>
        public bool Valid { get => glo; set => glo = value; }
        public DateTime BarTime { get => glp; set => glp = value; }
        public int Direction { get => glr; set => glr = value; }
        public double Confidence { get => gls; set => gls = value; }
        public MarketRegime Regime { get => glu; set => glu = value; }
        public SignalStrength Strength { get => glv; set => glv = value; }
        /// <summary>
        /// These are separate fields, not aliases. SignalConfidence does not mirror Confidence
        /// (gls), and BarIndex has no link to BarTime (glp), so writing one never updates the
        /// other.
        /// </summary>
        public bool Confirmed, Promoted, PromotionEligible, LowerFrameConflict, CoverageReady, Asymmetric, Developing;
        public int BarIndex, PromotionPersistenceCount, RegimeFlipCooldownRemaining, DivergenceCount, DownsideFailureDirectionBias, Persistence, PromotedContextOverlayTTL;
        public double SignalConfidence, Cvd, PromotedConfidence, BuyDominancePercent, SellDominancePercent, AbsorptionRatio, AbsorptionScore, StabilityCount;
        public string Tag, Summary;
    }

    /// <summary>
    /// Time defaults to DateTime.MinValue, and the texts default to null, until assigned.
    /// </summary>
    internal struct Profile
    {
        /// <summary>
        /// IsSet defaults to false, and Initialized, Enabled and A all read it, so a default
        /// Profile reports itself as neither initialized nor enabled.
        /// </summary>
        public bool IsSet;
        public DateTime Time;
        /// <summary>
        /// Severity uses the enum nested in Indicator18.Indicator18. The global:: prefix makes the
        /// lookup start at the root namespace rather than inside App.Planning.
        /// </summary>
        public global::Indicator18.Indicator18.HoldSeverity Severity;
        public bool HasMtfNote, HasCompositeNote, MtfStorm, CompositeStorm, IsHeld, IsCoolingDown;
        public string HoldReason, MtfReason;
        public int MtfStormCount, CompositeStormCount;
        public string CompositeReason;
        public string Reason;
        public string Detail;
        public string Badge;
        public string HoldText;

        // The operational-health names for the same fields.
        public bool A => IsSet;
        /// <summary>
        /// Each one-letter property is read-only and mirrors one flag: b returns MtfStorm, C
        /// returns CompositeStorm, c returns IsHeld and D returns IsCoolingDown.
        /// </summary>
        public bool b => MtfStorm;
        public bool C => CompositeStorm;
        public bool c => IsHeld;
        public bool D => IsCoolingDown;
        /// <summary>
        /// The properties below come in pairs over one field: a settable name (Initialized,
        /// MtfNeedsAttention, CompositeNeedsAttention, PreviewHoldActive, PreviewHoldReason,
        /// PrimaryReason) and read-only twins that return the same value. For example, setting
        /// PreviewHoldActive to true makes IsHeld, c and StormGuardActive all read true.
        /// </summary>
        public bool Initialized { get => IsSet; set => IsSet = value; }
        public bool Enabled => IsSet;
        public bool MtfNeedsAttention { get => MtfStorm; set => MtfStorm = value; }
        public bool MtfStormActive => MtfStorm;
        public bool CompositeNeedsAttention { get => CompositeStorm; set => CompositeStorm = value; }
        public bool CompositeStormActive => CompositeStorm;
        public bool PreviewHoldActive { get => IsHeld; set => IsHeld = value; }
        public bool StormGuardActive => IsHeld;
        public string PreviewHoldReason { get => HoldReason; set => HoldReason = value; }
        public string StormGuardReason => HoldReason;
        public string PrimaryReason { get => Reason; set => Reason = value; }
        public string PreviewSuppressedReason => Reason;
        /// <summary>
        /// HasNote and Note are fields in their own right, independent of HasMtfNote,
        /// HasCompositeNote and the reason strings. Nothing in the struct combines them.
        /// </summary>
        public bool HasNote;
        public string Note;
    }
}

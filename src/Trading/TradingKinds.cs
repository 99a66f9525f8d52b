using Model;

namespace Trading
{
    /// <summary>
    /// Product tiers in rising order; the raw setting 0..4 maps to None..Custom and the lower of two
    /// tiers wins. Off (any other raw value) switches every module off. Indis is the tier this
    /// indicator build is fixed at: the full chart suite, Pro (the DOM-ladder tier Custom is hidden
    /// in this build).
    /// </summary>
    public enum SuiteTier { Off = -1, None, Lite, Standard, Pro, Custom, Indis = Pro }

    public enum EventSeverity { None, Info, Warning, Critical }

    /// <summary>
    /// Long is the Bernoulli group: its feature vector holds 18 values.
    /// </summary>
    public enum MetaModelKind { Gamma, Bernoulli, Long = Bernoulli }

    public enum KeyLevelKind
    {
        A, a, B, b, C, c, D, d, E, e, L, l, M, m, N, n, O, o, P,
        PrevDayHigh, PrevDayLow, PrevDayClose, PrevDayOpen, PrevWeekHigh, PrevWeekLow, PrevWeekClose, PrevWeekOpen,
        PrevMonthHigh, PrevMonthLow, PrevMonthClose, PrevMonthOpen, OpeningRangeHigh, OpeningRangeLow, OpeningRangeMid,
        InitialBalanceHigh, InitialBalanceLow, InitialBalanceMid, AsiaHigh, AsiaLow, LondonHigh, LondonLow
    }

    /// <summary>
    /// A session rejected by the composite selection: structural fit (hoy), adjusted fit (a),
    /// overlap (B), POC drift width (b), range anomaly ratio (C) and whether it follows the anchor
    /// (hoz).
    /// </summary>
    internal sealed class ScoredEntry
    {
        public SessionSnapshot A;
        public double a, B, b, C, hoy;
        public bool hoz;
        public SessionSnapshot Snapshot => A;
        public bool IsLong => hoz;
        public double Score => a;
        public double Weight => hoy;
    }
}

/*
 * Gathers chart options into one mutable object: nested statistics and coefficient objects,
 * display flags, four paddings, two numeric values and two strings. The m-prefixed properties wrap
 * those options instead of storing values, so writing mTapeAgeSec changes Threshold and the
 * reverse; only mTapeActive and mBookActive keep separate values. The short overloads at the end
 * just assign.
 */
namespace Contracts
{
    internal sealed class IndicatorSettings
    {
        /// <summary>
        /// Created up front so a new object never starts with null here; the setter and the A
        /// overload can still replace it, including with null.
        /// </summary>
        public BarStatistics Statistics { get; set; } = new BarStatistics();

        public CoefficientSet Parameters { get; set; } = new CoefficientSet();

        public bool UseLogScale { get; set; }

        public bool ShowGrid { get; set; }

        public string Title { get; set; } = string.Empty;

        public bool ShowLabels { get; set; }

        public bool ShowLegend { get; set; }

        public bool ShowAxis { get; set; }

        public bool ShowVolume { get; set; }

        public int LeftPadding { get; set; }

        public int RightPadding { get; set; }

        public int TopPadding { get; set; }

        public int BottomPadding { get; set; }

        public bool ShowWicks { get; set; }

        public bool ShowLastPriceLine { get; set; }

        /// <summary>
        /// Defaults to -1 rather than 0, and mTapeAgeSec reads that -1 until a value is set;
        /// Multiplier and mBookAgeSec behave the same way.
        /// </summary>
        public double Threshold { get; set; } = -1d;

        public double Multiplier { get; set; } = -1d;

        public string Subtitle { get; set; } = string.Empty;

        // The microstructure snapshot's names for the settings above.
        public string mStatus { get => Title; set => Title = value; }
        /// <summary>
        /// Each alias from mStatus to mSubscriptionDiagnostic reads and writes the property it
        /// wraps, so setting mLevel2AttachSucceeded to true also makes ShowAxis true.
        /// </summary>
        public bool mLevel2AttachSucceeded { get => ShowAxis; set => ShowAxis = value; }
        public bool mLastAttachSucceeded { get => ShowVolume; set => ShowVolume = value; }
        public int mTapeSampleCount { get => LeftPadding; set => LeftPadding = value; }
        public int mBookSampleCount { get => RightPadding; set => RightPadding = value; }
        public int mTapeCaptureCount { get => TopPadding; set => TopPadding = value; }
        public int mBookCaptureCount { get => BottomPadding; set => BottomPadding = value; }
        public bool mRecentTape { get => ShowWicks; set => ShowWicks = value; }
        public bool mRecentBook { get => ShowLastPriceLine; set => ShowLastPriceLine = value; }
        public double mTapeAgeSec { get => Threshold; set => Threshold = value; }
        public double mBookAgeSec { get => Multiplier; set => Multiplier = value; }
        public string mSubscriptionDiagnostic { get => Subtitle; set => Subtitle = value; }
        /// <summary>
        /// These keep their own storage and are tied to no setting above.
        /// </summary>
        public bool mTapeActive { get; set; }
        public bool mBookActive { get; set; }

        // Short setters in the declaration order of each value type.
        public void A(BarStatistics value) => Statistics = value;
        public void A(CoefficientSet value) => Parameters = value;
        /// <summary>
        /// Overloads resolve by argument type: A(true) sets UseLogScale, A(3) LeftPadding, A(3.0)
        /// Threshold and A("x") Title, so the literal's type decides which setting changes.
        /// </summary>
        public void A(bool value) => UseLogScale = value;
        public void a(bool value) => ShowGrid = value;
        public void B(bool value) => ShowLabels = value;
        public void b(bool value) => ShowLegend = value;
        public void C(bool value) => ShowAxis = value;
        public void c(bool value) => ShowVolume = value;
        public void D(bool value) => ShowWicks = value;
        public void d(bool value) => ShowLastPriceLine = value;
        public void A(int value) => LeftPadding = value;
        public void a(int value) => RightPadding = value;
        public void B(int value) => TopPadding = value;
        public void b(int value) => BottomPadding = value;
        public void A(double value) => Threshold = value;
        public void a(double value) => Multiplier = value;
        public void A(string value) => Title = value;
        public void a(string value) => Subtitle = value;
    }
}

namespace Contracts
{
    /// <summary>
    /// Statistics and Parameters start as new instances, and Title and Subtitle start as empty
    /// strings, so none of these is null unless reassigned.
    /// </summary>
    internal sealed class IndicatorSettings
    {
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
        /// The default of -1 differs from the zero default of the other numeric settings.
        /// </summary>
        public double Threshold { get; set; } = -1d;

        public double Multiplier { get; set; } = -1d;

        public string Subtitle { get; set; } = string.Empty;
    }
}

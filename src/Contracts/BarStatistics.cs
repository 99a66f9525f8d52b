namespace Contracts
{
    /// <summary>
    /// Plain data holder with no validation; values are stored as given.
    /// </summary>
    internal sealed class BarStatistics
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public int Count { get; set; }

        public double Mean { get; set; }

        public double Deviation { get; set; }

        public double Variance { get; set; }
    }
}

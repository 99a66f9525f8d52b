namespace Contracts
{
    /// <summary>
    /// Plain holder of seven doubles; all of them default to zero.
    /// </summary>
    internal sealed class CoefficientSet
    {
        public double Alpha { get; set; }

        public double Beta { get; set; }

        public double Gamma { get; set; }

        public double Delta { get; set; }

        public double Epsilon { get; set; }

        public double Zeta { get; set; }

        public double Eta { get; set; }
    }
}

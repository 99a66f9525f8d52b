/*
 * Holds summary figures for a set of bars (minimum, maximum, count, mean, deviation and variance)
 * as plain mutable values with no computation or checks; every figure can be written through its
 * property, its Set method or a short setter, all of which simply assign.
 */
namespace Contracts
{
    internal sealed class BarStatistics
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public int Count { get; set; }

        public double Mean { get; set; }

        public double Deviation { get; set; }

        public double Variance { get; set; }

        public void SetMinimum(double value) => Minimum = value;
        public void SetMaximum(double value) => Maximum = value;
        public void SetCount(int value) => Count = value;
        public void SetMean(double value) => Mean = value;
        public void SetDeviation(double value) => Deviation = value;
        public void SetVariance(double value) => Variance = value;

        // Short accessors: getters follow the declaration order, setters that order per value type.
        public double A() => Minimum;
        public double a() => Maximum;
        public int B() => Count;
        public void A(double value) => Minimum = value;
        public void a(double value) => Maximum = value;
        /// <summary>
        /// Overloads resolve by argument type, so A(5) calls this one and sets Count, while A(5.0)
        /// sets Minimum instead.
        /// </summary>
        public void A(int value) => Count = value;
        public void B(double value) => Mean = value;
        public void b(double value) => Deviation = value;
        public void C(double value) => Variance = value;
    }
}

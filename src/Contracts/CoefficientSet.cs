/*
 * Holds seven independent double coefficients, Alpha through Eta, with no computation or
 * validation; each can be written through its property, its Set method or a short setter, and
 * every one of these writes assigns directly.
 */
namespace Contracts
{
    internal sealed class CoefficientSet
    {
        public double Alpha { get; set; }

        public double Beta { get; set; }

        public double Gamma { get; set; }

        public double Delta { get; set; }

        public double Epsilon { get; set; }

        public double Zeta { get; set; }

        public double Eta { get; set; }

        public void SetAlpha(double value) => Alpha = value;
        public void SetBeta(double value) => Beta = value;
        public void SetGamma(double value) => Gamma = value;
        public void SetDelta(double value) => Delta = value;
        public void SetEpsilon(double value) => Epsilon = value;
        public void SetZeta(double value) => Zeta = value;
        public void SetEta(double value) => Eta = value;

        // Short accessors in the declaration order.
        public double A() => Alpha;
        public double a() => Beta;
        public double B() => Gamma;
        /// <summary>
        /// The short getters skip Delta, so C() returns Epsilon and c() returns Zeta; Delta and Eta
        /// have no short getter and are read through their properties.
        /// </summary>
        public double C() => Epsilon;
        public double c() => Zeta;
        public void A(double value) => Alpha = value;
        public void a(double value) => Beta = value;
        public void B(double value) => Gamma = value;
        public void b(double value) => Delta = value;
        public void C(double value) => Epsilon = value;
        public void c(double value) => Zeta = value;
        public void D(double value) => Eta = value;
    }
}

namespace App.Planning
{
    using Model;

    /// <summary>
    /// This gkh is a separate field from Segment.A, and nothing here ties the two together.
    /// </summary>
    internal struct Transform
    {
        public double A, a, B, b, C, c;
        public MarketRegime gkh;

        // Accumulated bull, bear, rejection at the top and the bottom, absorption at the bottom and
        // the top; the decision stage reads them as its scores.
        public double Bull { get => A; set => A = value; }
        public double Bear { get => a; set => a = value; }
        public double RejectTop { get => B; set => B = value; }
        public double RejectBottom { get => b; set => b = value; }
        public double AbsorbBottom { get => C; set => C = value; }
        public double AbsorbTop { get => c; set => c = value; }
        public double AcceptanceScore => A;
        public double RejectionScore => a;
        public double FailedBreakoutDownRev => B;
        public double FailedBreakoutUpRev => b;
        public double FailedAuctionUpRev => C;
        public double FailedAuctionDownRev => c;
        public MarketRegime Regime { get => gkh; set => gkh = value; }
        public MarketRegime DominantSide => gkh;
        public MarketRegime PreviousCommittedRegime { get => gkh; set => gkh = value; }
        public double PreviousClose, PreviousSignedMaintainScore, PreviousHeat, PreviousCommittedSignedAggression, PreviousResidualAbsorption, PreviousProcessedCompositeBuyAggression;
    }
}

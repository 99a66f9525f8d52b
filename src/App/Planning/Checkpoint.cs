/*
 * Holds one time-stamped set of footprint prices and two presence flags. Every other property is
 * an alias over these six fields, so a write through one name changes what all of its other names
 * return.
 */
namespace App.Planning
{
    using System;

    internal struct Checkpoint
    {
        public DateTime Time;
        public double PocPrice, PeakDeltaPlusPrice, PeakDeltaMinusPrice, HighestPrintPrice;
        public bool HasPeakDeltaPlus,
            HasPeakDeltaMinus;

        // The same fields as the footprint and the chart overlay name them.
        public double Poc { get => PocPrice; set => PocPrice = value; }
        /// <summary>
        /// The settable aliases write straight to the backing field. The Pos, Neg and Abs names are
        /// read-only views of those same values.
        /// </summary>
        public double BuyDeltaPrice { get => PeakDeltaPlusPrice; set => PeakDeltaPlusPrice = value; }
        public double PosDeltaPocPrice => PeakDeltaPlusPrice;
        public double SellDeltaPrice { get => PeakDeltaMinusPrice; set => PeakDeltaMinusPrice = value; }
        public double NegDeltaPocPrice => PeakDeltaMinusPrice;
        public double PeakDeltaPrice { get => HighestPrintPrice; set => HighestPrintPrice = value; }
        public double AbsDeltaPocPrice => HighestPrintPrice;
        public bool HasBuyDelta { get => HasPeakDeltaPlus; set => HasPeakDeltaPlus = value; }
        public bool HasPosDelta => HasPeakDeltaPlus;
        public bool HasSellDelta { get => HasPeakDeltaMinus; set => HasPeakDeltaMinus = value; }
        public bool HasNegDelta => HasPeakDeltaMinus;
    }
}

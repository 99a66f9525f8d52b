namespace Contracts
{
    /// <summary>
    /// A high-volume price level grown over overlapping time windows by <see cref="LevelClusterer"/>.
    /// </summary>
    public struct ShelfCluster
    {
        public long StartTicks, EndTicks, EarliestEndTicks;
        public int Bucket, TimeframeHits, LastTimeframe, FirstTimeframe;
        public double Price, BuyVolume, SellVolume, TotalVolume;

        public double Volume => TotalVolume;
        public long A => StartTicks;
        public int bud => Bucket;
        public double bue => Price;
        public double a => BuyVolume;
        public double B => SellVolume;
        public int buf => TimeframeHits;
        public long buh => EndTicks;
        public int buj => FirstTimeframe;
    }
}

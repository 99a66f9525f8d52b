namespace Model
{
    /// <summary>One price bin of a bar's volume profile, between From and To.</summary>
    internal struct PriceBin
    {
        public double From, To, Center, Volume, BuyVolume, SellVolume, Delta, MaxLevelVolume;
        public int LevelCount, SampleCount;

        public double Price => Center;
        public double B => Center;
        public double b => Volume;
        public double C => BuyVolume;
        public double c => SellVolume;
        public double D => Delta;
        public int gim => LevelCount;
    }
}

/*
 * Holds traded volume at one price: total, buy and sell volume, event count and first-seen time.
 * The short-named properties and Value only read these fields.
 */
namespace App.Planning
{
    public struct Measurement
    {
        public double price, totalVolume;
        public int eventCount;
        public double buyVolume, sellVolume;
        public System.DateTime firstSeen;
        public double A => price;
        public double a => totalVolume;
        public double Value => totalVolume;
        public double B => buyVolume;
        public double b => sellVolume;
        public int hkl => eventCount;
    }
}

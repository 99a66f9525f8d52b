namespace App.Licensing
{
    public static class SlotBuffer
    {
        /// <summary>
        /// Each index owns a block of 8 consecutive slots starting at index × 8.
        /// </summary>
        public const int SlotsPerBucket = 8;

        /// <summary>
        /// Adds <paramref name="amount"/> to the total at <paramref name="index"/>. When the previous
        /// sample is older than <paramref name="resetAfter"/>, the old total is moved to the closed
        /// arrays and the slots are cleared first. Returns true when that reset happened.
        /// </summary>
        public static bool RecordSample(double[] totals, long[] lastTimes, double[] closedTotals, long[] closedTimes,
            double[] slots, int[] slotCounts, double[] overflow, int index, double amount, long now, long resetAfter, long mergeWithin)
        {
            long last = lastTimes[index];
            bool reset = false;
            // A last time of 0 means the index was never sampled, so it never resets.
            if (resetAfter > 0 && last != 0 && now - last > resetAfter)
            {
                closedTotals[index] = totals[index];
                closedTimes[index] = last;
                totals[index] = 0;
                ClearSlots(slots, slotCounts, overflow, index);
                reset = true;
            }
            totals[index] += amount;
            // The amount merges into the previous slot only when there was no reset and the
            // previous sample falls within mergeWithin.
            AddToSlots(slots, slotCounts, overflow, index, amount, !reset && last != 0 && now - last <= mergeWithin);
            lastTimes[index] = now;
            return reset;
        }

        public static void ClearSlots(double[] slots, int[] slotCounts, double[] overflow, int index)
        {
            int start = index * SlotsPerBucket;
            for (int i = 0; i < SlotsPerBucket; i++) slots[start + i] = 0;
            slotCounts[index] = 0;
            overflow[index] = 0;
        }

        /// <summary>Merges into the last used slot, or fills the next free slot; beyond the last slot the amount goes to overflow.</summary>
        public static void AddToSlots(double[] slots, int[] slotCounts, double[] overflow, int index, double amount, bool merge)
        {
            int start = index * SlotsPerBucket;
            int used = slotCounts[index];
            if (merge && used > 0)
            {
                // Merging into the last slot still works when all slots are used, so overflow gets
                // only unmerged amounts.
                slots[start + used - 1] += amount;
            }
            else if (used < SlotsPerBucket)
            {
                slots[start + used] = amount;
                slotCounts[index] = used + 1;
            }
            else overflow[index] += amount;
        }

        /// <summary>Extends the run when the direction repeats within <paramref name="mergeWithin"/>, otherwise starts a new run.</summary>
        public static void UpdateDirection(double[] totals, int[] directions, long[] lastTimes, int index, double amount, int side, long now, long mergeWithin)
        {
            int direction = side > 0 ? 1 : side < 0 ? -1 : 0;
            long last = lastTimes[index];
            // A mergeWithin of zero or less disables merging. A change of side, including to 0,
            // starts a new run.
            if (mergeWithin > 0 && last != 0 && directions[index] == direction && now - last <= mergeWithin) totals[index] += amount;
            else
            {
                totals[index] = amount;
                directions[index] = direction;
            }
            lastTimes[index] = now;
        }
    }
}

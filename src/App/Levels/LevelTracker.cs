/*
 * Tracks price touches of the three profile levels (point of control, value area high, value area
 * low) and keeps at most one open touch per level kind in the open array. ProcessTouch, which
 * ITouchSink.OnTouch forwards to, opens touches and expires any earlier touch of the same kind;
 * ProcessTrade then feeds each trade to the open touches. A trade within tolerance of a touch's
 * tick bucket adds volume and marks the touch pending, and each minute boundary or close records
 * that minute's total volume for it. With a level source set, every trade also checks whether each
 * level vanished, moved zone or was crossed, and closes the touch as Expired, Held or Broken.
 * Publish rebuilds a TradeBook from every retained state and swaps it into a volatile field read
 * through CurrentSnapshot; trades are ignored until SetParameters gives a positive tick size.
 */
namespace App.Levels;

using System;
using System.Collections.Generic;
using Contracts;

/// <summary>
/// Follows touches of the profile levels, accumulates traded volume near each touched level
/// and publishes a snapshot of all touches with their outcome.
/// </summary>
public sealed class LevelTracker : ITouchSink
{
    /// <summary>
    /// ToTrade reports counter-side volume only when buys plus sells cover at least this share of
    /// the touch's total volume.
    /// </summary>
    public const double MinCoverageRatio = 0.8;
    /// <summary>
    /// Cap on retained states. At most three states are Open at once, so when the count reaches 64
    /// at least 61 are closed, eviction always finds one, and the list stays at 64.
    /// </summary>
    public const int MaxLevels = 64;

    /// <summary>
    /// Returns true when it filled the four outputs. It is called synchronously from ProcessTouch,
    /// only while auto-publish is on.
    /// </summary>
    public delegate bool TouchScorer(LevelKind kind, double price, int direction, int horizon, out double quality, out double reward, out double risk, out bool confirmed);

    /// <summary>
    /// Optional. When null, a touch closes only when a newer touch of the same kind replaces it,
    /// and the three active flags never change.
    /// </summary>
    App.Licensing.LevelTracker levelSource;
    double tickSize;
    /// <summary>
    /// Distance in ticks from a touch's bucket within which trade volume is credited to it; clamped
    /// at zero.
    /// </summary>
    int toleranceTicks;
    int scoreHorizon;
    /// <summary>
    /// Maps the start of a UTC minute to the minute index passed to IntradayProfile.MedianAtMinute.
    /// </summary>
    readonly Func<DateTime, int> minuteOfDay;
    /// <summary>
    /// ExpectedVolume reads this once into a local, so a concurrent SetCurve cannot swap it partway
    /// through one lookup.
    /// </summary>
    volatile IntradayProfile curve;
    TouchScorer scorer;
    DateTime sessionStart;
    bool sessionLoaded;
    long evicted;
    /// <summary>
    /// Total volume of every trade in currentMinute, at any price; pending touches record this
    /// whole-minute figure, not only the near-level part.
    /// </summary>
    double minuteVolume;
    DateTime lastTradeTime;
    bool dirty;
    /// <summary>
    /// Holds the trade time of the last publish, not the wall clock, so the one-second refresh in
    /// ProcessTrade follows data timestamps.
    /// </summary>
    DateTime lastPublish;
    bool pocActive;
    bool vahActive;
    bool valActive;
    string symbol = Resources.TextResources.DefaultSymbolName();
    bool autoPublish = true;
    /// <summary>
    /// Every retained touch, open and closed, in arrival order; Publish emits them in this order.
    /// </summary>
    readonly List<LevelState> states = new(16);
    /// <summary>
    /// Indexed by SlotOf; an entry is cleared when its state closes.
    /// </summary>
    readonly LevelState[] open = new LevelState[3];
    /// <summary>
    /// long.MinValue means no minute has started since construction or the last symbol change.
    /// </summary>
    long currentMinute = long.MinValue;
    volatile TradeBook snapshot = new TradeBook();

    public LevelTracker(Func<DateTime, int> minuteOfDay)
    {
        // The default takes minute of day straight from the raw ticks with no time-zone shift,
        // e.g. 13:45 gives 13 × 60 + 45 = 825.
        this.minuteOfDay = minuteOfDay ?? (time => (int)(time.Ticks / TimeSpan.TicksPerMinute % 1440L));
    }

    public void SetSignalSource(App.Licensing.LevelTracker source)
    {
        levelSource = source;
    }

    public void SetParameters(double tickSize, int toleranceTicks, int scoreHorizon)
    {
        this.tickSize = tickSize;
        this.toleranceTicks = toleranceTicks < 0 ? 0 : toleranceTicks;
        this.scoreHorizon = scoreHorizon < 0 ? 0 : scoreHorizon;
        // Existing states are rebucketed on the new tick grid so that later distance checks in
        // ProcessTrade compare like with like.
        foreach (LevelState state in states) state.bucket = ToTick(state.price);
    }

    public void SetCurve(IntradayProfile profile)
    {
        curve = profile;
        // Only marks dirty; with auto-publish on, the next trade publishes.
        dirty = true;
    }

    public void SetScorer(TouchScorer touchScorer)
    {
        scorer = touchScorer;
    }

    public void SetAutoPublish(bool on)
    {
        autoPublish = on;
        // Publishes even when turning auto-publish off, so the snapshot's IsDirty flag changes at
        // once.
        Publish();
    }

    public void SetSymbol(string name)
    {
        string resolved = name ?? Resources.TextResources.DefaultSymbolName();
        // Returning early on the same symbol keeps history across repeated calls; a different
        // symbol drops every state and minute total, though EvictedCount keeps counting.
        if (string.Equals(symbol, resolved, StringComparison.Ordinal)) return;
        symbol = resolved;
        states.Clear();
        for (int i = 0; i < open.Length; i++) open[i] = null;
        sessionStart = default;
        sessionLoaded = false;
        currentMinute = long.MinValue;
        minuteVolume = 0;
        dirty = true;
        Publish();
    }

    public void SetSession(DateTime start, bool loaded)
    {
        sessionStart = start;
        sessionLoaded = loaded;
        dirty = true;
        if (autoPublish) Publish();
    }

    public TradeBook CurrentSnapshot => snapshot;

    public long EvictedCount => evicted;

    public void ProcessTouch(in PriceTouch touch)
    {
        // Kinds other than the three profile levels are ignored.
        int slot = SlotOf(touch.Source);
        if (slot < 0) return;
        LevelState previous = open[slot];
        // The previous touch of the same kind closes as Expired at the new touch's time before the
        // new one takes its slot.
        if (previous != null) Close(previous, TouchOutcome.Expired, touch.Time);

        // A zero or positive direction becomes +1 and a negative one becomes -1. Touches that
        // arrive while auto-publish is off are flagged as manual and are never scored.
        var state = new LevelState
        {
            source = touch.Source,
            strength = touch.Strength,
            direction = touch.Direction >= 0 ? 1 : -1,
            price = touch.Price,
            bucket = ToTick(touch.Price),
            startTime = touch.Time,
            outcome = TouchOutcome.Open,
            isManual = !autoPublish,
        };
        // The level's zone at open time is stored so that ProcessTrade can expire the touch once
        // the source reports another zone.
        if (levelSource != null && levelSource.TryGetState(touch.Source, out _, out _, out _, out int zone, out _)) state.zoneKey = zone;

        if (autoPublish && scorer != null)
        {
            bool scored = false;
            try
            {
                // Outputs are copied only on success, so a failed or throwing scorer leaves
                // quality, reward and risk at NaN.
                scored = scorer(touch.Source, touch.Price, state.direction, scoreHorizon, out double quality, out double reward, out double risk, out bool confirmed);
                if (scored)
                {
                    state.quality = quality;
                    state.reward = reward;
                    state.risk = risk;
                    state.isConfirmed = confirmed;
                }
            }
            catch
            {
                scored = false;
            }
            // Set when the scorer returned false or threw; left false when no scoring was
            // attempted.
            state.scoreFailed = !scored;
        }

        if (states.Count >= MaxLevels)
        {
            // Removes the oldest closed state, as the invariant on MaxLevels guarantees one
            // exists.
            int index = states.FindIndex(s => s.outcome != TouchOutcome.Open);
            if (index >= 0)
            {
                states.RemoveAt(index);
                evicted++;
            }
        }
        states.Add(state);
        open[slot] = state;
        dirty = true;
        if (autoPublish) Publish();
    }

    public void ProcessTrade(in TradeTick tick)
    {
        // The negated comparisons also reject NaN prices and a NaN tick size.
        if (!(tickSize > 0) || !(tick.Price > 0)) return;
        // The first accepted trade starts the session unless SetSession already set it.
        if (sessionStart == default) sessionStart = tick.Time;
        lastTradeTime = tick.Time;

        long minute = tick.Time.Ticks / TimeSpan.TicksPerMinute;
        if (minute != currentMinute)
        {
            // The finished minute is flushed into pending touches before its volume total resets.
            if (currentMinute != long.MinValue) FlushMinute();
            currentMinute = minute;
            minuteVolume = 0;
        }
        // Negative volume counts as zero.
        double volume = tick.Volume > 0 ? tick.Volume : 0;
        minuteVolume += volume;

        long priceTick = ToTick(tick.Price);
        for (int i = 0; i < open.Length; i++)
        {
            LevelState state = open[i];
            if (state == null) continue;
            long offset = priceTick - state.bucket;
            // Excursion is measured in ticks against the touch direction: with direction +1 and
            // bucket 1000, a trade at 997 gives offset -3 and excursion 3. It is tracked for every
            // trade, inside tolerance or not.
            double excursion = state.direction > 0 ? -offset : offset;
            if (excursion > state.maxExcursion) state.maxExcursion = excursion;
            long distance = offset < 0 ? -offset : offset;
            // With tolerance 2 and bucket 1000, trades at 998 through 1002 count. A positive side
            // adds to buy volume, a negative side to sell volume, and side 0 adds only to the
            // total.
            if (distance <= toleranceTicks)
            {
                state.totalVolume += volume;
                if (tick.Side > 0) state.buyVolume += volume;
                else if (tick.Side < 0) state.sellVolume += volume;
                state.isPending = true;
            }
        }

        // These checks run after this trade's volume was credited, so a close here folds that
        // volume into the partial minute.
        if (levelSource != null)
        {
            for (int i = 0; i < open.Length; i++)
            {
                LevelState state = open[i];
                if (state == null) continue;
                if (!levelSource.TryGetState(state.source, out _, out _, out _, out int zone, out bool crossed))
                {
                    Close(state, TouchOutcome.Expired, tick.Time);
                }
                else if (zone != state.zoneKey)
                {
                    Close(state, TouchOutcome.Expired, tick.Time);
                }
                else if (crossed)
                {
                    // A trade exactly at the bucket counts as below it. With direction +1, a cross
                    // seen with the trade above the bucket is Held and one at or below it is
                    // Broken.
                    int side = priceTick - state.bucket > 0 ? 1 : -1;
                    Close(state, side == state.direction ? TouchOutcome.Held : TouchOutcome.Broken, tick.Time);
                }
            }

            // The flags are re-read on every trade, and any change marks the book dirty.
            bool poc = IsLevelActive(LevelKind.PointOfControl);
            bool vah = IsLevelActive(LevelKind.ValueAreaHigh);
            bool val = IsLevelActive(LevelKind.ValueAreaLow);
            if (poc != pocActive || vah != vahActive || val != valActive)
            {
                pocActive = poc;
                vahActive = vah;
                valActive = val;
                dirty = true;
            }
        }

        // && binds tighter than ||, so this publishes when dirty, or when an open touch exists and
        // at least one second of trade time has passed since the last publish.
        if (autoPublish && (dirty || HasOpenStates() && (tick.Time - lastPublish).TotalSeconds >= 1)) Publish();
    }

    bool IsLevelActive(LevelKind kind)
    {
        bool active = false;
        // True only when the source knows the kind and reports its last flag set.
        return levelSource != null && levelSource.TryGetState(kind, out _, out _, out _, out _, out active) && active;
    }

    bool HasOpenStates()
    {
        for (int i = 0; i < open.Length; i++) if (open[i] != null) return true;
        return false;
    }

    /// <summary>
    /// Each pending open touch records the whole minute with weight 1.0, so touches counts minutes
    /// that had near-level trades, not individual trades.
    /// </summary>
    void FlushMinute()
    {
        for (int i = 0; i < open.Length; i++)
        {
            LevelState state = open[i];
            if (state == null || !state.isPending) continue;
            state.touches++;
            state.buckets.Add(currentMinute);
            state.volumes.Add(minuteVolume);
            state.timeWeights.Add(1.0);
            state.isPending = false;
        }
    }

    /// <summary>
    /// Returns NaN when no curve is set or minuteOfDay throws; ToTrade then leaves that minute out
    /// of both its volume and its expected sums.
    /// </summary>
    double ExpectedVolume(long minute)
    {
        IntradayProfile profile = curve;
        if (profile == null) return double.NaN;
        int minuteIndex;
        try
        {
            // The absolute minute number becomes the UTC DateTime at the start of that minute.
            minuteIndex = minuteOfDay(new DateTime(minute * TimeSpan.TicksPerMinute, DateTimeKind.Utc));
        }
        catch
        {
            return double.NaN;
        }
        return profile.MedianAtMinute(minuteIndex);
    }

    void Close(LevelState state, TouchOutcome outcome, DateTime time)
    {
        if (state.isPending)
        {
            state.touches++;
            state.buckets.Add(currentMinute);
            state.volumes.Add(minuteVolume);
            // A touch closed mid-minute records the running minute volume, weighted by how much of
            // the minute had passed.
            state.timeWeights.Add(MinuteFraction(time));
            state.isPending = false;
        }
        state.endTime = time;
        state.outcome = outcome;
        int slot = SlotOf(state.source);
        // The slot is cleared only if it still holds this state, so a newer touch of the same kind
        // is never removed by mistake.
        if (slot >= 0 && ReferenceEquals(open[slot], state)) open[slot] = null;
        dirty = true;
    }

    double MinuteFraction(DateTime time)
    {
        // Returns 1.0 when no minute has started.
        if (currentMinute == long.MinValue) return 1.0;
        double seconds = (time.Ticks - currentMinute * TimeSpan.TicksPerMinute) / 1e7;
        // Thirty seconds into the minute gives 0.5. The result is clamped to between 1/60 and 1,
        // so a close at second 0 still weighs 1/60.
        return Math.Max(1.0 / 60.0, Math.Min(1.0, seconds / 60.0));
    }

    void Publish()
    {
        // A fresh array is built on each publish, so this code never writes to the array of a book
        // already handed out.
        var trades = new Trade[states.Count];
        for (int i = 0; i < states.Count; i++) trades[i] = ToTrade(states[i]);
        // The three active flags and the three level prices fill the book's Long, Short and
        // Neutral fields in point of control, value area high, value area low order. The score
        // horizon goes into ConsecutiveLosses.
        var book = new TradeBook
        {
            Symbol = symbol,
            LastUpdate = sessionStart,
            IsLoaded = sessionLoaded,
            Trades = trades,
            ConsecutiveLosses = scoreHorizon,
            LongEnabled = pocActive,
            ShortEnabled = vahActive,
            NeutralEnabled = valActive,
            BarCount = curve?.SampleCount ?? 0,
            IsDirty = !autoPublish,
        };
        if (levelSource != null)
        {
            book.LongValue = levelSource.GetLevel(LevelKind.PointOfControl);
            book.ShortValue = levelSource.GetLevel(LevelKind.ValueAreaHigh);
            book.NeutralValue = levelSource.GetLevel(LevelKind.ValueAreaLow);
        }
        snapshot = book;
        dirty = false;
        // Takes the data time, not the wall clock; see the field.
        lastPublish = lastTradeTime;
    }

    /// <summary>
    /// HighWater is recorded volume over weighted expected volume. For example, minutes of 500 and
    /// 300 with medians of 400 each and weights 1 and 0.5 give 800 / (400 + 200) ≈ 1.33.
    /// </summary>
    Trade ToTrade(LevelState state)
    {
        double volume = 0;
        double expected = 0;
        int touches = state.touches;
        for (int i = 0; i < state.buckets.Count; i++)
        {
            double typical = ExpectedVolume(state.buckets[i]);
            if (double.IsNaN(typical)) continue;
            volume += state.volumes[i];
            expected += typical * state.timeWeights[i];
        }
        // A still-open pending touch also counts the running minute, weighted up to the last trade
        // time. Its touch count rises even when that minute's median is NaN.
        if (state.outcome == TouchOutcome.Open && state.isPending)
        {
            double typical = ExpectedVolume(currentMinute);
            if (!double.IsNaN(typical))
            {
                volume += minuteVolume;
                expected += typical * MinuteFraction(lastTradeTime);
            }
            touches++;
        }
        // LowWater is the counter-side volume: sells for a +1 touch, buys for -1. With total 100,
        // buys 60 and sells 25, the sided 85 is at least 80, so a +1 touch reports 25; a sided 70
        // gives NaN, and no volume gives 0. Profit is the excursion in ticks, floored at zero.
        double sided = state.buyVolume + state.sellVolume;

        return new Trade
        {
            Side = state.source,
            Status = state.strength,
            Id = state.direction,
            Size = state.price,
            OpenedAt = state.startTime,
            ClosedAt = state.endTime,
            Notifier = state.outcome,
            Lots = touches,
            HighWater = expected > 0 ? volume / expected : double.NaN,
            Profit = state.maxExcursion > 0 ? state.maxExcursion : 0,
            LowWater = state.totalVolume > 0 && sided >= MinCoverageRatio * state.totalVolume
                ? (state.direction > 0 ? state.sellVolume : state.buyVolume)
                : (state.totalVolume > 0 ? double.NaN : 0),
            StopLevel = state.quality,
            TargetLevel = state.reward,
            TrailingLevel = state.risk,
            IsLong = state.isConfirmed,
            IsFilled = state.isManual,
            IsCancelled = state.scoreFailed,
        };
    }

    static int SlotOf(LevelKind kind)
    {
        switch (kind)
        {
            case LevelKind.PointOfControl: return 0;
            case LevelKind.ValueAreaHigh: return 1;
            case LevelKind.ValueAreaLow: return 2;
            default: return -1;
        }
    }

    /// <summary>
    /// Rounds half up to the nearest tick index; with no tick size set, every bucket collapses to
    /// 0.
    /// </summary>
    long ToTick(double price) => tickSize > 0 ? (long)Math.Floor(price / tickSize + 0.5) : 0L;

    void ITouchSink.OnTouch(in PriceTouch touch) => ProcessTouch(in touch);

    /// <summary>
    /// Mutable per-touch record. The buckets, volumes and timeWeights lists run in parallel, with
    /// one entry per minute that had near-level volume.
    /// </summary>
    sealed class LevelState
    {
        public LevelKind source;
        public int strength;
        public int direction;
        public double price;
        public long bucket;
        public DateTime startTime;
        public DateTime endTime;
        public TouchOutcome outcome;
        public int touches;
        public bool isPending;
        public double maxExcursion;
        public double totalVolume;
        public double buyVolume;
        public double sellVolume;
        public bool isConfirmed;
        public bool isManual;
        public bool scoreFailed;
        public int zoneKey;
        public readonly List<long> buckets = new(8);
        public readonly List<double> volumes = new(8);
        public readonly List<double> timeWeights = new(8);
        public double quality = double.NaN;
        public double reward = double.NaN;
        public double risk = double.NaN;
    }
}

/*
 * Builds the data behind a DOM ladder window and draws its per-price order-queue boxes. It
 * computes key price levels (session, prior session, opening range, week, month, value area), a
 * session volume profile and a second rolling-minutes profile, and sweep cost over the snapshot's
 * book. The levels and both profiles are cached in fields and rebuilt only after a few seconds or
 * a data generation change, so repeated paint calls stay cheap. Profile and level data come first
 * from a DomSva store or its disk cache; if that source reports failure they are built from chart
 * bars instead. Any exception inside a rebuild leaves the last published result in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
  public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, Contracts.IIndicatorHost
  {
    [InputParameter("DOM ladder", 1217)]
    public bool DomLadderEnabled;
    [InputParameter("DOM column: session volume (sess)", 1222)]
    public bool DomColVolume;
    [InputParameter("DOM column: key levels", 1273)]
    public bool DomColLevels;
    [InputParameter("DOM key levels: week and month", 1274)]
    public bool DomLevelsWeekMonth;
    /// <summary>
    /// Zero or less turns off the initial-balance levels; DomLevelsTick clamps negatives to 0.
    /// </summary>
    [InputParameter("DOM key levels: IB minutes", 1275, 0, 240, 5, 0)]
    public int DomLevelsIbMinutes;
    /// <summary>
    /// Zero turns the second profile off; DlProfile2 then clears rangeVolumeProfile and returns
    /// null.
    /// </summary>
    [InputParameter("DOM profile 2 (min, 0=off)", 1282, 0, 1440, 5, 0)]
    public int DomProfile2Minutes;
    /// <summary>
    /// Lower bound for the session profile's start; when later than the session open,
    /// DlSessionVolume clips the profile and marks it clipped.
    /// </summary>
    private DateTime _domSvpSinceUtc;
    /// <summary>
    /// Names the source of the last session profile: one resource text for the DomSva path and
    /// others for the bar fallback or no data.
    /// </summary>
    internal volatile string _dlSessSrc;
    private DateTime sessionVolumeUtc;
    /// <summary>
    /// Generation seen at the last key-level build; a different DomSvaGen value forces a rebuild
    /// before the 5-second cache expires.
    /// </summary>
    private int _domLevelGen;
    private BarBuffers _domLevelPub;
    /// <summary>
    /// Time of the last key-level build and of the last second-profile build, used for their 5- and
    /// 2-second caches.
    /// </summary>
    private DateTime _domLevelUtc, rangeProfileUtc;
    /// <summary>
    /// Minutes setting the cached second profile was built for, so a changed setting rebuilds at
    /// once.
    /// </summary>
    private int _dlVol2Min;
    private PositionState rangeVolumeProfile, sessionVolumeProfile;
    internal volatile string _dlSessTag;

    /// <summary>
    /// Averages each RGB channel of the two colours at full opacity, e.g. (200,0,0) and (0,100,0)
    /// give (100,50,0).
    /// </summary>
    private static Color DlCapColor(Color side, Color pri) => Color.FromArgb(255, (side.R + pri.R) / 2, (side.G + pri.G) / 2, (side.B + pri.B) / 2);

    // Average slippage in ticks when sweeping the opposite book for the given lot count.
    private static bool DomCostTicks(DomSnapshot s, int lots, bool buy, out double ticks, out bool shortDepth)
    {
      ticks = 0d;
      shortDepth = false;
      if (s == null || s.levelCount <= 0 || lots <= 0)
        return false;
      // A buy walks up from s.closeRange through s.cumBid and a sell walks down from s.afterRange through s.sums. Both
      // are absolute ticks, offset by s.wLo into the arrays.
      long bestTick = buy ? s.closeRange : s.afterRange;
      if (bestTick == long.MaxValue || bestTick == long.MinValue)
        return false;
      // Walks price levels outward from the best tick, taking volume until the lot count is
      // covered; each lot costs its distance in ticks.
      double remaining = lots;
      double weightedTicks = 0d;
      for (int depth = 0; depth < s.levelCount && remaining > 0d; depth++)
      {
        // Depth 0 is the best tick itself, so lots filled there add no slippage.
        long levelTick = buy ? bestTick + depth : bestTick - depth;
        int index = (int)(levelTick - s.wLo);
        // Stops at the end of the window; whatever is left unfilled sets shortDepth below.
        if (index < 0 || index >= s.levelCount)
          break;
        double available = buy ? s.cumBid[index] : s.sums[index];
        if (available <= 0d)
          continue;
        double taken = Math.Min(available, remaining);
        // Example: 5 lots with 3 at depth 0 and 4 at depth 1 take 3 then 2, giving 0*3 + 1*2 = 2
        // tick-lots and an average of 2/5 = 0.4 ticks.
        weightedTicks += taken * depth;
        remaining -= taken;
      }
      if (remaining > 0d)
        shortDepth = true;
      double filled = lots - remaining;
      // Nothing was available on that side at all, so no average can be formed.
      if (filled <= 0d)
        return false;
      ticks = weightedTicks / filled;
      return true;
    }

    private static string DlFmt(double v) => App.Licensing.WeightUtilities.FormatCompact(v, CultureInfo.CurrentCulture);

    private static string DlFmtN(double v) => App.Licensing.WeightUtilities.FormatShort(v, CultureInfo.CurrentCulture);

    private PositionState DlProfile2(double tick, DomSnapshot s)
    {
      // Profile over the last N minutes within the snapshot's price window, refreshed at most
      // every 2 seconds.
      int minutes = DomProfile2Minutes;
      if (minutes <= 0)
      {
        rangeVolumeProfile = null;
        return null;
      }
      DateTime now = DateTime.UtcNow;
      if (rangeVolumeProfile != null && _dlVol2Min == minutes && (now - rangeProfileUtc).TotalSeconds < 2d)
        return rangeVolumeProfile;
      rangeProfileUtc = now;
      _dlVol2Min = minutes;
      try
      {
        // Price bounds span the snapshot window with half a tick either side, e.g. wLo=100, 20
        // levels, tick 0.25 give 24.875 to 30.125.
        double lowPrice = (s.wLo - 0.5) * tick;
        double highPrice = (s.wLo + s.levelCount + 0.5) * tick;
        DateTime fromUtc = now.AddMinutes(-minutes);
        string symbolName = Symbol?.Name;
        // 600000000 DateTime ticks is 60 seconds, so the window start is floored to a whole
        // minute, e.g. 10:03:20 becomes 10:03:00.
        long fromTicks = fromUtc.Ticks - fromUtc.Ticks % 600000000L;
        // The store is anchored at the current session open when one is known, otherwise at the
        // window start itself.
        long anchorTicks = DomSessionWindowUtc(now, 0, out DateTime sessionOpen, out _, out _) ? sessionOpen.Ticks : fromTicks;
        DomSvaState sva = DomSvaEnsure(symbolName, tick, anchorTicks, fromTicks);
        if (sva != null)
        {
          PriceRange range = DomSvaRead(sva, fromTicks, long.MaxValue, long.MinValue, true);
          if (range != null)
            rangeVolumeProfile = DomSessPublish(DomSessRows(range.A, lowPrice, highPrice, tick, new DateTime(fromTicks, DateTimeKind.Utc), now, DomVaPct), 0d);
        }
        else if (DomSvaFailed(symbolName, tick))
        {
          long barInterval = ComputePtBarIntervalTicks();
          // A non-positive bar interval falls back to one minute.
          if (barInterval <= 0L)
            barInterval = 600000000L;
          RangeProfile profile = BuildRangeProfile(fromUtc, now, lowPrice, highPrice, barInterval, tick, 1, DomVaPct, false, false);
          rangeVolumeProfile = profile != null && profile.dwm != null ? DomSessPublish(profile, 0d) : null;
        }
        else
          rangeVolumeProfile = null;
      }
      catch
      {
      }
      return rangeVolumeProfile;
    }

    private static PositionState DomSessPublish(RangeProfile c, double vwap)
    {
      // Maps each row's tick to its row index; a repeated tick keeps the later index.
      Dictionary<long, int> indexByTick = new Dictionary<long, int>(c.dwm.Length);
      for (int i = 0; i < c.dwm.Length; i++)
        indexByTick[c.dwm[i]] = i;
      PositionState published = new PositionState();
      published.profile = c;
      published.barIdx = indexByTick;
      // The VWAP passed in is stored on clm; DlProfile2 passes 0.
      published.clm = vwap;
      return published;
    }

    // Key levels for the ladder: session, prior session, opening range, week and month extremes, value area.
    private BarBuffers DomLevelsTick(double tick)
    {
      // Rebuilt at most every 5 seconds or when the DomSva generation changes; returns null and
      // drops the cache when the column is off or the tick is not positive.
      ScaleState scale = default;
      scale.A = tick;
      LevelBuffer levels = default;
      if (!DomColLevels || scale.A <= 0d)
      {
        _domLevelPub = null;
        return null;
      }
      DateTime now = DateTime.UtcNow;
      int generation = DomSvaGen(Symbol?.Name, scale.A);
      if (_domLevelPub != null && (now - _domLevelUtc).TotalSeconds < 5d && generation == _domLevelGen)
        return _domLevelPub;
      _domLevelUtc = now;
      _domLevelGen = generation;
      try
      {
        HistoricalData history = HistoricalData;
        if (history is null || history.Count < 2)
          return _domLevelPub;
        if (!DomSessionWindowUtc(now, 0, out DateTime sessionOpen, out DateTime sessionClose, out string tag))
          return _domLevelPub;
        if (!DomSessionWindowUtc(now, 1, out DateTime priorOpen, out DateTime priorClose, out tag))
        {
          priorOpen = sessionOpen.AddDays(-1d);
          priorClose = sessionOpen;
        }
        // The prior session is forced to end no later than the current open, and a prior open at
        // or after the current open is replaced with the day before.
        if (priorClose == DateTime.MaxValue || priorClose > sessionOpen)
          priorClose = sessionOpen;
        if (priorOpen >= sessionOpen)
          priorOpen = sessionOpen.AddDays(-1d);
        bool weekMonth = DomLevelsWeekMonth;
        DateTime localOpen = sessionOpen.ToLocalTime();
        // (DayOfWeek + 6) % 7 counts days since Monday, so Sunday gives 6 and Monday 0; weeks
        // start on local Monday.
        DateTime weekStart = localOpen.Date.AddDays(-(((int)localOpen.DayOfWeek + 6) % 7));
        DateTime priorWeekStart = weekStart.AddDays(-7d);
        DateTime monthStart = new DateTime(localOpen.Year, localOpen.Month, 1);
        DateTime priorMonthStart = monthStart.AddMonths(-1);
        // Week and month starts are local midnights converted to UTC to compare against bar times.
        DateTime weekStartUtc = DateTime.SpecifyKind(weekStart, DateTimeKind.Local).ToUniversalTime();
        DateTime priorWeekStartUtc = DateTime.SpecifyKind(priorWeekStart, DateTimeKind.Local).ToUniversalTime();
        DateTime monthStartUtc = DateTime.SpecifyKind(monthStart, DateTimeKind.Local).ToUniversalTime();
        DateTime priorMonthStartUtc = DateTime.SpecifyKind(priorMonthStart, DateTimeKind.Local).ToUniversalTime();
        int ibMinutes = Math.Max(0, DomLevelsIbMinutes);
        DateTime ibEnd = sessionOpen.AddMinutes(ibMinutes);
        // Scanning must reach back to the earliest needed start: the prior month when week/month
        // levels are on, else the prior session.
        DateTime scanFrom = weekMonth ? (priorMonthStartUtc < priorOpen ? priorMonthStartUtc : priorOpen) : priorOpen;
        double sessionHigh = double.MinValue;
        double sessionLow = double.MaxValue;
        double sessionOpenPrice = double.NaN;
        double priorHigh = double.MinValue;
        double priorLow = double.MaxValue;
        double priorClosePrice = double.NaN;
        double weekHigh = double.MinValue;
        double weekLow = double.MaxValue;
        double priorWeekHigh = double.MinValue;
        double priorWeekLow = double.MaxValue;
        double monthHigh = double.MinValue;
        double monthLow = double.MaxValue;
        double priorMonthHigh = double.MinValue;
        double priorMonthLow = double.MaxValue;
        double ibHigh = double.MinValue;
        double ibLow = double.MaxValue;
        // At most 60000 bars are examined.
        int barLimit = Math.Min(history.Count, 60000);
        for (int i = 0; i < barLimit; i++)
        {
          if (!(history[i, SeekOriginHistory.End] is HistoryItemBar bar))
            continue;
          DateTime barTime = bar.TimeLeft;
          // Bars are taken newest first, so the first bar older than the scan start ends the loop.
          if (barTime < scanFrom)
            break;
          double high = bar.High;
          double low = bar.Low;
          if (barTime >= sessionOpen && barTime < sessionClose)
          {
            if (high > sessionHigh) sessionHigh = high;
            if (low < sessionLow) sessionLow = low;
            // Overwritten on every session bar, so the open of the oldest session bar remains.
            sessionOpenPrice = bar.Open;
            if (ibMinutes > 0 && barTime < ibEnd)
            {
              if (high > ibHigh) ibHigh = high;
              if (low < ibLow) ibLow = low;
            }
          }
          else if (barTime >= priorOpen && barTime < priorClose)
          {
            if (high > priorHigh) priorHigh = high;
            if (low < priorLow) priorLow = low;
            // Set once, from the first prior-session bar met, which is the newest one and so
            // carries the prior close.
            if (double.IsNaN(priorClosePrice)) priorClosePrice = bar.Close;
          }
          if (weekMonth)
          {
            if (barTime >= weekStartUtc)
            {
              if (high > weekHigh) weekHigh = high;
              if (low < weekLow) weekLow = low;
            }
            else if (barTime >= priorWeekStartUtc)
            {
              if (high > priorWeekHigh) priorWeekHigh = high;
              if (low < priorWeekLow) priorWeekLow = low;
            }
            if (barTime >= monthStartUtc)
            {
              if (high > monthHigh) monthHigh = high;
              if (low < monthLow) monthLow = low;
            }
            else if (barTime >= priorMonthStartUtc)
            {
              if (high > priorMonthHigh) priorMonthHigh = high;
              if (low < priorMonthLow) priorMonthLow = low;
            }
          }
        }
        try
        {
          string symbolName = Symbol?.Name;
          bool openEnded = sessionClose == DateTime.MaxValue || sessionClose > now;
          long doneTicks = DomSvaDoneTk(sessionOpen, sessionClose);
          // A session whose completion time has passed is read from the disk cache; otherwise the
          // live DomSva store is used from the session open.
          DiskCacheEntry cached = doneTicks > now.Ticks ? null : DomSvaDiskGet(symbolName, scale.A, sessionOpen.Ticks, doneTicks);
          DomSvaState sva = cached != null ? null : DomSvaEnsure(symbolName, scale.A, sessionOpen.Ticks, sessionOpen.Ticks);
          if (sva != null || cached != null)
          {
            long ibTicks = ibMinutes > 0 ? ibEnd.Ticks : long.MinValue;
            PriceRange range = cached != null
              ? DomSvaDiskRead(cached, sessionOpen.Ticks, doneTicks, ibTicks, false)
              : DomSvaRead(sva, sessionOpen.Ticks, openEnded ? long.MaxValue : sessionClose.Ticks, ibTicks, false);
            // No range yet: zeroing the build time forces a rebuild on the next call while the
            // last levels stay shown.
            if (range == null)
            {
              _domLevelUtc = DateTime.MinValue;
              return _domLevelPub;
            }
            // Store data replaces the bar-derived session and IB values, which are reset first so
            // a store range with no extremes leaves them empty.
            sessionOpenPrice = double.NaN;
            sessionHigh = double.MinValue;
            sessionLow = double.MaxValue;
            ibHigh = double.MinValue;
            ibLow = double.MaxValue;
            if (range.cno != double.MinValue && range.a != double.MaxValue)
            {
              sessionHigh = range.cno;
              sessionLow = range.a;
              sessionOpenPrice = range.B;
              if (weekMonth)
              {
                // Week and month extremes are widened by the store's session extremes, which may
                // include activity the bars do not.
                if (sessionHigh > weekHigh) weekHigh = sessionHigh;
                if (sessionLow < weekLow) weekLow = sessionLow;
                if (sessionHigh > monthHigh) monthHigh = sessionHigh;
                if (sessionLow < monthLow) monthLow = sessionLow;
              }
              if (ibMinutes > 0)
              {
                ibHigh = range.b;
                ibLow = range.C;
              }
            }
          }
          else if (!DomSvaFailed(symbolName, scale.A))
          {
            sessionOpenPrice = double.NaN;
            sessionHigh = double.MinValue;
            sessionLow = double.MaxValue;
            ibHigh = double.MinValue;
            ibLow = double.MaxValue;
          }
        }
        catch
        {
        }
        levels.A = new List<long>(RP_VK_SHIFT);
        levels.ewk = new List<string>(RP_VK_SHIFT);
        levels.ewl = new List<int>(RP_VK_SHIFT);
        // The integer after each label groups the level: 0 session, 1 prior session, 3 initial
        // balance, 2 week and month, 4 value area.
        AddLevel(sessionOpenPrice, Resources.TextResources.KH(), 0, ref scale, ref levels);
        AddLevel(sessionHigh, Resources.TextResources.WX(), 0, ref scale, ref levels);
        AddLevel(sessionLow, Resources.TextResources.CT(), 0, ref scale, ref levels);
        AddLevel(priorHigh, Resources.TextResources.Wx(), 1, ref scale, ref levels);
        AddLevel(priorLow, Resources.TextResources.WY(), 1, ref scale, ref levels);
        AddLevel(priorClosePrice, Resources.TextResources.Wy(), 1, ref scale, ref levels);
        if (ibMinutes > 0)
        {
          AddLevel(ibHigh, Resources.TextResources.rg(), 3, ref scale, ref levels);
          AddLevel(ibLow, Resources.TextResources.rH(), 3, ref scale, ref levels);
        }
        if (weekMonth)
        {
          AddLevel(weekHigh, Resources.TextResources.WZ(), 2, ref scale, ref levels);
          AddLevel(weekLow, Resources.TextResources.Wz(), 2, ref scale, ref levels);
          AddLevel(priorWeekHigh, Resources.TextResources.wA(), 2, ref scale, ref levels);
          AddLevel(priorWeekLow, Resources.TextResources.wa(), 2, ref scale, ref levels);
          AddLevel(monthHigh, Resources.TextResources.wB(), 2, ref scale, ref levels);
          AddLevel(monthLow, Resources.TextResources.wb(), 2, ref scale, ref levels);
          AddLevel(priorMonthHigh, Resources.TextResources.wC(), 2, ref scale, ref levels);
          AddLevel(priorMonthLow, Resources.TextResources.wc(), 2, ref scale, ref levels);
        }
        DomVaResult va = _domVaPub;
        if (va != null)
        {
          // Value-area ticks are appended as published in _domVaPub, with a default resource text
          // where a tag is null.
          for (int i = 0; i < va.Ticks.Length; i++)
          {
            levels.A.Add(va.Ticks[i]);
            levels.ewk.Add(va.Tags[i] ?? Resources.TextResources.DefaultSymbolName());
            levels.ewl.Add(4);
          }
        }
        // The three arrays stay index-aligned: tick, label and group for each level.
        BarBuffers published = new BarBuffers();
        published.barTicks = levels.A.ToArray();
        published.labelTexts = levels.ewk.ToArray();
        published.labelIndices = levels.ewl.ToArray();
        _domLevelPub = published;
      }
      catch
      {
      }
      return _domLevelPub;
    }

    /// <summary>
    /// Volume-weighted average of (High+Low+Close)/3 over bars in [openUtc, toUtc), e.g. bars at 10
    /// with volume 1 and 13 with volume 2 give 36/3 = 12.
    /// </summary>
    private double DomSessionVwap(DateTime openUtc, DateTime toUtc)
    {
      try
      {
        HistoricalData history = HistoricalData;
        if (history is null)
          return 0d;
        int count = history.Count;
        double priceVolume = 0d;
        double totalVolume = 0d;
        for (int i = 0; i < count; i++)
        {
          if (!(history[i, SeekOriginHistory.End] is HistoryItemBar bar))
            continue;
          DateTime barTime = bar.TimeLeft;
          // Bars come newest first: later bars are skipped and the loop stops at the first bar
          // before the open.
          if (barTime < openUtc)
            break;
          if (barTime >= toUtc)
            continue;
          double volume = bar.Volume;
          if (volume <= 0d)
            continue;
          priceVolume += (bar.High + bar.Low + bar.Close) / 3d * volume;
          totalVolume += volume;
        }
        // Returns 0 when no bar has volume or reading history throws.
        return totalVolume > 0d ? priceVolume / totalVolume : 0d;
      }
      catch
      {
        return 0d;
      }
    }

    /// <summary>
    /// Session volume profile for the ladder, refreshed at most every 2 seconds and keeping the
    /// last result when no session or window is available.
    /// </summary>
    private PositionState DlSessionVolume(double tick, DomSnapshot s)
    {
      if (!DomColVolume)
        return null;
      DateTime now = DateTime.UtcNow;
      if (sessionVolumeProfile != null && (now - sessionVolumeUtc).TotalSeconds < 2d)
        return sessionVolumeProfile;
      sessionVolumeUtc = now;
      try
      {
        if (!DomSessionWindowUtc(now, 0, out DateTime fromUtc, out DateTime sessionClose, out string tag))
          return sessionVolumeProfile;
        DateTime sessionOpen = fromUtc;
        if (_domSvpSinceUtc > fromUtc)
          fromUtc = _domSvpSinceUtc;
        bool openEnded = sessionClose == DateTime.MaxValue || sessionClose > now;
        DateTime toUtc = openEnded ? now : sessionClose;
        // An empty or inverted window, e.g. a start clipped past the session end, keeps the
        // previous profile.
        if (toUtc <= fromUtc)
          return sessionVolumeProfile;
        _dlSessTag = tag;
        double lowPrice = (s.wLo - 0.5) * tick;
        double highPrice = (s.wLo + s.levelCount + 0.5) * tick;
        string symbolName = Symbol?.Name;
        bool clipped = fromUtc.Ticks != sessionOpen.Ticks;
        // A clipped start is moved up to the next whole minute, e.g. 10:03:20 reads from 10:04:00;
        // a start already on a minute also moves one minute on.
        long readFrom = clipped ? fromUtc.Ticks - fromUtc.Ticks % 600000000L + 600000000L : fromUtc.Ticks;
        long doneTicks = DomSvaDoneTk(sessionOpen, sessionClose);
        bool sessionDone = doneTicks <= now.Ticks;
        // A finished session is read from the disk cache first; its VWAP is the ratio of the
        // range's c and D, or 0 when D is not positive.
        PriceRange diskRange = sessionDone ? DomSvaDiskRead(DomSvaDiskGet(symbolName, tick, sessionOpen.Ticks, doneTicks), readFrom, doneTicks, long.MinValue, true) : null;
        if (diskRange != null)
        {
          PositionState published = DomSessPublish(DomSessRows(diskRange.A, lowPrice, highPrice, tick, fromUtc, toUtc, DomVaPct), diskRange.D > 0d ? diskRange.c / diskRange.D : 0d);
          published.cln = true;
          published.a = diskRange.d;
          published.B = diskRange.E;
          published.scale = diskRange.e;
          published.clo = readFrom;
          published.clp = clipped;
          sessionVolumeProfile = published;
          _dlSessSrc = Resources.TextResources.DefaultSymbolName();
          return sessionVolumeProfile;
        }
        DomSvaState sva = DomSvaEnsure(symbolName, tick, sessionOpen.Ticks, sessionOpen.Ticks);
        if (sva != null)
        {
          PriceRange range = DomSvaRead(sva, readFrom, openEnded ? long.MaxValue : sessionClose.Ticks, long.MinValue, true);
          // Only a finished session read in full from its open is offered to the disk cache, so
          // clipped reads are never stored.
          if (range != null && sessionDone && readFrom == sessionOpen.Ticks)
            DomSvaDiskOffer(sva, sessionOpen.Ticks, doneTicks, range);
          if (range != null)
          {
            PositionState published = DomSessPublish(DomSessRows(range.A, lowPrice, highPrice, tick, fromUtc, toUtc, DomVaPct), range.D > 0d ? range.c / range.D : 0d);
            published.cln = true;
            published.a = range.d;
            published.B = range.E;
            published.scale = range.e;
            published.clo = readFrom;
            published.clp = clipped;
            sessionVolumeProfile = published;
            _dlSessSrc = Resources.TextResources.DefaultSymbolName();
          }
          else
            sessionVolumeUtc = DateTime.MinValue;
        }
        else if (DomSvaFailed(symbolName, tick))
        {
          long barInterval = ComputePtBarIntervalTicks();
          if (barInterval <= 0L)
            barInterval = 600000000L;
          RangeProfile profile = BuildRangeProfile(fromUtc, toUtc, lowPrice, highPrice, barInterval, tick, 1, DomVaPct, false, false);
          if (profile != null && profile.dwm != null)
          {
            // The bar fallback takes its VWAP from DomSessionVwap over the same window and does
            // not set cln or the other store-only fields.
            PositionState published = DomSessPublish(profile, DomSessionVwap(fromUtc, toUtc));
            published.clo = fromUtc.Ticks;
            published.clp = clipped;
            sessionVolumeProfile = published;
          }
          _dlSessSrc = Resources.TextResources.wD();
        }
        else
        {
          sessionVolumeProfile = null;
          _dlSessSrc = Resources.TextResources.wd();
        }
      }
      catch
      {
      }
      return sessionVolumeProfile;
    }

    internal void DomQueueFrame(MboSnapshot p, float adv, double lotMult, out float boxW, out double hi)
    {
      // Computes the queue box width and the size at or above which an order is highlighted, from
      // the largest and mean order size across both sides.
      boxW = 0f;
      hi = 0d;
      if (p == null)
        return;
      double maxSize = 0d;
      double sumSize = 0d;
      int count = 0;
      if (p.bSize != null)
      {
        for (int i = 0; i < p.bSize.Length; i++)
        {
          double size = p.bSize[i];
          if (size > maxSize) maxSize = size;
          sumSize += size;
          count++;
        }
      }
      if (p.aSize != null)
      {
        for (int i = 0; i < p.aSize.Length; i++)
        {
          double size = p.aSize[i];
          if (size > maxSize) maxSize = size;
          sumSize += size;
          count++;
        }
      }
      if (count == 0 || maxSize <= 0d)
        return;
      // Width is the formatted largest size's length, at least 2 characters, times the character
      // advance (at least 1) plus 6, e.g. 3 characters at 7 give 27.
      boxW = Math.Max(2, DlFmt(maxSize).Length) * Math.Max(1f, adv) + 6f;
      // A positive DomMboHighlightSize wins; otherwise mean size times the larger of 1.5 and
      // lotMult, at least 2, e.g. mean 4 with lotMult 1 gives 6.
      hi = DomMboHighlightSize > 0 ? DomMboHighlightSize : Math.Max(2d, sumSize / count * Math.Max(1.5, lotMult));
    }

    private static int DomQueueAgeAlpha(float a, float med)
    {
      // Outline opacity grows with order age relative to the median dwell, e.g. median 40 gives
      // steps at 20, 40, 80 and 160 mapping to 135, 170, 205 and 240, with 100 below 20.
      float young = med > 0f ? med * 0.5f : 30f;
      // A non-positive median uses fixed steps of 30, 60, 120 and 240.
      float typical = med > 0f ? med : 60f;
      float old = med > 0f ? med * 2f : 120f;
      float oldest = med > 0f ? med * 4f : 240f;
      return a >= oldest ? 240 : a >= old ? 205 : a >= typical ? 170 : a >= young ? 135 : 100;
    }

    /// <summary>
    /// Draws one box per resting order for the price rows gBase to gBase+step-1, plus the total
    /// text; returns false without drawing when there is no data, no room or no orders.
    /// </summary>
    private bool DomWinQueue(Graphics g, DomWindowForm f, Palette pal, float colX, float colW, float y1, float h, long gBase, int step, bool isBid, float boxW, double hi, Font fBox, float adv, Font fTot, float fh, Color side, bool minD, float avoidX0, float avoidX1, string totTxt)
    {
      MboSnapshot mbo = DomMboPublished;
      if (mbo == null || boxW <= 0f || h < 8f || colW < boxW * 2f || string.IsNullOrEmpty(totTxt))
        return false;
      int[] starts = isBid ? mbo.bsIdx : mbo.asIdx;
      int[] counts = isBid ? mbo.bsCnt : mbo.asCnt;
      double[] sizes = isBid ? mbo.bSize : mbo.aSize;
      float[] ages = isBid ? mbo.bAgeH : mbo.aAgeH;
      if (starts == null || counts == null || sizes == null)
        return false;
      int rows = Math.Max(1, step);
      int total = 0;
      for (int r = 0; r < rows; r++)
      {
        // Row ticks are converted to indexes into the snapshot from firstT; rows outside it add
        // nothing.
        int index = (int)(gBase + r - mbo.firstT);
        if (index >= 0 && index < mbo.n && index < counts.Length)
          total += counts[index];
      }
      if (total <= 0)
        return false;
      SizeF totSize = g.MeasureString(totTxt, fTot);
      // The total sits at the outer edge (right for bids, left for asks) and boxes fill the rest,
      // kept clear of the avoid span by 3 pixels.
      float totX = isBid ? colX + colW - 1f : colX + 1f;
      float totW = totSize.Width + 6f;
      float left = isBid ? colX + 1f : totX + totW;
      float right = isBid ? totX - totW : colX + colW - 1f;
      if (avoidX1 > avoidX0)
      {
        if (isBid)
          left = Math.Max(left, avoidX1 + 3f);
        else
          right = Math.Min(right, avoidX0 - 3f);
      }
      // Boxes take boxW plus a 2-pixel gap, e.g. 100 pixels with boxW 27 fit floor(102/29) = 3.
      int fit = (int)Math.Floor((double)((right - left + 2f) / (boxW + 2f)));
      if (fit < 1)
        return false;
      // When not all orders fit, one slot is kept for the overflow label, so 3 slots show 2 boxes.
      int shown = total <= fit ? total : Math.Max(0, fit - 1);
      float boxY = y1 + 1f;
      float boxH = Math.Max(4f, h - 2f);
      float textY = y1 + (h - fh) / 2f;
      int drawn = 0;
      for (int r = 0; r < rows && drawn < shown; r++)
      {
        int index = (int)(gBase + r - mbo.firstT);
        if (index < 0 || index >= mbo.n || index >= counts.Length)
          continue;
        int start = starts[index];
        int count = counts[index];
        if (count <= 0 || start < 0 || start + count > sizes.Length)
          continue;
        for (int j = 0; j < count && drawn < shown; j++, drawn++)
        {
          double size = sizes[start + j];
          bool big = hi > 0d && size >= hi;
          // Bid boxes run leftward from the right edge, nearest the total; ask boxes run rightward
          // from the left edge.
          float x = isBid ? right - (drawn + 1) * boxW - drawn * 2f : left + drawn * (boxW + 2f);
          if (big)
          {
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(235, pal.b.R, pal.b.G, pal.b.B)), x, boxY, boxW, boxH);
          }
          else
          {
            // Missing age data counts as age 0, giving the faintest outline.
            int alpha = DomQueueAgeAlpha(ages != null && start + j < ages.Length ? ages[start + j] : 0f, mbo.dwellMed);
            g.FillRectangle(f.GetSolidBrush(Color.FromArgb(70, side.R, side.G, side.B)), x, boxY, boxW, boxH);
            g.DrawRectangle(f.GetPen(Color.FromArgb(alpha, side.R, side.G, side.B), 1f, DashStyle.Solid), x, boxY, boxW, boxH);
          }
          string text = DlFmt(size);
          g.DrawString(text, fBox, f.GetSolidBrush(big ? pal.A : pal.b), x + (boxW - text.Length * adv) / 2f - 1f, textY);
        }
      }
      if (shown < total)
      {
        string more = Resources.TextResources.Cl() + (total - shown).ToString(CultureInfo.InvariantCulture);
        // The overflow label follows the last drawn box on the same side.
        float moreX = isBid ? right - shown * (boxW + 2f) - more.Length * adv - 2f : left + shown * (boxW + 2f) + 1f;
        g.DrawString(more, fBox, f.GetSolidBrush(pal.C), moreX, textY);
      }
      float chipX = isBid ? totX - totSize.Width - 2f : totX + 2f;
      DomWinTotChip(g, f, pal, chipX, totSize.Width, y1, h, fh);
      g.DrawString(totTxt, fTot, f.GetSolidBrush(pal.b), chipX, textY);
      if (minD)
        g.DrawRectangle(f.GetPen(pal.d, 1f, DashStyle.Solid), colX + 1f, y1, colW - 2f, h);
      return true;
    }

    /// <summary>
    /// True only while the indicator is not removed and the ladder module is active.
    /// </summary>
    internal bool DqHookNeeded() => !_removed && IsModuleActive(DomLadderEnabled, Trading.ComponentRegistry.ComponentRule.Level17);

    /// <summary>
    /// Returns the minimum, maximum and whether fractional values apply for a given code; unknown
    /// codes get 0 to 1000000, whole numbers.
    /// </summary>
    private static (double, double, bool) DqTypedRange(int act)
    {
      (double min, int max, bool fractional) range;
      switch (act)
      {
        case 10:
          range = (160d, 520, false);
          break;
        case 12:
          range = (AbsorptionMinAttackVolume, 1000, false);
          break;
        case 14:
          range = (1d, LifecycleLookback, false);
          break;
        case 16:
          range = (1.5, 20, true);
          break;
        case 22:
          range = (5d, MicroLogHeartbeatIntervalSec, false);
          break;
        case 24:
          range = (0d, 500, false);
          break;
        case 26:
          range = (0d, 100000, false);
          break;
        case 28:
          range = (5d, TAPE_ROLL_CAP, false);
          break;
        case 73:
          range = (0d, 600000, false);
          break;
        case 79:
          range = (0d, 1440, false);
          break;
        case 84:
          range = (0d, 1000, false);
          break;
        case 86:
          range = (0d, 10000, false);
          break;
        default:
          range = (0d, 1000000, false);
          break;
      }
      return (range.min, range.max, range.fractional);
    }
  }
}

/*
 * Builds the analysis context that a price panel is drawn from, and keeps a caption key in step
 * with the current indicator state. IDomLogger.BuildPanel is the entry point: it reads the plan,
 * the latest bar and the preferred snapshots, turns position maps into level sets, merges and
 * rescales them, scores a live zone, and copies the host's bars and orders under a lock;
 * RenderPanel then hands that context to PreviewTextBuilder. The live-zone scoring keeps counters
 * in dependencies.clock between calls, so its results depend on being called again as newer
 * snapshots arrive. CaptionUpdater stores its caption key in Settings2.hnh and a hold-window
 * deadline in Settings2.a. The remaining nested classes are plain data holders.
 */
using System.Linq;

namespace Indicator18 {
    public sealed partial class Indicator18 : global::TradingPlatform.BusinessLayer.Indicator, global::TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost {
        private sealed partial class CaptionUpdater {
            /// <summary>
            /// Four specific mode values map straight to fixed labels. Any other non-empty mode is
            /// built as mode, separator, direction label and suffix. A null or empty mode gets the
            /// qw label.
            /// </summary>
            private static string ResolveModeLabel(string mode, int direction) {
                // The label follows the sign of direction: positive, negative, or zero for the
                // default symbol name. Only the final composed branch uses it.
                string directionLabel = direction > 0
                    ? Resources.TextResources.kd()
                    : direction < 0
                        ? Resources.TextResources.kE()
                        : Resources.TextResources.DefaultSymbolName();
                if (mode == Resources.TextResources.DM())
                    return Resources.TextResources.aZw();
                if (mode == Resources.TextResources.iF())
                    return Resources.TextResources.aZX();
                if (mode == Resources.TextResources.@if())
                    return Resources.TextResources.aZx();
                if (mode == Resources.TextResources.Dq())
                    return Resources.TextResources.aZY();
                return !string.IsNullOrEmpty(mode)
                    ? mode + Resources.TextResources.cA() + directionLabel + Resources.TextResources.aZy()
                    : Resources.TextResources.qw();
            }
            /// <summary>
            /// Clears the caption key whenever the state does not qualify. That happens when the
            /// state is null, when the model's gxv flag is off, when gpb is zero, or when Strength
            /// is anything other than SignalStrength.B.
            /// </summary>
            private void RefreshCaption(global::App.Planning.IndicatorState state) {
                if (state == null || !Dependencies.Model.A.gxv || state.gpb == 0 || state.Strength != global::Model.SignalStrength.B) {
                    Dependencies.Settings2.hnh = string.Empty;
                    return;
                }
                // A true result from the timing window also clears the caption. That check runs
                // before the key is built.
                if (ApplyTimingWindow(Dependencies.Model.A, state)) {
                    Dependencies.Settings2.hnh = string.Empty;
                    return;
                }
                // The key joins BarIndex, RegimeState, gpb, gos and gst with the v separator, so
                // it changes whenever any one of the five changes.
                string captionKey = state.BarIndex.ToString() + Resources.TextResources.v() +
                    state.RegimeState.ToString() + Resources.TextResources.v() +
                    state.gpb.ToString() + Resources.TextResources.v() +
                    state.gos.ToString() + Resources.TextResources.v() +
                    state.gst;
                // An ordinal match with the stored key means this exact state was already
                // captioned, so nothing is rewritten.
                if (string.Equals(Dependencies.Settings2.hnh, captionKey, global::System.StringComparison.Ordinal))
                    return;
                if (IsEligible(state)) Dependencies.Settings2.hnh = captionKey;
            }
            /// <summary>
            /// Keeps Settings2.a as a hold deadline and returns the D flag of the profile that
            /// Evaluator.ApplyProfile produces for this plan and state.
            /// </summary>
            private bool ApplyTimingWindow(global::App.Planning.PlanState plan, global::App.Planning.IndicatorState state) {
                // With no state, or with hbe off, the window is disabled: the deadline is reset
                // and the result is false. When a state exists, ApplyProfile is still called.
                if (state == null || !plan.hbe) {
                    Dependencies.Settings2.a = global::System.DateTime.MinValue;
                    if (state != null)
                        Dependencies.Evaluator.ApplyProfile(plan, state);
                    return false;
                }
                // An unset state time falls back to the current UTC time, so the hold window
                // always has a reference point.
                global::System.DateTime stamp = state.Time > global::System.DateTime.MinValue
                    ? state.Time
                    : global::System.DateTime.UtcNow;
                // Either trigger flag (gtk or gwc) starts a new window. A negative hbg is clamped
                // to 0, and 0 puts the deadline at the stamp itself; with hbg = 5 the deadline is
                // the stamp plus 5 minutes.
                bool triggered = state.gtk || state.gwc;
                if (triggered) {
                    int holdMinutes = global::System.Math.Max(0, plan.hbg);
                    Dependencies.Settings2.a = holdMinutes > 0
                        ? stamp.AddMinutes(holdMinutes)
                        : stamp;
                    return Dependencies.Evaluator.ApplyProfile(plan, state).D;
                }
                // The stored deadline counts as active only while it is set and the stamp has not
                // passed it. An expired deadline is reset to MinValue.
                bool withinHold = Dependencies.Settings2.a > global::System.DateTime.MinValue && stamp <= Dependencies.Settings2.a;
                if (!withinHold)
                    Dependencies.Settings2.a = global::System.DateTime.MinValue;
                global::App.Planning.Profile profile = Dependencies.Evaluator.ApplyProfile(plan, state);
                return profile.D;
            }
            private bool IsEligible(global::App.Planning.IndicatorState state) {
                return false;
            }
        }
        /// <summary>
        /// One event row made of totals, bounds and derived ratios. Multiplier defaults to 1, while
        /// Mode and Scale default to zero.
        /// </summary>
        public sealed class PowerTradeEvent {
            public string Label;
            public global::System.DateTime Time;
            public double Total;
            public double Minimum;
            public double Maximum;
            public double Delta4;
            public double Ratio;
            public double Bias;
            public double Strength;
            public int Count;
            public int Multiplier = 1;
            public int Mode = 0;
            public double Scale = 0d;
        }
        /// <summary>
        /// Groups PowerTradeEvent buckets with a BucketCount, a start and end time, and a tick
        /// value.
        /// </summary>
        private sealed class PowerTradeSnapshot {
            public global::Indicator18.Indicator18.PowerTradeEvent[] Buckets;
            public int BucketCount;
            public global::System.DateTime StartTime;
            public global::System.DateTime EndTime;
            public long Ticks;
        }
        /// <summary>
        /// Holds a Measurement snapshot with readiness, retry and index bookkeeping. LastIndex
        /// starts at -1 rather than 0.
        /// </summary>
        private sealed class PanelState {
            public global::App.Planning.Measurement Snapshot;
            public bool IsReady;
            public global::System.DateTime ReadyTime;
            public int Retries;
            public int LastIndex = -1;
        }
        private sealed partial class IDomLogger {
            private readonly global::Indicator18.Indicator18.PanelDependencies dependencies;
            private readonly global::Indicator18.Indicator18.PreviewTextBuilder panelBuilder;
            /// <summary>
            /// Rejects a null dependencies object. The preview builder is created once here and
            /// shares the same dependencies.
            /// </summary>
            public IDomLogger(global::Indicator18.Indicator18.PanelDependencies dependencies) {
                this.dependencies = dependencies ?? throw new global::System.ArgumentNullException(Resources.TextResources.ayt());
                panelBuilder = new global::Indicator18.Indicator18.PreviewTextBuilder(dependencies);
            }
            /// <summary>
            /// Assembles a StrategyContext. When includeAnalysis is false, or the plan's gye flag
            /// is off, the whole level-set, zone and promotion block is skipped, C stays null, and
            /// gdu and gdv come out false.
            /// </summary>
            public global::Model.StrategyContext BuildPanel(bool includeAnalysis) {
                global::Model.StrategyContext context = new global::Model.StrategyContext();
                // context.A is the plan (PlanState) that every later step reads its thresholds and
                // switches from.
                context.A = dependencies.renderer.A;
                context.gdc = GetLatestBar();
                context.a = dependencies.configuration.A;
                // The preferred snapshot is resolved from the latest bar using the plan's gxs
                // setting and the configuration. An analysis snapshot is resolved with gxr only
                // when gys is on and analysis is requested.
                context.B = global::Indicator18.Indicator18.ResolvePreferredPanelSnapshot(
                    context.gdc,
                    context.A.gxs,
                    context.a);
                context.b = PickOtherBar(context.B, context.a, context.A);
                context.C = context.A.gys && includeAnalysis
                    ? global::Indicator18.Indicator18.ResolvePreferredPanelSnapshot(
                        context.gdc,
                        context.A.gxr,
                        context.a)
                    : null;
                if (includeAnalysis && context.A.gye) {
                    // Candidates are the non-null snapshots flagged gqn or gqo, newest first. The
                    // latest snapshot is the newest one flagged gqn and may be null.
                    global::System.Collections.Generic.List<global::Model.SessionSnapshot> candidates = SelectCandidates();
                    global::Model.SessionSnapshot latestSnapshot = SelectLatestSnapshot();

                    // When hag is on and candidates exist, the three level sources are rebuilt
                    // from those snapshots through buildEventsFunc, using the sr and sN names with
                    // plan parameters gyg and gyh. The window source is built only when gzm is on.
                    // Otherwise the three sources come from the clock's Current, Last and Pending
                    // positions.
                    if (context.A.hag && candidates.Count > 0) {
                        global::Model.PositionState primaryEvents = dependencies.buildEventsFunc.Invoke(
                            candidates,
                            context.A,
                            Resources.TextResources.sr(),
                            context.A.gyg);
                        global::Model.PositionState secondaryEvents = dependencies.buildEventsFunc.Invoke(
                            candidates,
                            context.A,
                            Resources.TextResources.sN(),
                            context.A.gyh);
                        global::Model.PositionState windowEvents = context.A.gzm
                            ? dependencies.buildWindowFunc.Invoke(candidates, context.A, context.A.gzn)
                            : null;
                        context.gdd = BuildLevelSet(primaryEvents, Resources.TextResources.sr());
                        context.gde = BuildLevelSet(secondaryEvents, Resources.TextResources.sN());
                        context.gdf = BuildLevelSet(windowEvents, Resources.TextResources.sb());
                        // All three sets are marked structural rather than live. ApplyLevelFlags
                        // ignores null sets, so a missing window set is harmless.
                        ApplyLevelFlags(context.gdd, false, true);
                        ApplyLevelFlags(context.gde, false, true);
                        ApplyLevelFlags(context.gdf, false, true);
                    }
                    else {
                        context.gdd = BuildLevelSet(dependencies.clock.Current, Resources.TextResources.sr());
                        context.gde = BuildLevelSet(dependencies.clock.Last, Resources.TextResources.sN());
                        context.gdf = context.A.gzm
                            ? BuildLevelSet(dependencies.clock.Pending, Resources.TextResources.sb())
                            : null;
                        ApplyLevelFlags(context.gdd, false, true);
                        ApplyLevelFlags(context.gde, false, true);
                        ApplyLevelFlags(context.gdf, false, true);
                    }

                    // The chosen best zone is flagged gcj and given the ch status text after its
                    // flags were applied, which overrides any default status it had.
                    context.gdh = PickBestZone(context);
                    if (context.gdh != null) {
                        context.gdh.gcj = true;
                        context.gdh.gco = Resources.TextResources.ch();
                    }
                    // The live set from the latest snapshot is built only when hah is on. It must
                    // exist before merging and flow scoring, because both of those read context.c.
                    if (context.A.hah && latestSnapshot != null)
                        context.c = BuildSnapshotLevels(latestSnapshot, context.A);
                    // Merging combines primary, secondary, window and live sets against the
                    // clock's Reference position. The null-conditional means a null clock yields a
                    // merge with no reference bands.
                    context.gdg = MergeLevelSets(
                        context.gdd,
                        context.gde,
                        context.gdf,
                        context.c,
                        dependencies.clock?.Reference);
                    if (context.gdg != null)
                        ApplyLevelFlags(context.gdg, false, true);
                    // Flow scoring reads gdh and c, so it has to run after both are set. It may
                    // replace context.D with the live zone.
                    ComputeFlowState(context, latestSnapshot);
                    // Normalization runs after merging, so the merged set is rescaled along with
                    // the others. The analysis callback then sees the final values.
                    NormalizeScores(context);
                    dependencies.onAnalysisAction.Invoke(context);
                    context.gdj = context.gdh != null ? context.gdh.gcv : string.Empty;
                }
                context.gdb = dependencies.textFormatter.B(context.A, context.B);
                context.gdk = context.B?.gta ?? string.Empty;
                context.gdp = dependencies.host.hlh;
                context.gdq = dependencies.host.hlg;
                context.gdr = dependencies.host.a;
                // hlk minus one, floored at zero: hlk = 0 gives 0 and hlk = 5 gives 4.
                context.gds = global::System.Math.Max(0, dependencies.host.hlk - 1);
                context.gdt = context.A.gxr;
                context.gdu = context.A.gys && includeAnalysis;
                context.gdv = dependencies.isEnabledFunc.Invoke() && includeAnalysis;
                // The host's bar map and order lists are read while holding the lock on host.A.
                // Any other code that locks the same object cannot interleave with these four
                // copies.
                lock (dependencies.host.A) {
                    // The two sorts first keep the sessionCountFunc bars with the highest
                    // RegimeState and then restore ascending order. With values 1 to 10 and a
                    // count of 3, the result is 8, 9, 10. A count of zero or less yields no bars.
                    context.gdl.AddRange(
                        dependencies.host.hlf.Values
                            .OrderByDescending(bar => bar.RegimeState)
                            .Take(dependencies.sessionCountFunc.Invoke())
                            .OrderBy(bar => bar.RegimeState));
                    context.gdm.AddRange(GetOrdersForSession(global::Model.LineState.a));
                    context.gdn.AddRange(GetOrdersForSession(global::Model.LineState.B));
                    context.gdo.AddRange(GetOrdersForSession(global::Model.LineState.A));
                }
                return context;
            }
            public global::Model.StrategyConfig RenderPanel(global::Model.StrategyContext context) {
                return panelBuilder.BuildPanelSnapshot(context);
            }
            /// <summary>
            /// Turns a position's price maps into a level set. The result is null when the position
            /// is null or when both ggb and B are empty.
            /// </summary>
            private static global::Model.InstrumentState BuildLevelSet(global::Model.PositionState position, string name) {
                if (position == null || (position.ggb.Count <= 0 && position.B.Count <= 0))
                    return null;

                // The level prices are the sorted union of the ggb and B keys. A price present in
                // only one map reads 0 from the other.
                global::System.Collections.Generic.SortedSet<double> prices = new global::System.Collections.Generic.SortedSet<double>();
                foreach (double price in position.ggb.Keys)
                    prices.Add(price);
                foreach (double price in position.B.Keys)
                    prices.Add(price);
                if (prices.Count <= 0)
                    return null;

                global::System.Collections.Generic.List<double> priceList = prices.ToList();
                // The per-map maxima are the denominators for the 0 to 1 ratios c and D on each
                // level.
                double primaryMax = position.ggb.Count > 0 ? position.ggb.Max(pair => pair.Value) : 0d;
                double secondaryMax = position.B.Count > 0 ? position.B.Max(pair => pair.Value) : 0d;
                double step = MinPositiveStep(priceList);
                global::Model.InstrumentState levelSet = new global::Model.InstrumentState {
                    // A blank name falls back to the position's own ggp name, which also prefixes
                    // every trade label below.
                    A = global::System.String.IsNullOrWhiteSpace(name) ? position.ggp : name,
                    gbv = position,
                    gby = position.ggi,
                    a = position.ggj,
                    B = position.ggk,
                    b = primaryMax,
                    C = secondaryMax,
                    gbz = global::System.Math.Max(0, position.c),
                    gca = position.ggg.Count,
                    gcb = position.ggh.Count,
                    c = Indicator18.Clamp01(position.ggm),
                    D = Indicator18.Clamp01(position.ggl),
                    gcq = position.ggs,
                    gcr = position.ggt,
                    gcs = position.ggq,
                    gct = position.ggr,
                    gcv = position.ggw,
                    gcw = position.E,
                    f = Indicator18.Clamp01(position.ggx),
                    gda = true
                };

                for (int i = 0; i < priceList.Count; i++) {
                    double price = priceList[i];
                    double localStep = LocalStep(priceList, i, step);
                    // Each level spans half a local step on either side of its price, never
                    // narrower than AbQuoteEqualityEpsilon. That half-step is also the tolerance
                    // for the gbp, gbq and gbr tests.
                    double halfStep = global::System.Math.Max(localStep * 0.5, global::Indicator18.Indicator18.AbQuoteEqualityEpsilon);
                    double primary = position.ggb.TryGetValue(price, out global::System.Double primaryValue) ? primaryValue : 0d;
                    double secondary = position.B.TryGetValue(price, out global::System.Double secondaryValue) ? secondaryValue : 0d;
                    double tertiary = position.a.TryGetValue(price, out global::System.Double tertiaryValue) ? tertiaryValue : 0d;
                    // upper and lower are half the sum and half the difference of primary and
                    // tertiary, floored at 0. Primary 100 with tertiary 40 gives 70 and 30; with
                    // tertiary 140 it gives 120 and 0.
                    double upper = global::System.Math.Max(0d, (primary + tertiary) * 0.5);
                    double lower = global::System.Math.Max(0d, (primary - tertiary) * 0.5);
                    // gbp marks the level nearest ggi, and gbq marks levels inside the ggk to ggj
                    // band. gbr tests the ggd ranges, or ggc when ggd is null or empty.
                    global::Model.BarMetrics level = new global::Model.BarMetrics {
                        B = price,
                        A = price - halfStep,
                        a = price + halfStep,
                        b = primary,
                        C = secondary,
                        c = primaryMax > 0d ? primary / primaryMax : 0d,
                        D = secondaryMax > 0d ? secondary / secondaryMax : 0d,
                        gbo = tertiary,
                        E = upper,
                        e = lower,
                        gbp = global::System.Math.Abs(price - position.ggi) <= halfStep,
                        gbq = position.ggj > position.ggk && price >= position.ggk - halfStep && price <= position.ggj + halfStep,
                        gbr = IsInAnyRange(
                            position.ggd is { Count: > 0 }
                                ? position.ggd
                                : position.ggc,
                            price,
                            halfStep),
                        gbs = false
                    };
                    levelSet.levels.Add(level);
                }
                // The peak has to span every level before F and f can be scaled, which is why this
                // is a separate pass. The same pass sets gbs for levels at or above 72% of
                // primaryMax that are not in a gbr range.
                double peak = 0d;
                for (int i = 0; i < levelSet.levels.Count; i++) {
                    global::Model.BarMetrics level = levelSet.levels[i];
                    level.gbs = !level.gbr && level.c >= 0.72;
                    if (level.E > peak) peak = level.E;
                    if (level.e > peak) peak = level.e;
                    levelSet.levels[i] = level;
                }
                // Scaled against the largest of any E or e. If the peak is 70, a level with E = 35
                // gets F = 0.5. With a zero peak, F and f are never assigned.
                if (peak > 0d) {
                    for (int i = 0; i < levelSet.levels.Count; i++) {
                        global::Model.BarMetrics level = levelSet.levels[i];
                        level.F = level.E / peak;
                        level.f = level.e / peak;
                        levelSet.levels[i] = level;
                    }
                }

                // The ggk to ggj band becomes a Lower trade only when it has positive width. Its
                // strength is ggm clamped to 0 to 1.
                if (position.ggj > position.ggk) {
                    levelSet.trades.Add(new global::Model.TradeRecord {
                        A = position.ggk,
                        a = position.ggj,
                        gbt = global::Model.BandKind.Lower,
                        B = Indicator18.Clamp01(position.ggm),
                        label = (levelSet.A ?? Resources.TextResources.aLP()) + Resources.TextResources.aZZ()
                    });
                }
                // Each ggg pocket becomes a Full band whose strength is its c value when that is
                // positive, otherwise its C value.
                for (int i = 0; i < position.ggg.Count; i++) {
                    global::Model.LvnPocket pocket = position.ggg[i];
                    levelSet.trades.Add(new global::Model.TradeRecord {
                        A = pocket.A,
                        a = pocket.a,
                        gbt = global::Model.BandKind.Full,
                        B = Indicator18.Clamp01(pocket.c > 0d ? pocket.c : pocket.C),
                        label = (levelSet.A ?? Resources.TextResources.aLP()) + Resources.TextResources.aZz()
                    });
                }
                // Each ggh corridor becomes a Centered band with strength C.
                for (int i = 0; i < position.ggh.Count; i++) {
                    global::Model.LvnCorridor corridor = position.ggh[i];
                    levelSet.trades.Add(new global::Model.TradeRecord {
                        A = corridor.A,
                        a = corridor.a,
                        gbt = global::Model.BandKind.Centered,
                        B = Indicator18.Clamp01(corridor.C),
                        label = (levelSet.A ?? Resources.TextResources.aLP()) + Resources.TextResources.azA()
                    });
                }

                // gcc counts trades with gci set, so it reflects whatever MarkActiveSegments
                // flagged just before. The score and summary are computed after both.
                MarkActiveSegments(levelSet);
                levelSet.gcc = levelSet.trades.Count(trade => trade.gci);
                levelSet.E = ComputeStrengthScore(levelSet);
                levelSet.gcx = position.e;
                levelSet.gcy = position.ggg.Count > 0 ? Resources.TextResources.aza() : string.Empty;
                levelSet.gcu = BuildZoneSummary(levelSet);
                return levelSet;
            }
            /// <summary>
            /// Sets the zone that is displayed (context.D) and its note, and scores the live zone
            /// against promotion thresholds. The counters persist in dependencies.clock across
            /// calls.
            /// </summary>
            private void ComputeFlowState(global::Model.StrategyContext context, global::Model.SessionSnapshot snapshot) {
                if (context == null)
                    return;

                // The best zone is the default display. It stays that way when there is no live
                // zone or no snapshot.
                global::Model.InstrumentState bestZone = context.gdh;
                global::Model.InstrumentState liveZone = context.c;
                context.D = bestZone;
                context.gdi = BuildZoneNote(bestZone);
                if (liveZone == null || snapshot == null)
                    return;

                global::App.Planning.PlanState plan = context.A;
                global::Trading.StrategyState state = dependencies.clock;
                // The fallback order is the preferred snapshot's Time, then context.a's Time, then
                // snapshot.B. If all are unset the result is MinValue, which makes the elapsed
                // time negative; it is clamped to 0 below.
                global::System.DateTime snapshotTime = ResolveSnapshotTime(context, snapshot);
                // The day key is Year*10000 + Month*100 + Day of snapshot.A, a number that changes
                // once per calendar day. It is stored in state.Retries.
                int dayKey = (snapshot.A.Year * 10000) + (snapshot.A.Month * 100) + snapshot.A.Day;
                // Price shifts are measured in ticks. The tick size is floored at the epsilon so
                // the divisions below cannot divide by zero.
                double tickSize = global::System.Math.Max(Indicator18.AbQuoteEqualityEpsilon, dependencies.scaleFunc.Invoke());
                // A new day resets all promotion state. Otherwise, a call for the same start and
                // the same snapshot time replays the cached values and returns without rescoring
                // or touching any counter.
                if (state.Retries != dayKey)
                    ResetPromotionState(state, dayKey, snapshot.a);
                else if (state.StartTime == snapshot.a && state.EndTime == snapshotTime) {
                    liveZone.F = global::System.Math.Max(0d, (snapshotTime - snapshot.a).TotalMinutes);
                    liveZone.gcd = state.Threshold;
                    liveZone.gcg = state.Cursor;
                    liveZone.gch = state.Index;
                    liveZone.gcf = state.Limit;
                    liveZone.gck = state.IsRunning;
                    liveZone.gcl = state.IsRunning;
                    liveZone.gco = state.IsRunning
                        ? Resources.TextResources.Qd()
                        : Resources.TextResources.azB();
                    liveZone.gcp = state.Note;
                    liveZone.gcz = state.CreatedAt;
                    // While promotion is running the live zone is shown with the azb prefix;
                    // otherwise the display falls back to the best zone.
                    context.D = state.IsRunning ? liveZone : bestZone;
                    context.gdi = state.IsRunning
                        ? Resources.TextResources.azb() + state.Note
                        : BuildZoneNote(bestZone);
                    return;
                }
                // The counters move only when the snapshot time advances past the last scored
                // time. Repeated or older times leave Cursor and Index unchanged.
                if (snapshotTime > state.EndTime) {
                    // The center shift is measured in ticks. With tick 0.25 and a move of 0.5, the
                    // shift is 2; against hal = 3 that counts as stable and Cursor rises by 1,
                    // capped at han + 2. A larger shift lowers Cursor, floored at 0. A NaN
                    // reference right after a reset always counts as stable.
                    double centerShift = double.IsNaN(state.MinPrice) ? 0d : global::System.Math.Abs(liveZone.gby - state.MinPrice) / tickSize;
                    double width = global::System.Math.Max(0d, liveZone.a - liveZone.B);
                    double widthShift = double.IsNaN(state.MaxPrice) ? 0d : global::System.Math.Abs(width - state.MaxPrice) / tickSize;
                    if (double.IsNaN(state.MinPrice) || centerShift <= global::System.Math.Max(1, plan.hal))
                        state.Cursor = global::System.Math.Min(plan.han + 2, state.Cursor + 1);
                    else
                        state.Cursor = global::System.Math.Max(0, state.Cursor - 1);
                    // Index applies the same rule to the zone width, comparing it with the stored
                    // width using the ham tolerance.
                    if (double.IsNaN(state.MaxPrice) || widthShift <= global::System.Math.Max(1, plan.ham))
                        state.Index = global::System.Math.Min(plan.han + 2, state.Index + 1);
                    else
                        state.Index = global::System.Math.Max(0, state.Index - 1);
                    state.MinPrice = liveZone.gby;
                    state.MaxPrice = width;
                    state.EndTime = snapshotTime;
                }
                // Elapsed time is counted from the snapshot start a. A snapshot time that resolved
                // to MinValue gives a negative span, which clamps to 0.
                double elapsedMinutes = global::System.Math.Max(0d, (snapshotTime - snapshot.a).TotalMinutes);
                int swingCount = CountQualifyingSwings(snapshot.a, liveZone, tickSize);
                state.Limit = swingCount;

                // The duration requirement is met either by elapsed minutes reaching haj or by gfk
                // reaching hak.
                bool durationMet = elapsedMinutes >= plan.haj || snapshot.gfk >= plan.hak;
                // Each component is a 0 to 1 ratio. The duration ratio divides by at least 15
                // minutes, and the other divisors are at least 1.
                double durationScore = Indicator18.Clamp01(elapsedMinutes / global::System.Math.Max(15d, plan.hai));
                double sizeScore = Indicator18.Clamp01(snapshot.gfk / (double)global::System.Math.Max(1, plan.hak));
                double cursorScore = Indicator18.Clamp01(state.Cursor / (double)global::System.Math.Max(1, plan.han));
                double indexScore = Indicator18.Clamp01(state.Index / (double)global::System.Math.Max(1, plan.han));
                // With hao at zero or below, the swing count is not required and scores 1.
                double swingScore = plan.hao <= 0
                    ? 1d
                    : Indicator18.Clamp01(swingCount / (double)plan.hao);
                // With no best zone the overlap is neutral at 0.5. A breakout needs hlabs on, a
                // best zone, elapsed time of at least haj, and the live range lying entirely above
                // or below the best zone.
                double overlapScore = bestZone != null
                    ? OverlapRatio(liveZone.B, liveZone.a, bestZone.B, bestZone.a)
                    : 0.5;
                bool breakout = plan.has &&
                    bestZone != null &&
                    elapsedMinutes >= plan.haj &&
                    (liveZone.a < bestZone.B || liveZone.B > bestZone.a);

                // The weights add up to 1, so the sum stays in 0 to 1. With every ratio at 0.5 and
                // the duration met, the score is 0.55; with no breakout and an overlap of 0.5 it
                // becomes 0.9 * 0.55 + 0.05 = 0.545.
                double score = (0.24 * durationScore) +
                    (0.18 * sizeScore) +
                    (0.2 * cursorScore) +
                    (0.16 * indexScore) +
                    (0.12 * swingScore) +
                    (0.1 * (durationMet ? 1d : 0d));
                // A breakout adds DomFlowTFloor to the score. Otherwise 10% of the score is
                // replaced by overlap, and either way the result is clamped to 0 to 1.
                score = Indicator18.Clamp01(breakout
                    ? score + Indicator18.DomFlowTFloor
                    : (score * 0.9) + (0.1 * overlapScore));

                // Maturity needs at least max(15, 0.6 * hai) minutes plus the duration
                // requirement. With hai = 60, that is 36 minutes.
                bool matured = elapsedMinutes >= global::System.Math.Max(15d, plan.hai * 0.6) && durationMet;
                // The promotion decision, the hysteresis score, the promotion time and the reason
                // text all come from ResolveLivePromotionWithHysteresis, which also receives the
                // shared state.
                bool promoted = Indicator18.ResolveLivePromotionWithHysteresis(
                    plan,
                    state,
                    snapshot.a,
                    snapshotTime,
                    matured,
                    score,
                    breakout,
                    out double hysteresisScore,
                    out global::System.DateTime promotedAt,
                    out string reason);

                liveZone.F = elapsedMinutes;
                liveZone.gcf = swingCount;
                liveZone.gcg = state.Cursor;
                liveZone.gch = state.Index;
                liveZone.gce = matured;
                liveZone.gcd = score;
                liveZone.G = hysteresisScore;
                liveZone.gcz = promotedAt;
                // These weights also add up to 1, and a promoted zone gets the full 0.15 bonus.
                liveZone.E = Indicator18.Clamp01((0.54 * score) +
                    (0.16 * sizeScore) +
                    (0.15 * swingScore) +
                    (0.15 * (promoted ? 1d : 0d)));
                liveZone.gck = promoted;
                liveZone.gco = promoted
                    ? Resources.TextResources.Qd()
                    : Resources.TextResources.azB();
                // The note records elapsed minutes, whether the duration was met, score,
                // hysteresis score, Cursor, Index, swing count, an optional promotion time, the
                // reason and a breakout marker.
                liveZone.gcp = Resources.TextResources.Fy() + elapsedMinutes.ToString(Resources.TextResources.cB()) + Resources.TextResources.azC() + (durationMet ? Resources.TextResources.KI() : Resources.TextResources.Kh()) +
                    Resources.TextResources.azc() + score.ToString(Resources.TextResources.bQ()) +
                    Resources.TextResources.azD() + hysteresisScore.ToString(Resources.TextResources.bQ()) + Resources.TextResources.azd() + state.Cursor.ToString() +
                    Resources.TextResources.CM() + state.Index.ToString() + Resources.TextResources.azE() + swingCount.ToString() +
                    (promotedAt > global::System.DateTime.MinValue ? Resources.TextResources.aze() + promotedAt.ToString(Resources.TextResources.DateTimeFormat()) : string.Empty) +
                    Resources.TextResources.OD() + reason + (breakout ? Resources.TextResources.azF() : string.Empty);

                // Rank counts transitions. It goes up once when a promotion begins for a new start
                // time and once when a promoted state (Prefix sD) is dropped. Repeated promoted
                // calls for the same start leave it unchanged.
                if (promoted) {
                    bool alreadyPromoted = state.IsRunning && state.ExpiryTime == snapshot.a;
                    state.IsRunning = true;
                    state.ExpiryTime = snapshot.a;
                    state.Threshold = score;
                    state.Note = liveZone.gcp;
                    state.Prefix = Resources.TextResources.sD();
                    if (!alreadyPromoted)
                        state.Rank++;
                    liveZone.gcl = true;
                    context.D = liveZone;
                    context.gdi = Resources.TextResources.azb() + liveZone.gcp;
                }
                else {
                    bool wasPromoted = global::System.String.Equals(state.Prefix, Resources.TextResources.sD(), global::System.StringComparison.Ordinal);
                    state.IsRunning = false;
                    state.ExpiryTime = global::System.DateTime.MinValue;
                    state.Threshold = 0d;
                    state.Note = liveZone.gcp;
                    state.CreatedAt = global::System.DateTime.MinValue;
                    state.Prefix = Resources.TextResources.ch();
                    if (wasPromoted)
                        state.Rank++;
                    // When not promoted, the note is the best zone's note followed by the live
                    // note after the OD separator. A blank best note leaves just the live note.
                    string bestNote = BuildZoneNote(bestZone);
                    context.gdi = global::System.String.IsNullOrWhiteSpace(bestNote)
                        ? liveZone.gcp
                        : bestNote + (global::System.String.IsNullOrWhiteSpace(liveZone.gcp)
                            ? string.Empty
                            : Resources.TextResources.OD() + liveZone.gcp);
                }
            }
            /// <summary>
            /// Starts a day from scratch. NaN in MinPrice and MaxPrice means no previous center or
            /// width, which the stability checks treat as stable. EndTime set to MinValue lets the
            /// next real snapshot count as newer.
            /// </summary>
            private static void ResetPromotionState(global::Trading.StrategyState state, int dayKey, global::System.DateTime startTime) {
                state.Retries = dayKey;
                state.StartTime = startTime;
                state.EndTime = global::System.DateTime.MinValue;
                state.MinPrice = double.NaN;
                state.MaxPrice = double.NaN;
                state.Cursor = 0;
                state.Index = 0;
                state.Limit = 0;
                state.IsRunning = false;
                state.ExpiryTime = global::System.DateTime.MinValue;
                state.Threshold = 0d;
                state.Note = string.Empty;
                state.CreatedAt = global::System.DateTime.MinValue;
                state.ModifiedAt = global::System.DateTime.MinValue;
                state.Tier = 0;
                state.Prefix = Resources.TextResources.ch();
            }
            /// <summary>
            /// Null-conditional checks let a null context fall straight through to the snapshot's
            /// own time.
            /// </summary>
            private global::System.DateTime ResolveSnapshotTime(global::Model.StrategyContext context, global::Model.SessionSnapshot snapshot) {
                if (context?.B != null && context.B.Time != global::System.DateTime.MinValue)
                    return context.B.Time;
                if (context?.a != null && context.a.Time != global::System.DateTime.MinValue)
                    return context.a.Time;
                if (snapshot != null && snapshot.B != global::System.DateTime.MinValue)
                    return snapshot.B;
                return global::System.DateTime.MinValue;
            }
            /// <summary>
            /// Snapshots are ordered newest first by B. A clock with no qualifying orders yields an
            /// empty list, which sends BuildPanel to the clock-based branch.
            /// </summary>
            private global::System.Collections.Generic.List<global::Model.SessionSnapshot> SelectCandidates() {
                return dependencies.clock.Orders
                    .Where(snapshot => snapshot != null && (snapshot.gqn || snapshot.gqo))
                    .OrderByDescending(snapshot => snapshot.B)
                    .ToList();
            }
            /// <summary>
            /// Unlike the candidate list, this keeps only gqn snapshots and breaks ties on B by C
            /// descending. It returns null when none match.
            /// </summary>
            private global::Model.SessionSnapshot SelectLatestSnapshot() {
                return dependencies.clock.Orders
                    .Where(snapshot => snapshot != null && snapshot.gqn)
                    .OrderByDescending(snapshot => snapshot.B)
                    .ThenByDescending(snapshot => snapshot.C)
                    .FirstOrDefault();
            }
            /// <summary>
            /// Builds the live level set from a single snapshot, using plan thresholds that are
            /// forced to 1 for gyn and raised to minimum floors.
            /// </summary>
            private global::Model.InstrumentState BuildSnapshotLevels(global::Model.SessionSnapshot snapshot, global::App.Planning.PlanState plan) {
                if (snapshot == null)
                    return null;
                global::App.Planning.PlanState adjustedPlan = plan;
                // X is at least 0.3, x is at least 0.34, and Y is scaled by
                // AbsorptionCMaintainRatio but never drops below 0.1.
                adjustedPlan.gyn = 1;
                adjustedPlan.X = global::System.Math.Max(plan.X, 0.3);
                adjustedPlan.x = global::System.Math.Max(plan.x, 0.34);
                adjustedPlan.Y = global::System.Math.Max(0.1, plan.Y * Indicator18.AbsorptionCMaintainRatio);
                global::System.Collections.Generic.List<global::Model.SessionSnapshot> snapshots = new global::System.Collections.Generic.List<global::Model.SessionSnapshot> { snapshot };
                global::Model.PositionState events = dependencies.buildEventsFunc.Invoke(
                    snapshots,
                    adjustedPlan,
                    Resources.TextResources.sD(),
                    1);
                global::Model.InstrumentState levelSet = BuildLevelSet(events, Resources.TextResources.sD());
                // Flagged live and not structural. The status set by ApplyLevelFlags is then
                // overwritten with azB, and the set is stamped with the snapshot's a and B times.
                ApplyLevelFlags(levelSet, true, false);
                if (levelSet != null) {
                    levelSet.gcm = snapshot.a;
                    levelSet.gcn = snapshot.B;
                    levelSet.gco = Resources.TextResources.azB();
                    // A blank gcs becomes azG; otherwise the azf suffix is appended.
                    levelSet.gcs = string.IsNullOrWhiteSpace(levelSet.gcs)
                        ? Resources.TextResources.azG()
                        : levelSet.gcs + Resources.TextResources.azf();
                }
                return levelSet;
            }
            /// <summary>
            /// Combines up to four sets into one level set keyed by exact price. Null sets, and
            /// sets without gda, are skipped.
            /// </summary>
            private static global::Model.InstrumentState MergeLevelSets(
                    global::Model.InstrumentState first,
                    global::Model.InstrumentState second,
                    global::Model.InstrumentState third,
                    global::Model.InstrumentState fourth,
                    global::Model.PositionState position) {
                global::Model.InstrumentState[] sets = { first, second, third, fourth };
                global::System.Collections.Generic.Dictionary<double, global::Model.BarMetrics> merged =
                    new global::System.Collections.Generic.Dictionary<double, global::Model.BarMetrics>();
                double referenceVolume = 0d;
                int totalCount = 0;
                for (int j = 0; j < sets.Length; j++) {
                    global::Model.InstrumentState set = sets[j];
                    if (set == null || !set.gda)
                        continue;
                    // The total count is the sum of gbz over the sets used.
                    totalCount += set.gbz;
                    for (int k = 0; k < set.levels.Count; k++) {
                        global::Model.BarMetrics level = set.levels[k];
                        // The first level seen at a price supplies that entry's bounds A and a.
                        // Levels from other sets at the same price fall into the same entry.
                        if (!merged.TryGetValue(
                                level.B,
                                out global::Model.BarMetrics mergedLevel)) {
                            mergedLevel = new global::Model.BarMetrics {
                                B = level.B,
                                A = level.A,
                                a = level.a
                            };
                            merged[level.B] = mergedLevel;
                        }
                        mergedLevel.b += level.b;
                        mergedLevel.C += level.C;
                        mergedLevel.gbo += level.gbo;
                        mergedLevel.E += level.E;
                        mergedLevel.e += level.e;
                    }
                }
                // When no usable set contributed a level, the result is null.
                if (merged.Count <= 0)
                    return null;

                global::System.Collections.Generic.List<global::Model.BarMetrics> ordered = merged.Values
                    .OrderBy(level => level.B)
                    .ToList();
                // The spread maximum covers both E and e, so F and f share one scale just as they
                // do in BuildLevelSet.
                double maxPrimary = 0d;
                double maxSecondary = 0d;
                double maxSpread = 0d;
                for (int j = 0; j < ordered.Count; j++) {
                    if (ordered[j].b > maxPrimary) maxPrimary = ordered[j].b;
                    if (ordered[j].C > maxSecondary) maxSecondary = ordered[j].C;
                    if (ordered[j].E > maxSpread) maxSpread = ordered[j].E;
                    if (ordered[j].e > maxSpread) maxSpread = ordered[j].e;
                }
                referenceVolume = maxPrimary;

                // referenceVolume equals maxPrimary, so g carries the merged primary maximum.
                global::Model.InstrumentState result = new global::Model.InstrumentState {
                    A = Resources.TextResources.sS(),
                    gbv = position,
                    b = maxPrimary,
                    C = maxSecondary,
                    g = referenceVolume,
                    gbz = totalCount,
                    gda = true,
                    gcs = Resources.TextResources.sS(),
                    gct = Resources.TextResources.azg()
                };
                // The center and band come only from the reference position. Without one they stay
                // at their defaults, and the gbp and gbq flags below never fire.
                if (position != null) {
                    result.gby = position.ggi;
                    result.a = position.ggj;
                    result.B = position.ggk;
                }

                for (int j = 0; j < ordered.Count; j++) {
                    global::Model.BarMetrics level = ordered[j];
                    level.c = maxPrimary > 0d ? level.b / maxPrimary : 0d;
                    level.D = maxSecondary > 0d ? level.C / maxSecondary : 0d;
                    level.F = maxSpread > 0d ? level.E / maxSpread : 0d;
                    level.f = maxSpread > 0d ? level.e / maxSpread : 0d;
                    // The half-step is recovered from each level's own bounds, floored at the
                    // epsilon.
                    double halfStep = global::System.Math.Max((level.a - level.A) * 0.5, Indicator18.AbQuoteEqualityEpsilon);
                    // Unlike BuildLevelSet, gbp here also needs a positive center. gbr uses ggd
                    // only, with no fallback to ggc.
                    level.gbp = result.gby > 0d && global::System.Math.Abs(level.B - result.gby) <= halfStep;
                    level.gbq = result.a > result.B &&
                        level.B >= result.B - halfStep &&
                        level.B <= result.a + halfStep;
                    level.gbr = position != null && position.ggd != null && IsInAnyRange(position.ggd, level.B, halfStep);
                    level.gbs = !level.gbr && level.c >= 0.72;
                    result.levels.Add(level);
                }

                if (position != null) {
                    // Reference bands are added at full strength 1. Pockets use their C value as
                    // strength. Corridors are only counted in gcb and are not added as trades.
                    if (position.ggj > position.ggk) {
                        result.trades.Add(new global::Model.TradeRecord {
                            A = position.ggk,
                            a = position.ggj,
                            gbt = global::Model.BandKind.Lower,
                            B = 1d,
                            label = Resources.TextResources.azH()
                        });
                    }
                    for (int j = 0; j < position.ggg.Count; j++) {
                        global::Model.LvnPocket pocket = position.ggg[j];
                        result.trades.Add(new global::Model.TradeRecord {
                            A = pocket.A,
                            a = pocket.a,
                            gbt = global::Model.BandKind.Full,
                            B = pocket.C,
                            label = Resources.TextResources.OA()
                        });
                    }
                    result.gca = position.ggg.Count;
                    result.gcb = position.ggh.Count;
                }
                return result;
            }
            /// <summary>
            /// Sets the live (gci) and structural (gcj) flags. A status in gco is filled only when
            /// blank, so a status a caller already set is kept.
            /// </summary>
            private static void ApplyLevelFlags(global::Model.InstrumentState levelSet, bool isLive, bool isStructural) {
                if (levelSet == null)
                    return;
                levelSet.gci = isLive;
                levelSet.gcj = isStructural;
                if (global::System.String.IsNullOrWhiteSpace(levelSet.gco))
                    levelSet.gco = isLive
                        ? Resources.TextResources.azB()
                        : Resources.TextResources.ch();
            }
            /// <summary>
            /// Puts the level ratios of every enabled set on one shared scale: a ratio relative to
            /// a set's own maximum becomes a ratio relative to the largest maximum across all sets.
            /// </summary>
            private static void NormalizeScores(global::Model.StrategyContext context) {
                global::System.Collections.Generic.List<global::Model.InstrumentState> sets =
                    new global::System.Collections.Generic.List<global::Model.InstrumentState>(4);
                if (context.gdd?.gda == true)
                    sets.Add(context.gdd);
                if (context.gde?.gda == true)
                    sets.Add(context.gde);
                if (context.gdf?.gda == true)
                    sets.Add(context.gdf);
                if (context.gdg?.gda == true)
                    sets.Add(context.gdg);
                if (context.c?.gda == true)
                    sets.Add(context.c);
                // With one set or none there is nothing to compare, so nothing changes and g is
                // not set.
                if (sets.Count <= 1)
                    return;

                double maxPrimary = 0d;
                double maxSecondary = 0d;
                for (int i = 0; i < sets.Count; i++) {
                    if (sets[i].b > maxPrimary) maxPrimary = sets[i].b;
                    if (sets[i].C > maxSecondary) maxSecondary = sets[i].C;
                }
                // When every set has zero maxima, the sets are left untouched.
                if (maxPrimary <= 0d && maxSecondary <= 0d)
                    return;

                for (int i = 0; i < sets.Count; i++) {
                    global::Model.InstrumentState set = sets[i];
                    // Each set records the shared primary maximum in g, including the set that
                    // holds it.
                    set.g = maxPrimary;
                    double primary = set.b;
                    double secondary = set.C;
                    // A set within 0.001 of the shared maximum keeps its ratios. The primary and
                    // secondary sides are decided separately.
                    bool rescalePrimary = maxPrimary > 0d && global::System.Math.Abs(primary - maxPrimary) > 0.001;
                    bool rescaleSecondary = maxSecondary > 0d && global::System.Math.Abs(secondary - maxSecondary) > 0.001;
                    if (!rescalePrimary && !rescaleSecondary)
                        continue;

                    // If a set's b is 50 and the shared maximum is 200, the ratio is 0.25, so a
                    // level c of 0.8 becomes 0.2. Results are clamped to 0 to 1.
                    double primaryRatio = maxPrimary > 0d ? primary / maxPrimary : 1d;
                    double secondaryRatio = maxSecondary > 0d ? secondary / maxSecondary : 1d;
                    for (int k = 0; k < set.levels.Count; k++) {
                        global::Model.BarMetrics level = set.levels[k];
                        if (rescalePrimary)
                            level.c = Indicator18.Clamp01(level.c * primaryRatio);
                        if (rescaleSecondary)
                            level.D = Indicator18.Clamp01(level.D * secondaryRatio);
                        set.levels[k] = level;
                    }
                }
            }
        }
    }
}

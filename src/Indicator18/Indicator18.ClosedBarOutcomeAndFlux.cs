/*
 * Post-processes a closed bar's signal held in a Document passed by ref, builds an IndicatorState
 * snapshot from the result, and runs a flux pattern engine on the last closed bar. The strength,
 * transition-gate, MTF, label and cooldown methods each read the marketConditionTag and direction
 * left by earlier steps, and each can demote, promote or cancel the signal, clear structure flags
 * and append to notes. The snapshot builders copy the decided state, runtime settings and MTF
 * frame tags into an IndicatorState, so they see only what the Apply methods already wrote. The
 * flux path builds a context from the closed bar and recent event lists, each read under its own
 * lock, and evaluates the preset and JSON patterns against it. It then records fires in lists
 * guarded by _fluxLock, which FluxFireCount also reads.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18 {
  public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost {

    /// <summary>
    /// Writes the tag from ResolveClosedBarSignalStrength, passing decision.c as the strong
    /// threshold, decision.C as the active threshold and evaluation.hby.C as the delta percent. A
    /// bar that has a side but resolves to A is then cancelled: direction goes to 0, both structure
    /// flags are cleared and a note is added. A bar that already has no side only gets the tag.
    /// </summary>
    internal static void ApplyClosedBarStrengthAssessment( global::App.Planning.PlanState rt, ref global::App.Planning.Document state ) {

      state.decision.marketConditionTag =
        ResolveClosedBarSignalStrength(
          rt,
          state.decision.score,
          state.decision.c,
          state.decision.C,
          state.evaluation.hby.C );

      if ( state.decision.direction != 0 && state.decision.marketConditionTag == global::Model.SignalStrength.A ) {
        state.decision.direction = 0;
        state.structure.a = false;
        state.structure.A = false;
        state.notes += Resources.TextResources.qQ( );
      }
    }

    /// <summary>
    /// Picks B when the score reaches the strong threshold or the absolute delta percent reaches
    /// rt.B, so a large delta lifts even a low score. Otherwise it picks a when the score reaches
    /// the active threshold, and A in every other case. For example, with strong 0.7, active 0.4
    /// and rt.B 60: score 0.5 with delta -65 gives B, score 0.5 with delta 20 gives a, and score
    /// 0.3 with delta 20 gives A. NaN inputs fail every comparison and give A.
    /// </summary>
    internal static global::Model.SignalStrength ResolveClosedBarSignalStrength(
      global::App.Planning.PlanState rt,
      double bestScore,
      double bandStrongThreshold,
      double bandActiveThreshold,
      double totalDeltaPercent ) {

      return
        bestScore >= bandStrongThreshold ||
        Math.Abs( totalDeltaPercent ) >= rt.B
          ? global::Model.SignalStrength.B
          : bestScore >= bandActiveThreshold
            ? global::Model.SignalStrength.a
            : global::Model.SignalStrength.A;
    }

    /// <summary>
    /// The gka gate cancels the signal outright and returns, so neither the demotion nor the
    /// promotion below runs for that bar. The notes for all three outcomes embed TransitionGate.A
    /// between two resource strings.
    /// </summary>
    internal static void ApplyClosedBarTransitionGateOutcome(
      ref global::App.Planning.Document state ) {

      if ( state.quality.TransitionGate.gka ) {
        state.decision.direction = 0;
        state.decision.marketConditionTag = global::Model.SignalStrength.A;
        state.structure.a = false;
        state.structure.A = false;
        state.notes += Resources.TextResources.qq( ) + state.quality.TransitionGate.A + Resources.TextResources.eI( );
        return;
      }

      // If both TransitionGate.a and TransitionGate.B are set, a B signal is demoted here and then promoted back by the
      // next block, so it ends as B.
      if ( state.quality.TransitionGate.a && state.decision.marketConditionTag == global::Model.SignalStrength.B ) {
        // Demotion keeps the bar's direction; only the tag and structure.a change.
        state.decision.marketConditionTag = global::Model.SignalStrength.a;
        state.structure.a = false;
        state.notes += Resources.TextResources.qR( ) + state.quality.TransitionGate.A + Resources.TextResources.eI( );
      }

      // Only an a tag is promoted, so an A bar stays A here even when TransitionGate.B is set.
      if ( state.quality.TransitionGate.B && state.decision.marketConditionTag == global::Model.SignalStrength.a ) {
        state.decision.marketConditionTag = global::Model.SignalStrength.B;
        // Promotion re-arms structure.a only for a bar that still has a side and is outside a failure
        // regime.
        if ( state.decision.direction != 0 && !IsFailureRegime( state.decision.regimeState ) )
          state.structure.a = true;
        state.notes += Resources.TextResources.qr( ) + state.quality.TransitionGate.A + Resources.TextResources.eI( );
      }
    }

    /// <summary>
    /// Does nothing when MTF is disabled or not ready, when the bar has no side, or when the tag is
    /// already A. Otherwise it reduces the context, transition and execution frames to a direction
    /// and a confidence. It derives the agreement and conflict flags from those values, then
    /// applies at most one outcome in this order: cancelling demotion of B on conflict, cancel,
    /// capping B at a, or promotion of a.
    /// </summary>
    internal static void ApplyClosedBarMtfStructuralOutcome(
      global::App.Planning.PlanState rt,
      global::App.Planning.MtfDecision mtf,
      ref global::App.Planning.Document state ) {

      if ( !mtf.enabled || !mtf.isReady || state.decision.direction == 0 ||
        state.decision.marketConditionTag == global::Model.SignalStrength.A )
        return;

      int signalSide = state.decision.direction;
      int mtfDirection = ResolveMtfFrameDirection( mtf.context );
      int higherTimeframeDirection = ResolveMtfFrameDirection( mtf.transition );
      int optionalContextDirection = ResolveMtfFrameDirection( mtf.execution );
      double mtfConfidence = ResolveMtfFrameConfidence( mtf.context );
      double higherTimeframeConfidence = ResolveMtfFrameConfidence( mtf.transition );
      double optionalContextConfidence = ResolveMtfFrameConfidence( mtf.execution );
      // The floor comes from runtime settings; the transition frame is held to a lower floor
      // derived from it below.
      double higherTimeframeConsensusConfidenceFloor =
        ResolveMtfHigherTimeframeConsensusFloor( rt );
      // Ordinal comparison, so the transition frame's glj must match one of the two resource
      // strings exactly, including case.
      bool higherTimeframeSessionSeedAllowed =
        string.Equals( mtf.transition.glj, Resources.TextResources.iT( ), StringComparison.Ordinal ) ||
        string.Equals( mtf.transition.glj, Resources.TextResources.@is( ), StringComparison.Ordinal );
      // Needs rt.gxx, context and transition both on the signal side, context confidence at or
      // above the floor, and transition confidence at or above max(0.35, floor * 0.82). With floor
      // 0.6 the transition floor is 0.492; with floor 0.4 it is 0.328, raised to 0.35.
      bool higherTimeframeAlignmentSupport =
        rt.gxx &&
        mtfDirection == signalSide &&
        higherTimeframeDirection == signalSide &&
        mtfConfidence >= higherTimeframeConsensusConfidenceFloor &&
        higherTimeframeConfidence >= Math.Max(
          0.35,
          higherTimeframeConsensusConfidenceFloor * 0.82 );
      // && binds tighter than ||, so there are two routes. The first is gated by rt.gxx and
      // mirrors the support test with both frames opposing. The second is not gated: context
      // opposing at confidence 0.7 or more, plus either the transition or the execution frame
      // opposing.
      bool higherTimeframeConflict =
        rt.gxx &&
        mtfDirection == -signalSide &&
        higherTimeframeDirection == -signalSide &&
        mtfConfidence >= higherTimeframeConsensusConfidenceFloor &&
        higherTimeframeConfidence >= Math.Max(
          0.35,
          higherTimeframeConsensusConfidenceFloor * 0.82 ) ||
        ( mtfDirection == -signalSide &&
          mtfConfidence >= 0.7 &&
          ( higherTimeframeDirection == -signalSide ||
            optionalContextDirection == -signalSide ) );
      // Only the execution frame opposes at 0.8 or more, and neither higher frame is on the signal
      // side (either may be 0). It never holds when higher-timeframe support holds.
      bool refinementConflict =
        !higherTimeframeAlignmentSupport &&
        optionalContextDirection == -signalSide &&
        optionalContextConfidence >= 0.8 &&
        higherTimeframeDirection != signalSide &&
        mtfDirection != signalSide;
      // All three frames on the signal side with summed confidence of at least 1.6; for example
      // 0.6 + 0.5 + 0.5 qualifies, and 0.6 + 0.5 + 0.4 does not.
      bool hasFullStackAlignment =
        mtfDirection == signalSide &&
        higherTimeframeDirection == signalSide &&
        optionalContextDirection == signalSide &&
        ( mtfConfidence + higherTimeframeConfidence +
          optionalContextConfidence ) >= 1.6;
      // Context and transition agree, the transition frame carries an allowed session seed,
      // execution does not oppose, and context confidence is at least 0.55.
      bool hasRefinementAlignment =
        mtfDirection == signalSide &&
        higherTimeframeDirection == signalSide &&
        higherTimeframeSessionSeedAllowed &&
        optionalContextDirection != -signalSide &&
        mtfConfidence >= 0.55;
      // Higher frames support the signal while execution opposes at 0.55 or more; in that case the
      // execution frame is discarded rather than treated as conflict.
      bool shouldNeutralizeOptionalContext =
        higherTimeframeAlignmentSupport &&
        optionalContextDirection == -signalSide &&
        optionalContextConfidence >= 0.55;
      // True only when compositeLvn.A is set and the composite LVN scorer reports a directional
      // flip against the signal side.
      bool shouldApplyHardContextFilter =
        state.evaluation.compositeLvn.A &&
        Indicator18.CompositeLvnScorer.IsDirectionalFlip(
          state.evaluation.compositeLvn,
          signalSide );

      // After the execution frame is zeroed, refinement alignment is recomputed without its
      // execution-direction term. Full-stack alignment is left as is; it was already false,
      // because execution opposed the side.
      if ( shouldNeutralizeOptionalContext ) {
        state.notes += Resources.TextResources.qS( );
        optionalContextDirection = 0;
        optionalContextConfidence = 0d;
        refinementConflict = false;
        hasRefinementAlignment =
          mtfDirection == signalSide &&
          higherTimeframeDirection == signalSide &&
          higherTimeframeSessionSeedAllowed &&
          mtfConfidence >= 0.55;
      }

      // A B-tag bar facing higher-timeframe conflict keeps its side and drops only to a. The
      // return stops the cancel block below from also firing for this bar.
      if ( higherTimeframeConflict &&
        state.decision.marketConditionTag == global::Model.SignalStrength.B ) {
        state.quality.Mtf.b = true;
        state.decision.marketConditionTag = global::Model.SignalStrength.a;
        state.structure.a = false;
        state.notes += Resources.TextResources.qs( );
        return;
      }

      // A conflict on a bar not tagged B, or a refinement conflict on an a-tag bar, cancels the
      // signal. It also clears all four structure flags and both label texts, so nothing is drawn.
      if ( higherTimeframeConflict ||
        ( refinementConflict &&
          state.decision.marketConditionTag == global::Model.SignalStrength.a ) ) {
        state.quality.Mtf.gmo = true;
        state.decision.direction = 0;
        state.decision.marketConditionTag = global::Model.SignalStrength.A;
        state.structure.a = false;
        state.structure.A = false;
        state.structure.B = false;
        state.structure.b = false;
        state.structure.hdg = string.Empty;
        state.structure.hdh = string.Empty;
        state.notes += Resources.TextResources.qT( );
        return;
      }

      // Refinement alignment without full-stack agreement caps a B signal at a, while the
      // session's compositeLvn.A is set and no directional flip applies.
      if ( hasRefinementAlignment &&
        !hasFullStackAlignment &&
        state.evaluation.compositeLvn.A &&
        !shouldApplyHardContextFilter &&
        state.decision.marketConditionTag == global::Model.SignalStrength.B ) {
        // Mtf.b marks a demotion here, the same as in the conflict demotion above.
        state.quality.Mtf.b = true;
        state.decision.marketConditionTag = global::Model.SignalStrength.a;
        state.structure.a = false;
        state.notes += Resources.TextResources.qt( );
        return;
      }

      // Promotes an a tag when either alignment holds. The capped case, refinement-only alignment
      // with compositeLvn.A set and no flip, only adds a note and stays a, matching the cap
      // applied to B above.
      if ( ( hasFullStackAlignment || hasRefinementAlignment ) &&
        state.decision.marketConditionTag == global::Model.SignalStrength.a ) {
        if ( hasRefinementAlignment &&
          !hasFullStackAlignment &&
          state.evaluation.compositeLvn.A &&
          !shouldApplyHardContextFilter ) {
          state.notes += Resources.TextResources.qU( );
        } else {
          // Mtf.C records an MTF promotion. structure.a is re-armed under the same side and
          // failure-regime rule as the transition-gate promotion.
          state.quality.Mtf.C = true;
          state.decision.marketConditionTag = global::Model.SignalStrength.B;
          if ( state.decision.direction != 0 && !IsFailureRegime( state.decision.regimeState ) )
            state.structure.a = true;
          state.notes += Resources.TextResources.qu( );
        }
      }
    }

    /// <summary>
    /// Forwards to the full overload with default(PlanState) in place of the runtime settings.
    /// </summary>
    internal static void ApplyClosedBarMtfStructuralOutcome(
      global::App.Planning.MtfDecision mtf,
      ref global::App.Planning.Document state ) {

      ApplyClosedBarMtfStructuralOutcome(
        default( global::App.Planning.PlanState ),
        mtf,
        ref state );
    }

    private static void AppendClosedBarSurfaceNotes(
      ref global::App.Planning.Document state ) {

      // The note only flags a synthetic profile; no signal field changes.
      if ( state.evaluation.isSyntheticProfile )
        state.notes += Resources.TextResources.qV( );
    }

    /// <summary>
    /// The weak surface needs tag a and the strong-failure surface needs tag B, so at most one of
    /// them changes the bar in a single call.
    /// </summary>
    private static void ApplyClosedBarSignalLabels(
      global::App.Planning.PlanState rt,
      ref global::App.Planning.Document state ) {

      ApplyClosedBarWeakSignalSurface(
        rt,
        ref state );
      ApplyClosedBarStrongFailureLabelSurface(
        ref state );
    }

    /// <summary>
    /// Runs only for a bar with a side and tag a, when ShouldShowWeakOnChart accepts rt.gwn and
    /// rt.gwo is set. The label text is built from regime, direction, band and the
    /// synthetic-profile flag.
    /// </summary>
    internal static void ApplyClosedBarWeakSignalSurface(
      global::App.Planning.PlanState rt,
      ref global::App.Planning.Document state ) {

      if ( state.decision.direction != 0 &&
        state.decision.marketConditionTag == global::Model.SignalStrength.a &&
        ShouldShowWeakOnChart( rt.gwn ) &&
        rt.gwo ) {
        // Both labels get the same weak text. structure.A is cleared only outside failure regimes, so a
        // failure-regime bar keeps it.
        state.structure.b = true;
        state.structure.B = true;
        state.structure.hdg =
          BuildWeakLabelText(
            state.decision.regimeState,
            state.decision.direction,
            state.decision.signalBand,
            state.evaluation.isSyntheticProfile );
        state.structure.hdh = state.structure.hdg;
        state.structure.a = false;
        if ( !IsFailureRegime( state.decision.regimeState ) )
          state.structure.A = false;
      }
    }

    /// <summary>
    /// Labels a B-tag bar with a side only when its regime is a failure regime. It writes only the
    /// hdh label and the b flag, leaving hdg and B unchanged.
    /// </summary>
    internal static void ApplyClosedBarStrongFailureLabelSurface(
      ref global::App.Planning.Document state ) {

      if ( state.decision.direction != 0 &&
        state.decision.marketConditionTag == global::Model.SignalStrength.B &&
        IsFailureRegime( state.decision.regimeState ) ) {

        // Only failure classes B and b get a label, and only B also clears structure.A.
        if ( state.execution.hdd == global::Model.FailureClass.B ||
          state.execution.hdd == global::Model.FailureClass.b ) {
          state.structure.b = true;
          state.structure.hdh =
            BuildStrongFailureLabelText(
              state.decision.regimeState,
              state.decision.direction,
              state.decision.signalBand,
              state.evaluation.isSyntheticProfile );
          if ( state.execution.hdd == global::Model.FailureClass.B )
            state.structure.A = false;
        }
      }
    }

    /// <summary>
    /// Sets execution.hdf, which the recent-memory snapshot copies as grx. It cancels the side and
    /// clears every structure flag and both label texts, but it leaves marketConditionTag
    /// unchanged.
    /// </summary>
    internal static void SuppressClosedBarSignalForCooldown(
      ref global::App.Planning.Document state ) {

      state.execution.hdf = true;
      state.decision.direction = 0;
      state.structure.a = false;
      state.structure.A = false;
      state.structure.B = false;
      state.structure.b = false;
      state.structure.hdh = string.Empty;
      state.structure.hdg = string.Empty;
      state.notes += Resources.TextResources.qv( );
    }

    /// <summary>
    /// Copies session (evaluation) and segment (decision) fields, score modulation and blend
    /// values, structure flags, notes and MicroContext data into a new IndicatorState. When
    /// MicroContext.cdp is null, its fields default to 0, with p set to -1. When cdq is null, its
    /// numbers are 0 and both flags false. gqm is always false. gqn carries the accumulated notes,
    /// so notes appended after this call are not in the snapshot.
    /// </summary>
    private static global::App.Planning.IndicatorState BuildClosedBarSnapshotCore(
      global::App.Planning.Document state,
      global::App.Planning.PlanState rt ) {

      global::App.Planning.Session session = state.evaluation;
      global::App.Planning.Segment segment = state.decision;

      return
        new global::App.Planning.IndicatorState {
          BarIndex = session.absoluteIndex,
          Time = session.time,
          Open = session.open,
          High = session.high,
          Low = session.low,
          Close = session.close,
          Volume = session.volume,
          gon = session.upperBand,
          goo = session.hbw,
          gop = session.lowerBand,
          goq = session.hby,
          gor = session.priceBinSignal,
          gos = segment.signalBand,
          got = session.hca,
          gou = session.hcb,
          gov = session.hcc,
          gow = segment.hcm,
          RegimeState = segment.regimeState,
          Strength = segment.marketConditionTag,
          c = segment.scores.A,
          D = segment.scores.a,
          d = segment.scores.B,
          E = segment.scores.b,
          e = segment.scores.C,
          F = segment.scores.c,
          f = segment.bullPressure,
          G = segment.strength,
          g = segment.b,
          H = segment.score,
          h = state.quality.ScoreModulation.a,
          I = state.quality.ScoreModulation.B,
          i = state.quality.ScoreModulation.b,
          J = state.quality.ScoreModulation.C,
          j = state.quality.ScoreModulation.c,
          goz = state.quality.ScoreModulation.gkc,
          K = state.quality.ScoreBlend.a,
          k = state.quality.ScoreBlend.B,
          L = state.quality.ScoreBlend.b,
          l = state.quality.ScoreBlend.C,
          M = state.quality.ScoreBlend.c,
          gpa = state.quality.ScoreBlend.gkd,
          gpb = segment.direction,
          gpc = state.structure.hdi,
          gpd = state.structure.hdj,
          gpe = segment.hcq,
          gqg = state.structure.a,
          gqh = state.structure.A,
          gqi = state.structure.B,
          gqj = state.structure.b,
          gqk = state.structure.hdg,
          gql = state.structure.hdh,
          gqm = false,
          gqn = state.notes,
          gqo = rt.A,
          gqp = rt.gws,
          gqq = rt.gwn,
          gqr = state.execution.hde,
          grh = session.priceBinFeatures.giw,
          aY = session.priceBinFeatures.giu,
          ay = session.priceBinFeatures.giv,
          aZ = session.priceBinFeatures.D,
          az = session.priceBinFeatures.d,
          BA = session.priceBinFeatures.E,
          gpf = state.quality.MicroContext.cdp != null ? ( int )state.quality.MicroContext.cdp.Settings6 : 0,
          gpg = state.quality.MicroContext.cdp != null ? state.quality.MicroContext.cdp.RunLength : 0,
          gph =
            state.quality.MicroContext.cdp != null
              ? ( int )state.quality.MicroContext.cdp.WindowSettings
              : 0,
          P = state.quality.MicroContext.cdp != null ? state.quality.MicroContext.cdp.Threshold : 0d,
          p = state.quality.MicroContext.cdp != null ? state.quality.MicroContext.cdp.Weight : -1d,
          gpi = state.quality.MicroContext.cdq != null ? ( int )state.quality.MicroContext.cdq.Profile : 0,
          gpj = state.quality.MicroContext.cdq != null ? state.quality.MicroContext.cdq.Bars : 0,
          gpk =
            state.quality.MicroContext.cdq != null &&
            state.quality.MicroContext.cdq.IsConfirmed,
          gpl =
            state.quality.MicroContext.cdq != null &&
            state.quality.MicroContext.cdq.IsActive,
          Q = state.quality.MicroContext.cef,
          q = state.quality.MicroContext.ceg,
          R = state.quality.MicroContext.B,
          r = state.quality.MicroContext.b,
          S = state.quality.MicroContext.C,
          s = state.quality.MicroContext.c,
          T = state.quality.MicroContext.D,
          t = state.quality.MicroContext.d,
          gpm = state.quality.MicroContext.ceh,
          U = state.quality.MicroContext.E,
          gpn = state.quality.MicroContext.cei,
          u = state.quality.MicroContext.e,
          V = state.quality.MicroContext.F,
          v = state.quality.MicroContext.f,
          W = state.quality.MicroContext.cej,
          w = state.quality.MicroContext.g,
          X = state.quality.MicroContext.H,
          x = state.quality.MicroContext.h,
          Y = state.quality.MicroContext.I,
          gpo = state.quality.MicroContext.cek,
          y = state.quality.MicroContext.i,
          gpp = state.quality.MicroContext.cel,
          Z = state.quality.MicroContext.J,
          z = state.quality.MicroContext.j,
          gpq = state.quality.MicroContext.cem,
          aA = state.quality.MicroContext.K,
          gpr = state.quality.MicroContext.cen,
          gps = state.quality.MicroContext.ceo,
          gpt = state.quality.MicroContext.cep,
          gpu = state.quality.MicroContext.ceq,
          aa = state.quality.MicroContext.k,
          aB = state.quality.MicroContext.L,
          ab = state.quality.MicrostructureModulation.a,
          aC = state.quality.MicrostructureModulation.B,
          ac = state.quality.MicrostructureModulation.b,
          aD = state.quality.MicrostructureModulation.C,
          ad = state.quality.MicrostructureModulation.c,
          aE = state.quality.MicrostructureModulation.D,
          ae = state.quality.MicrostructureModulation.d,
          aF = state.quality.MicrostructureModulation.E,
          af = state.quality.MicrostructureModulation.F,
          aG = state.quality.MicrostructureModulation.e,
          ag = state.quality.MicrostructureModulation.g,
          aH = state.quality.MicrostructureModulation.G,
          gpv = state.quality.MicroContext.cdz.isPhaseTransition,
          ah = state.quality.MicroContext.cdr.Width,
          aI = state.quality.MicroContext.cdy.Value,
          gpw = state.quality.MicroContext.cdv.Source.Genotype.ToString( ),
          gpx = state.quality.MicroContext.cdv.Entry.Kind.ToString( ),
          gpy = state.quality.MicroContext.cea.Mode.ToString( ),
          ai = state.quality.MicroContext.cea.SizeMultiplier,
          aJ = state.quality.MicroContext.cea.tScore,
          aM = state.quality.MicroContext.cea.cScore,
          aj = state.quality.MicroContext.ceb.TargetPrice,
          aK = state.quality.MicroContext.ceb.SecondTargetPrice,
          ak = state.quality.MicroContext.ceb.StopPrice,
          aL = state.quality.MicroContext.ceb.StopTicks,
          al = state.quality.MicroContext.ceb.TargetTicks,
          am = state.quality.MicroContext.l,
          aN = state.quality.MicroContext.M,
          an = state.quality.MicroContext.m,
          aO = state.quality.MicroContext.n,
          ao = state.quality.MicrostructureModulation.h,
          aP = state.quality.MicrostructureModulation.I,
          ap = state.quality.MicrostructureModulation.i,
          aQ = state.quality.MicrostructureModulation.J,
          aq = state.quality.MicrostructureModulation.j
        };
    }

    /// <summary>
    /// Assigns runtime threshold settings from PlanState to snapshot fields; it reads nothing from
    /// the Document.
    /// </summary>
    private static void ApplyClosedBarSnapshotThresholdMetadata(
      global::App.Planning.IndicatorState snapshot,
      global::App.Planning.PlanState rt ) {

      snapshot.gqt = rt.gwv;
      snapshot.aS = rt.J;
      snapshot.gqu = rt.gww;
      snapshot.gqv = rt.gwx;
      snapshot.gqw = rt.gwy;
      snapshot.gqs = rt.gwz;
      snapshot.@as = rt.e;
      snapshot.aT = rt.F;
      snapshot.at = rt.f;
      snapshot.aU = rt.G;
      snapshot.au = rt.g;
      snapshot.aV = rt.H;
      snapshot.av = rt.h;
      snapshot.aW = rt.I;
      snapshot.gqx = rt.gwi;
      snapshot.gqy = rt.gwj;
      snapshot.gqz = rt.gwk;
      snapshot.gra = rt.gwl;
    }

    /// <summary>
    /// Copies route info, transition-gate fields, the cooldown flag, runtime flags and MTF frame
    /// data to the snapshot. gsr and gss are always opposite, and gst picks one of two resource
    /// texts by isLivePreview.
    /// </summary>
    private static void ApplyClosedBarSnapshotRecentMemoryMetadata(
      global::App.Planning.IndicatorState snapshot,
      global::App.Planning.Document state,
      global::App.Planning.PlanState rt,
      bool isLivePreview ) {

      snapshot.gri = state.decision.priceOnlyDominantSide;
      snapshot.grj = state.RouteInfo.hct.A;
      snapshot.grk = state.RouteInfo.hct.gjs;
      snapshot.Bf = state.RouteInfo.hct.gjr;
      snapshot.BG = state.RouteInfo.hct.a;
      snapshot.grl = state.RouteInfo.hct.gjx;
      snapshot.grm = state.RouteInfo.hct.gju.gjm;
      snapshot.Bg = state.RouteInfo.hct.gjt;
      snapshot.grn = state.RouteInfo.hct.gju.gjn;
      snapshot.gro = state.RouteInfo.hct.gjv.gjo;
      snapshot.grp = state.RouteInfo.hct.gjw.gjq;
      snapshot.grq = state.RouteInfo.hcu.A;
      snapshot.BH = state.RouteInfo.hcu.gjy;
      snapshot.grr = state.RouteInfo.hcu.a;
      snapshot.grs = state.quality.TransitionGate.A;
      snapshot.Bh = state.quality.TransitionGate.gjz;
      snapshot.grt = state.quality.TransitionGate.gkb;
      snapshot.gru = state.quality.TransitionGate.gka;
      snapshot.grv = state.quality.TransitionGate.a;
      snapshot.grw = state.quality.TransitionGate.B;
      snapshot.grx = state.execution.hdf;
      snapshot.gry = rt.gxa;
      snapshot.grz = rt.gxb;
      snapshot.BI = rt.j;
      snapshot.Bi = rt.K;
      snapshot.BJ = rt.k;
      snapshot.gsa = rt.gwp;
      snapshot.gsb = rt.gwq;
      snapshot.gsc = rt.gxl;
      snapshot.gsd = rt.gxm;
      snapshot.gse = rt.gxn;
      snapshot.gsf = rt.gxo;
      snapshot.gsg = rt.gxp;
      snapshot.gsh = rt.gxq;
      snapshot.gsi = rt.gxr;
      snapshot.gsj = rt.gxs;
      snapshot.gsk = rt.gxt;
      snapshot.gsl = rt.gxu;
      snapshot.gsm = rt.gxv;
      snapshot.gsn = rt.gxw;
      snapshot.gso = rt.had;
      snapshot.gsp = rt.hbd;
      snapshot.gsq = rt.hbe;
      snapshot.gsr = isLivePreview;
      snapshot.gss = !isLivePreview;
      snapshot.gst = isLivePreview ? Resources.TextResources.qw( ) : Resources.TextResources.qW( );

      // Each frame tag prefers the stored string and falls back to a resolver only when the stored
      // value is null, empty or whitespace. The transition resolver also sees the context frame,
      // and the execution resolver sees all three frames.
      string mtfContextStateTag =
        !string.IsNullOrWhiteSpace( state.quality.hcz.gmy )
          ? state.quality.hcz.gmy
          : ResolveMtfContextStateTag( state.quality.hcz.context );
      string mtfTransitionStateTag =
        !string.IsNullOrWhiteSpace( state.quality.hcz.gmz )
          ? state.quality.hcz.gmz
          : ResolveMtfTransitionStateTag(
              state.quality.hcz.context,
              state.quality.hcz.transition );
      string mtfExecutionStateTag =
        !string.IsNullOrWhiteSpace( state.quality.hcz.gna )
          ? state.quality.hcz.gna
          : ResolveMtfExecutionStateTag(
              state.quality.hcz.context,
              state.quality.hcz.transition,
              state.quality.hcz.execution );

      snapshot.gsu = state.quality.hcz.context.gln;
      snapshot.gsv = state.quality.hcz.transition.gln;
      snapshot.gsw = state.quality.hcz.execution.gln;
      snapshot.gsx = mtfContextStateTag;
      snapshot.gsy = mtfTransitionStateTag;
      snapshot.gsz = mtfExecutionStateTag;
      snapshot.gta = state.quality.hcz.gmx;
      snapshot.gtb = state.quality.hcz.gmw;
      snapshot.gtc = state.quality.hcz.gmv;
      snapshot.gtd = state.quality.hcz.gmp;
      snapshot.gte = state.quality.hcz.gmq;
      snapshot.gtf = state.quality.hcz.gmr;
      snapshot.gtg = state.quality.hcz.gms;
      snapshot.gth = state.quality.hcz.gmt;
      snapshot.gti = state.quality.hcz.c;
      snapshot.gtj = state.quality.hcz.D;
      snapshot.gtk = state.quality.hcz.gmu;
      snapshot.Bj = state.quality.hcz.gml;
      snapshot.BK = state.quality.hcz.gmm;
      snapshot.Bk = state.quality.hcz.gmn;
      snapshot.gtr = state.quality.hcz.gmo;
      snapshot.gts = state.quality.hcz.b;
      snapshot.gtt = state.quality.hcz.C;
      snapshot.gtu = state.quality.hcz.gmh.gmf;
      snapshot.gtv = state.quality.hcz.liveDeveloping15m.gmf;
      snapshot.gtw = state.quality.hcz.livePromoted15m.gmf;
      snapshot.gtx = state.quality.hcz.gmh.glr;
      snapshot.gty = state.quality.hcz.liveDeveloping15m.glr;
      snapshot.gtz = state.quality.hcz.livePromoted15m.glr;
      snapshot.BL = state.quality.hcz.gmh.gls;
      snapshot.Bl = state.quality.hcz.liveDeveloping15m.gls;
      snapshot.BM = state.quality.hcz.livePromoted15m.gls;
      snapshot.Bm = state.quality.hcz.liveDeveloping15m.glw;
      // c is taken from frame B when B.glo is set, and from liveDeveloping15m otherwise.
      snapshot.BN =
        state.quality.hcz.livePromoted15m.glo
          ? state.quality.hcz.livePromoted15m.c
          : state.quality.hcz.liveDeveloping15m.c;
      // gua and guc are set when either 15m frame has the flag; gub needs the promoted frame's glo
      // as well as its b.
      snapshot.gua = state.quality.hcz.livePromoted15m.gmb || state.quality.hcz.liveDeveloping15m.gmb;
      snapshot.gub =
        state.quality.hcz.livePromoted15m.glo && state.quality.hcz.livePromoted15m.b;
      snapshot.guc = state.quality.hcz.livePromoted15m.gmc || state.quality.hcz.liveDeveloping15m.gmc;
      snapshot.gud = state.quality.hcz.livePromoted15m.gmd;
      // Takes the larger gme of the two 15m frames.
      snapshot.gue =
        Math.Max(
          state.quality.hcz.livePromoted15m.gme,
          state.quality.hcz.liveDeveloping15m.gme );
    }

    /// <summary>
    /// Keeps the previous directional regime unless the signal is not suppressed and the current
    /// regime is directional. For example, a suppressed bar in a directional regime still returns
    /// the previous value.
    /// </summary>
    internal static global::Model.MarketRegime ResolveNextCommittedDirectionalRegime(
      global::Model.MarketRegime previousDirectionalRegime,
      global::Model.MarketRegime currentRegime,
      bool suppressSignal ) {

      return
        !suppressSignal && IsDirectionalRegime( currentRegime )
          ? currentRegime
          : previousDirectionalRegime;
    }

    /// <summary>
    /// Standard absorbs everything, Custom acts as identity, and two equal kinds keep that kind.
    /// For example: Custom with Compact gives Compact, Compact with Compact gives Compact, and
    /// Compact with Detailed gives Standard.
    /// </summary>
    internal static FluxDirection FluxCombine( FluxDirection first, FluxDirection second ) {

      if ( first == FluxDirection.Standard || second == FluxDirection.Standard )
        return FluxDirection.Standard;
      if ( first == FluxDirection.Custom )
        return second;
      if ( second == FluxDirection.Custom )
        return first;
      return first == second ? first : FluxDirection.Standard;
    }

    /// <summary>
    /// Read under _fluxLock so the count is consistent with EvaluateFluxPatterns, which adds and
    /// trims under the same lock.
    /// </summary>
    public static int FluxFireCount {
      get {
        lock ( _fluxLock ) {
          return _fluxFires.Count;
        }
      }
    }

    /// <summary>
    /// Rebuilt on every evaluation: up to three built-in presets, each behind its own enabled flag,
    /// followed by every pattern from GetFluxJsonPatterns. An empty result makes
    /// EvaluateFluxPatterns return early.
    /// </summary>
    private List<FluxJsonPattern> BuildFluxPresets( ) {

      var presets = new List<FluxJsonPattern>( );
      // Floors the strength requirement at 1; for example, a PowerTradeMinTotalVolume of 0 yields
      // 1.
      double minStrength = Math.Max( 1, PowerTradeMinTotalVolume );

      if ( FluxPreset1Enabled ) {
        var strengthSignal = new CompositeFluxSignal { MinStrength = minStrength };
        var priceOptions = new FluxPriceOptions { Threshold = 0d };
        presets.Add(
          new FluxJsonPattern {
            Name = Resources.TextResources.QY( ),
            Root = new CompositeCondition(
              FluxConditionMode.Default,
              new ConditionNode[] {
                new FluxRuleWrapper( strengthSignal ),
                new FluxRuleWrapper( priceOptions )
              } )
          } );
      }

      if ( FluxPreset2Enabled ) {
        var wallOptions = new FluxWallOptions { MinLevel = 0d };
        var strengthSignal = new CompositeFluxSignal { MinStrength = minStrength };
        presets.Add(
          new FluxJsonPattern {
            Name = Resources.TextResources.qX( ),
            Root = new CompositeCondition(
              FluxConditionMode.Default,
              new ConditionNode[] {
                new FluxRuleWrapper( wallOptions ),
                new FluxRuleWrapper( strengthSignal )
              } )
          } );
      }

      if ( FluxPreset3Enabled ) {
        var jsonOptions = new FluxJsonOptions { Inverted = true };
        presets.Add(
          new FluxJsonPattern {
            Name = Resources.TextResources.qx( ),
            Root = new FluxRuleWrapper( jsonOptions )
          } );
      }

      presets.AddRange( GetFluxJsonPatterns( ) );
      return presets;
    }

    /// <summary>
    /// Marks each price level as buy (+1), sell (-1) or neutral by volume ratio, then orders the
    /// levels by price. It counts the levels inside same-side runs at least as long as the stacked
    /// threshold and returns the sign of whichever side has more. Ties, missing data and any
    /// exception give 0.
    /// </summary>
    private int ComputeFluxBarImbalance( HistoryItemBar closedBar ) {

      try {
        VolumeAnalysisData analysis = closedBar?.VolumeAnalysisData;
        if ( analysis?.PriceLevels == null || analysis.PriceLevels.Count == 0 )
          return 0;

        // The ratio is floored at 1.5 and the run threshold at 2, so a lower setting cannot make
        // single levels or weaker ratios count.
        double imbalanceRatio = Math.Max( 1.5, FootprintImbalanceRatio );
        int stackedThreshold = Math.Max( 2, FootprintStackedThreshold );
        var levelSides = new List<KeyValuePair<double, int>>( );

        foreach ( KeyValuePair<double, VolumeAnalysisItem> level in analysis.PriceLevels ) {
          VolumeAnalysisItem item = level.Value;
          int side = 0;
          if ( item != null ) {
            double buyVolume = item.BuyVolume;
            double sellVolume = item.SellVolume;
            // A level needs nonzero volume on the weaker side to qualify; for example, buy 300
            // against sell 100 gives a ratio of 3 and +1, while buy 300 against sell 0 stays
            // neutral.
            if ( sellVolume > 0d && buyVolume / sellVolume >= imbalanceRatio )
              side = 1;
            else if ( buyVolume > 0d && sellVolume / buyVolume >= imbalanceRatio )
              side = -1;
          }
          levelSides.Add( new KeyValuePair<double, int>( level.Key, side ) );
        }

        // Sorting by price makes the runs consist of adjacent price levels, whatever order
        // PriceLevels enumerates in.
        levelSides.Sort( ( x, y ) => x.Key.CompareTo( y.Key ) );

        int runLength = 0;
        int runSide = 0;
        int buyStacked = 0;
        int sellStacked = 0;

        foreach ( KeyValuePair<double, int> levelSide in levelSides ) {
          int side = levelSide.Value;
          // A neutral level never extends a run; it ends the current one and resets the length to
          // 0.
          if ( side != 0 && side == runSide ) {
            runLength++;
          } else {
            // A closing run is credited to its side only if it reached the threshold; neutral
            // stretches have length 0 and are never credited.
            if ( runLength >= stackedThreshold ) {
              if ( runSide > 0 ) buyStacked += runLength;
              else sellStacked += runLength;
            }
            runLength = side == 0 ? 0 : 1;
            runSide = side;
          }
        }

        // Flushes the last run, which the loop never closes. For example, sides +,+,+,0,-,- with
        // threshold 2 give buy 3 and sell 2, so the result is 1.
        if ( runLength >= stackedThreshold ) {
          if ( runSide > 0 ) buyStacked += runLength;
          else sellStacked += runLength;
        }

        if ( buyStacked > sellStacked )
          return 1;
        if ( sellStacked > buyStacked )
          return -1;
        return 0;
      } catch {
        return 0;
      }
    }

    // Price nodes kept by RebuildPriceNodes and the wall snapshot the bid/ask wall rebuild publishes.
    private readonly List<global::App.Planning.Measurement> _priceNodes = new List<global::App.Planning.Measurement>( );
    private FluxWallSnapshot[] _fluxWallsSnap;

    /// <summary>
    /// Returns null only for a null bar. A missing or non-positive tick size falls back to 0.01,
    /// and a delta or close that fails to read falls back to 0. Momentum is the bar's total delta,
    /// SignedCounter the stacked-imbalance sign, and Volume and AverageRange the current VWAP and
    /// its standard deviation.
    /// </summary>
    private FluxContext BuildFluxContext( HistoryItemBar closedBar ) {

      if ( closedBar == null )
        return null;

      double tickSize = 0.01;
      try {
        if ( Symbol != null && Symbol.TickSize > 0d )
          tickSize = Symbol.TickSize;
      } catch {
      }

      double barDelta = 0d;
      try {
        barDelta = closedBar.VolumeAnalysisData?.Total?.Delta ?? 0d;
      } catch {
      }

      double closePrice = 0d;
      try {
        closePrice = closedBar.Close;
      } catch {
      }

      var context =
        new FluxContext {
          Timestamp = closedBar.TimeLeft,
          TickSize = tickSize,
          Momentum = barDelta,
          LastPrice = closePrice,
          SignedCounter = ComputeFluxBarImbalance( closedBar ),
          Volume = VwapBandsCurrentVwap,
          AverageRange = VwapBandsCurrentStdDev
        };

      context.IcebergLevels.AddRange( _priceNodes );

      // Walks the events from newest to oldest and takes up to DomSvaDiskCap whose label is empty
      // or equals the symbol name. Inserting each at index 0 leaves the taken events in
      // chronological order.
      lock ( _stackedImbalanceLock ) {
        int taken = 0;
        for ( int i = _stackedImbalanceEvents.Count - 1; i >= 0 && taken < DomSvaDiskCap; i-- ) {
          global::App.Planning.SignalInfo signal = _stackedImbalanceEvents[i];
          if ( string.IsNullOrEmpty( signal.Label ) || signal.Label == Symbol?.Name ) {
            context.Candles.Insert( 0, signal );
            taken++;
          }
        }
      }

      // Uses an empty array when no wall snapshot has been published, so Extras is never null.
      context.Extras = _fluxWallsSnap ?? Array.Empty<FluxWallSnapshot>( );

      // Only events from the last 30 minutes of UTC time are taken. Each scan stops at the first
      // older entry, so it relies on its list being in ascending time order.
      DateTime cutoff = DateTime.UtcNow.AddSeconds( -1800d );
      string symbolName = Symbol?.Name;

      lock ( _powerTradeLock ) {
        for ( int i = _powerTradeEvents.Count - 1; i >= 0; i-- ) {
          if ( _powerTradeEvents[i].Time < cutoff )
            break;
          // Power trades need an exact label match with the symbol name; unlike stacked-imbalance
          // events, an empty label is not accepted.
          if ( _powerTradeEvents[i].Label == symbolName )
            context.SwingPoints.Insert( 0, _powerTradeEvents[i] );
        }
      }

      // Liquidity runs use field a as their time and are not filtered by symbol.
      lock ( _lrLock ) {
        for ( int i = _liquidityRuns.Count - 1; i >= 0; i-- ) {
          if ( _liquidityRuns[i].a < cutoff )
            break;
          context.Orders.Insert( 0, _liquidityRuns[i] );
        }
      }

      lock ( _aggressionBucketLock ) {
        for ( int i = _aggressionBucketEvents.Count - 1; i >= 0; i-- ) {
          if ( _aggressionBucketEvents[i].A < cutoff )
            break;
          context.Levels.Insert( 0, _aggressionBucketEvents[i] );
        }
      }

      return context;
    }

    /// <summary>
    /// Requires the flux module to be active and at least 3 historical bars. It evaluates every
    /// pattern against the bar one back from the end, skipping any pattern whose evaluation throws.
    /// </summary>
    internal void EvaluateFluxPatterns( ) {

      if ( !IsModuleActive( FluxEngineEnabled, global::Trading.ComponentRegistry.ComponentRule.Level9 ) )
        return;
      if ( HistoricalData == null || HistoricalData.Count < 3 )
        return;

      HistoryItemBar closedBar;
      try {
        closedBar = HistoricalData[1, SeekOriginHistory.End] as HistoryItemBar;
      } catch {
        return;
      }
      if ( closedBar == null )
        return;

      FluxContext context = BuildFluxContext( closedBar );
      if ( context == null )
        return;

      List<FluxJsonPattern> patterns = BuildFluxPresets( );
      if ( patterns.Count == 0 )
        return;

      double closePrice = 0d;
      try {
        closePrice = closedBar.Close;
      } catch {
      }

      foreach ( FluxJsonPattern pattern in patterns ) {
        FluxResult result;
        try {
          result = pattern.Evaluate( context );
        } catch {
          continue;
        }

        // Only Compact and Detailed results count as fires; any other kind is ignored.
        if ( result.Kind != FluxDirection.Compact && result.Kind != FluxDirection.Detailed )
          continue;

        // The key is the bar timestamp's ticks plus a separator plus the pattern name, so one
        // pattern fires at most once per bar even when evaluation repeats on the same closed bar.
        string fireKey = context.Timestamp.Ticks.ToString( ) + Resources.TextResources.aS( ) + pattern.Name;
        lock ( _fluxLock ) {
          if ( _fluxFiredKeys.Contains( fireKey ) )
            continue;
          _fluxFiredKeys.Add( fireKey );
          _fluxFires.Add(
            new FluxFire {
              Time = context.Timestamp,
              Price = closePrice,
              Message = pattern.Name,
              Outcome = result.Kind,
              Reason = result.Label ?? Resources.TextResources.DefaultSymbolName( )
            } );
          // Trims the oldest fires so at most ServerBufMaxTicks remain.
          if ( _fluxFires.Count > ServerBufMaxTicks )
            _fluxFires.RemoveRange( 0, _fluxFires.Count - ServerBufMaxTicks );
          // Clearing the whole key set once it exceeds 10000 entries also drops keys for recent
          // bars, so a bar evaluated again afterwards can record the same fire a second time.
          if ( _fluxFiredKeys.Count > 10000 )
            _fluxFiredKeys.Clear( );
        }
      }
    }
  }
}

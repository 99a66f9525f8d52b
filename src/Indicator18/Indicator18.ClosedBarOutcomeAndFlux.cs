using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;

namespace Indicator18 {
  public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost {

    internal static void ApplyClosedBarStrengthAssessment( global::App.Planning.PlanState rt, ref global::App.Planning.Document state ) {

      state.hdm.hco =
        ResolveClosedBarSignalStrength(
          rt,
          state.hdm.B,
          state.hdm.c,
          state.hdm.C,
          state.A.hby.C );

      // A bar rated A never keeps a side. The side and both flags are cleared and a note is
      // appended.
      if ( state.hdm.hcp != 0 && state.hdm.hco == global::Model.SignalStrength.A ) {
        state.hdm.hcp = 0;
        state.hdq.a = false;
        state.hdq.A = false;
        state.hdl += Resources.TextResources.qQ( );
      }
    }

    internal static global::Model.SignalStrength ResolveClosedBarSignalStrength(
      global::App.Planning.PlanState rt,
      double bestScore,
      double bandStrongThreshold,
      double bandActiveThreshold,
      double totalDeltaPercent ) {

      // The strong test runs first, so an absolute delta percent at or above rt.B gives B even
      // when the score is low. With strong 0.8, active 0.5 and rt.B 30, a score of 0.2 with delta
      // -35 gives B, and a score of 0.6 with delta 10 gives a.
      return
        bestScore >= bandStrongThreshold ||
        Math.Abs( totalDeltaPercent ) >= rt.B
          ? global::Model.SignalStrength.B
          : bestScore >= bandActiveThreshold
            ? global::Model.SignalStrength.a
            : global::Model.SignalStrength.A;
    }

    internal static void ApplyClosedBarTransitionGateOutcome(
      ref global::App.Planning.Document state ) {

      // gka neutralises the bar and returns, so the demotion and promotion below never apply to
      // it.
      if ( state.hdo.hcy.gka ) {
        state.hdm.hcp = 0;
        state.hdm.hco = global::Model.SignalStrength.A;
        state.hdq.a = false;
        state.hdq.A = false;
        state.hdl += Resources.TextResources.qq( ) + state.hdo.hcy.A + Resources.TextResources.eI( );
        return;
      }

      // If both hcy.a and hcy.B are set, a B signal is demoted here and then promoted back by the
      // next block, so it ends as B.
      if ( state.hdo.hcy.a && state.hdm.hco == global::Model.SignalStrength.B ) {
        state.hdm.hco = global::Model.SignalStrength.a;
        state.hdq.a = false;
        state.hdl += Resources.TextResources.qR( ) + state.hdo.hcy.A + Resources.TextResources.eI( );
      }

      if ( state.hdo.hcy.B && state.hdm.hco == global::Model.SignalStrength.a ) {
        state.hdm.hco = global::Model.SignalStrength.B;
        // Promotion re-arms hdq.a only for a bar that still has a side and is outside a failure
        // regime.
        if ( state.hdm.hcp != 0 && !IsFailureRegime( state.hdm.hcn ) )
          state.hdq.a = true;
        state.hdl += Resources.TextResources.qr( ) + state.hdo.hcy.A + Resources.TextResources.eI( );
      }
    }

    internal static void ApplyClosedBarMtfStructuralOutcome(
      global::App.Planning.PlanState rt,
      global::App.Planning.MtfDecision mtf,
      ref global::App.Planning.Document state ) {

      // The pass runs only when both mtf.A and mtf.a hold and the bar still has a side and a
      // strength other than A.
      if ( !mtf.A || !mtf.a || state.hdm.hcp == 0 ||
        state.hdm.hco == global::Model.SignalStrength.A )
        return;

      int signalSide = state.hdm.hcp;
      int mtfDirection = ResolveMtfFrameDirection( mtf.gmg );
      int higherTimeframeDirection = ResolveMtfFrameDirection( mtf.gmj );
      int optionalContextDirection = ResolveMtfFrameDirection( mtf.gmk );
      double mtfConfidence = ResolveMtfFrameConfidence( mtf.gmg );
      double higherTimeframeConfidence = ResolveMtfFrameConfidence( mtf.gmj );
      double optionalContextConfidence = ResolveMtfFrameConfidence( mtf.gmk );
      double higherTimeframeConsensusConfidenceFloor =
        ResolveMtfHigherTimeframeConsensusFloor( rt );
      bool higherTimeframeSessionSeedAllowed =
        string.Equals( mtf.gmj.glj, Resources.TextResources.iT( ), StringComparison.Ordinal ) ||
        string.Equals( mtf.gmj.glj, Resources.TextResources.@is( ), StringComparison.Ordinal );
      // The higher-timeframe confidence floor is the larger of 0.35 and 82% of the consensus
      // floor. A floor of 0.6 needs 0.492, while a floor of 0.4 gives 0.328, which is raised to
      // 0.35.
      bool higherTimeframeAlignmentSupport =
        rt.gxx &&
        mtfDirection == signalSide &&
        higherTimeframeDirection == signalSide &&
        mtfConfidence >= higherTimeframeConsensusConfidenceFloor &&
        higherTimeframeConfidence >= Math.Max(
          0.35,
          higherTimeframeConsensusConfidenceFloor * 0.82 );
      // The && terms bind before ||, so rt.gxx gates only the consensus half. The second half
      // fires on its own when the mtf frame opposes the signal with confidence of at least 0.7 and
      // either other frame also opposes.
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
      bool refinementConflict =
        !higherTimeframeAlignmentSupport &&
        optionalContextDirection == -signalSide &&
        optionalContextConfidence >= 0.8 &&
        higherTimeframeDirection != signalSide &&
        mtfDirection != signalSide;
      // All three frames must be on the signal side with a combined confidence of at least 1.6,
      // for example 0.6 + 0.5 + 0.5.
      bool hasFullStackAlignment =
        mtfDirection == signalSide &&
        higherTimeframeDirection == signalSide &&
        optionalContextDirection == signalSide &&
        ( mtfConfidence + higherTimeframeConfidence +
          optionalContextConfidence ) >= 1.6;
      bool hasRefinementAlignment =
        mtfDirection == signalSide &&
        higherTimeframeDirection == signalSide &&
        higherTimeframeSessionSeedAllowed &&
        optionalContextDirection != -signalSide &&
        mtfConfidence >= 0.55;
      bool shouldNeutralizeOptionalContext =
        higherTimeframeAlignmentSupport &&
        optionalContextDirection == -signalSide &&
        optionalContextConfidence >= 0.55;
      bool shouldApplyHardContextFilter =
        state.A.hce.A &&
        Indicator18.CompositeLvnScorer.IsDirectionalFlip(
          state.A.hce,
          signalSide );

      // This is reached only when higher-timeframe support holds, so the opposing optional frame
      // is dropped. Full-stack alignment was already false here and stays false, while refinement
      // alignment is recomputed without the optional-frame condition.
      if ( shouldNeutralizeOptionalContext ) {
        state.hdl += Resources.TextResources.qS( );
        optionalContextDirection = 0;
        optionalContextConfidence = 0d;
        refinementConflict = false;
        hasRefinementAlignment =
          mtfDirection == signalSide &&
          higherTimeframeDirection == signalSide &&
          higherTimeframeSessionSeedAllowed &&
          mtfConfidence >= 0.55;
      }

      // A conflicting B signal is only demoted to a. A conflicting a signal falls through to the
      // next block and is cleared entirely. The returns stop later blocks from promoting either
      // again.
      if ( higherTimeframeConflict &&
        state.hdm.hco == global::Model.SignalStrength.B ) {
        state.hdo.Mtf.b = true;
        state.hdm.hco = global::Model.SignalStrength.a;
        state.hdq.a = false;
        state.hdl += Resources.TextResources.qs( );
        return;
      }

      // Side, strength, all four flags and both labels are cleared, so nothing of the signal
      // reaches the snapshot.
      if ( higherTimeframeConflict ||
        ( refinementConflict &&
          state.hdm.hco == global::Model.SignalStrength.a ) ) {
        state.hdo.Mtf.gmo = true;
        state.hdm.hcp = 0;
        state.hdm.hco = global::Model.SignalStrength.A;
        state.hdq.a = false;
        state.hdq.A = false;
        state.hdq.B = false;
        state.hdq.b = false;
        state.hdq.hdg = string.Empty;
        state.hdq.hdh = string.Empty;
        state.hdl += Resources.TextResources.qT( );
        return;
      }

      // Refinement alignment without full-stack agreement caps a B signal at a, while the
      // session's hce.A is set and no directional flip applies.
      if ( hasRefinementAlignment &&
        !hasFullStackAlignment &&
        state.A.hce.A &&
        !shouldApplyHardContextFilter &&
        state.hdm.hco == global::Model.SignalStrength.B ) {
        state.hdo.Mtf.b = true;
        state.hdm.hco = global::Model.SignalStrength.a;
        state.hdq.a = false;
        state.hdl += Resources.TextResources.qt( );
        return;
      }

      if ( ( hasFullStackAlignment || hasRefinementAlignment ) &&
        state.hdm.hco == global::Model.SignalStrength.a ) {
        // The same refinement-only case that caps B above leaves an a signal as it is and only
        // adds a note. Any other alignment promotes it to B.
        if ( hasRefinementAlignment &&
          !hasFullStackAlignment &&
          state.A.hce.A &&
          !shouldApplyHardContextFilter ) {
          state.hdl += Resources.TextResources.qU( );
        } else {
          state.hdo.Mtf.C = true;
          state.hdm.hco = global::Model.SignalStrength.B;
          if ( state.hdm.hcp != 0 && !IsFailureRegime( state.hdm.hcn ) )
            state.hdq.a = true;
          state.hdl += Resources.TextResources.qu( );
        }
      }
    }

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

      if ( state.A.hcd )
        state.hdl += Resources.TextResources.qV( );
    }

    /// <summary>
    /// The two passes require different strengths, a and B, so at most one of them changes a bar.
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

    internal static void ApplyClosedBarWeakSignalSurface(
      global::App.Planning.PlanState rt,
      ref global::App.Planning.Document state ) {

      if ( state.hdm.hcp != 0 &&
        state.hdm.hco == global::Model.SignalStrength.a &&
        ShouldShowWeakOnChart( rt.gwn ) &&
        rt.gwo ) {
        // Both labels get the same weak text. hdq.A is cleared only outside failure regimes, so a
        // failure-regime bar keeps it.
        state.hdq.b = true;
        state.hdq.B = true;
        state.hdq.hdg =
          BuildWeakLabelText(
            state.hdm.hcn,
            state.hdm.hcp,
            state.hdm.hcr,
            state.A.hcd );
        state.hdq.hdh = state.hdq.hdg;
        state.hdq.a = false;
        if ( !IsFailureRegime( state.hdm.hcn ) )
          state.hdq.A = false;
      }
    }

    internal static void ApplyClosedBarStrongFailureLabelSurface(
      ref global::App.Planning.Document state ) {

      if ( state.hdm.hcp != 0 &&
        state.hdm.hco == global::Model.SignalStrength.B &&
        IsFailureRegime( state.hdm.hcn ) ) {

        // Only failure classes B and b get a label, and only B also clears hdq.A.
        if ( state.hdp.hdd == global::Model.FailureClass.B ||
          state.hdp.hdd == global::Model.FailureClass.b ) {
          state.hdq.b = true;
          state.hdq.hdh =
            BuildStrongFailureLabelText(
              state.hdm.hcn,
              state.hdm.hcp,
              state.hdm.hcr,
              state.A.hcd );
          if ( state.hdp.hdd == global::Model.FailureClass.B )
            state.hdq.A = false;
        }
      }
    }

    internal static void SuppressClosedBarSignalForCooldown(
      ref global::App.Planning.Document state ) {

      // The side, every flag and both labels are cleared, but the strength rating is left as it
      // was. hdf is set so the snapshot records the cooldown.
      state.hdp.hdf = true;
      state.hdm.hcp = 0;
      state.hdq.a = false;
      state.hdq.A = false;
      state.hdq.B = false;
      state.hdq.b = false;
      state.hdq.hdh = string.Empty;
      state.hdq.hdg = string.Empty;
      state.hdl += Resources.TextResources.qv( );
    }

    private static global::App.Planning.IndicatorState BuildClosedBarSnapshotCore(
      global::App.Planning.Document state,
      global::App.Planning.PlanState rt ) {

      global::App.Planning.Session session = state.A;
      global::App.Planning.Segment segment = state.hdm;

      // A missing cdp or cdq gives 0, except cdp.B, which gives -1. gqm is always false.
      return
        new global::App.Planning.IndicatorState {
          gok = session.A,
          gol = session.hbs,
          gom = session.hbt,
          a = session.hbu,
          B = session.B,
          b = session.b,
          C = session.C,
          gon = session.hbv,
          goo = session.hbw,
          gop = session.hbx,
          goq = session.hby,
          gor = session.hbz,
          gos = segment.hcr,
          got = session.hca,
          gou = session.hcb,
          gov = session.hcc,
          gow = segment.hcm,
          gox = segment.hcn,
          goy = segment.hco,
          c = segment.hck.A,
          D = segment.hck.a,
          d = segment.hck.B,
          E = segment.hck.b,
          e = segment.hck.C,
          F = segment.hck.c,
          f = segment.hcl,
          G = segment.a,
          g = segment.b,
          H = segment.B,
          h = state.hdo.A.a,
          I = state.hdo.A.B,
          i = state.hdo.A.b,
          J = state.hdo.A.C,
          j = state.hdo.A.c,
          goz = state.hdo.A.gkc,
          K = state.hdo.hcv.a,
          k = state.hdo.hcv.B,
          L = state.hdo.hcv.b,
          l = state.hdo.hcv.C,
          M = state.hdo.hcv.c,
          gpa = state.hdo.hcv.gkd,
          gpb = segment.hcp,
          gpc = state.hdq.hdi,
          gpd = state.hdq.hdj,
          gpe = segment.hcq,
          gqg = state.hdq.a,
          gqh = state.hdq.A,
          gqi = state.hdq.B,
          gqj = state.hdq.b,
          gqk = state.hdq.hdg,
          gql = state.hdq.hdh,
          gqm = false,
          gqn = state.hdl,
          gqo = rt.A,
          gqp = rt.gws,
          gqq = rt.gwn,
          gqr = state.hdp.hde,
          grh = session.hci.giw,
          aY = session.hci.giu,
          ay = session.hci.giv,
          aZ = session.hci.D,
          az = session.hci.d,
          BA = session.hci.E,
          gpf = state.hdo.hcw.cdp != null ? ( int )state.hdo.hcw.cdp.Settings6 : 0,
          gpg = state.hdo.hcw.cdp != null ? state.hdo.hcw.cdp.RunLength : 0,
          gph =
            state.hdo.hcw.cdp != null
              ? ( int )state.hdo.hcw.cdp.WindowSettings
              : 0,
          P = state.hdo.hcw.cdp != null ? state.hdo.hcw.cdp.Threshold : 0d,
          p = state.hdo.hcw.cdp != null ? state.hdo.hcw.cdp.Weight : -1d,
          gpi = state.hdo.hcw.cdq != null ? ( int )state.hdo.hcw.cdq.Profile : 0,
          gpj = state.hdo.hcw.cdq != null ? state.hdo.hcw.cdq.Bars : 0,
          gpk =
            state.hdo.hcw.cdq != null &&
            state.hdo.hcw.cdq.IsConfirmed,
          gpl =
            state.hdo.hcw.cdq != null &&
            state.hdo.hcw.cdq.IsActive,
          Q = state.hdo.hcw.cef,
          q = state.hdo.hcw.ceg,
          R = state.hdo.hcw.B,
          r = state.hdo.hcw.b,
          S = state.hdo.hcw.C,
          s = state.hdo.hcw.c,
          T = state.hdo.hcw.D,
          t = state.hdo.hcw.d,
          gpm = state.hdo.hcw.ceh,
          U = state.hdo.hcw.E,
          gpn = state.hdo.hcw.cei,
          u = state.hdo.hcw.e,
          V = state.hdo.hcw.F,
          v = state.hdo.hcw.f,
          W = state.hdo.hcw.cej,
          w = state.hdo.hcw.g,
          X = state.hdo.hcw.H,
          x = state.hdo.hcw.h,
          Y = state.hdo.hcw.I,
          gpo = state.hdo.hcw.cek,
          y = state.hdo.hcw.i,
          gpp = state.hdo.hcw.cel,
          Z = state.hdo.hcw.J,
          z = state.hdo.hcw.j,
          gpq = state.hdo.hcw.cem,
          aA = state.hdo.hcw.K,
          gpr = state.hdo.hcw.cen,
          gps = state.hdo.hcw.ceo,
          gpt = state.hdo.hcw.cep,
          gpu = state.hdo.hcw.ceq,
          aa = state.hdo.hcw.k,
          aB = state.hdo.hcw.L,
          ab = state.hdo.hcx.a,
          aC = state.hdo.hcx.B,
          ac = state.hdo.hcx.b,
          aD = state.hdo.hcx.C,
          ad = state.hdo.hcx.c,
          aE = state.hdo.hcx.D,
          ae = state.hdo.hcx.d,
          aF = state.hdo.hcx.E,
          af = state.hdo.hcx.F,
          aG = state.hdo.hcx.e,
          ag = state.hdo.hcx.g,
          aH = state.hdo.hcx.G,
          gpv = state.hdo.hcw.cdz.isPhaseTransition,
          ah = state.hdo.hcw.cdr.Width,
          aI = state.hdo.hcw.cdy.Value,
          gpw = state.hdo.hcw.cdv.Source.Genotype.ToString( ),
          gpx = state.hdo.hcw.cdv.Entry.Kind.ToString( ),
          gpy = state.hdo.hcw.cea.Mode.ToString( ),
          ai = state.hdo.hcw.cea.SizeMultiplier,
          aJ = state.hdo.hcw.cea.tScore,
          aM = state.hdo.hcw.cea.cScore,
          aj = state.hdo.hcw.ceb.TargetPrice,
          aK = state.hdo.hcw.ceb.SecondTargetPrice,
          ak = state.hdo.hcw.ceb.StopPrice,
          aL = state.hdo.hcw.ceb.StopTicks,
          al = state.hdo.hcw.ceb.TargetTicks,
          am = state.hdo.hcw.l,
          aN = state.hdo.hcw.M,
          an = state.hdo.hcw.m,
          aO = state.hdo.hcw.n,
          ao = state.hdo.hcx.h,
          aP = state.hdo.hcx.I,
          ap = state.hdo.hcx.i,
          aQ = state.hdo.hcx.J,
          aq = state.hdo.hcx.j
        };
    }

    /// <summary>
    /// Only run settings are copied here. Bar state is not read, so the snapshot must already
    /// exist.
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

    private static void ApplyClosedBarSnapshotRecentMemoryMetadata(
      global::App.Planning.IndicatorState snapshot,
      global::App.Planning.Document state,
      global::App.Planning.PlanState rt,
      bool isLivePreview ) {

      snapshot.gri = state.hdm.A;
      snapshot.grj = state.hdn.hct.A;
      snapshot.grk = state.hdn.hct.gjs;
      snapshot.Bf = state.hdn.hct.gjr;
      snapshot.BG = state.hdn.hct.a;
      snapshot.grl = state.hdn.hct.gjx;
      snapshot.grm = state.hdn.hct.gju.gjm;
      snapshot.Bg = state.hdn.hct.gjt;
      snapshot.grn = state.hdn.hct.gju.gjn;
      snapshot.gro = state.hdn.hct.gjv.gjo;
      snapshot.grp = state.hdn.hct.gjw.gjq;
      snapshot.grq = state.hdn.hcu.A;
      snapshot.BH = state.hdn.hcu.gjy;
      snapshot.grr = state.hdn.hcu.a;
      snapshot.grs = state.hdo.hcy.A;
      snapshot.Bh = state.hdo.hcy.gjz;
      snapshot.grt = state.hdo.hcy.gkb;
      snapshot.gru = state.hdo.hcy.gka;
      snapshot.grv = state.hdo.hcy.a;
      snapshot.grw = state.hdo.hcy.B;
      snapshot.grx = state.hdp.hdf;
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
      // gsr and gss are always opposite, and gst picks one of two texts by the same flag.
      snapshot.gsr = isLivePreview;
      snapshot.gss = !isLivePreview;
      snapshot.gst = isLivePreview ? Resources.TextResources.qw( ) : Resources.TextResources.qW( );

      // A stored tag wins when it is not blank. Otherwise the tag is derived from the frames, and
      // the two tags below follow the same rule.
      string mtfContextStateTag =
        !string.IsNullOrWhiteSpace( state.hdo.hcz.gmy )
          ? state.hdo.hcz.gmy
          : ResolveMtfContextStateTag( state.hdo.hcz.gmg );
      string mtfTransitionStateTag =
        !string.IsNullOrWhiteSpace( state.hdo.hcz.gmz )
          ? state.hdo.hcz.gmz
          : ResolveMtfTransitionStateTag(
              state.hdo.hcz.gmg,
              state.hdo.hcz.gmj );
      string mtfExecutionStateTag =
        !string.IsNullOrWhiteSpace( state.hdo.hcz.gna )
          ? state.hdo.hcz.gna
          : ResolveMtfExecutionStateTag(
              state.hdo.hcz.gmg,
              state.hdo.hcz.gmj,
              state.hdo.hcz.gmk );

      snapshot.gsu = state.hdo.hcz.gmg.gln;
      snapshot.gsv = state.hdo.hcz.gmj.gln;
      snapshot.gsw = state.hdo.hcz.gmk.gln;
      snapshot.gsx = mtfContextStateTag;
      snapshot.gsy = mtfTransitionStateTag;
      snapshot.gsz = mtfExecutionStateTag;
      snapshot.gta = state.hdo.hcz.gmx;
      snapshot.gtb = state.hdo.hcz.gmw;
      snapshot.gtc = state.hdo.hcz.gmv;
      snapshot.gtd = state.hdo.hcz.gmp;
      snapshot.gte = state.hdo.hcz.gmq;
      snapshot.gtf = state.hdo.hcz.gmr;
      snapshot.gtg = state.hdo.hcz.gms;
      snapshot.gth = state.hdo.hcz.gmt;
      snapshot.gti = state.hdo.hcz.c;
      snapshot.gtj = state.hdo.hcz.D;
      snapshot.gtk = state.hdo.hcz.gmu;
      snapshot.Bj = state.hdo.hcz.gml;
      snapshot.BK = state.hdo.hcz.gmm;
      snapshot.Bk = state.hdo.hcz.gmn;
      snapshot.gtr = state.hdo.hcz.gmo;
      snapshot.gts = state.hdo.hcz.b;
      snapshot.gtt = state.hdo.hcz.C;
      snapshot.gtu = state.hdo.hcz.gmh.gmf;
      snapshot.gtv = state.hdo.hcz.gmi.gmf;
      snapshot.gtw = state.hdo.hcz.B.gmf;
      snapshot.gtx = state.hdo.hcz.gmh.glr;
      snapshot.gty = state.hdo.hcz.gmi.glr;
      snapshot.gtz = state.hdo.hcz.B.glr;
      snapshot.BL = state.hdo.hcz.gmh.gls;
      snapshot.Bl = state.hdo.hcz.gmi.gls;
      snapshot.BM = state.hdo.hcz.B.gls;
      snapshot.Bm = state.hdo.hcz.gmi.glw;
      // c is taken from frame B when B.glo is set, and from gmi otherwise.
      snapshot.BN =
        state.hdo.hcz.B.glo
          ? state.hdo.hcz.B.c
          : state.hdo.hcz.gmi.c;
      snapshot.gua = state.hdo.hcz.B.gmb || state.hdo.hcz.gmi.gmb;
      snapshot.gub =
        state.hdo.hcz.B.glo && state.hdo.hcz.B.b;
      snapshot.guc = state.hdo.hcz.B.gmc || state.hdo.hcz.gmi.gmc;
      snapshot.gud = state.hdo.hcz.B.gmd;
      snapshot.gue =
        Math.Max(
          state.hdo.hcz.B.gme,
          state.hdo.hcz.gmi.gme );
    }

    internal static global::Model.MarketRegime ResolveNextCommittedDirectionalRegime(
      global::Model.MarketRegime previousDirectionalRegime,
      global::Model.MarketRegime currentRegime,
      bool suppressSignal ) {

      // The committed regime moves only to a directional regime on an unsuppressed bar. Otherwise
      // the previous one is carried forward.
      return
        !suppressSignal && IsDirectionalRegime( currentRegime )
          ? currentRegime
          : previousDirectionalRegime;
    }

    internal static FluxDirection FluxCombine( FluxDirection first, FluxDirection second ) {

      // Standard absorbs everything and Custom acts as identity. Custom with Compact gives
      // Compact, and Compact with Detailed gives Standard.
      if ( first == FluxDirection.Standard || second == FluxDirection.Standard )
        return FluxDirection.Standard;
      if ( first == FluxDirection.Custom )
        return second;
      if ( second == FluxDirection.Custom )
        return first;
      return first == second ? first : FluxDirection.Standard;
    }

    public static int FluxFireCount {
      get {
        // The count is read under _fluxLock because evaluation appends to and trims the list under
        // the same lock.
        lock ( _fluxLock ) {
          return _fluxFires.Count;
        }
      }
    }

    private List<FluxJsonPattern> BuildFluxPresets( ) {

      var presets = new List<FluxJsonPattern>( );
      // Strength is floored at 1, so a zero or negative setting still demands some volume.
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

      // JSON patterns follow the built-in presets. Names feed the fire key, so two patterns
      // sharing a name fire at most once between them per bar.
      presets.AddRange( GetFluxJsonPatterns( ) );
      return presets;
    }

    private int ComputeFluxBarImbalance( HistoryItemBar closedBar ) {

      try {
        VolumeAnalysisData analysis = closedBar?.VolumeAnalysisData;
        if ( analysis?.PriceLevels == null || analysis.PriceLevels.Count == 0 )
          return 0;

        // The settings are clamped so the ratio is never below 1.5 and a stack is never shorter
        // than two levels. Any exception below returns 0, the same as no imbalance.
        double imbalanceRatio = Math.Max( 1.5, FootprintImbalanceRatio );
        int stackedThreshold = Math.Max( 2, FootprintStackedThreshold );
        var levelSides = new List<KeyValuePair<double, int>>( );

        foreach ( KeyValuePair<double, VolumeAnalysisItem> level in analysis.PriceLevels ) {
          VolumeAnalysisItem item = level.Value;
          int side = 0;
          if ( item != null ) {
            double buyVolume = item.BuyVolume;
            double sellVolume = item.SellVolume;
            // A level with no volume on the other side stays neutral instead of dividing by zero,
            // so a one-sided level never counts toward a stack.
            if ( sellVolume > 0d && buyVolume / sellVolume >= imbalanceRatio )
              side = 1;
            else if ( buyVolume > 0d && sellVolume / buyVolume >= imbalanceRatio )
              side = -1;
          }
          levelSides.Add( new KeyValuePair<double, int>( level.Key, side ) );
        }

        // Stacks are runs of adjacent prices, so levels are ordered by price before counting
        // rather than relying on enumeration order.
        levelSides.Sort( ( x, y ) => x.Key.CompareTo( y.Key ) );

        int runLength = 0;
        int runSide = 0;
        int buyStacked = 0;
        int sellStacked = 0;

        foreach ( KeyValuePair<double, int> levelSide in levelSides ) {
          int side = levelSide.Value;
          if ( side != 0 && side == runSide ) {
            runLength++;
          } else {
            if ( runLength >= stackedThreshold ) {
              // A run reaches the threshold only with a nonzero side, because a neutral level
              // resets the length to 0 and the threshold is at least 2. That means this else
              // branch always counts sell levels.
              if ( runSide > 0 ) buyStacked += runLength;
              else sellStacked += runLength;
            }
            runLength = side == 0 ? 0 : 1;
            runSide = side;
          }
        }

        // The last run has no following level to close it, so it is flushed here. For sorted sides
        // 1,1,1,0,-1,-1 and threshold 2, buy is 3 and sell is 2, which returns 1.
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

    private FluxContext BuildFluxContext( HistoryItemBar closedBar ) {

      if ( closedBar == null )
        return null;

      // Tick size falls back to 0.01 when the symbol or its tick size is unavailable. Each read
      // below is guarded, so a failure leaves its default of 0.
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

      lock ( _stackedImbalanceLock ) {
        int taken = 0;
        // At most DomSvaDiskCap of the newest events are taken, and only those with no label or
        // this symbol's name. They are kept oldest first.
        for ( int i = _stackedImbalanceEvents.Count - 1; i >= 0 && taken < DomSvaDiskCap; i-- ) {
          global::App.Planning.SignalInfo signal = _stackedImbalanceEvents[i];
          if ( string.IsNullOrEmpty( signal.Label ) || signal.Label == Symbol?.Name ) {
            context.Candles.Insert( 0, signal );
            taken++;
          }
        }
      }

      context.Extras = _fluxWallsSnap ?? Array.Empty<FluxWallSnapshot>( );

      // Events older than 1800 s (30 minutes) are left out. Each loop walks back from the newest
      // entry and stops at the first older one, which relies on the lists being in time order.
      // Inserting at 0 keeps the copied items oldest first.
      DateTime cutoff = DateTime.UtcNow.AddSeconds( -1800d );
      string symbolName = Symbol?.Name;

      lock ( _powerTradeLock ) {
        for ( int i = _powerTradeEvents.Count - 1; i >= 0; i-- ) {
          if ( _powerTradeEvents[i].Time < cutoff )
            break;
          // Power trades must match the symbol name exactly. Liquidity runs and aggression buckets
          // below are not filtered by symbol.
          if ( _powerTradeEvents[i].Label == symbolName )
            context.SwingPoints.Insert( 0, _powerTradeEvents[i] );
        }
      }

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

    internal void EvaluateFluxPatterns( ) {

      if ( !IsModuleActive( FluxEngineEnabled, global::Trading.ComponentRegistry.ComponentRule.Level9 ) )
        return;
      if ( HistoricalData == null || HistoricalData.Count < 3 )
        return;

      HistoryItemBar closedBar;
      try {
        // Index 1 from the end is taken as the last closed bar, since index 0 is still forming.
        // Fewer than three bars skips evaluation.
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

        // Only Compact and Detailed results count as hits.
        if ( result.Kind != FluxDirection.Compact && result.Kind != FluxDirection.Detailed )
          continue;

        // The key pairs the bar timestamp with the pattern name, so re-evaluating the same bar
        // logs each pattern once.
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
          // The oldest fires are dropped first, so at most ServerBufMaxTicks remain.
          if ( _fluxFires.Count > ServerBufMaxTicks )
            _fluxFires.RemoveRange( 0, _fluxFires.Count - ServerBufMaxTicks );
          // Keys are cleared all at once past 10000, so duplicates are suppressed only since the
          // last clear.
          if ( _fluxFiredKeys.Count > 10000 )
            _fluxFiredKeys.Clear( );
        }
      }
    }
  }
}

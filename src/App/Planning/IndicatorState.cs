/*
 * Maps the snapshot's numbered storage slots onto the names the pipeline stages use, so one stage
 * can write a value under one name and another stage can read it under a different name. Each
 * property here is a bare get/set pass-through with no checks, conversion or defaulting. The value
 * goes straight into its slot of matching type: ValueN doubles, CountN ints, FlagN bools, TextN
 * strings, BucketN, BandN, BiasN, RegimeN, Time, Phase, SurfaceMode or LiveBarMode. Many slots
 * carry several names, and the Dom* names reach their storage through other members, so a write
 * under one name changes every alias of that slot. The plain fields near the end keep their own
 * storage and share nothing with the slots.
 */
namespace App.Planning
{
    using System;
    using Model;

    /// <summary>
    /// The snapshot fields under the names the pipeline writes (the closed-bar builder and the
    /// metadata steps) and reads, each kept in the declared field at its place in the layout.
    /// </summary>
    internal sealed partial class IndicatorState
    {
        /// <summary>
        /// Open shares Value1 with Value01, so both names read whatever was last written to either.
        /// </summary>
        public double Open { get => Value1; set => Value1 = value; }
        /// <summary>
        /// Volume and Value03 both sit on Value3. Further down, the single-letter names c, D, d, E,
        /// e and F likewise share Value4 through Value9 with Value04 through Value09.
        /// </summary>
        public double Volume { get => Value3; set => Value3 = value; }
        /// <summary>
        /// Bucket1 to Bucket4 are reached only through gon, goo, gop and goq. No other name in this
        /// class points at those four slots.
        /// </summary>
        public VolumeBucket gon { get => Bucket1; set => Bucket1 = value; }
        public VolumeBucket goo { get => Bucket2; set => Bucket2 = value; }
        public VolumeBucket gop { get => Bucket3; set => Bucket3 = value; }
        public VolumeBucket goq { get => Bucket4; set => Bucket4 = value; }
        /// <summary>
        /// gor and Kind01 both map Band1, while gos, Kind02 and Band all map Band2. Setting Band
        /// therefore also changes what gos and Kind02 return.
        /// </summary>
        public SignalBand gor { get => Band1; set => Band1 = value; }
        public SignalBand gos { get => Band2; set => Band2 = value; }
        /// <summary>
        /// got, gou, gov and gow share Bias1 to Bias4 with Kind03 to Kind06, one pair of names per
        /// slot.
        /// </summary>
        public SignalBias got { get => Bias1; set => Bias1 = value; }
        public SignalBias gou { get => Bias2; set => Bias2 = value; }
        public SignalBias gov { get => Bias3; set => Bias3 = value; }
        public SignalBias gow { get => Bias4; set => Bias4 = value; }
        /// <summary>
        /// RegimeState and Regime both read and write Regime1, and gri uses Regime2.
        /// ClosedRegimeState, DraftRegime and HigherRegime are separate fields, so assigning a
        /// regime under any slot name leaves those three unchanged.
        /// </summary>
        public MarketRegime RegimeState { get => Regime1; set => Regime1 = value; }
        public double c { get => Value4; set => Value4 = value; }
        public double D { get => Value5; set => Value5 = value; }
        public double d { get => Value6; set => Value6 = value; }
        public double E { get => Value7; set => Value7 = value; }
        public double e { get => Value8; set => Value8 = value; }
        public double F { get => Value9; set => Value9 = value; }
        public double f { get => Value10; set => Value10 = value; }
        public double G { get => Value11; set => Value11 = value; }
        public double g { get => Value12; set => Value12 = value; }
        public double H { get => Value13; set => Value13 = value; }
        public double h { get => Value14; set => Value14 = value; }
        public double I { get => Value15; set => Value15 = value; }
        public double i { get => Value16; set => Value16 = value; }
        public double J { get => Value17; set => Value17 = value; }
        public double j { get => Value18; set => Value18 = value; }
        /// <summary>
        /// goz, gpa and gpd share Text1, Text2 and Text3 with Label01, Label02 and Label03.
        /// </summary>
        public string goz { get => Text1; set => Text1 = value; }
        public double K { get => Value19; set => Value19 = value; }
        public double k { get => Value20; set => Value20 = value; }
        public double L { get => Value21; set => Value21 = value; }
        public double l { get => Value22; set => Value22 = value; }
        public double M { get => Value23; set => Value23 = value; }
        public string gpa { get => Text2; set => Text2 = value; }
        /// <summary>
        /// gpb and SignalDirection both use Count1, so a value written through either one is the
        /// value the other returns.
        /// </summary>
        public int gpb { get => Count1; set => Count1 = value; }
        public double gpc { get => Value24; set => Value24 = value; }
        public string gpd { get => Text3; set => Text3 = value; }
        // The trade prices StoreTradePricesOnSnapshot writes.
        public double EntryPrice { get => Value25; set => Value25 = value; }
        /// <summary>
        /// The four trade prices occupy Value25 to Value28 and have no other names here. ExitPrice
        /// is a separate plain field, not part of this group.
        /// </summary>
        public double StopPrice { get => Value26; set => Value26 = value; }
        public double TargetPrice { get => Value27; set => Value27 = value; }
        public double SecondTargetPrice { get => Value28; set => Value28 = value; }
        /// <summary>
        /// gpe on Count4 has no DOM alias. The gpf to gpj slots here, plus gpk and gpl, are where
        /// the Dom* names below store their values.
        /// </summary>
        public int gpe { get => Count4; set => Count4 = value; }
        public int gpf { get => Count5; set => Count5 = value; }
        /// <summary>
        /// gpg and gph (Value29, Value30) are what DomMetric1 and DomMetric2 read and write.
        /// </summary>
        public double gpg { get => Value29; set => Value29 = value; }
        public double gph { get => Value30; set => Value30 = value; }
        public int gpi { get => Count6; set => Count6 = value; }
        public int gpj { get => Count7; set => Count7 = value; }
        /// <summary>
        /// gpk and gpl sit on Flag1 and Flag2, the same slots as Flag01 and Flag02. DomIsBuy and
        /// DomIsSell forward to them, so all three names of each flag return one value.
        /// </summary>
        public bool gpk { get => Flag1; set => Flag1 = value; }
        public bool gpl { get => Flag2; set => Flag2 = value; }
        /// <summary>
        /// Q, q, R and r (Value31 to Value34) are the targets of DomBid, DomAsk, DomLast and
        /// DomMetric5.
        /// </summary>
        public double Q { get => Value31; set => Value31 = value; }
        public double q { get => Value32; set => Value32 = value; }
        public double R { get => Value33; set => Value33 = value; }
        public double r { get => Value34; set => Value34 = value; }
        // The DOM replay record's names for the fields a DOM recording row holds (RecordDomSnapshot order).
        public int DomTick { get => gpf; set => gpf = value; }
        /// <summary>
        /// Each Dom* name adds one hop: DomMetric1 goes through gpg to Value29. For example,
        /// DomTick = 7 sets gpf, which stores 7 in Count5, and gpf then returns 7.
        /// </summary>
        public double DomMetric1 { get => gpg; set => gpg = value; }
        public double DomMetric2 { get => gph; set => gph = value; }
        /// <summary>
        /// DomPrice and DomVolume forward to the plain fields P and p rather than to a numbered
        /// slot. They are the only DOM values not held in a ValueN, CountN or FlagN slot.
        /// </summary>
        public double DomPrice { get => P; set => P = value; }
        public double DomVolume { get => p; set => p = value; }
        public int DomMetric3 { get => gpi; set => gpi = value; }
        public int DomMetric4 { get => gpj; set => gpj = value; }
        /// <summary>
        /// DomIsBuy ends in Flag1, so setting it to true also makes Flag01 and gpk return true.
        /// DomIsSell does the same to Flag02 and gpl through Flag2.
        /// </summary>
        public bool DomIsBuy { get => gpk; set => gpk = value; }
        public bool DomIsSell { get => gpl; set => gpl = value; }
        public double DomBid { get => Q; set => Q = value; }
        public double DomAsk { get => q; set => q = value; }
        public double DomLast { get => R; set => R = value; }
        public double DomMetric5 { get => r; set => r = value; }
        /// <summary>
        /// S through Y, each with its lower-case partner, run in declaration order over Value35 to
        /// Value47. The int names mixed in among them (gpm, gpn, gpo) use Count8 to Count10
        /// instead.
        /// </summary>
        public double S { get => Value35; set => Value35 = value; }
        public double s { get => Value36; set => Value36 = value; }
        public double T { get => Value37; set => Value37 = value; }
        public double t { get => Value38; set => Value38 = value; }
        public int gpm { get => Count8; set => Count8 = value; }
        public double U { get => Value39; set => Value39 = value; }
        public int gpn { get => Count9; set => Count9 = value; }
        public double u { get => Value40; set => Value40 = value; }
        public double V { get => Value41; set => Value41 = value; }
        public double v { get => Value42; set => Value42 = value; }
        public double W { get => Value43; set => Value43 = value; }
        public double w { get => Value44; set => Value44 = value; }
        public double X { get => Value45; set => Value45 = value; }
        public double x { get => Value46; set => Value46 = value; }
        public double Y { get => Value47; set => Value47 = value; }
        public int gpo { get => Count10; set => Count10 = value; }
        public double y { get => Value48; set => Value48 = value; }
        public int gpp { get => Count11; set => Count11 = value; }
        public double Z { get => Value49; set => Value49 = value; }
        public double z { get => Value50; set => Value50 = value; }
        public int gpq { get => Count12; set => Count12 = value; }
        public double aA { get => Value51; set => Value51 = value; }
        public int gpr { get => Count13; set => Count13 = value; }
        public int gps { get => Count15; set => Count15 = value; }
        public int gpt { get => Count16; set => Count16 = value; }
        public double aa { get => Value52; set => Value52 = value; }
        public double aB { get => Value53; set => Value53 = value; }
        public double ab { get => Value54; set => Value54 = value; }
        public double aC { get => Value55; set => Value55 = value; }
        public double ac { get => Value56; set => Value56 = value; }
        public double aD { get => Value57; set => Value57 = value; }
        public double ad { get => Value58; set => Value58 = value; }
        public double aE { get => Value59; set => Value59 = value; }
        public double ae { get => Value60; set => Value60 = value; }
        public double aF { get => Value61; set => Value61 = value; }
        public double af { get => Value62; set => Value62 = value; }
        public double aG { get => Value63; set => Value63 = value; }
        public double ag { get => Value64; set => Value64 = value; }
        public double aH { get => Value65; set => Value65 = value; }
        /// <summary>
        /// gpu and gpv are ordinary fields, not slot accessors, so no other name in this class
        /// reads or writes them.
        /// </summary>
        public int gpu;
        public double ah { get => Value66; set => Value66 = value; }
        public bool gpv;
        public string gpw { get => Text4; set => Text4 = value; }
        public string gpx { get => Text5; set => Text5 = value; }
        public string gpy { get => Text6; set => Text6 = value; }
        public double ak { get => Value72; set => Value72 = value; }
        public double aL { get => Value73; set => Value73 = value; }
        public double al { get => Value74; set => Value74 = value; }
        /// <summary>
        /// TradeRole is a double stored in Value75, between al and am, and has no second name here.
        /// </summary>
        public double TradeRole { get => Value75; set => Value75 = value; }
        public double am { get => Value76; set => Value76 = value; }
        public double aN { get => Value77; set => Value77 = value; }
        public double an { get => Value78; set => Value78 = value; }
        public double aO { get => Value79; set => Value79 = value; }
        public double ao { get => Value80; set => Value80 = value; }
        public double aP { get => Value81; set => Value81 = value; }
        public double ap { get => Value82; set => Value82 = value; }
        public double aQ { get => Value83; set => Value83 = value; }
        public double aq { get => Value84; set => Value84 = value; }
        public double aR { get => Value85; set => Value85 = value; }
        /// <summary>
        /// LinkedBarIndex is the only name on Count17. It is separate from the plain int fields
        /// AbsIndex, BarAbsIndex and Index further down.
        /// </summary>
        public int LinkedBarIndex { get => Count17; set => Count17 = value; }
        public string gqd { get => Text9; set => Text9 = value; }
        public bool gqe { get => Flag4; set => Flag4 = value; }
        public bool gqg { get => Flag5; set => Flag5 = value; }
        public bool gqh { get => Flag6; set => Flag6 = value; }
        public bool gqi { get => Flag7; set => Flag7 = value; }
        public bool gqj { get => Flag8; set => Flag8 = value; }
        public string gqk { get => Text11; set => Text11 = value; }
        public string gql { get => Text12; set => Text12 = value; }
        public bool gqm { get => Flag9; set => Flag9 = value; }
        public string gqn { get => Text13; set => Text13 = value; }
        public string gqo { get => Text14; set => Text14 = value; }
        public string gqp { get => Text15; set => Text15 = value; }
        /// <summary>
        /// gqq maps the Phase slot. ProductionRole, also a SignalPhase, is its own field, so the
        /// two hold independent values.
        /// </summary>
        public SignalPhase gqq { get => Phase; set => Phase = value; }
        public string gqr { get => Text16; set => Text16 = value; }
        public string gqs { get => Text17; set => Text17 = value; }
        public bool gqt { get => Flag10; set => Flag10 = value; }
        public double aS { get => Value87; set => Value87 = value; }
        public int gqu { get => Count18; set => Count18 = value; }
        public int gqv { get => Count19; set => Count19 = value; }
        public int gqw { get => Count20; set => Count20 = value; }
        public double @as { get => Value88; set => Value88 = value; }
        public double aT { get => Value89; set => Value89 = value; }
        public double at { get => Value90; set => Value90 = value; }
        public double aU { get => Value91; set => Value91 = value; }
        public double au { get => Value92; set => Value92 = value; }
        public double aV { get => Value93; set => Value93 = value; }
        public double av { get => Value94; set => Value94 = value; }
        public double aW { get => Value95; set => Value95 = value; }
        public int gqx { get => Count21; set => Count21 = value; }
        public int gqy { get => Count22; set => Count22 = value; }
        public int gqz { get => Count23; set => Count23 = value; }
        public int gra { get => Count24; set => Count24 = value; }
        public double aw { get => Value96; set => Value96 = value; }
        public double aX { get => Value97; set => Value97 = value; }
        public double ax { get => Value98; set => Value98 = value; }
        public string grb { get => Text18; set => Text18 = value; }
        public string grc { get => Text19; set => Text19 = value; }
        public string grd { get => Text20; set => Text20 = value; }
        public string gre { get => Text21; set => Text21 = value; }
        public string grf { get => Text22; set => Text22 = value; }
        public bool grg { get => Flag11; set => Flag11 = value; }
        public string grh { get => Text23; set => Text23 = value; }
        public double aY { get => Value99; set => Value99 = value; }
        public double ay { get => Value100; set => Value100 = value; }
        public double aZ { get => Value101; set => Value101 = value; }
        public double az { get => Value102; set => Value102 = value; }
        public double BA { get => Value103; set => Value103 = value; }
        public double Ba { get => Value104; set => Value104 = value; }
        public double BB { get => Value105; set => Value105 = value; }
        public double Bb { get => Value106; set => Value106 = value; }
        public double BC { get => Value107; set => Value107 = value; }
        public double Bc { get => Value108; set => Value108 = value; }
        public double BD { get => Value109; set => Value109 = value; }
        public double Bd { get => Value110; set => Value110 = value; }
        public double BE { get => Value111; set => Value111 = value; }
        public double Be { get => Value112; set => Value112 = value; }
        public double BF { get => Value113; set => Value113 = value; }
        /// <summary>
        /// gri is the second regime slot, Regime2. RegimeState, Regime and gri are the only regime
        /// names backed by slots.
        /// </summary>
        public MarketRegime gri { get => Regime2; set => Regime2 = value; }
        public int grj { get => Count25; set => Count25 = value; }
        public double Bf { get => Value114; set => Value114 = value; }
        public double grk { get => Value115; set => Value115 = value; }
        public string grl { get => Text24; set => Text24 = value; }
        public string grm { get => Text25; set => Text25 = value; }
        public double Bg { get => Value116; set => Value116 = value; }
        public string grn { get => Text26; set => Text26 = value; }
        public string gro { get => Text27; set => Text27 = value; }
        public string grp { get => Text28; set => Text28 = value; }
        public string grq { get => Text29; set => Text29 = value; }
        public double BH { get => Value117; set => Value117 = value; }
        public string grr { get => Text30; set => Text30 = value; }
        public string grs { get => Text31; set => Text31 = value; }
        public double Bh { get => Value118; set => Value118 = value; }
        public string grt { get => Text32; set => Text32 = value; }
        public bool gru { get => Flag12; set => Flag12 = value; }
        public bool grv { get => Flag13; set => Flag13 = value; }
        public bool grw { get => Flag14; set => Flag14 = value; }
        public bool grx { get => Flag15; set => Flag15 = value; }
        public double BI { get => Value119; set => Value119 = value; }
        public double gry { get => Value120; set => Value120 = value; }
        public double grz { get => Value121; set => Value121 = value; }
        public bool gsa { get => Flag16; set => Flag16 = value; }
        public bool gsb { get => Flag17; set => Flag17 = value; }
        public bool gsc { get => Flag18; set => Flag18 = value; }
        public string gsd { get => Text33; set => Text33 = value; }
        /// <summary>
        /// gse and gsg are the only names for the SurfaceMode and LiveBarMode slots, holding an
        /// IndicatorSurfaceMode and a LiveBarHandlingMode.
        /// </summary>
        public IndicatorSurfaceMode gse { get => SurfaceMode; set => SurfaceMode = value; }
        public string gsf { get => Text34; set => Text34 = value; }
        public LiveBarHandlingMode gsg { get => LiveBarMode; set => LiveBarMode = value; }
        public string gsh { get => Text35; set => Text35 = value; }
        public bool gsi { get => Flag19; set => Flag19 = value; }
        public bool gsj { get => Flag20; set => Flag20 = value; }
        public bool gsk { get => Flag21; set => Flag21 = value; }
        public int gsl { get => Count29; set => Count29 = value; }
        public bool gsm { get => Flag22; set => Flag22 = value; }
        public bool gsn { get => Flag23; set => Flag23 = value; }
        public bool gso { get => Flag24; set => Flag24 = value; }
        public bool gsp { get => Flag25; set => Flag25 = value; }
        public bool gsq { get => Flag26; set => Flag26 = value; }
        public bool gsr { get => Flag27; set => Flag27 = value; }
        public bool gss { get => Flag28; set => Flag28 = value; }
        public string gst { get => Text37; set => Text37 = value; }
        public string gsu { get => Text38; set => Text38 = value; }
        public string gsv { get => Text39; set => Text39 = value; }
        public string gsw { get => Text40; set => Text40 = value; }
        public string gsx { get => Text41; set => Text41 = value; }
        public string gsy { get => Text42; set => Text42 = value; }
        public string gsz { get => Text43; set => Text43 = value; }
        public string gta { get => Text44; set => Text44 = value; }
        public string gtb { get => Text45; set => Text45 = value; }
        public int gtc { get => Count30; set => Count30 = value; }
        public int gtd { get => Count31; set => Count31 = value; }
        public int gte { get => Count32; set => Count32 = value; }
        public int gtf { get => Count33; set => Count33 = value; }
        public int gtg { get => Count34; set => Count34 = value; }
        public int gth { get => Count35; set => Count35 = value; }
        public int gti { get => Count36; set => Count36 = value; }
        public bool gtk { get => Flag30; set => Flag30 = value; }
        /// <summary>
        /// P and p are plain doubles declared among the accessors. They receive whatever DomPrice
        /// and DomVolume write.
        /// </summary>
        public double P, p;
        public bool gtr { get => Flag32; set => Flag32 = value; }
        public bool gts { get => Flag33; set => Flag33 = value; }
        public bool gtt { get => Flag34; set => Flag34 = value; }
        public string gtu { get => Text50; set => Text50 = value; }
        public string gtv { get => Text51; set => Text51 = value; }
        public string gtw { get => Text52; set => Text52 = value; }
        public int gtx { get => Count37; set => Count37 = value; }
        public int gty { get => Count38; set => Count38 = value; }
        public int gtz { get => Count39; set => Count39 = value; }
        public double BL { get => Value125; set => Value125 = value; }
        public double Bl { get => Value126; set => Value126 = value; }
        public double BM { get => Value127; set => Value127 = value; }
        public double Bm { get => Value128; set => Value128 = value; }
        public double BN { get => Value129; set => Value129 = value; }
        public bool gua { get => Flag35; set => Flag35 = value; }
        public bool gub { get => Flag36; set => Flag36 = value; }
        public bool guc { get => Flag37; set => Flag37 = value; }
        public int gud { get => Count40; set => Count40 = value; }
        public int gue { get => Count41; set => Count41 = value; }
        public string guf { get => Text53; set => Text53 = value; }
        public string gug { get => Text54; set => Text54 = value; }
        public double Bn { get => Value130; set => Value130 = value; }
        public double BO { get => Value131; set => Value131 = value; }
        public double Bo { get => Value132; set => Value132 = value; }
        public double BP { get => Value133; set => Value133 = value; }
        public string guh { get => Text55; set => Text55 = value; }
        public string gui { get => Text56; set => Text56 = value; }
        public double Bp { get => Value134; set => Value134 = value; }
        public double BQ { get => Value135; set => Value135 = value; }
        public double Bq { get => Value136; set => Value136 = value; }
        public double BR { get => Value137; set => Value137 = value; }
        public double Br { get => Value138; set => Value138 = value; }
        public bool guj { get => Flag38; set => Flag38 = value; }
        public string guk { get => Text57; set => Text57 = value; }
        public double BS { get => Value139; set => Value139 = value; }
        public double Bs { get => Value140; set => Value140 = value; }
        public double BT { get => Value141; set => Value141 = value; }
        public double Bt { get => Value142; set => Value142 = value; }
        public double BU { get => Value143; set => Value143 = value; }
        public double Bu { get => Value144; set => Value144 = value; }
        public bool gul { get => Flag39; set => Flag39 = value; }
        public double BV { get => Value145; set => Value145 = value; }
        public double Bv { get => Value146; set => Value146 = value; }
        public bool gum { get => Flag40; set => Flag40 = value; }
        public double BW { get => Value147; set => Value147 = value; }
        public int gun { get => Count43; set => Count43 = value; }
        public int guo { get => Count44; set => Count44 = value; }
        public double Bw { get => Value148; set => Value148 = value; }
        public double BX { get => Value149; set => Value149 = value; }
        public double Bx { get => Value150; set => Value150 = value; }
        public double BY { get => Value151; set => Value151 = value; }
        public int gup { get => Count45; set => Count45 = value; }
        public int gux { get => Count52; set => Count52 = value; }
        public bool guy { get => Flag41; set => Flag41 = value; }
        public bool guz { get => Flag42; set => Flag42 = value; }
        public bool gva { get => Flag43; set => Flag43 = value; }
        public int gvb { get => Count54; set => Count54 = value; }
        public int gvc { get => Count55; set => Count55 = value; }
        public int gvd { get => Count56; set => Count56 = value; }
        public int gve { get => Count57; set => Count57 = value; }
        public int gvf { get => Count58; set => Count58 = value; }
        public double gvg { get => Value153; set => Value153 = value; }
        /// <summary>
        /// gvh to gvn are seven int names over Count59 to Count65, in the same order as declared.
        /// </summary>
        public int gvh { get => Count59; set => Count59 = value; }
        public int gvi { get => Count60; set => Count60 = value; }
        public int gvj { get => Count61; set => Count61 = value; }
        public int gvk { get => Count62; set => Count62 = value; }
        public int gvl { get => Count63; set => Count63 = value; }
        public int gvm { get => Count64; set => Count64 = value; }
        public int gvn { get => Count65; set => Count65 = value; }
        public string gvo { get => Text58; set => Text58 = value; }
        public string gvp { get => Text59; set => Text59 = value; }
        public string gvq { get => Text60; set => Text60 = value; }
        public double Bz { get => Value154; set => Value154 = value; }
        public double bA { get => Value155; set => Value155 = value; }
        public double ba { get => Value156; set => Value156 = value; }
        public double bB { get => Value157; set => Value157 = value; }
        public string gvr { get => Text61; set => Text61 = value; }
        public string gvs { get => Text62; set => Text62 = value; }
        public string gvt { get => Text63; set => Text63 = value; }
        public string gvu { get => Text64; set => Text64 = value; }
        public string gvv { get => Text65; set => Text65 = value; }
        public string gvw { get => Text66; set => Text66 = value; }
        public string gvx { get => Text67; set => Text67 = value; }
        public int gvy { get => Count66; set => Count66 = value; }
        public int gvz { get => Count67; set => Count67 = value; }
        public int gwa { get => Count68; set => Count68 = value; }
        public int gwb { get => Count69; set => Count69 = value; }
        public bool gwc { get => Flag44; set => Flag44 = value; }
        public bool gwd { get => Flag45; set => Flag45 = value; }
        public string gwe { get => Text68; set => Text68 = value; }
        public int gwf { get => Count70; set => Count70 = value; }
        public double bb { get => Value158; set => Value158 = value; }
        public string gwg { get => Text69; set => Text69 = value; }
        /// <summary>
        /// Close, ClosePrice and Value02 are three names for Value2. For example, after Close =
        /// 4500.25 both ClosePrice and Value02 return 4500.25. PreviousClose is a separate field
        /// and does not follow.
        /// </summary>
        public double Close { get => Value2; set => Value2 = value; }
        public double ClosePrice { get => Value2; set => Value2 = value; }
        /// <summary>
        /// BarTime and Timestamp both map Time. SnapshotTime, UtcTimestamp and evaluationTimeUtc
        /// are separate DateTime fields, so setting BarTime leaves them as they were, which is
        /// DateTime.MinValue on a fresh instance.
        /// </summary>
        public DateTime BarTime { get => Time; set => Time = value; }
        public DateTime Timestamp { get => Time; set => Time = value; }
        public MarketRegime Regime { get => Regime1; set => Regime1 = value; }
        /// <summary>
        /// SignalDirection shares Count1 with gpb. It is a plain int, and nothing here limits its
        /// range or sign.
        /// </summary>
        public int SignalDirection { get => Count1; set => Count1 = value; }
        public SignalBand Band { get => Band2; set => Band2 = value; }
        /// <summary>
        /// Kind01 to Kind06 cover the two band slots and then the four bias slots in order: Band1,
        /// Band2, then Bias1 to Bias4.
        /// </summary>
        public SignalBand Kind01 { get => Band1; set => Band1 = value; }
        public SignalBand Kind02 { get => Band2; set => Band2 = value; }
        public SignalBias Kind03 { get => Bias1; set => Bias1 = value; }
        public SignalBias Kind04 { get => Bias2; set => Bias2 = value; }
        public SignalBias Kind05 { get => Bias3; set => Bias3 = value; }
        public SignalBias Kind06 { get => Bias4; set => Bias4 = value; }
        /// <summary>
        /// Value01 to Value09 map Value1 to Value9, and each of them also has an earlier name:
        /// Open, Close and ClosePrice, Volume, then c through F.
        /// </summary>
        public double Value01 { get => Value1; set => Value1 = value; }
        /// <summary>
        /// Flag01 to Flag09 map Flag1 to Flag9. All but Flag03 also have an earlier name (gpk, gpl,
        /// gqe, gqg, gqh, gqi, gqj, gqm), so Flag03 is the only accessor for Flag3.
        /// </summary>
        public bool Flag01 { get => Flag1; set => Flag1 = value; }
        public double Value02 { get => Value2; set => Value2 = value; }
        public bool Flag02 { get => Flag2; set => Flag2 = value; }
        public double Value03 { get => Value3; set => Value3 = value; }
        public bool Flag03 { get => Flag3; set => Flag3 = value; }
        public double Value04 { get => Value4; set => Value4 = value; }
        public bool Flag04 { get => Flag4; set => Flag4 = value; }
        public double Value05 { get => Value5; set => Value5 = value; }
        public bool Flag05 { get => Flag5; set => Flag5 = value; }
        public double Value06 { get => Value6; set => Value6 = value; }
        public bool Flag06 { get => Flag6; set => Flag6 = value; }
        public double Value07 { get => Value7; set => Value7 = value; }
        public bool Flag07 { get => Flag7; set => Flag7 = value; }
        public double Value08 { get => Value8; set => Value8 = value; }
        public bool Flag08 { get => Flag8; set => Flag8 = value; }
        public double Value09 { get => Value9; set => Value9 = value; }
        public bool Flag09 { get => Flag9; set => Flag9 = value; }
        /// <summary>
        /// Label01 to Label13 map Text1 to Text13 in order, and most also have a g-prefixed alias.
        /// Label07, Label08 and Label10 are the only names for Text7, Text8 and Text10.
        /// </summary>
        public string Label01 { get => Text1; set => Text1 = value; }
        public string Label02 { get => Text2; set => Text2 = value; }
        public string Label03 { get => Text3; set => Text3 = value; }
        public string Label04 { get => Text4; set => Text4 = value; }
        public string Label05 { get => Text5; set => Text5 = value; }
        public string Label06 { get => Text6; set => Text6 = value; }
        public string Label07 { get => Text7; set => Text7 = value; }
        public string Label08 { get => Text8; set => Text8 = value; }
        public string Label09 { get => Text9; set => Text9 = value; }
        public string Label10 { get => Text10; set => Text10 = value; }
        public string Label11 { get => Text11; set => Text11 = value; }
        public string Label12 { get => Text12; set => Text12 = value; }
        public string Label13 { get => Text13; set => Text13 = value; }
        /// <summary>
        /// From here on every member is a plain field with its own storage. A new instance starts
        /// each at its type's default value, except EvidenceSource.
        /// </summary>
        public DateTime SnapshotTime, UtcTimestamp;
        /// <summary>
        /// These three regime fields are independent of Regime1 and Regime2, so copying a regime
        /// into them needs an explicit assignment.
        /// </summary>
        public MarketRegime ClosedRegimeState, DraftRegime, HigherRegime;
        /// <summary>
        /// FastFrame, MediumFrame and SlowFrame are Segment fields with no slot behind them.
        /// </summary>
        public Segment FastFrame, MediumFrame, SlowFrame;
        /// <summary>
        /// None of these five bias fields aliases Bias1 to Bias4, so BiasFast does not reflect a
        /// write to Kind03 or got.
        /// </summary>
        public SignalBias BiasFast, BiasMedium, BiasSession, BiasSlow, SgnProfileBias;
        public SignalPhase ProductionRole;
        public SignalStrength Tier;
        /// <summary>
        /// None of these bool fields aliases a FlagN slot. Each one changes only when it is
        /// assigned under its own name.
        /// </summary>
        public bool AlertFired, CompositeDown, CompositeInside, CompositeStorm, CompositeUp, CooldownActive, CorridorDown, CorridorInside;
        public bool CorridorUp, DecisionFired, Dev15mCycleComplete, Dev15mReadyFor2Point8Cross, HasComposite, HasLine;
        public bool HasMicroConfirm, HasPreview, HasSignal, HoldActive, IsAlertable, IsAnchoredHigh, IsAnchoredLow, IsCompact;
        public bool IsConfirmed, IsExecuted, IsFailure, IsFuelBurst, IsLivePreview, IsMtfPublished, IsSpring, IsStrongFailure;
        public bool IsSummary, LvnBearContextAvailable, LvnBullContextAvailable, MtfAligned, MtfHardOppose, MtfSoftRegime, MtfStorm, NeedSignalLine;
        public bool ShowEntry, ShowExit, ShowLabel, ShowStop, ShowTarget, UsesFastPivots, UsesSlowPivots;
        public bool bC, dnanoCaution, pocketConfirmed;
        /// <summary>
        /// aJ, aK, aM, ai and aj are plain doubles, while ak, aL and al map Value72 to Value74.
        /// Only the case of a letter separates them, because C# names are case-sensitive.
        /// </summary>
        public double aJ, aK, aM, ai, aj;

        /// <summary>
        /// BG, BJ, BK, BZ, Bi, Bj and Bk are plain fields, separate from the slot-backed BH, BI and
        /// Bh. BK and Bk are two different values.
        /// </summary>
        public double BG, BJ, BK, BZ, Bi, Bj, Bk, BodyMinTicks;
        /// <summary>
        /// Confidence and Confidence01 are two separate doubles. Price is unrelated to P, the field
        /// DomPrice writes.
        /// </summary>
        public double BookChange, BookDelta, BookSkew, Boost, By, Confidence, Confidence01, Cvd;
        public double Decay, DecisionScore, Delta, Dev15mCycleStageProgress, DisbForce;
        public double EdgeLong;
        /// <summary>
        /// ExitPrice is kept here as a plain field, apart from the slot-backed EntryPrice,
        /// StopPrice, TargetPrice and SecondTargetPrice.
        /// </summary>
        public double EdgeShort, EffForce, ExitPrice, FallbackMidPrice, FlowCumulative, FlowDelta, FlowMagnitude;
        public double Freshness, FuelRatio, HeartScore, HvaLowerRange, HvaUpperRange, LocationScore, LongScore;
        public double LowVolumeClusterPocPrice, LvnDepth, LvnScore, LvnScoreBaseline, Momentum, NetBigTrades, NetImbalance;
        /// <summary>
        /// PreviousClose keeps its own value when Close or ClosePrice changes. Carrying a close
        /// forward takes an explicit copy.
        /// </summary>
        public double NetScore, OmegaAlpha, PocketDepth, PocketWidth, Pressure, PreviousClose, PreviousCommittedSignedAggression, PreviousHazard;
        public double PreviousProcessedCompositeBuyAggression, PreviousResidualAbsorption, PreviousSignedMaintainScore, Price, PriceExtensionRatio, PulseScore, Quality, QualityScore;
        public double ReferencePrice, RegimeScore, RewardLong, RewardShort, RiskLong, RiskShort, Score;
        public double ShortScore, SignalPrice, SizeLong, SizeShort, Stability, StreakScore, StrengthWeight;
        public double SwingVPTicksToPoc, SwingVP_POC, SwingVP_VAH, SwingVP_VAL, Threshold, TrustForce, TurqForce;
        public double UnnamedForce, VolumeUnitRatio, aI, ask, bid, oneToThreeImbalanceScore, stackedTrueImbalanceScore;
        /// <summary>
        /// AbsIndex, BarAbsIndex and Index are three separate ints, none of them tied to
        /// LinkedBarIndex, so each must be set on its own.
        /// </summary>
        public int AbsIndex, AnchorIndex, BarAbsIndex, BlockCount, BoomState, CollisionClearancePixels, CompositeStormCount, Direction;
        public int EndBar, EntryCount, ExecutedAbsoluteIndex, ExitCount, ExpiryAbsIndex, HoldState, Index;
        public int LongVotes, LossCount, MaxLabelCollisionSteps, MicroConfirmCount, MicroConfirmDirection, MtfStormCount, NeutralVotes, OpenCount;
        public int PivotLvnScore, PivotLvnWeight, PocketCount, RegimeAge, RegimeSlotIndex, RenderArrowForPrimarySemantics, RenderMode, SessionBars;
        public int ShortVotes, Signal, SignalCount, SignalKind, SkipCount, StreakLength, TotalBars, WinCount;
        /// <summary>
        /// gtj is a plain int field, while its neighbours gti and gtk are slot accessors on Count36
        /// and Flag30.
        /// </summary>
        public int dominantDirection, gtj, resistanceLevels, supportLevels;
        public string AuditNote, BookState, Category, CompositeEntry, CompositeExit, CompositeName, CompositeNote, CompositeReason;
        public string CompositeStop, CompositeSummary, CompositeWarning, ContextNote, CorridorName, DecisionReason, DecisionRuleName, DecisionTag;
        public string DecisionText, DeltaNote, Dev15mCycleState, Dev15mCycleStateValue, DiagnosticsReason, DiagnosticsState, DirectionText, EntryNote;
        /// <summary>
        /// EvidenceSource is the only field in this class given a starting value. It starts as an
        /// empty string, whereas every other plain string field declared here starts as null.
        /// </summary>
        public string EvidenceSource = string.Empty;
        public string ExecutedLabel, ExitNote, ExitReason, ExpectedLabel, FallbackReason, FilterNote, FlowState;

        /// <summary>
        /// None of these note and reason strings aliases a TextN slot, so a value written through a
        /// Label or a g-named text does not appear in them.
        /// </summary>
        public string FooterNote, FrameSummary, GateNote, GateReason, HigherRegimeName, HoldBadge, HoldDetail, HoldLevel;
        public string HoldReason, LiquidityNote, LvnBearContext, LvnBearContextDetails, LvnBullContext, LvnBullContextDetails, LvnType, ModeName;
        public string MtfSummary, Notes, OverrideNote, PhaseName, PocketName, PostLvnMoveLocationSummary, PostLvnStateProbabilityDown, PostLvnStateProbabilityUp;
        public string PresetName, PreviewMode, ReferenceSource, RegimeName, RiskNote, SetupName, SignalLabel, SignalName;
        public string SizeNote, StateName, SupportiveRuleNames, Symbol, TraceNote, TrendName, VerboseNote, VolumeNote;
        /// <summary>
        /// gpz is a plain string field, unlike its neighbour gpy, which stores into Text6.
        /// </summary>
        public string gpz;
        /// <summary>
        /// evaluationTimeUtc is separate from BarTime, Timestamp, SnapshotTime and UtcTimestamp,
        /// and it must be set on its own.
        /// </summary>
        public DateTime evaluationTimeUtc;
        /// <summary>
        /// These four strings have their own storage and start as null on a new instance until
        /// assigned.
        /// </summary>
        public string DevTFSeed_15Min, DevTFState_15Min, DevExecSeed_1Min, DevExecState_1Min;
    }
}

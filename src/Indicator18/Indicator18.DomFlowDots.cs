/*
 * Draws order-flow dots and the flow settings panel of a DOM window with GDI+. DomFlowDot3D and
 * DomFlowDot paint a dot from a centre and radius, and when an outer pen is given they add a ring
 * two pixels outside. DomFlowRowY turns a price tick into the Y of its grid row. DomWinFlowEq
 * paints a five-row slider panel and, while painting, adds its close button, slider tracks and
 * value boxes to the form's hit lists under kind codes 116, 210+row and 220+row. Hover
 * highlighting then follows f.hoveredKind matching those codes, and EqCaps lays out the panel's
 * letter-spaced captions.
 */
using System;
using TradingPlatform.BusinessLayer;

namespace Indicator18
{
	public sealed partial class Indicator18 : TradingPlatform.BusinessLayer.Indicator, TradingPlatform.BusinessLayer.IVolumeAnalysisIndicator, Contracts.IIndicatorHost
	{
		// Flow dot drawn as a shaded sphere: highlight toward the upper left, minor share as a pie slice,
		// a dark ring against the field and a light outer rim. Small dots are drawn flat.
		private static void DomFlowDot3D(System.Drawing.Graphics gg, System.Drawing.Color main, System.Drawing.Color minor, float minorShare, System.Drawing.Color bg,
			float xc, float yc, float r, System.Drawing.Pen over, int fieldArgb)
		{
			// Bounding square of the dot; for example xc=100, yc=50, r=6 spans x 94 to 106 and y
			// 44 to 56.
			var rect=new System.Drawing.RectangleF(xc-r,yc-r,r*2,r*2);
			// A radius of 5 is the split: below it the flat path runs and returns early, and from
			// 5 up the shaded path is used.
			if(r<5f){
				// Small dots: flat fill, minor slice and an outline when contrast to the field is too low
				var core=System.Drawing.Color.FromArgb(235,main.R,main.G,main.B);
				using(var b1=new System.Drawing.SolidBrush(core)) gg.FillEllipse(b1,rect);
				// The slice starts at -90 degrees, which is twelve o'clock because GDI+ angles run
				// clockwise from three o'clock. It sweeps 360 times the share, capped at 0.5, so a
				// share of 0.25 gives 90 degrees and any share above 0.5 gives a half circle.
				if(minorShare>0){
					using(var bm1=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235,minor.R,minor.G,minor.B)))
						gg.FillPie(bm1,rect.X,rect.Y,rect.Width,rect.Height,-90,360*Math.Min(0.5f,minorShare));
				}
				var bgc=System.Drawing.Color.FromArgb(fieldArgb);
				// Contrast between the main colour and the field colour below 1.6 counts as too
				// low, and only then is an outline drawn.
				bool coupled=OvContrast(main,bgc)<1.6;
				if(coupled){
					// The outline takes whichever of black or white contrasts more with the field;
					// a tie picks black.
					var ol=OvContrast(System.Drawing.Color.Black,bgc)>=OvContrast(System.Drawing.Color.White,bgc)
						? System.Drawing.Color.FromArgb(210,0,0,0) : System.Drawing.Color.FromArgb(210,255,255,255);
					using(var op=new System.Drawing.Pen(ol,1.0f)) gg.DrawEllipse(op,rect);
				}
				// The ring radius is r+2, so r=4 draws a circle of radius 6 around the dot.
				if(over!=null){ float ov=r+2; gg.DrawEllipse(over,xc-ov,yc-ov,ov*2,ov*2); }
				return;
			}
			// The ring radius is r+1 with a 2.5 px pen, so it straddles the dot edge; the body
			// painted afterwards covers its inner part.
			if(r>=2)
			{
				// Dark ring separates the dot from the field
				using(var br=new System.Drawing.Pen(System.Drawing.Color.FromArgb(165,bg.R,bg.G,bg.B),2.5f))
					gg.DrawEllipse(br,xc-r-1,yc-r-1,(r+1)*2,(r+1)*2);
			}
			if(r>=3)
			{
				using(var gp=new System.Drawing.Drawing2D.GraphicsPath())
				{
					gp.AddEllipse(rect);
					// Body gradient: brightened main colour at the upper left, darkened toward the rim
					using(var pb=new System.Drawing.Drawing2D.PathGradientBrush(gp))
					{
						// The gradient centre is moved up and left by r*DT_GAP_ARR on both axes,
						// which puts the bright area off centre.
						pb.CenterPoint=new System.Drawing.PointF(xc-r*DT_GAP_ARR,yc-r*DT_GAP_ARR);
						// Each channel gets +70, capped at 255; main (200,50,50) gives a centre
						// colour of (255,120,120).
						pb.CenterColor=System.Drawing.Color.FromArgb(235,Math.Min(255,main.R+70),Math.Min(255,main.G+70),Math.Min(255,main.B+70));
						// The rim colour is three quarters of each channel by integer division, so
						// 50 becomes 37 and 200 becomes 150.
						pb.SurroundColors=new[]{System.Drawing.Color.FromArgb(228,main.R*3/4,main.G*3/4,main.B*3/4)};
						gg.FillEllipse(pb,rect);
					}
				}
				// The slice is painted after the gradient, so it lies on top of the body; its
				// channels are scaled to 7/8.
				if(minorShare>0)
				{
					using(var mb=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(228,minor.R*7/8,minor.G*7/8,minor.B*7/8)))
						gg.FillPie(mb,rect.X,rect.Y,rect.Width,rect.Height,-90,360*Math.Min(0.5f,minorShare));
				}
				// Highlight spot
				float hr=r*0.42f;
				// The spot has radius 0.42r and sits 0.38r up and left of centre; r=10 gives
				// radius 4.2 centred at (xc-3.8, yc-3.8), in white at alpha 60.
				using(var hb=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(60,255,255,255)))
					gg.FillEllipse(hb,xc-r*0.38f-hr,yc-r*0.38f-hr,hr*2,hr*2);
				// Light outer rim
				using(var er=new System.Drawing.Pen(System.Drawing.Color.FromArgb(235,Math.Min(255,main.R+55),Math.Min(255,main.G+55),Math.Min(255,main.B+55)),1.2f))
					gg.DrawEllipse(er,rect);
			}else{
				using(var b2=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230,main.R,main.G,main.B))) gg.FillEllipse(b2,rect);
				if(minorShare>0){
					using(var bm2=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230,minor.R,minor.G,minor.B)))
						gg.FillPie(bm2,rect.X,rect.Y,rect.Width,rect.Height,-90,360*Math.Min(0.5f,minorShare));
				}
			}
			// The outer ring is drawn last, so no fill covers it.
			if(over!=null){ float ov=r+2; gg.DrawEllipse(over,xc-ov,yc-ov,ov*2,ov*2); }
		}

		// Dot: filled circle, outline when r≥2.5, optional outer ring.
		private static void DomFlowDot(System.Drawing.Graphics gg, System.Drawing.Brush br, System.Drawing.Pen pen,
			float xc, float yc, float r, System.Drawing.Pen over=null)
		{
			gg.FillEllipse(br,xc-r,yc-r,r*2,r*2);
			// Below a radius of 2.5 no outline is drawn, so tiny dots stay a plain fill.
			if(r>=2.5f) gg.DrawEllipse(pen,xc-r,yc-r,r*2,r*2);
			if(over!=null){ float ov=r+2; gg.DrawEllipse(over,xc-ov,yc-ov,ov*2,ov*2); }
		}

		// Maps a price tick to the Y of its grid row; returns NaN when the tick is outside the grid.
		private static float DomFlowRowY(long tk,long gLo,int step,int nG,int rowH)
		{
			// Division is done in double so negative offsets floor downward instead of truncating
			// toward zero. With gLo=1000 and step=5, tk=1012 gives 2.4, which floors to row 2,
			// while tk=995 gives -1 and returns NaN.
			double off=Math.Floor((tk-gLo)/(double)step);
			if(off<0||off>=nG) return float.NaN;
			return DomGeoMid(off,nG,rowH);
		}

		private void DomWinFlowEq(System.Drawing.Graphics g, DomWindowForm f, DomWindowConfig cfg, Palette pal,
			System.Drawing.Rectangle rect, int bodyTop, int bodyBot,
			System.Drawing.Font fSmall, System.Drawing.Color bull, System.Drawing.Color bear)
		{
			int FeqH=DomFlowEqH;
			// The panel is 302 px wide and ends 2 px inside the right edge, but its left side is
			// never placed left of x=2.
			int bx=Math.Max(2,rect.Right-302-2);
			int by=bodyTop+6;
			// The panel sits 6 px below bodyTop; if it would pass bodyBot it is raised to end at
			// bodyBot, but never above bodyTop, so a short body clips the panel at the bottom.
			if(by+FeqH>bodyBot) by=Math.Max(bodyTop,bodyBot-FeqH);
			var r=new System.Drawing.Rectangle(bx,by,302,FeqH);
			using(var errs=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(250,pal.Background)))
				g.FillRectangle(errs,r);
			// Title band
			using(var ertb=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(70,pal.Surface)))
				g.FillRectangle(ertb,r.X+1,r.Y+1,r.Width-2,DomFlowEqHeadH-1);
			g.DrawRectangle(f.GetPen(pal.Border,1,System.Drawing.Drawing2D.DashStyle.Solid),r);
			g.DrawLine(f.GetPen(System.Drawing.Color.FromArgb(150,pal.Border.R,pal.Border.G,pal.Border.B),1,System.Drawing.Drawing2D.DashStyle.Solid),
				r.X+1,r.Y+DomFlowEqHeadH,r.Right-1,r.Y+DomFlowEqHeadH);
			var fLab=f.GetFont(true,7.5f,false);
			var fBig=f.GetFont(true,8.5f,true);
			var fSm=f.GetFont(true,7.5f,false);
			// lH, measured from the sample string, vertically centres the captions in the header
			// and in every row.
			float lH=g.MeasureString(Resources.TextResources.FlowEqMeasureSample(),fLab).Height;
			EqCaps(g, Resources.TextResources.FlowEqTitle(), fLab, f.GetSolidBrush(pal.TextBright), r.X+13-4,
				r.Y+(DomFlowEqHeadH-lH)/2f,1.1f);
			// Header button
			const int eqB=16;
			// The close button is 16 by 15 px, with its left edge 22 px in from the right and its
			// top 4 px below the top.
			var btn=new System.Drawing.Rectangle(r.Right-22,r.Y+4,eqB,15);
			bool bhEq=f.hoveredKind==116;
			if(bhEq) using(var errs=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40,pal.Accent)))
				g.FillRectangle(errs,btn);
			var errs2=f.GetPen(bhEq?pal.Accent:pal.TextMuted,1.3f,System.Drawing.Drawing2D.DashStyle.Solid);
			g.DrawLine(errs2,btn.X+5,btn.Y+4,btn.Right-5,btn.Bottom-4);
			g.DrawLine(errs2,btn.Right-5,btn.Y+4,btn.X+5,btn.Bottom-4);
			// The button is registered on every paint under kind 116 with its tooltip, and
			// hoveredKind equal to 116 gives the accent fill above.
			f.rowHitAreas.Add((btn,116));
			f.levelTexts[116]=Resources.TextResources.FlowEqCloseTip();
			// Row definitions
			var lbl=new[]{
				Resources.TextResources.FlowEqLabelLower(),Resources.TextResources.FlowEqLabelUpper(),
				Resources.TextResources.FlowEqLabelMarkerSize(),Resources.TextResources.FlowEqLabelMinTrade(),Resources.TextResources.FlowEqLabelScale()};
			// With a fixed range, rows 0 and 1 show the fixed min and max; otherwise they show
			// percentages. A lower percentage of 0 or less, a minimum trade of 0 or less, or a
			// scale of 0 or less each show a word instead of the number.
			var valTxt=new[]{
				cfg.FlowHeatFixedRange?cfg.FlowHeatFixedMin.ToString():cfg.FlowHeatLowerPct<=0?Resources.TextResources.FlowEqAutoText():cfg.FlowHeatLowerPct.ToString(),
				cfg.FlowHeatFixedRange?cfg.FlowHeatFixedMax.ToString():cfg.FlowHeatUpperPct.ToString(),
				cfg.FlowMarkerMaxPx.ToString(),
				cfg.FlowMinTradeSize<=0?Resources.TextResources.FlowEqAllText():cfg.FlowMinTradeSize.ToString(),
				cfg.FlowMarkerScale<=0?Resources.TextResources.FlowEqDefaultText():DlFmt(cfg.FlowMarkerScale)};
			var unitTxt=new[]{
				cfg.FlowHeatFixedRange?Resources.TextResources.FlowEqValueUnit():cfg.FlowHeatLowerPct<=0?Resources.TextResources.DefaultSymbolName():Resources.TextResources.PercentUnit(),
				cfg.FlowHeatFixedRange?Resources.TextResources.FlowEqValueUnit():Resources.TextResources.PercentUnit(),
				Resources.TextResources.PixelUnit(),
				cfg.FlowMinTradeSize<=0?Resources.TextResources.DefaultSymbolName():Resources.TextResources.FlowEqValueUnit(),
				cfg.FlowMarkerScale<=0?Resources.TextResources.DefaultSymbolName():Resources.TextResources.FlowEqValueUnit()};
			var stateTxt=new[]{
				cfg.FlowHeatFixedRange?Resources.TextResources.FlowEqLowerStateFixed():
					cfg.FlowHeatStyleIndex==0?Resources.TextResources.FlowEqLowerStateDefault():Resources.TextResources.FlowEqLowerStateAlt(),
				cfg.FlowHeatFixedRange?Resources.TextResources.FlowEqUpperStateFixed():
					cfg.FlowHeatStyleIndex==0?Resources.TextResources.FlowEqUpperStateDefault():Resources.TextResources.FlowEqUpperStateAlt(),
				Resources.TextResources.FlowEqMarkerSizeTip(), Resources.TextResources.FlowEqMinTradeTip(),
				Resources.TextResources.FlowEqScaleTip()};
			// These are the slider fill fractions, clamped to 0..1 further down. A fixed max of
			// 255 gives (255-10)/490 = 0.5, an upper percentage of 90 gives (90-80)/20 = 0.5, and
			// a marker max of 17 px gives 0.5.
			var frac=new[]{
				cfg.FlowHeatFixedRange?cfg.FlowHeatFixedMin/100.0:cfg.FlowHeatLowerPct/TfAlignGradeA,
				cfg.FlowHeatFixedRange?(cfg.FlowHeatFixedMax-10)/490.0:(cfg.FlowHeatUpperPct-80)/20.0,
				(cfg.FlowMarkerMaxPx-6)/22.0,
				cfg.FlowMinTradeSize/AbsorptionMinAttackVolume,
				cfg.FlowMarkerScale<=0?0:Math.Min(1.0,
					(BarScale.FindLevelIndex(cfg.FlowMarkerScale)-1)/ModeTransitionDelta)};
			// A 76 px label column and a 70 px value column frame the track; the track leaves an 8
			// px gap but is never narrower than SwingLegLookback.
			int labW=76,valW=70;
			int chartX=r.X+13+labW;
			int chartR=r.Right-13-valW;
			int chartW=Math.Max(SwingLegLookback,chartR-chartX-8);
			for(int ec=0;ec<5;ec++)
			{
				// Rows are 27 px tall and start 5 px below the header, so row ec begins at
				// header+5+27*ec.
				int ry=r.Y+DomFlowEqHeadH+5+ec*27;
				var line=new System.Drawing.Rectangle(r.X+1,ry,r.Width-2,27);
				// A row is highlighted when either its track (210+ec) or its value box (220+ec) is
				// hovered.
				bool bhEq2=f.hoveredKind==210+ec||f.hoveredKind==220+ec;
				if(bhEq2) using(var errs=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(OvQuickBtnSize,pal.Accent)))
					g.FillRectangle(errs,line);
				// Separators are drawn only between rows, not above the first.
				if(ec>0) g.DrawLine(f.GetPen(System.Drawing.Color.FromArgb(48,pal.Border.R,pal.Border.G,pal.Border.B),1,System.Drawing.Drawing2D.DashStyle.Solid),
					r.X+13,ry,r.Right-13,ry);
				EqCaps(g, lbl[ec], fLab, f.GetSolidBrush(bhEq2?pal.TextBright:pal.TextMuted), r.X+13,
					ry+(27-lH)/2f,0.8f);
				int cy=ry+13;
				// Slider track
				var bar=new System.Drawing.Rectangle(chartX,cy-3,chartW,6);
				// The same padded track rectangle goes into sliderRects with the row index and
				// into rowHitAreas with kind 210+ec.
				f.sliderRects.Add((new System.Drawing.Rectangle(chartX-4,ry+2,chartW+8,DomFlowEqHeadH),ec));
				f.rowHitAreas.Add((new System.Drawing.Rectangle(chartX-4,ry+2,chartW+8,DomFlowEqHeadH),210+ec));
				f.levelTexts[210+ec]=stateTxt[ec];
				using(var errs=new System.Drawing.SolidBrush(
					System.Drawing.Color.FromArgb(bhEq2?120:92,pal.Surface)))
					g.FillRectangle(errs,bar);
				double frc=Math.Max(0,Math.Min(1,frac[ec]));
				// The fill width is frc*(chartW-2), rounded; chartW=120 and frc=0.5 give 59 px.
				int fw2=(int)Math.Round(frc*(chartW-2));
				if(fw2>0) using(var errs=new System.Drawing.SolidBrush(
					System.Drawing.Color.FromArgb(bhEq2?150:120,pal.Highlight)))
					g.FillRectangle(errs,bar.X+1,bar.Y+1,fw2,bar.Height-2);
				g.DrawRectangle(f.GetPen(System.Drawing.Color.FromArgb(bhEq2?140:92,
					pal.Border.R,pal.Border.G,pal.Border.B),1,System.Drawing.Drawing2D.DashStyle.Solid),bar);
				var eqc=f.GetPen(System.Drawing.Color.FromArgb(78,pal.Border.R,pal.Border.G,pal.Border.B),1,System.Drawing.Drawing2D.DashStyle.Solid);
				// Three tick marks sit at the quarter points just below the track.
				for(int by2=1;by2<=3;by2++)
				{
					float tx=bar.X+bar.Width*by2/4f;
					g.DrawLine(eqc,tx,bar.Bottom+1,tx,bar.Bottom+4);
				}
				// The handle sits at the end of the fill and is 3 px wide and 14 px tall, centred
				// on the row's middle line cy.
				float hx=bar.X+1+fw2;
				using(var errs=new System.Drawing.SolidBrush(bhEq2?pal.Accent:System.Drawing.Color.FromArgb(225,pal.Accent)))
					g.FillRectangle(errs,hx-1.5f,cy-7,3,14);
				// Value and unit (unit uses separate minor font)
				bool bhRow=f.hoveredKind==220+ec;
				// The unit is measured with its separator in the small font; an empty unit gives
				// zero width and is not drawn.
				var unW=unitTxt[ec].Length>0? g.MeasureString(Resources.TextResources.UnitSeparator()+unitTxt[ec],fSm):System.Drawing.SizeF.Empty;
				var vsz=g.MeasureString(valTxt[ec],fBig);
				float rt=r.Right-13;
				// The text is right-aligned: the unit ends at r.Right-13, and the value ends where
				// the unit begins.
				float qt=rt-unW.Width;
				float bt=qt-vsz.Width;
				// The value box pads 6 px on the left and 2 px on the right, and it is the hit
				// area for kind 220+ec.
				var vrect=new System.Drawing.Rectangle((int)(bt-6),ry+4,(int)(rt-bt+8),19);
				f.sliderValueRects.Add((vrect,ec));
				f.rowHitAreas.Add((vrect,220+ec));
				f.levelTexts[220+ec]=Resources.TextResources.FlowEqValueEditTip();
				if(bhRow){
					using(var errs=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(38,pal.Accent)))
						g.FillRectangle(errs,vrect);
					g.DrawRectangle(f.GetPen(System.Drawing.Color.FromArgb(110,pal.Border.R,pal.Border.G,pal.Border.B),1,System.Drawing.Drawing2D.DashStyle.Solid),vrect);
				}
				var valBrush=f.GetSolidBrush(pal.Accent);
				g.DrawString(valTxt[ec],fBig,valBrush,bt,ry+(27-lH)/2f-1);
				if(unitTxt[ec].Length>0)
					g.DrawString(Resources.TextResources.UnitSeparator()+unitTxt[ec],fSm,f.GetSolidBrush(pal.TextMuted),qt,ry+(27-lH)/2f);
			}
		}

		// Draws the text one character at a time, adding letter spacing sp to each advance.
		private static void EqCaps(System.Drawing.Graphics g, string t, System.Drawing.Font fo,
			System.Drawing.Brush br, float x, float y, float sp)
		{
			for(int i=0;i<t.Length;i++)
			{
				// Each character is drawn and measured on its own, so sp is added after every
				// character.
				var cs=t[i].ToString();
				g.DrawString(cs,fo,br,x,y);
				// MeasureString includes side padding; 2.2f of it is taken off each advance.
				x+=g.MeasureString(cs,fo).Width-2.2f+sp;
			}
		}
	}
}

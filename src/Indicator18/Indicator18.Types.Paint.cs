/*
 * Declares the small value types that the chart painters and their helpers fill and pass around:
 * single-field holders, layout and font metrics, caption and level contexts, and volume-zone
 * accumulation state. Because they are structs, they are copied on plain assignment or by-value
 * passing, so a helper only changes the caller's copy when it receives the struct by ref.
 * Reference fields inside them, such as Graphics, lists and arrays, still point at the same
 * objects either way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.Json;
using TradingPlatform.BusinessLayer.Chart;

namespace Indicator18
{
    public sealed partial class Indicator18
    {
        // State shared by a painter and its helpers, passed by ref.
        private struct AggressionBucketFilter { public int MinVolume, SideFilter; }
        /// <summary>
        /// C# names are case-sensitive, so A and a are two separate fields. The same holds in
        /// BandRect and CoordinatePair.
        /// </summary>
        private struct BandAnchor { public double A, a; }
        private struct BandRect { public float A, a; }
        private struct BarHolder { public BarBuffers A; }
        private struct BrushHolder { public SolidBrush Brush; }
        private struct BrushHolder2 { public Brush A; }
        private struct CellState { public int A; }
        private struct ChartContext { public IChartWindowCoordinatesConverter Converter; }
        private struct ClockStamp { public long NowTicks; }
        private struct ColorHolder { public Color A; }
        private struct CoordinatePair { public double A, a; }
        /// <summary>
        /// Carries a Graphics and an Indicator18 reference (ezo) together, so a helper can take
        /// both through one argument.
        /// </summary>
        private struct DrawContext { public Graphics A; public Indicator18 ezo; }
        private struct FloatHolder { public float A; }
        private struct FloatValueHolder { public float A; }
        private struct FontHolder { public Font Font; public float Y; }
        private struct GridLayout { public int ColumnWidth, LastIndex, Right, Step, Width; public long Offset; }
        private struct IntArrayHolder { public int[] A; }
        private struct JsonCursor { public JsonElement Element; }
        private struct LabelState { public int A; public float ezi; public string ezj; }
        private struct NameSearch { public string Text; }
        private struct PairState { public double Gain, Loss; }
        /// <summary>
        /// SortedDictionary keeps its keys in ascending order, so enumeration runs from the lowest
        /// key up. Setting an existing key through the indexer replaces its value rather than
        /// adding a second entry.
        /// </summary>
        private struct ProfileLevelMap { public SortedDictionary<double, double> A; }
        private struct ScaleState { public double A; }
        private struct SizedFloatState { public int Y; public float X; }
        private struct TextBuilderState { public StringBuilder Builder; public IFormatProvider Culture; }

        /// <summary>
        /// A price-to-Y mapping: when UseLinear is set, Offset + Scale * price stands in for the
        /// converter.
        /// </summary>
        private struct ChartConverterState
        {
            public IChartWindowCoordinatesConverter Converter;
            public Graphics Graphics;
            /// <summary>
            /// On the linear path, with Offset 500 and Scale -2, price 100 maps to Y = 500 + (-2 ×
            /// 100) = 300.
            /// </summary>
            public double Offset, Scale;
            public bool UseLinear;
        }

        private struct CaptionPaintState
        {
            public Rectangle Bounds;
            public DomWindowForm Form;
            public Graphics Graphics;
            public Color TitleColor, SubColor;
            public Font TitleFont, SmallFont;
            public int Pad, TitleHeight, RightEdge;
        }

        private struct CvdLayout { public int Bottom, Height; public double Minimum, Range; }

        /// <summary>
        /// Bundles everything a level drawing pass needs (the owner, converter, clip, settings,
        /// profile, X positions and alpha) so that one struct moves between helpers instead of a
        /// long parameter list.
        /// </summary>
        private struct ExtendedLevelsContext
        {
            public Indicator18 Owner;
            public IChartWindowCoordinatesConverter Converter;
            public Rectangle Clip;
            public SessionSettings Config;
            public Graphics Graphics;
            public RangeProfile Profile;
            public float LeftX, RightX, LabelRightX;
            public double BandHalfWidth;
            public bool IsCurrent;
            public int Alpha;
        }

        private struct FlagState2
        {
            public double Average, HotMultiplier, Normalizer, ColorBase, ColorRange;
            public bool Backdrop, ColorMap, LineMap, Mirrored;
        }

        private struct FontMetricsState { public Font A; public float B, b, C, eze, Minimum; public int ezf, ezg; }

        private struct LevelBuffer { public List<long> A; public List<string> ewk; public List<int> ewl; }

        private struct LongSeriesState { public long[] BarTk; public int NBar; public long IntervalTk, EvTk; }

        private struct ProfileState { public int Column; public double PeakSpeed, SignedSpeed, Control, PeakVolume; }

        private struct TapeDrawState { public Graphics A; public Font ezk; public float ezl; }

        private struct TapeGaugeLayout { public int SelectedIndex; public Font Font; public float TabHeight; }

        /// <summary>
        /// Keeps in one place the running volume totals (total, buy and sell), the low and high
        /// price, a weighted time sum, and the event arrays.
        /// </summary>
        private struct VolumeProfileState
        {
            public int MinTotalVolume, DetectedCount, BufferMaxTicks, FlushIntervalMs, MaxZoneHeightTicks;
            public long FlushIntervalTicks, CurrentBucketKey, FirstTickTicks;
            public double ZoneBasePrice, TickSize, TotalVolume, BuyTotalVolume, SellTotalVolume, LowPrice, HighPrice, WeightedTimeSum;
            /// <summary>
            /// A HashSet holds each long only once, and Add returns false for a key already
            /// present, which lets a repeated key be detected.
            /// </summary>
            public HashSet<long> SeenDedupKeys;
            public long[] EventTicks;
            public double[] EventPrices, EventHighPrices;
        }
    }
}

// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using TradingPlatform.BusinessLayer.Native;

namespace TradingPlatform.BusinessLayer.Chart
{
    // Hline/TL and Box/FillRectangle are the code's other names for the same line and rectangle drawings.
    public enum DrawingType { HorizontalLine, TrendLine, Rectangle = 4, Hline = HorizontalLine, TL = TrendLine, Box = Rectangle, FillRectangle = Rectangle }
    public enum DrawingCreationMode { Segment }

    public interface IChart
    {
        string ID { get; }
        int BarsWidth { get; }
        double TickSize { get; }
        IChartWindow MainWindow { get; }
        IChartWindow[] Windows { get; }
        IChartDrawingsCollection Drawings { get; }
        ISessionsContainer CurrentSessionContainer { get; }
        event EventHandler<ChartMouseNativeEventArgs> MouseClick, MouseDown, MouseUp, MouseMove, MouseWheel, MouseLeave;
        void RedrawBuffer();
    }

    public interface IChartWindow
    {
        int Number { get; }
        int WindowNumber { get; }
        bool IsMainWindow { get; }
        Rectangle ClientRectangle { get; }
        IChartWindowCoordinatesConverter CoordinatesConverter { get; }
    }

    public interface IChartWindowCoordinatesConverter
    {
        double GetChartX(DateTime time);
        double GetChartY(double price);
        DateTime GetTime(double x);
        double GetPrice(double y);
        double GetBarIndex(DateTime time);
    }

    public interface IDrawing
    {
        string Id { get; }
        DrawingType Type { get; }
        DrawingCreationMode CreationMode { get; }
        (DateTime Time, double Price) GetPoint(int index);
        void SetPoint(int index, DateTime time, double price);
    }

    public interface ILineDrawing : IDrawing
    {
        Color Color { get; }
    }

    public interface IChartDrawingsCollection
    {
        event Action<DrawingEventArgs> Added, Removed, Moved;
        void Add(IDrawing drawing);
        void Remove(IDrawing drawing);
        List<IDrawing> GetAll(Symbol symbol);
    }

    public class DrawingEventArgs : EventArgs
    {
        public DrawingEventArgs(IDrawing drawing) { Drawing = drawing; }
        public IDrawing Drawing { get; }
    }

    public class ChartMouseNativeEventArgs : EventArgs
    {
        public ChartMouseNativeEventArgs(IChartWindow window, int x, int y, NativeMouseButtons button, int delta)
        {
            Window = window; X = x; Y = y; Button = button; Delta = delta;
        }
        public IChartWindow Window { get; }
        public int X { get; }
        public int Y { get; }
        public NativeMouseButtons Button { get; }
        public int Delta { get; }
        public bool Handled { get; set; }
        public bool NeedRedraw { get; set; }
    }

    public class PaintChartEventArgs : EventArgs
    {
        public PaintChartEventArgs(Graphics graphics, Rectangle rectangle, int windowIndex)
        {
            Graphics = graphics; Rectangle = rectangle; WindowIndex = windowIndex;
        }
        public Graphics Graphics { get; }
        public Rectangle Rectangle { get; }
        public int WindowIndex { get; }
    }

    // The host's chart: one main window of the given size over a HistoricalData, newest bar at the right edge.
    public class ChartView : IChart
    {
        private readonly List<Indicator> indicators = new List<Indicator>();

        public ChartView(int width, int height) { MainWindow = new ChartWindow(this, 0, new Rectangle(0, 0, width, height)); }

        public string ID { get; } = Guid.NewGuid().ToString("N");
        public int BarsWidth { get; set; } = 8;
        public double TickSize { get; set; }
        public HistoricalData HistoricalData { get; set; }
        public ChartWindow MainWindow { get; }
        IChartWindow IChart.MainWindow => MainWindow;
        /// <summary>
        /// There is only ever one window here, the main one, while the platform's charts also list
        /// the sub-windows that indicators open.
        /// </summary>
        public IChartWindow[] Windows => new IChartWindow[] { MainWindow };
        public IChartDrawingsCollection Drawings { get; } = new DrawingsCollection();
        public ISessionsContainer CurrentSessionContainer { get; set; }
        public event EventHandler<ChartMouseNativeEventArgs> MouseClick, MouseDown, MouseUp, MouseMove, MouseWheel, MouseLeave;
        // Raised when the chart asks to be painted again.
        public event Action Redraw;

        /// <summary>
        /// In this stub RedrawBuffer only raises Redraw and paints nothing itself, so nothing is
        /// repainted unless a handler calls Paint. The platform's chart redraws its own buffer.
        /// </summary>
        public void RedrawBuffer() => Redraw?.Invoke();

        internal void Attach(Indicator indicator, HistoricalData historicalData)
        {
            if (HistoricalData == null) HistoricalData = historicalData;
            lock (indicators) indicators.Add(indicator);
        }

        internal void Detach(Indicator indicator) { lock (indicators) indicators.Remove(indicator); }

        // Paints the bars, then each attached indicator, then the drawings.
        public void Paint(Graphics graphics)
        {
            var w = MainWindow;
            w.FitPrices();
            w.PaintBars(graphics);
            Indicator[] list;
            lock (indicators) list = indicators.ToArray();
            foreach (var indicator in list) indicator.OnPaintChart(new PaintChartEventArgs(graphics, w.ClientRectangle, w.Number));
            foreach (var d in Drawings.GetAll(null).OfType<ChartDrawing>()) d.Paint(graphics, w);
        }

        public ChartMouseNativeEventArgs RaiseMouseClick(int x, int y, NativeMouseButtons button) => Raise(MouseClick, x, y, button, 0);
        public ChartMouseNativeEventArgs RaiseMouseDown(int x, int y, NativeMouseButtons button) => Raise(MouseDown, x, y, button, 0);
        public ChartMouseNativeEventArgs RaiseMouseUp(int x, int y, NativeMouseButtons button) => Raise(MouseUp, x, y, button, 0);
        public ChartMouseNativeEventArgs RaiseMouseMove(int x, int y, NativeMouseButtons button) => Raise(MouseMove, x, y, button, 0);
        public ChartMouseNativeEventArgs RaiseMouseWheel(int x, int y, int delta) => Raise(MouseWheel, x, y, NativeMouseButtons.None, delta);
        public ChartMouseNativeEventArgs RaiseMouseLeave() => Raise(MouseLeave, -1, -1, NativeMouseButtons.None, 0);

        private ChartMouseNativeEventArgs Raise(EventHandler<ChartMouseNativeEventArgs> handler, int x, int y, NativeMouseButtons button, int delta)
        {
            var e = new ChartMouseNativeEventArgs(MainWindow, x, y, button, delta);
            handler?.Invoke(this, e);
            if (e.NeedRedraw) RedrawBuffer();
            return e;
        }
    }

    // A window and its coordinates converter: bars BarsWidth pixels apart leftwards from the right edge, prices linear over FitPrices' range.
    public class ChartWindow : IChartWindow, IChartWindowCoordinatesConverter
    {
        private readonly ChartView chart;
        private double minPrice, maxPrice;

        internal ChartWindow(ChartView chart, int number, Rectangle clientRectangle) { this.chart = chart; Number = number; ClientRectangle = clientRectangle; }

        public int Number { get; }
        public int WindowNumber => Number;
        public bool IsMainWindow => Number == 0;
        public Rectangle ClientRectangle { get; set; }
        public IChartWindowCoordinatesConverter CoordinatesConverter => this;

        private HistoricalData Data => chart.HistoricalData;
        private int VisibleBars => Math.Min(Data?.Count ?? 0, (ClientRectangle.Width + chart.BarsWidth - 1) / chart.BarsWidth);

        // Bar span of the newest bar, used to go on past either end of the data.
        private long Span(HistoryItem newest) => Math.Max(1, (newest.TimeRight - newest.TimeLeft).Ticks);

        // Newest-first offset of the bar holding time, counted on past the data at the newest bar's span.
        private double Offset(DateTime time)
        {
            var hd = Data;
            int n = hd.Count;
            var newest = (HistoryItem)hd[0];
            if (time >= newest.TimeLeft) return -Math.Floor((double)(time - newest.TimeLeft).Ticks / Span(newest));
            var oldest = hd[n - 1];
            if (time < oldest.TimeLeft) return n - 1 + Math.Ceiling((double)(oldest.TimeLeft - time).Ticks / Span(newest));
            int lo = 0, hi = n - 1;
            while (lo < hi) { int mid = (lo + hi) / 2; if (hd[mid].TimeLeft <= time) hi = mid; else lo = mid + 1; }
            return lo;
        }

        public double GetChartX(DateTime time) => (Data?.Count ?? 0) == 0 ? ClientRectangle.Right : ClientRectangle.Right - (Offset(time) + 1) * chart.BarsWidth;

        public DateTime GetTime(double x)
        {
            var hd = Data;
            if ((hd?.Count ?? 0) == 0) return default(DateTime);
            int offset = (int)Math.Ceiling((ClientRectangle.Right - x) / chart.BarsWidth) - 1;
            var newest = (HistoryItem)hd[0];
            if (offset < 0) return newest.TimeLeft.AddTicks(-offset * Span(newest));
            if (offset >= hd.Count) return hd[hd.Count - 1].TimeLeft.AddTicks(-(offset - hd.Count + 1) * Span(newest));
            return hd[offset].TimeLeft;
        }

        public double GetBarIndex(DateTime time) => (Data?.Count ?? 0) == 0 ? double.NaN : Data.Count - 1 - Offset(time);

        public double GetChartY(double price) => ClientRectangle.Top + (maxPrice - price) / (maxPrice - minPrice) * ClientRectangle.Height;

        public double GetPrice(double y) => maxPrice - (y - ClientRectangle.Top) / ClientRectangle.Height * (maxPrice - minPrice);

        // Fits the price range to the visible bars with a 5% margin.
        public void FitPrices()
        {
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < VisibleBars; i++)
            {
                var item = Data[i];
                lo = Math.Min(lo, item[PriceType.Low]);
                hi = Math.Max(hi, item[PriceType.High]);
            }
            if (lo > hi) { lo = 0; hi = 1; }
            double pad = hi > lo ? (hi - lo) * 0.05 : Math.Max(chart.TickSize, 1);
            minPrice = lo - pad;
            maxPrice = hi + pad;
        }

        internal void PaintBars(Graphics g)
        {
            g.FillRectangle(Brushes.Black, ClientRectangle);
            using (var up = new SolidBrush(Color.FromArgb(38, 166, 154)))
            using (var down = new SolidBrush(Color.FromArgb(239, 83, 80)))
            {
                int bw = chart.BarsWidth;
                for (int i = 0; i < VisibleBars; i++)
                {
                    var b = Data[i];
                    float x = (float)GetChartX(b.TimeLeft), yo = (float)GetChartY(b[PriceType.Open]), yc = (float)GetChartY(b[PriceType.Last]);
                    float yh = (float)GetChartY(b[PriceType.High]), yl = (float)GetChartY(b[PriceType.Low]);
                    var own = (b as HistoryItem)?.BarColor;
                    using var custom = own.HasValue ? new SolidBrush(own.Value) : null;
                    var brush = custom ?? (yc <= yo ? up : down);
                    g.FillRectangle(brush, x + bw / 2f - 0.5f, yh, 1, Math.Max(1, yl - yh));
                    g.FillRectangle(brush, x + 1, Math.Min(yo, yc), Math.Max(1, bw - 2), Math.Max(1, Math.Abs(yc - yo)));

                }
            }
        }
    }

    public class DrawingsCollection : IChartDrawingsCollection
    {
        private readonly List<IDrawing> list = new List<IDrawing>();
        public event Action<DrawingEventArgs> Added, Removed, Moved;

        public void Add(IDrawing drawing)
        {
            lock (list) list.Add(drawing);
            if (drawing is ChartDrawing d) d.Owner = this;
            Added?.Invoke(new DrawingEventArgs(drawing));
        }

        public void Remove(IDrawing drawing)
        {
            bool removed;
            lock (list) removed = list.Remove(drawing);
            if (!removed) return;
            if (drawing is ChartDrawing d) d.Owner = null;
            Removed?.Invoke(new DrawingEventArgs(drawing));
        }

        // The drawings of symbol and those bound to no symbol; null gives all.
        public List<IDrawing> GetAll(Symbol symbol)
        {
            lock (list) return list.Where(d => symbol == null || !(d is ChartDrawing c) || c.Symbol == null || c.Symbol == symbol).ToList();
        }

        internal void OnMoved(IDrawing drawing) => Moved?.Invoke(new DrawingEventArgs(drawing));
    }

    public abstract class ChartDrawing : IDrawing, ICustomizable
    {
        private readonly (DateTime Time, double Price)[] points;
        internal DrawingsCollection Owner;

        protected ChartDrawing(DrawingType type, int pointsCount) { Type = type; points = new (DateTime, double)[pointsCount]; }

        public string Id { get; } = Guid.NewGuid().ToString("N");
        public DrawingType Type { get; }
        public DrawingCreationMode CreationMode { get; set; }
        public Symbol Symbol { get; set; }
        public LineOptions Line { get; set; } = new LineOptions();
        public Color Color { get => Line.Color; set => Line.Color = value; }

        // Throws for a point the drawing does not have.
        public (DateTime Time, double Price) GetPoint(int index) => points[index];

        public void SetPoint(int index, DateTime time, double price)
        {
            points[index] = (time, price);
            Owner?.OnMoved(this);
        }

        public virtual IList<SettingItem> Settings
        {
            get => new List<SettingItem> { new SettingItem("Line", Line.Copy()) };
            set { foreach (var item in value) if (item?.Value is LineOptions line) Line = line.Copy(); }
        }

        protected Pen LinePen() => new Pen(Line.Color) { DashStyle = Line.LineStyle == LineStyle.Points ? DashStyle.Dot : (DashStyle)Line.LineStyle };

        internal abstract void Paint(Graphics g, ChartWindow w);
    }

    public class HorizontalLineDrawing : ChartDrawing, ILineDrawing
    {
        public HorizontalLineDrawing() : base(DrawingType.HorizontalLine, 1) { }

        internal override void Paint(Graphics g, ChartWindow w)
        {
            if (!Line.Enabled) return;
            float y = (float)w.GetChartY(GetPoint(0).Price);
            using (var pen = LinePen()) g.DrawLine(pen, w.ClientRectangle.Left, y, w.ClientRectangle.Right, y);
        }
    }

    public class RectangleDrawing : ChartDrawing
    {
        public RectangleDrawing() : base(DrawingType.Rectangle, 2) { }
        public Color Fill { get; set; } = Color.FromArgb(40, Color.DodgerBlue);

        public override IList<SettingItem> Settings
        {
            get { var list = base.Settings; list.Add(new SettingItem("Fill", Fill)); return list; }
            set { base.Settings = value; foreach (var item in value) if (item?.Value is Color fill) Fill = fill; }
        }

        internal override void Paint(Graphics g, ChartWindow w)
        {
            var a = GetPoint(0); var b = GetPoint(1);
            float x1 = (float)w.GetChartX(a.Time), x2 = (float)w.GetChartX(b.Time), y1 = (float)w.GetChartY(a.Price), y2 = (float)w.GetChartY(b.Price);
            var r = RectangleF.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
            using (var brush = new SolidBrush(Fill)) g.FillRectangle(brush, r);
            if (Line.Enabled) using (var pen = LinePen()) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }
    }
}

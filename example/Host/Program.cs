// The example host: it does the trading platform's part and no more. It reads a sample file, fills
// the stand-in symbol and history, starts Indicator18, feeds the live trades, quotes and book
// levels through the symbol's events, paints the main chart window into a PNG and, with
// --window, shows the chart in a form.
//   Host.exe [data.csv] [out.png] [--window]
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LicenseServerStandIn;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using TradingPlatform.BusinessLayer.Native;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var files = args.Where(a => !a.StartsWith("--")).ToArray();
        string dataPath = files.Length > 0 ? files[0] : Path.Combine("example", "data", "es_sample.csv");
        string pngPath = files.Length > 1 ? files[1] : Path.Combine("example", "out", "chart.png");
        var inv = CultureInfo.InvariantCulture;

        using var licenceServer = new RefusingLicenseServer();
        Environment.SetEnvironmentVariable("INDICATOR18_LICENSE_URL", licenceServer.Url);

        var symbol = new Symbol("ES", 0.25);
        var live = new System.Collections.Generic.List<string[]>();
        foreach (var line in File.ReadAllLines(dataPath))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split(',');
            if (f[0] == "B")
            {
                DateTime t = DateTime.Parse(f[1], inv, DateTimeStyles.AdjustToUniversal);
                symbol.Bars.Add(new HistoryItemBar(t, t.AddMinutes(1), D(f[2]), D(f[3]), D(f[4]), D(f[5]), D(f[6])));
            }
            else live.Add(f);
        }
        var history = symbol.GetHistory(Period.MIN1, symbol.Bars[0].TimeLeft);
        var chart = new ChartView(1280, 720) { TickSize = symbol.TickSize, HistoricalData = history };
        var indicator = new Indicator18.Indicator18();
        indicator.Start(symbol, history, chart);
        // The user types a licence key into the settings; the stand-in server refuses it.
        indicator.Settings = new[] { new SettingItem("License key", "EXAMPLE-KEY-THE-STAND-IN-REFUSES") };


        foreach (var f in live)
        {
            DateTime t = DateTime.Parse(f[1], inv, DateTimeStyles.AdjustToUniversal);
            switch (f[0])
            {
                case "T": symbol.PushLast(new Last(t, D(f[2]), D(f[3]), f[4] == "B" ? AggressorFlag.Buy : AggressorFlag.Sell)); break;
                case "Q": symbol.PushQuote(new Quote(t, D(f[2]), D(f[3]), D(f[4]), D(f[5]))); break;
                case "L": symbol.PushLevel2(new Level2Quote(f[2] == "B" ? QuotePriceType.Bid : QuotePriceType.Ask, D(f[3]), D(f[4]))); break;
            }
        }

        // The licence check runs in the background; give its request a moment to reach the server.
        for (int i = 0; i < 50 && licenceServer.RequestCount == 0; i++) System.Threading.Thread.Sleep(100);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pngPath)));

        using (var bmp = new Bitmap(chart.MainWindow.ClientRectangle.Width, chart.MainWindow.ClientRectangle.Height))
        {
            using (var g = Graphics.FromImage(bmp)) chart.Paint(g);
            bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
        }
        Console.WriteLine($"bars {history.Count}, trades fed {live.Count(f => f[0] == "T")}, licence requests {licenceServer.RequestCount}, chart {pngPath}");

        if (args.Contains("--window")) ShowWindow(chart);
        indicator.Dispose();
        return 0;

        double D(string s) => double.Parse(s, inv);
    }

    // Shows the chart in a form and hands the form's mouse to the chart, as the platform does.
    private static void ShowWindow(ChartView chart)
    {
        var form = new Form { Text = "Indicator18", ClientSize = chart.MainWindow.ClientRectangle.Size };
        var panel = new PictureBox { Dock = DockStyle.Fill };
        form.Controls.Add(panel);
        panel.Paint += (s, e) => chart.Paint(e.Graphics);
        panel.Resize += (s, e) => { chart.MainWindow.ClientRectangle = panel.ClientRectangle; panel.Invalidate(); };
        chart.Redraw += () => panel.BeginInvoke(new Action(panel.Invalidate));
        NativeMouseButtons B(MouseEventArgs e) => (NativeMouseButtons)e.Button;
        panel.MouseClick += (s, e) => chart.RaiseMouseClick(e.X, e.Y, B(e));
        panel.MouseDown += (s, e) => chart.RaiseMouseDown(e.X, e.Y, B(e));
        panel.MouseUp += (s, e) => chart.RaiseMouseUp(e.X, e.Y, B(e));
        panel.MouseMove += (s, e) => { chart.RaiseMouseMove(e.X, e.Y, B(e)); panel.Invalidate(); };
        panel.MouseWheel += (s, e) => chart.RaiseMouseWheel(e.X, e.Y, e.Delta);
        panel.MouseLeave += (s, e) => chart.RaiseMouseLeave();
        Application.Run(form);
    }
}

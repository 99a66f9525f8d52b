// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TradingPlatform.BusinessLayer.Chart;

namespace TradingPlatform.BusinessLayer
{
    [AttributeUsage(AttributeTargets.Field)]
    public class InputParameterAttribute : Attribute
    {
        /// <summary>
        /// The stub keeps only the name and sort index. Minimum, maximum, increment, decimal places
        /// and variants are accepted but dropped, so no range or step is ever applied to a setting
        /// here. The platform's attribute carries these values into the settings it builds.
        /// </summary>
        public InputParameterAttribute(string name = "", int sortIndex = 0, double minimum = int.MinValue, double maximum = int.MaxValue, double increment = 0.01, int decimalPlaces = 2, object[] variants = null)
        {
            Name = name; SortIndex = sortIndex;
        }
        internal string Name { get; }
        internal int SortIndex { get; }
    }

    public interface IVolumeAnalysisIndicator
    {
        bool IsRequirePriceLevelsCalculation { get; }
        void VolumeAnalysisData_Loaded();
    }

    public class UpdateArgs : EventArgs
    {
        public UpdateArgs(UpdateReason reason) { Reason = reason; }
        public UpdateReason Reason { get; }
    }

    public abstract class Indicator : IDisposable
    {
        public string Name { get; set; }
        public bool SeparateWindow { get; set; }
        public Symbol Symbol { get; private set; }
        public HistoricalData HistoricalData { get; private set; }
        public IChart CurrentChart { get; private set; }
        public int Count => HistoricalData?.Count ?? 0;

        public DateTime Time(int offset = 0) => HistoricalData.Time(offset);
        public double Open(int offset = 0) => HistoricalData.Open(offset);
        public double High(int offset = 0) => HistoricalData.High(offset);
        public double Low(int offset = 0) => HistoricalData.Low(offset);
        public double Close(int offset = 0) => HistoricalData.Close(offset);
        public double Volume(int offset = 0) => HistoricalData.Volume(offset);

        // Colours the bar at the offset (null or a fully transparent colour restores the chart's own colour).
        public void SetBarColor(System.Drawing.Color? color, int offset = 0) { if (HistoricalData?[offset] is HistoryItem b) b.BarColor = color?.A > 0 ? color : null; }


        // A repaint request.

        public void Refresh() => CurrentChart?.RedrawBuffer();

        protected virtual void OnInit() { }
        protected virtual void OnUpdate(UpdateArgs args) { }
        protected virtual void OnSettingsUpdated() { }
        protected virtual void OnClear() { }
        public virtual void OnPaintChart(PaintChartEventArgs args) { }

        private IEnumerable<(FieldInfo Field, InputParameterAttribute Input)> Inputs() =>
            GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Select(f => (f, f.GetCustomAttribute<InputParameterAttribute>())).Where(x => x.Item2 != null);

        // One item per [InputParameter] field, named by its label; setting applies the values back by name.
        public virtual IList<SettingItem> Settings
        {
            get => Inputs().OrderBy(x => x.Input.SortIndex).Select(x => new SettingItem(x.Input.Name, x.Field.GetValue(this))).ToList();
            set
            {
                var inputs = Inputs().ToList();
                foreach (var item in value)
                {
                    var f = inputs.FirstOrDefault(x => item != null && x.Input.Name == item.Name).Field;
                    if (f == null) continue;
                    object v = item.Value;
                    if (v != null && !f.FieldType.IsInstanceOfType(v)) v = Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture);
                    f.SetValue(this, v);
                }
                OnSettingsUpdated();
            }
        }

        // Host entry: binds the indicator to its data and chart, loads the volume analysis, then runs OnInit and one historical OnUpdate.
        public void Start(Symbol symbol, HistoricalData historicalData, ChartView chart = null)
        {
            Symbol = symbol;
            HistoricalData = historicalData;
            CurrentChart = chart;
            historicalData.Attach(this);
            chart?.Attach(this, historicalData);
            if (this is IVolumeAnalysisIndicator va)
            {
                Core.Instance.VolumeAnalysis.CalculateProfile(historicalData, new VolumeAnalysisCalculationParameters { CalculatePriceLevels = va.IsRequirePriceLevelsCalculation });
                va.VolumeAnalysisData_Loaded();
            }
            OnInit();
            Update(UpdateReason.HistoricalBar);
        }

        // Host entry; the history calls it on each trade (NewTick, or NewBar when the trade opens a bar).
        public void Update(UpdateReason reason) => OnUpdate(new UpdateArgs(reason));

        public virtual void Dispose()
        {
            OnClear();
            HistoricalData?.Detach(this);
            (CurrentChart as ChartView)?.Detach(this);
        }
    }
}

// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
using System.Collections.Generic;
using System.Drawing;

namespace TradingPlatform.BusinessLayer
{
    public interface ICustomizable
    {
        IList<SettingItem> Settings { get; set; }
    }

    public class SettingItem
    {
        public SettingItem(string name, object value) { Name = name; Text = name; Value = value; }
        public string Name { get; }
        public string Text { get; set; }
        public object Value { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public VisibilityMode VisibilityMode { get; set; }
        public SettingItemGroup Group { get; set; }
        public bool IsVisualizationAllowed { get; set; } = true;
        public SettingItemSeparatorGroup SeparatorGroup { get; set; }
        public SettingItemRelation Relation { get; set; }
        public SettingItem GetCopy() => (SettingItem)MemberwiseClone();
    }

    public class SettingItemFile : SettingItem
    {
        public SettingItemFile(string name, string value, string filter, int sortIndex = 0) : base(name, value) { }
    }

    public class SettingItemGroup
    {
        public string Name { get; set; }
        public VisibilityMode VisibilityMode { get; set; }
        public SettingItemGroup Group { get; set; }
    }

    public class SettingItemSeparatorGroup
    {
        public SettingItemSeparatorGroup(string text = "", int sortIndex = 0) { Text = text; SortIndex = sortIndex; }
        public string Text { get; }
        public int SortIndex { get; }
    }

    public abstract class SettingItemRelation { }

    // Shows the item while the setting named dependOnName holds one of values (a settings screen's rule; none is shown here).
    public class SettingItemRelationVisibility : SettingItemRelation
    {
        /// <summary>
        /// Both arguments are dropped in this stub, so nothing ever hides the item. The platform
        /// hides it while the named setting holds none of the given values.
        /// </summary>
        public SettingItemRelationVisibility(string dependOnName, params object[] values) { }
    }

    public class LineOptions
    {
        public Color Color { get; set; } = Color.DodgerBlue;
        public bool Enabled { get; set; } = true;
        public LineStyle LineStyle { get; set; }
        internal LineOptions Copy() => (LineOptions)MemberwiseClone();
    }
}

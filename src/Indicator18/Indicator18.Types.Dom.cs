namespace Indicator18
{
    public sealed partial class Indicator18
    {
        /// <summary>
        /// Preset family names, matched as upper-case prefixes of the preset name.
        /// </summary>
        internal static class DomScalpPresetProfiles
        {
            internal const string PresetNameCl = "CL";
            internal const string PresetNameMnq = "MNQ";
            internal const string PresetNameNq = "NQ";
            internal const string PresetNameEs = "ES";
            internal const string PresetNameGc = "GC";
            internal const string PresetNameGeneric = "GENERIC";
        }
    }
}

/*
 * Rebuilds the indicator's settings list on each read of the Settings property: it takes the base
 * list, assigns visibility relations and descriptions, shows or hides each item by the resolved
 * license tier, regroups visible items into separator groups and caches the result for a short
 * window. A numeric diagnostic mode, read from a file in the QT_Addons folder under Documents and
 * re-read at most every five seconds, switches parts of this on or off: 1 passes the base list
 * through, 2 drops groups, 3 uses stable groups, 4 caches for ten minutes, 5 drives VisibilityMode
 * instead of Visible, 6 keeps _showThresholds enabled and 7 forces every item visible. Diagnostic
 * lines are appended to a log only while that same file exists.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using TradingPlatform.BusinessLayer;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, global::Contracts.IIndicatorHost
    {
        /// <summary>
        /// Hands out one copy per template group for the current build. The map is replaced at the
        /// start of every full build, so each build gets new group objects, while items in the same
        /// build that share a template share one copy. A null template gives null; the map is
        /// created here only if no build has created it yet.
        /// </summary>
        private SettingItemSeparatorGroup FreshGenGroup(SettingItemSeparatorGroup template)
        {
            if (template == null) return null;
            var map = _genSecMap;
            if (map == null) { map = new Dictionary<SettingItemSeparatorGroup, SettingItemSeparatorGroup>(24); _genSecMap = map; }
            if (!map.TryGetValue(template, out var fresh))
            {
                fresh = new SettingItemSeparatorGroup(template.Text, template.SortIndex);
                map[template] = fresh;
            }
            return fresh;
        }

        /// <summary>
        /// MinValue makes the first read always miss the cache, because the age test against it is
        /// never under the cache window.
        /// </summary>
        private DateTime _cachedSettingsUtc = DateTime.MinValue;
        // The last handed-out settings list, the per-build separator copies and their build count.
        private IList<SettingItem> _cachedSettings;
        private Dictionary<SettingItemSeparatorGroup, SettingItemSeparatorGroup> _genSecMap;
        /// <summary>
        /// _genCounter counts builds that reset the group map; _settingsGetterHits counts reads
        /// that went past the cache and the mode 1 pass-through.
        /// </summary>
        private int _genCounter, _settingsGetterHits;
        /// <summary>
        /// Static, so the mode and its five-second check timestamp are shared by every instance of
        /// the indicator.
        /// </summary>
        private static int _diagModeCached;

        /// <summary>
        /// Appends one timestamped line (UTC, HH:mm:ss.fff) to a log file in the add-on folder.
        /// Every exception is swallowed, so a logging failure never reaches the Settings getter.
        /// </summary>
        private static void SettingsDiagAppend(string line)
        {
            try
            {
                string addonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QT_Addons");
                // Logging is opt-in: unless the mode file in that folder exists, the method
                // returns before creating the folder or writing anything.
                if (!File.Exists(Path.Combine(addonDir, "." + (char)(75 ^ 13) + (char)(73 ^ '#') + (char)(68 ^ 44) + (char)(80 ^ 3) + (char)(84 ^ 54) + (char)(75 ^ 40) + (char)(69 ^ 11) + (char)(68 ^ 42) + (char)(80 ^ 5) + (char)(69 ^ 43) + (char)(69 ^ 9) + (char)(84 ^ 49) + (char)(68 ^ 34) + (char)(73 ^ 39) + (char)(82 ^ 42) + (char)(82 ^ 20) + (char)(68 ^ 34) + (char)(69 ^ 12) + (char)(69 ^ 3) + (char)(75 ^ 32) + (char)(68 ^ 45) + (char)(80 ^ 5) + (char)(84 ^ 54) + (char)(75 ^ 40) + (char)(69 ^ 11) + (char)(68 ^ 42) + (char)(80 ^ 5) + (char)(69 ^ 58) + (char)(69 ^ 40) + (char)(68 ^ 40) + (char)(75 ^ 32) + (char)(73 ^ 38) + (char)(73 ^ 56) + (char)(68 ^ 33) + (char)(68 ^ 41) + (char)(78 ^ 10) + (char)(84 ^ 35) + (char)(75 ^ 12) + (char)(69 ^ 57) + (char)(69 ^ 7) + (char)(73 ^ 49) + (char)(69 ^ 15) + (char)(68 ^ 33) + (char)(84 ^ 52) + (char)(68 ^ 44)))) return;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QT_Addons");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "." + (char)(75 ^ 13) + (char)(73 ^ '#') + (char)(68 ^ 44) + (char)(80 ^ 3) + (char)(84 ^ 54) + (char)(75 ^ 40) + (char)(69 ^ 11) + (char)(68 ^ 42) + (char)(80 ^ 5) + (char)(69 ^ 43) + (char)(69 ^ 9) + (char)(84 ^ 49) + (char)(68 ^ 34) + (char)(73 ^ 39) + (char)(82 ^ 42) + (char)(82 ^ 20) + (char)(68 ^ 34) + (char)(69 ^ 12) + (char)(69 ^ 3) + (char)(75 ^ 32) + (char)(68 ^ 45) + (char)(80 ^ 5) + (char)(84 ^ 54) + (char)(75 ^ 40) + (char)(69 ^ 11) + (char)(68 ^ 42) + (char)(80 ^ 5) + (char)(69 ^ 58) + (char)(69 ^ 40) + (char)(68 ^ 40) + (char)(75 ^ 32) + (char)(73 ^ 38) + (char)(73 ^ 56) + (char)(68 ^ 33) + (char)(68 ^ 41) + (char)(78 ^ 10) + (char)(84 ^ 40) + (char)(68 ^ 40) + (char)(82 ^ 25) + (char)(84 ^ 47) + (char)(69 ^ 63) + (char)(78 ^ 31) + (char)(82 ^ 27) + (char)(84 ^ 103) + (char)(69 ^ 52) + (char)(75 ^ 33));
                global::Model.LogFileWriter.AppendLine(path, $"{DateTime.UtcNow:HH:mm:ss.fff} {line}\n");
            }
            catch { }
        }

        /// <summary>
        /// Reads the diagnostic mode from the mode file, throttled so the disk is touched at most
        /// once per five seconds; two calls two seconds apart return the first call's value. A
        /// missing file or any read error gives mode 0.
        /// </summary>
        private static int SettingsDiagMode()
        {
            if ((DateTime.UtcNow - _diagModeCheckedUtc).TotalSeconds < 5) return _diagModeCached;
            _diagModeCheckedUtc = DateTime.UtcNow;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QT_Addons");
                string path = Path.Combine(dir, "." + (char)(75 ^ 13) + (char)(73 ^ '#') + (char)(68 ^ 44) + (char)(80 ^ 3) + (char)(84 ^ 54) + (char)(75 ^ 40) + (char)(69 ^ 11) + (char)(68 ^ 42) + (char)(80 ^ 5) + (char)(69 ^ 43) + (char)(69 ^ 9) + (char)(84 ^ 49) + (char)(68 ^ 34) + (char)(73 ^ 39) + (char)(82 ^ 42) + (char)(82 ^ 20) + (char)(68 ^ 34) + (char)(69 ^ 12) + (char)(69 ^ 3) + (char)(75 ^ 32) + (char)(68 ^ 45) + (char)(80 ^ 5) + (char)(84 ^ 54) + (char)(75 ^ 40) + (char)(69 ^ 11) + (char)(68 ^ 42) + (char)(80 ^ 5) + (char)(69 ^ 58) + (char)(69 ^ 40) + (char)(68 ^ 40) + (char)(75 ^ 32) + (char)(73 ^ 38) + (char)(73 ^ 56) + (char)(68 ^ 33) + (char)(68 ^ 41) + (char)(78 ^ 10) + (char)(84 ^ 35) + (char)(75 ^ 12) + (char)(69 ^ 57) + (char)(69 ^ 7) + (char)(73 ^ 49) + (char)(69 ^ 15) + (char)(68 ^ 33) + (char)(84 ^ 52) + (char)(68 ^ 44));
                // int.TryParse writes 0 when the trimmed text is not a number, so unreadable
                // content also means mode 0.
                if (File.Exists(path)) int.TryParse(File.ReadAllText(path).Trim(), out _diagModeCached);
                else _diagModeCached = 0;
            }
            catch { _diagModeCached = 0; }
            return _diagModeCached;
        }

        /// <summary>
        /// Full builds mutate the base SettingItem objects in place (Visible, Relation,
        /// SeparatorGroup, Description) and then cache that same list object.
        /// </summary>
        public override IList<SettingItem> Settings
        {
            get
            {
                int mode = SettingsDiagMode();
                DateTime now = DateTime.UtcNow;

                IList<SettingItem> diagScratch = _cachedSettings;
                // The cache window is 600000 ms (ten minutes) in mode 4 and 1000 ms otherwise, so
                // in the normal modes repeated reads within one second return the same list
                // without calling base.Settings.
                double cacheMs = mode == 4 ? 600000 : 1000;
                if (diagScratch != null && (now - _cachedSettingsUtc).TotalMilliseconds < cacheMs) return SettingsHandOut(diagScratch, mode, false);
                IList<SettingItem> baseLocal;
                // If the base getter throws, the last good list is returned instead; the exception
                // is rethrown only when nothing has been cached yet.
                try { baseLocal = base.Settings; }
                catch (Exception ex)
                {
                    SettingsDiagAppend($"wrapper-base throw {ex.GetType().Name}:{ex.Message} hash={this.GetHashCode()}");
                    IList<SettingItem> cached = _cachedSettings;
                    if (cached != null) return SettingsHandOut(cached, mode, false);
                    throw;
                }
                // A null or empty base list is never cached; the last good list is preferred,
                // otherwise the null or empty value itself is returned.
                if (baseLocal == null || baseLocal.Count == 0)
                {
                    SettingsDiagAppend($"wrapper-base empty ({(baseLocal == null ? "null" : "0")}); hash={this.GetHashCode()}");
                    IList<SettingItem> cached = _cachedSettings;
                    if (cached != null) return SettingsHandOut(cached, mode, false);
                    return baseLocal;
                }
                // Mode 1 caches and returns the base list untouched, logging its count at most
                // once per ModeTransitionDelta seconds.
                if (mode == 1)
                {
                    if ((DateTime.UtcNow - _diagMode1LogUtc).TotalSeconds >= ModeTransitionDelta)
                    {
                        _diagMode1LogUtc = DateTime.UtcNow;
                        SettingsDiagAppend($"wrapper-base ok count={baseLocal.Count}; hash={this.GetHashCode()}");
                    }
                    _cachedSettings = baseLocal;
                    _cachedSettingsUtc = now;
                    return SettingsHandOut(baseLocal, mode, true);
                }
                _settingsGetterHits++;
                try
                {
                    bool hasLicense = false;
                    global::Trading.SuiteTier addonTier = global::Trading.SuiteTier.None;
                    // hasLicense is set before the tier lookup, so it stays true only if
                    // ResolveEffectiveSuiteTier returns; if it throws, every item is shown.
                    try { hasLicense = true; addonTier = ResolveEffectiveSuiteTier(true); }
                    catch { hasLicense = false; }
                    int visibleCount = 0;
                    // A new map here is what makes FreshGenGroup produce new group copies for this
                    // build.
                    _genSecMap = new Dictionary<SettingItemSeparatorGroup, SettingItemSeparatorGroup>(24);
                    _genCounter++;
                    // MaybeSoundFilePicker may replace an item, so replacement runs in its own
                    // index loop before the list is enumerated below.
                    for (int i = 0; i < baseLocal.Count; i++) if (baseLocal[i] != null) baseLocal[i] = MaybeSoundFilePicker(baseLocal[i], baseLocal[i].Name);
                    foreach (var original in baseLocal)
                    {
                        if (original == null) continue;
                        string name = null;
                        try { name = original.Name; } catch { }
                        if (!string.IsNullOrEmpty(name))
                        {
                            try
                            {
                                // A relation is only added to items that have none and are not
                                // always hidden; an entry in _relationMap takes precedence over
                                // the two prefix rules, which tie the item to a toggle setting
                                // that must be true.
                                if (original.Relation == null && !IsAlwaysHidden(name))
                                {
                                    if (_relationMap.TryGetValue(name, out var relation)) original.Relation = new SettingItemRelationVisibility(relation.Item1, new object[] { relation.Item2 });
                                    else if (name.StartsWith(global::Resources.TextResources.alK(), StringComparison.Ordinal) && name != global::Resources.TextResources.alk()) original.Relation = new SettingItemRelationVisibility(global::Resources.TextResources.alk(), new object[] { true });
                                    else if (name.StartsWith(global::Resources.TextResources.alL(), StringComparison.Ordinal)) original.Relation = new SettingItemRelationVisibility(global::Resources.TextResources.all(), new object[] { true });
                                }
                            }
                            catch { }
                            // A description from _descMap is only written when the item has none.
                            try { if (string.IsNullOrEmpty(original.Description) && _descMap.TryGetValue(name, out var desc)) original.Description = desc; } catch { }
                        }
                        global::Trading.ComponentRegistry.ComponentRule? module = null;
                        bool visible;
                        // Always-hidden items are hidden whatever the license or mode, except that
                        // mode 7 below still forces them visible; their relation is cleared as
                        // well.
                        if (IsAlwaysHidden(name)) { visible = false; try { if (original.Relation != null) original.Relation = null; } catch { } }
                        else if (!hasLicense) visible = true;                       // empty branch: show all
                        else
                        {
                            // With no module for the name, only names starting with "_req=L" are
                            // shown; otherwise the tier must allow the module or the name must be
                            // in _licenseAllTiers.
                            module = ResolveSettingModule(name);
                            if (!module.HasValue)
                                visible = name != null && name.StartsWith($"_req={"L"}", StringComparison.Ordinal); // defensive primary
                            else
                                visible = global::Trading.ComponentRegistry.Allows(addonTier, module.Value) || _licenseAllTiers.Contains(name);
                        }
                        if (mode == 7) visible = true; // force all visible
                        // Mode 5 expresses the decision through VisibilityMode and keeps Visible
                        // true; other modes set Visible. Both paths write only when the value
                        // differs.
                        if (mode == 5) { var hideMode = visible ? VisibilityMode.Show : VisibilityMode.Hide; try { if (original.VisibilityMode != hideMode) original.VisibilityMode = hideMode; } catch { } try { if (!original.Visible) original.Visible = true; } catch { } }
                        else { try { if (original.Visible != visible) original.Visible = visible; } catch { } }
                        // Only visible items that resolved to a module are regrouped;
                        // unlicensed-path and always-hidden items keep their group.
                        if (visible && module.HasValue)
                        {
                            try
                            {
                                // Mode 2 removes grouping, mode 3 assigns the stable section group
                                // itself, and every other mode assigns this build's copy of it.
                                if (mode == 2)
                                {
                                    if (original.SeparatorGroup != null) original.SeparatorGroup = null;
                                }
                                else
                                {
                                    var stableGrp = ResolveSection(module.Value, name);
                                    SettingItemSeparatorGroup finalGrp = mode == 3 ? stableGrp : FreshGenGroup(stableGrp);
                                    if (finalGrp != null && !ReferenceEquals(original.SeparatorGroup, finalGrp))
                                        original.SeparatorGroup = finalGrp;
                                }
                            }
                            catch { }
                            try
                            {
                                // _showThresholds is left disabled in every mode except 6.
                                if (mode != 6 && name == "_showThresholds" && original.Enabled)
                                    original.Enabled = false;
                            }
                            catch { }
                        }
                        if (visible) visibleCount++;
                    }
                    // If the rules hid every item, all items are shown again and the license state
                    // is logged, so the settings panel is never empty.
                    if (visibleCount == 0 && baseLocal.Count > 0)
                    {
                        try
                        {
                            foreach (var s in baseLocal) { if (s == null) continue; try { if (!s.Visible) s.Visible = true; } catch {  } }
                            SettingsDiagAppend($"override-applied visCount0 -> {baseLocal.Count}{(global::Resources.TextResources.alN())}{hasLicense}{(global::Resources.TextResources.aln())}{addonTier}");
                        }
                        catch {  }
                    }
                    _cachedSettings = baseLocal; _cachedSettingsUtc = now;
                    return SettingsHandOut(baseLocal, mode, true);
                }
                catch (Exception ex)
                {
                    // Any exception in the build returns the partly processed base list without
                    // caching it, so the next read tries a full build again.
                    SettingsDiagAppend($"iter-ex {ex.GetType().Name}:{ex.Message}");
                    return baseLocal;
                }
            }
        }
    }
}

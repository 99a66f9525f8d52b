/*
 * Builds the panel's preview text and finds the stored state that comes before a given one. With a
 * state, the text is a header and a strength label; without one, it is localized hold text from
 * the config-only overload. An operational line is added unless it is blank or equals a
 * placeholder text, and the parts are joined with a resource separator. The previous-state lookup
 * scans the host's OrdersById while holding its SyncRoot lock.
 */
namespace Indicator18
{
    using System;
    using System.Collections.Generic;
    using App.Planning;
    using Contracts;
    using Model;
    using TradingPlatform.BusinessLayer;
    using TextResources = global::Resources.TextResources;

    /// <summary>
    /// Order Vane - 체결과 호가 불균형 신호 지표
    /// </summary>
    public sealed partial class Indicator18: Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        private sealed partial class PreviewTextBuilder
        {
            /// <summary>
            /// With no state, no hold text and no operational line, parts is empty and the join
            /// returns an empty string.
            /// </summary>
            private string BuildPreviewText(StrategyConfig config, IndicatorState state, Profile profile)
            {
                List<string> parts = new List<string>();
                string operationalLine;
                if (state != null)
                {
                    parts.Add(TextResources.BaF());
                    if (state.Strength != SignalStrength.none)
                        parts.Add(FormatSignalStrengthKorean(state.Strength));
                }
                else
                {
                    string holdText = this.BuildPreviewText(config);
                    if (!string.IsNullOrWhiteSpace(holdText))
                        parts.Add(LocalizePreviewHoldText(holdText));
                }

                // The operational line is built in both branches, from config.gdw and the profile.
                operationalLine = BuildCompactOperationalLine(config.gdw, profile);
                if (!string.IsNullOrWhiteSpace(operationalLine) &&
                    !string.Equals(operationalLine, TextResources.adW(), StringComparison.Ordinal))
                {
                    parts.Add(operationalLine);
                }

                return string.Join(TextResources.OD(), parts.ToArray());
            }
            /// <summary>
            /// A non-null reference short-circuits and returns current unchanged. Otherwise this
            /// finds the stored state with the largest key strictly below current.BarIndex. It returns
            /// null when there is no host, the map is empty, or no smaller key exists.
            /// </summary>
            private IndicatorState FindPreviousBar(IndicatorState current, IndicatorState reference)
            {
                if (reference != null)
                    return current;
                if (current == null || dependencies.host == null)
                    return null;

                lock (dependencies.host.SyncRoot)
                {
                    if (dependencies.host.OrdersById.Count == 0)
                        return null;

                    // A linear scan over every key: for keys 3, 7 and 12 with current 10,
                    // previousKey ends at 7.
                    int currentKey = current.BarIndex;
                    int previousKey = int.MinValue;
                    foreach (int key in dependencies.host.OrdersById.Keys)
                    {
                        if (key < currentKey && key > previousKey)
                            previousKey = key;
                    }

                    // int.MinValue works as the not-found marker, so a state stored under
                    // int.MinValue itself is never returned.
                    if (previousKey == int.MinValue)
                        return null;

                    IndicatorState previous;
                    return dependencies.host.OrdersById.TryGetValue(previousKey, out previous) ? previous : null;
                }
            }
        }
    }
}

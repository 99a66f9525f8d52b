/*
 * Self-contained helpers for allocating amounts across weighted entries, fitting and ordering
 * labels, and reading and writing key/value weight strings and compact numbers. The string helpers
 * take their separators and number formats from Resources.TextResources, so their output depends
 * on those values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace App.Licensing
{
    public static class WeightUtilities
    {
        /// <summary>
        /// Splits <paramref name="total"/> over the entries with a positive weight, proportionally to
        /// weight, while giving each entry at least its cap value. When the caps alone reach the total,
        /// the total is split proportionally to the caps instead.
        /// </summary>
        public static void AllocateCapped(float[] weights, float[] caps, float total, float[] result)
        {
            int n = weights.Length;
            float capSum = 0f, weightSum = 0f;
            bool[] capped;
            for (int i = 0; i < n; i++)
            {
                result[i] = 0f;
                if (weights[i] > 0f)
                {
                    capSum += Math.Max(0f, caps[i]);
                    weightSum += weights[i];
                }
            }
            // The result stays all zero when no entry has a positive weight or the total is not
            // positive.
            if (weightSum <= 0f || total <= 0f) return;

            // Here the caps cannot all be met. For example, caps 40 and 80 against a total of 60
            // give 20 and 40.
            if (capSum >= total)
            {
                if (capSum <= 0f)
                {
                    for (int i = 0; i < n; i++) if (weights[i] > 0f) result[i] = total * weights[i] / weightSum;
                }
                else
                {
                    for (int i = 0; i < n; i++) if (weights[i] > 0f) result[i] = total * Math.Max(0f, caps[i]) / capSum;
                }
                return;
            }

            capped = new bool[n];
            // Each pass pins at its cap every free entry whose proportional share falls below that
            // cap, then recomputes the ratio over the remaining weight. Example: weights 1, 1, 2
            // with caps 0, 30, 0 and total 100. The first pass gives a ratio of 25, so entry 1 is
            // pinned at 30. The second pass gives 70 / 3 ≈ 23.33, for a result of 23.33, 30,
            // 46.67.
            for (int pass = 0; pass <= n; pass++)
            {
                float remaining = total, freeWeight = 0f;
                for (int i = 0; i < n; i++)
                {
                    if (!(weights[i] > 0f)) continue;
                    if (capped[i]) remaining -= Math.Max(0f, caps[i]); else freeWeight += weights[i];
                }
                if (freeWeight <= 0f)
                {
                    // Every weighted entry is pinned, so each gets its cap plus a
                    // weight-proportional share of what the caps leave over.
                    for (int i = 0; i < n; i++) if (weights[i] > 0f) result[i] = Math.Max(0f, caps[i]) + (total - capSum) * weights[i] / weightSum;
                    return;
                }
                float ratio = remaining / freeWeight;
                bool changed = false;
                for (int i = 0; i < n; i++)
                    if (weights[i] > 0f && !capped[i] && weights[i] * ratio < caps[i]) { capped[i] = true; changed = true; }
                if (!changed)
                {
                    for (int i = 0; i < n; i++) if (weights[i] > 0f) result[i] = capped[i] ? Math.Max(0f, caps[i]) : weights[i] * ratio;
                    return;
                }
            }
        }

        /// <summary>First non-empty candidate whose estimated width fits; null when none fits.</summary>
        public static string FindFirstFit(string[] candidates, float charWidth, float padding, float maxWidth, out float width)
        {
            width = 0f;
            if (candidates == null || maxWidth <= 0f) return null;
            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                if (string.IsNullOrEmpty(candidate)) continue;
                // The width is only estimated. For example, 3 characters at 7 plus padding 4 give
                // 25.
                float candidateWidth = candidate.Length * charWidth + padding;
                if (candidateWidth <= maxWidth)
                {
                    width = candidateWidth;
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps the known keys of a saved comma-separated order, then inserts each missing known key
        /// right after its nearest preceding known key.
        /// </summary>
        public static string[] MergeOrderedKeys(string saved, string[] known)
        {
            List<string> result = new List<string>(known.Length);
            // A null saved order falls back to the default text, split on the same separator.
            foreach (string part in (saved ?? Resources.TextResources.DefaultSymbolName()).Split(new[] { Resources.TextResources.aT() }, StringSplitOptions.None))
            {
                string key = part.Trim();
                // Unknown, empty and repeated keys are dropped, so only the first occurrence keeps
                // its place.
                if (key.Length > 0 && Array.IndexOf(known, key) >= 0 && !result.Contains(key)) result.Add(key);
            }
            for (int i = 0; i < known.Length; i++)
            {
                string key = known[i];
                if (result.Contains(key)) continue;
                int insertAt = result.Count;
                // Example: known A, B, C, D with saved C then A gives C, A. Next, B goes after A,
                // giving C, A, B. Then D goes after C, giving C, D, A, B. A missing key with no
                // earlier known key is appended at the end.
                for (int j = i - 1; j >= 0; j--)
                {
                    int found = result.IndexOf(known[j]);
                    if (found >= 0)
                    {
                        insertAt = found + 1;
                        break;
                    }
                }
                result.Insert(insertAt, key);
            }
            return result.ToArray();
        }

        /// <summary>Parses key/value pairs (aS between key and value, aT between pairs); values are clamped to 0.25..5.</summary>
        public static Dictionary<string, double> ParseWeights(string text)
        {
            Dictionary<string, double> weights = new Dictionary<string, double>(8);
            if (string.IsNullOrEmpty(text)) return weights;
            foreach (string part in text.Split(new[] { Resources.TextResources.aT() }, StringSplitOptions.None))
            {
                int colon = part.IndexOf(Resources.TextResources.aS(), StringComparison.Ordinal);
                // Parts with no separator or an empty key are skipped.
                if (!(colon > 0)) continue;
                string key = part.Substring(0, colon).Trim();
                if (key.Length == 0) continue;
                double value;
                // Values that fail to parse are skipped. A repeated key keeps its last value, and
                // 7 becomes 5 after clamping.
                if (double.TryParse(part.Substring(colon + Resources.TextResources.aS().Length).Trim(),
 NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    weights[key] = Math.Max(0.25, Math.Min(5.0, value));
            }
            return weights;
        }

        /// <summary>Formats the weights that differ from 1, in the order of <paramref name="keys"/>.</summary>
        public static string FormatWeights(Dictionary<string, double> weights, string[] keys)
        {
            List<string> parts = new List<string>();
            foreach (string key in keys)
            {
                double value;
                // Keys missing from keys are not written. Values within 1e-6 of 1 are omitted, and
                // the rest are clamped and rounded to 3 decimals.
                if (weights.TryGetValue(key, out value) && Math.Abs(value - 1.0) > 1e-6)
                    parts.Add(key + Resources.TextResources.aS() + Math.Round(Math.Max(0.25, Math.Min(5.0, value)), 3).ToString(Resources.TextResources.WeightFormat(), CultureInfo.InvariantCulture));
            }
            return string.Join(Resources.TextResources.aT(), parts);

        }

        public static string FormatCompact(double value, IFormatProvider provider)
        {
            double absolute = Math.Abs(value);
            // Scales by magnitude. At 1e6 and above the value is divided by 1e6 with the million
            // suffix. From 10000 it is divided by 1000 with the thousand suffix, so 12345 is
            // formatted from 12.345. From 100 it is rounded to an integer, and smaller values use
            // the integer or fraction format at 10.
            string text = absolute >= 1e6 ? (absolute / 1e6).ToString(Resources.TextResources.OneDecimalFormat(), provider) + Resources.TextResources.MillionSuffix()
                : absolute >= 10000.0 ? (absolute / 1000.0).ToString(Resources.TextResources.OneDecimalFormat(), provider) + Resources.TextResources.ThousandSuffix()
                : absolute >= 100.0 ? Math.Round(absolute).ToString(Resources.TextResources.IntegerFormat(), provider)
                : absolute.ToString(absolute >= 10.0 ? Resources.TextResources.IntegerFormat() : Resources.TextResources.FractionFormat(), provider);
            return value < 0.0 && text != Resources.TextResources.IntegerFormat() ? Resources.TextResources.MinusSign() + text : text;
        }

        public static string FormatShort(double value, IFormatProvider provider)
        {
            double absolute = Math.Abs(value);
            // Values of 10 or more are rounded before formatting, and smaller values keep their
            // fraction.
            string text = absolute >= 10.0 ? Math.Round(absolute).ToString(Resources.TextResources.RoundedFormat(), provider) : absolute.ToString(Resources.TextResources.FractionFormat(), provider);
            return value < 0.0 && text != Resources.TextResources.IntegerFormat() ? Resources.TextResources.MinusSign() + text : text;
        }
    }
}

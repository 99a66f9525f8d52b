/*
 * Turns band flags, price-bin features and the composite LVN into six impulse fields: up and down
 * migration, rejection tests and absorption tests. CombineImpulseSeeds takes the three seeds built
 * by the BuildImpulseSeedFrom methods and derives normalized source weights. It nudges each weight
 * per field according to whether that source's direction agrees with the field's direction. It
 * then averages only the sources that contributed and passes every field through a direction gate
 * that clamps it to [0, 2]. Separately, the overlay methods add price-bin and composite
 * contributions straight onto a Document's impulses and notes, and the closed-bar MTF adjustment
 * multiplies the decision score by a factor built from higher-timeframe agreement and stability.
 */
namespace Indicator18
{
    using System;

    public sealed partial class Indicator18
    {
        /// <summary>
        /// Each true flag fills exactly one field of an otherwise zero seed; false flags leave
        /// their field at zero, so the blend later ignores this source for that field. Rejection
        /// and absorption read opposite bands for the same edge: rejection from the top scores the
        /// upper band into RejectUpTest, while absorption from the top scores the upper band into
        /// AbsorbDownTest. Deltas are made absolute except the upper band's delta for bullish
        /// acceptance, which is passed as is.
        /// </summary>
        private static global::App.Planning.Extent BuildImpulseSeedFromBands(global::App.Planning.PlanState rt, global::App.Planning.Session context, global::App.Planning.Balance analysis, bool bullishAcceptance, bool bearishAcceptance, bool rejectionFromTop, bool rejectionFromBottom, bool absorptionFromBottom, bool absorptionFromTop) {
            global::App.Planning.Extent seed = default(global::App.Planning.Extent);
            if (bullishAcceptance)
                seed.MigrationUp = ScoreDirectionalImpulse(rt, context.UpperBand.Delta, analysis.UpperStrength, analysis.AcceptanceScore, analysis.UpperConfirmed);
            if (bearishAcceptance)
                seed.MigrationDown = ScoreDirectionalImpulse(rt, Math.Abs(context.LowerBand.Delta), analysis.LowerStrength, analysis.AcceptanceScore, analysis.LowerConfirmed);
            if (rejectionFromTop)
                seed.RejectUpTest = ScoreReversalImpulse(rt, Math.Abs(context.UpperBand.Delta), analysis.UpperStrength, analysis.UpperRejectionScore, true);
            if (rejectionFromBottom)
                seed.RejectDownTest = ScoreReversalImpulse(rt, Math.Abs(context.LowerBand.Delta), analysis.LowerStrength, analysis.LowerRejectionScore, true);
            // Absorption from the bottom uses exactly the inputs of rejection from the bottom,
            // differing only in the final false argument, and is written to the opposite-named
            // field AbsorbUpTest.
            if (absorptionFromBottom)
                seed.AbsorbUpTest = ScoreReversalImpulse(rt, Math.Abs(context.LowerBand.Delta), analysis.LowerStrength, analysis.LowerRejectionScore, false);
            if (absorptionFromTop)
                seed.AbsorbDownTest = ScoreReversalImpulse(rt, Math.Abs(context.UpperBand.Delta), analysis.UpperStrength, analysis.UpperRejectionScore, false);
            return seed;
        }

        /// <summary>
        /// Derives a seed from the price-bin profile alone; an invalid profile returns the all-zero
        /// seed, which contributes nothing to the blend. Each field is filled only when its overlay
        /// score passes a threshold (0.08 for acceptance and reversal, 0.06 for absorption). The
        /// scorer result is then multiplied by a factor that grows with that overlay and by the
        /// synthetic scale, and capped at 2.
        /// </summary>
        private static global::App.Planning.Extent BuildImpulseSeedFromPriceBin(global::App.Planning.PlanState rt, global::App.Planning.Session context, global::App.Planning.Balance analysis) {
            global::App.Planning.Extent seed = default(global::App.Planning.Extent);
            global::App.Planning.PriceBinFeatureProfile features = context.PriceBinFeatures;
            if (!features.IsValid)
                return seed;

            global::App.Planning.BandFeatureSet bands = context.BandFeatures;
            // Synthetic profiles, whether flagged on the session or on the features, get 60%
            // strength on every field below.
            double synthScale = context.IsSyntheticProfile || features.IsSynthetic ? 0.6 : 1d;
            // Each side's wall is the larger of the price-bin wall and the matching band wall,
            // with the centre wall counting for both sides; with invalid band features only the
            // price-bin wall is used.
            double upperWall = Math.Max(features.WallStrength, bands.IsValid ? Math.Max(bands.UpperWall.Strength, bands.CenterWall.Strength) : 0d);
            double lowerWall = Math.Max(features.WallStrength, bands.IsValid ? Math.Max(bands.LowerWall.Strength, bands.CenterWall.Strength) : 0d);
            // The reversal edge wall has no price-bin counterpart, so without band features it
            // falls back to RejectionStrength times 100.
            double edgeWall = bands.IsValid ? Math.Max(bands.EdgeWall.Strength, bands.PeakWall.Strength) : features.RejectionStrength * 100d;

            // The overlay score both decides whether the field is filled and scales the scorer's
            // output.
            double upAcceptance = ComputeDirectionalPriceBinOverlay(features, bullish: true);
            // Example: upAcceptance 0.5 gives a factor of 0.45 + 0.55 × 0.5 = 0.725, so a scorer
            // result of 1.2 becomes 0.87, or 0.522 on a synthetic profile; anything above 2 is cut
            // to 2.
            if (upAcceptance > 0.08) {
                double score = analysis.AcceptanceScore + features.UpperPurity * 18d + (bands.IsValid ? bands.PeakWall.Strength * 0.2 : 0d);
                // The delta is floored at 1 and the wall at 4, so the scorer never receives a zero
                // magnitude; the move counts as confirmed when upper purity reaches 0.55 or the
                // session's price-bin signal is Upper.
                double impulse = ScoreDirectionalImpulse(rt, Math.Max(1d, Math.Max(0d, features.MaxDelta)), Math.Max(upperWall, 4d), score, features.UpperPurity >= 0.55 || context.PriceBinSignal == global::Model.SignalBand.Upper);
                seed.MigrationUp = Math.Min(2d, impulse * (0.45 + 0.55 * upAcceptance) * synthScale);
            }

            double downAcceptance = ComputeDirectionalPriceBinOverlay(features, bullish: false);
            if (downAcceptance > 0.08) {
                double score = analysis.AcceptanceScore + features.LowerPurity * 18d + (bands.IsValid ? bands.PeakWall.Strength * 0.2 : 0d);
                double impulse = ScoreDirectionalImpulse(rt, Math.Max(1d, Math.Max(0d, -features.MinDelta)), Math.Max(lowerWall, 4d), score, features.LowerPurity >= 0.55 || context.PriceBinSignal == global::Model.SignalBand.Lower);
                seed.MigrationDown = Math.Min(2d, impulse * (0.45 + 0.55 * downAcceptance) * synthScale);
            }

            // Naming flips here: a bullish reversal fills RejectDownTest using the downside delta
            // (negated MinDelta) and the lower rejection score, and the bearish reversal below
            // fills RejectUpTest from the upper side.
            double upReversal = ComputeReversalPriceBinOverlay(features, bullish: true);
            if (upReversal > 0.08) {
                double impulse = ScoreReversalImpulse(rt, Math.Max(1d, Math.Max(0d, -features.MinDelta)), Math.Max(edgeWall, 4d), analysis.LowerRejectionScore + features.RejectionStrength * 24d, true);
                seed.RejectDownTest = Math.Min(2d, impulse * (0.42 + 0.58 * upReversal) * synthScale);
            }

            double downReversal = ComputeReversalPriceBinOverlay(features, bullish: false);
            if (downReversal > 0.08) {
                double impulse = ScoreReversalImpulse(rt, Math.Max(1d, Math.Max(0d, features.MaxDelta)), Math.Max(edgeWall, 4d), analysis.UpperRejectionScore + features.RejectionStrength * 24d, true);
                seed.RejectUpTest = Math.Min(2d, impulse * (0.42 + 0.58 * downReversal) * synthScale);
            }

            // Absorption uses the same delta as the reversal on that side, but the side's own wall
            // (lowerWall for the bullish case) instead of the edge wall, a rejection multiplier of
            // 18 instead of 24, and false as the last scorer argument.
            double upAbsorption = ComputeAbsorptionPriceBinOverlay(features, bullish: true);
            if (upAbsorption > 0.06) {
                double impulse = ScoreReversalImpulse(rt, Math.Max(1d, Math.Max(0d, -features.MinDelta)), Math.Max(lowerWall, 4d), analysis.LowerRejectionScore + features.RejectionStrength * 18d, false);
                seed.AbsorbUpTest = Math.Min(2d, impulse * (0.44 + 0.56 * upAbsorption) * synthScale);
            }

            double downAbsorption = ComputeAbsorptionPriceBinOverlay(features, bullish: false);
            if (downAbsorption > 0.06) {
                double impulse = ScoreReversalImpulse(rt, Math.Max(1d, Math.Max(0d, features.MaxDelta)), Math.Max(upperWall, 4d), analysis.UpperRejectionScore + features.RejectionStrength * 18d, false);
                seed.AbsorbDownTest = Math.Min(2d, impulse * (0.44 + 0.56 * downAbsorption) * synthScale);
            }

            return seed;
        }

        /// <summary>
        /// Converts the composite LVN into a seed; nothing is produced unless composite use is
        /// enabled in the plan state and the LVN is active. A single strength in [0, 2] is built
        /// from zone and execution scores plus transit, reclaim, quality, location and hold
        /// bonuses. It is scaled by stage weight, synthetic scale and pocket suppression and then
        /// distributed across fields by event kind.
        /// </summary>
        private static global::App.Planning.Extent BuildImpulseSeedFromCompositeLvn(global::App.Planning.PlanState rt, global::App.Planning.Session context, global::App.Planning.Balance analysis) {
            global::App.Planning.Extent seed = default(global::App.Planning.Extent);
            global::Model.CompositeLvn lvn = context.CompositeLvn;
            if (!rt.UseCompositeLvn || !lvn.IsActive)
                return seed;

            double stageWeight = ResolveCompositeLvnStageWeight(lvn.Stage);
            // Synthetic profiles keep 58% here, slightly less than the 60% used for price-bin
            // seeds.
            double synthScale = context.IsSyntheticProfile ? 0.58 : 1d;
            double suppression = ResolveCompositePocketExecutionSuppression(lvn);
            bool executionBlocked = IsCompositePocketExecutionBlocked(lvn);
            double locationBonus = lvn.Location == global::Model.LocationMode.Inside ? 0.12 : lvn.Location == global::Model.LocationMode.Edge ? 0.08 : 0d;
            // Held bonus example: HeldBars 4 with MinHeldBars 5 gives 4 / max(6, 10) = 0.4, so the
            // bonus is 0.048; the 6-bar floor on the divisor stops a small MinHeldBars from
            // saturating it after a few bars.
            double heldBonus = lvn.IsHeld ? Clamp01(lvn.HeldBars / Math.Max(6d, rt.MinHeldBars * 2d)) * 0.12 : 0d;
            double transitBonus = IsCompositeCorridorTransitEvent(lvn) ? lvn.TransitStrength * 0.14 : 0d;
            double reclaimBonus = IsCompositePocketReclaimEvent(lvn) ? lvn.ReclaimStrength * 0.16 : 0d;
            double qualityBonus = lvn.Quality * 0.1;
            // The stage weight is floored at 0.2, so a stage weight below that still leaves a
            // fifth of the strength. The 1.65 gain is applied before clamping. Example: zone 0.6,
            // execution 0.5, quality 0.5 and an Inside location, with no other bonus, stage weight
            // 1, suppression 1 and a real profile, give (0.252 + 0.19 + 0.05 + 0.12) × 1.65 ≈
            // 1.01.
            double raw = (0.42 * lvn.ZoneScore + 0.38 * lvn.ExecutionScore + transitBonus + reclaimBonus + qualityBonus + locationBonus + heldBonus) * Math.Max(0.2, stageWeight) * synthScale * suppression * 1.65;
            double strength = Math.Min(2d, Math.Max(0d, raw));

            // A blocked pocket cuts strength further by event: shelf to 42%, inside to 32%, and
            // any other exhausted pocket to 58%; a blocked pocket that is not exhausted and has
            // another event keeps its strength at this step.
            if (executionBlocked) {
                if (lvn.Event == global::Model.EventKind.Shelf)
                    strength *= 0.42;
                else if (lvn.Event == global::Model.EventKind.Inside)
                    strength *= 0.32;
                else if (lvn.IsExhausted && !lvn.IsAnchorReady && !lvn.IsReclaimReady)
                    strength *= 0.58;
            }

            // Migration events put the full strength in their own direction. Test events split it
            // into a rejection on that side, a weaker absorption of the opposite name and a small
            // opposite migration. Shelves give a small migration toward the resolved direction,
            // and unlisted events leave the seed at zero. Values set in the test cases are not
            // clamped here and can exceed 2; CombineImpulseSeeds clamps them in its gate pass.
            switch (lvn.Event) {
                case global::Model.EventKind.Up:
                    seed.MigrationUp = strength;
                    // A held pocket adds strength × (0.18 + 0.12 × transit strength); an unheld
                    // transit event instead multiplies by 1.02 plus a tenth of transit strength.
                    // Both results are capped at 2.
                    if (lvn.IsHeld)
                        seed.MigrationUp = Math.Min(2d, seed.MigrationUp + strength * (0.18 + 0.12 * lvn.TransitStrength));
                    else if (IsCompositeCorridorTransitEvent(lvn))
                        seed.MigrationUp = Math.Min(2d, seed.MigrationUp * (1.02 + 0.1 * lvn.TransitStrength));
                    break;
                case global::Model.EventKind.Down:
                    seed.MigrationDown = strength;
                    if (lvn.IsHeld)
                        seed.MigrationDown = Math.Min(2d, seed.MigrationDown + strength * (0.18 + 0.12 * lvn.TransitStrength));
                    else if (IsCompositeCorridorTransitEvent(lvn))
                        seed.MigrationDown = Math.Min(2d, seed.MigrationDown * (1.02 + 0.1 * lvn.TransitStrength));
                    break;
                // Example for an up test with strength 1 and reclaim strength 0.5: RejectUpTest
                // 1.06, AbsorbDownTest 0.75, MigrationDown 0.25.
                case global::Model.EventKind.UpTest:
                    seed.RejectUpTest = strength * (1d + 0.12 * lvn.ReclaimStrength);
                    seed.AbsorbDownTest = strength * (0.68 + 0.14 * lvn.ReclaimStrength);
                    seed.MigrationDown = strength * (0.2 + 0.1 * lvn.ReclaimStrength);
                    break;
                case global::Model.EventKind.DownTest:
                    seed.RejectDownTest = strength * (1d + 0.12 * lvn.ReclaimStrength);
                    seed.AbsorbUpTest = strength * (0.68 + 0.14 * lvn.ReclaimStrength);
                    seed.MigrationUp = strength * (0.2 + 0.1 * lvn.ReclaimStrength);
                    break;
                // Irregular tests weight the rejection less and the opposite migration more than a
                // clean test: at reclaim strength 0 the split is 0.86, 0.38 and 0.40 of the
                // strength instead of 1.0, 0.68 and 0.20.
                case global::Model.EventKind.UpIrregular:
                    seed.RejectUpTest = strength * (0.86 + 0.16 * lvn.ReclaimStrength);
                    seed.AbsorbDownTest = strength * (0.38 + 0.12 * lvn.ReclaimStrength);
                    seed.MigrationDown = strength * (0.4 + 0.12 * lvn.ReclaimStrength);
                    break;
                case global::Model.EventKind.DownIrregular:
                    seed.RejectDownTest = strength * (0.86 + 0.16 * lvn.ReclaimStrength);
                    seed.AbsorbUpTest = strength * (0.38 + 0.12 * lvn.ReclaimStrength);
                    seed.MigrationUp = strength * (0.4 + 0.12 * lvn.ReclaimStrength);
                    break;
                case global::Model.EventKind.Shelf:
                    // A resolved direction of zero counts as up here.
                    if (ResolveCompositeSeedDirection(lvn) >= 0)
                        seed.MigrationUp = strength * (0.24 + 0.18 * lvn.TransitStrength);
                    else
                        seed.MigrationDown = strength * (0.24 + 0.18 * lvn.TransitStrength);
                    break;
            }

            // A confirmed stage boosts the migration and the rejection that agree with the LVN
            // direction by 12% and 8%, each capped at 2; a zero direction gets no boost.
            if (lvn.Stage == global::Model.CompositeStage.Confirmed) {
                if (lvn.Direction > 0) {
                    seed.MigrationUp = Math.Min(2d, seed.MigrationUp * 1.12);
                    seed.RejectDownTest = Math.Min(2d, seed.RejectDownTest * 1.08);
                } else if (lvn.Direction < 0) {
                    seed.MigrationDown = Math.Min(2d, seed.MigrationDown * 1.12);
                    seed.RejectUpTest = Math.Min(2d, seed.RejectUpTest * 1.08);
                }
            }

            return seed;
        }

        /// <summary>
        /// Blends the three seeds field by field, then gates the result. Each field is given its
        /// family direction: +1 for MigrationUp, RejectDownTest and AbsorbUpTest, and −1 for the
        /// other three. A price-bin or composite direction that matches a field's family raises
        /// that source's weight for the field, and an opposing one lowers it.
        /// </summary>
        private static global::App.Planning.Extent CombineImpulseSeeds(global::App.Planning.Session context, global::App.Planning.Extent bandSeed, global::App.Planning.Extent priceBinSeed, global::App.Planning.Extent compositeSeed) {
            global::App.Planning.Extent combined = default(global::App.Planning.Extent);
            ResolveImpulseSeedBlendWeights(context, out double bandWeight, out double priceWeight, out double compositeWeight);
            int priceDirection = ResolvePriceBinSeedDirection(context);
            int compositeDirection = ResolveCompositeSeedDirection(context.CompositeLvn);
            double priceConfidence = ResolvePriceBinSeedConfidence(context);
            double compositeConfidence = ResolveCompositeSeedConfidence(context.CompositeLvn);
            double stageWeight = ResolveCompositeLvnStageWeight(context.CompositeLvn.Stage);

            combined.MigrationUp = BlendDirectionalImpulseSeedValues(bandSeed.MigrationUp, bandWeight, priceBinSeed.MigrationUp, priceWeight, compositeSeed.MigrationUp, compositeWeight, 1, priceDirection, compositeDirection, priceConfidence, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.MigrationDown = BlendDirectionalImpulseSeedValues(bandSeed.MigrationDown, bandWeight, priceBinSeed.MigrationDown, priceWeight, compositeSeed.MigrationDown, compositeWeight, -1, priceDirection, compositeDirection, priceConfidence, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.RejectUpTest = BlendDirectionalImpulseSeedValues(bandSeed.RejectUpTest, bandWeight, priceBinSeed.RejectUpTest, priceWeight, compositeSeed.RejectUpTest, compositeWeight, -1, priceDirection, compositeDirection, priceConfidence, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.RejectDownTest = BlendDirectionalImpulseSeedValues(bandSeed.RejectDownTest, bandWeight, priceBinSeed.RejectDownTest, priceWeight, compositeSeed.RejectDownTest, compositeWeight, 1, priceDirection, compositeDirection, priceConfidence, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.AbsorbUpTest = BlendDirectionalImpulseSeedValues(bandSeed.AbsorbUpTest, bandWeight, priceBinSeed.AbsorbUpTest, priceWeight, compositeSeed.AbsorbUpTest, compositeWeight, 1, priceDirection, compositeDirection, priceConfidence, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.AbsorbDownTest = BlendDirectionalImpulseSeedValues(bandSeed.AbsorbDownTest, bandWeight, priceBinSeed.AbsorbDownTest, priceWeight, compositeSeed.AbsorbDownTest, compositeWeight, -1, priceDirection, compositeDirection, priceConfidence, compositeConfidence, stageWeight, context.IsSyntheticProfile);

            // Gating runs after the blend and recomputes the same directions and confidences from
            // the session, so both passes see identical inputs.
            ApplyImpulseSeedDirectionGates(context, ref combined);
            return combined;
        }

        /// <summary>
        /// Produces source weights that sum to 1. Starting from 0.45, 0.30 and 0.25, a missing
        /// price-bin profile or an inactive composite drops that source to zero. Confidence shifts
        /// weight from the band toward the other sources, a forming composite is trimmed, and a
        /// synthetic profile moves weight back to the band. The band is floored at 0.12 before
        /// normalization, so it always keeps some share.
        /// </summary>
        private static void ResolveImpulseSeedBlendWeights(global::App.Planning.Session context, out double bandWeight, out double priceWeight, out double compositeWeight) {
            bandWeight = 0.45;
            priceWeight = context.PriceBinFeatures.IsValid ? 0.30 : 0d;
            compositeWeight = context.CompositeLvn.IsActive ? 0.25 : 0d;

            // Example: a valid profile at confidence 0.5, no active composite and a real profile
            // give band 0.43 and price 0.33; divided by their total of 0.76 these become about
            // 0.566 and 0.434.
            if (context.PriceBinFeatures.IsValid) {
                double priceConfidence = ResolvePriceBinSeedConfidence(context);
                priceWeight += 0.06 * priceConfidence;
                bandWeight -= 0.04 * priceConfidence;
            }

            if (context.CompositeLvn.IsActive) {
                double stageWeight = ResolveCompositeLvnStageWeight(context.CompositeLvn.Stage);
                double compositeConfidence = ResolveCompositeSeedConfidence(context.CompositeLvn);
                // Composite confidence is discounted by stage: it counts 55% at stage weight 0 and
                // fully at stage weight 1.
                double weightedCompositeConfidence = compositeConfidence * (0.55 + 0.45 * stageWeight);
                compositeWeight += 0.10 * weightedCompositeConfidence;
                bandWeight -= 0.07 * weightedCompositeConfidence;
                priceWeight -= 0.03 * weightedCompositeConfidence;
                if (context.CompositeLvn.Stage == global::Model.CompositeStage.Forming)
                    compositeWeight *= 0.82;
            }

            // Synthetic profiles shift weight back to the band: the composite keeps 70%, price
            // keeps 84%, and the band gains 0.14 before normalization.
            if (context.IsSyntheticProfile) {
                compositeWeight *= 0.70;
                priceWeight *= 0.84;
                bandWeight += 0.14;
            }

            bandWeight = Math.Max(0.12, bandWeight);
            priceWeight = Math.Max(0d, priceWeight);
            compositeWeight = Math.Max(0d, compositeWeight);

            double totalWeight = bandWeight + priceWeight + compositeWeight;
            if (totalWeight <= 0d) {
                bandWeight = 1d;
                priceWeight = 0d;
                compositeWeight = 0d;
            } else {
                bandWeight /= totalWeight;
                priceWeight /= totalWeight;
                compositeWeight /= totalWeight;
            }
        }

        /// <summary>
        /// Adjusts the three weights for one field, then averages the values. A source whose
        /// direction matches the field's family gets a larger weight, growing with confidence and,
        /// for the composite, with stage weight. An opposing source is cut, with floors of 0.28 for
        /// price and 0.20 for composite, and a zero direction leaves the weight unchanged. The
        /// weights need not sum to 1 afterwards, because BlendImpulseSeedValues divides by the
        /// total it uses.
        /// </summary>
        private static double BlendDirectionalImpulseSeedValues(double bandValue, double bandWeight, double priceValue, double priceWeight, double compositeValue, double compositeWeight, int familyDirection, int priceDirection, int compositeDirection, double priceConfidence, double compositeConfidence, double stageWeight, bool isSyntheticProfile) {
            double adjustedBandWeight = bandWeight;
            double adjustedPriceWeight = priceWeight;
            double adjustedCompositeWeight = compositeWeight;

            // Example: an agreeing price direction at confidence 0.5 multiplies the price weight
            // by 1.15; an opposing one at confidence 1 multiplies it by max(0.28, 0.46) = 0.46.
            if (priceDirection == familyDirection)
                adjustedPriceWeight *= 1.06 + 0.18 * priceConfidence;
            else if (priceDirection == -familyDirection)
                adjustedPriceWeight *= Math.Max(0.28, 0.74 - 0.28 * priceConfidence);

            if (compositeDirection == familyDirection)
                adjustedCompositeWeight *= 1.08 + 0.18 * stageWeight + 0.10 * compositeConfidence;
            else if (compositeDirection == -familyDirection)
                adjustedCompositeWeight *= Math.Max(0.20, 0.70 - 0.30 * stageWeight - 0.16 * compositeConfidence);

            // When both sources agree the band's share drops by 10% and theirs rise again; when
            // both oppose, the band gains 10%.
            if (priceDirection == familyDirection && compositeDirection == familyDirection) {
                adjustedBandWeight *= 0.90;
                adjustedPriceWeight *= 1.05;
                adjustedCompositeWeight *= 1.08;
            } else if (priceDirection == -familyDirection && compositeDirection == -familyDirection) {
                adjustedBandWeight *= 1.10;
            }

            // On synthetic profiles the two non-band sources are damped again, on top of the
            // damping in ResolveImpulseSeedBlendWeights.
            if (isSyntheticProfile) {
                adjustedPriceWeight *= 0.88;
                adjustedCompositeWeight *= 0.78;
            }

            return BlendImpulseSeedValues(
                bandValue,
                adjustedBandWeight,
                priceValue,
                adjustedPriceWeight,
                compositeValue,
                adjustedCompositeWeight);
        }

        /// <summary>
        /// Weighted average over only the sources with a positive value and positive weight, so a
        /// source that left a field at zero does not pull the average down. The result lies between
        /// the smallest and largest contributing values, and is 0 when none contribute. Example:
        /// band 0.8 at weight 0.5, price 0 at 0.3 and composite 1.2 at 0.2 give (0.4 + 0.24) / 0.7
        /// ≈ 0.914 rather than 0.64.
        /// </summary>
        private static double BlendImpulseSeedValues(double bandValue, double bandWeight, double priceValue, double priceWeight, double compositeValue, double compositeWeight) {
            double weightedSum = 0d;
            double totalWeight = 0d;

            if (bandValue > 0d && bandWeight > 0d) {
                weightedSum += bandValue * bandWeight;
                totalWeight += bandWeight;
            }

            if (priceValue > 0d && priceWeight > 0d) {
                weightedSum += priceValue * priceWeight;
                totalWeight += priceWeight;
            }

            if (compositeValue > 0d && compositeWeight > 0d) {
                weightedSum += compositeValue * compositeWeight;
                totalWeight += compositeWeight;
            }

            return totalWeight <= 0d ? 0d : weightedSum / totalWeight;
        }

        /// <summary>
        /// Gates the three bullish-family fields with +1 and the three bearish-family fields with
        /// −1, the same family directions used in CombineImpulseSeeds.
        /// </summary>
        private static void ApplyImpulseSeedDirectionGates(global::App.Planning.Session context, ref global::App.Planning.Extent combined) {
            int priceDirection = ResolvePriceBinSeedDirection(context);
            double priceConfidence = ResolvePriceBinSeedConfidence(context);
            int compositeDirection = ResolveCompositeSeedDirection(context.CompositeLvn);
            double compositeConfidence = ResolveCompositeSeedConfidence(context.CompositeLvn);
            double stageWeight = ResolveCompositeLvnStageWeight(context.CompositeLvn.Stage);

            combined.MigrationUp = ApplyDirectionalSeedGate(combined.MigrationUp, 1, priceDirection, priceConfidence, compositeDirection, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.RejectDownTest = ApplyDirectionalSeedGate(combined.RejectDownTest, 1, priceDirection, priceConfidence, compositeDirection, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.AbsorbUpTest = ApplyDirectionalSeedGate(combined.AbsorbUpTest, 1, priceDirection, priceConfidence, compositeDirection, compositeConfidence, stageWeight, context.IsSyntheticProfile);

            combined.MigrationDown = ApplyDirectionalSeedGate(combined.MigrationDown, -1, priceDirection, priceConfidence, compositeDirection, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.RejectUpTest = ApplyDirectionalSeedGate(combined.RejectUpTest, -1, priceDirection, priceConfidence, compositeDirection, compositeConfidence, stageWeight, context.IsSyntheticProfile);
            combined.AbsorbDownTest = ApplyDirectionalSeedGate(combined.AbsorbDownTest, -1, priceDirection, priceConfidence, compositeDirection, compositeConfidence, stageWeight, context.IsSyntheticProfile);
        }

        /// <summary>
        /// Scales one field by how well the price-bin and composite directions agree with its
        /// family, then clamps it to [0, 2]; non-positive values and a zero family return 0.
        /// Agreeing sources raise the scale, and opposing ones cut it down to floors of 0.52 for
        /// price and 0.24 for composite. Joint agreement or joint opposition applies one more
        /// factor, and synthetic profiles keep only 52% of the scale's distance from 1.
        /// </summary>
        private static double ApplyDirectionalSeedGate(double value, int familyDirection, int priceDirection, double priceConfidence, int compositeDirection, double compositeConfidence, double stageWeight, bool isSyntheticProfile) {
            if (value <= 0d || familyDirection == 0)
                return 0d;

            double gateScale = 1d;

            if (priceDirection == familyDirection)
                gateScale *= 1.06 + 0.12 * priceConfidence;
            else if (priceDirection == -familyDirection)
                gateScale *= Math.Max(0.52, 0.76 - 0.20 * priceConfidence);

            if (compositeDirection == familyDirection)
                gateScale *= 1.08 + 0.10 * stageWeight + 0.08 * compositeConfidence;
            else if (compositeDirection == -familyDirection)
                gateScale *= Math.Max(0.24, 0.72 - 0.26 * stageWeight - 0.18 * compositeConfidence);

            // Example: both agree with price confidence 0.5, stage weight 1 and composite
            // confidence 0.5, giving 1.12 × 1.22 × 1.12 ≈ 1.53, so a value of 1.0 becomes 1.53; on
            // a synthetic profile the scale becomes 1 + 0.53 × 0.52 ≈ 1.28.
            if (priceDirection == familyDirection && compositeDirection == familyDirection)
                gateScale *= 1.04 + 0.08 * stageWeight;
            else if (priceDirection == -familyDirection && compositeDirection == -familyDirection)
                gateScale *= Math.Max(0.36, 0.68 - 0.20 * stageWeight);

            if (isSyntheticProfile)
                gateScale = 1d + (gateScale - 1d) * 0.52;

            return Math.Max(0d, Math.Min(2d, value * gateScale));
        }

        /// <summary>
        /// Scores the bullish and bearish sides of the price-bin profile with weights that sum to
        /// 1: purity, extreme delta, CVD and imbalance of the matching sign, plus the matching band
        /// wall. Delta and CVD saturate at 18 and wall strength at 35, and inputs of the contrary
        /// sign contribute zero. Both scores are 0 for an invalid profile.
        /// </summary>
        private static void ResolvePriceBinDirectionalScores(global::App.Planning.Session context, out double upperScore, out double lowerScore) {
            global::App.Planning.PriceBinFeatureProfile features = context.PriceBinFeatures;
            if (!features.IsValid) {
                upperScore = 0d;
                lowerScore = 0d;
                return;
            }

            double upperWallScore = context.BandFeatures.IsValid ? Clamp01(context.BandFeatures.UpperWall.Strength / 35d) : 0d;
            double lowerWallScore = context.BandFeatures.IsValid ? Clamp01(context.BandFeatures.LowerWall.Strength / 35d) : 0d;
            upperScore = 0.34 * features.UpperPurity
                        + 0.24 * Clamp01(Math.Max(0d, features.MaxDelta) / 18d)
                        + 0.18 * Clamp01(Math.Max(0d, features.Cvd) / 18d)
                        + 0.14 * Clamp01(features.Imbalance)
                        + 0.10 * upperWallScore;
            lowerScore = 0.34 * features.LowerPurity
                        + 0.24 * Clamp01(Math.Max(0d, -features.MinDelta) / 18d)
                        + 0.18 * Clamp01(Math.Max(0d, -features.Cvd) / 18d)
                        + 0.14 * Clamp01(-features.Imbalance)
                        + 0.10 * lowerWallScore;
        }

        /// <summary>
        /// Returns +1 or −1 only when one side leads by more than 0.08; for example, upper 0.50
        /// against lower 0.45 counts as a tie and returns 0.
        /// </summary>
        private static int ResolvePriceBinSeedDirection(global::App.Planning.Session context) {
            if (!context.PriceBinFeatures.IsValid)
                return 0;

            ResolvePriceBinDirectionalScores(context, out double upperScore, out double lowerScore);
            if (upperScore > lowerScore + 0.08)
                return 1;
            if (lowerScore > upperScore + 0.08)
                return -1;
            return 0;
        }

        /// <summary>
        /// Confidence mixes the dominant score (65%) with the lead, which saturates at a 0.35
        /// margin (35%). Example: upper 0.6 and lower 0.3 give 0.65 × 0.6 + 0.35 × (0.3 / 0.35) ≈
        /// 0.69.
        /// </summary>
        private static double ResolvePriceBinSeedConfidence(global::App.Planning.Session context) {
            if (!context.PriceBinFeatures.IsValid)
                return 0d;

            ResolvePriceBinDirectionalScores(context, out double upperScore, out double lowerScore);
            double dominant = Math.Max(upperScore, lowerScore);
            double margin = Math.Abs(upperScore - lowerScore);
            return Clamp01(0.65 * dominant + 0.35 * Clamp01(margin / 0.35));
        }

        /// <summary>
        /// Resolves the composite's direction by priority: explicit Direction, then the event's
        /// direction, then the bias direction, then location. Above gives +1 and Below −1; Inside
        /// takes the flow direction, or the slope direction when flow is zero; other locations give
        /// 0. An inactive LVN gives 0, and a nonzero Direction is returned unchanged.
        /// </summary>
        private static int ResolveCompositeSeedDirection(global::Model.CompositeLvn lvn) {
            if (!lvn.IsActive)
                return 0;
            if (lvn.Direction != 0)
                return lvn.Direction;

            int eventDirection = ResolveCompositeEventDirection(lvn.Event);
            if (eventDirection != 0)
                return eventDirection;
            if (lvn.BiasDirection != 0)
                return lvn.BiasDirection;

            switch (lvn.Location) {
                case global::Model.LocationMode.Above:
                    return 1;
                case global::Model.LocationMode.Below:
                    return -1;
                case global::Model.LocationMode.Inside:
                    return lvn.FlowDirection != 0 ? lvn.FlowDirection : lvn.SlopeDirection;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Starts from the best of signal confidence, execution score and 70% of zone score, and
        /// adds 0.06 inside or at the edge. A blocked pocket cuts it to 68%; anchor or reclaim
        /// readiness instead multiplies it by 1.04 plus 8% of the clamped support score. The result
        /// is multiplied by 0.60 + 0.40 × stage weight and clamped to [0, 1].
        /// </summary>
        private static double ResolveCompositeSeedConfidence(global::Model.CompositeLvn lvn) {
            if (!lvn.IsActive)
                return 0d;
            double stageWeight = ResolveCompositeLvnStageWeight(lvn.Stage);
            double executionConfidence = Math.Max(lvn.SignalConfidence, Math.Max(lvn.ExecutionScore, lvn.ZoneScore * 0.7));
            if (lvn.Location == global::Model.LocationMode.Inside || lvn.Location == global::Model.LocationMode.Edge)
                executionConfidence += 0.06;
            if (IsCompositePocketExecutionBlocked(lvn))
                executionConfidence *= 0.68;
            else if (lvn.IsAnchorReady || lvn.IsReclaimReady)
                executionConfidence *= 1.04 + 0.08 * Clamp01(lvn.SupportScore);
            return Clamp01(executionConfidence * (0.60 + 0.40 * stageWeight));
        }

        /// <summary>
        /// A pocket counts as blocked when it is trapped, broken, lost or exhausted, but anchor or
        /// reclaim readiness always lifts the block, and an inactive LVN is never blocked.
        /// </summary>
        internal static bool IsCompositePocketExecutionBlocked(global::Model.CompositeLvn lvn) {
            if (!lvn.IsActive)
                return false;
            if (lvn.IsAnchorReady || lvn.IsReclaimReady)
                return false;
            return lvn.Location == global::Model.LocationMode.Trapped
                || lvn.PocketState == global::Model.CompositePocketState.Broken
                || lvn.PocketState == global::Model.CompositePocketState.Lost
                || lvn.IsExhausted;
        }

        /// <summary>
        /// Returns a multiplier in [0.4, 1.1] for the composite's raw strength; an inactive LVN
        /// gives 1. Readiness gives 1.02 to 1.10 by support score, whatever the pocket state, and
        /// returns before the exhaustion cap. Otherwise the pocket state picks the factor: a state
        /// not listed gives 0.56 when trapped and 1 otherwise, and exhaustion caps the result at
        /// 0.46.
        /// </summary>
        internal static double ResolveCompositePocketExecutionSuppression(global::Model.CompositeLvn lvn) {
            if (!lvn.IsActive)
                return 1d;
            if (lvn.IsAnchorReady || lvn.IsReclaimReady)
                return Math.Max(0.4, Math.Min(1.1, 1.02 + 0.08 * Clamp01(lvn.SupportScore)));

            double suppression;
            switch (lvn.PocketState) {
                case global::Model.CompositePocketState.Reclaimed:
                case global::Model.CompositePocketState.Defended:
                    suppression = 1.02 + 0.08 * Clamp01(lvn.SupportScore);
                    break;
                case global::Model.CompositePocketState.Contested:
                    suppression = 0.84;
                    break;
                case global::Model.CompositePocketState.Probing:
                case global::Model.CompositePocketState.Drifting:
                    suppression = 0.72;
                    break;
                case global::Model.CompositePocketState.Weakening:
                    suppression = 0.6;
                    break;
                case global::Model.CompositePocketState.Lost:
                    suppression = 0.48;
                    break;
                case global::Model.CompositePocketState.Broken:
                    suppression = 0.52;
                    break;
                default:
                    suppression = lvn.Location == global::Model.LocationMode.Trapped ? 0.56 : 1d;
                    break;
            }

            if (lvn.IsExhausted)
                suppression = Math.Min(suppression, 0.46);
            return Math.Max(0.4, Math.Min(1.1, suppression));
        }

        /// <summary>
        /// Picks the note of the largest positive field. Comparisons are strict, so on a tie the
        /// field checked first wins, and a seed with no positive field gives an empty string. Every
        /// note carries the BAND_ prefix whichever seed is passed in.
        /// </summary>
        private static string ResolveDominantImpulseSeedNote(global::App.Planning.Extent seed) {
            double best = 0d;
            string note = string.Empty;
            if (seed.MigrationUp > best) {
                best = seed.MigrationUp;
                note = "BAND_MIG->UP";
            }
            if (seed.MigrationDown > best) {
                best = seed.MigrationDown;
                note = "BAND_MIG->DOWN";
            }
            if (seed.RejectUpTest > best) {
                best = seed.RejectUpTest;
                note = "BAND_REJECT->UP_TEST";
            }
            if (seed.RejectDownTest > best) {
                best = seed.RejectDownTest;
                note = "BAND_REJECT->DOWN_TEST";
            }
            if (seed.AbsorbUpTest > best) {
                best = seed.AbsorbUpTest;
                note = "BAND_ABSORB->UP_TEST";
            }
            if (seed.AbsorbDownTest > best) {
                best = seed.AbsorbDownTest;
                note = "BAND_ABSORB->DOWN_TEST";
            }
            return note;
        }

        /// <summary>
        /// Adds price-bin contributions straight onto the document's impulses for each flag that is
        /// set, with no blending. Each addition is the overlay score scaled for synthetic profiles
        /// and capped at 0.55 for acceptance, 0.48 for rejection and 0.42 for absorption; only
        /// positive values are added. Rejection from the bottom uses the bullish reversal score and
        /// lands in RejectDownTest. The profile note is appended once, however many fields were
        /// raised.
        /// </summary>
        private void ApplyPriceBinImpulseOverlay(global::App.Planning.PlanState rt, global::App.Planning.Session context, bool bullishAcceptance, bool bearishAcceptance, bool rejectionFromTop, bool rejectionFromBottom, bool absorptionFromBottom, bool absorptionFromTop, ref global::App.Planning.Document state) {
            global::App.Planning.PriceBinFeatureProfile features = context.PriceBinFeatures;
            if (!features.IsValid)
                return;

            double synthScale = context.IsSyntheticProfile || features.IsSynthetic ? 0.6 : 1d;
            bool appliedNote = false;

            if (bullishAcceptance) {
                double overlay = Math.Min(0.55, ComputeDirectionalPriceBinOverlay(features, bullish: true) * synthScale);
                if (overlay > 0d) {
                    state.impulses.MigrationUp += overlay;
                    appliedNote = true;
                }
            }
            if (bearishAcceptance) {
                double overlay = Math.Min(0.55, ComputeDirectionalPriceBinOverlay(features, bullish: false) * synthScale);
                if (overlay > 0d) {
                    state.impulses.MigrationDown += overlay;
                    appliedNote = true;
                }
            }
            if (rejectionFromBottom) {
                double overlay = Math.Min(0.48, ComputeReversalPriceBinOverlay(features, bullish: true) * synthScale);
                if (overlay > 0d) {
                    state.impulses.RejectDownTest += overlay;
                    appliedNote = true;
                }
            }
            if (rejectionFromTop) {
                double overlay = Math.Min(0.48, ComputeReversalPriceBinOverlay(features, bullish: false) * synthScale);
                if (overlay > 0d) {
                    state.impulses.RejectUpTest += overlay;
                    appliedNote = true;
                }
            }
            if (absorptionFromBottom) {
                double overlay = Math.Min(0.42, ComputeAbsorptionPriceBinOverlay(features, bullish: true) * synthScale);
                if (overlay > 0d) {
                    state.impulses.AbsorbUpTest += overlay;
                    appliedNote = true;
                }
            }
            if (absorptionFromTop) {
                double overlay = Math.Min(0.42, ComputeAbsorptionPriceBinOverlay(features, bullish: false) * synthScale);
                if (overlay > 0d) {
                    state.impulses.AbsorbDownTest += overlay;
                    appliedNote = true;
                }
            }
            if (appliedNote)
                state.Notes += "; PROF=HDS_DPOC_PRICE_BIN_OVERLAY";
        }

        /// <summary>
        /// Acceptance score with weights that sum to 1: profile quality, purity of the matching
        /// side, matching extreme delta and CVD (saturating at 18), matching imbalance, and small
        /// bonuses for a matching acceptance signal and initiative bias. Example, bullish: quality
        /// 0.5, upper purity 0.6, MaxDelta 9, CVD 0 and imbalance 0.2 with no signals give 0.14 +
        /// 0.144 + 0.09 + 0.016 = 0.39.
        /// </summary>
        private static double ComputeDirectionalPriceBinOverlay(global::App.Planning.PriceBinFeatureProfile features, bool bullish) {
            double directionalPurity = bullish ? features.UpperPurity : features.LowerPurity;
            double delta = bullish ? features.MaxDelta : -features.MinDelta;
            double cvd = bullish ? features.Cvd : -features.Cvd;
            double imbalance = bullish ? features.Imbalance : -features.Imbalance;
            double acceptance = bullish
                ? features.AcceptanceSignal == global::Model.SignalBand.Upper ? 1d : 0d
                : features.AcceptanceSignal == global::Model.SignalBand.Lower ? 1d : 0d;
            double initiative = bullish
                ? features.InitiativeBias == global::Model.SignalBias.Bullish ? 1d : 0d
                : features.InitiativeBias == global::Model.SignalBias.Bearish ? 1d : 0d;
            return 0.28 * features.Quality
                + 0.24 * directionalPurity
                + 0.18 * Clamp01(Math.Max(0d, delta) / 18d)
                + 0.16 * Clamp01(Math.Max(0d, cvd) / 18d)
                + 0.08 * Clamp01(imbalance)
                + 0.04 * acceptance
                + 0.02 * initiative;
        }

        /// <summary>
        /// Reversal scores read the opposite side's purity: a bullish reversal takes lower purity
        /// and counts an acceptance signal at Lower as rejection evidence, while CVD and imbalance
        /// still take the bullish sign. The weights sum to 1, with purity and rejection strength
        /// weighted most and quality less than in the acceptance score.
        /// </summary>
        private static double ComputeReversalPriceBinOverlay(global::App.Planning.PriceBinFeatureProfile features, bool bullish) {
            double directionalPurity = bullish ? features.LowerPurity : features.UpperPurity;
            double cvd = bullish ? features.Cvd : -features.Cvd;
            double imbalance = bullish ? features.Imbalance : -features.Imbalance;
            double rejection = bullish
                ? features.AcceptanceSignal == global::Model.SignalBand.Lower ? 1d : 0d
                : features.AcceptanceSignal == global::Model.SignalBand.Upper ? 1d : 0d;
            return 0.24 * directionalPurity
                + 0.24 * features.RejectionStrength
                + 0.18 * Clamp01(Math.Max(0d, cvd) / 18d)
                + 0.16 * Clamp01(imbalance)
                + 0.12 * features.Quality
                + 0.06 * rejection;
        }

        /// <summary>
        /// Absorption follows the reversal's purity side but replaces imbalance with that side's
        /// extreme delta (negated MinDelta when bullish), which saturates at 20. Purity, delta and
        /// CVD are weighted above rejection strength and quality, and the weights sum to 1.
        /// </summary>
        private static double ComputeAbsorptionPriceBinOverlay(global::App.Planning.PriceBinFeatureProfile features, bool bullish) {
            double directionalPurity = bullish ? features.LowerPurity : features.UpperPurity;
            double delta = bullish ? -features.MinDelta : features.MaxDelta;
            double cvd = bullish ? features.Cvd : -features.Cvd;
            return 0.26 * directionalPurity
                + 0.22 * Clamp01(Math.Max(0d, delta) / 20d)
                + 0.20 * Clamp01(Math.Max(0d, cvd) / 18d)
                + 0.18 * features.RejectionStrength
                + 0.14 * features.Quality;
        }

        /// <summary>
        /// Adds the composite LVN's weighted zone and execution score straight to the document for
        /// its event, with one note per event. It does nothing when composite use is off, the LVN
        /// is inactive or the weighted sum is not positive, and synthetic profiles get half. These
        /// additions are not clamped. A shelf picks its side by comparing the last price with the
        /// LVN price, and a price exactly at the LVN counts as up.
        /// </summary>
        private void ApplyCompositeLvnImpulseOverlay(global::App.Planning.PlanState rt, global::App.Planning.Session context, ref global::App.Planning.Document state) {
            if (!rt.UseCompositeLvn || !context.CompositeLvn.IsActive)
                return;

            double overlay = context.CompositeLvn.ZoneScore * rt.CompositeZoneWeight + context.CompositeLvn.ExecutionScore * rt.CompositeExecutionWeight;
            if (overlay <= 0d)
                return;

            if (context.IsSyntheticProfile)
                overlay *= 0.5;

            // Events without a case here add nothing and append no note.
            switch (context.CompositeLvn.Event) {
                case global::Model.EventKind.Up:
                    state.impulses.MigrationUp += overlay;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_UP";
                    break;
                case global::Model.EventKind.Down:
                    state.impulses.MigrationDown += overlay;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_DOWN";
                    break;
                case global::Model.EventKind.UpTest:
                    state.impulses.RejectUpTest += overlay;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_UP_TEST";
                    break;
                case global::Model.EventKind.DownTest:
                    state.impulses.RejectDownTest += overlay;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_DOWN_TEST";
                    break;
                case global::Model.EventKind.UpIrregular:
                    state.impulses.RejectUpTest += overlay * 0.85;
                    state.impulses.MigrationDown += overlay * 0.25;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_UP_IRREG";
                    break;
                case global::Model.EventKind.DownIrregular:
                    state.impulses.RejectDownTest += overlay * 0.85;
                    state.impulses.MigrationUp += overlay * 0.25;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_DOWN_IRREG";
                    break;
                case global::Model.EventKind.Shelf:
                    if (context.LastPrice >= context.CompositeLvn.Price)
                        state.impulses.MigrationUp += overlay * 0.15;
                    else
                        state.impulses.MigrationDown += overlay * 0.15;
                    state.Notes += "; PROF=HDS_COMPOSITE_LVN_SHELF";
                    break;
            }
        }

        /// <summary>
        /// Records the MTF decision in the quality workspace and, when both a score signal and a
        /// directional signal exist, multiplies the decision score by an agreement-based factor.
        /// The decision is copied before any early return, so the stored summary gives the reason
        /// no bias was applied. It reads no anchors, no score signal, or the MTF's own summary when
        /// the document's signal is flat or has no positive score.
        /// </summary>
        internal static void ApplyClosedBarMtfScoreAdjustment(global::App.Planning.PlanState rt, global::App.Planning.MtfDecision mtf, ref global::App.Planning.Document state) {
            ref global::App.Planning.Workspace qualityState = ref state.quality;
            qualityState.Mtf = mtf;

            if (!mtf.HasAnchors) {
                qualityState.Mtf.Summary = "mtfNoAnchors";
                return;
            }

            if (!mtf.HasScoreSignal || state.Signal.Direction == 0 || state.Signal.Score <= 0d) {
                qualityState.Mtf.Summary = mtf.HasScoreSignal ? mtf.Summary : "mtfNoScoreSignal";
                return;
            }

            // The base weights favor Tf4, then Tf3, then Tf2; ApplyHigherTimeframeConsensusWeights
            // may change them before each timeframe's direction is accumulated against the signal
            // direction.
            double agreementNumerator = 0d;
            double agreementSum = 0d;
            double tf4Weight = 0.48;
            double tf3Weight = 0.34;
            double tf2Weight = 0.18;
            Indicator18.ApplyHigherTimeframeConsensusWeights(rt, state.Signal.Direction, mtf, ref tf4Weight, ref tf3Weight, ref tf2Weight);
            Indicator18.AccumulateMtfAgreement(state.Signal.Direction, mtf.Tf4Direction, tf4Weight, ref agreementNumerator, ref agreementSum);
            Indicator18.AccumulateMtfAgreement(state.Signal.Direction, mtf.Tf3Direction, tf3Weight, ref agreementNumerator, ref agreementSum);
            Indicator18.AccumulateMtfAgreement(state.Signal.Direction, mtf.Tf2Direction, tf2Weight, ref agreementNumerator, ref agreementSum);

            // Agreement is the accumulated numerator over the weight sum, and 0 when nothing was
            // accumulated. The multiplier is 1 + 0.22 × agreement, clamped to [0.70, 1.30]; for
            // example, agreement 0.5 gives 1.11, which the consensus bias may then adjust.
            double agreement = agreementSum > 0d ? agreementNumerator / agreementSum : 0d;
            double scoreMultiplier = Math.Max(0.70, Math.Min(1.30, 1d + (agreement * 0.22d)));
            Indicator18.ApplyHigherTimeframeConsensusScoreBias(rt, state.Signal.Direction, mtf, ref scoreMultiplier);
            double operationalScale = Indicator18.ResolveMtfOperationalStabilityScale(rt, mtf);

            // When stability is degraded the multiplier's distance from 1 is shrunk by the scale:
            // 1.11 at scale 0.6 becomes 1.066. Under heavy trim it is also held within [0.82,
            // 1.12], or [0.86, 1.08] when bars are ageing.
            if (operationalScale < 0.999d) {
                scoreMultiplier = 1d + ((scoreMultiplier - 1d) * operationalScale);
                if (mtf.IsHeavyTrim) {
                    double adverseFloor = mtf.AgeingBars > 0 ? 0.86d : 0.82d;
                    double adverseCeiling = mtf.AgeingBars > 0 ? 1.08d : 1.12d;
                    scoreMultiplier = Math.Max(adverseFloor, Math.Min(adverseCeiling, scoreMultiplier));
                }
            }

            qualityState.Mtf.Alignment = mtf.Alignment;
            qualityState.Mtf.Agreement = agreement;
            qualityState.Mtf.ScoreMultiplier = scoreMultiplier;
            state.decision.Score *= scoreMultiplier;

            string classificationSummary = string.IsNullOrWhiteSpace(mtf.Summary) ? "mtfScoreBiasApplied" : mtf.Summary;
            // The summary appends agreement and multiplier to two decimals, and adds the stability
            // scale only when it took effect.
            qualityState.Mtf.Summary = classificationSummary + ";mtfAgreement=" + agreement.ToString("F2") + ";mtfScoreMult=" + scoreMultiplier.ToString("F2") + (operationalScale < 0.999d ? ";mtfOpStability=" + operationalScale.ToString("F2") : string.Empty);
        }

        /// <summary>
        /// Returns a factor in [0.42, 1] that shrinks the MTF bias when frames are sparse, heavily
        /// trimmed or ageing. It is 1 when none of these hold or when the plan's stability weight,
        /// clamped to [0, 1], is zero. Penalties add up, each times the weight: 0.04 per sparse
        /// frame up to 0.24, 0.16 for heavy trim, and 0.06 plus 0.03 per ageing bar up to 0.16.
        /// Example at weight 1 with 2 sparse frames and 3 ageing bars: 1 − 0.08 − 0.15 = 0.77.
        /// </summary>
        private static double ResolveMtfOperationalStabilityScale(global::App.Planning.PlanState rt, global::App.Planning.MtfDecision mtf) {
            if (!mtf.IsHeavyTrim && mtf.SparseFrames <= 0 && !(mtf.AgeingBars > 0)) return 1d;

            double weight = Clamp01(rt.MtfStabilityWeight);
            if (weight <= 0d) return 1d;

            double sparsePenalty = 0d;
            if (mtf.SparseFrames > 0) sparsePenalty = Math.Min(0.24d, mtf.SparseFrames * 0.04d) * weight;

            double heavyTrimPenalty = mtf.IsHeavyTrim ? 0.16d * weight : 0d;
            double ageingPenalty = mtf.AgeingBars > 0 ? Math.Min(0.16d, 0.06d + (mtf.AgeingBars * 0.03d)) * weight : 0d;
            double stabilityScale = 1d - sparsePenalty - heavyTrimPenalty - ageingPenalty;
            return Math.Max(0.42d, Math.Min(1d, stabilityScale));
        }

        /// <summary>
        /// Overload for callers without a plan state; it passes default(PlanState) in its place.
        /// </summary>
        internal static void ApplyClosedBarMtfScoreAdjustment(global::App.Planning.MtfDecision mtf, ref global::App.Planning.Document state) {
            Indicator18.ApplyClosedBarMtfScoreAdjustment(default(global::App.Planning.PlanState), mtf, ref state);
        }

        /// <summary>
        /// Appends the anchor-retention, group-memory and MTF multipliers to the notes only for a
        /// directional signal, and only when each differs from 1 by at least 0.02. The MTF
        /// multiplier must also be positive, which skips a zero multiplier.
        /// </summary>
        private static void AppendClosedBarAdjustmentNotes(ref global::App.Planning.Document state) {
            if (state.Signal.Direction != 0 && (state.Quality.AnchorRetention.Multiplier <= 0.98d || state.Quality.AnchorRetention.Multiplier >= 1.02d))
                state.Notes += ";anchorRetention=" + state.Quality.AnchorRetention.Multiplier.ToString("F2");
            if (state.Signal.Direction != 0 && (state.Quality.GroupMemory.Multiplier <= 0.98d || state.Quality.GroupMemory.Multiplier >= 1.02d))
                state.Notes += ";groupMemory=" + state.Quality.GroupMemory.Multiplier.ToString("F2");
            if (state.Signal.Direction != 0 && state.Quality.Mtf.ScoreMultiplier > 0d && (state.Quality.Mtf.ScoreMultiplier <= 0.98d || state.Quality.Mtf.ScoreMultiplier >= 1.02d))
                state.Notes += ";mtfBias=" + state.Quality.Mtf.ScoreMultiplier.ToString("F2");
        }
    }
}

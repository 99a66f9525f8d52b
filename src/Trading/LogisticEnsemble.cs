/*
 * Scores a diagnostic feature vector by averaging several logistic sub-models. ScoreWithModel
 * picks a group by model kind and checks the vector length. It then calls ScoreSubModel once per
 * sub-model with that sub-model's mean, scale and weight arrays plus three constants. ScoreSeries
 * is the Gamma shortcut. Each sub-model returns a value between 0 and 1, so the equal-weight mean
 * stays in that range. The alias arrays share instances with the first group's arrays.
 */
using System;

namespace Trading
{
    /// <summary>
    /// Ensemble of logistic sub-models that turns a diagnostic feature vector into a normalized score.
    /// </summary>
    public static class LogisticEnsemble
    {
        // Group of three sub-models over 11 inputs
        public const int Group11InputCount = 11;
        public const int Group3ModelCount = 3;
        public const double ScoreOffsetA = 0.72;
        /// <summary>
        /// In ScoreSubModel the Slope constant seeds the linear sum, the Intercept constant
        /// multiplies that sum, and the Bias constant is added last. This gives t = Intercept *
        /// (Slope + sum of weighted z-scores) + Bias.
        /// </summary>
        public const double SubModel1Slope = 1.148576;
        public const double SubModel1Intercept = -0.7288337;
        public const double SubModel1Bias = -0.3331597;
        public const double SubModel2Slope = 1.144394;
        public const double SubModel2Intercept = -0.3092585;
        public const double SubModel2Bias = -0.5564979;
        public const double SubModel3Slope = 1.021702;
        public const double SubModel3Intercept = -0.4185963;
        public const double SubModel3Bias = -0.3537226;

        // Group of five sub-models over 18 inputs
        public const int Group18InputCount = 18;
        public const int Group5ModelCount = 5;
        public const double ScoreOffsetB = 0.42;
        /// <summary>
        /// Second-group sub-models have a negative Slope and Intercept and a positive Bias. With
        /// every input at its mean, sub-model 4 gives t = -0.6918808 * -1.254773 + 0.107961 ≈
        /// 0.976, which makes a score of about 0.274.
        /// </summary>
        public const double SubModel4Slope = -1.254773;
        public const double SubModel4Intercept = -0.6918808;
        public const double SubModel4Bias = 0.107961;
        public const double SubModel5Slope = -1.396658;
        public const double SubModel5Intercept = -0.5060296;
        public const double SubModel5Bias = 0.2151115;
        public const double SubModel6Slope = -1.274777;
        public const double SubModel6Intercept = -0.3780523;
        public const double SubModel6Bias = 0.4265491;
        public const double SubModel7Slope = -1.294007;
        public const double SubModel7Intercept = -0.3672746;
        public const double SubModel7Bias = 0.3466181;
        public const double SubModel8Slope = -1.768729;
        public const double SubModel8Intercept = -0.2339108;
        public const double SubModel8Bias = 0.6218093;

        // Copies of the first group's parameters
        public const int Group11InputCountCopy = 11;
        public const int Group3ModelCountCopy = 3;
        public const double ScoreOffsetC = 0.72;
        /// <summary>
        /// Sub-model 3 of the Gamma branch reads these Copy values, not SubModel3Slope,
        /// SubModel3Intercept and SubModel3Bias. The two sets hold equal values, so editing only
        /// the originals leaves Gamma scores unchanged.
        /// </summary>
        public const double SubModel1SlopeCopy = 1.148576;
        public const double SubModel1InterceptCopy = -0.7288337;
        public const double SubModel1BiasCopy = -0.3331597;
        public const double SubModel2SlopeCopy = 1.144394;
        public const double SubModel2InterceptCopy = -0.3092585;
        public const double SubModel2BiasCopy = -0.5564979;
        public const double SubModel3SlopeCopy = 1.021702;
        public const double SubModel3InterceptCopy = -0.4185963;
        public const double SubModel3BiasCopy = -0.3537226;

        /// <summary>
        /// Scores an 11-value diagnostic vector with the default model group.
        /// </summary>
        public static double ScoreSeries(double[] diag)
        {
            // Requires exactly 11 values. Any other length makes ScoreWithModel throw
            // ArgumentException, and null makes it throw ArgumentNullException.
            return ScoreWithModel(MetaModelKind.Gamma, diag);
        }

        /// <summary>
        /// Transform diagnostic array to normalized score.
        /// </summary>
        /// <param name="type">Model group (Gamma: 11 inputs and three sub-models, Bernoulli: 18 inputs and five sub-models)</param>
        /// <param name="diag">Input array of diagnostic values</param>
        /// <returns>Normalized score (0.0 to 1.0)</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when diag is null</exception>
        /// <exception cref="System.ArgumentException">Thrown when the input count does not fit or the type is unknown</exception>
        public static double ScoreWithModel(MetaModelKind type, double[] diag)
        {
            // Null is rejected before any length check.
            if (diag == null)
                throw new ArgumentNullException(nameof(diag));

            // Any kind other than Gamma and Bernoulli falls through to the exception in the final
            // branch.
            if (type == MetaModelKind.Gamma)
            {
                // The length must match exactly, because ScoreSubModel indexes every parameter
                // array by input position. Longer and shorter vectors are both rejected.
                if (diag.Length != Group11InputCount)
                    throw new ArgumentException($"Too many variables, this formulation assumes only {Group11InputCount} inputs. Received {diag.Length} features.");

                double total = 0.0;
                // Worked example: with every input equal to its entry in Set11AMeans, all z-scores
                // are 0. Then t = -0.7288337 * 1.148576 - 0.3331597 ≈ -1.170, and this sub-model
                // adds about 0.763 to the total.
                total += ScoreSubModel(diag, Set11AMeans, Set11AScales, Set11AWeights,
                    SubModel1Slope, SubModel1Intercept, SubModel1Bias);

                total += ScoreSubModel(diag, Set11BMeans, Set11BScales, Set11BWeights,
                    SubModel2Slope, SubModel2Intercept, SubModel2Bias);

                // This call passes the Copy constants, so it depends on SubModel3SlopeCopy,
                // SubModel3InterceptCopy and SubModel3BiasCopy.
                total += ScoreSubModel(diag, Set11CMeans, Set11CScales, Set11CWeights,
                    SubModel3SlopeCopy, SubModel3InterceptCopy, SubModel3BiasCopy);

                // A plain average in which each sub-model counts equally. Three scores of 0.763,
                // 0.5 and 0.6 give about 0.621.
                return total / 3;  // Number of sub-models in this group
            }
            else if (type == MetaModelKind.Bernoulli)
            {
                if (diag.Length != Group18InputCount)
                    throw new ArgumentException($"Too many variables, this formulation assumes only {Group18InputCount} inputs. Received {diag.Length} features.");

                double total = 0.0;
                // These are the same steps as the Gamma branch, run over 18 inputs with the Set18
                // arrays and sub-model constants 4 to 8.
                total += ScoreSubModel(diag, Set18AMeans, Set18AScales, Set18AWeights,
                    SubModel4Slope, SubModel4Intercept, SubModel4Bias);

                total += ScoreSubModel(diag, Set18BMeans, Set18BScales, Set18BWeights,
                    SubModel5Slope, SubModel5Intercept, SubModel5Bias);

                total += ScoreSubModel(diag, Set18CMeans, Set18CScales, Set18CWeights,
                    SubModel6Slope, SubModel6Intercept, SubModel6Bias);

                total += ScoreSubModel(diag, Set18DMeans, Set18DScales, Set18DWeights,
                    SubModel7Slope, SubModel7Intercept, SubModel7Bias);

                total += ScoreSubModel(diag, Set18EMeans, Set18EScales, Set18EWeights,
                    SubModel8Slope, SubModel8Intercept, SubModel8Bias);

                // This is the equal-weight average of the five sub-model scores, and it stays in
                // the same 0 to 1 range as each of them.
                return total / 5;  // Number of sub-models in this group
            }
            else
            {
                throw new ArgumentException($"Unknown type: {type}");
            }
        }

        /// <summary>
        /// Single logistic sub-model over standardized, weighted inputs.
        /// </summary>
        private static double ScoreSubModel(double[] diag, double[] means, double[] scales,
            double[] weights, double start, double gain, double offset)
        {
            // The parameter named start receives a Slope constant, gain receives an Intercept
            // constant, and offset receives a Bias constant.
            double present = start;

            // Accumulate weighted standardized inputs: weight * (diag - mean) / scale
            for (int i = 0; i < diag.Length; i++)
            {
                // The loop runs over diag's length, so means, scales and weights need at least
                // that many entries. A zero scale would make this term infinite or NaN.
                present += weights[i] * ((diag[i] - means[i]) / scales[i]);
            }

            // Because the link is 1 / (1 + exp(t)), a larger t gives a lower score. t = 0 yields
            // 0.5, t = 2 about 0.119 and t = -2 about 0.881. For a very large t, exp overflows to
            // infinity and the score becomes 0.
            double invt = gain * present + offset;

            // Logistic link function: 1 / (1 + exp(t))
            return 1.0 / (1.0 + Math.Exp(invt));
        }

        // First group, sub-model 1
        public static readonly double[] Set11AMeans = new[]
        {
            6.118954, 2.27451, -1.640523, 3.424837, -0.1733333, 0.8823529, 0.8039216,
            0.8169935, -0.2306258, -29.70626, 0.1764706
        };

        /// <summary>
        /// Each scale divides its centred input, which turns the input into a z-score before
        /// weighting.
        /// </summary>
        public static readonly double[] Set11AScales = new[]
        {
            0.6358312, 1.150364, 28.60404, 1.0828, 0.2349969, 0.3221897, 0.3970286,
            0.3866719, 0.2463649, 41.72214, 0.38122
        };

        /// <summary>
        /// The fifth weight, -1.257718, has the largest magnitude in this sub-model, so the fifth
        /// input moves its score most per unit of z-score.
        /// </summary>
        public static readonly double[] Set11AWeights = new[]
        {
            -0.03129888, -0.04979469, 0.3994225, 0.0631914, -1.257718, 0.1671684, -0.3714981,
            0.02071212, 0.5081865, -0.4876032, 0.1017952
        };

        // First group, sub-model 2
        public static readonly double[] Set11BMeans = new[]
        {
            6.109804, 2.562092, -1.542484, 3.30719, -0.1541176, 0.9150327, 0.8300654,
            0.8431373, -0.2065, -29.61766, 0.1699346
        };

        public static readonly double[] Set11BScales = new[]
        {
            0.6143986, 1.235795, 27.49759, 0.8876866, 0.2282858, 0.2788331, 0.3755754,
            0.3636713, 0.2431052, 42.24113, 0.3755754
        };

        public static readonly double[] Set11BWeights = new[]
        {
            -0.1743679, 0.1651904, -0.3039397, 0.002134481, -0.9474299, 0.2246009, -0.104747,
            0.09456227, 0.165485, -0.5473023, 0.2639487
        };

        // First group, sub-model 3
        public static readonly double[] Set11CMeans = new[]
        {
            6.146753, 2.506494, -4.681818, 3.272727, -0.135974, 0.9155844, 0.8181818,
            0.8181818, -0.2299969, -25.1192, 0.1493506
        };

        public static readonly double[] Set11CScales = new[]
        {
            0.5737967, 1.16912, 37.16158, 0.9416256, 0.1658568, 0.2780101, 0.3856946,
            0.3856946, 0.2112069, 26.02079, 0.3564338
        };

        /// <summary>
        /// The seventh and eighth inputs share the same mean, scale and weight here, so equal
        /// values in those positions contribute identically.
        /// </summary>
        public static readonly double[] Set11CWeights = new[]
        {
            -0.1905631, 0.03850989, 0.2861139, 0.09876043, -1.074056, 0.06925681,
            -0.04390556, -0.04390556, 0.6129418, -0.7032157, 0.1347106
        };

        // Second group, sub-model 4
        public static readonly double[] Set18AMeans = new[]
        {
            9.715894, 2.092715, 1.07947, 1.456954, 0.02887417, -0.2495283, -0.3112583,
            191.9272, 0.04635762, 0.218543, 0.1854305, -0.07367694, -18.84106,
            0.0, 0.2715232, 0.4569536, 0.2847682, 0.0794702
        };

        public static readonly double[] Set18AScales = new[]
        {
            1.887572, 1.093939, 0.2704712, 0.83575, 0.1337515, 1.084614, 0.8928371,
            316.9829, 0.2102584, 0.4132578, 0.3886464, 0.1521201, 26.44377,
            1.0, 0.4447453, 0.4981436, 0.451304, 0.2704712
        };

        /// <summary>
        /// The fourteenth entry has weight 0 with mean 0 and scale 1, so that input adds nothing to
        /// sub-model 4 for finite values.
        /// </summary>
        public static readonly double[] Set18AWeights = new[]
        {
            -0.4270585, 0.3313289, -0.2013465, 0.8676959, 2.28075, -0.0202106, 0.4794477,
            0.04264468, -0.2727342, 0.6821786, -0.6309497, -0.3755938, 0.2314656,
            0.0, 0.0739459, 0.5916275, -0.03942673, -0.5562473
        };

        // Second group, sub-model 5
        public static readonly double[] Set18BMeans = new[]
        {
            9.722449, 2.068027, 0.3265306, 1.489796, 0.02768707, -0.1395273, -0.244898,
            167.9252, 0.04761905, 0.1972789, 0.170068, -0.0391176, -16.98639,
            0.01360544, 0.2653061, 0.4693878, 0.3265306, 0.0952381
        };

        public static readonly double[] Set18BScales = new[]
        {
            1.926747, 1.140831, 9.549843, 0.9062695, 0.1234045, 1.253481, 0.9004295,
            324.6132, 0.2129589, 0.3979446, 0.3756926, 0.1461527, 24.77682,
            0.1158462, 0.4414961, 0.499062, 0.4689439, 0.2935435
        };

        /// <summary>
        /// As in every second-group sub-model, the fifth weight is the largest, ranging across the
        /// group from about 2.28 to 2.73. That input therefore dominates this group's scores.
        /// </summary>
        public static readonly double[] Set18BWeights = new[]
        {
            -0.1965403, 0.4076773, 0.0714068, 0.4885013, 2.345771, -0.05910284, 0.3490482,
            -0.1555977, -0.3330277, 0.2056166, -0.05285524, -0.204838, 0.3670022,
            -0.426894, -0.0962653, 0.1995323, -0.02623666, -0.3080597
        };

        // Second group, sub-model 6
        public static readonly double[] Set18CMeans = new[]
        {
            9.576087, 2.355072, 0.2826087, 1.536232, 0.015, -0.1619384, -0.2971014,
            188.5507, 0.05072464, 0.1956522, 0.1884058, -0.05744643, -18.17391,
            0.01449275, 0.2681159, 0.4710145, 0.2898551, 0.1086957
        };

        public static readonly double[] Set18CScales = new[]
        {
            1.806773, 1.172145, 9.854734, 0.8610696, 0.1394152, 1.255899, 0.8798009,
            349.6711, 0.2194348, 0.3967019, 0.3910359, 0.1615066, 25.59124,
            0.1195103, 0.4429783, 0.4991591, 0.453695, 0.311257
        };

        public static readonly double[] Set18CWeights = new[]
        {
            -0.04621779, 0.3367557, 0.01750475, 0.5788867, 2.733674, -0.06376987, 0.3618706,
            0.08900848, -0.2332259, -0.1143772, 0.2586565, -0.409617, 0.1886816,
            -0.4163373, -0.04924931, -0.03650428, 0.08926658, -0.422126
        };

        // Second group, sub-model 7
        public static readonly double[] Set18DMeans = new[]
        {
            9.684247, 2.369863, 0.3219178, 1.479452, 0.02184932, -0.1187608, -0.1986301,
            198.7123, 0.01369863, 0.1986301, 0.1986301, -0.06993693, -20.63014,
            0.01369863, 0.260274, 0.4383562, 0.2876712, 0.0890411
        };

        public static readonly double[] Set18DScales = new[]
        {
            1.876593, 1.158729, 9.582329, 0.8538324, 0.1389491, 1.227625, 0.9112678,
            341.7822, 0.1162367, 0.3989689, 0.3989689, 0.1700059, 27.20219,
            0.1162367, 0.438784, 0.4961855, 0.452677, 0.2848031
        };

        public static readonly double[] Set18DWeights = new[]
        {
            -0.2097269, 0.5692158, 0.05214037, 0.5295837, 2.35874, 0.1589798, 0.3167424,
            0.06052409, -0.4646599, -0.2366109, 0.1825936, -0.392582, 0.3646671,
            -0.4489019, 0.1389702, 0.4857355, 0.155756, -0.3399069
        };

        // Second group, sub-model 8
        public static readonly double[] Set18EMeans = new[]
        {
            9.718243, 2.162162, 0.2972973, 1.398649, 0.02891892, -0.2513723, -0.3040541,
            157.25, 0.05405405, 0.1891892, 0.1689189, -0.05220825, -15.90541,
            0.01351351, 0.2837838, 0.472973, 0.3108108, 0.07432432
        };

        public static readonly double[] Set18EScales = new[]
        {
            1.926839, 1.121377, 9.513475, 0.8032019, 0.09471247, 0.978942, 0.8827076,
            259.7618, 0.2261243, 0.3916588, 0.3746803, 0.1547356, 21.75612,
            0.1154595, 0.4508332, 0.499269, 0.4628255, 0.262298
        };

        public static readonly double[] Set18EWeights = new[]
        {
            -0.006935888, 0.352802, 0.03482406, 0.3830341, 2.353595, -0.1957663, 0.3420702,
            0.07186246, -0.2113584, 0.2768056, -0.2480537, -0.2232351, 0.2792968,
            -0.3635519, 0.2370226, 0.1419327, 0.1990388, -0.4616376
        };

        // Aliases of the first group's vectors
        public static readonly double[] Set11AMeansAlias = Set11AMeans;
        /// <summary>
        /// Each alias holds the same array instance as its source. Writing an element through
        /// either name changes the parameters that ScoreWithModel uses.
        /// </summary>
        public static readonly double[] Set11AScalesAlias = Set11AScales;
        public static readonly double[] Set11AWeightsAlias = Set11AWeights;
        public static readonly double[] Set11BMeansAlias = Set11BMeans;
        public static readonly double[] Set11BScalesAlias = Set11BScales;
        public static readonly double[] Set11BWeightsAlias = Set11BWeights;
        public static readonly double[] Set11CMeansAlias = Set11CMeans;
        public static readonly double[] Set11CScalesAlias = Set11CScales;
        public static readonly double[] Set11CWeightsAlias = Set11CWeights;
    }
}

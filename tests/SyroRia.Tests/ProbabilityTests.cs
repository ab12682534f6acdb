/*
 * Checks a table-driven integer distribution, a mixture of two normals and a single normal against
 * exact values and against sample statistics from fixed-seed QRand generators, and checks that
 * pre-calculated normal draws repeat from a saved index.
 */
using System;
using Xunit;
using Zenlefen.Probability;
using Zenlefen.Utilities;

namespace Zenlefen.Tests
{
    // One class: SingleNormalPD's pre-calculated draws are static and shared with MixtureModelPD
    public class ProbabilityTests
    {
        [Fact]
        public void TabularIntegerPDFollowsItsTable()
        {
            TabularIntegerPD pd = new TabularIntegerPD(10, 17);
            // Weights 1, 2 and 1 at 10, 14 and 17, with the other values of the range 10 to 17 set
            // to 0, total 4, so p(14) is 2/4.
            pd.DebugSetPDF(10, 1);
            pd.DebugSetPDF(14, 2);
            pd.DebugSetPDF(17, 1);
            for (int x = 11; x <= 16; x++)
                if (x != 14)
                    pd.DebugSetPDF(x, 0);

            Assert.Equal(0.5, pd.p(14));
            Assert.Equal(13, pd.Mean);
            Assert.Equal(2, pd.StdDev);

            QRand r = new QRand(5);
            int[] counts = new int[8];
            // Each of the eight values' frequency over 40000 draws must lie within 0.01 of its
            // probability.
            for (int i = 0; i < 40000; i++)
                counts[pd.GetSample(r) - 10]++;
            for (int x = 10; x <= 17; x++)
                Assert.InRange(counts[x - 10] / 40000.0, pd.p(x) - 0.01, pd.p(x) + 0.01);

            TabularIntegerPD clone = (TabularIntegerPD)pd.Clone();
            clone.DebugSetPDF(11, 4);
            Assert.Equal(0.5, clone.p(11));
            Assert.Equal(0.0, pd.p(11));
        }

        [Fact]
        public void MixtureModelPDWeighsItsNormals()
        {
            MixtureModelPD pd = new MixtureModelPD(3, 0, 10, 1, 2);
            pd.SetMeanAndSD(new[] { 2.0, 8.0 }, new[] { 1.0, 1.0 }, new[] { 0.25, 0.75 });

            // The mean is 0.25 × 2 + 0.75 × 8 = 6.5; at x = 2 the first normal is at its peak and
            // the second is 6 SDs away, a factor exp(-36/2).
            Assert.Equal(6.5, pd.Mean, 12);
            Assert.Equal((0.25 + 0.75 * Math.Exp(-18)) * SingleNormalPD.ONE_OVER_SQRT_2PI, pd.p(2), 12);

            QRand r = new QRand(3);
            double sum = 0;
            for (int i = 0; i < 20000; i++)
                sum += pd.GetSample(r);
            Assert.InRange(sum / 20000, 6.4, 6.6);

            pd.SetMeanAndSD(new[] { 2.0, 8.0 }, new[] { 4.0, 1.0 }, new[] { 1.0, 0.0 });
            // Weights 1 and 0 leave only the normal with SD 4, whose peak density is 1/(4√(2π)).
            Assert.Equal(SingleNormalPD.ONE_OVER_SQRT_2PI / 4, pd.p(2), 12);
        }

        [Fact]
        public void SingleNormalPDSamplesAndRepeatsPreCalculatedDraws()
        {
            SingleNormalPD pd = new SingleNormalPD(5, 2);
            QRand r = new QRand(11);
            double[] samples = new double[20000];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = pd.GetSample(r);
            double mean, sd;
            ZenlefenStats.GetMeanAndStandardDeviation(samples, out mean, out sd);

            Assert.InRange(mean, 4.95, 5.05);
            Assert.InRange(sd, 1.95, 2.05);
            Assert.Equal(SingleNormalPD.ONE_OVER_SQRT_2PI / 2, pd.p(5));

            // The setting is static, so draws for every SingleNormalPD then come from a table
            // filled from QRand(1) and GetSample is passed no generator; restoring the saved index
            // repeats the same two draws, and the null in finally turns the table off for later
            // tests.
            SingleNormalPD.SetToUsePreCalculatedRandomDraws(new QRand(1));
            try
            {
                int index = SingleNormalPD.GetSampleIndexForRandom();
                double first = pd.GetSample(null), second = pd.GetSample(null);
                SingleNormalPD.SetSampleIndexForRandom(index);
                Assert.Equal(first, pd.GetSample(null));
                Assert.Equal(second, pd.GetSample(null));
            }
            finally
            {
                SingleNormalPD.SetToUsePreCalculatedRandomDraws(null);
            }
        }
    }
}

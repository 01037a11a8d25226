/*
 * Tests the filter curve generators by checking sample values at known points and checking that
 * bad arguments make them return false. They also check that the Gaussian kernel is normalized,
 * that energy window levels snap to supported values, and that the ellipsoid mask classifies
 * points correctly. One list, pts, is reused by every curve call. The nine-point rect window check
 * only passes if each generator replaces the list's contents rather than appending to them.
 */
using System.Collections.Generic;
using System.Linq;
using TomoRecon;
using Xunit;

namespace TomoRecon.Tests
{
    public class FilterCurveTests
    {
        [Fact]
        public void CurvesAtKnownPoints()
        {
            var pts = new List<NMPoint>();
            // Butterworth with cutoff 0.5 and 128 samples: the first sample has gain 1, the
            // half-gain value 0.5 is at index 64, and the last sample's frequency is exactly 1.0.
            Assert.True(FilterCurveGenerators.ButterworthFilterCurve(0.5, 5, 128, pts));
            Assert.Equal(128, pts.Count);
            Assert.Equal(1.0, pts[0].m_dY, 9);
            Assert.Equal(0.5, pts[64].m_dY, 9);
            Assert.Equal(1.0, pts[127].m_dX, 9);

            // The Hann curve is still positive one sample before index 64 and is zero at index 64.
            Assert.True(FilterCurveGenerators.HannFilterCurve(0.5, 128, pts));
            Assert.Equal(1.0, pts[0].m_dY, 9);
            Assert.True(pts[63].m_dY > 0);
            Assert.Equal(0.0, pts[64].m_dY, 9);

            Assert.True(FilterCurveGenerators.HammFilterCurve(0.5, 128, pts));
            Assert.Equal(1.0, pts[0].m_dY, 9);
            Assert.Equal(0.0, pts[64].m_dY, 9);

            // With a frequency step of 0.01, index 50 is frequency 0.5, which equals the cutoff,
            // so the gain there must be 0.5.
            Assert.True(FilterCurveGenerators.CWF_ButterworthWindow(0.5, 4, 0.01, pts));
            Assert.Equal(0.5, pts[50].m_dY, 9);
            // the rect window drops to zero at its Nyquist value, in order
            Assert.True(FilterCurveGenerators.CWF_RectWindow(0.5, 0.125, pts));
            // The point 0.5 appears twice, once with gain 1 and once with gain 0, which makes a
            // vertical drop. Sampling in steps of 0.125 then continues to 0.875.
            Assert.Equal(new[] { 0, 0.125, 0.25, 0.375, 0.5, 0.5, 0.625, 0.75, 0.875 }, pts.Select(pt => pt.m_dX));
            Assert.Equal(new[] { 1.0, 1, 1, 1, 1, 0, 0, 0, 0 }, pts.Select(pt => pt.m_dY));
            Assert.True(FilterCurveGenerators.CWF_HannWindow(0.5, 0.01, pts));
            // With step 0.01, index 25 is frequency 0.25, where the Hann window is at half gain,
            // and index 50 is the 0.5 cutoff, where it reaches zero.
            Assert.Equal(0.5, pts[25].m_dY, 9);
            Assert.Equal(0.0, pts[50].m_dY, 9);

            Assert.True(FilterCurveGenerators.MetzFilterCurve(0.5, 5, 128, pts));
            Assert.Equal(128, pts.Count);
            Assert.True(FilterCurveGenerators.WienerFilterCurve(0.5, 5, 128, pts));
            Assert.Equal(128, pts.Count);
        }

        [Fact]
        public void GaussianKernelSumsToOne()
        {
            double[,,] kernel = null;
            // The kernel starts as null and is allocated through ref. Its 5×5×5 entries must sum
            // to 1, and along the third axis the centre must outweigh the edge.
            Assert.True(FilterCurveGenerators.GaussianKernelCurve(new[] { 2.0, 2.0, 3.0 }, new[] { 5, 5, 5 }, 8, ref kernel));
            Assert.Equal(1.0, kernel.Cast<double>().Sum(), 9);
            Assert.True(kernel[2, 2, 2] > kernel[2, 2, 0]);
            // The same ref variable is passed again with a depth of 1, and the smaller kernel must
            // still sum to 1.
            Assert.True(FilterCurveGenerators.GaussianKernelCurve(new[] { 2.0, 2.0, 3.0 }, new[] { 5, 5, 1 }, 8, ref kernel));
            Assert.Equal(1.0, kernel.Cast<double>().Sum(), 9);
        }

        [Fact]
        public void InvalidArgumentsAnswerFalse()
        {
            var pts = new List<NMPoint>();
            double[,,] kernel = null;
            // Each call changes one argument from a valid call: cutoff above 1, zero order, one
            // sample, negative cutoff, 31 as the Metz second argument, cutoff 2, zero cutoff, zero
            // samples, and a zero kernel size.
            Assert.False(FilterCurveGenerators.ButterworthFilterCurve(1.5, 5, 128, pts));
            Assert.False(FilterCurveGenerators.ButterworthFilterCurve(0.5, 0, 128, pts));
            Assert.False(FilterCurveGenerators.HannFilterCurve(0.5, 1, pts));
            Assert.False(FilterCurveGenerators.HammFilterCurve(-0.1, 128, pts));
            Assert.False(FilterCurveGenerators.MetzFilterCurve(0.5, 31, 128, pts));
            Assert.False(FilterCurveGenerators.WienerFilterCurve(2, 5, 128, pts));
            Assert.False(FilterCurveGenerators.CWF_HannWindow(0, 0.01, pts));
            Assert.False(FilterCurveGenerators.CWF_ButterworthWindow(0, 4, 0.01, pts));
            Assert.False(FilterCurveGenerators.NoFilterCurve(0.5, 0, pts));
            Assert.False(FilterCurveGenerators.GaussianKernelCurve(new[] { 1.0, 1.0, 1.0 }, new[] { 5, 0, 5 }, 8, ref kernel));
        }

        [Theory]
        [InlineData(141, 140)]
        [InlineData(75, 80)]
        [InlineData(364, 364)]
        [InlineData(10, 70)]
        [InlineData(600, 511)]
        public void SupportedWindowLevelIsTheNearestLevel(double dValue, double dExpected)
        {
            // Values snap to the closest supported level: 141 goes to 140 and 75 goes to 80.
            // Out-of-range values clamp to the end levels, so 10 goes to 70 and 600 goes to 511.
            Assert.Equal(dExpected, SupportedEnergyWindow.getSupportedWindowLevel(dValue));
        }

        [Fact]
        public void MaskingEllipsoidTellsInsideOutsideAndOn()
        {
            // Half-axes 4, 2 and 1 around (10,10,10): an offset of 2 in x is inside, 3 in y is
            // beyond its half-axis of 2, 1.5 in z is beyond 1, and x = 14 lies exactly on the
            // surface.
            var mask = new MaskingEllipsoid(4, 2, 1, 10, 10, 10);
            Assert.True(mask.IsPointInMask(12, 10, 10));
            Assert.False(mask.IsPointInMask(10, 13, 10));
            Assert.True(mask.IsPointOutsideMask(10, 10, 11.5));
            Assert.True(mask.IsPointOnMask(14, 10, 10));
            // The half-axis setter takes effect on later queries, so x = 13 becomes outside once
            // the x half-axis shrinks to 2.
            mask.HalfLenOfPrincipleAxisAlongX = 2;
            Assert.True(mask.IsPointOutsideMask(13, 10, 10));
        }
    }
}

/*
 * Tests ReconParam and the FilterInfo family. ReconParam checks cover clone depth, how the OSEM
 * system model follows three switches, and how ActiveFilter4Recon routes to a filter by
 * reconstruction type. Filter checks pin the numeric codes, the English and localized display
 * strings, and value equality with matching hash codes.
 */
using System;
using System.Collections.Generic;
using TomoRecon;
using Xunit;

namespace TomoRecon.Tests
{
    public class ReconParamTests
    {
        [Fact]
        public void CloneCopiesTheThreeFilters()
        {
            var original = new ReconParam();
            // Each of the clone's three filters is then changed, and the original's defaults (FWHM
            // 8, cutoff 0.35, third kernel size 5) must survive. This proves that Clone copies the
            // filter objects and not just the references.
            var clone = (ReconParam)original.Clone();

            ((GaussianFilter)clone.FilterInfo4Scatt).FWHM = 12;
            ((FrequencyDomainFilter)clone.FilterInfo4FBP).CutoffFreq = 0.5;
            ((GaussianFilter)clone.FilterInfo4OSEM).KernelSize[2] = 9;

            Assert.Equal(8, ((GaussianFilter)original.FilterInfo4Scatt).FWHM);
            Assert.Equal(0.35, ((FrequencyDomainFilter)original.FilterInfo4FBP).CutoffFreq);
            Assert.Equal(5, ((GaussianFilter)original.FilterInfo4OSEM).KernelSize[2]);

            // Clone must also handle a plain FilterInfo, not only the Gaussian and frequency
            // subclasses, and keep its filter type.
            original.FilterInfo4FBP = new FilterInfo(NMFilterType.FT_NoFilter, NMFilterDim.FD_FD2D);
            Assert.Equal(NMFilterType.FT_NoFilter, ((ReconParam)original.Clone()).FilterInfo4FBP.FilterType);
        }

        [Theory]
        [InlineData(true, true, true, OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN_SCAT_CDR)]
        [InlineData(true, true, false, OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN_SCATTER)]
        [InlineData(true, false, true, OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN_CDR)]
        [InlineData(true, false, false, OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN)]
        [InlineData(false, true, true, OSEM_SYSTEM_MODEL_TYPE.OSEM_CDR)]
        [InlineData(false, true, false, OSEM_SYSTEM_MODEL_TYPE.OSEM_NO_MODEL)]
        public void OSEMModelFollowsTheSwitches(bool bAC, bool bSC, bool bCDR, OSEM_SYSTEM_MODEL_TYPE expected)
        {
            // The cases show that the scatter switch only counts when attenuation correction is
            // on. With AC off, scatter plus CDR gives OSEM_CDR, and scatter alone gives
            // OSEM_NO_MODEL.
            var p = new ReconParam { bEnableAttenCorrection = bAC, bEnableScatterCorrection = bSC, bUseCDRColli = bCDR };
            Assert.Equal(expected, p.OSEMModel);
        }

        [Fact]
        public void ActiveFilterFollowsTheReconType()
        {
            var p = new ReconParam();
            // A new ReconParam routes the active filter to the FBP filter object itself, not to a
            // copy.
            Assert.Same(p.FilterInfo4FBP, p.ActiveFilter4Recon);
            p.eReconType = NMTomoReconType.TRT_OSEM;
            var f = new GaussianFilter(NMFilterDim.FD_SD3D, 6, 3, 3, 3);
            // Under TRT_OSEM the setter stores the very same object into FilterInfo4OSEM.
            p.ActiveFilter4Recon = f;
            Assert.Same(f, p.FilterInfo4OSEM);
            p.eReconType = NMTomoReconType.TRT_NONE;
            // With no reconstruction type the getter throws, and Assert.Throws requires the exact
            // Exception type, not a subclass.
            Assert.Throws<Exception>(() => p.ActiveFilter4Recon);
        }
    }

    public class FilterInfoTests
    {
        [Fact]
        public void FilterCodes()
        {
            // Scatter codes: no filter and Hanning both give 1, Gaussian gives 2, and Butterworth
            // gives 3.
            Assert.Equal(1, new FilterInfo(NMFilterType.FT_NoFilter, NMFilterDim.FD_FD2D).getFilterType4Scatt());
            Assert.Equal(2, new GaussianFilter(NMFilterDim.FD_SD2D, 8, 5, 5, 1).getFilterType4Scatt());
            Assert.Equal(3, new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.3, 5).getFilterType4Scatt());
            Assert.Equal(1, new FrequencyDomainFilter(NMFilterType.FT_Hanning, NMFilterDim.FD_FD2D, 0.3, 5).getFilterType4Scatt());

            var hann2D = new FrequencyDomainFilter(NMFilterType.FT_Hanning, NMFilterDim.FD_FD2D, 0.3, 5);
            // Recon codes: Hanning 2D gives 1 with an F code equal to its enum value, Butterworth
            // 3D gives 5 with an F code of 1, and Gaussian gives 3 in both 2D and 3D.
            Assert.Equal(1, hann2D.getFilterType4Recon());
            Assert.Equal((int)NMFilterType.FT_Hanning, hann2D.getFilterTypeF4Recon());
            var butter3D = new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD3D, 0.3, 5);
            Assert.Equal(5, butter3D.getFilterType4Recon());
            Assert.Equal(1, butter3D.getFilterTypeF4Recon());
            Assert.Equal(3, new GaussianFilter(NMFilterDim.FD_SD2D, 8, 5, 5, 1).getFilterType4Recon());
            Assert.Equal(3, new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5).getFilterType4Recon());
            Assert.Equal(1, new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5).getFilterTypeS4Recon());

            // Each of these combinations throws a plain Exception: a Gaussian with a
            // frequency-domain dimension, Hanning in 3D, and Butterworth with a spatial or 1D
            // dimension.
            Assert.Throws<Exception>(() => new GaussianFilter(NMFilterDim.FD_FD2D, 8, 5, 5, 1).getFilterType4Recon());
            Assert.Throws<Exception>(() => new FrequencyDomainFilter(NMFilterType.FT_Hanning, NMFilterDim.FD_FD3D, 0.3, 5).getFilterType4Recon());
            Assert.Throws<Exception>(() => new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_SD2D, 0.3, 5).getFilterType4Recon());
            Assert.Throws<Exception>(() => new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_SD3D, 0.3, 5).getFilterType4Recon());
            Assert.Throws<Exception>(() => new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD1D, 0.3, 5).getFilterType4Recon());
        }

        [Fact]
        public void FilterTexts()
        {
            // The Gaussian text lists FWHM then the three kernel sizes. The scatter form keeps
            // only the FWHM, and it also drops the space after the Butterworth label.
            Assert.Equal("Gaussian, 8, 5 5 5", new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5).ToString4Recon_Eng());
            Assert.Equal("高斯 8, 5 5 1", new GaussianFilter(NMFilterDim.FD_SD2D, 8, 5, 5, 1).ToString4Recon());
            Assert.Equal("高斯 8", new GaussianFilter(NMFilterDim.FD_SD2D, 8, 5, 5, 1).ToString4Scatt());
            Assert.Equal("Butterworth, 0.35, 7", new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7).ToString4Recon_Eng());
            // Hanning shows only the cutoff, and NoFilter shows neither number.
            Assert.Equal("Hanning, 0.35", new FrequencyDomainFilter(NMFilterType.FT_Hanning, NMFilterDim.FD_FD2D, 0.35, 7).ToString4Recon_Eng());
            Assert.Equal("NoFilter", new FrequencyDomainFilter(NMFilterType.FT_NoFilter, NMFilterDim.FD_FD2D, 0.35, 7).ToString4Recon_Eng());
            Assert.Equal("巴特沃斯 0.35, 7", new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7).ToString4Recon());
            Assert.Equal("巴特沃斯0.35, 7", new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7).ToString4Scatt());
        }

        [Fact]
        public void FilterEquality()
        {
            var g = new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5);
            // The == and != operators compare values, so separately built filters with the same
            // fields are equal, and a change to one kernel size makes them unequal.
            Assert.True(g == new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5));
            Assert.True(g != new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 7));
            Assert.True(g.Equals(new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5)));
            Assert.False(g.Equals(null));

            var b = new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7);
            Assert.True(b.Equals(new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7)));
            Assert.True(b != new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.4, 7));
            Assert.False(b.Equals(new FrequencyDomainFilter(NMFilterType.FT_Hanning, NMFilterDim.FD_FD2D, 0.35, 7)));
            // A different cutoff, a different filter type, or a different subclass each makes two
            // filters unequal, and Equals(null) returns false.
            Assert.False(b.Equals(g));

            // equal filters are one key in a set
            Assert.Single(new HashSet<FilterInfo> { g, new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5) });
            Assert.Single(new HashSet<FilterInfo> { b, new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7) });
        }
    }
}

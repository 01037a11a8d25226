/*
 * Tests the writers that fill parameter-file templates from AlgorithmReconTemplatesPath. Each
 * writer must produce exactly the template's keys, each with a new value. Numbers must be written
 * with a decimal point even under a comma-decimal culture. The writers must return false when
 * their template is absent. Each writer overwrites the same output file in one shared temp
 * directory. The output is then parsed into key/value pairs by keys and compared with the parsed
 * template by assertFilled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NovelPathHelper;
using TomoRecon;
using Xunit;

namespace TomoRecon.Tests
{
    public class ParamFileWriterTests
    {
        /// <summary>
        /// Created once for the class under a "writers" prefix. Both tests write their output here,
        /// and the missing-template test also parks the moved templates here.
        /// </summary>
        static readonly string m_strDir = Directory.CreateTempSubdirectory("writers").FullName;

        // the `Key:= value;` / `Key=value;` / `Key:=value` lines of a parameter file
        static Dictionary<string, string> keys(string strPath)
        {
            // Only lines that contain '=' and do not start with '#' count. "Key:= value;" yields
            // key "Key" (text before the first '=', trailing ':' and spaces removed) and value
            // "value" (text after it, without spaces or the trailing ';'). ToDictionary throws on
            // a repeated key, which is how "written once" is enforced.
            return File.ReadAllLines(strPath).Where(l => l.Contains('=') && !l.StartsWith("#"))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).TrimEnd(':').Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim().TrimEnd(';').Trim());
        }

        // every key of the template is written once, with the given value instead of the template's
        static Dictionary<string, string> assertFilled(string strTemplate, string strOutput)
        {
            var template = keys(Path.Combine(AlgorithmHelper.AlgorithmReconTemplatesPath, strTemplate));
            var written = keys(strOutput);
            // Comparing the sorted key sequences fails on any key that is missing or extra, not
            // just on a value mismatch.
            Assert.Equal(template.Keys.OrderBy(k => k), written.Keys.OrderBy(k => k));
            foreach (var k in template.Keys)
            {
                // The test data must differ from every template placeholder, otherwise an unfilled
                // key would pass as filled.
                Assert.True(template[k] != written[k], k + " keeps the template's value " + template[k]);
                // A comma in any value would reveal a number formatted with the de-DE decimal
                // separator.
                Assert.DoesNotContain(",", written[k]);
            }
            return written;
        }

        [Fact]
        public void EachWriterFillsEveryKeyOfItsTemplate()
        {
            // the algorithms read numbers with a decimal point, whatever the machine's regional settings
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 1,5 for 1.5, so any writer that formats with the current culture
            // produces commas that assertFilled rejects.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally block restores the caller's culture so that later tests on this thread
            // do not run under de-DE.
            try
            {
                string strOut = Path.Combine(m_strDir, "filter.par");
                var filter = new FilterParam
                {
                    strOrigFileName = "a.dat", strOutputFileName = "b.dat", strOutputKernelName = "k.dat", nOrigDataType = 1,
                    nOrigDataOffSet = 11, nFilteredDataOffSet = 12, nKernelDataOffSet = 13, nXDimSize = 14, nYDimSize = 15, nZDimSize = 16,
                    fPixelSize_x = 1.5, fPixelSize_Y = 2.5, fSliceThickness = 3.5, nType = 3, nFilterTypeF = 4, nFilterTypeS = 2,
                    fCutOff = 0.25, nOrder = 6, nFWHM = 9, nXSize = 3, nYSize = 7, nZSize = 9
                };
                // Every writer in this test writes to the same strOut. The later key-set checks
                // only pass if each save replaces the file instead of appending to it.
                Assert.True(FilterParam_InputFile.SaveFilter_InputFile(strOut, filter));
                var w = assertFilled("Filter_Template.par", strOut);
                Assert.Equal("a.dat", w["OrigFileName"]);
                Assert.Equal("16", w["ZDimSize"]);

                var scatter = new EnergyScatterCorrectParam
                {
                    strProjFileName = "p.dat", strScatterFileName = "s.dat", nPrjDataType = 2, usPrjDataOffset = 4, usOutputDataOffset = 8,
                    nPrjXDimSize = 64, nPrjZDimSize = 32, nNumber_of_Frame = 60, nNumber_Of_EnergySize = 3, fLowEnergySize = 17.5,
                    fHighEnergySize = 18.5, fPeakEnergySize = 28, fPrjBinXSize = 4.4, fPrjBinZSize = 4.5, nFilterType = 3,
                    nFilterFWHM = 10, fFilterCutOffFreq = 0.3, nFilterOrder = 5, nOutputFileType = 1
                };
                Assert.True(EnergyScatterCorrectParam_InputFile.SaveScatterCorrection_InputFile(strOut, scatter));
                w = assertFilled("ScatterCorrection_Template.par", strOut);
                Assert.Equal("s.dat", w["ScatteredFileName"]);
                Assert.Equal("60", w["Number_of_Frame"]);

                var mumap = new MuMapParam
                {
                    strCTDataFileName = "ct.dat", strOutputDataName = "mu.dat", nCTDataType = 1, nCTDataOffSet = 3, nOutputDataOffSet = 5,
                    nCTXDimSize = 5, nCTYDimSize = 6, nCTZDimSize = 7, fCTPixelSizeX = 2, fCTPixelSizeY = 3, fCTPixelSizeZ = 4,
                    fCTPositionX = 5, fCTPositionY = 6, fCTPositionZ = 7, fCTEnergy = 120, fSPECTPixelSizeX = 2, fSPECTPixelSizeY = 3,
                    fSPECTSliceThickness = 4, nSPECTXDimSize = 8, nSPECTYDimSize = 9, nSPECTZDimSize = 10, fSPECTPositionX = 1,
                    fSPECTPositionY = 2, fSPECTPositionZ = 3, dSPECTCenterOffsetX = 1, dSPECTCenterOffsetY = 2, dSPECTCenterOffsetZ = 3,
                    fSPECTEnergy = 140, strRegistMatrixName = "r.matrix"
                };
                Assert.True(MuMapParam_InputFile.SaveMuMap_InputFile(strOut, mumap));
                w = assertFilled("AttenCorrection_Template.par", strOut);
                // This key is written as MuMap.par in the template directory, not as
                // strOutputDataName.
                Assert.Equal(Path.Combine(AlgorithmHelper.AlgorithmReconTemplatesPath, "MuMap.par"), w["AttenuationCoefName"]);
                // fCTEnergy 120 is written with nine decimals and a point, despite the German
                // culture.
                Assert.Equal("120.000000000", w["CTHighVoltage"]);

                var fbp = new FBPReconParam
                {
                    strProjectionFileName = "p.dat", strOutputImageFileName = "i.dat", nPrjXDimSize = 64, nPrjZDimSize = 32,
                    nNumOfPrjViews = 60, nNumOfGates = 8, nPrjDataType = 1, nPrjDataOffSet = 2, nOutputDataOffSet = 3, fPrjBinSize = 4.4,
                    fPrjSliceThickness = 4.5, nAngleRangeOfSimpleOrbit = 180, nStartAngleOfSimpleOrbit = 45, nUseComplexOrbit = 1,
                    strCpOrbitFileName = "o.orbit"
                };
                Assert.True(FBPReconParam_InputFile.SaveFBP_TomoReconInputFile(strOut, fbp));
                w = assertFilled("FBP_Recon_Template.par", strOut);
                // Integers are written as plain digits, so 60 reads back as "60".
                Assert.Equal("60", w["NumOfPrjViews"]);

                var osem = new OSEMReconParam
                {
                    strProjectionFileName = "p.dat", strScatter_Prj_Est_File = "s.dat", nPrjDataOffSet = 2, nPrjDataType = 4,
                    nPrjXDimSize = 64, nPrjZDimSize = 32, nNumOfPrjViews = 60, nNumofGates = 8, fPrjBinSize = 4.4, fPrjSliceThickness = 4.5,
                    fAngleRangeOfSimpleOrbit = 180, fStartAngleOfSimpleOrbit = 45, nUseComplexOrbit = 1, dColFaceToCenterOfFOV = 200,
                    strCpOrbitFileName = "o.orbit", strOutputImageFileName = "i.dat", nOutput_Image_Header_OffSet = 3,
                    fImage_Pixel_Width = 4.4, fImage_Pixel_Height = 4.5, nIterations = 6, nNumber_of_Views_Per_Subset = 4, nSystem_Model = 2,
                    strAtnMap_File_Name = "mu.dat", nOAtnMap_Data_Header_OffSet = 5, fGap = 4, fCollimator_Hole_Length = 24,
                    fCollimator_Hole_Diameter = 2, fIntrinsic_FWHM = 3.5
                };
                Assert.True(OSEMReconParam_InputFile.SaveOSEM_TomoReconInputFile(strOut, osem));
                w = assertFilled("OSEM_Recon_Template.par", strOut);
                Assert.Equal("s.dat", w["Scatter_Prj_Est_File"]);
                // The OSEM writer fills its template the same way, and the scatter-estimate and
                // subset-size fields appear under their own keys.
                Assert.Equal("4", w["Number_of_Views_Per_Subset"]);

                var acr = new AutoCardiacReorientationParams
                {
                    strInputRawDataPathFileName = "in.dat", nInputOffset = 1, nWidth = 64, nHeight = 65, nNumberOfSlices = 32,
                    dPixelSpaceingAlongX = 4.4, dPixelSpaceingAlongY = 4.5, dPixelSpaceingAlongZ = 4.6, nManufacturerID = 2,
                    strOutputParameterPathFileName = "out.par", nWriteResultImage = 0, nOutputOffset = 2, strRotatedDataPathFileName = "rot.dat"
                };
                Assert.True(AutoCardiacReorientationParams_InputFile.SaveCardiacReorientation_InputFile(strOut, acr));
                w = assertFilled("AutoCardiacReorientation.par", strOut);
                // The reorientation writer copies the rotated-data path verbatim.
                Assert.Equal("rot.dat", w["RotatedDataPathFileName"]);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AMissingTemplateAnswersFalse()
        {
            // Only these four writers are checked for a missing template, and the FBP and OSEM
            // templates are left in place.
            string[] names = { "Filter_Template.par", "ScatterCorrection_Template.par", "AttenCorrection_Template.par", "AutoCardiacReorientation.par" };
            string strOut = Path.Combine(m_strDir, "missing.par");
            foreach (var n in names)
            {
                // The templates are moved into the temp directory rather than deleted, so the
                // finally block can move them back. Under xUnit's defaults, tests in one class do
                // not run in parallel, so the other writer test never sees them missing.
                File.Move(Path.Combine(AlgorithmHelper.AlgorithmReconTemplatesPath, n), Path.Combine(m_strDir, n));
            }
            try
            {
                // Default-constructed parameters are enough here, because the false result comes
                // from the absent template, not from the field values.
                Assert.False(FilterParam_InputFile.SaveFilter_InputFile(strOut, new FilterParam()));
                Assert.False(EnergyScatterCorrectParam_InputFile.SaveScatterCorrection_InputFile(strOut, new EnergyScatterCorrectParam()));
                Assert.False(MuMapParam_InputFile.SaveMuMap_InputFile(strOut, new MuMapParam()));
                Assert.False(AutoCardiacReorientationParams_InputFile.SaveCardiacReorientation_InputFile(strOut, new AutoCardiacReorientationParams()));
            }
            finally
            {
                foreach (var n in names)
                {
                    File.Move(Path.Combine(m_strDir, n), Path.Combine(AlgorithmHelper.AlgorithmReconTemplatesPath, n));
                }
            }
        }
    }
}

/*
 * Fills an FBP reconstruction parameter file from a template. Each template line is scanned for
 * one of the setting markers; a matching line is replaced by that marker followed by the matching
 * value from an FBPReconParam, and every other line is copied through unchanged. The enum and the
 * marker array are parallel. The loop index picks the marker by position and is then cast to the
 * enum to pick the value, so both lists must keep the same order and length.
 */
using System;
using System.Linq;
using System.Text;
using NovelPathHelper;
using System.IO;
using System.Globalization;

namespace TomoRecon
{
    public class FBPReconParam_InputFile
    {

        /// <summary>
        /// Values index FBP_RECON_SETTING_STRING and drive the switch in
        /// SaveFBP_TomoReconInputFile; FBP_TOTAL_NUMBER is the count (15) and bounds the marker
        /// loop.
        /// </summary>
        public enum FBP_RECON_SETTING : int
        {
            FBP_ProjectionFileName = 0,
            FBP_OutputImageFileName,
            FBP_PrjXDimSize,
            FBP_PrjZDimSize,
            FBP_NumOfPrjViews,
            FBP_NumofGates,
            FBP_PrjDataType,
            FBP_PrjDataOffSet,
            FBP_OutputDataOffSet,
            FBP_PrjBinSize,
            FBP_PrjSliceThickness,
            FBP_AngleRangeOfSimpleOrbit,
            FBP_StartAngleOfSimpleOrbit,
            FBP_UseComplexOrbit,
            FBP_CpOrbitFileName,

            FBP_TOTAL_NUMBER
        };

        /// <summary>
        /// Markers are matched as case-sensitive substrings of a template line, so none may be
        /// contained in another; the "?" in the UseComplexOrbit marker is literal text.
        /// </summary>
        public static readonly string[] FBP_RECON_SETTING_STRING =
        {
            "ProjectionFileName:=",
            "OutputImageFileName:=",
            "PrjXDimSize:=",
            "PrjZDimSize:=",
            "NumOfPrjViews:=",
            "NumofGates:=",
            "PrjDataType:=",
            "PrjDataOffSet:=",
            "OutputDataOffSet:=",
            "PrjBinSize:=",
            "PrjSliceThickness:=",
            "AngleRangeOfSimpleOrbit:=",
            "StartAngleOfSimpleOrbit:=",
            "UseComplexOrbit?:=",
            "CpOrbitFileName:=",
        };

        public static bool SaveFBP_TomoReconInputFile(string strFilePath, FBPReconParam fbpParam)
        {
            // The template path is fixed under AlgorithmHelper.AlgorithmReconTemplatesPath, and
            // the reader is opened first. A missing template therefore throws before the output
            // file is created or truncated by FileMode.Create.
            string strTomoConfigTemplate = AlgorithmHelper.AlgorithmReconTemplatesPath + "/FBP_Recon_Template.par";
            using StreamReader reader = new StreamReader(strTomoConfigTemplate, Encoding.Default);
            using FileStream fStream = new FileStream(strFilePath, FileMode.Create);
            using StreamWriter writer = new StreamWriter(fStream);

            string strReadLine = "";

            // Reads until the end of the template; every output line ends with "\n", whatever line
            // ending the template used.
            while ((strReadLine = reader.ReadLine()) != null)
            {
                bool bFlag = false;

                // Only spaces are trimmed, and tabs stay; the Contains test below does not depend
                // on either.
                string strHead = strReadLine.Trim(' ');

                // Markers are tested in enum order and the first match wins; the break after
                // writing ends this loop.
                for (int i = 0; i < (int)FBP_RECON_SETTING.FBP_TOTAL_NUMBER; i++)
                {
                    string strInputMark = FBP_RECON_SETTING_STRING[i].Trim(' ');
                    if (strHead.Contains(strInputMark))
                    {
                        bFlag = true;
                        // The whole template line is dropped and rebuilt. For example,
                        // "PrjXDimSize:= 0;" with nPrjXDimSize 256 becomes "PrjXDimSize:= 256;".
                        writer.Write(FBP_RECON_SETTING_STRING[i] + " ");

                        switch ((FBP_RECON_SETTING)i)
                        {
                            case FBP_RECON_SETTING.FBP_ProjectionFileName:
                                writer.Write(fbpParam.strProjectionFileName);
                                break;
                            case FBP_RECON_SETTING.FBP_OutputImageFileName:
                                writer.Write(fbpParam.strOutputImageFileName);
                                break;
                            case FBP_RECON_SETTING.FBP_PrjXDimSize:
                                writer.Write(fbpParam.nPrjXDimSize);
                                break;
                            case FBP_RECON_SETTING.FBP_PrjZDimSize:
                                writer.Write(fbpParam.nPrjZDimSize);
                                break;
                            case FBP_RECON_SETTING.FBP_NumOfPrjViews:
                                writer.Write(fbpParam.nNumOfPrjViews);
                                break;
                            case FBP_RECON_SETTING.FBP_NumofGates:
                                writer.Write(fbpParam.nNumOfGates);
                                break;
                            case FBP_RECON_SETTING.FBP_PrjDataType:
                                writer.Write(fbpParam.nPrjDataType);
                                break;
                            case FBP_RECON_SETTING.FBP_PrjDataOffSet:
                                writer.Write(fbpParam.nPrjDataOffSet);
                                break;
                            case FBP_RECON_SETTING.FBP_OutputDataOffSet:
                                writer.Write(fbpParam.nOutputDataOffSet);
                                break;
                            case FBP_RECON_SETTING.FBP_PrjBinSize:
                                // Floating values use invariant culture with nine decimals, so 0.5
                                // is written "0.500000000" with a dot on any machine locale.
                                writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", fbpParam.fPrjBinSize));
                                break;
                            case FBP_RECON_SETTING.FBP_PrjSliceThickness:
                                writer.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", fbpParam.fPrjSliceThickness));
                                break;
                            case FBP_RECON_SETTING.FBP_AngleRangeOfSimpleOrbit:
                                writer.Write(fbpParam.nAngleRangeOfSimpleOrbit);
                                break;
                            case FBP_RECON_SETTING.FBP_StartAngleOfSimpleOrbit:
                                writer.Write(fbpParam.nStartAngleOfSimpleOrbit);
                                break;
                            case FBP_RECON_SETTING.FBP_UseComplexOrbit:
                                writer.Write(fbpParam.nUseComplexOrbit);
                                break;
                            case FBP_RECON_SETTING.FBP_CpOrbitFileName:
                                writer.Write(fbpParam.strCpOrbitFileName);
                                break;
                        }

                        writer.Write(";\n");

                        break;
                    }
                }
                // Lines with no marker, blank ones included, are written back exactly as read.
                if (!bFlag)
                {
                    writer.Write(strReadLine + "\n");
                }
            }
            writer.Flush();
            writer.Close();
            fStream.Close();
            reader.Close();
            // Returns true on every path that completes; I/O failures come out as exceptions
            // rather than as false.
            return true;
        }
    }
}

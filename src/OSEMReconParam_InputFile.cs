/*
 * Builds an OSEM reconstruction parameter file by copying a template file line by line and filling
 * in values from an OSEMReconParam object. The enum and the string array run in parallel: enum
 * value i selects the key text at index i, so both must keep the same order and length. Each
 * template line that begins with a known key is rewritten as that key, the formatted value and
 * ";\n". Every other line is copied unchanged, so the template decides which keys appear and in
 * what order.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace TomoRecon
{
    public class OSEMReconParam_InputFile
    {
        /// <summary>
        /// Each member is an index into SPECT_OSEM_RECON_SETTING_STRING. OSEM_TOTAL_NUMBER comes
        /// last and equals the key count (28); it serves as the loop bound, not as a key.
        /// </summary>
        public enum SPECT_OSEM_RECON_SETTING
        {
            OSEM_ProjectionFileName = 0,
            OSEM_Scatter_Prj_Est_File,
            OSEM_PrjXDimSize,
            OSEM_PrjZDimSize,
            OSEM_NumOfPrjViews,
            OSEM_NumofGates,
            OSEM_PrjDataType,
            OSEM_PrjDataOffSet,
            OSEM_PrjBinSize,
            OSEM_PrjSliceThickness,
            OSEM_AngleRangeOfSimpleOrbit,
            OSEM_StartAngleOfSimpleOrbit,
            OSEM_UseComplexOrbit,
            OSEM_ColFace_To_CenterOfFOV,
            OSEM_CpOrbitFileName,
            OSEM_OutputImageFileName,
            OSEM_Output_Image_Header_OffSet,
            OSEM_Image_Pixel_Width,
            OSEM_Image_Pixel_Height,
            OSEM_Iterations, 
            OSEM_Number_of_Views_Per_Subset,
            OSEM_System_Model,
            OSEM_AtnMap_File_Name, 
            OSEM_AtnMap_Data_Header_OffSet,
            OSEM_Gap,
            OSEM_Collimator_Hole_Length,
            OSEM_Collimator_Hole_Diameter,
            OSEM_Intrinsic_FWHM,
            OSEM_TOTAL_NUMBER          
        }
        /// <summary>
        /// Each key ends with '=', so a line that starts with one key cannot also start with a
        /// different key. Matching therefore selects one key per line.
        /// </summary>
        public static readonly string[] SPECT_OSEM_RECON_SETTING_STRING = {
            "ProjectionFileName=",
            "Scatter_Prj_Est_File=",
            "PrjXDimSize=",
            "PrjZDimSize=",
            "NumOfPrjViews=",
            "NumofGates=",
            "PrjDataType=",
            "PrjDataOffSet=",
            "PrjBinSize=",
            "PrjSliceThickness=",
            "AngleRangeOfSimpleOrbit=",
            "StartAngleOfSimpleOrbit=",
            "UseComplexOrbit=",
            "ColFace_To_CenterOfFOV=",
            "CpOrbitFileName=",
            "OutputImageFileName=",
            "Output_Image_Header_OffSet=",
            "Image_Pixel_Width=",
            "Image_Pixel_Height=",
            "Iterations=",
            "Number_of_Views_Per_Subset=",
            "System_Model=",
            "AtnMap_File_Name=",
            "AtnMap_Data_Header_OffSet=",
            "Gap=",
            "Collimator_Hole_Length=",
            "Collimator_Hole_Diameter=",
            "Intrinsic_FWHM="
        };

        /// <summary>
        /// Creates or overwrites strFilePath (FileMode.Create) and returns true once the whole
        /// template has been copied. Errors opening or reading either file are thrown to the caller
        /// rather than reported through the return value.
        /// </summary>
        public static bool SaveOSEM_TomoReconInputFile(string strFilePath, OSEMReconParam osemParam)
        {
            // The template file supplies the layout, comments and order of keys. Only its matching
            // lines get new values.
            string strPath = NovelPathHelper.AlgorithmHelper.AlgorithmReconTemplatesPath + "/OSEM_Recon_Template.par";
            using StreamReader sr = new StreamReader(strPath, System.Text.Encoding.Default);

            using FileStream fs = new FileStream(strFilePath, FileMode.Create);
            using StreamWriter sw = new StreamWriter(fs);

            string line;
            while ((line = sr.ReadLine()) != null)
            {
                bool bIsDealWith = false;
                // Only spaces are trimmed, so a key line indented with a tab fails StartsWith and
                // is copied as it stands.
                string strTempLine = line.Trim(' ');
                for (int ii = 0; ii < (int)SPECT_OSEM_RECON_SETTING.OSEM_TOTAL_NUMBER; ii++)
                {
                    string strTemPara = SPECT_OSEM_RECON_SETTING_STRING[ii].Trim(' ');
                    // A match needs the trimmed line to begin with the key. A key that appears
                    // later in a line, such as inside a comment, does not count.
                    if (strTempLine.Contains(strTemPara) && strTempLine.StartsWith(strTemPara))
                    {
                        bIsDealWith = true;
                        // The key is taken from the array, not the template, so leading spaces and
                        // any text after '=' on the template line are dropped.
                        sw.Write(SPECT_OSEM_RECON_SETTING_STRING[ii]);
                        switch ((SPECT_OSEM_RECON_SETTING)ii)
                        {
                            // A null string field writes nothing, which leaves an empty value
                            // after the key.
                            case SPECT_OSEM_RECON_SETTING.OSEM_ProjectionFileName: sw.Write(osemParam.strProjectionFileName); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_PrjXDimSize: sw.Write(osemParam.nPrjXDimSize); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_PrjZDimSize: sw.Write(osemParam.nPrjZDimSize); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_NumOfPrjViews: sw.Write(osemParam.nNumOfPrjViews); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_NumofGates: sw.Write(osemParam.nNumofGates); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_PrjDataType: sw.Write(osemParam.nPrjDataType); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_PrjDataOffSet: sw.Write(osemParam.nPrjDataOffSet); break;
                            // Invariant culture keeps '.' as the decimal separator whatever the
                            // machine locale. With F9, a bin size of 4.42 is written as
                            // "4.420000000".
                            case SPECT_OSEM_RECON_SETTING.OSEM_PrjBinSize: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", osemParam.fPrjBinSize)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_PrjSliceThickness: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", osemParam.fPrjSliceThickness)); break;
                            // Angles and the distances below use F2, so 360 becomes "360.00" and
                            // 12.345 is rounded to "12.35".
                            case SPECT_OSEM_RECON_SETTING.OSEM_AngleRangeOfSimpleOrbit: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.fAngleRangeOfSimpleOrbit)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_StartAngleOfSimpleOrbit: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.fStartAngleOfSimpleOrbit)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_UseComplexOrbit: sw.Write(osemParam.nUseComplexOrbit); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_ColFace_To_CenterOfFOV: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.dColFaceToCenterOfFOV)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_CpOrbitFileName: sw.Write(osemParam.strCpOrbitFileName); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_OutputImageFileName: sw.Write(osemParam.strOutputImageFileName); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Output_Image_Header_OffSet: sw.Write(osemParam.nOutput_Image_Header_OffSet); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Image_Pixel_Width: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", osemParam.fImage_Pixel_Width)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Image_Pixel_Height: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", osemParam.fImage_Pixel_Height)); break;

                            case SPECT_OSEM_RECON_SETTING.OSEM_Iterations: sw.Write(osemParam.nIterations); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Number_of_Views_Per_Subset: sw.Write(osemParam.nNumber_of_Views_Per_Subset); break;

                            case SPECT_OSEM_RECON_SETTING.OSEM_System_Model: sw.Write(osemParam.nSystem_Model); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_AtnMap_File_Name: sw.Write(osemParam.strAtnMap_File_Name); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_AtnMap_Data_Header_OffSet: sw.Write(osemParam.nOAtnMap_Data_Header_OffSet); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Gap: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.fGap)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Collimator_Hole_Length: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.fCollimator_Hole_Length)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Collimator_Hole_Diameter: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.fCollimator_Hole_Diameter)); break;
                            case SPECT_OSEM_RECON_SETTING.OSEM_Intrinsic_FWHM: sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F2}", osemParam.fIntrinsic_FWHM)); break;
                            // This case sits last in the switch but matches the second key; switch
                            // order has no effect on the output.
                            case SPECT_OSEM_RECON_SETTING.OSEM_Scatter_Prj_Est_File: sw.Write(osemParam.strScatter_Prj_Est_File); break;

                        }
                        // Every replaced line ends with ';' and a bare '\n' rather than
                        // Environment.NewLine.
                        sw.Write(";\n");

                        // Stops at the first matching key, so a line can be rewritten at most
                        // once.
                        break;
                    }
                }
                // A line that matched no key, including a blank line, is copied with its original
                // spacing and a '\n' line ending.
                if (!bIsDealWith)
                {
                    sw.Write(line + "\n");
                }
            }
            // Flushes and closes the streams explicitly before returning. The using declarations
            // dispose them again when the method's scope ends.
            sw.Flush();
            sw.Close();
            fs.Close();
            sr.Close();
            return true;
        }

    }


}

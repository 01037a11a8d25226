/*
 * Writes the scatter-correction parameter file that an external algorithm reads, by copying a
 * template file line by line and replacing every recognised "key:=" line with a value taken from
 * an EnergyScatterCorrectParam. The enum's ordinal values index the key string array, and the
 * switch casts the found index back to the enum, so the two lists must keep the same order and
 * length. EnergyScatterCorrectParam holds the values with their defaults. It can be filled from a
 * proto message plus a parent directory, and it can flatten its values into one underscore-joined
 * string. Saving reports failure by returning false and writing to the debug output and the
 * console, never by throwing.
 */
using System.Diagnostics;
using System;
using System.IO;
using System.Globalization;
using System.Text;
using NovelImageObjectNS;
using NovelPathHelper;

namespace TomoRecon
{
    /// <summary>
    /// 散射校正算法参数描述信息: 实际参数参照文档《TomoRecon_USER_MANUAL》
    /// </summary>
    public class EnergyScatterCorrectParam_InputFile
    {
        // 算法包接口需要用到的字段
        public enum SCATTERCORRECTION_SETTING
        {
            /// <summary>
            /// Ordinals 0 to 18 are positions in SCATTERCORRECTION_SETTING_STRING; TOTAL_NUMBER
            /// comes out as 19, the array's length, and no switch case handles it.
            /// </summary>
            SCATTERCORRECTION_ProjectionFileName = 0,
            SCATTERCORRECTION_ScattererFileName,

            SCATTERCORRECTION_Proj_Data_Type,
            SCATTERCORRECTION_Proj_Data_Header_Offset,
            SCATTERCORRECTION_Output_Data_Header_OffSet,
            SCATTERCORRECTION_PrjXDimSize,
            SCATTERCORRECTION_PrjZDimSize,
            SCATTERCORRECTION_Number_of_Frame,
            SCATTERCORRECTION_Number_of_EnergySize,
            SCATTERCORRECTION_LowEnergySize,
            SCATTERCORRECTION_HighEnergySize,
            SCATTERCORRECTION_PeakEnergySize,
            SCATTERCORRECTION_Prj_Bin_XSize,
            SCATTERCORRECTION_Prj_Bin_ZSize,
            SCATTERCORRECTION_FilterType,
            SCATTERCORRECTION_FilterFWHM,
            SCATTERCORRECTION_FilterCutOffFreq,
            SCATTERCORRECTION_FilterOrder,
            SCATTERCORRECTION_OUTPUTTYPE,

            SCATTERCORRECTION_TOTAL_NUMBER,
        };

        /// <summary>
        /// Keys as they appear in the template, in enum order; the file key and the enum name need
        /// not agree, e.g. the Prj_Bin_ZSize entry matches "Prj_Slice_Thickness:=" and the
        /// ScattererFileName entry matches "ScatteredFileName:=".
        /// </summary>
        static public readonly string[] SCATTERCORRECTION_SETTING_STRING = new string[] {"ProjectionFileName:=",
																			"ScatteredFileName:=", 
 
																			"Proj_Data_Type:=", 
																			"Proj_Data_Header_OffSet:=",
			                                                                "Output_Data_Header_OffSet:=",
			                                                                "PrjXDimSize:=",
			                                                                "PrjZDimSize:=",
			                                                                "Number_of_Frame:=",
			                                                                "Number_of_EnergySize:=",
			                                                                "LowEnergySize:=",
			                                                                "HighEnergySize:=",
			                                                                "PeakEnergySize:=",
			                                                                "Prj_Bin_XSize:=",
			                                                                "Prj_Slice_Thickness:=",
			                                                                "FilterType:=",
			                                                                "FWHM:=",
			                                                                "CutOff:=",
			                                                                "Order:=",
			                                                                "OutputFileType:=",
		};

        /// <summary>
        /// 更新param文件
        /// </summary>
        /// <param name="strFilePath">重建参数文件目录</param>
        /// <param name="param">更新后的重建参数</param>
        /// <returns>返回更新是否成功</returns>
        public static bool SaveScatterCorrection_InputFile(string strFilePath, EnergyScatterCorrectParam param)
        {
            // The template lives in the algorithm template directory; a missing template returns
            // false before any output file is created or truncated.
            String strExeParPath = AlgorithmHelper.AlgorithmReconTemplatesPath + "/ScatterCorrection_Template.par";
            if (!File.Exists(strExeParPath))
            {
                Debug.WriteLine("散射校正模板参数文件不存在，读取路径为：" + strExeParPath);
                Console.WriteLine("散射校正模板参数文件不存在，读取路径为：" + strExeParPath);
                return false;
            }
            try
            {
                //使用模板文件更新，不会忽视任何前缀，避免参数丢失。
                using (StreamReader sr = new StreamReader(strExeParPath, Encoding.Default))
                {
                    // Opening the writer creates the output file, or truncates it if it exists,
                    // before any template line is read.
                    using (StreamWriter sw = new StreamWriter(strFilePath))
                    {
                        String strLine = "";
                        while (!sr.EndOfStream)
                        {
                            bool bFoundMatching = false;
                            strLine = sr.ReadLine();
                            // The trimmed copy is used only for matching; unmatched lines are
                            // written out with their original spacing.
                            string tmpLine = strLine.Trim(' ');
                            // Matching is a substring test, and the first key in array order found
                            // anywhere in the line wins, so a key that appears inside a comment
                            // line also causes a replacement.
                            int nFoundID = Array.FindIndex(SCATTERCORRECTION_SETTING_STRING, 0, (str) => { return tmpLine.Contains(str); });
                            if (nFoundID != -1)
                            {
                                bFoundMatching = true;
                                // The whole matched line is rebuilt as key, space, new value and
                                // ";", so the template's old value and any trailing text on that
                                // line are dropped; e.g. "  FWHM:= 4; note" becomes "FWHM:= 8;"
                                // with the default nFilterFWHM of 8.
                                sw.Write(SCATTERCORRECTION_SETTING_STRING[nFoundID] + " ");
                                switch ((SCATTERCORRECTION_SETTING)nFoundID)
                                {
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_ProjectionFileName:
                                        sw.Write(param.strProjFileName);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_ScattererFileName:
                                        sw.Write(param.strScatterFileName);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Proj_Data_Type:
                                        sw.Write(param.nPrjDataType);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Proj_Data_Header_Offset:
                                        sw.Write(param.usPrjDataOffset);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Output_Data_Header_OffSet:
                                        sw.Write(param.usOutputDataOffset);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_PrjXDimSize:
                                        sw.Write(param.nPrjXDimSize);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_PrjZDimSize:
                                        sw.Write(param.nPrjZDimSize);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Number_of_Frame:
                                        sw.Write(param.nNumber_of_Frame);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Number_of_EnergySize:
                                        sw.Write(param.nNumber_Of_EnergySize);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_LowEnergySize:
                                        // Invariant culture keeps '.' as the decimal separator
                                        // whatever the machine's locale, and F9 fixes nine
                                        // fraction digits, e.g. 1.5 is written "1.500000000".
                                        sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fLowEnergySize));
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_HighEnergySize:
                                        sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fHighEnergySize));
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_PeakEnergySize:
                                        sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fPeakEnergySize));
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Prj_Bin_XSize:
                                        sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fPrjBinXSize));
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_Prj_Bin_ZSize:
                                        // fPrjBinZSize is written under the
                                        // "Prj_Slice_Thickness:=" key.
                                        sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fPrjBinZSize));
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_FilterType:
                                        sw.Write(param.nFilterType);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_FilterFWHM:
                                        sw.Write(param.nFilterFWHM);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_FilterCutOffFreq:
                                        // With the default fFilterCutOffFreq, built from the float
                                        // literal 0.1f, the stored double is about 0.1000000015,
                                        // so this writes "0.100000001".
                                        sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fFilterCutOffFreq));
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_FilterOrder:
                                        sw.Write(param.nFilterOrder);
                                        break;
                                    case SCATTERCORRECTION_SETTING.SCATTERCORRECTION_OUTPUTTYPE:
                                        sw.Write(param.nOutputFileType);
                                        break;
                                }
                                sw.Write(";");
                                // Matched lines end in a bare "\n", while copied lines use
                                // WriteLine's Environment.NewLine, so on Windows the output mixes
                                // both line endings.
                                sw.Write("\n");
                            }

                            // Every line without a key, including blank and comment lines, is
                            // passed through unchanged, so template content is never lost.
                            if (!bFoundMatching)
                            {
                                sw.WriteLine(strLine);
                            }
                        }
                        sw.Flush();
                        sw.Close();
                        sr.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // When an exception occurs, the output file has already been truncated and may
                // hold only the lines written before the failure.
                Debug.WriteLine("读写散射校正参数文件错误，异常信息为：" + ex.ToString());
                Console.WriteLine("读写散射校正参数文件错误，异常信息为：" + ex.ToString());
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// 散射校正算法参数所需要的描述信息
    /// </summary>
    public class EnergyScatterCorrectParam
    {
        /// <summary>
        /// Value holder passed to SaveScatterCorrection_InputFile; each field is written under the
        /// key its switch case names.
        /// </summary>
        public String strProjFileName = "scatt_in.dummy";
        public String strScatterFileName = "scatt_out.dummy";

        /// <summary>
        /// The integers are written with plain TextWriter.Write and the doubles with F9 invariant
        /// formatting, so their text forms in the parameter file differ.
        /// </summary>
        public int nPrjDataType = 1;
        public UInt16 usPrjDataOffset = 0;
        public UInt16 usOutputDataOffset = 0;
        public int nPrjXDimSize = 0;
        public int nPrjZDimSize = 0;
        public int nNumber_of_Frame = 0;
        public int nNumber_Of_EnergySize = 0;
        public double fLowEnergySize = 0;
        public double fHighEnergySize = 0;
        public double fPeakEnergySize = 0;
        public double fPrjBinXSize = 0;
        public double fPrjBinZSize = 0;
        public int nFilterType = 2;
        public int nFilterFWHM = 8 ;
        /// <summary>
        /// The literal is a float widened to double, so the stored value is not exactly 0.1;
        /// generateParamString still shows it as "0.1000" because it uses F4.
        /// </summary>
        public double fFilterCutOffFreq = 0.1f;
        public int nFilterOrder = 8 ;
        public int nOutputFileType = 2;

        public string generateParamString()
        {
            // The string is "Scat_" plus the projection file name plus 17 values, integers as D
            // and doubles as F4. With all defaults it is
            // "Scat_scatt_in.dummy_1_0_0_0_0_0_0_0.0000_0.0000_0.0000_0.0000_0.0000_2_8_0.1000_8_2".
            // The scatter file name is not included, and because no culture is passed, the decimal
            // separator follows the current culture.
            string strCandidate = "Scat_" +
                strProjFileName +
                String.Format("_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}_{5:D}_{6:D}_{7:F4}_{8:F4}_{9:F4}_{10:F4}_{11:F4}_{12:D}_{13:D}_{14:F4}_{15:D}_{16:D}",
                nPrjDataType, usPrjDataOffset, usOutputDataOffset, nPrjXDimSize,
                nPrjZDimSize, nNumber_of_Frame, nNumber_Of_EnergySize,
                fLowEnergySize, fHighEnergySize, fPeakEnergySize, fPrjBinXSize,
                fPrjBinZSize, nFilterType, nFilterFWHM, fFilterCutOffFreq,
                nFilterOrder, nOutputFileType);
            return strCandidate;
        }

        /// <summary>
        /// 从向量类型的重建参数文件中解析重建参数，以便于填入调用重建算法的结构体中。
        /// </summary>
        /// <param name="scParamInProto"></param>
        /// <returns></returns>
        public static EnergyScatterCorrectParam fromProto(EnergyScatterCorrectionParam_Proto scParamInProto, string strParentDir)
        {
            // Starts from a default instance, so strScatterFileName, usOutputDataOffset and
            // nOutputFileType keep their defaults; only the other 16 fields come from the proto.
            EnergyScatterCorrectParam scParam = new EnergyScatterCorrectParam();
            // The proto's file name is joined to the parent directory with "/", e.g. "/data/run1"
            // and "proj.bin" give "/data/run1/proj.bin".
            scParam.strProjFileName = strParentDir + "/" + scParamInProto.StrProjFileName;
            scParam.nPrjDataType = scParamInProto.NPrjDataType;
            // The cast to UInt16 keeps only the low 16 bits in an unchecked context, e.g. 65536
            // becomes 0 and 70000 becomes 4464.
            scParam.usPrjDataOffset = (UInt16)scParamInProto.UsPrjDataOffset;
            scParam.nPrjXDimSize = scParamInProto.NPrjXDimSize;
            scParam.nPrjZDimSize = scParamInProto.NPrjZDimSize;
            scParam.nNumber_of_Frame = scParamInProto.NNumberOfFrame;
            scParam.nNumber_Of_EnergySize = scParamInProto.NNumberOfEnergySize;
            scParam.fLowEnergySize = scParamInProto.FLowEnergySize;
            scParam.fHighEnergySize = scParamInProto.FHighEnergySize;
            scParam.fPeakEnergySize = scParamInProto.FPeakEnergySize;
            scParam.fPrjBinXSize = scParamInProto.FPrjBinXSize;
            scParam.fPrjBinZSize = scParamInProto.FPrjBinZSize;
            scParam.nFilterType = scParamInProto.NFilterType;
            scParam.nFilterFWHM = scParamInProto.NFilterFWHM;
            scParam.fFilterCutOffFreq = scParamInProto.FFilterCutOffFreq;
            scParam.nFilterOrder = scParamInProto.NFilterOrder;
            return scParam;
        }
    }
}

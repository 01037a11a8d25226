/*
 * Holds the parameters and results of automatic cardiac axis reorientation, and a per-session
 * registry of projection acquisitions used for reconstruction. AutoCardiacReorientationParams
 * carries one reorientation job. AutoCardiacReorientationParams_InputFile fills a template
 * parameter file from that job by matching key strings line by line.
 * AutoCardiacReorientationResults parses a "key:=value" result file into a
 * CardiacReorientationInfo. DataSrcInfo splits each added instance into one data source per
 * energy-window peak, keyed by a generated name. It then keeps parallel dictionaries from that
 * name to recon parameters, masking, isotope info and the latest final and preview results. A
 * selected name and an enabled-name list decide what the "current" members return.
 */
using Dicom;
using Google.Protobuf;
using MathNet.Numerics.LinearAlgebra;
using NovelImageObjectNS;
using NovelMedicalPlatformConfigNS;
using NovelPathHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Utils2020;

namespace TomoRecon
{
    /// <summary>
    /// 自动心轴重定向参数
    /// </summary>
    public class AutoCardiacReorientationParams
    {
        /// <summary>
        /// 探测器厂家ID 号参照 reconparam.proto 文档中的 ManufacturerID 定义
        /// </summary>
        /// <param name="strManufactureName"></param>
        public static int getManufacturerID(string strManufactureName)
        {
            // The checks run top to bottom and the first match wins, so a name containing several
            // of the tested substrings gets the ID of the earliest branch; the initial value is
            // always replaced by one of the branches below.
            int nManuID = 4;// Type_Novel_Parallel = 4,
                            // Type_GE_Hologic = 1,
                            // Type_Siemens = 2,
                            // Type_Philips = 3,
                            // Type_Novel_Parallel_16 = 5,

            if (strManufactureName.Contains("Siemens") || strManufactureName.Contains("SIEMENS"))
            {
                nManuID = 2;
            }
            else if (strManufactureName.Contains("Philips") || strManufactureName.Contains("PHILIPS"))
            {
                nManuID = 3;
            }
            else if (strManufactureName.Contains("Novel Medical Parallel Hole"))
            {
                nManuID = 4;
            }
            else if (strManufactureName.Contains("Novel Medical MPH"))
            {
                nManuID = 5;
            }
            else if (strManufactureName.Contains("GE"))
            {
                nManuID = 1;
            }
            else
            {
                // -1 is returned for any name that matches none of the substrings, including an
                // empty string; callers must treat it as "no reorientation ID" rather than a valid
                // manufacturer.
                nManuID = -1; // 自动心轴重定向没有进行处理
            }

            return nManuID;
        }

        /// <summary>
        /// 生成一个能够唯一标识所定义心轴重定向变换条件下的参数字符串
        /// </summary>
        /// <returns></returns>
        public string generateParamString()
        {
            // The input path is prepended with no separator, followed by the eight integer fields
            // and three spacings at six decimals. For example, offsets 0, width 64, height 64, 60
            // slices, ID 2, write flag 1 and time slot 1 give
            // "...AutoCardiacReorientation_0_64_64_60_2_1_0_1_1.000000_1.000000_1.000000". The two
            // output path fields are not part of the string, so jobs differing only in output
            // paths produce the same key.
            string strParam =
                strInputRawDataPathFileName +
                string.Format("AutoCardiacReorientation_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}_{5:D}_{6:D}_{7:D}",
                nInputOffset, nWidth, nHeight, nNumberOfSlices,
                nManufacturerID, nWriteResultImage, nOutputOffset, nTimeSlotIdx)
                +
                string.Format("_{0:F6}_{1:F6}_{2:F6}",
                dPixelSpaceingAlongX, dPixelSpaceingAlongY, dPixelSpaceingAlongZ);

            return strParam;
        }

        /// <summary>
        /// 输入数据文件（主文件）的绝对路径名
        /// </summary>
        public string strInputRawDataPathFileName = "";

        /// <summary>
        /// 输入数据文件偏移量，单位是 byte
        /// </summary>
        public long nInputOffset = 0;

        /// <summary>
        /// 投影像素单元总数；宽度是探头运动方向的投影数据单元数
        /// </summary>
        public int nWidth = 0;

        /// <summary>
        /// 投影像素单元总数，高度是探头径向
        /// </summary>
        public int nHeight = 0;

        /// <summary>
        /// 图像的 Slice 层数目，在 DICOM 这边可能是用帧投影数目 || 角度数目来作为画像的 Slice
        /// </summary>
        public int nNumberOfSlices = 0;

        /// <summary>
        /// （加载的）原始投影数据 X 方向的像素空间大小
        /// </summary>
        public double dPixelSpaceingAlongX = 1.0;

        /// <summary>
        /// （加载的）原始投影数据 Y 方向的像素空间大小
        /// </summary>
        public double dPixelSpaceingAlongY = 1.0;

        /// <summary>
        /// （加载的）原始投影数据 Z 方向的像素空间大小
        /// </summary>
        public double dPixelSpaceingAlongZ = 1.0;

        /// <summary>
        /// 探头批次厂家 ID
        /// </summary>
        public int nManufacturerID = 4;

        /// <summary>
        /// 参数输出文件（主文件）的输出路径
        /// </summary>
        public string strOutputParameterPathFileName = "";

        /// <summary>
        /// 是否输出重定向之后的图像文件  0 -- 不输出 || 1 -- 输出
        /// </summary>
        public int nWriteResultImage = 1;

        /// <summary>
        /// 输出图像文件的偏移（量）
        /// </summary>
        public long nOutputOffset = 0;

        /// <summary>
        /// 输出图像文件的输出路径
        /// </summary>
        public string strRotatedDataPathFileName = "";

        /// <summary>
        /// 动态投影数据 || 计数列表当中的序号（某一个时间切片）
        /// </summary>
        public int nTimeSlotIdx = 1;
    }

    /// <summary>
    /// Reads a reorientation result file once, in the constructor, and exposes the parsed values;
    /// keys that are absent leave the corresponding CardiacReorientationInfo members at their
    /// defaults.
    /// </summary>
    public class AutoCardiacReorientationResults
    {
        /// <summary>
        /// Created up front so the property below is never null, even when the file is missing or
        /// contains none of the recognised keys.
        /// </summary>
        private CardiacReorientationInfo info = new CardiacReorientationInfo();

        public AutoCardiacReorientationResults(string filePath)
        {
            // A null path or a nonexistent file is not an error here; the object is simply left
            // with the default info.
            if (null != filePath && System.IO.File.Exists(filePath))
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(filePath))
                {
                    // The loop reads until ReadLine returns null at end of stream; each line is
                    // handled independently, so the order of keys in the file does not matter.
                    string strLine = sr.ReadLine();
                    while (null != strLine)
                    {
                        // 处理当前行字符串  -- 预先切除行中 '#' 字符之后的内容
                        int nIndex = strLine.IndexOf('#');
                        // Everything from the first '#' is dropped before trimming, e.g.
                        // "AlphaAngle:= 12.5 # note" becomes "AlphaAngle:= 12.5" after the trim
                        // below.
                        if (-1 != nIndex)
                        {
                            strLine = strLine.Remove(nIndex);
                        }

                        // 切除两端的 ' ', '\r', '\n', '\t' 字符串
                        strLine = strLine.Trim(new char[] { ' ', '\r', '\n', '\t' });

                        // 对当前行字符串进行处理  -- 搜索字符 '=' 的位置
                        nIndex = strLine.IndexOf('=');

                        // 旋转矩阵
                        if (strLine.StartsWith("TranslationRotatedMatrix:="))
                        {
                            // Every recognised key ends in ":=", so the text after the first '='
                            // is the value part; the same nIndex is reused in each branch.
                            strLine = strLine.Substring(nIndex + 1);
                            string[] arr_str = strLine.Split(',');
                            List<double> list_value = new List<double>();
                            foreach (var v in arr_str)
                            {
                                list_value.Add(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                            }

                            // Only a list of exactly nine numbers replaces the matrix, e.g.
                            // "1,0,0,0,1,0,0,0,1"; any other count is silently ignored and the
                            // previous value is kept.
                            if (9 == list_value.Count)
                            {
                                info.RotationMatrix = list_value.ToArray();
                            }
                        }
                        //alpha
                        else if (strLine.StartsWith("AlphaAngle:="))
                        {
                            strLine = strLine.Substring(nIndex + 1);
                            info.Alpha = Convert.ToDouble(strLine, CultureInfo.InvariantCulture);
                        }
                        // beta
                        else if (strLine.StartsWith("BeltaAngle:="))
                        {
                            strLine = strLine.Substring(nIndex + 1);
                            info.Beta = Convert.ToDouble(strLine, CultureInfo.InvariantCulture);
                        }
                        // 椭圆中心
                        else if (strLine.StartsWith("GeneralEllipsoidCenter:="))
                        {
                            strLine = strLine.Substring(nIndex + 1);
                            string[] arr_str = strLine.Split(',');
                            List<double> list_value = new List<double>();
                            foreach (var v in arr_str)
                            {
                                list_value.Add(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                            }
                            // As with the matrix, only exactly three comma-separated values are
                            // taken as the ellipsoid center.
                            if (3 == list_value.Count)
                            {
                                info.EllipsoidCenter = list_value.ToArray();
                            }
                        }

                        // If a key appears more than once, each occurrence overwrites the earlier
                        // one, so the last line wins.
                        strLine = sr.ReadLine();
                    } // End of while
                } // End of StreamReader
            } // End of null != filePath
        }

        /// <summary>
        /// Returns the internal info object itself, so changes made by a caller are visible through
        /// this property.
        /// </summary>
        public CardiacReorientationInfo CardiacReorientationInfo => info;
    }

    /// <summary>
    /// 自动心轴重定向参数 -- 输入文件
    /// </summary>
    public class AutoCardiacReorientationParams_InputFile
    {
        /// <summary>
        /// 自动心轴重定向参数文件参数标志字符串
        /// </summary>
        public static readonly string[] ACR_PARAM_STRING =
        {
            "InputRawDataPathFileName:=",   //0 [ACR_InputRawFileName]
            "InputOffset:=",    // 1 [ACR_InputOffset]
            "Width:=",     // 2 [ACR_Width]
            "Height:=",    // 3 [ACR_Height]
            "NumberOfSlices:=",    // 4 [ACR_NumOfSlices]
            "PixelSpaceingAlongX:=",    // 5 [ACR_PixelSpacingX]
            "PixelSpaceingAlongY:=",       // 6 [ACR_PixelSpacingY]
            "PixelSpaceingAlongZ:=",       // 7 [ACR_PixelSpacingZ]
            "ManufacturerID:=",     // 8 [ACR_ManufactureID]
            "OutputParameterPathFileName:=",   // 9 [ACR_OutputParamFilePath]
            "WriteResultImage:=",    // 10 [ACR_WhetherGenerateRotatedImage]
            "OutputOffset:=",     // 11 [ACR_OutputOffset]
            "RotatedDataPathFileName:=",   // 12 [ACR_RotatedImageFilePath]
        };

        /// <summary>
        /// The enum values are cast from array indices in the save method, so each member must stay
        /// at the same position as its key in ACR_PARAM_STRING.
        /// </summary>
        public enum ACRParam
        {
            ACR_InputRawFileName = 0, //0
            ACR_InputOffset, // 1
            ACR_Width,     // 2
            ACR_Height,    // 3
            ACR_NumOfSlices,    // 4
            ACR_PixelSpacingX,    // 5
            ACR_PixelSpacingY,       // 6
            ACR_PixelSpacingZ,       // 7
            ACR_ManufactureID,     // 8
            ACR_OutputParamFilePath,   // 9
            ACR_WhetherGenerateRotatedImage,    // 10
            ACR_OutputOffset,     // 11
            ACR_RotatedImageFilePath,   // 12
            /// <summary>
            /// Equals the number of keys in ACR_PARAM_STRING; adding a key means adding an enum
            /// member in the same position, before this one.
            /// </summary>
            ACR_TotalParamNum,   // 13
        }

        /// <summary>
        /// 根据给定的参数，基于模板生成心轴重定向输入参数文件
        /// </summary>
        /// <param name="strFilePath">参数的保存文件</param>
        /// <param name="param">设置参数存储</param>
        /// <returns></returns>
        public static bool SaveCardiacReorientation_InputFile(string strFilePath, AutoCardiacReorientationParams param)
        {
            bool bRet = false;
            // The template must exist under the recon template directory; without it a message box
            // is shown and nothing is written.
            string strFilePathName2Read = AlgorithmHelper.AlgorithmReconTemplatesPath + @"/AutoCardiacReorientation.par";
            if (!File.Exists(strFilePathName2Read))
            {
                System.Windows.MessageBox.Show("心轴重定向模板参数文件不存在");
                bRet = false;
                return bRet;
            }
            try
            {
                // The template is read with the system default encoding, while the output writer
                // uses the StreamWriter default encoding.
                using (StreamReader sr = new StreamReader(strFilePathName2Read, Encoding.Default))
                {
                    using (StreamWriter sw = new StreamWriter(strFilePath))
                    {
                        string strData = "";
                        while (!sr.EndOfStream)
                        {
                            bool bFlag = false;
                            strData = sr.ReadLine();
                            // The trimmed copy is used only for key matching; lines without a key
                            // are copied using the untrimmed original.
                            string line = strData.Trim(' ');

                            int nIndex = -1;
                            // FindIndex returns the first key in array order that occurs anywhere
                            // in the line, so a line containing two keys is treated as the earlier
                            // one.
                            nIndex = Array.FindIndex(ACR_PARAM_STRING, 0, str => line.Contains(str));

                            if (nIndex != -1)
                            {
                                bFlag = true;
                                // The matched line is rebuilt as key plus new value, so any
                                // indentation, old value or trailing text on that template line is
                                // discarded.
                                sw.Write(ACR_PARAM_STRING[nIndex]);
                                switch ((ACRParam)nIndex)
                                {
                                    case ACRParam.ACR_InputRawFileName:
                                        sw.Write(param.strInputRawDataPathFileName);
                                        break;
                                    case ACRParam.ACR_InputOffset:
                                        sw.Write(param.nInputOffset);
                                        break;
                                    case ACRParam.ACR_Width:
                                        sw.Write(param.nWidth);
                                        break;
                                    case ACRParam.ACR_Height:
                                        sw.Write(param.nHeight);
                                        break;
                                    case ACRParam.ACR_NumOfSlices:
                                        sw.Write(param.nNumberOfSlices);
                                        break;
                                    case ACRParam.ACR_PixelSpacingX:
                                        // Spacings are written with nine decimals and a '.'
                                        // separator regardless of system locale, e.g. 4.42 becomes
                                        // "4.420000000".
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.dPixelSpaceingAlongX));
                                        break;
                                    case ACRParam.ACR_PixelSpacingY:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.dPixelSpaceingAlongY));
                                        break;
                                    case ACRParam.ACR_PixelSpacingZ:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.dPixelSpaceingAlongZ));
                                        break;
                                    case ACRParam.ACR_ManufactureID:
                                        sw.Write(param.nManufacturerID);
                                        break;
                                    case ACRParam.ACR_OutputParamFilePath:
                                        sw.Write(param.strOutputParameterPathFileName);
                                        break;
                                    case ACRParam.ACR_WhetherGenerateRotatedImage:
                                        sw.Write(param.nWriteResultImage);
                                        break;
                                    case ACRParam.ACR_OutputOffset:
                                        sw.Write(param.nOutputOffset);
                                        break;
                                    case ACRParam.ACR_RotatedImageFilePath:
                                        sw.Write(param.strRotatedDataPathFileName);
                                        break;
                                    default:
                                        break;
                                }
                                // Parameter lines always end with "\n", while copied lines use
                                // WriteLine and the environment's newline, so the output may mix
                                // line endings.
                                sw.Write("\n");
                            }
                            if (!bFlag)
                            {
                                // Lines with no recognised key, such as comments or blank lines,
                                // are copied unchanged so the template layout is preserved.
                                sw.WriteLine(strData);
                            }
                        } // End of while (!sr.EndOfStream)
                        sw.Flush();
                        sw.Close();
                        sr.Close();
                    }
                }
                // Success is reported only after the whole template has been copied and the writer
                // flushed.
                bRet = true;
            }
            catch (Exception e)
            {
                // Any read or write exception is shown to the user and turned into a false return
                // instead of propagating.
                string strErr = "心轴重定向参数文件读写异常，" + String.Format("{0:S}", e.Message);
                System.Windows.MessageBox.Show(strErr);
                bRet = false;
            }

            return bRet;
        } // End of SaveCardiacReorientation_InputFile
    }

    /// <summary>
    /// 数据源信息
    /// </summary>
    public class DataSrcInfo
    {
        /// <summary>
        /// Creates an empty registry; sources are then added one at a time through Add.
        /// </summary>
        public DataSrcInfo()
        {
        }

        /// <summary>
        /// 采集数据（Spect）以及与之伴随的断层数据（CT）信息
        /// </summary>
        /// <param name="listDSTuple"></param>
        public DataSrcInfo(List<Tuple<NovelInstance, NovelSeries>> listDSTuple)
        {
            // Each tuple goes through Add, so null tuples are skipped and already known instances
            // are ignored.
            foreach (var tupleDS in listDSTuple)
            {
                Add(tupleDS);
            }
        }

        /// <summary>
        /// 获取放射性源影像（即 SPECT 影像）
        /// </summary>
        /// <value></value>
        public List<NovelInstance> SpectInstances => m_listSpect;

        /// <summary>
        /// 饱含当前选中的数据源名称的重建结果对象（预览）
        /// </summary>
        /// <value></value>
        public NovelInstance ReconedPreviewInstance4CurrentDS => m_dictDSName2LatestReconResult_Preview.ContainsKey(m_strSelectedDSName) ? m_dictDSName2LatestReconResult_Preview[m_strSelectedDSName].ReconedInst : null;

        /// <summary>
        /// 最近一次重建结果对象（预览）
        /// </summary>
        /// <value></value>
        public ReconResult ReconedPreviewResult4CurrentDS => m_dictDSName2LatestReconResult_Preview.ContainsKey(m_strSelectedDSName) ?
            m_dictDSName2LatestReconResult_Preview[m_strSelectedDSName] :
            null;

        /// <summary>
        /// Returns null when the name has no preview result yet, rather than throwing.
        /// </summary>
        public NovelInstance getReconedPreviewInstByDSName(string strDSName)
        {
            return m_dictDSName2LatestReconResult_Preview.ContainsKey(strDSName) ? m_dictDSName2LatestReconResult_Preview[strDSName].ReconedInst : null;
        }

        /// <summary>
        /// Like the method above, but returns the whole preview result, including its submit time,
        /// instead of only the instance.
        /// </summary>
        public ReconResult getReconedPreviewResultByDSName(string strDSName)
        {
            return m_dictDSName2LatestReconResult_Preview.ContainsKey(strDSName) ?
                m_dictDSName2LatestReconResult_Preview[strDSName] :
                null;
        }

        /// <summary>
        /// 饱含指定数据源名称的重建结果，如果时间戳大于先前存放的时间，则覆盖已有内容
        /// </summary>
        /// <param name="strDSName"></param>
        /// <param name="rr"></param>
        public bool updateReconPreviewResult(string strDSName, ReconResult rr)
        {
            // A result is accepted only if the name is non-null and the result is valid. It
            // replaces an existing one only when its submit time is strictly later, so a result
            // with an equal or earlier time is rejected and false is returned.
            if (null != strDSName && true == rr?.IsValid)
            {
                if (m_dictDSName2LatestReconResult_Preview.ContainsKey(strDSName))
                {
                    if (DateTime.Compare(rr.ReconSubmitTime, m_dictDSName2LatestReconResult_Preview[strDSName].ReconSubmitTime) > 0)
                    {
                        m_dictDSName2LatestReconResult_Preview[strDSName] = rr;

                        return true;
                    }
                }
                else
                {
                    m_dictDSName2LatestReconResult_Preview[strDSName] = rr;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 饱含当前选中的数据源名称的重建结果，如果时间戳大于先前存放的时间，则覆盖已有内容
        /// </summary>
        /// <param name="rr"></param>
        /// <returns></returns>
        public bool updateReconPreviewResult4CurrentDS(ReconResult rr)
        {
            // Same rules as updateReconPreviewResult, but keyed by the currently selected name. An
            // empty selection after Clear still passes the null check and is stored under "".
            if (null != m_strSelectedDSName && true == rr?.IsValid)
            {
                if (m_dictDSName2LatestReconResult_Preview.ContainsKey(m_strSelectedDSName))
                {
                    if (DateTime.Compare(rr.ReconSubmitTime, m_dictDSName2LatestReconResult_Preview[m_strSelectedDSName].ReconSubmitTime) > 0)
                    {
                        m_dictDSName2LatestReconResult_Preview[m_strSelectedDSName] = rr;

                        return true;
                    }
                }
                else
                {
                    m_dictDSName2LatestReconResult_Preview[m_strSelectedDSName] = rr;

                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// 饱含当前选中的数据源名称的重建结果对象
        /// </summary>
        /// <value></value>
        public NovelInstance ReconedInstance4CurrentDS => m_dictDSName2LatestReconResult.ContainsKey(m_strSelectedDSName) ? m_dictDSName2LatestReconResult[m_strSelectedDSName].ReconedInst : null;

        /// <summary>
        /// 最近一次重建结果对象
        /// </summary>
        /// <value></value>
        public ReconResult ReconedResult4CurrentDS => m_dictDSName2LatestReconResult.ContainsKey(m_strSelectedDSName) ?
            m_dictDSName2LatestReconResult[m_strSelectedDSName] :
            null;
        /// <summary>
        /// Reads the final-result dictionary, which is separate from the preview dictionary, so a
        /// name can have a preview without a final result.
        /// </summary>
        public NovelInstance getReconedInstByDSName(string strDSName)
        {
            return m_dictDSName2LatestReconResult.ContainsKey(strDSName) ? m_dictDSName2LatestReconResult[strDSName].ReconedInst : null;
        }

        /// <summary>
        /// Returns null for a name that has no final result yet, rather than throwing.
        /// </summary>
        public ReconResult getReconedResultByDSName(string strDSName)
        {
            return m_dictDSName2LatestReconResult.ContainsKey(strDSName) ?
                m_dictDSName2LatestReconResult[strDSName] :
                null;
        }

        /// <summary>
        /// 饱含指定数据源名称的重建结果，如果时间戳大于先前存放的时间，则覆盖已有内容
        /// </summary>
        /// <param name="strDSName"></param>
        /// <param name="rr"></param>
        public bool updateReconResult(string strDSName, ReconResult rr)
        {
            // Final results follow the same newest-submit-time rule as previews. For example, a
            // stored result submitted at 10:00 is replaced by one submitted at 10:05, but not by
            // one submitted at 10:00 or 09:59.
            if (null != strDSName &&
                true == rr?.IsValid)
            {
                if (m_dictDSName2LatestReconResult.ContainsKey(strDSName))
                {
                    if (DateTime.Compare(rr.ReconSubmitTime, m_dictDSName2LatestReconResult[strDSName].ReconSubmitTime) > 0)
                    {
                        m_dictDSName2LatestReconResult[strDSName] = rr;

                        return true;
                    }
                }
                else
                {
                    m_dictDSName2LatestReconResult[strDSName] = rr;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 饱含当前选中的数据源名称的重建结果，如果时间戳大于先前存放的时间，则覆盖已有内容
        /// </summary>
        /// <param name="rr"></param>
        /// <returns></returns>
        public bool updateReconResult4CurrentDS(ReconResult rr)
        {
            // Final-result counterpart of updateReconPreviewResult4CurrentDS, using the selected
            // name as the key.
            if (null != m_strSelectedDSName &&
                true == rr?.IsValid)
            {
                if (m_dictDSName2LatestReconResult.ContainsKey(m_strSelectedDSName))
                {
                    if (DateTime.Compare(rr.ReconSubmitTime, m_dictDSName2LatestReconResult[m_strSelectedDSName].ReconSubmitTime) > 0)
                    {
                        m_dictDSName2LatestReconResult[m_strSelectedDSName] = rr;

                        return true;
                    }
                }
                else
                {
                    m_dictDSName2LatestReconResult[m_strSelectedDSName] = rr;

                    return true;
                }
            }

            return false;
        }

        public List<string> getDSNamesBySpectInst(NovelInstance inst)
        {
            // Uses the indexer directly, so an instance that was never added throws
            // KeyNotFoundException instead of returning null.
            return m_dictSpect2DSNames[inst];
        }

        public void Add(Tuple<NovelInstance, NovelSeries> tupleDS)
        {
            // Splits the tuple into the instance and its companion series; a null series is passed
            // on and means "no companion CT".
            if (null != tupleDS)
            {
                Add(tupleDS.Item1, tupleDS.Item2);
            }
        }

        /// <summary>
        /// 饱含采集数据（Spect）以及与之伴随的断层数据（CT）信息
        /// </summary>
        /// <param name="spect"></param>
        /// <param name="ct"></param>
        public void Add(NovelInstance spect, NovelSeries ct)
        {
            // Adding an instance that is already registered changes nothing, so data source names
            // and parameters are created only once per instance.
            if (m_dictSpect2CT.ContainsKey(spect))
            {
                // 已存在 什么也不做
            }
            else
            {
                if (null != ct)
                {
                    // The reverse map only gets an entry when a companion series exists.
                    m_dictCT2Spect[ct] = spect;
                }
                // This entry must be stored before extractInfo runs, because extractInfo reads
                // m_dictSpect2CT[inst] to decide whether attenuation correction is enabled.
                m_dictSpect2CT.Add(spect, ct);

                List<Tuple<string, ReconParam>> listTuple = extractInfo(spect);


                // 添加数据源到共享数据中
                List<string> listDSNames = new List<string>();
                if (null != listTuple)
                {
                    foreach (var t in listTuple)
                    {
                        listDSNames.Add(t.Item1);
                        // Dictionary.Add throws if a generated name already exists, for example
                        // when two instances produce the same modality, date, time, description
                        // and window index.
                        m_dictDSName2ReconPara.Add(t.Item1, t.Item2);
                        m_dictDSName2Spect.Add(t.Item1, spect);
                        // Every name gets a null masking entry, so the masking getters find the
                        // key and return null until a mask is set.
                        m_dictDSName2MaskingParam.Add(t.Item1, null);
                    }
                }
                // An instance with no energy-window peaks is still registered, with an empty name
                // list.
                m_dictSpect2DSNames.Add(spect, listDSNames);
                m_listSpect.Add(spect);

                // 第一条数据源被添加时，将其作为默认启用的数据源
                if (1 == m_listSpect.Count && listDSNames.Count > 0)
                {
                    // Defaults are set only when the very first instance is added and has at least
                    // one data source. The first instance's sources all become enabled and its
                    // first source is selected; later additions never change the selection.
                    m_listEnabledDSNames.Clear();
                    m_listEnabledDSNames.AddRange(listDSNames);
                    m_strSelectedDSName = listDSNames[0];
                }
            }
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Empties every map and list and resets the selection to "", returning the object to
            // its freshly constructed state.
            m_dictDSName2ReconPara.Clear();
            m_dictSpect2DSNames.Clear();

            m_dictDSName2Spect.Clear();
            m_dictSpect2CT.Clear();
            m_dictCT2Spect.Clear();
            m_dictDSName2MaskingParam.Clear();

            m_listSpect.Clear();
            m_listEnabledDSNames.Clear();
            m_strSelectedDSName = "";

            m_dictDSName2LatestReconResult.Clear();
            m_dictDSName2LatestReconResult_Preview.Clear();
            m_dictDSName2IsotopeInfo.Clear();
        }

        /// <summary>
        /// 从一个 NovelInstance 影像当中提取影像的元信息信息
        /// </summary>
        /// <param name="inst"></param>
        /// <returns>
        /// 可支持多能量窗数据的提取
        /// 返回值是一个数组 - 每一个能量窗数据中提取得到的元信息组合出一个 Tuple 对象 - Key 是数据源名称
        /// </returns>
        private List<Tuple<string, ReconParam>> extractInfo(NovelInstance inst)
        {
            // When the parent container is not a NovelSeries, placeholder modality, date and time
            // values are used so a name can still be built.
            var series = inst.ParentImageContainer as NovelSeries;
            string strModality = "NM";
            string strSeriesDate = "00000000";
            string strSeriesTime = "000000";
            string strSeriesDsc = null;
            if (null != series)
            {
                strModality = series.generalSeriesModule.Modality;
                strSeriesDate = series.generalSeriesModule.SeriesDate;
                strSeriesTime = series.generalSeriesModule.SeriesTime;
                strSeriesDsc = series.generalSeriesModule.SeriesDescription;
            }
            if (null == strSeriesDsc || 0 == strSeriesDsc.Length)
            {
                // A missing or empty description is replaced so that the name part after "-" is
                // never empty.
                strSeriesDsc = "no_serialDesscription";
            }

            DetectorInfo infoDetector = utils.getDetectorInfo(inst);

            List<Tuple<string, ReconParam>> listRet = new List<Tuple<string, ReconParam>>();
            // One isotope info object serves every energy window of this instance and is later
            // stored under each of the instance's data source names.
            IsotopeInfo4Recon info = utils.getNuclideInfo(inst);
            bool bAutoCardicReorientation = utils.isCardiac(inst);

            var listEnergyWindow = info.EnergyWindowPeaks;
            // Each energy-window peak yields one ReconParam and one data source name; an instance
            // with no peaks yields an empty list.
            for (int i = 0; i < listEnergyWindow.Count; i++)
            {
                ReconParam reconParam = new ReconParam();

                // Scatter correction is enabled when at least one neighbouring scatter window,
                // lower or upper, exists for this peak.
                var lowerEnergyWindow = info.getLowerEnergyWindow(listEnergyWindow[i].EnergyWindowIdx);
                var upperEnergyWindow = info.getUpperEnergyWindow(listEnergyWindow[i].EnergyWindowIdx);

                // 启用散射校正
                reconParam.bEnableScatterCorrection = null != lowerEnergyWindow || null != upperEnergyWindow;

                // 启用衰减校正
                // 这个标志意味着能量窗数据源对应的心脏 CT 是否存在
                reconParam.bEnableAttenCorrection = null != m_dictSpect2CT[inst];

                // 启用自动心脏重定向
                reconParam.AutoCardicReorientation = bAutoCardicReorientation;


                // 掩膜起始位置
                reconParam.nMaskStartIdx = 0;
                // 掩膜结束位置
                reconParam.nMaskEndIdx = inst.Height - 1;
                // 系列描述
                reconParam.SerialDescription = strSeriesDsc;
                // 配准矩阵
                reconParam.RegistMatrix = utils.getRegistMatrix(inst);

                // 起始角度
                reconParam.dStartAngle = infoDetector.dStartAngle;
                // 采集角度
                reconParam.ScanArc = infoDetector.TotalScanArc;

                // 时间片数
                reconParam.NumOfTimeSlots = inst.nmMultiframeModule.NumberOfTimeSlots;
                // A non-positive time-slot count from the multiframe module is clamped to 1, so
                // later code can always assume at least one slot.
                reconParam.NumOfTimeSlots = reconParam.NumOfTimeSlots > 0 ? reconParam.NumOfTimeSlots : 1;

                // 获取 180 度视角帧的图像
                var idxInfoAnt = utils.getSpotIndexByAngle(inst, 180.0);
                // The frames at the 180 and 90 degree views are stored as preview frames. The
                // first item of the index tuple selects what GetFrame_NM returns, and the second
                // indexes into the returned array.
                var arrayFrames = inst.GetFrame_NM(listEnergyWindow[i].EnergyWindowIdx, idxInfoAnt.Item1,
                    -1, -1, -1, -1, -1, -1, -1);
                reconParam.frameAnt = arrayFrames[idxInfoAnt.Item2];

                // 获取 90 度视角帧的图像
                var idxInfoLeftLateral = utils.getSpotIndexByAngle(inst, 90.0);
                // When both angles share the same first index, the array already fetched is reused
                // and a second GetFrame_NM call is skipped.
                if (idxInfoLeftLateral.Item1 == idxInfoAnt.Item1)
                {
                    reconParam.frameLeftLateral = arrayFrames[idxInfoLeftLateral.Item2];
                }
                else
                {
                    arrayFrames = inst.GetFrame_NM(listEnergyWindow[i].EnergyWindowIdx, idxInfoLeftLateral.Item1,
                        -1, -1, -1, -1, -1, -1, -1);
                    reconParam.frameLeftLateral = arrayFrames[idxInfoLeftLateral.Item2];
                }


                // With the placeholder values and no description, window 1 gives
                // "NM00000000000000-no_serialDesscription_EnergyWindow_1"; names differ only in
                // the window suffix within one instance.
                string strDSName = strModality + strSeriesDate + strSeriesTime + "-" + strSeriesDsc + "_" + String.Format("EnergyWindow_{0:D}", listEnergyWindow[i].EnergyWindowIdx);

                // 数据源名称
                reconParam.DataSrcName = strDSName;
                // 能量窗索引
                reconParam.EnergyWindowIndex = listEnergyWindow[i].EnergyWindowIdx;
                // 下能量窗宽度
                reconParam.LowerScatterEnergyWindowWidth = null == lowerEnergyWindow ? 0.0 :
                    lowerEnergyWindow.EnergyWidth;
                // 上能量窗宽度
                reconParam.UpperScatterEnergyWindowWidth = null == upperEnergyWindow ? 0.0 :
                    upperEnergyWindow.EnergyWidth;
                // 峰值窗宽
                reconParam.PeakEnergyWindowWidth = listEnergyWindow[i].EnergyWidth;
                // 配置的能量窗个数
                reconParam.NumOfEnergyWindows = 1 + (null == lowerEnergyWindow ? 0 : 1) + (null == upperEnergyWindow ? 0 : 1);

                // 执行添加操作
                listRet.Add(new Tuple<string, ReconParam>(strDSName, reconParam));
                // This is set after the tuple was added, but the list holds the same ReconParam
                // reference, so the returned parameter still carries the DICOM Manufacturer value
                // with trailing NULs and spaces trimmed.
                reconParam.Manufacture = inst != null ?
                            inst.DcmFileObj?.GetDataset()?.Get<string>(DicomTag.Manufacturer, 0)?.Trim('\0', ' ') : null;
                m_dictDSName2IsotopeInfo[strDSName] = info;
            }

            return listRet;
        } // End of extractInfo

        /// <summary>
        /// 当前所选中的数据源
        /// </summary>
        /// <value></value>
        public string SelectedDSName
        {
            // The setter does not check that the name is registered; an unknown name makes the
            // "current" getters return null, or throw for the masking property.
            set => m_strSelectedDSName = value;
            // Strings are immutable, so Clone returns the same reference; the getter behaves like
            // returning the field.
            get => m_strSelectedDSName.Clone() as string;
        }

        /// <summary>
        /// 当前所选中的数据源的重建参数
        /// </summary>
        /// <value></value>
        public ReconParam CurrentReconParam
        {
            get
            {
                // Returns the stored object itself, so edits to the returned ReconParam change
                // this data source's parameters.
                if (m_dictDSName2ReconPara.ContainsKey(m_strSelectedDSName))
                {
                    return m_dictDSName2ReconPara[m_strSelectedDSName];
                }

                return null;
            }
        }

        /// <summary>
        /// Resolves the selected name to the instance it was extracted from, or null if the name is
        /// unknown.
        /// </summary>
        public NovelInstance CurrentSpect => m_dictDSName2Spect.ContainsKey(m_strSelectedDSName) ? m_dictDSName2Spect[m_strSelectedDSName] : null;

        public NovelSeries CurrentCompanionCT
        {
            get
            {
                // Goes from the selected name through its instance to the companion series; the
                // result is null both for an unknown name and for an instance added without CT.
                if (null != CurrentSpect && m_dictSpect2CT.ContainsKey(CurrentSpect))
                {
                    return m_dictSpect2CT[CurrentSpect];
                }

                return null;
            }
        }

        public NovelSeries getCompanionCT(NovelInstance spectInst)
        {
            // Throws KeyNotFoundException for an instance that was never added; a registered
            // instance without CT returns null.
            return m_dictSpect2CT[spectInst];
        }

        /// <summary>
        /// 所有启用的数据源的重建参数（当前的值 -- 作为只读使用）
        /// </summary>
        /// <value></value>
        public List<ReconParam> ReconParamsOfAllEnabledDS
        {
            get
            {
                // A new list is built on each call, but its elements are the stored ReconParam
                // objects, not copies. A name in the enabled list that has no parameters throws
                // here.
                List<ReconParam> listParams = new List<ReconParam>();
                foreach (var dsName in m_listEnabledDSNames)
                {
                    listParams.Add(m_dictDSName2ReconPara[dsName]);
                }

                return listParams;
            }
        }

        /// <summary>
        /// 当前所有启用的数据源
        /// </summary>
        /// <value></value>
        public List<string> EnableDSNames
        {
            set
            {
                // The caller's list is stored by reference and also returned by the getter, so
                // later changes to that list change the enabled set directly.
                m_listEnabledDSNames = value;
                if (null == m_listEnabledDSNames ||
                    0 == m_listEnabledDSNames.Count)
                {
                    // A null or empty list clears both the enabled set and the selection.
                    m_listEnabledDSNames = new List<string>();
                    m_strSelectedDSName = "";
                }
                else
                {
                    // The selection is kept if it is still enabled; otherwise the first enabled
                    // name becomes selected.
                    if (!m_listEnabledDSNames.Contains(m_strSelectedDSName))
                    {
                        m_strSelectedDSName = m_listEnabledDSNames[0];
                    }
                }
            }
            get => m_listEnabledDSNames;
        }

        public ReconParam getReconParam(string strDSName)
        {
            // Throws KeyNotFoundException for an unknown name; use CurrentReconParam or check the
            // name first when it may be missing.
            return m_dictDSName2ReconPara[strDSName];
        }

        public IsotopeInfo4Recon getIsotopeInfo(string strDsName)
        {
            IsotopeInfo4Recon ret = null;
            // Returns null for names that did not come from extractInfo, instead of throwing.
            if (m_dictDSName2IsotopeInfo.ContainsKey(strDsName))
            {
                ret = m_dictDSName2IsotopeInfo[strDsName];
            }

            return ret;
        }

        public MaskingEllipsoid CurrentMaskingParam
        {
            // Setting stores a mask for the selected name even if that name was never registered.
            set => m_dictDSName2MaskingParam[m_strSelectedDSName] = value;
            // Reading throws KeyNotFoundException when the selected name has no entry, for example
            // "" after Clear.
            get => m_dictDSName2MaskingParam[m_strSelectedDSName];
        }

        public MaskingEllipsoid getMaskingParam(string strDSName)
        {
            // Returns null for a registered name whose mask was never set, and throws for an
            // unregistered name.
            return m_dictDSName2MaskingParam[strDSName];
        }

        /// <summary>
        /// 将当前选中的数据源的重建参数应用到其它所有启用的数据源上
        /// </summary>
        public void ApplyCurrentReconParam2AllSelectedDS()
        {
            // Each other enabled source receives its own Clone of the selected parameters, so
            // later edits to one source do not leak into the others. The selected source keeps its
            // original object.
            foreach (var dsName in m_listEnabledDSNames)
            {
                if (SelectedDSName != dsName)
                {
                    m_dictDSName2ReconPara[dsName] = CurrentReconParam.Clone() as ReconParam;
                }
            }
        }

        public void updateRegistMatrix(string strDSName, double[] matrix)
        {
            // Unknown names are ignored; for a known name the caller's array is stored as given.
            if (m_dictDSName2ReconPara.ContainsKey(strDSName))
            {
                m_dictDSName2ReconPara[strDSName].RegistMatrix = matrix;
            }
        }

        public string getDSName(NovelInstance inst, int nEnergyWindowIdx)
        {
            // Searches only this instance's names, in the order extractInfo created them, and
            // returns the first whose parameters carry the requested window index, or null.
            if (m_dictSpect2DSNames.ContainsKey(inst))
            {
                var listDsNames = m_dictSpect2DSNames[inst];
                foreach (var dsName in listDsNames)
                {
                    if (nEnergyWindowIdx == m_dictDSName2ReconPara[dsName].EnergyWindowIndex)
                    {
                        return dsName;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 获取投影数据
        /// </summary>
        public NovelInstance getProjectionInst(string strDsName)
        {
            // Maps a data source name back to the acquisition instance it was extracted from;
            // unknown names give null.
            if (m_dictDSName2Spect.ContainsKey(strDsName))
            {
                return m_dictDSName2Spect[strDsName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 当前会话中的所有放射性采集数据
        /// </summary>
        private List<NovelInstance> m_listSpect = new List<NovelInstance>();

        /// <summary>
        /// Holds the names whose parameters are returned by ReconParamsOfAllEnabledDS and copied by
        /// ApplyCurrentReconParam2AllSelectedDS; it is replaced wholesale through EnableDSNames.
        /// </summary>
        private List<string> m_listEnabledDSNames = new List<string>();

        /// <summary>
        /// Key used by every "current" member; "" means nothing is selected, and no dictionary
        /// entry uses that key unless it is stored explicitly.
        /// </summary>
        private string m_strSelectedDSName = "";

        /// <summary>
        /// 重建参数
        /// </summary>
        private Dictionary<string, ReconParam> m_dictDSName2ReconPara = new Dictionary<string, ReconParam>();

        /// <summary>
        /// 映射 - Projection 数据源 -> DSName 数据源名称列表
        /// </summary>
        private Dictionary<NovelInstance, List<string>> m_dictSpect2DSNames = new Dictionary<NovelInstance, List<string>>();

        /// <summary>
        /// 映射 - DSName 数据源名称 -> Projection 数据源
        /// </summary>
        private Dictionary<string, NovelInstance> m_dictDSName2Spect = new Dictionary<string, NovelInstance>();

        /// <summary>
        /// 映射 - 投影数据 -> 伴随的断层数据
        /// </summary>
        private Dictionary<NovelInstance, NovelSeries> m_dictSpect2CT = new Dictionary<NovelInstance, NovelSeries>();
        /// <summary>
        /// Reverse of m_dictSpect2CT, filled in Add only when a companion series is present and
        /// emptied by Clear.
        /// </summary>
        private Dictionary<NovelSeries, NovelInstance> m_dictCT2Spect = new Dictionary<NovelSeries, NovelInstance>();

        /// <summary>
        /// 图像掩码
        /// </summary>
        private Dictionary<string, MaskingEllipsoid> m_dictDSName2MaskingParam = new Dictionary<string, MaskingEllipsoid>();

        /// <summary>
        /// 重建结果
        /// </summary>
        private Dictionary<string, ReconResult> m_dictDSName2LatestReconResult = new Dictionary<string, ReconResult>();

        /// <summary>
        /// 预览画像的结果
        /// </summary>
        private Dictionary<string, ReconResult> m_dictDSName2LatestReconResult_Preview = new Dictionary<string, ReconResult>();

        /// <summary>
        /// 放射性同位素信息
        /// </summary>
        private Dictionary<string, IsotopeInfo4Recon> m_dictDSName2IsotopeInfo = new Dictionary<string, IsotopeInfo4Recon>();
    } // End of class DataSrcInfo
}

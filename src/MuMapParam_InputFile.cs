/*
 * Holds the CT and SPECT geometry used for attenuation correction and writes it into an
 * attenuation-correction parameter file. MuMapParam carries defaults and can be filled from an
 * AttenCorrectionParam_Proto, with the CT file placed under a parent directory. It also turns its
 * numeric settings into one long identifying string. MuMapParam_InputFile copies
 * AttenCorrection_Template.par line by line and replaces each line that begins with a known key.
 * The replacement is that key, the matching MuMapParam value and a semicolon, chosen through the
 * parallel MUMAP_SETTING enum and MUMAP_SETTING_STRING array. Saving returns false when the
 * template is missing or any file operation throws.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using NovelPathHelper;
using System.Diagnostics;

namespace TomoRecon
{
    /// <summary>
    /// Holder of attenuation-correction settings. Every member is a public field except the
    /// read-only coefficient path, and the defaults below are what SaveMuMap_InputFile writes for
    /// anything not assigned.
    /// </summary>
    public class MuMapParam
    {
        /// <summary>
        /// fromProto replaces this with strParentDir, a slash and the proto's name;
        /// generateParamString embeds it verbatim, directory included.
        /// </summary>
        public String strCTDataFileName = "in.ct";
        /// <summary>
        /// Not set by fromProto and not part of generateParamString, so it stays out.decay unless
        /// assigned directly.
        /// </summary>
        public String strOutputDataName = "out.decay";
        /// <summary>
        /// Get-only and set at construction from the templates directory, so every instance writes
        /// that directory's MuMap.par as the AttenuationCoefName value; it cannot be changed
        /// afterwards.
        /// </summary>
        public String strAttenuationCoefName { get; } = AlgorithmHelper.AlgorithmReconTemplatesPath + "/MuMap.par";
        public int nCTDataType = 2;
        public int nCTDataOffSet = 0;
        public int nOutputDataOffSet = 0;
        public int nCTXDimSize = 64;
        public int nCTYDimSize = 64;
        public int nCTZDimSize = 60;
        public double fCTPixelSizeX = 1.0F;
        public double fCTPixelSizeY = 1.0F;
        public double fCTPixelSizeZ = 1.0F;
        public double fCTPositionX = 0.0F; //沿 y 轴方向变化为正
        public double fCTPositionY = 0.0F; //沿 x 轴方向变化为正
        public double fCTPositionZ = 0.0F;  //沿 z 轴方向变化为正, 头到脚的方向
        /// <summary>
        /// Written to the parameter file under the key CTHighVoltage:=, not under a CTEnergy key.
        /// </summary>
        public double fCTEnergy = 0; //keV

        public double fSPECTPixelSizeX = 1.0F;
        public double fSPECTPixelSizeY = 1.0F;
        public double fSPECTSliceThickness = 1.0F;
        public int nSPECTXDimSize = 64;
        public int nSPECTYDimSize = 64;
        public int nSPECTZDimSize = 60;
        public double fSPECTPositionX = 0.0F;
        public double fSPECTPositionY = 0.0F;
        public double fSPECTPositionZ = 0.0F;  //沿 z 轴方向变化为正, 头到脚的方向
        /// <summary>
        /// The three centre offsets are written with nine decimals, unlike the eighteen used for
        /// the positions and pixel sizes.
        /// </summary>
        public double dSPECTCenterOffsetX = 0;
        public double dSPECTCenterOffsetY = 0;
        public double dSPECTCenterOffsetZ = 0;
        public double fSPECTEnergy = 141; //keV
        /// <summary>
        /// fromProto leaves this at dd.matrix.
        /// </summary>
        public String strRegistMatrixName = "dd.matrix";
        /// <summary>
        /// Entries 0 to 11, the first three rows, feed HashRegistMatrix; the fourth row is not read
        /// there. fromProto replaces this array with a copy of the proto's values, keeping whatever
        /// length they have.
        /// </summary>
        public double[] RegistMatrix = { 1,0,0,0,
                                         0,1,0,0,
                                         0,0,1,0,
                                         0,0,0,1};  //与Tomo MuMap配准文件中的旋转平移方案对应, 4*4仿射变换矩阵，行主序存放该矩阵 
        /// <summary>
        /// Concatenates the first twelve matrix entries, each with six decimals and no separator,
        /// in the current culture. For the identity matrix the first row becomes
        /// 1.0000000.0000000.0000000.000000, followed by the next two rows in the same form. An
        /// array with fewer than twelve entries throws IndexOutOfRangeException.
        /// </summary>
        public String HashRegistMatrix()
        {
            return String.Format("{0:F6}" +
                                                 "{1:F6}" +
                                                 "{2:F6}" +
                                                 "{3:F6}" +
                                                 "{4:F6}" +
                                                 "{5:F6}" +
                                                 "{6:F6}" +
                                                 "{7:F6}" +
                                                 "{8:F6}" +
                                                 "{9:F6}" +
                                                 "{10:F6}" +
                                                 "{11:F6}",
                RegistMatrix[0], RegistMatrix[1], RegistMatrix[2], RegistMatrix[3], RegistMatrix[4], RegistMatrix[5],
                RegistMatrix[6], RegistMatrix[7], RegistMatrix[8], RegistMatrix[9], RegistMatrix[10], RegistMatrix[11]);
        }

        /// <summary>
        /// Builds AC_, then the CT file name and the matrix text. An underscore-separated CT part
        /// follows, with six integers and seven six-decimal numbers, then a SPECT part with three
        /// integers and ten six-decimal numbers. With the defaults the CT part reads
        /// _2_0_0_64_64_60_1.000000_1.000000_1.000000_0.000000_0.000000_0.000000_0.000000. The
        /// output name, coefficient path and matrix name are left out, so settings differing only
        /// in those give the same string. Values differing below the sixth decimal also give the
        /// same string. No culture is passed, so the decimal separator follows the current locale.
        /// </summary>
        public string generateParamString()
        {
            String strMatrixHash = HashRegistMatrix();
            String strCTParts = String.Format("_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}_{5:D}_{6:F6}_{7:F6}_{8:F6}_{9:F6}_{10:F6}_{11:F6}_{12:F6}",
            nCTDataType, nCTDataOffSet, nOutputDataOffSet, nCTXDimSize, nCTYDimSize, nCTZDimSize, fCTPixelSizeX, fCTPixelSizeY, fCTPixelSizeZ, fCTPositionX, fCTPositionY, fCTPositionZ, fCTEnergy);

            // SPECT defaults give
            // _64_64_60_1.000000_1.000000_1.000000_0.000000_0.000000_0.000000_0.000000_0.000000_0.000000_141.000000.
            // Here the dimensions come before the pixel sizes, the reverse of their order in the
            // parameter file.
            String strSPECTParts = String.Format("_{0:D}_{1:D}_{2:D}_{3:F6}_{4:F6}_{5:F6}_{6:F6}_{7:F6}_{8:F6}_{9:F6}_{10:F6}_{11:F6}_{12:F6}",
                nSPECTXDimSize, nSPECTYDimSize, nSPECTZDimSize, fSPECTPixelSizeX, fSPECTPixelSizeY, fSPECTSliceThickness, fSPECTPositionX, fSPECTPositionY, fSPECTPositionZ, dSPECTCenterOffsetX, dSPECTCenterOffsetY, dSPECTCenterOffsetZ, fSPECTEnergy);

            return "AC_" + strCTDataFileName + strMatrixHash + strCTParts + strSPECTParts;
        }

        /// <summary>
        /// Copies every geometry field from the proto and prefixes the CT file name with
        /// strParentDir and a slash, so dir and scan.ct give dir/scan.ct. strOutputDataName,
        /// nOutputDataOffSet and strRegistMatrixName keep their defaults.
        /// </summary>
        public static MuMapParam fromProto(AttenCorrectionParam_Proto proto, string strParentDir)
        {
            MuMapParam param = new MuMapParam();
            param.strCTDataFileName = strParentDir + "/" + proto.StrCTDataFileName;
            param.nCTDataType = proto.NCTDataType;
            param.nCTDataOffSet = proto.NCTDataOffSet;
            param.nCTXDimSize = proto.NCTXDimSize;
            param.nCTYDimSize = proto.NCTYDimSize;
            param.nCTZDimSize = proto.NCTZDimSize;
            param.fCTPixelSizeX = proto.FCTPixelSizeX;
            param.fCTPixelSizeY = proto.FCTPixelSizeY;
            param.fCTPixelSizeZ = proto.FCTPixelSizeZ;
            param.fCTPositionX = proto.FCTPositionX;
            param.fCTPositionY = proto.FCTPositionY;
            param.fCTPositionZ = proto.FCTPositionZ;
            param.fCTEnergy = proto.FCTEnergy;
            param.fSPECTPixelSizeX = proto.FSPECTPixelSizeX;
            param.fSPECTPixelSizeY = proto.FSPECTPixelSizeY;
            param.fSPECTSliceThickness = proto.FSPECTSliceThickness;
            param.nSPECTXDimSize = proto.NSPECTXDimSize;
            param.nSPECTYDimSize = proto.NSPECTYDimSize;
            param.nSPECTZDimSize = proto.NSPECTZDimSize;
            param.fSPECTPositionX = proto.FSPECTPositionX;
            param.fSPECTPositionY = proto.FSPECTPositionY;
            param.fSPECTPositionZ = proto.FSPECTPositionZ;
            param.fSPECTEnergy = proto.FSPECTEnergy;
            // ToArray gives the param its own array, so later changes to the proto's values do not
            // reach it.
            param.RegistMatrix = proto.RegistMatrix.ToArray();
            param.dSPECTCenterOffsetX =proto.DSPECTCenterOffsetX;
            param.dSPECTCenterOffsetY = proto.DSPECTCenterOffsetY;
            param.dSPECTCenterOffsetZ = proto.DSPECTCenterOffsetZ;
            return param;
        }
    }

    /// <summary>
    /// Stateless; holds only the static key tables and the static writer.
    /// </summary>
    public class MuMapParam_InputFile
    {
        // 定义与衰减校正参数结构体中字段对应的枚举类型
        public enum MUMAP_SETTING
        {
            /// <summary>
            /// Each value is the index of its key in MUMAP_SETTING_STRING. The two must be changed
            /// together, or matched lines write the wrong field.
            /// </summary>
            MUMAP_SETTING_CTDataFileName = 0,
            MUMAP_SETTING_OutputDataName,
            MUMAP_SETTING_AttenuationCoefName,
            
            MUMAP_SETTING_CTDataType,
            MUMAP_SETTING_CTDataOffSet,
            MUMAP_SETTING_OutputDataOffSet,

            MUMAP_SETTING_CTXDimSize,
            MUMAP_SETTING_CTYDimSize,
            MUMAP_SETTING_CTZDimSize,
            MUMAP_SETTING_CTPixelSizeX,
            MUMAP_SETTING_CTPixelSizeY,
            MUMAP_SETTING_CTPixelSizeZ,
            MUMAP_SETTING_CTPositionX,
            MUMAP_SETTING_CTPositionY,
            MUMAP_SETTING_CTPositionZ,
            /// <summary>
            /// Index 15, whose array key is CTHighVoltage:=.
            /// </summary>
            MUMAP_SETTING_CTEnergy,

            MUMAP_SETTING_SPECTPixelSizeX,
            MUMAP_SETTING_SPECTPixelSizeY,
            MUMAP_SETTING_SPECTSliceThickness,
            MUMAP_SETTING_SPECTXDimSize,
            MUMAP_SETTING_SPECTYDimSize,
            MUMAP_SETTING_SPECTZDimSize,
            MUMAP_SETTING_SPECTPositionX,
            MUMAP_SETTING_SPECTPositionY,
            MUMAP_SETTING_SPECTPositionZ,
            MUMAP_SETTING_SPECTCenterOffsetX,
            MUMAP_SETTING_SPECTCenterOffsetY,
            MUMAP_SETTING_SPECTCenterOffsetZ,
            MUMAP_SETTING_SPECTEnergy,

            MUMAP_SETTING_RegistMatrixName,
            /// <summary>
            /// Equals the key count, 30, and has no array entry, so no line can match it.
            /// </summary>
            MUMAP_SETTING_TOTAL_NUMBER,
        }

        // 衰减校正参数字符串定义，与参数文件中定义是对应的
        public static readonly String[] MUMAP_SETTING_STRING = {
            "CTDataFileName:=",      
            "OutputDataName:=",
            "AttenuationCoefName:=",

            "CTDataType:=",
            "CTDataOffSet:=",
            "OutputDataOffSet:=",

            "CTXDimSize:=",
            "CTYDimSize:=",
            "CTZDimSize:=",

            "CTPixelSizeX:=",
            "CTPixelSizeY:=",
            "CTPixelSizeZ:=",

            "CTPositionX:=",
            "CTPositionY:=",
            "CTPositionZ:=",
            "CTHighVoltage:=",

            "SPECTPixelSizeX:=",
            "SPECTPixelSizeY:=",
            "SPECTSliceThickness:=",

            "SPECTXDimSize:=",
            "SPECTYDimSize:=",
            "SPECTZDimSize:=",

            "SPECTPositionX:=",
            "SPECTPositionY:=",
            "SPECTPositionZ:=",

            "SPECTCenterOffsetX:=",
            "SPECTCenterOffsetY:=",
            "SPECTCenterOffsetZ:=",
            "SPECTEnergy:=",

            "RegistMatrixName:="
        };

        /// <summary>
        /// Uses the same template-rewriting scheme as the filter writer, but reads
        /// AttenCorrection_Template.par and accepts a key only at the start of a trimmed line.
        /// strFilePath is created or overwritten, and param fields are read only when their key
        /// line is met.
        /// </summary>
        public static Boolean SaveMuMap_InputFile(string strFilePath, MuMapParam param)
        {

            //1.验证参数文件模板是否存在
            String inputFilePath = AlgorithmHelper.AlgorithmReconTemplatesPath + "/AttenCorrection_Template.par";
            // Checked before the output writer exists, so a missing template leaves strFilePath
            // untouched.
            if (!File.Exists(inputFilePath))
            {
                Debug.WriteLine("衰减校正模板参数文件不存在，读取路径为：" + inputFilePath);
                Console.WriteLine("衰减校正模板参数文件不存在，读取路径为：" + inputFilePath);
                return false;
            }
            //2.依次读取模板文件，修改对应的字段信息
            try
            {
                using (StreamReader sr = new StreamReader(inputFilePath, Encoding.Default))
                {
                    using (StreamWriter sw = new StreamWriter(strFilePath))
                    {
                        String line = "";
                        //读取每一行内容
                        while (!sr.EndOfStream)
                        {
                            Boolean bIsCorrectionArg = false;
                            line = sr.ReadLine();
                            // Only spaces are trimmed; a tab-indented key line fails the
                            // StartsWith test below and is copied unchanged.
                            String tempArgLine = line.Trim(new char[] { ' ' });
                            int nIndex = Array.FindIndex(MUMAP_SETTING_STRING, 0, str =>
                            {
                                // StartsWith alone decides the match, since it implies Contains.
                                // Several keys sit inside others: SPECTPixelSizeX:=1; contains
                                // CTPixelSizeX:=, which comes earlier in the array at index 9. A
                                // containment test alone would therefore write the CT pixel size
                                // there; requiring the key at the start picks index 16 instead.
                                // Lines that begin with a comment marker also stay unchanged.
                                return tempArgLine.Contains(str) && tempArgLine.StartsWith(str);
                            });

                            if (nIndex != -1) //tempArgLine不是注释语句，包含在MUMAP_SETTING_STRING
                            {
                                bIsCorrectionArg = true;
                                // The key text comes from the array, so leading spaces and the
                                // template's old value are dropped.
                                sw.Write(MUMAP_SETTING_STRING[nIndex]);
                                switch ((MUMAP_SETTING)nIndex) // 依次写入对应的值
                                {
                                    case MUMAP_SETTING.MUMAP_SETTING_CTDataFileName:
                                        {
                                            // Written as held, including the parent directory when
                                            // fromProto filled it.
                                            sw.Write(param.strCTDataFileName);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_OutputDataName:
                                        {
                                            sw.Write(param.strOutputDataName);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_AttenuationCoefName:
                                        {
                                            // Always the MuMap.par path in the templates
                                            // directory, since the property has no setter.
                                            sw.Write(param.strAttenuationCoefName);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTDataType:
                                        {
                                            sw.Write(param.nCTDataType);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTDataOffSet:
                                        {
                                            sw.Write(param.nCTDataOffSet);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_OutputDataOffSet:
                                        {
                                            sw.Write(param.nOutputDataOffSet);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTXDimSize:
                                        {
                                            sw.Write(param.nCTXDimSize);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTYDimSize:
                                        {
                                            sw.Write(param.nCTYDimSize);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTZDimSize:
                                        {
                                            sw.Write(param.nCTZDimSize);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTPixelSizeX:
                                        {
                                            // Invariant culture and F18 give a period separator
                                            // and eighteen decimals, so 1.0 becomes 1. followed by
                                            // eighteen zeros.
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fCTPixelSizeX));
                                            break;
                                        }

                                    case MUMAP_SETTING.MUMAP_SETTING_CTPixelSizeY:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fCTPixelSizeY));
                                            break;
                                        }

                                    case MUMAP_SETTING.MUMAP_SETTING_CTPixelSizeZ:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fCTPixelSizeZ));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTPositionX:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fCTPositionX));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTPositionY:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fCTPositionY));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTPositionZ:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fCTPositionZ));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_CTEnergy:
                                        {
                                            // The CT energy goes out with nine decimals under
                                            // CTHighVoltage:=; the default 0 is written
                                            // 0.000000000.
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTEnergy));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTPixelSizeX:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fSPECTPixelSizeX));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTPixelSizeY:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fSPECTPixelSizeY));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTSliceThickness:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fSPECTSliceThickness));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTXDimSize:
                                        {
                                            sw.Write(param.nSPECTXDimSize);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTYDimSize:
                                        {
                                            sw.Write(param.nSPECTYDimSize);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTZDimSize:
                                        {
                                            sw.Write(param.nSPECTZDimSize);
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTPositionX:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fSPECTPositionX));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTPositionY:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fSPECTPositionY));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTPositionZ:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F18}", param.fSPECTPositionZ));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTCenterOffsetX:
                                        {
                                            // Nine decimals, so an offset of 1.5 is written
                                            // 1.500000000.
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.dSPECTCenterOffsetX));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTCenterOffsetY:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.dSPECTCenterOffsetY));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTCenterOffsetZ:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.dSPECTCenterOffsetZ));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_SPECTEnergy:
                                        {
                                            // The default 141 is written 141.000000000.
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTEnergy));
                                            break;
                                        }
                                    case MUMAP_SETTING.MUMAP_SETTING_RegistMatrixName:
                                        {
                                            // Only the matrix file name is written; the
                                            // RegistMatrix values themselves never reach this
                                            // file.
                                            sw.Write(param.strRegistMatrixName);
                                            break;
                                        }
                                }
                                // Each of the 30 indices has a case above, so a matched line
                                // always gets a value before this terminator, a semicolon and a
                                // bare \n.
                                sw.Write(";\n");
                            }

                            if (!bIsCorrectionArg)
                            {
                                // Unmatched lines, including blank lines, comment lines and
                                // tab-indented keys, are copied as read.
                                sw.WriteLine(line);
                            }
                        }

                        //3.写文件
                        sw.Flush();
                        sw.Close();
                        sr.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any open, read or write failure ends here with false. The output may already
                // exist and be partly written.
                Debug.WriteLine("读写衰减校正参数文件错误，异常信息为：" + e.ToString());
                Console.WriteLine("读写衰减校正参数文件错误，异常信息为：" + e.ToString());
                return false;
            }
            return true;
        }
    }
}

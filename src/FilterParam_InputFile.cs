/*
 * Writes a filter parameter file by copying a fixed template, Filter_Template.par in the templates
 * directory, line by line to strFilePath. Each recognised setting line is replaced with its key, a
 * value taken from a FilterParam, and a semicolon. FILTER_SETTING_STRING and Filter_SETTING are
 * parallel tables: the index of the key found in the array is cast to the enum to choose which
 * field to write, so both must keep the same order and count. Lines holding no key are copied
 * unchanged. The result is false when the template is missing or any read or write throws, and
 * true otherwise.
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
    /// 创建滤波过程所需的.par文件
    /// 提供参数设置的值，参数模板固定
    /// </summary>
    public class FilterParam_InputFile
    {
        // 定义与滤波参数结构体中字段对应的枚举类型
        public enum Filter_SETTING
        {
            /// <summary>
            /// Each value is the index of its key in FILTER_SETTING_STRING. Inserting or reordering
            /// a member without doing the same in the array makes a matched key write the wrong
            /// field.
            /// </summary>
            FILTER_OrigFileName = 0,
            FILTER_OutputFileName,
            FILTER_OutputKernelName,

            FILTER_OrigDataType,
            FILTER_OrigDataOffSet,

            FILTER_FilterDataOffSet,

            FILTER_KernelDataOffSet,

            FILTER_XDimSize,
            FILTER_YDimSize,
            FILTER_ZDimSize,

            FILTER_PixelSize_x,
            /// <summary>
            /// Spelled with a capital Y here, but the file receives the array text PixelSize_y:=,
            /// so only the array spelling matters for the output.
            /// </summary>
            FILTER_PixelSize_Y,
            FILTER_SliceThickness,

            FILTER_Type,

            FILTER_FilterTypeF,
            FILTER_FilterTypeS,

            FILTER_CutOff,
            FILTER_Order,
            FILTER_FWHM,

            FILTER_XSize,
            FILTER_YSize,
            FILTER_ZSize,
            /// <summary>
            /// Equals the key count, 22, and has no string in the array, so FindIndex can never
            /// yield it.
            /// </summary>
            FILTER_TOTAL_NUMBER,

        }

        // 滤波参数字符串定义，与参数文件中定义是对应的
        public static readonly String[] FILTER_SETTING_STRING = {
            "OrigFileName:=",
            "OutputFileName:=",
            "OutputKernelName:=",

            "OrigDataType:=",
            "OrigDataOffSet:=",

            "FilterDataOffSet:=",

            "KernelDataOffSet:=",

            "XDimSize:=",
            "YDimSize:=",
            "ZDimSize:=",

            "PixelSize_x:=",
            "PixelSize_y:=",
            "SliceThickness:=",

            "Type:=",

            "FilterTypeF:=",
            "FilterTypeS:=",

            "CutOff:=",
            "Order:=",
            "FWHM:=",

            "XSize:=",
            "YSize:=",
            "ZSize:="
        };

        /// <summary>
        /// Fields of param are read only when their key line is reached. A null param therefore
        /// ends in false, through the catch, only if the template holds at least one key line.
        /// strFilePath is created or overwritten.
        /// </summary>
        public static Boolean SaveFilter_InputFile(string strFilePath, FilterParam param)
        {

            //1.验证参数文件模板是否存在
            String inputFilePath = AlgorithmHelper.AlgorithmReconTemplatesPath + "/Filter_Template.par";
            // The template is checked before the output writer is opened, so a missing template
            // leaves any existing file at strFilePath untouched.
            if (!File.Exists(inputFilePath))
            {
                Debug.WriteLine("滤波模板参数文件不存在，读取路径为：" + inputFilePath);
                Console.WriteLine("滤波模板参数文件不存在，读取路径为：" + inputFilePath);
                return false;
            }
            //2.依次读取模板文件，修改对应的字段信息
            try
            {
                // The template is decoded with Encoding.Default, while the writer below uses
                // StreamWriter's default UTF-8 encoding, so non-ASCII template text can change its
                // byte form in the copy.
                using (StreamReader sr = new StreamReader(inputFilePath, Encoding.Default))
                {
                    using (StreamWriter sw = new StreamWriter(strFilePath))
                    {
                        String line = "";
                        //读取每一行内容
                        while (!sr.EndOfStream)
                        {
                            // Reset for every line; it alone decides whether the line is copied
                            // verbatim after the key test.
                            Boolean bIsCorrectionArg = false;
                            line = sr.ReadLine();
                            String tempArgLine = line.Trim(new char[] { ' ' });
                            // Returns the first key, in array order, that occurs anywhere in the
                            // line, so a line that begins with a comment marker but contains a key
                            // is still rewritten. Order matters: a template line OrigDataType:=2;
                            // also contains Type:=, but index 3 is found before index 13, so the
                            // line is treated as OrigDataType.
                            int nIndex = Array.FindIndex(FILTER_SETTING_STRING, 0, str =>
                            {
                                return tempArgLine.Contains(str);
                            });

                            if (nIndex != -1) //tempArgLine不是注释语句，包含在FILTER_SETTING_STRING
                            {
                                bIsCorrectionArg = true;
                                // The key is written from the array, not copied from the template,
                                // so indentation before it, the old value and anything else after
                                // it on the template line are dropped.
                                sw.Write(FILTER_SETTING_STRING[nIndex]);
                                switch ((Filter_SETTING)nIndex) // 依次写入对应的值
                                {
                                    case Filter_SETTING.FILTER_OrigFileName:
                                        {
                                            // Strings are written as they are, without quoting; a
                                            // null string writes nothing and leaves the value
                                            // empty.
                                            sw.Write(param.strOrigFileName);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_OutputFileName:
                                        {
                                            sw.Write(param.strOutputFileName);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_OutputKernelName:
                                        {
                                            sw.Write(param.strOutputKernelName);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_OrigDataType:
                                        {
                                            sw.Write(param.nOrigDataType);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_OrigDataOffSet:
                                        {
                                            sw.Write(param.nOrigDataOffSet);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_FilterDataOffSet:
                                        {
                                            sw.Write(param.nFilteredDataOffSet);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_KernelDataOffSet:
                                        {
                                            sw.Write(param.nKernelDataOffSet);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_XDimSize:
                                        {
                                            sw.Write(param.nXDimSize);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_YDimSize:
                                        {
                                            sw.Write(param.nYDimSize);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_ZDimSize:
                                        {
                                            sw.Write(param.nZDimSize);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_PixelSize_x:
                                        {
                                            // Invariant culture keeps a period as the decimal
                                            // separator whatever the machine's locale, and F9
                                            // fixes nine decimals: 0.5 is written 0.500000000 and
                                            // 2 is written 2.000000000.
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fPixelSize_x));
                                            break;
                                        }

                                    case Filter_SETTING.FILTER_PixelSize_Y:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fPixelSize_Y));
                                            break;
                                        }

                                    case Filter_SETTING.FILTER_SliceThickness:
                                        {
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSliceThickness));
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_Type:
                                        {
                                            sw.Write(param.nType);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_FilterTypeF:
                                        {
                                            sw.Write(param.nFilterTypeF);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_FilterTypeS:
                                        {
                                            sw.Write(param.nFilterTypeS);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_CutOff:
                                        {
                                            // Same nine-decimal invariant form; a cutoff of 0.25
                                            // is written 0.250000000.
                                            sw.Write(String.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCutOff));
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_Order:
                                        {
                                            sw.Write(param.nOrder);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_FWHM:
                                        {
                                            sw.Write(param.nFWHM);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_XSize:
                                        {
                                            sw.Write(param.nXSize);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_YSize:
                                        {
                                            sw.Write(param.nYSize);
                                            break;
                                        }
                                    case Filter_SETTING.FILTER_ZSize:
                                        {
                                            sw.Write(param.nZSize);
                                            break;
                                        }
                                    default:
                                        break;
                                }
                                // Each rewritten line ends with a semicolon and a bare \n,
                                // independent of the platform line ending that WriteLine uses for
                                // the copied lines.
                                sw.Write(";\n");
                            }

                            // Blank lines, comments and any line holding no key reach the output
                            // exactly as read.
                            if (!bIsCorrectionArg)
                            {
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
                // Any failure while opening, reading or writing lands here. The output file may
                // already be created and partly written when false is returned.
                Debug.WriteLine("读写滤波参数文件错误，异常信息为：" + e.ToString());
                Console.WriteLine("读写滤波参数文件错误，异常信息为：" + e.ToString());
                return false;
            }
            // Reached only after every template line has been copied or rewritten.
            return true;
        }
    }

}

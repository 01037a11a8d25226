/*
 * Describes reconstruction and scatter-correction filters and turns them into the integer codes
 * and display strings that algorithm calls and messages need. FilterMappers holds fixed lookup
 * tables between NMFilterType or NMFilterDim and Chinese or English labels, while FilterInfo keeps
 * a type and dimension, derives codes from them and builds labels from those tables.
 * GaussianFilter adds FWHM and a three-axis kernel, and FrequencyDomainFilter adds cutoff
 * frequency and order; both append their parameters to the labels and give value equality over
 * those fields. Range checks and some returned codes rely on NMFilterType's declaration order.
 */
using System;
using System.Collections.Generic;

namespace TomoRecon
{
    /// <summary>
    /// No table has an entry for FT_Unknown, so indexing with it throws KeyNotFoundException; each
    /// Chs2 table holds the same pairs as the matching FilterType2 table, reversed.
    /// </summary>
    public class FilterMappers
    {
        static public readonly Dictionary<NMFilterType, string> FilterType2Chs = new Dictionary<NMFilterType, string>()
        {
            {NMFilterType.FT_NoFilter,      "无滤波器"},
            {NMFilterType.FT_Butterworth,   "巴特沃斯滤波器"},
            {NMFilterType.FT_Hamming,       "海明滤波器"},
            {NMFilterType.FT_Hanning,       "汉宁滤波器"},
            {NMFilterType.FT_Metz,          "玫斯滤波器"},
            {NMFilterType.FT_Wiener,        "维纳滤波器"},
            {NMFilterType.FT_Gaussian,      "高斯滤波器"}
        };

        static public readonly Dictionary<NMFilterType, string> FilterType2Eng = new Dictionary<NMFilterType, string>()
        {
            {NMFilterType.FT_NoFilter,      "NoFilter"},
            {NMFilterType.FT_Butterworth,   "Butterworth"},
            {NMFilterType.FT_Hamming,       "Hamming"},
            {NMFilterType.FT_Hanning,       "Hanning"},
            {NMFilterType.FT_Metz,          "Metz"},
            {NMFilterType.FT_Wiener,        "Wiener"},
            {NMFilterType.FT_Gaussian,      "Gaussian"},
        };

        static public readonly Dictionary<NMFilterType, string> FilterType2Chs_short = new Dictionary<NMFilterType, string>()
        {
            {NMFilterType.FT_NoFilter,      "无滤波"},
            {NMFilterType.FT_Butterworth,   "巴特沃斯"},
            {NMFilterType.FT_Hamming,       "海明"},
            {NMFilterType.FT_Hanning,       "汉宁"},
            {NMFilterType.FT_Metz,          "玫斯"},
            {NMFilterType.FT_Wiener,        "维纳"},
            {NMFilterType.FT_Gaussian,      "高斯"}
        };

        static public readonly Dictionary<string, NMFilterType> Chs2FilterType = new Dictionary<string, NMFilterType>()
        {
            {"无滤波器",       NMFilterType.FT_NoFilter},
            {"巴特沃斯滤波器",      NMFilterType.FT_Butterworth},
            {"海明滤波器",         NMFilterType.FT_Hamming},
            {"汉宁滤波器",         NMFilterType.FT_Hanning},
            {"玫斯滤波器",         NMFilterType.FT_Metz},
            {"维纳滤波器",         NMFilterType.FT_Wiener},
            {"高斯滤波器",         NMFilterType.FT_Gaussian}
        };

        static public readonly Dictionary<string, NMFilterType> Chs2FilterType_short = new Dictionary<string, NMFilterType>()
        {
            {"无滤波",       NMFilterType.FT_NoFilter},
            {"巴特沃斯",      NMFilterType.FT_Butterworth},
            {"海明",         NMFilterType.FT_Hamming},
            {"汉宁",         NMFilterType.FT_Hanning},
            {"玫斯",         NMFilterType.FT_Metz},
            {"维纳",         NMFilterType.FT_Wiener},
            {"高斯",         NMFilterType.FT_Gaussian}
        };

        /// <summary>
        /// Only the two space-domain dimensions have labels; any other NMFilterDim is absent from
        /// both tables.
        /// </summary>
        static public readonly Dictionary<string, NMFilterDim> Chs2FilterDim = new Dictionary<string, NMFilterDim>()
        {
            {"2维", NMFilterDim.FD_SD2D},
            {"3维",  NMFilterDim.FD_SD3D}
        };

        static public readonly Dictionary<NMFilterDim, string> FilterDim2Chs = new Dictionary<NMFilterDim, string>()
        {
            {NMFilterDim.FD_SD2D,  "2维"},
            {NMFilterDim.FD_SD3D, "3维"}
        };

        /// <summary>
        /// Order matches getFilterType4Scatt: list index plus one gives its code, so no filter is
        /// 1, Gaussian 2 and Butterworth 3.
        /// </summary>
        static public readonly List<string> FilterNames4Scatt = new List<string>()
        {
            "无滤波器", "高斯滤波器", "巴特沃斯滤波器"
        };
    }

    /// <summary>
    /// Base for all filter settings; subclasses add parameters, and the virtual methods let callers
    /// get codes and labels without knowing the concrete type.
    /// </summary>
    public class FilterInfo
    {
        public NMFilterType FilterType { get; set; } = NMFilterType.FT_Butterworth;                            // filter type Butterworth;
        public NMFilterDim FilterDim { get; set; } = NMFilterDim.FD_FD1D;                                     // Frequency filter
        public FilterInfo(NMFilterType eType, NMFilterDim eDim)
        {
            this.FilterType = eType;
            this.FilterDim = eDim;
        }
        /// <summary>
        /// Any type other than the three tested, FT_Unknown included, falls back to 1, the same
        /// code as no filter.
        /// </summary>
        public virtual int getFilterType4Scatt()
        {
            if (FilterType == NMFilterType.FT_NoFilter)
                return 1;
            else if (FilterType == NMFilterType.FT_Gaussian)
                return 2;
            else if (FilterType == NMFilterType.FT_Butterworth)
                return 3;

            return 1;
        }

        /// <summary>
        /// Picks the code by dimension and throws when the type does not fit it: 1 for 2D frequency
        /// filters, 5 for 3D Butterworth, 3 for Gaussian in either space-domain dimension. FD_FD1D,
        /// FD_SD1D, FD_SD3D_Kernel and FD_unknown always reach the default and throw.
        /// </summary>
        public virtual int getFilterType4Recon()
        {
            switch (FilterDim)
            {
                case NMFilterDim.FD_FD2D:
                    // By enum order this admits NoFilter, Hanning, Butterworth, Hamming, Metz and
                    // Wiener, and rejects FT_Unknown and FT_Gaussian, which lie outside the range.
                    if (NMFilterType.FT_NoFilter <= FilterType && FilterType <= NMFilterType.FT_Wiener)
                        return 1;
                    else
                        throw new Exception("current filter type is not compatible with FD_FD2D ");
                case NMFilterDim.FD_FD3D:
                    if (NMFilterType.FT_Butterworth == FilterType)
                        return 5;
                    else
                        throw new Exception("current filter type is not compatible with FD_FD3D ");
                case NMFilterDim.FD_SD2D:
                    if (NMFilterType.FT_Gaussian == FilterType)
                        return 3;
                    else
                        throw new Exception("current filter type is not compatible with FD_SD2D ");
                case NMFilterDim.FD_SD3D:
                    if (NMFilterType.FT_Gaussian == FilterType)
                        return 3;
                    else
                        throw new Exception("current filter type is not compatible with FD_SD3D ");
                default:
                    throw new Exception("不支持的滤波维度");
            }
        }

        /// <summary>
        /// for 2 d frequency domain filter type
        /// </summary>
        /// <returns></returns>
        public virtual int getFilterTypeF4Recon()
        {
            // For a 2D frequency filter the code is the enum ordinal, e.g. FT_NoFilter gives 1,
            // FT_Butterworth 3 and FT_Wiener 6; every other combination, 3D Butterworth included,
            // yields 1.
            if (FilterDim == NMFilterDim.FD_FD2D)
            {
                if (NMFilterType.FT_NoFilter <= FilterType && FilterType <= NMFilterType.FT_Wiener)
                    return (int)FilterType;
                else
                    return 1;
            }
            else if (FilterDim == NMFilterDim.FD_FD3D)
            {
                if (FilterType == NMFilterType.FT_Butterworth)
                    return 1;
            }
            return 1;
        }

        /// <summary>
        /// for space domain type
        /// </summary>
        /// <returns></returns>
        public virtual int getFilterTypeS4Recon()
        {
            // Every path returns 1, FT_Gaussian included, so the result does not depend on the
            // type.
            switch (FilterType)
            {
                case NMFilterType.FT_Gaussian:
                    return 1;
                default:
                    break;
            }
            return 1;
        }

        /// <summary>
        /// convert to string for the usage of scatt correction message
        /// </summary>
        /// <returns></returns>
        public virtual string ToString4Scatt()
        {
            // Throws KeyNotFoundException for FT_Unknown, since the short table has no entry for
            // it; ToString4Recon below shares this.
            return FilterMappers.FilterType2Chs_short[FilterType];
        }

        /// <summary>
        /// convert to string for the usage of reconstruction task start submission message
        /// </summary>
        /// <returns></returns>
        public virtual string ToString4Recon()
        {
            return FilterMappers.FilterType2Chs_short[FilterType];
        }

        public virtual string ToString4Recon_Eng()
        {
            return FilterMappers.FilterType2Eng[FilterType];
        }
    }

    /// <summary>
    /// The constructor always sets the type to FT_Gaussian; KernelSize holds X, Y and Z in that
    /// order, and the operators, hash and labels index it as 0, 1 and 2.
    /// </summary>
    public class GaussianFilter : FilterInfo
    {
        public int[] KernelSize { get; set; } = new int[] { 7, 7, 7 };                                          //  7,  7,  7
        public int FWHM { get; set; } = 8;                           // 8
        public GaussianFilter(NMFilterDim eDim,
                              int nFWHM,
                              int KernelSizeX,
                              int nKernelSizeY,
                              int nKernelSizeZ)
            : base(NMFilterType.FT_Gaussian, eDim)
        {
            this.KernelSize = new int[] { KernelSizeX, nKernelSizeY, nKernelSizeZ };
            this.FWHM = nFWHM;
        }

        /// <summary>
        /// Compares dimension, FWHM and the three kernel sizes but not FilterType. Null-conditional
        /// access makes a null side yield null for every field, so two nulls compare equal, and one
        /// null against a filter compares unequal because FilterDim differs.
        /// </summary>
        public static bool operator ==(GaussianFilter a, GaussianFilter b)
        {
            return (a?.FilterDim == b?.FilterDim) &&
                   (a?.FWHM == b?.FWHM) &&
                   (a?.KernelSize[0] == b?.KernelSize[0]) &&
                   (a?.KernelSize[1] == b?.KernelSize[1]) &&
                   (a?.KernelSize[2] == b?.KernelSize[2]);
        }

        /// <summary>
        /// Written as the exact negation of == over the same fields; change both together to keep
        /// them consistent.
        /// </summary>
        public static bool operator !=(GaussianFilter a, GaussianFilter b)
        {
            return (a?.FilterDim != b?.FilterDim) ||
                   (a?.FWHM != b?.FWHM) ||
                   (a?.KernelSize[0] != b?.KernelSize[0]) ||
                   (a?.KernelSize[1] != b?.KernelSize[1]) ||
                   (a?.KernelSize[2] != b?.KernelSize[2]);
        }

        public override bool Equals(object obj)
        {

            // The exact GetType check means an instance of a derived type never equals a
            // GaussianFilter, even with matching fields.
            GaussianFilter _obj = obj as GaussianFilter;
            if ((obj == null || null == _obj)
                    || this.GetType() != obj.GetType())
            {
                return false;
            }
            return this == _obj;
        }

        public override int GetHashCode()
        {
            // Hashes the same fields == compares, so equal filters hash alike.
            return HashCode.Combine(FilterDim, FWHM, KernelSize[0], KernelSize[1], KernelSize[2]);
        }

        /// <summary>
        /// FWHM 8 gives the short Gaussian label followed by " 8".
        /// </summary>
        public override string ToString4Scatt()
        {
            // backward compatible
            return base.ToString4Scatt() + string.Format(" {0:D}", FWHM);
        }
        /// <summary>
        /// With FWHM 8 and kernel 7, 7, 7 this gives the short label followed by " 8, 7 7 7".
        /// </summary>
        public override string ToString4Recon()
        {
            // backward compatible
            return base.ToString4Recon() + string.Format(" {0:D}, {1:D} {2:D} {3:D}", FWHM, KernelSize[0], KernelSize[1], KernelSize[2]);
        }

        /// <summary>
        /// The defaults give "Gaussian, 8, 7 7 7".
        /// </summary>
        public override string ToString4Recon_Eng()
        {
            // backward compatible
            return base.ToString4Recon_Eng() + string.Format(", {0:D}, {1:D} {2:D} {3:D}", FWHM, KernelSize[0], KernelSize[1], KernelSize[2]);
        }
    }

    /// <summary>
    /// Unlike GaussianFilter the type comes from the caller, so any NMFilterType can be stored
    /// here.
    /// </summary>
    public class FrequencyDomainFilter : FilterInfo
    {
        public double CutoffFreq { get; set; } = 0.35;        // 0.35
        public int Order { get; set; } = 7;                   // 7
        public FrequencyDomainFilter(NMFilterType eType,
                                     NMFilterDim eDim,
                                     double dCutoffFreq,
                                     int nOrder)
            : base(eType, eDim)
        {
            this.CutoffFreq = dCutoffFreq;
            this.Order = nOrder;
        }
        /// <summary>
        /// The cutoff is a double compared exactly, so values differing only by rounding count as
        /// different; null sides behave as in GaussianFilter's operator.
        /// </summary>
        public static bool operator ==(FrequencyDomainFilter a, FrequencyDomainFilter b)
        {
            return (a?.FilterType == b?.FilterType) &&
                   (a?.FilterDim == b?.FilterDim) &&
                   (a?.Order == b?.Order) &&
                   (a?.CutoffFreq == b?.CutoffFreq);
        }

        public static bool operator !=(FrequencyDomainFilter a, FrequencyDomainFilter b)
        {
            return (a?.FilterType != b?.FilterType) ||
                   (a?.FilterDim != b?.FilterDim) ||
                   (a?.Order != b?.Order) ||
                   (a?.CutoffFreq != b?.CutoffFreq);
        }

        public override bool Equals(object obj)
        {

            // Same exact-type rule as GaussianFilter.Equals.
            FrequencyDomainFilter _obj = obj as FrequencyDomainFilter;
            if ((obj == null || null == _obj)
                    || this.GetType() != obj.GetType())
            {
                return false;
            }
            return this == _obj;
        }

        public override int GetHashCode()
        {
            // Hashes the four fields == compares.
            return HashCode.Combine(FilterType, FilterDim, Order, CutoffFreq);
        }

        /// <summary>
        /// Only Butterworth appends parameters, with no leading space, so cutoff 0.35 and order 7
        /// give the short label directly followed by "0.35, 7"; every other type gives the label
        /// alone.
        /// </summary>
        public override string ToString4Scatt()
        {
            string str = "";
            switch (FilterType)
            {
                case NMFilterType.FT_Butterworth:
                    str = string.Format("{0:F2}, {1:D}", CutoffFreq, Order);
                    break;
                default:
                    break;
            }

            return base.ToString4Scatt() + str;
        }
        /// <summary>
        /// Appends nothing for no filter, the cutoff alone for Hamming and Hanning, and cutoff plus
        /// order for Butterworth, Metz and Wiener; Hanning at 0.35 gives the label followed by "
        /// 0.35". Any other type reaches the default and gets the label alone.
        /// </summary>
        public override string ToString4Recon()
        {
            string str = "";
            switch (FilterType)
            {
                case NMFilterType.FT_NoFilter:
                    str = "";
                    break;
                case NMFilterType.FT_Hamming:
                case NMFilterType.FT_Hanning:
                    str = string.Format(" {0:F2}", CutoffFreq);
                    break;
                case NMFilterType.FT_Butterworth:
                case NMFilterType.FT_Metz:
                case NMFilterType.FT_Wiener:
                    str = string.Format(" {0:F2}, {1:D}", CutoffFreq, Order);
                    break;
                default:
                    break;
            }

            return base.ToString4Recon() + str;
        }

        /// <summary>
        /// Same cases as ToString4Recon but comma-separated: Butterworth at 0.35 with order 7 gives
        /// "Butterworth, 0.35, 7".
        /// </summary>
        public override string ToString4Recon_Eng()
        {
            string str = "";
            switch (FilterType)
            {
                case NMFilterType.FT_NoFilter:
                    str = "";
                    break;
                case NMFilterType.FT_Hamming:
                case NMFilterType.FT_Hanning:
                    str = string.Format(", {0:F2}", CutoffFreq);
                    break;
                case NMFilterType.FT_Butterworth:
                case NMFilterType.FT_Metz:
                case NMFilterType.FT_Wiener:
                    str = string.Format(", {0:F2}, {1:D}", CutoffFreq, Order);
                    break;
                default:
                    break;
            }

            return base.ToString4Recon_Eng() + str;
        }
    }
}

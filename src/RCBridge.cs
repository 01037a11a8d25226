/*
 * Declares shared enums for pixel data type, filter kind, filter dimension and reconstruction
 * angle range, plus the callback signature that hands back a finished reconstruction with its
 * dataset name and reorientation info.
 */
using AlgorithmWrapperCS;
using System.Collections.Generic;

namespace TomoRecon
{
    public enum DataType { USHORT, FLOAT }

    /// <summary>
    /// Member order matters: ReconFilters range-checks from FT_NoFilter to FT_Wiener and returns
    /// the ordinal itself as a reconstruction code.
    /// </summary>
    public enum NMFilterType
    {
        FT_Unknown,
        FT_NoFilter,                        // no filter
        FT_Hanning,
        FT_Butterworth,                     // Butterworth filter;
        FT_Hamming,
        FT_Metz,
        FT_Wiener,
        FT_Gaussian,
    };

    public enum NMFilterDim
    {
        FD_unknown,                         // unknow
        FD_FD1D,                            // Frequency filter 一维滤波器
        FD_FD2D,                            // 二维滤波器
        FD_FD3D,                            // 三维滤波器
        FD_SD1D,                            // Space filter
        FD_SD2D,                            // Space Domain filter, 2D,
        FD_SD3D,                             // 3D,
        FD_SD3D_Kernel
    };
    public enum ReconRangeType { RRT_ALL, RRT_180 };
    public delegate void ReconCompleteCallback(NovelImageObjectNS.NovelInstance inst, string strDSName, List<CardiacReorientationInfo> infos);
}

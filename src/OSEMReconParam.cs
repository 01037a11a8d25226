/*
 * Carries the settings of an OSEM reconstruction, each with a default: projection data layout,
 * orbit, output image, iteration and subset counts, attenuation map and collimator geometry.
 * fromProto fills most of them from an OSEMReconParam_Proto and places the projection and orbit
 * files under a parent directory. generateParamString turns the file names and numbers into one
 * identifying string.
 */
using System;

namespace TomoRecon
{
    public class OSEMReconParam
    {
        public String strProjectionFileName = "osem_in.data";            //投影文件名
        /// <summary>
        /// Empty by default and not set by fromProto, yet still concatenated into
        /// generateParamString.
        /// </summary>
        public String strScatter_Prj_Est_File = "";

        public int nPrjDataOffSet  = 0;	         //投影文件偏移量
        public int nPrjDataType = 2;             //投影数据类型 (Byte=0, UWord=1, Word=2, UWord2=5，  Word2=3, IEEEFloat = 4)
        public int nPrjXDimSize = 1;	         //投影矩阵 X 方向大小
        public int nPrjZDimSize = 1;             //投影矩阵 Z 方向大小
        public int nNumOfPrjViews  = 1;	         //视角的个数
        public int nNumofGates = 1;  

        public double fPrjBinSize = 1.0F;               //Bin width
        public double fPrjSliceThickness = 1.0F;            //投影切片层厚
        public double fAngleRangeOfSimpleOrbit = 360.0F;
        public double fStartAngleOfSimpleOrbit = 0.0F;
        public int  nUseComplexOrbit = 0;	     //是否使用轨道,当 nUseOrbitCircles==1 的时候，使用复杂轨道
        public double  dColFaceToCenterOfFOV = 0.0F;

        public String strCpOrbitFileName = "lol.orbit";           //轨道文件名

        public String strOutputImageFileName = "out.gg";         //输出生成的 SPECT 图像的文件名
        public int nOutput_Image_Header_OffSet = 0;
        public double fImage_Pixel_Width = 1.0F;
        public double fImage_Pixel_Height = 1.0F;

        //  Iterations 选项卡参数
        public int nIterations = 4;                  //迭代次数
        public int nNumber_of_Views_Per_Subset = 6;  //每个子集对应几个视角的投影值
        public int  nSystem_Model = 0;		     // Select the desired system model
        //                                       //  0 -->  None, 		
        //                                       //  1 -->  Line_Integral,	
        //                                       //  2 -->  Ray_Tracing, 
        //                                       //  3 -->  LOR


        //  Atten and Scat 选项卡参数
        public String strAtnMap_File_Name = "atten.map";       //衰减校正文件名称
        public int   nOAtnMap_Data_Header_OffSet  = 0;         //衰减校正偏移量


        //  System 选项卡参数
        public double  fGap = 3.0F;	                         //探测器的初始位置和体表之间的间隔
        public double  fCollimator_Hole_Length = 35.0F;
        public double  fCollimator_Hole_Diameter = 1.5F;
        /// <summary>
        /// The F suffix makes this the float nearest 3.7 widened to double, 3.700000047683716, not
        /// the double 3.7; in the four-decimal parameter string both read 3.7000.
        /// </summary>
        public double  fIntrinsic_FWHM = 3.7F;


        /// <summary>
        /// Joins OSEM_ and three file names with no separator, then underscore-separated fields:
        /// integers plainly and doubles with four decimals in the current culture. The defaults
        /// give
        /// OSEM_osem_in.dataatten.map_0_2_1_1_1_1_1.0000_1.0000_360.0000_0.0000_0_0_1.0000_1.0000_4_6_0_0_3.0000_35.0000_1.5000_3.7000_0.0000.
        /// The orbit file and output image names are not included, and values differing below the
        /// fourth decimal give the same string.
        /// </summary>
        public String generateParamString()
        {
            return "OSEM_"
                + strProjectionFileName
                + strScatter_Prj_Est_File
                + strAtnMap_File_Name
                + String.Format("_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}", nPrjDataOffSet, nPrjDataType, nPrjXDimSize, nPrjZDimSize, nNumOfPrjViews)
                + String.Format("_{0:D}_{1:F4}_{2:F4}_{3:F4}_{4:F4}", nNumofGates, fPrjBinSize, fPrjSliceThickness, fAngleRangeOfSimpleOrbit, fStartAngleOfSimpleOrbit)
                + String.Format("_{0:D}_{1:D}_{2:F4}_{3:F4}", nUseComplexOrbit, nOutput_Image_Header_OffSet, fImage_Pixel_Width, fImage_Pixel_Height)
                + String.Format("_{0:D}_{1:D}_{2:D}_{3:D}", nIterations, nNumber_of_Views_Per_Subset, nSystem_Model, nOAtnMap_Data_Header_OffSet)
                + String.Format("_{0:F4}_{1:F4}_{2:F4}_{3:F4}_{4:F4}", fGap, fCollimator_Hole_Length, fCollimator_Hole_Diameter, fIntrinsic_FWHM, dColFaceToCenterOfFOV);
        }

        /// <summary>
        /// Prefixes the projection and orbit file names with strParentDir and a slash, and copies
        /// the numeric fields. The scatter estimate file, attenuation map name, output image name
        /// and both header offsets keep their defaults.
        /// </summary>
        public static OSEMReconParam fromProto(OSEMReconParam_Proto proto, string strParentDir)
        {
            OSEMReconParam param = new OSEMReconParam();
            param.strProjectionFileName = strParentDir + "/" + proto.StrProjectionFileName;
            param.nPrjDataOffSet = proto.NPrjDataOffSet;
            param.nPrjDataType = proto.NPrjDataType;
            param.nPrjXDimSize = proto.NPrjXDimSize;
            param.nPrjZDimSize = proto.NPrjZDimSize;
            param.nNumOfPrjViews = proto.NNumOfPrjViews;
            param.nNumofGates = proto.NNumofGates;
            param.fPrjBinSize = proto.FPrjBinSize;
            param.fPrjSliceThickness = proto.FPrjSliceThickness;
            param.fAngleRangeOfSimpleOrbit = proto.FAngleRangeOfSimpleOrbit;
            param.fStartAngleOfSimpleOrbit = proto.FStartAngleOfSimpleOrbit;
            param.nUseComplexOrbit = proto.NUseComplexOrbit;
            param.dColFaceToCenterOfFOV = proto.ColFaceToCenterOfFOV;
            param.strCpOrbitFileName = strParentDir + "/" + proto.StrCpOrbitFileName;
            param.fImage_Pixel_Width = proto.FImagePixelWidth;
            param.fImage_Pixel_Height = proto.FImagePixelHeight;
            param.nIterations = proto.NIterations;
            param.nNumber_of_Views_Per_Subset = proto.NNumberOfViewsPerSubset;
            param.nSystem_Model = proto.NSystemModel;
            param.fGap = proto.FGap;
            param.fCollimator_Hole_Length = proto.FCollimatorHoleLength;
            param.fCollimator_Hole_Diameter = proto.FCollimatorHoleDiameter;
            param.fIntrinsic_FWHM = proto.FIntrinsicFWHM;

            
            return param;
        }
    }
}

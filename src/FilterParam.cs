/*
 * Holds filter job settings with defaults, fills them from a FilterParam_Proto, and encodes most
 * of them into one name string.
 */
namespace TomoRecon
{
    public class FilterParam
    {
        public string generateParamString()
        {
            // Joins 19 fields with underscores, writing ints as plain digits and doubles with four
            // decimals in the current culture. The defaults give
            // "Filter_in.dummy_2_0_0_0_1_1_1_1.0000_1.0000_1.0000_1_1_1_0.0000_1_8_5_5_5"; the
            // output and kernel names are not part of it.
            return "Filter_" + strOrigFileName + string.Format("_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}_{5:D}_{6:D}_{7:F4}_{8:F4}_{9:F4}_{10:D}_{11:D}_{12:D}_{13:F4}_{14:D}_{15:D}_{16:D}_{17:D}_{18:D}",
                nOrigDataType, nOrigDataOffSet, nFilteredDataOffSet, nKernelDataOffSet,
                nXDimSize, nYDimSize, nZDimSize, fPixelSize_x, fPixelSize_Y, fSliceThickness, nType,
                nFilterTypeF, nFilterTypeS, fCutOff, nOrder, nFWHM, nXSize, nYSize, nZSize);
        }

        public static FilterParam fromProto(FilterParam_Proto proto, string strParentDir)
        {
            FilterParam param = new FilterParam();

            // Plain "/" join, so "data" and "a.raw" give "data/a.raw"; the directory then becomes
            // part of the string built by generateParamString.
            param.strOrigFileName = strParentDir + "/" + proto.StrOrigFileName;
            param.nOrigDataType = proto.NOrigDataType;
            param.nOrigDataOffSet = proto.NOrigDataOffSet;
            param.nXDimSize = proto.NXDimSize;
            param.nYDimSize = proto.NYDimSize;
            param.nZDimSize = proto.NZDimSize;
            param.fPixelSize_x = proto.FPixelSizeX;
            param.fPixelSize_Y = proto.FPixelSizeY;
            param.fSliceThickness = proto.FSliceThickness;
            param.nType = proto.NType;
            param.nFilterTypeF = proto.NFilterTypeF;
            param.nFilterTypeS = proto.NFilterTypeS;
            param.fCutOff = proto.FCutOff;
            param.nOrder = proto.NOrder;
            param.nFWHM = proto.NFWHM;
            param.nXSize = proto.NXSize;
            param.nYSize = proto.NYSize;
            param.nZSize = proto.NZSize;

            // The two output names and the filtered and kernel data offsets are not copied, so
            // they keep their field defaults.
            return param;
        }

        /* input file name */
        public string strOrigFileName = "in.dummy";
        public string strOutputFileName = "out.dummy";
        public string strOutputKernelName = "kernel.dummy";

        public int nOrigDataType = 2;
        public int nOrigDataOffSet = 0;
        public int nFilteredDataOffSet = 0;
        public int nKernelDataOffSet = 0;

        public int nXDimSize = 1;
        public int nYDimSize = 1;
        public int nZDimSize = 1;

        public double fPixelSize_x = 1.0;
        public double fPixelSize_Y = 1.0;
        public double fSliceThickness = 1.0;

        public int nType = 1;
        public int nFilterTypeF = 1;
        public int nFilterTypeS = 1;

        public double fCutOff = 0;
        public int nOrder = 1;

        public int nFWHM = 8;
        public int nXSize = 5;
        public int nYSize = 5;
        public int nZSize = 5;
    }
}

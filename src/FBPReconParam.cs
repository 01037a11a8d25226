/*
 * Holds FBP reconstruction settings with defaults, fills part of them from a proto message, and
 * flattens a subset of them into one underscore-joined string.
 */
using System;

namespace TomoRecon
{
    /// <summary>
    /// FBP算法参数所需要的描述信息
    /// </summary>
    public class FBPReconParam
    {
        public string strProjectionFileName = "FBP_in.dummy";
        public string strOutputImageFileName = "FBP_out.dummy";
        public int nPrjXDimSize = 1;
        public int nPrjZDimSize = 1;
        public int nNumOfPrjViews = 1;
        public int nNumOfGates = 1;
        public int nPrjDataType = 2;
        public UInt64 nPrjDataOffSet = 0;
        public UInt64 nOutputDataOffSet = 0;
        public double fPrjBinSize = 1;
        public double fPrjSliceThickness = 1;
        public int nAngleRangeOfSimpleOrbit = 360;
        public int nStartAngleOfSimpleOrbit = 0;
        public int nUseComplexOrbit = 0;
        public String strCpOrbitFileName = "orbit.file";

        public string generateParamString()
        {
            // With the defaults this gives "FBP_FBP_in.dummy_1_1_1_1_2_0_360_0_0". The output file
            // name, output offset, bin size, slice thickness and orbit file name are not part of
            // the string.
            string strCandidate = "FBP_" +
               strProjectionFileName +
               String.Format("_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}_{5:D}_{6:D}_{7:D}_{8:D}",
               nPrjXDimSize, nPrjZDimSize, nNumOfPrjViews, nNumOfGates, nPrjDataType, nPrjDataOffSet
               , nAngleRangeOfSimpleOrbit, nStartAngleOfSimpleOrbit, nUseComplexOrbit);
            return strCandidate;
        }

        public static FBPReconParam fromProto(FBPReconParam_Proto proto, string strParentDir)
        {
            // Only geometry, view, gate, orbit and bin-size fields come from the proto; the file
            // names, data type and both data offsets keep their defaults.
            FBPReconParam fbpParam = new FBPReconParam();
            fbpParam.nPrjXDimSize = proto.NPrjXDimSize;
            fbpParam.nPrjZDimSize = proto.NPrjZDimSize;
            fbpParam.nNumOfPrjViews = proto.NNumOfPrjViews;
            fbpParam.nNumOfGates = proto.NNumOfGates;
            fbpParam.fPrjBinSize = proto.FPrjBinSize;
            fbpParam.fPrjSliceThickness = proto.FPrjSliceThickness;
            fbpParam.nAngleRangeOfSimpleOrbit = proto.NAngleRangeOfSimpleOrbit;
            fbpParam.nStartAngleOfSimpleOrbit = proto.NStartAngleOfSimpleOrbit;
            fbpParam.nUseComplexOrbit = proto.NUseComplexOrbit;
            // The orbit file path is prefixed with the parent directory even when nUseComplexOrbit
            // is 0.
            fbpParam.strCpOrbitFileName = strParentDir + "/" + proto.StrCpOrbitFileName;
            return fbpParam;
        }
    }
}

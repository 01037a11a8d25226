/*
 * Declares the reconstruction service contract: run one reconstruction from proto parameters into
 * a ref result, and query engine info.
 */
using AlgorithmWrapperCS;

namespace TomoRecon
{
    public interface ITomoRecon: IWorkingStatus
    {
        int doRecon(TomoReconParam_Proto_Ex paramInProto, 
                    ref ReconResult_Proto resultInProto);

        ReconEngineInfo GetReconEngineInfo(string strQuerierID);
    }
}

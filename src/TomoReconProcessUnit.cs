/*
 * Runs a tomographic reconstruction pipeline by chaining native algorithm steps through
 * AlgorithmWrapper. Each step is driven by a parameter file written into a per-client working
 * directory under a shared storage root. doRecon can apply scatter and attenuation correction
 * first, then either pre-filters and runs FBP or runs OSEM and post-filters, and can finish with
 * cardiac reorientation for each time slot. Every step names its output file by hashing its
 * parameters and skips the native call when that file already exists, so identical requests reuse
 * earlier results. A mutex-guarded status field links the pipeline, the Pause/Continue/Stop
 * controls and the onMessage listener, and ShouldStop is checked before each step so a stop takes
 * effect between steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlgorithmWrapperCS;
using System.IO;
using NovelImageObjectNS;
using Utils2020;
using Dicom;


namespace TomoRecon
{
    /// <summary>
    /// Serves both as the recon engine and as the listener for native algorithm messages. The
    /// working path, recon id and current algorithm name are instance fields that each doRecon call
    /// overwrites.
    /// </summary>
    class TomoReconProcessUnit: ITomoRecon, IWorkingStatus
    {
        /// <summary>
        /// Shared by every instance for the random parts of the class directory name and of
        /// parameter file names.
        /// </summary>
        static Random m_random = new Random();
        /// <summary>
        /// Root storage directory, created once per process by the static constructor;
        /// getPathInsideClassDir builds every client path under it.
        /// </summary>
        static DirectoryInfo m_dirInfoOfClass = null;
        private static readonly RCGuard rcGuard  =   new RCGuard();

        protected NovelInstance m_instReanged = null;
        /// <summary>
        /// Returns a timestamp down to milliseconds, an underscore and a non-negative random int.
        /// This is the same pattern the static constructor uses for the class directory name.
        /// </summary>
        protected string generateRandomString()
        {
            return string.Format("{0:S}_{1:D}", DateTime.Now.ToString("yyyyMMddhhmmssfff"), m_random.Next());
        }



        /// <summary>
        /// Receives one null entry for each time slot whose cardiac reorientation call returns a
        /// failure code.
        /// </summary>
        private List<CardiacReorientationInfo> m_infos = new List<CardiacReorientationInfo>(); 


        /// <summary>
        /// Local path of the shared server directory, read from the platform config in the static
        /// constructor; m_dirInfoOfClass is created beneath it.
        /// </summary>
        static string m_strSharedServerPath =  null;

        /// <summary>
        /// Class directory path relative to m_strSharedServerPath, such as "TomoRecon/" plus a
        /// timestamp and random number. GetReconEngineInfo reports client directories with this
        /// prefix rather than as absolute paths.
        /// </summary>
        static string m_strPartialReconPath =  null;

        /// <summary>
        /// Overall pipeline status. Every read and write happens while m_mtxStatus is held, so the
        /// controls, the listener and ShouldStop all see one consistent value.
        /// </summary>
        WorkingStatus m_eWorkStatus = WorkingStatus.INITIAL;
        /// <summary>
        /// A Mutex is owned per thread and can be re-entered by its owner. A callback into
        /// onMessage on the thread that already holds it therefore does not block, while a callback
        /// on another thread waits for the release.
        /// </summary>
        System.Threading.Mutex m_mtxStatus = new System.Threading.Mutex();

        /// <summary>
        /// Name of the native algorithm now running. It is set from the sender of Alg_Start and
        /// cleared on Alg_Complete, Alg_Stop or Alg_Error. Pause, Continue and Stop forward to the
        /// wrapper only while it is set.
        /// </summary>
        string m_strCurrentAlgName = null;
        /// <summary>
        /// Holds "1234" until the first doRecon replaces it with the request's ReconID; every log
        /// line, status message and native call carries it.
        /// </summary>
        string m_strReconID = "1234";

        // 日志对象
        static LoggingHelper m_logger = new LoggingHelper("./logs/TomoRecon/TomoReconProcessUnit_" + DateTime.Now.ToString("yyyyMMdd") + ".log", true);

        // 消息回调函数
        MessageCallback m_cbMsg = null;

        /// <summary>
        /// Status of the current native algorithm alone, updated from its messages in onMessage and
        /// kept apart from the overall pipeline status.
        /// </summary>
        WorkingStatus m_eWorkStatusOfCurrentAlg = WorkingStatus.INITIAL;

        /// <summary>
        /// Per-client working directory, set at the start of doRecon. Every do* step writes its
        /// parameter and output files here, and relative result paths are made by stripping this
        /// prefix, so those steps must run after doRecon sets it.
        /// </summary>
        string m_strCurrentWorkingPath = "";

        /// <summary>
        /// Marks the instance as working as soon as it is built, under the same mutex every other
        /// status change uses.
        /// </summary>
        public TomoReconProcessUnit()
        {

///////////////////////////////////////////////////////////////////////////
            m_mtxStatus.WaitOne();


            m_eWorkStatus = WorkingStatus.WORKING;

            m_mtxStatus.ReleaseMutex();


        }

        ~TomoReconProcessUnit()
        {


        }

        /// <summary>
        /// Runs once, before the type is first used. If it throws, the runtime wraps the error in a
        /// TypeInitializationException and every later use of the type fails the same way.
        /// </summary>
        static TomoReconProcessUnit()
        {

            // The config file is located relative to the process's current directory, not the
            // assembly location, so the working directory at start-up decides which config is
            // loaded.
            string strPlatformConfigFilePathFileName = Path.Combine(Directory.GetCurrentDirectory(), @"../Config/NovelMedicalPlatformConfig.xml");

            NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().LoadConfig(strPlatformConfigFilePathFileName);

            // The configured local path of the shared directory becomes the storage root for every
            // instance in this process.
            m_strSharedServerPath = NovelMedicalPlatformConfigNS.NovelMedicalPlatformConfig.Instance().GetConfigValue(@"SystemConfig\ShareDirection\Localpath");

            // Gives each process its own class directory, such as "TomoRecon/" + 17-digit stamp +
            // "_" + random int. Cached outputs therefore live per process, because all client
            // paths sit under this directory.
            m_strPartialReconPath = string.Format(@"TomoRecon/{0:S}_{1:D}", DateTime.Now.ToString("yyyyMMddhhmmssfff"), m_random.Next());

            // CreateDirectory also creates missing parent folders, and returns the existing
            // directory when it is already there.
            m_dirInfoOfClass = Directory.CreateDirectory(m_strSharedServerPath + @"/" + m_strPartialReconPath);

            if (m_dirInfoOfClass == null || !m_dirInfoOfClass.Exists )
            {
                throw new IOException("TOMO Recon: failed to create a dir for storage");
            }

        }

    // interface: ITomoRecon
    //////////////////////////////////////////////////////////////
    #region ITomoRecon
        public int doRecon(TomoReconParam_Proto_Ex paramInProto, ref ReconResult_Proto resultInProto)
        {
            // Every exit path removes this instance as a parallel-hole listener. A cancellation
            // before a step returns 0 with Outcome "Cancelled". A failed step sets FAILED and
            // returns that step's code. Any exception returns -1024 with Outcome "Failed".
            try
            {
                int nRet = 0;

                m_logger.info("doRecon starts...");

                // A fresh result replaces whatever the caller passed in, so even the null-request
                // exit returns an empty result object alongside -1.
                resultInProto = new ReconResult_Proto();

                if (paramInProto == null)
                {
                    m_logger.info("doRecon ends...");
                    m_logger.info("Result param: ");
                    m_logger.info(resultInProto);

                    return -1;
                }

                m_logger.info("Recon Param: ");
                m_logger.info(paramInProto);
                // The request's ReconID is kept on the instance so that later log lines, status
                // messages and native calls, including those from Pause, Continue and Stop, use
                // it.
                m_strReconID = paramInProto.ReconID;
                resultInProto.ReconID = paramInProto.ReconID;
                resultInProto.ClientID = paramInProto.ClientID;

                // Registers for native algorithm messages so that onMessage can track the running
                // step. Every return below undoes this registration.
                AlgorithmWrapper.AddParallelHoleListener(this);

                // Announces the pipeline start to the registered callback. onMessage never
                // forwards Alg_Start, so this is the callback's only start notice.
                if (m_cbMsg != null)
                {
                    //------- feedback message begins -------------------------------------
                    ReconStatus rs = new ReconStatus();
                    rs.ReconID = m_strReconID;
                    rs.AlgorithmName = "TomoReconProcessUnit";
                    rs.AlgStatusType = "Alg_Start";
                    rs.StatusPayload = "TomoReconProcessUnit starts...";
                    rs.StatusType = "Alg_Start";
                    m_cbMsg(rs);
                    //------- feedback message end ---------------------------------------
                }


                // Sets WORKING here, which replaces any status left from an earlier request or set
                // by a Stop issued before this point.
                m_mtxStatus.WaitOne();

                m_eWorkStatus = WorkingStatus.WORKING;
                m_logger.info("Working Status changed to working: " + m_strReconID);

                m_mtxStatus.ReleaseMutex();

                EnergyScatterCorrectParam ScParam = null;
                MuMapParam AcParam = null;

                // getPathInsideClassDir throws for a ClientID that resolves outside the class
                // directory; the catch below then fails the request with -1024.
                m_strCurrentWorkingPath = getPathInsideClassDir(paramInProto.ClientID);

                if (paramInProto.EnableSC)
                {
                    ScParam = EnergyScatterCorrectParam.fromProto(paramInProto.ScParam, m_strCurrentWorkingPath);

                    // Selects the scatter output file type by reconstruction kind: 1 for "OSEM", 2
                    // for anything else, including "FBP".
                    ScParam.nOutputFileType = "OSEM" == paramInProto.ReconType ? 1 : 2;
                    
                    // The stop check runs after the parameters are built but before the scatter
                    // step starts. A cancelled run returns 0, not an error code.
                    if ( ShouldStop() )
                    {
                        resultInProto.Outcome = "Cancelled";

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("before ScatterCorrection, Recon task stopped: " + m_strReconID);
                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return 0;
                    }

                    // When doScattCorrection fails, it has already deleted any partial output, so
                    // the next request with the same parameters recomputes the file instead of
                    // reusing it.
                    if ( ( nRet = this.doScattCorrection(ScParam) ) != 0)
                    {
                        resultInProto.Outcome = "Failed";


                        m_mtxStatus.WaitOne();

                        m_eWorkStatus = WorkingStatus.FAILED;

                        m_logger.info("Working Status changed to failed after ScatterCorrection: " + m_strReconID);

                        m_mtxStatus.ReleaseMutex();

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return nRet;
                    }


                }

                if (paramInProto.EnableAC)
                {
                    AcParam = MuMapParam.fromProto(paramInProto.AcParam, m_strCurrentWorkingPath);

                    if (ShouldStop())
                    {
                        resultInProto.Outcome = "Cancelled";


                        m_logger.info("before AttenCorrection, Recon task stopped: " + m_strReconID);

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return 0;
                    }

                    // doAttenCorrection writes its registration matrix file even when the
                    // corrected output is found in the cache.
                    if ((nRet = this.doAttenCorrection(AcParam)) != 0)
                    {
                        resultInProto.Outcome = "Failed";

                        m_mtxStatus.WaitOne();

                        m_eWorkStatus = WorkingStatus.FAILED;

                        m_logger.info("Working Status changed to failed after AttenCorrection: " + m_strReconID);

                        m_mtxStatus.ReleaseMutex();


                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return nRet;
                    }
                }

                // A ReconType other than "FBP" or "OSEM" enters neither branch and goes straight
                // to the success block.
                if ("FBP" == paramInProto.ReconType)
                {
                    FilterParam filterParam = FilterParam.fromProto(paramInProto.FilterParam, m_strCurrentWorkingPath);

                    // With scatter correction enabled, the filter reads the scatter output, which
                    // is float data at offset 0, instead of the projection named in the proto.
                    // ScParam is non-null here because the same flag built it above.
                    if ( paramInProto.EnableSC)
                    {
                        filterParam.strOrigFileName = ScParam.strScatterFileName;
                        filterParam.nOrigDataOffSet = ScParam.usOutputDataOffset;
                        filterParam.nOrigDataType = (int)DataType.FLOAT;
                    }

                    if (ShouldStop())
                    {
                        resultInProto.Outcome = "Cancelled";


                        m_logger.info("before prev-filtering, Recon task stopped: " + m_strReconID);

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return 0;
                    }

                    // In the FBP branch this is a pre-filter on projections; its output file
                    // becomes the FBP input below.
                    if ((nRet = this.doFiltering(filterParam)) != 0)
                    {
                        resultInProto.Outcome = "Failed";

                        m_mtxStatus.WaitOne();

                        m_eWorkStatus = WorkingStatus.FAILED;

                        m_logger.info("Working Status changed to failed after prev-filtering: " + m_strReconID);

                        m_mtxStatus.ReleaseMutex();


                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return nRet;
                    }

                    // FBP reads the filtered projections named by doFiltering, at the offset it
                    // set to 0, as float data.
                    FBPReconParam fbpReconParam = FBPReconParam.fromProto(paramInProto.FBPParam, m_strCurrentWorkingPath);

                    fbpReconParam.strProjectionFileName = filterParam.strOutputFileName;
                    fbpReconParam.nPrjDataOffSet = (ulong)filterParam.nFilteredDataOffSet;
                    fbpReconParam.nPrjDataType = (int)DataType.FLOAT;

                    if (ShouldStop())
                    {
                        resultInProto.Outcome = "Cancelled";


                        m_logger.info("before FBPRecon, Recon task stopped: " + m_strReconID);

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return 0;
                    }

                    // The FBP output file name is assigned inside doFBPRecon, so fbpReconParam
                    // carries it afterwards for the result fields below.
                    if ((nRet = this.doFBPRecon(fbpReconParam)) != 0)
                    {
                        resultInProto.Outcome = "Failed";


                        m_mtxStatus.WaitOne();

                        m_eWorkStatus = WorkingStatus.FAILED;

                        m_logger.info("Working Status changed to failed after doFBPrecon: " + m_strReconID);

                        m_mtxStatus.ReleaseMutex();


                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return nRet;
                    }

                    // Width and height both take the X projection size, and both in-plane spacings
                    // take the projection bin size; the third entries carry the Z size and the
                    // slice thickness. doCardiacReOrientation reads these three-element lists by
                    // index.
                    resultInProto.ReconedDataPath = fbpReconParam.strOutputImageFileName;
                    resultInProto.NumOfTimeSlots = fbpReconParam.nNumOfGates;
                    resultInProto.Dimensions.Clear();
                    resultInProto.Dimensions.Add(fbpReconParam.nPrjXDimSize);
                    resultInProto.Dimensions.Add(fbpReconParam.nPrjXDimSize);
                    resultInProto.Dimensions.Add(fbpReconParam.nPrjZDimSize);
                    resultInProto.PixelSpacings.Clear();
                    resultInProto.PixelSpacings.Add(fbpReconParam.fPrjBinSize);
                    resultInProto.PixelSpacings.Add(fbpReconParam.fPrjBinSize);
                    resultInProto.PixelSpacings.Add(fbpReconParam.fPrjSliceThickness);
                }
                else if ("OSEM" == paramInProto.ReconType)
                {
                    // In this branch both correction outputs feed the reconstruction directly; in
                    // the FBP branch only the scatter output is passed on.
                    OSEMReconParam osemReconParam = OSEMReconParam.fromProto(paramInProto.OSEMParam, m_strCurrentWorkingPath);

                    // ScParam and AcParam are non-null inside these blocks because the same flags
                    // built them earlier.
                    if (paramInProto.EnableSC)
                    {
                        osemReconParam.strScatter_Prj_Est_File = ScParam.strScatterFileName;
                    }

                    if (paramInProto.EnableAC)
                    {
                        osemReconParam.strAtnMap_File_Name = AcParam.strOutputDataName;
                        osemReconParam.nOAtnMap_Data_Header_OffSet = AcParam.nOutputDataOffSet;
                    }

                    if (ShouldStop())
                    {
                        resultInProto.Outcome = "Cancelled";


                        m_logger.info("before doOSEMRecon, Recon task stopped: " + m_strReconID);

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return 0;
                    }

                    if ((nRet = this.doOSEMRecon(osemReconParam)) != 0)
                    {
                        resultInProto.Outcome = "Failed";


                        m_mtxStatus.WaitOne();

                        m_eWorkStatus = WorkingStatus.FAILED;

                        m_logger.info("Working Status changed to failed after doOSEMRecon: " + m_strReconID);

                        m_mtxStatus.ReleaseMutex();


                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return nRet;
                    }

                    // After OSEM, the filter runs on the reconstructed image instead of the
                    // projections, so the post-filtered file becomes the final result.
                    FilterParam filterParam = FilterParam.fromProto(paramInProto.FilterParam, m_strCurrentWorkingPath);

                    filterParam.strOrigFileName = osemReconParam.strOutputImageFileName;
                    filterParam.nOrigDataOffSet = osemReconParam.nOutput_Image_Header_OffSet;
                    filterParam.nOrigDataType = (int)DataType.FLOAT;

                    if (ShouldStop())
                    {
                        resultInProto.Outcome = "Cancelled";


                        m_logger.info("before post-filtering, Recon task stopped: " + m_strReconID);

                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return 0;
                    }

                    if ((nRet = this.doFiltering(filterParam)) != 0)
                    {
                        resultInProto.Outcome = "Failed";


                        m_mtxStatus.WaitOne();

                        m_eWorkStatus = WorkingStatus.FAILED;

                        m_logger.info("Working Status changed to failed after post-filtering: " + m_strReconID);

                        m_mtxStatus.ReleaseMutex();


                        AlgorithmWrapper.RemoveParallelHoleListener(this);

                        m_logger.info("doRecon ends...");
                        m_logger.info("Result param: ");
                        m_logger.info(resultInProto);

                        return nRet;
                    }

                    // The reported data path is the post-filter output, while dimensions and
                    // spacings come from the OSEM parameters.
                    resultInProto.ReconedDataPath = filterParam.strOutputFileName;
                    resultInProto.NumOfTimeSlots = osemReconParam.nNumofGates;
                    resultInProto.Dimensions.Clear();
                    resultInProto.Dimensions.Add(osemReconParam.nPrjXDimSize);
                    resultInProto.Dimensions.Add(osemReconParam.nPrjXDimSize);
                    resultInProto.Dimensions.Add(osemReconParam.nPrjZDimSize);
                    resultInProto.PixelSpacings.Clear();
                    resultInProto.PixelSpacings.Add(osemReconParam.fImage_Pixel_Width);
                    resultInProto.PixelSpacings.Add(osemReconParam.fImage_Pixel_Width);
                    resultInProto.PixelSpacings.Add(osemReconParam.fImage_Pixel_Height);
                }

                resultInProto.Outcome = "Succeeded";
                // Turns the absolute result path into one relative to the working directory by
                // dropping the prefix and the slash after it. For example,
                // ".../c1/Filtered_ab.dat" with working path ".../c1" becomes "Filtered_ab.dat".
                resultInProto.ReconedDataPath = resultInProto.ReconedDataPath.Substring(m_strCurrentWorkingPath.Length + 1);



                // Outcome is already "Succeeded" at this point. A nonzero reorientation code
                // changes it to "Failed" below, but the partial reorientation results stay in the
                // proto.
                if (paramInProto.EnableCardiacReOrientation)
                {
                    nRet = doCardiacReOrientation(resultInProto, paramInProto.Manufacture);
                }



                // nRet is 0 here unless reorientation returned a failed slot's code, because every
                // earlier step failure has already returned.
                m_mtxStatus.WaitOne();

                if (nRet == 0)
                {
                    m_eWorkStatus = WorkingStatus.FINISHED;

                    m_logger.info("Working Status changed to finished after calcing: " + m_strReconID);
                }
                else
                {
                    resultInProto.Outcome = "Failed";
                    m_eWorkStatus = WorkingStatus.FAILED;

                    m_logger.info("Working Status changed to failed after calcing: " + m_strReconID);
                }

                m_mtxStatus.ReleaseMutex();

                AlgorithmWrapper.RemoveParallelHoleListener(this);

                m_logger.info("doRecon ends...");
                m_logger.info("Result param: ");
                m_logger.info(resultInProto);

                return nRet;
            }
            catch (Exception ex)
            {
                // Any exception ends up here, whether from path checks, file I/O or parameter
                // conversion. The listener is removed and the status set to FAILED, but no result
                // is logged.
                m_logger.error("MPHRecon Encountered an exception: " + ex.Message);
                resultInProto.Outcome = "Failed";

                m_mtxStatus.WaitOne();

                m_eWorkStatus = WorkingStatus.FAILED;

                m_mtxStatus.ReleaseMutex();

                AlgorithmWrapper.RemoveParallelHoleListener(this);

                return -1024;
            }
        }

        // Continue
        public void Continue()
        {
            // Forwards the resume to the running native algorithm first, then sets CONTINUING.
            // ShouldStop reacts only to STOPPING and STOPPED, so the pipeline keeps going as if
            // WORKING.
            m_mtxStatus.WaitOne();

            // continue current algorithm firstly
            if (m_strCurrentAlgName != null)
            {
                AlgorithmWrapper.beContinue(m_strCurrentAlgName, m_strReconID);
            }

            m_eWorkStatus = WorkingStatus.CONTINUING;

            m_logger.info("working status changed to continuing, Current Algorithm name is: " + m_strCurrentAlgName + ", Current ReconID: " + m_strReconID);

            m_mtxStatus.ReleaseMutex();
        }

        public WorkingStatus getWorkingStatus() {
            // Returns a snapshot taken under the mutex; the status may change as soon as the mutex
            // is released.
            WorkingStatus eStatus = WorkingStatus.INITIAL;
            m_mtxStatus.WaitOne();

            eStatus = m_eWorkStatus;

            m_mtxStatus.ReleaseMutex();
            return eStatus;
        }

        // Pause
        public void Pause()
        {
            // Sets PAUSING and asks the running algorithm to pause. onMessage later turns this
            // into PAUSED when the algorithm reports Alg_Pause. With no algorithm running, only
            // the status changes.
            m_mtxStatus.WaitOne();

            m_eWorkStatus = WorkingStatus.PAUSING;

            // pause current algorithm firstly
            if (m_strCurrentAlgName != null)
            {
                AlgorithmWrapper.pause(m_strCurrentAlgName, m_strReconID);
            }


            m_logger.info("working status changed to pausing, Current Algorithm name is: " + m_strCurrentAlgName + ", Current ReconID: " + m_strReconID);

            m_mtxStatus.ReleaseMutex();
        }

        // Stop
        public void Stop()
        {
            // Sets STOPPING and asks the running algorithm to stop. Between steps, the next
            // ShouldStop sees STOPPING, marks STOPPED and cancels the rest of doRecon.
            m_mtxStatus.WaitOne();

            // stop current algorithm firstly
            m_eWorkStatus = WorkingStatus.STOPPING;

            if (m_strCurrentAlgName != null)
            {
                // This line goes to standard output, not to the log file.
                Console.WriteLine("try to stop " + m_strCurrentAlgName);
                AlgorithmWrapper.stop(m_strCurrentAlgName, m_strReconID);
            }


            m_logger.info("working status changed to stopping, Current Algorithm name is: " + m_strCurrentAlgName + ", Current ReconID: " + m_strReconID);

            m_mtxStatus.ReleaseMutex();
        }

        // 查询当前Recon引擎信息
        public ReconEngineInfo GetReconEngineInfo( string strQuerierID )
        {
            // Creates the querier's directory under the class directory when it is missing. An id
            // that resolves outside that directory throws ArgumentException here, before anything
            // is created.
            string pathPartial = getPathInsideClassDir(strQuerierID);

            if ( !Directory.Exists(pathPartial) )
            {
                Directory.CreateDirectory(pathPartial);
            }

            ReconEngineInfo rei = new ReconEngineInfo();
            // Unlike pathPartial, the reported path is relative to m_strSharedServerPath, for
            // example the class path followed by "/client7".
            rei.Dir4Storage = m_strPartialReconPath + @"/" + strQuerierID;
            rei.QuerierID = strQuerierID;

            m_logger.info("new query processed for: " + strQuerierID);
            m_logger.info("and responded with ReconEngineInfo as: ");
            m_logger.info(rei);

            return rei;

        }
    #endregion

        // 消息响应函数
        //////////////////////////////////////////////////////////////
        #region onMessage
        public void onMessage(string sender, string strMsgType, string strMsgPayload)
        {

            // AlgorithmWrapper calls this while the instance is a registered listener. State
            // updates happen under the mutex, and the callback is invoked only after the mutex is
            // released.
            m_logger.info("new message received: sender: " + sender + ", MessageType: "
                + strMsgType + ", MessagePayload: " + strMsgPayload + ", Current ReconID: " + m_strReconID);

            m_mtxStatus.WaitOne();
            if (strMsgType == "Alg_Progress")
            {

            }
            else if (strMsgType == "Alg_Step")
            {

            }
            else if (strMsgType == "Alg_Error")
            {

                // Alg_Error fails the whole pipeline, not only the step, so getWorkingStatus
                // reports FAILED even before the step's return code reaches doRecon.
                m_strCurrentAlgName = null;// 必须先清理一下
                m_eWorkStatusOfCurrentAlg = WorkingStatus.FAILED;
                m_eWorkStatus = WorkingStatus.FAILED;
                
                m_logger.info("in onMessage(...), Working status changed to failed, Current ReconID: " + m_strReconID);
            }
            else if (strMsgType == "Alg_Log")
            {

            }
            else if (strMsgType == "Alg_YesNo")
            {

            }
            else if (strMsgType == "Alg_Warning")
            {

            }
            else if (strMsgType == "Alg_Pause")
            {
                // The pipeline status moves from PAUSING to PAUSED only when the algorithm
                // confirms it has paused.
                m_eWorkStatusOfCurrentAlg = WorkingStatus.PAUSED;
                m_eWorkStatus = WorkingStatus.PAUSED;

                m_logger.info("in onMessage(...), Working status changed to paused, Current ReconID: " + m_strReconID);
            }
            else if (strMsgType == "Alg_Stop")
            {
                // Alg_Stop marks the pipeline STOPPED directly, so the next ShouldStop in doRecon
                // cancels the remaining steps.
                m_strCurrentAlgName = null;
                m_eWorkStatusOfCurrentAlg = WorkingStatus.STOPPED;
                m_eWorkStatus = WorkingStatus.STOPPED;

                m_logger.info("in onMessage(...), Working status changed to stopped, Current ReconID: " + m_strReconID);
            }
            else if (strMsgType == "Alg_Start")
            {
                // The sender becomes the name that Pause, Continue and Stop use to address the
                // running algorithm.
                m_strCurrentAlgName = sender;
                m_eWorkStatusOfCurrentAlg = WorkingStatus.WORKING;
            }
            else if (strMsgType == "Alg_Continue")
            {
                m_eWorkStatusOfCurrentAlg = WorkingStatus.WORKING;
            }
            else if (strMsgType == "Alg_Complete")
            {
                // Alg_Complete leaves the pipeline status unchanged; doRecon sets the final status
                // itself after its last step.
                m_strCurrentAlgName = null;// 必须先清理一下
                m_eWorkStatusOfCurrentAlg = WorkingStatus.FINISHED;
            }

            m_mtxStatus.ReleaseMutex();

            // Only these seven types reach the callback. Alg_Start, Alg_Complete, Alg_YesNo,
            // Alg_Warning and unknown types are logged but not forwarded.
            if (m_cbMsg != null)
            {
                if ("Alg_Progress" == strMsgType || "Alg_Step" == strMsgType || "Alg_Error" == strMsgType
                    || "Alg_Log" == strMsgType || "Alg_Pause" == strMsgType || "Alg_Stop" == strMsgType
                    || "Alg_Continue" == strMsgType)
                {
                    ReconStatus rs = new ReconStatus();
                    rs.ReconID = m_strReconID;
                    rs.AlgorithmName = sender;
                    rs.AlgStatusType = strMsgType;
                    rs.StatusPayload = strMsgPayload;
                    rs.StatusType = strMsgType;
                    m_cbMsg(rs);
                }


            }
        }

        #endregion

        // 响应消息回调函数注册
        //////////////////////////////////////////////////////////////
        #region registMessageCallback
        public void registMessageCallback(MessageCallback cb)
        {
            // Replaces any earlier callback, and passing null turns off all status feedback.
            // doRecon, onMessage and ShouldStop read it without taking the mutex.
            m_cbMsg = cb;
        }
    #endregion

        //新增的函数
        ////////////////////////////////////////////////////////////

        //获取recon id
        #region getReconID

        /// <summary>
        /// build a sub path of the class storage dir, rejecting names that lead outside of it
        /// </summary>
        private static string getPathInsideClassDir(string strSubName)
        {
            // With class dir "/share/TomoRecon/A", the name "c1" gives "/share/TomoRecon/A/c1".
            // The name "../B" resolves to "/share/TomoRecon/B" and is rejected.
            string strPath = m_dirInfoOfClass.FullName + @"/" + strSubName;
            // The base ends in a separator, so a sibling such as "/share/TomoRecon/AB" cannot
            // match as a prefix of "/share/TomoRecon/A".
            string strBase = Path.GetFullPath(m_dirInfoOfClass.FullName).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string strFull = Path.GetFullPath(strPath);

            // Appending a separator to the candidate lets an empty name, which resolves to the
            // class directory itself, pass the test. The comparison ignores case.
            if (!(strFull + Path.DirectorySeparatorChar).StartsWith(strBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("TOMO Recon: id does not name a dir inside the storage dir: " + strSubName);
            }

            // The joined path is returned as given, not the normalised one, so callers see the
            // name exactly as passed.
            return strPath;
        }

        /// <summary>
        /// check if we need to stop current rebuild
        /// </summary>
        /// <returns></returns>
        private bool ShouldStop()
        {
            // Checks and converts in one locked step, turning STOPPING into STOPPED once the
            // pipeline halts between steps. Each true result also sends an Alg_Stop message to the
            // callback, outside the lock.
            bool bShouldStop = true;

            m_mtxStatus.WaitOne();

            bShouldStop = (WorkingStatus.STOPPED == m_eWorkStatus || WorkingStatus.STOPPING == m_eWorkStatus);

            if (bShouldStop)
            {
                m_eWorkStatus = WorkingStatus.STOPPED;
            }

            m_mtxStatus.ReleaseMutex();

            if (bShouldStop && m_cbMsg != null)
            {
                // ------- feedback message begins---------------------------------------
                ReconStatus rs = new ReconStatus();
                rs.ReconID = m_strReconID;
                rs.AlgorithmName = "TomoReconProcessUnit";
                rs.AlgStatusType = "Alg_Stop";
                rs.StatusPayload = "TomoReconProcessUnit stopped...";
                rs.StatusType = "Alg_Stop";

                m_cbMsg(rs);
                // -------feedback message end ---------------------------------------
            }

            if (bShouldStop)
            {
                m_logger.info("bShouldStop is true, current task gonna stop, ReconID: " + m_strReconID);
            }

            return bShouldStop;
        }


        /// <summary>
        /// 获取当前的Recon ID
        /// </summary>
        /// <returns></returns>
        public string getReconID()
        {
            // Returns the last request's id, or "1234" before any request.
            return m_strReconID;
        }
        #endregion


        //////////////////////////////////////////////////////////////
        // 算法执行函数： 后处理滤波算法, 返回0代表成功，不成功返回ErrorCode
        #region doFiltering

        private int doFiltering(FilterParam param)
        {
            // The output is the working path plus "/Filtered_", a hash of the parameter string and
            // ".dat". If that file already exists, the native filter is skipped and the call
            // reports success, which lets repeated requests reuse results.
            m_logger.info("doFiltering starts..., ReconID: " + m_strReconID);

            // The filter output starts at offset 0; doRecon reads this field back as the data
            // offset for the following step.
            param.nFilteredDataOffSet = 0;

            param.strOutputFileName = m_strCurrentWorkingPath
                + @"/Filtered_" + utils.getHashing(param.generateParamString()) + ".dat";// 要求算法模块分别写输出文件和参数文件

            bool bSuccess = true;

            if (!File.Exists(param.strOutputFileName))
            {
                // The parameter file gets a random suffix, so each run writes a new .par file next
                // to the outputs.
                string strTempInputFilePathFileName = m_strCurrentWorkingPath 
                    + string.Format(@"/ParamFile4Filtering_{0:D}.par",m_random.Next()) ;

                bSuccess = FilterParam_InputFile.SaveFilter_InputFile(strTempInputFilePathFileName, param);

                if (bSuccess)
                {
                    /// C语言接口
                    int nRet = AlgorithmWrapper.doFilter(strTempInputFilePathFileName, m_strReconID);

                    bSuccess = (0 == nRet);
                }
                else
                {
                    m_logger.info("failed to write filter par file, ReconID: " + m_strReconID);
                }

            }


            // Deleting the output on failure stops a half-written file from being taken as a
            // cached result on the next identical request.
            if (!bSuccess) // 失败清理文件
            {
                m_logger.info("Filtering failed, ReconID: " + m_strReconID);

                if (File.Exists(param.strOutputFileName))
                {
                    File.Delete(param.strOutputFileName);
                }
            }

            m_logger.info("doFiltering ends..., ReconID: " + m_strReconID);

            // Every failure collapses to -1; the native return code is not passed up.
            return bSuccess ? 0 : -1;
        }
        #endregion

        //////////////////////////////////////////////////////////////
        // 散射校正算法，返回0代表成功，不成功返回ErrorCode
        #region doScattCorrection
        private int doScattCorrection(EnergyScatterCorrectParam param)
        {
            // Follows the same cache-by-hash pattern as doFiltering, with output "PostScatt_" plus
            // hash. doRecon forwards this name to the filter or OSEM step.
            m_logger.info("doScattCorrection starts..., ReconID: " + m_strReconID);

            param.usOutputDataOffset = 0;

            // 要求算法模块分别写输出文件和参数文件
            param.strScatterFileName = m_strCurrentWorkingPath
                  + @"/PostScatt_" + utils.getHashing(param.generateParamString()) + ".dat";

            bool bSuccess = true;

            // An existing scatter file with the same parameter hash counts as a finished step, and
            // no parameter file is written.
            if (!File.Exists(param.strScatterFileName))
            {
                string strTempInputFilePathFileName = m_strCurrentWorkingPath
                    + string.Format(@"/ParamFile4Scatt_{0:D}.par",m_random.Next());

                bSuccess = EnergyScatterCorrectParam_InputFile.SaveScatterCorrection_InputFile(strTempInputFilePathFileName, param);

                if (bSuccess)
                {
                    /// C语言接口
                    int nRet = AlgorithmWrapper.doScattCorrection(strTempInputFilePathFileName, m_strReconID);

                    // A nonzero native code marks the step failed, and the output cleanup below
                    // runs.
                    bSuccess = (0 == nRet);
                }
                else
                {
                    m_logger.info("failed to write scatt correction par file, ReconID: " + m_strReconID);
                }
            }

            if (! bSuccess ) // 失败清理文件
            {
                m_logger.info("scatt correction failed, ReconID: " + m_strReconID);

                if (File.Exists(param.strScatterFileName))
                {
                    File.Delete(param.strScatterFileName);
                }
            }

            m_logger.info("doScattCorrection ends..., ReconID: " + m_strReconID);

            return bSuccess ? 0 : -1;
        }
        #endregion


        //////////////////////////////////////////////////////////////
        // 衰减校正算法，返回0代表成功，不成功返回ErrorCode
        #region doAttenCorrection
        private int doAttenCorrection(MuMapParam param)
        {
            // Writes the registration matrix file, then runs attenuation correction with the
            // cache-by-hash pattern. The output "PostAtten_" plus hash feeds OSEM through
            // strOutputDataName.
            m_logger.info("doAttenCorrection starts..., ReconID: " + m_strReconID);

            param.nOutputDataOffSet = 0;

            // The registration matrix is hashed on its own, so each distinct matrix gets its own
            // file name.
            param.strRegistMatrixName = m_strCurrentWorkingPath
                  + @"/Regist_" + utils.getHashing(param.HashRegistMatrix()) + ".matrix";

            // 将该校正文件写入
            using (BinaryWriter writer = new BinaryWriter(File.Open(param.strRegistMatrixName, FileMode.Create)))
            {
                // Stores the matrix as raw float bytes converted from doubles, and rewrites it on
                // every call, even when the corrected output is cached.
                writer.Write(utils.GetBytes(utils.doubles2floats(param.RegistMatrix)));
            }

            // 要求算法模块分别写输出文件和参数文件
            param.strOutputDataName = m_strCurrentWorkingPath
                  + @"/PostAtten_" + utils.getHashing(param.generateParamString()) + ".dat";

            bool bSuccess = true;

            // The corrected output is checked by its own parameter hash, separately from the
            // matrix file written above.
            if (!File.Exists(param.strOutputDataName))
            {
                string strTempInputFilePathFileName = m_strCurrentWorkingPath
                    + string.Format(@"/ParamFile4AttenCorrection_{0:D}.par", m_random.Next());

                bSuccess = MuMapParam_InputFile.SaveMuMap_InputFile(strTempInputFilePathFileName, param);

                if (bSuccess)
                {
                    /// C语言接口
                    int nRet = AlgorithmWrapper.doAttenCorrection(strTempInputFilePathFileName, m_strReconID);

                    bSuccess = (0 == nRet);
                }
                else
                {
                    m_logger.info("failed to write atten correction par file, ReconID: " + m_strReconID);
                }
            }

            if ( !bSuccess ) // 失败清理文件
            {

                m_logger.info("Atten Correction failed, ReconID: " + m_strReconID);

                if (File.Exists(param.strOutputDataName))
                {
                    File.Delete(param.strOutputDataName);
                }
            }

            m_logger.info("doAttenCorrection ends..., ReconID: " + m_strReconID);

            return bSuccess ? 0:-1;
        }
        #endregion


        //////////////////////////////////////////////////////////////
        // 执行算法FBPRecon，返回0代表成功，不成功返回ErrorCode
        #region doFBPRecon
        private int doFBPRecon(FBPReconParam param)
        {

            // Same cache-by-hash pattern, with output "FBPReconed_" plus hash; doRecon takes the
            // image path, gate count and sizes from this parameter object afterwards.
            m_logger.info("doFBPRecon starts..., ReconID: " + m_strReconID);

            // The output image starts at offset 0, set before the file name is derived.
            param.nOutputDataOffSet = 0;

            // 要求算法模块分别写输出文件和参数文件
            param.strOutputImageFileName = m_strCurrentWorkingPath
                  + @"/FBPReconed_" + utils.getHashing(param.generateParamString()) + ".dat";

            bool bSuccess = true;

            if (!File.Exists(param.strOutputImageFileName))
            {
                string strTempInputFilePathFileName = m_strCurrentWorkingPath
                    + string.Format(@"/ParamFile4FBPRecon_{0:D}.par", m_random.Next());

                bSuccess = FBPReconParam_InputFile.SaveFBP_TomoReconInputFile(strTempInputFilePathFileName, param);

                if (bSuccess)
                {
                    /// C语言接口
                    int nRet = AlgorithmWrapper.doFPBRecon(strTempInputFilePathFileName, m_strReconID);

                    bSuccess = (0 == nRet);
                }
                else
                {
                    m_logger.info("failed to write FBPRecon par file, ReconID: " + m_strReconID);
                }
            }

            if ( !bSuccess) // 失败清理文件
            {
                m_logger.info("FBP recon failed, ReconID: " + m_strReconID);

                if (File.Exists(param.strOutputImageFileName))
                {
                    File.Delete(param.strOutputImageFileName);
                }
            }

            m_logger.info("doFBPRecon ends..., ReconID: " + m_strReconID);

            return bSuccess ? 0 : -1;
        }
        #endregion

        //////////////////////////////////////////////////////////////
        // 执行算法OSEMRecon，返回0代表成功，不成功返回ErrorCode
        #region doOSEMRecon
        private int doOSEMRecon(OSEMReconParam param)
        {
            // Same cache-by-hash pattern, with output "OSEMReconed_" plus hash. doRecon passes
            // this name and its zero header offset on to the post-filter.
            m_logger.info("doOSEMRecon starts..., ReconID: " + m_strReconID);

            param.nOutput_Image_Header_OffSet = 0;

            // 要求算法模块分别写输出文件和参数文件
            param.strOutputImageFileName = m_strCurrentWorkingPath
                  + @"/OSEMReconed_" + utils.getHashing(param.generateParamString()) + ".dat";

            bool bSuccess = true;

            if (!File.Exists(param.strOutputImageFileName))
            {
                string strTempInputFilePathFileName = m_strCurrentWorkingPath
                    + string.Format(@"/ParamFile4OSEMRecon_{0:D}.par", m_random.Next());

                // A false return from the parameter file writer skips the native call and is
                // reported as a failed step.
                bSuccess = OSEMReconParam_InputFile.SaveOSEM_TomoReconInputFile(strTempInputFilePathFileName, param);

                if (bSuccess)
                {
                    /// C语言接口
                    int nRet = AlgorithmWrapper.doOSEMRecon(strTempInputFilePathFileName, m_strReconID);

                    bSuccess = (0 == nRet);
                }
                else
                {
                    m_logger.info("failed to write OSEMRecon par file, ReconID: " + m_strReconID);
                }
            }

            if (!bSuccess) // 失败清理文件
            {
                m_logger.info("OSEM recon failed, ReconID: " + m_strReconID);

                if (File.Exists(param.strOutputImageFileName))
                {
                    File.Delete(param.strOutputImageFileName);
                }
            }

            m_logger.info("doOSEMRecon ends..., ReconID: " + m_strReconID);

            return bSuccess ? 0 : -1;
        }
        #endregion


        //////////////////////////////////////////////////////////////
        // 执行自动心脏定位， procsStatus中返回的ErrorCode
        #region doCardiacReOrientation
        private int doCardiacReOrientation(ReconResult_Proto resultProto, string strManufactureName)
        {
            // Splits the final volume into one file per time slot, runs reorientation for each
            // slot lacking a result, then fills ReorientationResults with one entry per slot from
            // the files on disk.
            int nRet = 0;
            int nRetOfFailedSlot = 0;// a later time slot's success does not hide a failed one
            m_logger.info("doCardiacReOrientation begins...");

            List<AutoCardiacReorientationParams> autoCardiacReorientationParams = new List<AutoCardiacReorientationParams>();

            // An unrecognised manufacturer name, reported as -1, falls back to ID 4.
            int nManufacturerID = AutoCardiacReorientationParams.getManufacturerID(strManufactureName);

            if (nManufacturerID == -1)
            {
                nManufacturerID = 4;
            }

            bool bNeedAcr = false;


            for (int idx_ts = 0; idx_ts < resultProto.NumOfTimeSlots; idx_ts++)
            {

                AutoCardiacReorientationParams autoACR = new AutoCardiacReorientationParams();

                // Each slot's input file name joins the manufacturer ID, the slot index and the
                // relative recon file name, for example "acr_4_0_Filtered_ab.dat"; this relies on
                // ReconedDataPath already being relative.
                String strTempPath = m_strCurrentWorkingPath + string.Format(@"/acr_{0:D}_{1:D}_", nManufacturerID, idx_ts) + resultProto.ReconedDataPath;

                autoACR.strInputRawDataPathFileName = strTempPath;
                autoACR.nInputOffset = 0;
                autoACR.nWidth = resultProto.Dimensions[0];
                autoACR.nHeight = resultProto.Dimensions[1];
                autoACR.nNumberOfSlices = resultProto.Dimensions[2];
                autoACR.dPixelSpaceingAlongX = resultProto.PixelSpacings[0];
                autoACR.dPixelSpaceingAlongY = resultProto.PixelSpacings[1];
                autoACR.dPixelSpaceingAlongZ = resultProto.PixelSpacings[2];
                autoACR.nManufacturerID = nManufacturerID;
                autoACR.nWriteResultImage = 1; // write the rotated image.
                autoACR.nOutputOffset = 0;
                autoACR.nTimeSlotIdx = idx_ts;// which time slot to apply reorientation
                // Both result files are named by hashing this slot's parameter string; an existing
                // .out file counts as a finished slot.
                autoACR.strOutputParameterPathFileName = m_strCurrentWorkingPath + @"/ACR_" + utils.getHashing(autoACR.generateParamString()) + ".out";
                autoACR.strRotatedDataPathFileName = m_strCurrentWorkingPath + @"/ACR_" + utils.getHashing(autoACR.generateParamString()) + ".rotated.dat";

                // One missing result is enough to load the whole volume below. When every slot's
                // .out file exists, the data file is not read at all.
                if (!File.Exists(autoACR.strOutputParameterPathFileName))
                {
                    bNeedAcr = true;
                }

                autoCardiacReorientationParams.Add(autoACR);
            }

            if (bNeedAcr)
            {

                // The recon file is read as floats and widened to doubles, so each slot file
                // written below holds double data.
                byte[] arrDataFloat = File.ReadAllBytes(m_strCurrentWorkingPath + @"/" + resultProto.ReconedDataPath);
                byte[] arrDataDouble = utils.GetBytes(utils.floats2doubles(utils.GetFloats(arrDataFloat)));

                // Bytes per slot in double precision. For example, 64×64×64 voxels × 8 =
                // 2,097,152, so slot 1 starts at byte 2,097,152 of the converted array.
                int nDataSize = resultProto.Dimensions[0] * resultProto.Dimensions[1] * resultProto.Dimensions[2] * sizeof(double);

                for (int idx_ts = 0; idx_ts < resultProto.NumOfTimeSlots; idx_ts++)
                {

                    m_logger.info(string.Format("ACR Begins: SlotIdx = {0:D}, ReconID = {1:S}", idx_ts, m_strReconID));

                    bool bSuccess = true;

                    byte[] arr = new byte[nDataSize];

                    // Copies the contiguous block for slot idx_ts. The file must hold
                    // NumOfTimeSlots volumes back to back; otherwise BlockCopy throws and
                    // doRecon's catch fails the request.
                    Buffer.BlockCopy(arrDataDouble, idx_ts * nDataSize, arr, 0, nDataSize);

                    // Whenever any slot needs work, the input file is rewritten for every slot,
                    // including those whose result already exists.
                    File.WriteAllBytes(autoCardiacReorientationParams[idx_ts].strInputRawDataPathFileName, arr);

                    if (!File.Exists(autoCardiacReorientationParams[idx_ts].strOutputParameterPathFileName))
                    {
                        string strTempInputFilePathFileName = m_strCurrentWorkingPath
                            + string.Format(@"/ParamFile4ACR_{0:D}_{1:D}.par", m_random.Next(), autoCardiacReorientationParams[idx_ts].nTimeSlotIdx);

                        bSuccess = AutoCardiacReorientationParams_InputFile.SaveCardiacReorientation_InputFile(strTempInputFilePathFileName, autoCardiacReorientationParams[idx_ts]);

                        if (bSuccess)
                        {
                            /// C语言接口
                            nRet = AlgorithmWrapper.doCardiacReorientation(strTempInputFilePathFileName, m_strReconID);

                            if ((int)procStatus.PROC_ERR_SUCCESS == nRet)
                            {
                                m_logger.info(string.Format("ACR succeeded: SlotIdx = {0:D}, ReconID = {1:S}", idx_ts, m_strReconID));
                            }
                            else
                            {// 如果自旋失败，清除对应文件
                                m_logger.info(string.Format("ACR failed: SlotIdx = {0:D}, ReconID = {1:S}", idx_ts, m_strReconID));

                                // Deleting the .out file on failure makes a later run retry this
                                // slot instead of treating it as done.
                                if (File.Exists(autoCardiacReorientationParams[idx_ts].strOutputParameterPathFileName))
                                {
                                    File.Delete(autoCardiacReorientationParams[idx_ts].strOutputParameterPathFileName);
                                }

                                // The reason text starts with the slot index, followed by a
                                // description chosen from the native status code; other codes
                                // leave only the index.
                                string strTemp = string.Format("{0:D}", autoCardiacReorientationParams[idx_ts].nTimeSlotIdx);

                                if ((int)procStatus.PROC_ERR_OPEN_INPUT_PARAM_FILE == nRet)
                                {
                                    strTemp += "读输入参数文件失败";
                                }
                                else if ((int)procStatus.PROC_ERR_OPEN_INPUT_RAW_DATA_FILE == nRet)
                                {
                                    strTemp += "读输入裸数据文件失败";
                                }
                                else if ((int)procStatus.PROC_ERR_OPEN_OUTPUT_PARAM_FILE == nRet)
                                {
                                    strTemp += "写输出参数文件失败";
                                }
                                else if ((int)procStatus.PROC_ERR_OPEN_OUTPUT_ROTATED_RAW_DATA_FILE == nRet)
                                {
                                    strTemp += "写输出旋转图像失败";
                                }

                                m_infos.Add(null);
                                m_logger.info("doCardiacReorientation failed, reason: " + strTemp + ", ReconID: " + m_strReconID);
                                // Keeps the code of the most recent failed slot; a later success
                                // overwrites nRet but not this value.
                                nRetOfFailedSlot = nRet;
                            }
                        }
                        else
                        {
                            m_logger.info(string.Format("faile to write acr par file: SlotIdx = {0:D}, ReconID = {1:S}", idx_ts, m_strReconID));
                            // Failing to write the parameter file counts as a failed slot with
                            // code -1.
                            nRet = -1;
                            nRetOfFailedSlot = nRet;
                        }
                    }
                    else
                    {
                        m_logger.info(string.Format("ACR result exists: SlotIdx = {0:D}, ReconID = {1:S}", idx_ts, m_strReconID));
                    }
                }
            }


            m_logger.info("collect acr info");

            // Results are rebuilt from the files on disk, one entry per slot in slot order,
            // whether or not this call ran the algorithm.
            resultProto.ReorientationResults.Clear();

            foreach (AutoCardiacReorientationParams acrPs in autoCardiacReorientationParams)
            {
                CardiacReorientationInfo infoTemp = new CardiacReorientationInfo();
                // A slot with no .out file gets a default CardiacReorientationInfo, so the entry
                // count still equals the slot count.
                if (File.Exists(acrPs.strOutputParameterPathFileName))
                {
                    AutoCardiacReorientationResults acrResults = new AutoCardiacReorientationResults(acrPs.strOutputParameterPathFileName);
                    infoTemp = acrResults.CardiacReorientationInfo;
                }

                CardiacReorientationResult res = new CardiacReorientationResult();

                res.RotationMatrix.AddRange(infoTemp.RotationMatrix);
                res.RotationCenter.AddRange(infoTemp.EllipsoidCenter);
                res.Alpha = infoTemp.Alpha;
                res.Beta = infoTemp.Beta;

                // The rotated data path is made relative in the same way as ReconedDataPath in
                // doRecon, by stripping the working path and one slash.
                res.RotatedData = acrPs.strRotatedDataPathFileName.Substring(m_strCurrentWorkingPath.Length + 1);
                resultProto.ReorientationResults.Add(res);
            }

            m_logger.info("doCardiacReorientation ends..., ReconID: " + m_strReconID);


            // Returns 0 when every slot succeeded or was cached; otherwise the last failing slot's
            // code, which doRecon turns into a FAILED status.
            return nRetOfFailedSlot;
        }

        #endregion

    }
}

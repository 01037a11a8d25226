/*
 * ReconParam gathers every reconstruction setting as properties over private fields with defaults.
 * OSEMModel is derived from the attenuation, scatter and CDR flags, and ActiveFilter4Recon routes
 * to the FBP or OSEM filter according to eReconType. Clone makes a memberwise copy and then
 * replaces the registration matrix and the three filters with fresh objects, so those can change
 * without affecting the source. ReconResult carries a reconstructed instance with pixel spacing,
 * position, orientation and rescale values; it counts as valid once an instance is set.
 */
using System;
using NovelImageObjectNS;
using NovelPathHelper;

namespace TomoRecon
{
    // used to wrapper large number of params
    public class ReconParam : ICloneable
    {
        #region PROPERTY

        public bool AutoCardicReorientation
        {
            get { return m_bAutoCardiacReOrientation; }
            set { m_bAutoCardiacReOrientation = value; }
        }

        // serial description of reconstruction
        public string SerialDescription
        {
            get { return m_strSerialDescription; }
            set { m_strSerialDescription = value; }
        }

        // attenuation and scatter correction type
        public OSEM_SYSTEM_MODEL_TYPE OSEMModel
        {
            // Attenuation correction selects the family. With it on: scatter and CDR give
            // ATN_SCAT_CDR, scatter alone gives ATN_SCATTER, CDR alone gives ATN_CDR, neither
            // gives ATN. With it off, only CDR matters (OSEM_CDR), so scatter on with attenuation
            // off yields OSEM_NO_MODEL.
            get
            {
                OSEM_SYSTEM_MODEL_TYPE modelType = OSEM_SYSTEM_MODEL_TYPE.OSEM_NO_MODEL;
                if (m_bEnableAttenCorrection)
                {
                    if (m_bEnableScatterCorrection && m_bUseCDRColli)
                    {
                        modelType = OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN_SCAT_CDR;
                    }
                    else if (m_bEnableScatterCorrection)
                    {
                        modelType = OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN_SCATTER;
                    }
                    else if (m_bUseCDRColli)
                    {
                        modelType = OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN_CDR;
                    }
                    else
                    {
                        modelType = OSEM_SYSTEM_MODEL_TYPE.OSEM_ATN;
                    }
                }
                else
                {
                    if (m_bUseCDRColli)
                        modelType = OSEM_SYSTEM_MODEL_TYPE.OSEM_CDR;
                }
                return modelType;
            }
        }

        /// <summary>
        /// One of the three flags that feed OSEMModel.
        /// </summary>
        public bool bEnableScatterCorrection
        {
            get { return m_bEnableScatterCorrection; }
            set { m_bEnableScatterCorrection = value; }
        }

        // flag indicating whether enable attenutation correction (OSEM)
        public bool bEnableAttenCorrection
        {
            get { return m_bEnableAttenCorrection; }
            set { m_bEnableAttenCorrection = value; }
        }

        // post-processing param
        public double dScaleFactor
        {
            get { return m_dScaleFactor; }
            set { m_dScaleFactor = value; }
        }

        public double dThresholdInPercent
        {
            get { return m_dThresholdInPercent; }
            set { m_dThresholdInPercent = value; }
        }

        public double dRotationAngleTrans
        {
            get { return m_dRotationAngleTrans; }
            set { m_dRotationAngleTrans = value; }
        }

        public double dRotationAngleSagit
        {
            get { return m_dRotationAngleSagit; }
            set { m_dRotationAngleSagit = value; }
        }

        public double dRotationAngleCoron
        {
            get { return m_dRotationAngleCoron; }
            set { m_dRotationAngleCoron = value; }
        }

        // support for reorientation
        public NovelFrame frameAnt
        {
            get { return m_frameAnt; }
            set { m_frameAnt = value; }
        }
        public NovelFrame frameLeftLateral
        {
            get { return m_frameLeftLateral; }
            set { m_frameLeftLateral = value; }
        }

        // reference scan arcing angle
        public double ScanArc
        {
            get { return m_dScanArc; }
            set { m_dScanArc = value; }
        }

        // image reconstruction algorithm
        public NMTomoReconType eReconType
        {
            get { return m_eReconType; }
            set { m_eReconType = value; }
        }

        // start angle of the raw projection
        public double dStartAngle
        {
            get { return m_dStartAngle; }
            set { m_dStartAngle = value; }
        }

        public bool bManualStartAngle
        {
            get { return m_bManualStartAngle; }
            set { m_bManualStartAngle = value; }
        }

        // if use masking to reduce blurring
        public bool bUseMask
        {
            get { return m_bUseMask; }
            set { m_bUseMask = value; }
        }

        // if use CDR resolution recovery
        public bool bUseCDRColli
        {
            // Also feeds OSEMModel, giving the CDR variants.
            get { return m_bUseCDRColli; }
            set { m_bUseCDRColli = value; }
        }

        // if use complex orbit information
        public bool bUseComplexOrbitFile
        {
            get { return m_bUseComplexOrbitFile; }
            set { m_bUseComplexOrbitFile = value; }
        }

        // sub-group number in OSEM reconstruction, corresponding to projection views
        public int nSubGroupSize
        {
            get { return m_nSubGroupSize; }
            set { m_nSubGroupSize = value; }
        }

        // max interation number in OSEM reconstruction
        public int nIterNum
        {
            get { return m_nIterNum; }
            set { m_nIterNum = value; }
        }

        // attenuation coffecient of medium (U)
        public double dAttenCoff
        {
            get { return m_dAttenCoff; }
            set { m_dAttenCoff = value; }
        }

        // get/set active filter depending on the reconstruction type
        public FilterInfo ActiveFilter4Recon
        {
            // Which filter is read or written depends on eReconType at the time of the call.
            // TRT_NONE throws on both get and set, and since eReconType defaults to TRT_FBP, this
            // returns the Butterworth FBP filter by default.
            get
            {
                if (m_eReconType == NMTomoReconType.TRT_FBP)
                {
                    return m_filterInfo4FBP;
                }
                else if (m_eReconType == NMTomoReconType.TRT_OSEM)
                {
                    return m_filterInfo4OSEM;
                }
                else
                {
                    throw new Exception("recon tye is not supported yet");
                }
            }
            set
            {
                if (m_eReconType == NMTomoReconType.TRT_FBP)
                {
                    m_filterInfo4FBP = value;
                }
                else if (m_eReconType == NMTomoReconType.TRT_OSEM)
                {
                    m_filterInfo4OSEM = value;
                }
                else
                {
                    throw new Exception("recon tye is not supported yet");
                }
            }
        }

        // filter for energy scatter correction
        public FilterInfo FilterInfo4Scatt
        {
            get { return m_filterInfo4Scatt; }
            set { m_filterInfo4Scatt = value; }
        }

        // filter for FBP
        public FilterInfo FilterInfo4FBP
        {
            get { return m_filterInfo4FBP; }
            set { m_filterInfo4FBP = value; }
        }

        // filter for OSEM
        public FilterInfo FilterInfo4OSEM
        {
            get { return m_filterInfo4OSEM; }
            set { m_filterInfo4OSEM = value; }
        }

        // slope in linear transformation for rescale
        public double dSlope { get; set; } = 1;

        // intercept in linear transformation for rescale
        public double dIntercept { get; set; } = 0;

        // whether to keep the intermediate files used during reconstruction
        public bool bKeepInternal
        {
            get { return m_bKeepInternal; }
            set { m_bKeepInternal = value; }
        }

        // number of times a scan is shot
        public int NumOfTimeSlots { get; set; } = 1;

        // center data to the middle of the scanner coordinate system
        public bool bCenterData
        {
            get { return m_bCenterData; }
            set { m_bCenterData = value; }
        }

        // reconstruction ID
        public string strReconID { get; set; } = "ID";

        public int nMaskStartIdx
        {
            get { return m_nMaskStartIdx; }
            set { m_nMaskStartIdx = value; }
        }

        public int nMaskEndIdx
        {
            get { return m_nMaskEndIdx; }
            set { m_nMaskEndIdx = value; }
        }

        /// <summary>
        /// Start and end are inclusive, e.g. start 3 and end 7 give 5; the defaults 0 and 0 give 1,
        /// and an end below the start gives zero or less.
        /// </summary>
        public int nMaskSize => m_nMaskEndIdx - m_nMaskStartIdx + 1;

        public string DataSrcName { get; set; } = "";

        /// <summary>
        /// Set when the object is constructed; Clone copies this value, so a clone keeps the
        /// original's time.
        /// </summary>
        public DateTime TimeSubmitted { get; set; } = DateTime.Now;

        #endregion

        #region CTOR

        // comments: Clone will only copy limited member properties from the caller
        public object Clone()
        {
            // copy all the sample properties of current object
            ReconParam recParam = base.MemberwiseClone() as ReconParam;

            // deep copy member objects

            // registration
            recParam.RegistMatrix = RegistMatrix;

            // scatter filter
            if (NMFilterType.FT_Gaussian == FilterInfo4Scatt.FilterType)
            {
                // Filters are rebuilt by FilterType: Gaussian from dimension, FWHM and three
                // kernel sizes, FT_NoFilter as a plain FilterInfo, and every other type as a
                // FrequencyDomainFilter from type, dimension, cutoff and order. If the object is
                // not of the cast type, the cast yields null and reading its members throws, as
                // does a null filter.
                GaussianFilter originFilter = FilterInfo4Scatt as GaussianFilter;
                GaussianFilter clonedFilter = new GaussianFilter(originFilter.FilterDim, originFilter.FWHM,
                    originFilter.KernelSize[0], originFilter.KernelSize[1], originFilter.KernelSize[2]);
                recParam.FilterInfo4Scatt = clonedFilter;
            }
            else if (NMFilterType.FT_NoFilter == FilterInfo4Scatt.FilterType)
            {
                recParam.FilterInfo4Scatt = new FilterInfo(NMFilterType.FT_NoFilter, FilterInfo4Scatt.FilterDim);
            }
            else
            {
                var actFilter = FilterInfo4Scatt as FrequencyDomainFilter;
                var clonedFilter = new FrequencyDomainFilter(actFilter.FilterType, actFilter.FilterDim, actFilter.CutoffFreq, actFilter.Order);
                recParam.FilterInfo4Scatt = clonedFilter;
            }

            // FBP filter
            if (NMFilterType.FT_Gaussian == FilterInfo4FBP.FilterType)
            {
                // Same rebuild-by-type scheme as the scatter filter.
                GaussianFilter originFilter = FilterInfo4FBP as GaussianFilter;
                GaussianFilter clonedFilter = new GaussianFilter(originFilter.FilterDim, originFilter.FWHM,
                    originFilter.KernelSize[0], originFilter.KernelSize[1], originFilter.KernelSize[2]);
                recParam.FilterInfo4FBP = clonedFilter;
            }
            else if (NMFilterType.FT_NoFilter == FilterInfo4FBP.FilterType)
            {
                recParam.FilterInfo4FBP = new FilterInfo(NMFilterType.FT_NoFilter, FilterInfo4FBP.FilterDim);
            }
            else
            {
                var actFilter = FilterInfo4FBP as FrequencyDomainFilter;
                var clonedFilter = new FrequencyDomainFilter(actFilter.FilterType, actFilter.FilterDim, actFilter.CutoffFreq, actFilter.Order);
                recParam.FilterInfo4FBP = clonedFilter;
            }

            // OSEM filter
            if (NMFilterType.FT_Gaussian == FilterInfo4OSEM.FilterType)
            {
                // Same rebuild-by-type scheme as the scatter filter.
                GaussianFilter originFilter = FilterInfo4OSEM as GaussianFilter;
                GaussianFilter clonedFilter = new GaussianFilter(originFilter.FilterDim, originFilter.FWHM,
                    originFilter.KernelSize[0], originFilter.KernelSize[1], originFilter.KernelSize[2]);
                recParam.FilterInfo4OSEM = clonedFilter;
            }
            else if (NMFilterType.FT_NoFilter == FilterInfo4OSEM.FilterType)
            {
                recParam.FilterInfo4OSEM = new FilterInfo(NMFilterType.FT_NoFilter, FilterInfo4OSEM.FilterDim);
            }
            else
            {
                var actFilter = FilterInfo4OSEM as FrequencyDomainFilter;
                var clonedFilter = new FrequencyDomainFilter(actFilter.FilterType, actFilter.FilterDim, actFilter.CutoffFreq, actFilter.Order);
                recParam.FilterInfo4OSEM = clonedFilter;
            }

            return recParam;
        }

        public double[] RegistMatrix
        {
            // Sixteen values, by default the 4x4 identity; the getter returns a new array, so
            // callers cannot change the stored matrix through it.
            get { return new double[] { m_dRegistMatrix[0], m_dRegistMatrix[1], m_dRegistMatrix[2], m_dRegistMatrix[3],
                        m_dRegistMatrix[4], m_dRegistMatrix[5], m_dRegistMatrix[6], m_dRegistMatrix[7],
                        m_dRegistMatrix[8], m_dRegistMatrix[9], m_dRegistMatrix[10], m_dRegistMatrix[11],
                        m_dRegistMatrix[12], m_dRegistMatrix[13], m_dRegistMatrix[14], m_dRegistMatrix[15]}; }
            // Copies the first 16 elements; a shorter array throws IndexOutOfRangeException.
            set { m_dRegistMatrix = new double[] { value[0], value[1], value[2], value[3],
                        value[4], value[5], value[6], value[7],
                        value[8], value[9], value[10], value[11],
                        value[12], value[13], value[14], value[15]}; }
        }

        public bool ManualRegist
        {
            get { return m_bManualRegist; }
            set { m_bManualRegist = value; }
        }

        public bool Is4Preview
        {
            get { return m_bIs4Preview; }
            set { m_bIs4Preview = value; }
        }

        public OutputImageType OSEMOutputImageType
        {
            get { return m_eOSEMOutputType; }
            set { m_eOSEMOutputType = value; }
        }

        public double ManualQuantFactor
        {
            get { return m_dMannualQuantFactor; }
            set { m_dMannualQuantFactor = value; }
        }
        #endregion

        #region DATAMEMBER

        private bool m_bEnableScatterCorrection = false;
        private bool m_bEnableAttenCorrection = false;

        private double m_dRotationAngleTrans = 1.0;
        private double m_dRotationAngleSagit = 1.0;
        private double m_dRotationAngleCoron = 1.0;

        private NovelFrame m_frameAnt = null;
        private NovelFrame m_frameLeftLateral = null;

        private double m_dScanArc = 360;
        private NMTomoReconType m_eReconType = NMTomoReconType.TRT_FBP;

        private double m_dStartAngle = 0;
        /// <summary>
        /// Defaults to manual, so m_dStartAngle is used as given unless a caller clears this flag.
        /// </summary>
        private bool m_bManualStartAngle = true;

        private bool m_bUseMask = false;
        private bool m_bUseCDRColli = false;
        private bool m_bUseComplexOrbitFile = false;

        /// <summary>
        /// OSEM defaults: 8 subsets and 4 iterations.
        /// </summary>
        private int m_nSubGroupSize = 8;
        private int m_nIterNum = 4;

        private double m_dAttenCoff = 1;
        private double m_dScaleFactor = 1;
        private double m_dThresholdInPercent = 0;
        /// <summary>
        /// Scatter default: 2D Gaussian with FWHM 8 and kernel sizes 5, 5, 1, in the argument order
        /// that Clone also uses.
        /// </summary>
        private FilterInfo m_filterInfo4Scatt = new GaussianFilter(NMFilterDim.FD_SD2D, 8, 5, 5, 1); // filter config for scatter preprocessing
        /// <summary>
        /// FBP default: 2D Butterworth with cutoff 0.35 and order 7.
        /// </summary>
        private FilterInfo m_filterInfo4FBP = new FrequencyDomainFilter(NMFilterType.FT_Butterworth, NMFilterDim.FD_FD2D, 0.35, 7); // filter config for fbp recon
        /// <summary>
        /// OSEM default: 3D Gaussian with FWHM 8 and kernel 5, 5, 5.
        /// </summary>
        private FilterInfo m_filterInfo4OSEM = new GaussianFilter(NMFilterDim.FD_SD3D, 8, 5, 5, 5); // filter config for osem recon

        private bool m_bKeepInternal = true;
        private bool m_bCenterData = false;
        private bool m_bManualRegist = false;
        private bool m_bIs4Preview = false;

        private int m_nMaskStartIdx = 0;
        private int m_nMaskEndIdx = 0;
        #endregion

        #region ACQUISITION_PARAMS_USED_FOR_RECONSTRUCTION
        /// <summary>
        /// Energy window settings copied from the acquisition; the index defaults to 0 of 1 window.
        /// </summary>
        public int NumOfEnergyWindows { get; set; } = 1;
        public int EnergyWindowIndex { get; set; } = 0;
        public double LowerScatterEnergyWindowWidth { get; set; } = 0.0;
        public double UpperScatterEnergyWindowWidth { get; set; } = 0.0;
        public double PeakEnergyWindowWidth { get; set; } = 0.0;

        private bool m_bAutoCardiacReOrientation = false;
        private OutputImageType m_eOSEMOutputType = OutputImageType.CountImage;

        private double m_dMannualQuantFactor = 1.0;
        public string Manufacture { get; set; } = "Sample Vendor";
        private double[] m_dRegistMatrix = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; // a 4x4 identity matrix by default
        private string m_strSerialDescription = "";
        #endregion
    }

    // container of reconstructed image and related DICOM info.
    public class ReconResult
    {
        /// <summary>
        /// Validity depends only on ReconedInst being non-null; the spacing and geometry arrays
        /// always have defaults.
        /// </summary>
        public bool IsValid => ReconedInst != null;
        public DateTime ReconSubmitTime { get; set; } = DateTime.Now;
        public NovelInstance ReconedInst { get; set; } = null;
        public double[] PixelSpacings = new double[3] { 1.0, 1.0, 1.0 };
        public double[] PatientPosition = new double[3];
        /// <summary>
        /// Six values, by default the unit X direction followed by the unit Y direction.
        /// </summary>
        public double[] PatientOrientation = new double[6] { 1.0, 0.0, 0.0, 0.0, 1.0, 0.0 };
        /// <summary>
        /// Rescale defaults are slope 1 and intercept 0, leaving values unchanged.
        /// </summary>
        public double dSlope = 1.0;
        public double dInterception = 0.0;
    }
}

// Stand-in for the platform's NovelImageObjectNS: the in-memory image objects (study, series, instance, frame),
// built by their caller. The NM modules follow the DICOM NM image modules that Utils2020's look-ups read.
using System.Collections.Generic;
using System.Linq;
using Dicom;

namespace NovelImageObjectNS
{
    public abstract class NovelImageContainer
    {
        public NovelImageContainer ParentImageContainer { get; }

        protected NovelImageContainer(NovelImageContainer parent)
        {
            ParentImageContainer = parent;
        }
    }

    public class NovelStudy : NovelImageContainer
    {
        public NovelStudy() : base(null) { }
    }

    public class GeneralSeriesModule
    {
        public string Modality { get; set; } = "NM";
        public string SeriesDate { get; set; } = "";
        public string SeriesTime { get; set; } = "";
        public string SeriesDescription { get; set; } = "";
        public string BodyPartExamined { get; set; } = "";
    }

    public class NovelSeries : NovelImageContainer
    {
        public GeneralSeriesModule generalSeriesModule { get; } = new GeneralSeriesModule();

        public NovelSeries(NovelStudy study) : base(study) { }
    }

    public class NMMultiframeModule
    {
        public int NumberOfTimeSlots { get; set; } = 1;
    }

    // one energy window, in keV
    public class NMEnergyWindow
    {
        public double LowerLimit { get; set; }
        public double UpperLimit { get; set; }
    }

    public class NMIsotopeModule
    {
        public List<NMEnergyWindow> EnergyWindows { get; } = new List<NMEnergyWindow>();
        // photopeak energies of the radionuclide, in keV
        public List<double> PhotopeakEnergies { get; } = new List<double>();
    }

    public class NMDetectorModule
    {
        // start angle of each detector, in degrees
        public List<double> StartAngles { get; } = new List<double>();
    }

    public class NMTomoAcquisitionModule
    {
        // degrees between two views, signed by the direction of rotation
        public double AngularStep { get; set; } = 3;
        public int NumberOfFramesInRotation { get; set; } = 1;
    }

    public class NovelDcmFile
    {
        private readonly DicomDataset m_dataset;

        public NovelDcmFile(DicomDataset dataset)
        {
            m_dataset = dataset;
        }

        public DicomDataset GetDataset() => m_dataset;
    }

    // a frame of a multi-frame NM image, named by its index (1-based) in each of the nine DICOM NM frame
    // vectors: energy window, detector, phase, rotation, R-R interval, time slot, slice, angular view, time slice
    public class NovelFrame
    {
        public int[] FrameVectors { get; }

        public NovelFrame(params int[] frameVectors)
        {
            FrameVectors = frameVectors;
        }
    }

    public class NovelInstance : NovelImageContainer
    {
        public int Height { get; set; }
        public NMMultiframeModule nmMultiframeModule { get; } = new NMMultiframeModule();
        public NMIsotopeModule nmIsotopeModule { get; } = new NMIsotopeModule();
        public NMDetectorModule nmDetectorModule { get; } = new NMDetectorModule();
        public NMTomoAcquisitionModule nmTomoAcquisitionModule { get; } = new NMTomoAcquisitionModule();
        // SPECT to CT registration, 4x4 row major
        public double[] RegistrationMatrix { get; set; } = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public List<NovelFrame> Frames { get; } = new List<NovelFrame>();
        public NovelDcmFile DcmFileObj { get; set; }

        public NovelInstance(NovelSeries series) : base(series) { }

        // the frames whose vectors match the given indices, in their order; -1 matches any index
        public NovelFrame[] GetFrame_NM(int nEnergyWindow, int nDetector, int nPhase, int nRotation, int nRRInterval,
            int nTimeSlot, int nSlice, int nAngularView, int nTimeSlice)
        {
            int[] wanted = { nEnergyWindow, nDetector, nPhase, nRotation, nRRInterval, nTimeSlot, nSlice, nAngularView, nTimeSlice };
            return Frames.Where(f => Enumerable.Range(0, wanted.Length)
                .All(i => wanted[i] == -1 || (i < f.FrameVectors.Length && f.FrameVectors[i] == wanted[i]))).ToArray();
        }
    }
}

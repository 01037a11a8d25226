/*
 * Bundles six settable info objects (acquisition, admin record, patient, recon, series, study)
 * into one holder.
 */
using NovelImageObjectNS;
using NovelSaveDcmFileAPI;

namespace TomoRecon
{
    class FileSavingDefine
    {
        public AcqParamInfo infoAcq { get; set; }
        public AdminRecordInfo infoAdmin { get; set; }
        public PatientInfo infoPatient { get; set; }
        public ReconInfo infoRecon { get; set; }
        public SeriesInfo infoSeries { get; set; }
        public StudyInfo infoStudy { get; set; }

        public FileSavingDefine(NovelInstance inst)
        {
            // Only PatientInfo is created here; the other five properties stay null until
            // assigned.
            infoPatient = new PatientInfo();
        }
    }
}

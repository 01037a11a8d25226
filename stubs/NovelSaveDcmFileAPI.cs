// Stand-in for the platform's NovelSaveDcmFileAPI: the six info types that FileSavingDefine holds.
namespace NovelSaveDcmFileAPI
{
    public class AcqParamInfo { }
    public class AdminRecordInfo { }
    public class PatientInfo { }
    public class ReconInfo { }
    public class SeriesInfo { }
    public class StudyInfo { }
}

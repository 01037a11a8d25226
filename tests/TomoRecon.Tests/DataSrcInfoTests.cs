/*
 * Builds dual-head SPECT instances in memory and checks how DataSrcInfo turns them into named data
 * sources with reconstruction parameters, companion CT links and stored results. The spect helper
 * fills the series, isotope, detector, tomo and multiframe modules and adds one frame per window,
 * head and view, so each test only varies the photopeaks, windows, description and CT. The
 * assembly attribute makes every test in the assembly run one at a time, so process-wide state,
 * such as the current culture the cardiac test changes, is never shared by two running tests.
 */
using System;
using System.Collections.Generic;
using Dicom;
using NovelImageObjectNS;
using TomoRecon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TomoRecon.Tests
{
    public class DataSrcInfoTests
    {
        // a dual-head 360 degree SPECT acquisition of 30 views a head; windows given as (lower, upper) keV
        static NovelInstance spect(double[] photopeaks, params (double, double)[] windows) =>
            spect(new NovelStudy(), "Myocardial SPECT", photopeaks, windows);

        static NovelInstance spect(NovelStudy study, string strDescription, double[] photopeaks, params (double, double)[] windows)
        {
            var series = new NovelSeries(study);
            series.generalSeriesModule.SeriesDate = "20261210";
            series.generalSeriesModule.SeriesTime = "101500";
            series.generalSeriesModule.SeriesDescription = strDescription;
            // Height 64 is what the expected nMaskEndIdx of 63 is compared against.
            var inst = new NovelInstance(series) { Height = 64 };
            inst.nmIsotopeModule.PhotopeakEnergies.AddRange(photopeaks);
            foreach (var (lower, upper) in windows)
            {
                inst.nmIsotopeModule.EnergyWindows.Add(new NMEnergyWindow { LowerLimit = lower, UpperLimit = upper });
            }
            // Two heads at 0 and 180 degrees, each taking 30 views 6 degrees apart (180 degrees
            // each), so together they cover the expected 360-degree ScanArc.
            inst.nmDetectorModule.StartAngles.AddRange(new[] { 0.0, 180.0 });
            inst.nmTomoAcquisitionModule.AngularStep = 6;
            inst.nmTomoAcquisitionModule.NumberOfFramesInRotation = 30;
            inst.nmMultiframeModule.NumberOfTimeSlots = 8;
            // Frames are added window by window, then head, then view; the first NovelFrame
            // argument is the window, the second the head and the eighth the view.
            for (int ew = 1; ew <= windows.Length; ew++)
                for (int det = 1; det <= 2; det++)
                    for (int view = 1; view <= 30; view++)
                        inst.Frames.Add(new NovelFrame(ew, det, 1, 1, 1, 1, 1, view, 1));
            // The manufacturer is padded with a space and a NUL, and Manufacture is expected to
            // come back as plain "SIEMENS".
            inst.DcmFileObj = new NovelDcmFile(new DicomDataset().Add(DicomTag.Manufacturer, "SIEMENS \0"));
            return inst;
        }

        [Fact]
        public void ExtractsOneDataSourcePerPeakWindowWithCorrectionsAndFrames()
        {
            // Only the middle window (126–154) holds the 140.5 peak, so it becomes source 2.
            // Widths are 154 - 126 = 28, 126 - 108.5 = 17.5 and 171.5 - 154 = 17.5.
            var inst = spect(new[] { 140.5 }, (108.5, 126), (126, 154), (154, 171.5));
            var ct = new NovelSeries(new NovelStudy());
            var ds = new DataSrcInfo(new List<Tuple<NovelInstance, NovelSeries>> { Tuple.Create(inst, ct) });

            // NM, series date and time, a dash, the description, then _EnergyWindow_ and the
            // 1-based window index.
            string strName = "NM20261210101500-Myocardial SPECT_EnergyWindow_2";
            Assert.Equal(new List<string> { strName }, ds.getDSNamesBySpectInst(inst));
            Assert.Equal(strName, ds.SelectedDSName);
            Assert.Equal(new List<string> { strName }, ds.EnableDSNames);
            Assert.Same(ct, ds.CurrentCompanionCT);

            ReconParam p = ds.CurrentReconParam;
            // Both corrections are on here, where side windows and a CT exist; the third test
            // shows both off when neither does.
            Assert.True(p.bEnableScatterCorrection);
            Assert.True(p.bEnableAttenCorrection);
            Assert.Equal(2, p.EnergyWindowIndex);
            Assert.Equal(3, p.NumOfEnergyWindows);
            Assert.Equal(28, p.PeakEnergyWindowWidth, 6);
            Assert.Equal(17.5, p.LowerScatterEnergyWindowWidth, 6);
            Assert.Equal(17.5, p.UpperScatterEnergyWindowWidth, 6);
            Assert.Equal(0, p.dStartAngle);
            Assert.Equal(360, p.ScanArc);
            Assert.Equal(8, p.NumOfTimeSlots);
            Assert.Equal(63, p.nMaskEndIdx);
            Assert.Equal("SIEMENS", p.Manufacture);
            // anterior: head 2 at its first view (180 degrees); left lateral: head 1 at view 16 (90 degrees)
            Assert.Equal(new[] { 2, 2, 1, 1, 1, 1, 1, 1, 1 }, p.frameAnt.FrameVectors);
            Assert.Equal(new[] { 2, 1, 1, 1, 1, 1, 1, 16, 1 }, p.frameLeftLateral.FrameVectors);
        }

        [Fact]
        public void RestAndStressOfOneStudyWithOneCTAreNamedByTheirOwnSeries()
        {
            var study = new NovelStudy();
            // Both series share the study, date and time, so only the description keeps their
            // names apart.
            var rest = spect(study, "Rest", new[] { 140.5 }, (126, 154));
            var stress = spect(study, "Stress", new[] { 140.5 }, (126, 154));
            var ct = new NovelSeries(new NovelStudy());
            var ds = new DataSrcInfo();
            ds.Add(rest, ct);
            ds.Add(stress, ct);

            Assert.Equal(new List<string> { "NM20261210101500-Rest_EnergyWindow_1" }, ds.getDSNamesBySpectInst(rest));
            Assert.Equal(new List<string> { "NM20261210101500-Stress_EnergyWindow_1" }, ds.getDSNamesBySpectInst(stress));
            Assert.Same(ct, ds.getCompanionCT(stress));
        }

        [Fact]
        public void WithoutSideWindowsAndCTBothCorrectionsAreOffAndApplyCopiesToEnabledSources()
        {
            // Each photopeak lies in its own window and there are no side windows; with a null CT
            // both corrections should be off.
            var inst = spect(new[] { 140.5, 245.0 }, (126, 154), (220, 270));
            var ds = new DataSrcInfo();
            ds.Add(inst, null);

            Assert.Equal(2, ds.EnableDSNames.Count);
            foreach (ReconParam p in ds.ReconParamsOfAllEnabledDS)
            {
                Assert.False(p.bEnableScatterCorrection);
                Assert.False(p.bEnableAttenCorrection);
                Assert.Equal(1, p.NumOfEnergyWindows);
            }

            ds.CurrentReconParam.nIterNum = 9;
            // Copies the current parameters to the other enabled source.
            ds.ApplyCurrentReconParam2AllSelectedDS();
            ReconParam other = ds.getReconParam(ds.EnableDSNames[1]);
            Assert.Equal(9, other.nIterNum);
            // The other source holds its own object with the copied value, not a shared reference.
            Assert.NotSame(ds.CurrentReconParam, other);
        }

        [Fact]
        public void ANewerReconResultReplacesAnOlderOneAndAnOlderOneDoesNot()
        {
            var inst = spect(new[] { 140.5 }, (126, 154));
            var ds = new DataSrcInfo();
            ds.Add(inst, null);
            string strName = ds.SelectedDSName;
            var first = new ReconResult { ReconedInst = inst, ReconSubmitTime = new DateTime(2026, 12, 10, 10, 0, 0) };
            var newer = new ReconResult { ReconedInst = inst, ReconSubmitTime = first.ReconSubmitTime.AddMinutes(1) };
            var older = new ReconResult { ReconedInst = inst, ReconSubmitTime = first.ReconSubmitTime.AddMinutes(-1) };

            // A bare ReconResult, with no instance and a default time, is refused.
            Assert.False(ds.updateReconResult(strName, new ReconResult()));
            Assert.True(ds.updateReconResult(strName, first));
            Assert.True(ds.updateReconResult4CurrentDS(newer));
            // An earlier submit time than the stored one is refused, and the newer result stays.
            Assert.False(ds.updateReconResult(strName, older));
            Assert.Same(newer, ds.ReconedResult4CurrentDS);
            // Preview results are stored apart from the main ones and follow the same rule that a
            // later submit time wins.
            Assert.True(ds.updateReconPreviewResult(strName, first));
            Assert.False(ds.updateReconPreviewResult4CurrentDS(older));
            Assert.Same(first, ds.getReconedPreviewResultByDSName(strName));

            // the same data loaded again after Clear starts without the earlier results
            ds.Clear();
            Assert.Equal("", ds.SelectedDSName);
            ds.Add(inst, null);
            // Results stored before Clear do not come back when the same instance is added again.
            Assert.Null(ds.ReconedResult4CurrentDS);
            Assert.Null(ds.ReconedPreviewResult4CurrentDS);
        }
    }
}

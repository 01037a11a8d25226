/*
 * Drives the engine through ITomoRecon: the client storage folder, FBP of a point source with and
 * without a pre-filter, requests that must fail, and Pause, Continue and Stop issued during a run.
 * The control tests share runFBP, which runs doRecon on a pool thread, records each ReconStatus
 * sent to the callback, and lets the test act either from inside the callback or from the calling
 * thread. Statuses are matched by algorithm name, type and payload, so these tests fix the names
 * and order of the events the engine reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlgorithmWrapperCS;
using TomoRecon;
using Xunit;

namespace TomoRecon.Tests
{
    public class EngineTests
    {
        [Fact]
        public void EngineInfoMakesTheClientFolderInsideTheClassFolderOnly()
        {
            ITomoRecon engine = TomoReconFactory.getTomoReconInstance();
            ReconEngineInfo info = engine.GetReconEngineInfo("client-info");
            Assert.Equal("client-info", info.QuerierID);
            // A relative path with forward slashes: the TomoRecon folder, then the client ID as
            // the last part.
            Assert.StartsWith("TomoRecon/", info.Dir4Storage);
            Assert.EndsWith("/client-info", info.Dir4Storage);
            Assert.True(Directory.Exists(Path.Combine(Engine.Localpath, info.Dir4Storage)));

            // A client ID that climbs out with ".." throws ArgumentException, and no folder is
            // made two levels up.
            Assert.Throws<ArgumentException>(() => engine.GetReconEngineInfo("../x"));
            Assert.False(Directory.Exists(Path.Combine(Engine.Localpath, info.Dir4Storage, "..", "..", "x")));
        }

        [Theory]
        [InlineData(1, 0.5)]   // no pre-filter
        [InlineData(3, 0.5)]   // Butterworth pre-filter
        public void FBPReconstructsAPointSourceAtItsPosition(int nFilterTypeF, double dCutOff)
        {
            string strClient = "fbp-point-" + nFilterTypeF;
            ITomoRecon engine = Engine.Create(strClient, out string strDir);
            Engine.WriteUShorts(Path.Combine(strDir, "prj.dat"), Engine.Project(32, 6, 36, (20, 9, 2, 1000)));
            var request = Engine.FBPRequest(strClient, "prj.dat", 32, 6, 36);
            request.FilterParam.NFilterTypeF = nFilterTypeF;
            request.FilterParam.FCutOff = dCutOff;

            ReconResult_Proto result = null;
            Assert.Equal(0, engine.doRecon(request, ref result));

            Assert.Equal("Succeeded", result.Outcome);
            Assert.Equal(strClient, result.ClientID);
            Assert.Equal(new[] { 32, 32, 6 }, result.Dimensions);
            Assert.Equal(new[] { 4.0, 4.0, 4.0 }, result.PixelSpacings);
            // One time slot, since FBPRequest sets NNumOfGates to 1.
            Assert.Equal(1, result.NumOfTimeSlots);
            Assert.Equal(WorkingStatus.FINISHED, engine.getWorkingStatus());
            float[] img = Engine.ReadFloats(Path.Combine(strDir, result.ReconedDataPath));
            // One float per voxel: 32 * 32 * 6 = 6144.
            Assert.Equal(32 * 32 * 6, img.Length);
            Assert.Equal((20, 9, 2), Engine.ArgMax(img, 32, 6));
        }

        [Fact]
        public void RequestsThatCannotBeReconstructedDoNotSucceed()
        {
            ITomoRecon engine = Engine.Create("fbp-fail", out string strDir);
            ReconResult_Proto result = null;
            // A null request returns -1 rather than throwing.
            Assert.Equal(-1, engine.doRecon(null, ref result));

            // The projection file is never written, so the run must fail.
            var request = Engine.FBPRequest("fbp-fail", "missing.dat", 32, 2, 36);
            Assert.NotEqual(0, engine.doRecon(request, ref result));
            Assert.Equal("Failed", result.Outcome);
            Assert.Equal(WorkingStatus.FAILED, engine.getWorkingStatus());

            Engine.WriteUShorts(Path.Combine(strDir, "prj.dat"), Engine.Project(32, 2, 36, (16, 16, 1, 100)));
            request = Engine.FBPRequest("fbp-fail", "prj.dat", 32, 2, 36);
            request.FilterParam.NType = 4;   // no such filter
            Assert.NotEqual(0, engine.doRecon(request, ref result));
            Assert.Equal("Failed", result.Outcome);

            request.FilterParam.NType = 1;
            // MLEM is not a ReconType the engine runs; the outcome is only checked to be anything
            // but Succeeded.
            request.ReconType = "MLEM";
            Assert.NotEqual(0, engine.doRecon(request, ref result));
            Assert.NotEqual("Succeeded", result.Outcome);
            Assert.Equal(WorkingStatus.FAILED, engine.getWorkingStatus());
        }

        // runs an FBP request; onStatus sees each status the engine reports, with the engine
        static (int, ReconResult_Proto, List<ReconStatus>) runFBP(string strClient, Action<ITomoRecon, ReconStatus> onStatus, Action<ITomoRecon> whileRunning = null)
        {
            ITomoRecon engine = Engine.Create(strClient, out string strDir);
            // A centred blob, small enough (32 x 4 x 36) for the control tests to finish quickly.
            Engine.WriteUShorts(Path.Combine(strDir, "prj.dat"), Engine.Project(32, 4, 36, (16, 16, 1, 500)));
            var seen = new List<ReconStatus>();
            engine.registMessageCallback(s =>
            {
                // doRecon runs on a pool thread here, so callbacks arrive off the test thread; the
                // lock keeps adds to the list from overlapping.
                lock (seen) { seen.Add(s); }
                onStatus(engine, s);
            });
            ReconResult_Proto result = null;
            // result is a captured local, so after the wait it holds what doRecon filled in by
            // ref.
            var task = Task.Run(() => engine.doRecon(Engine.FBPRequest(strClient, "prj.dat", 32, 4, 36), ref result));
            // Runs on the calling thread while the reconstruction is still going.
            whileRunning?.Invoke(engine);
            // A hang fails the assertion after 60 seconds instead of blocking the test run.
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)));
            return (task.Result, result, seen);
        }

        [Fact]
        public void PauseHoldsTheRunningAlgorithmAndContinueLetsItFinish()
        {
            var (nRet, result, seen) = runFBP("control-pause",
                (engine, s) => { if (s.AlgorithmName == "doFPBRecon" && s.StatusType == "Alg_Progress" && s.StatusPayload == "25") engine.Pause(); },
                engine =>
                {
                    // Waits up to 30 s for the paused state, then checks it still holds 200 ms
                    // later before resuming.
                    SpinWait.SpinUntil(() => engine.getWorkingStatus() == WorkingStatus.PAUSED, TimeSpan.FromSeconds(30));
                    Assert.Equal(WorkingStatus.PAUSED, engine.getWorkingStatus());
                    Thread.Sleep(200);
                    Assert.Equal(WorkingStatus.PAUSED, engine.getWorkingStatus());
                    engine.Continue();
                });

            Assert.Equal(0, nRet);
            Assert.Equal("Succeeded", result.Outcome);
            var types = seen.ConvertAll(s => s.AlgorithmName + ":" + s.StatusType);
            Assert.Equal("TomoReconProcessUnit:Alg_Start", types[0]);
            Assert.Contains("doFilter:Alg_Progress", types);
            int nPause = types.IndexOf("doFPBRecon:Alg_Pause");
            // The pause must follow at least one earlier event, and the continue must come after
            // the pause.
            Assert.True(nPause > 0 && types.IndexOf("doFPBRecon:Alg_Continue") > nPause);
            // After resuming, the last progress report reaches 100.
            Assert.Equal("100", seen.FindLast(s => s.StatusType == "Alg_Progress").StatusPayload);
        }

        [Fact]
        public void StopDuringAnAlgorithmStopsItAndTheReconFails()
        {
            var (nRet, result, seen) = runFBP("control-stop",
                (engine, s) => { if (s.AlgorithmName == "doFPBRecon" && s.StatusType == "Alg_Progress") engine.Stop(); });

            // A stop inside a running algorithm is a failure, with a nonzero return.
            Assert.NotEqual(0, nRet);
            Assert.NotEqual("Succeeded", result.Outcome);
            Assert.Contains(seen, s => s.AlgorithmName == "doFPBRecon" && s.StatusType == "Alg_Stop");
            Assert.DoesNotContain(seen, s => s.AlgorithmName == "doFPBRecon" && s.StatusPayload == "100");
        }

        [Fact]
        public void StopBetweenStepsCancelsTheRecon()
        {
            var (nRet, result, seen) = runFBP("control-cancel",
                (engine, s) => { if (s.AlgorithmName == "doFilter" && s.StatusPayload == "100") engine.Stop(); });

            // A stop between steps returns 0 with a Cancelled outcome, unlike a stop inside an
            // algorithm.
            Assert.Equal(0, nRet);
            Assert.Equal("Cancelled", result.Outcome);
            Assert.Contains(seen, s => s.AlgorithmName == "TomoReconProcessUnit" && s.StatusType == "Alg_Stop");
            // The reconstruction step never starts, so it sends no status at all.
            Assert.DoesNotContain(seen, s => s.AlgorithmName == "doFPBRecon");
        }
    }
}

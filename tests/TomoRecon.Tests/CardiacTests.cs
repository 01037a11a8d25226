/*
 * Checks the gated cardiac path from end to end. Two ellipsoid shells with the same centre and
 * tilt are projected as two gates into one UInt16 file, reconstructed by FBP with cardiac
 * reorientation on, and each gate's reorientation result is checked against the tilt built into
 * the data. The same engine and request are then run three more times: with an unknown
 * manufacturer, under a decimal-comma culture, and with a status callback that stops the first
 * reorientation, so the task fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlgorithmWrapperCS;
using TomoRecon;
using Xunit;

namespace TomoRecon.Tests
{
    public class CardiacReorientationTests
    {
        // blobs on an ellipsoid shell (half axes a, a, c pixels) about centre, its long axis tilted by beta from z
        // towards x and then turned by alpha about z
        static (double, double, double, double)[] shell(double[] centre, double a, double c, double dAlpha, double dBeta)
        {
            // Degrees to radians, so shell(…, 30, 40) gives alpha 0.524 and beta 0.698 radians.
            double al = dAlpha * Math.PI / 180, be = dBeta * Math.PI / 180;
            var blobs = new List<(double, double, double, double)>();
            for (int i = 0; i < 300; i++)
            {
                // A golden-angle spiral over the unit sphere. z falls evenly from 1 - 1/300 to -(1
                // - 1/300), r is the radius of that latitude circle, and phi grows by π(3 - √5),
                // about 2.4 radians, per point, so the 300 points spread without clustering at the
                // poles.
                double z = 1 - 2 * (i + 0.5) / 300, r = Math.Sqrt(1 - z * z), phi = i * Math.PI * (3 - Math.Sqrt(5));
                // Stretches the unit sphere to half axes a, a, c, so the long axis starts on z
                // when c > a.
                double x0 = a * r * Math.Cos(phi), y0 = a * r * Math.Sin(phi), z0 = c * z;
                // Rotation about y by beta, which carries the z axis to (sin beta, 0, cos beta), a
                // tilt towards x.
                double x1 = x0 * Math.Cos(be) + z0 * Math.Sin(be), z1 = -x0 * Math.Sin(be) + z0 * Math.Cos(be);
                // Rotation about z by alpha. The long axis ends at (sin beta cos alpha, sin beta
                // sin alpha, cos beta), the same vector the test rebuilds from the returned
                // angles.
                double x2 = x1 * Math.Cos(al) - y0 * Math.Sin(al), y2 = x1 * Math.Sin(al) + y0 * Math.Cos(al);
                // Each blob has amplitude 40 and is shifted to the centre in pixel indices.
                blobs.Add((centre[0] + x2, centre[1] + y2, centre[2] + z1, 40));
            }
            return blobs.ToArray();
        }

        [Fact]
        public void EachTimeSlotGetsItsReorientation()
        {
            const int nx = 32, nz = 24, nViews = 36;
            double[] centre = { 17, 14, 11.5 };
            ITomoRecon engine = Engine.Create("cardiac", out string strDir);
            // The second gate is a slightly smaller shell (3 and 6 against 3.5 and 7) with the
            // same centre and angles, so both gates should yield the same reorientation. The gates
            // are laid end to end as [gate][view][z][x].
            float[] gates = Engine.Project(nx, nz, nViews, shell(centre, 3.5, 7, 30, 40))
                .Concat(Engine.Project(nx, nz, nViews, shell(centre, 3, 6, 30, 40))).ToArray();
            Engine.WriteUShorts(Path.Combine(strDir, "gated.dat"), gates);
            var request = Engine.FBPRequest("cardiac", "gated.dat", nx, nz, nViews);
            // FBPRequest sets NZDimSize to nViews, one gate's frames, so it is widened to the 72
            // frames both gates fill.
            request.FilterParam.NZDimSize = 2 * nViews;
            request.FBPParam.NNumOfGates = 2;
            request.EnableCardiacReOrientation = true;
            request.Manufacture = "SIEMENS Symbia";

            ReconResult_Proto result = null;
            Assert.Equal(0, engine.doRecon(request, ref result));
            Assert.Equal("Succeeded", result.Outcome);
            Assert.Equal(2, result.ReorientationResults.Count);
            foreach (var acr in result.ReorientationResults)
            {
                // A 3 x 3 matrix read row by row: m[6..8] is taken as the third row below.
                Assert.Equal(9, acr.RotationMatrix.Count);
                Assert.InRange(acr.Alpha, 25, 35);
                Assert.InRange(acr.Beta, 35, 45);
                for (int a = 0; a < 3; a++)
                {
                    Assert.InRange(acr.RotationCenter[a], centre[a] - 1, centre[a] + 1);
                }
                // the rotation turns the long axis onto z
                double[] m = acr.RotationMatrix.ToArray();
                // The axis is rebuilt from the returned angles in the same order shell applies
                // them, so its dot product with the matrix's third row is 1 only if that row is
                // the unit long axis.
                double b = acr.Beta * Math.PI / 180, al = acr.Alpha * Math.PI / 180;
                double[] axis = { Math.Sin(b) * Math.Cos(al), Math.Sin(b) * Math.Sin(al), Math.Cos(b) };
                Assert.Equal(1.0, m[6] * axis[0] + m[7] * axis[1] + m[8] * axis[2], 6);
                // One rotated volume of doubles per gate: 32 * 32 * 24 * 8 = 196608 bytes.
                Assert.Equal(nx * nx * nz * sizeof(double), new FileInfo(Path.Combine(strDir, acr.RotatedData)).Length);
            }
            Assert.NotEqual(result.ReorientationResults[0].RotatedData, result.ReorientationResults[1].RotatedData);
            // The test expects this prefix for the Siemens string and acr_4_0_ below for an
            // unknown manufacturer.
            Assert.True(File.Exists(Path.Combine(strDir, "acr_2_1_" + result.ReconedDataPath)));

            // an unknown manufacturer falls back to ID 4
            request.Manufacture = "Acme Nuclear";
            // result is passed by ref again and replaced by this run's result.
            Assert.Equal(0, engine.doRecon(request, ref result));
            Assert.True(File.Exists(Path.Combine(strDir, "acr_4_0_" + result.ReconedDataPath)));
            Assert.Equal(2, result.ReorientationResults.Count);

            // a machine whose regional settings write a decimal comma
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE formats 17.5 as "17,5"; gate 2's angle and z centre must still come back in
            // range under it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                request.Manufacture = "PHILIPS";
                Assert.Equal(0, engine.doRecon(request, ref result));
                Assert.InRange(result.ReorientationResults[1].Alpha, 25, 35);
                Assert.InRange(result.ReorientationResults[1].RotationCenter[2], centre[2] - 1, centre[2] + 1);
            }
            finally
            {
                // Restored in finally because CurrentCulture holds for the whole thread, and the
                // later runs and other tests expect the old culture.
                CultureInfo.CurrentCulture = culture;
            }

            // a reorientation stopped in the first time slot fails the task, though the second one succeeds
            bool bStopped = false;
            // Stop is called once, on the first reorientation progress event; bStopped keeps later
            // events from calling it again.
            engine.registMessageCallback(s =>
            {
                if (!bStopped && s.AlgorithmName == "doCardiacReorientation" && s.StatusType == "Alg_Progress")
                {
                    bStopped = true;
                    engine.Stop();
                }
            });
            request.Manufacture = "GE";
            Assert.NotEqual(0, engine.doRecon(request, ref result));
            Assert.True(bStopped);
            Assert.Equal("Failed", result.Outcome);
            Assert.Equal(WorkingStatus.FAILED, engine.getWorkingStatus());
        }
    }
}

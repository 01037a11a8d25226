/*
 * Checks OSEM and the two corrections, energy-window scatter correction and CT-based attenuation
 * correction, on synthetic data. Each case projects sources with the Engine helpers, writes them
 * as UInt16 into a fresh client folder, runs doRecon through recon and reads the result back as
 * floats. The scatter and attenuation tests each run a pair, without and with the correction, and
 * compare a background mean or a centre-to-edge profile ratio between the two runs.
 */
using System;
using System.IO;
using System.Linq;
using TomoRecon;
using Xunit;

namespace TomoRecon.Tests
{
    public class OSEMAndCorrectionTests
    {
        /// <summary>
        /// Asserts a zero return and a Succeeded outcome, then reads the float image named by
        /// ReconedDataPath inside the client folder.
        /// </summary>
        static float[] recon(ITomoRecon engine, string strDir, TomoReconParam_Proto_Ex request)
        {
            ReconResult_Proto result = null;
            Assert.Equal(0, engine.doRecon(request, ref result));
            Assert.Equal("Succeeded", result.Outcome);
            return Engine.ReadFloats(Path.Combine(strDir, result.ReconedDataPath));
        }

        // mean of slice z over the disk of radius 12 pixels, leaving out 5 pixels around (x0, y0)
        static double background(float[] img, int nx, int z, int x0, int y0)
        {
            // For nx 32 the centre is 15.5. Pixel i is at x = i % nx and y = i / nx, radius 12
            // gives the bound 144, the left-out radius 5 gives 25, and slice z starts at z * nx *
            // nx.
            double c = (nx - 1) / 2.0;
            var values = Enumerable.Range(0, nx * nx)
                .Where(i => Math.Pow(i % nx - c, 2) + Math.Pow(i / nx - c, 2) < 144 && Math.Pow(i % nx - x0, 2) + Math.Pow(i / nx - y0, 2) > 25)
                .Select(i => (double)img[z * nx * nx + i]);
            // Average throws on an empty sequence; the disk keeps several hundred pixels for nx
            // 32, so that does not happen here.
            return values.Average();
        }

        [Fact]
        public void OSEMReconstructsAPointSourceAtItsPosition()
        {
            ITomoRecon engine = Engine.Create("osem-point", out string strDir);
            // One blob of amplitude 1000 at x 20, y 9, slice 2 over 6 slices and 36 views.
            Engine.WriteUShorts(Path.Combine(strDir, "prj.dat"), Engine.Project(32, 6, 36, (20, 9, 2, 1000)));
            ReconResult_Proto result = null;
            Assert.Equal(0, engine.doRecon(Engine.OSEMRequest("osem-point", "prj.dat", 32, 6, 36), ref result));

            Assert.Equal("Succeeded", result.Outcome);
            Assert.Equal(new[] { 32, 32, 6 }, result.Dimensions);
            Assert.Equal(new[] { 4.0, 4.0, 4.0 }, result.PixelSpacings);
            Assert.StartsWith("Filtered_", result.ReconedDataPath);
            float[] img = Engine.ReadFloats(Path.Combine(strDir, result.ReconedDataPath));
            // The hottest voxel must land on the exact pixel the source was projected from.
            Assert.Equal((20, 9, 2), Engine.ArgMax(img, 32, 6));
            // No voxel may go negative.
            Assert.True(img.Min() >= 0);
        }

        [Fact]
        public void ScatterCorrectionRemovesAFlatScatterBackgroundFromFBPAndOSEM()
        {
            // windows peak (28 keV wide), lower and upper (14 keV each); the side windows hold half the peak's background
            const int nx = 32, nz = 4, nViews = 36;
            float[] peak = Engine.Project(nx, nz, nViews, (20, 9, 2, 1000));
            // Both side windows get a flat 50 per bin.
            float[] side = Enumerable.Repeat(50f, peak.Length).ToArray();
            // Frames run peak, lower, upper, each nViews * nz * nx long. The side windows' counts
            // per keV, 50/14 + 50/14, times half the 28 keV peak width give 3.57 * 2 * 14 = 100,
            // the flat offset added to the peak.
            float[] all = peak.Select(v => v + 100).Concat(side).Concat(side).ToArray();

            foreach (string strType in new[] { "FBP", "OSEM" })
            {
                double[] bg = new double[2];
                foreach (bool bSC in new[] { false, true })
                {
                    // For example "sc-FBP-False", so each of the four runs gets its own client
                    // folder.
                    string strClient = "sc-" + strType + "-" + bSC;
                    ITomoRecon engine = Engine.Create(strClient, out string strDir);
                    Engine.WriteUShorts(Path.Combine(strDir, "windows.dat"), all);
                    var request = strType == "FBP" ? Engine.FBPRequest(strClient, "windows.dat", nx, nz, nViews)
                                                   : Engine.OSEMRequest(strClient, "windows.dat", nx, nz, nViews);
                    request.EnableSC = bSC;
                    request.ScParam = new EnergyScatterCorrectionParam_Proto
                    {
                        StrProjFileName = "windows.dat", NPrjDataType = 0, NPrjXDimSize = nx, NPrjZDimSize = nz, NNumberOfFrame = nViews,
                        NNumberOfEnergySize = 3, FLowEnergySize = 14, FHighEnergySize = 14, FPeakEnergySize = 28, FPrjBinXSize = 4,
                        FPrjBinZSize = 4, NFilterType = 2, NFilterFWHM = 8
                    };
                    float[] img = recon(engine, strDir, request);
                    Assert.Equal((20, 9, 2), Engine.ArgMax(img, nx, nz));
                    // Background of slice 2, leaving out the source at (20, 9).
                    bg[bSC ? 1 : 0] = background(img, nx, 2, 20, 9);
                }
                Assert.True(bg[0] > 2, strType + " without SC keeps the background: " + bg[0]);
                // With correction, the remaining background must be under a tenth of the
                // uncorrected one.
                Assert.True(Math.Abs(bg[1]) < 0.1 * bg[0], strType + " with SC leaves " + bg[1] + " of " + bg[0]);
            }
        }

        [Fact]
        public void AttenuationCorrectionFlattensAUniformWaterCylinder()
        {
            // a water cylinder of radius 48 mm, activity 100 a pixel; water's coefficient at 140 keV
            const int nx = 32, nz = 2, nViews = 36;
            // In mm⁻¹, matching the mm units of the radius and the 4 mm bins.
            const double dMu = 0.01538, dRadius = 48;
            double c = (nx - 1) / 2.0;
            float[] prj = new float[nViews * nz * nx];
            for (int i = 0; i < prj.Length; i++)
            {
                // Bin offset from the centre in mm. Bin 15 gives (15 - 15.5) * 4 = -2.
                double d = (i % nx - c) * 4;
                // Chord through the cylinder. For bin 15 it is 2√(2304 - 4) ≈ 95.9 mm, and 0
                // outside radius 48.
                double dChord = Math.Abs(d) < dRadius ? 2 * Math.Sqrt(dRadius * dRadius - d * d) : 0;
                // Emission of 100 per 4 mm pixel along the chord, each point attenuated to the
                // exit. For bin 15 the value is 100 * (1 - e^-1.475) / 0.06152 ≈ 1253, against
                // 2398 without attenuation. The cylinder is centred, so every view and slice is
                // the same.
                prj[i] = (float)(100 * (1 - Math.Exp(-dMu * dChord)) / (dMu * 4));
            }
            // the CT: 64 x 64 x 4 voxels of 2 mm, 0 HU inside the cylinder and -1000 HU outside, centred like the SPECT grid
            short[] ct = new short[64 * 64 * 4];
            for (int i = 0; i < ct.Length; i++)
            {
                // Voxel centres in mm, with 31.5 as the grid centre; i / 64 % 64 is the row within
                // a slice.
                double x = (i % 64 - 31.5) * 2, y = (i / 64 % 64 - 31.5) * 2;
                ct[i] = (short)(x * x + y * y < dRadius * dRadius ? 0 : -1000);
            }

            double[][] profiles = new double[2][];
            foreach (bool bAC in new[] { false, true })
            {
                string strClient = "ac-" + bAC;
                ITomoRecon engine = Engine.Create(strClient, out string strDir);
                Engine.WriteUShorts(Path.Combine(strDir, "prj.dat"), prj);
                // Int16 in the byte order of BitConverter.
                File.WriteAllBytes(Path.Combine(strDir, "ct.dat"), ct.SelectMany(BitConverter.GetBytes).ToArray());
                var request = Engine.OSEMRequest(strClient, "prj.dat", nx, nz, nViews);
                // Twice OSEMRequest's 4 iterations.
                request.OSEMParam.NIterations = 8;
                request.EnableAC = bAC;
                // Both grids are centred on 0 mm. In x and y, the CT's first voxel is at -63 =
                // -31.5 * 2 and the SPECT's at -62 = -15.5 * 4. In z, the CT slices at -1, 1, 3, 5
                // and the SPECT slices at 0 and 4 both centre on 2.
                request.AcParam = new AttenCorrectionParam_Proto
                {
                    StrCTDataFileName = "ct.dat", NCTDataType = 2, NCTXDimSize = 64, NCTYDimSize = 64, NCTZDimSize = 4,
                    FCTPixelSizeX = 2, FCTPixelSizeY = 2, FCTPixelSizeZ = 2, FCTPositionX = -63, FCTPositionY = -63, FCTPositionZ = -1,
                    FCTEnergy = 120, FSPECTPixelSizeX = 4, FSPECTPixelSizeY = 4, FSPECTSliceThickness = 4, NSPECTXDimSize = nx,
                    NSPECTYDimSize = nx, NSPECTZDimSize = nz, FSPECTPositionX = -62, FSPECTPositionY = -62, FSPECTPositionZ = 0,
                    FSPECTEnergy = 140
                };
                // Identity 4 x 4 registration, row by row.
                request.AcParam.RegistMatrix.AddRange(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
                float[] img = recon(engine, strDir, request);
                // The line through the centre of slice 1: the mean of rows 16 and 15, which
                // straddle the 15.5 centre.
                profiles[bAC ? 1 : 0] = Enumerable.Range(0, nx).Select(x => (img[(nx + 16) * nx + x] + img[(nx + 15) * nx + x]) / 2.0).ToArray();

                if (bAC)
                {
                    // Single throws unless exactly one attenuation map file was written.
                    float[] map = Engine.ReadFloats(Directory.GetFiles(strDir, "PostAtten_*.dat").Single());
                    Assert.Equal(nz * nx * nx, map.Length);
                    // Near the centre of slice 0 the map holds water's coefficient. The corner at
                    // map[0] is -1000 HU air and must map to 0.
                    Assert.Equal(dMu, map[16 * nx + 16], 5);
                    Assert.Equal(0, map[0]);
                }
            }
            // centre against 40 mm off centre
            double dWithout = profiles[0][16] / profiles[0][26], dWith = profiles[1][16] / profiles[1][26];
            // Without correction the centre must fall below 80% of the off-centre value; with it,
            // the two must agree within 10%.
            Assert.True(dWithout < 0.8, "without AC the centre sinks: " + dWithout);
            Assert.InRange(dWith, 0.9, 1.1);
        }
    }
}

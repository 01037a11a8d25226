using System;
using System.IO;
using System.Linq;
using TomoRecon;

namespace TomoRecon.Tests
{
    // the host's part for the tests: a platform config at ../Config whose Localpath is a temp folder, the engine,
    // and the client folders, projections and images the requests name
    static class Engine
    {
        public static readonly string Localpath;

        /// <summary>
        /// Runs once per process. Because it changes the current directory, a process-wide setting,
        /// tests must not run in parallel.
        /// </summary>
        static Engine()
        {
            string strRoot = Directory.CreateTempSubdirectory("tomorecon").FullName;
            Localpath = Path.Combine(strRoot, "storage");
            Directory.CreateDirectory(Path.Combine(strRoot, "Config"));
            Directory.CreateDirectory(Path.Combine(strRoot, "work"));
            File.WriteAllText(Path.Combine(strRoot, "Config", "NovelMedicalPlatformConfig.xml"),
                "<SystemConfig><ShareDirection><Localpath>" + Localpath + "</Localpath></ShareDirection></SystemConfig>");
            // The engine finds ../Config relative to the current directory, so that directory must
            // be "work".
            Directory.SetCurrentDirectory(Path.Combine(strRoot, "work"));
        }

        // a new engine and the storage folder of the client
        public static ITomoRecon Create(string strClientID, out string strDir)
        {
            ITomoRecon engine = TomoReconFactory.getTomoReconInstance();
            // Dir4Storage is relative to Localpath.
            strDir = Path.Combine(Localpath, engine.GetReconEngineInfo(strClientID).Dir4Storage);
            return engine;
        }

        // parallel-hole projections [gate][view][z][x] of Gaussian blobs (x, y, z in pixel indices, sigma 1 pixel)
        // over 360 degrees from 0; a view at angle a sees x cos(a) + y sin(a) about the centre
        public static float[] Project(int nx, int nz, int nViews, params (double x, double y, double z, double a)[] blobs)
        {
            float[] prj = new float[nViews * nz * nx];
            double c = (nx - 1) / 2.0;
            for (int v = 0; v < nViews; v++)
            {
                // Views spread evenly over 360 degrees: 10 degrees apart for 36 views.
                double dAngle = 2 * Math.PI * v / nViews;
                for (int z = 0; z < nz; z++)
                    for (int t = 0; t < nx; t++)
                        foreach (var b in blobs)
                        {
                            // A blob at the centre projects to bin c in every view.
                            double t0 = c + (b.x - c) * Math.Cos(dAngle) + (b.y - c) * Math.Sin(dAngle);
                            // An unnormalised Gaussian with sigma 1: the peak equals b.a, and the
                            // exponent is divided by 2 sigma squared = 2.
                            prj[(v * nz + z) * nx + t] += (float)(b.a * Math.Exp(-((t - t0) * (t - t0) + (z - b.z) * (z - b.z)) / 2));
                        }
            }
            return prj;
        }

        public static void WriteUShorts(string strPath, float[] values)
        {
            // Math.Round rounds halves to even (2.5 becomes 2). Values must lie in 0..65535 to fit
            // a UInt16.
            File.WriteAllBytes(strPath, values.SelectMany(v => BitConverter.GetBytes((ushort)Math.Round(v))).ToArray());
        }

        public static float[] ReadFloats(string strPath)
        {
            byte[] bytes = File.ReadAllBytes(strPath);
            // BlockCopy throws if the file length isn't a multiple of 4.
            float[] values = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        // (x, y, z) of the largest voxel of an nx x nx x nz image
        public static (int, int, int) ArgMax(float[] img, int nx, int nz, int nGate = 0)
        {
            int nSize = nx * nx * nz;
            // The strict > keeps the first index on ties. The result is relative to the gate's
            // start.
            int i = Enumerable.Range(nGate * nSize, nSize).Aggregate((a, b) => img[b] > img[a] ? b : a) - nGate * nSize;
            // x varies fastest, then y, then z.
            return (i % nx, i / nx % nx, i / (nx * nx));
        }

        // an OSEM request over projections [view][z][x] of 4 mm bins (OSEM data type 1: UInt16), with a Gaussian post-filter
        public static TomoReconParam_Proto_Ex OSEMRequest(string strClientID, string strPrjFile, int nx, int nz, int nViews)
        {
            return new TomoReconParam_Proto_Ex
            {
                ReconID = strClientID + "-recon",
                ClientID = strClientID,
                ReconType = "OSEM",
                OSEMParam = new OSEMReconParam_Proto
                {
                    StrProjectionFileName = strPrjFile, NPrjDataType = 1, NPrjXDimSize = nx, NPrjZDimSize = nz, NNumOfPrjViews = nViews,
                    NNumofGates = 1, FPrjBinSize = 4, FPrjSliceThickness = 4, FAngleRangeOfSimpleOrbit = 360, FStartAngleOfSimpleOrbit = 0,
                    FImagePixelWidth = 4, FImagePixelHeight = 4, NIterations = 4, NNumberOfViewsPerSubset = 6
                },
                FilterParam = new FilterParam_Proto
                {
                    NXDimSize = nx, NYDimSize = nx, NZDimSize = nz, FPixelSizeX = 4, FPixelSizeY = 4, FSliceThickness = 4,
                    NType = 3, NFWHM = 6, NXSize = 3, NYSize = 3, NZSize = 3
                }
            };
        }

        // an FBP request over projections [view][z][x] of 4 mm bins, without pre-filter
        public static TomoReconParam_Proto_Ex FBPRequest(string strClientID, string strPrjFile, int nx, int nz, int nViews, int nDataType = 0)
        {
            return new TomoReconParam_Proto_Ex
            {
                ReconID = strClientID + "-recon",
                ClientID = strClientID,
                ReconType = "FBP",
                FilterParam = new FilterParam_Proto
                {
                    StrOrigFileName = strPrjFile, NOrigDataType = nDataType, NXDimSize = nx, NYDimSize = nz, NZDimSize = nViews,
                    FPixelSizeX = 4, FPixelSizeY = 4, FSliceThickness = 4, NType = 1, NFilterTypeF = 1, FCutOff = 0.5, NOrder = 5
                },
                FBPParam = new FBPReconParam_Proto
                {
                    NPrjXDimSize = nx, NPrjZDimSize = nz, NNumOfPrjViews = nViews, NNumOfGates = 1, FPrjBinSize = 4,
                    FPrjSliceThickness = 4, NAngleRangeOfSimpleOrbit = 360, NStartAngleOfSimpleOrbit = 0
                }
            };
        }
    }
}

// Stand-in for the platform's Utils2020: `utils` (hashing of parameter strings, float/double/byte conversions and
// the NM look-ups that DataSrcInfo calls, computed from the instance's acquisition description) and
// `LoggingHelper` (appends lines to its log file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NovelImageObjectNS;

namespace Utils2020
{
    public class DetectorInfo
    {
        public double dStartAngle { get; set; }
        public double TotalScanArc { get; set; }
    }

    public class EnergyWindowInfo
    {
        public int EnergyWindowIdx { get; set; }    // 1-based, as in the NM energy window vector
        public double LowerLimit { get; set; }
        public double UpperLimit { get; set; }
        public double EnergyWidth => UpperLimit - LowerLimit;
    }

    public class IsotopeInfo4Recon
    {
        const double dAbutTolerance = 0.5; // keV

        public List<EnergyWindowInfo> EnergyWindows { get; } = new List<EnergyWindowInfo>();

        // windows holding a photopeak of the isotope
        public List<EnergyWindowInfo> EnergyWindowPeaks { get; } = new List<EnergyWindowInfo>();

        // the window right below the peak window, null when there is none
        public EnergyWindowInfo getLowerEnergyWindow(int nPeakWindowIdx)
        {
            var peak = EnergyWindows.First(w => w.EnergyWindowIdx == nPeakWindowIdx);
            return EnergyWindows.FirstOrDefault(w => !EnergyWindowPeaks.Contains(w) && Math.Abs(w.UpperLimit - peak.LowerLimit) <= dAbutTolerance);
        }

        // the window right above the peak window, null when there is none
        public EnergyWindowInfo getUpperEnergyWindow(int nPeakWindowIdx)
        {
            var peak = EnergyWindows.First(w => w.EnergyWindowIdx == nPeakWindowIdx);
            return EnergyWindows.FirstOrDefault(w => !EnergyWindowPeaks.Contains(w) && Math.Abs(w.LowerLimit - peak.UpperLimit) <= dAbutTolerance);
        }
    }

    public static class utils
    {
        public static string getHashing(string strParam)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(strParam)));
        }

        public static byte[] GetBytes(float[] values)
        {
            byte[] bytes = new byte[values.Length * sizeof(float)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static byte[] GetBytes(double[] values)
        {
            byte[] bytes = new byte[values.Length * sizeof(double)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static float[] GetFloats(byte[] bytes)
        {
            float[] values = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, values, 0, values.Length * sizeof(float));
            return values;
        }

        public static double[] floats2doubles(float[] values) => Array.ConvertAll(values, v => (double)v);

        public static float[] doubles2floats(double[] values) => Array.ConvertAll(values, v => (float)v);

        public static DetectorInfo getDetectorInfo(NovelInstance inst)
        {
            var tomo = inst.nmTomoAcquisitionModule;
            var starts = inst.nmDetectorModule.StartAngles;
            double dArc = Math.Abs(tomo.AngularStep) * tomo.NumberOfFramesInRotation * Math.Max(1, starts.Count);
            return new DetectorInfo
            {
                dStartAngle = starts.Count > 0 ? starts[0] : 0,
                TotalScanArc = Math.Min(360.0, dArc)
            };
        }

        public static IsotopeInfo4Recon getNuclideInfo(NovelInstance inst)
        {
            IsotopeInfo4Recon info = new IsotopeInfo4Recon();
            var isotope = inst.nmIsotopeModule;
            for (int i = 0; i < isotope.EnergyWindows.Count; i++)
            {
                var w = new EnergyWindowInfo
                {
                    EnergyWindowIdx = i + 1,
                    LowerLimit = isotope.EnergyWindows[i].LowerLimit,
                    UpperLimit = isotope.EnergyWindows[i].UpperLimit
                };
                info.EnergyWindows.Add(w);
                if (isotope.PhotopeakEnergies.Any(e => w.LowerLimit <= e && e <= w.UpperLimit))
                {
                    info.EnergyWindowPeaks.Add(w);
                }
            }
            return info;
        }

        public static bool isCardiac(NovelInstance inst)
        {
            var series = inst.ParentImageContainer as NovelSeries;
            return "HEART" == series?.generalSeriesModule.BodyPartExamined?.Trim().ToUpperInvariant();
        }

        public static double[] getRegistMatrix(NovelInstance inst)
        {
            return (double[])inst.RegistrationMatrix.Clone();
        }

        // the detector (1-based) and the index of its frame whose view angle is nearest to dAngle (degrees)
        public static Tuple<int, int> getSpotIndexByAngle(NovelInstance inst, double dAngle)
        {
            var tomo = inst.nmTomoAcquisitionModule;
            var starts = inst.nmDetectorModule.StartAngles;
            int nBestDetector = 1, nBestFrame = 0;
            double dBest = double.MaxValue;
            for (int d = 0; d < Math.Max(1, starts.Count); d++)
            {
                double dStart = starts.Count > 0 ? starts[d] : 0;
                for (int k = 0; k < tomo.NumberOfFramesInRotation; k++)
                {
                    double dDiff = Math.Abs(((dStart + k * tomo.AngularStep - dAngle) % 360 + 540) % 360 - 180);
                    if (dDiff < dBest)
                    {
                        dBest = dDiff;
                        nBestDetector = d + 1;
                        nBestFrame = k;
                    }
                }
            }
            return new Tuple<int, int>(nBestDetector, nBestFrame);
        }
    }

    public class LoggingHelper
    {
        private readonly string m_strPath;
        private readonly object m_lock = new object();

        // bAppend: keep what the file holds already
        public LoggingHelper(string strPath, bool bAppend)
        {
            m_strPath = Path.GetFullPath(strPath);
            string strDir = Path.GetDirectoryName(m_strPath);
            Directory.CreateDirectory(strDir);
            if (!bAppend)
            {
                File.WriteAllText(m_strPath, "");
            }
        }

        public void info(object message) => write("INFO", message?.ToString());

        public void error(string message) => write("ERROR", message);

        private void write(string strLevel, string message)
        {
            lock (m_lock)
            {
                File.AppendAllText(m_strPath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}\n", DateTime.Now, strLevel, message));
            }
        }
    }
}

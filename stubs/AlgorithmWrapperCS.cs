// Stand-in for AlgorithmWrapperCS, the C# wrapper of the native parallel-hole algorithm library: the contract
// types the engine implements, and small but real algorithms written in C# (filtering, FBP, energy-window scatter
// correction, the CT attenuation map, OSEM and cardiac reorientation). Conventions: ../shared/stand-ins.md and README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlgorithmWrapperCS
{
    public enum WorkingStatus
    {
        INITIAL,
        WORKING,
        PAUSING,
        PAUSED,
        CONTINUING,
        STOPPING,
        STOPPED,
        FAILED,
        FINISHED
    }

    public class ReconStatus
    {
        public string ReconID { get; set; }
        public string AlgorithmName { get; set; }
        public string AlgStatusType { get; set; }
        public string StatusPayload { get; set; }
        public string StatusType { get; set; }
    }

    public delegate void MessageCallback(ReconStatus status);

    public interface IWorkingStatus
    {
        void Pause();
        void Continue();
        void Stop();
        WorkingStatus getWorkingStatus();
        void onMessage(string sender, string strMsgType, string strMsgPayload);
        void registMessageCallback(MessageCallback cb);
    }

    // return codes of doCardiacReorientation
    public enum procStatus
    {
        PROC_ERR_SUCCESS = 0,
        PROC_ERR_OPEN_INPUT_PARAM_FILE,
        PROC_ERR_OPEN_INPUT_RAW_DATA_FILE,
        PROC_ERR_OPEN_OUTPUT_PARAM_FILE,
        PROC_ERR_OPEN_OUTPUT_ROTATED_RAW_DATA_FILE,
    }

    public static class AlgorithmWrapper
    {
        public const int FIXED_PATH_SIZE2 = 1024;

        const int ERR_FAILED = -1;
        const int ERR_STOPPED = -2;

        enum Control { NONE, PAUSE, CONTINUE, STOP }

        static string m_strLastError = "";
        static readonly List<IWorkingStatus> m_listListeners = new List<IWorkingStatus>();
        static readonly Dictionary<string, Control> m_dictControls = new Dictionary<string, Control>();

        #region library
        // the library can work when its templates folder and coefficient table are there
        public static bool initPH()
        {
            string strDir = NovelPathHelper.AlgorithmHelper.AlgorithmReconTemplatesPath;
            if (!Directory.Exists(strDir))
            {
                m_strLastError = "templates folder not found: " + strDir;
                return false;
            }
            if (!File.Exists(Path.Combine(strDir, "MuMap.par")))
            {
                m_strLastError = "attenuation coefficient table not found: " + Path.Combine(strDir, "MuMap.par");
                return false;
            }
            return true;
        }

        public static void getLastError(byte[] msg, ref int outSize)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(m_strLastError);
            int n = Math.Min(Math.Min(outSize, msg.Length), bytes.Length);
            Array.Copy(bytes, msg, n);
            outSize = n;
        }

        public static void releasePH()
        {
        }

        public static void AddParallelHoleListener(IWorkingStatus listener)
        {
            lock (m_listListeners)
            {
                if (!m_listListeners.Contains(listener))
                {
                    m_listListeners.Add(listener);
                }
            }
        }

        public static void RemoveParallelHoleListener(IWorkingStatus listener)
        {
            lock (m_listListeners)
            {
                m_listListeners.Remove(listener);
            }
        }
        #endregion

        #region control
        public static void pause(string strAlgName, string strReconID) => setControl(strAlgName, strReconID, Control.PAUSE);

        public static void beContinue(string strAlgName, string strReconID) => setControl(strAlgName, strReconID, Control.CONTINUE);

        public static void stop(string strAlgName, string strReconID) => setControl(strAlgName, strReconID, Control.STOP);

        static void setControl(string strAlgName, string strReconID, Control eControl)
        {
            lock (m_dictControls)
            {
                m_dictControls[strAlgName + "\n" + strReconID] = eControl;
                Monitor.PulseAll(m_dictControls);
            }
        }

        static void send(string strSender, string strType, string strPayload)
        {
            IWorkingStatus[] listeners;
            lock (m_listListeners)
            {
                listeners = m_listListeners.ToArray();
            }
            foreach (var l in listeners)
            {
                l.onMessage(strSender, strType, strPayload);
            }
        }

        // one run of an algorithm: its name, its recon ID, and the checks it makes between slices or subsets
        class AlgRun
        {
            public string Name;
            public string ReconID;
            string Key => Name + "\n" + ReconID;

            public void Progress(int nDone, int nTotal)
            {
                send(Name, "Alg_Progress", (100 * nDone / Math.Max(1, nTotal)).ToString());
            }

            // holds while paused; throws OperationCanceledException once stopped
            public void Check()
            {
                bool bPaused = false;
                lock (m_dictControls)
                {
                    while (true)
                    {
                        m_dictControls.TryGetValue(Key, out Control eControl);
                        if (eControl == Control.STOP)
                        {
                            break;
                        }
                        if (eControl == Control.PAUSE)
                        {
                            if (!bPaused)
                            {
                                bPaused = true;
                                Monitor.Exit(m_dictControls);
                                try { send(Name, "Alg_Pause", "paused"); }
                                finally { Monitor.Enter(m_dictControls); }
                                continue;
                            }
                            Monitor.Wait(m_dictControls);
                            continue;
                        }
                        if (eControl == Control.CONTINUE)
                        {
                            m_dictControls[Key] = Control.NONE;
                            if (bPaused)
                            {
                                Monitor.Exit(m_dictControls);
                                try { send(Name, "Alg_Continue", "continued"); }
                                finally { Monitor.Enter(m_dictControls); }
                            }
                        }
                        return;
                    }
                }
                send(Name, "Alg_Stop", "stopped");
                throw new OperationCanceledException();
            }
        }

        // runs an algorithm: Alg_Start, then Alg_Complete, Alg_Error or (from Check) Alg_Stop
        static int run(string strName, string strReconID, Func<AlgRun, int> body)
        {
            AlgRun r = new AlgRun { Name = strName, ReconID = strReconID };
            lock (m_dictControls)
            {
                m_dictControls.Remove(strName + "\n" + strReconID);
            }
            send(strName, "Alg_Start", strName + " starts");
            try
            {
                int nRet = body(r);
                if (nRet == 0)
                {
                    send(strName, "Alg_Complete", strName + " completed");
                }
                else
                {
                    send(strName, "Alg_Error", strName + " failed with code " + nRet);
                }
                return nRet;
            }
            catch (OperationCanceledException)
            {
                return ERR_STOPPED;
            }
            catch (Exception ex)
            {
                m_strLastError = ex.Message;
                send(strName, "Alg_Error", ex.Message);
                return ERR_FAILED;
            }
            finally
            {
                lock (m_dictControls)
                {
                    m_dictControls.Remove(strName + "\n" + strReconID);
                }
            }
        }
        #endregion

        #region files
        // the `Key:= value;` (or `Key=value;`, or `Key:=value`) lines of a parameter file
        static Dictionary<string, string> readParams(string strPath)
        {
            var dict = new Dictionary<string, string>();
            foreach (string strRaw in File.ReadAllLines(strPath))
            {
                string strLine = strRaw.Trim();
                int nEq = strLine.IndexOf('=');
                if (strLine.StartsWith("#") || nEq <= 0)
                {
                    continue;
                }
                string strKey = strLine.Substring(0, nEq).Trim().TrimEnd(':').Trim();
                dict[strKey] = strLine.Substring(nEq + 1).Trim().TrimEnd(';').Trim();
            }
            return dict;
        }

        static string str(Dictionary<string, string> p, string strKey)
        {
            if (!p.TryGetValue(strKey, out string strValue))
            {
                throw new InvalidDataException("parameter file has no " + strKey);
            }
            return strValue;
        }

        static int integer(Dictionary<string, string> p, string strKey) => int.Parse(str(p, strKey), CultureInfo.CurrentCulture);

        // numbers are read and written with a decimal point, as the native library does in the C locale
        static double real(Dictionary<string, string> p, string strKey) => double.Parse(str(p, strKey), CultureInfo.InvariantCulture);

        // nCount samples at nOffset; codes 0 = UInt16, 1 = float, 2 = Int16 (bOSEMCodes: 0 = byte, 1 = UInt16, 2 = Int16, 4 = float)
        static float[] readSamples(string strPath, long nOffset, int nCount, int nType, bool bOSEMCodes = false)
        {
            int nCode = bOSEMCodes ? nType switch { 0 => 3, 1 => 0, 2 => 2, 4 => 1, _ => -1 } : nType;
            int nSize = nCode switch { 0 => 2, 1 => 4, 2 => 2, 3 => 1, _ => throw new InvalidDataException("unsupported data type " + nType) };
            byte[] bytes = new byte[(long)nCount * nSize];
            using (FileStream fs = File.OpenRead(strPath))
            {
                if (fs.Length < nOffset + bytes.Length)
                {
                    throw new InvalidDataException(strPath + " is too short");
                }
                fs.Position = nOffset;
                fs.ReadExactly(bytes);
            }
            float[] values = new float[nCount];
            for (int i = 0; i < nCount; i++)
            {
                values[i] = nCode switch
                {
                    0 => BitConverter.ToUInt16(bytes, 2 * i),
                    1 => BitConverter.ToSingle(bytes, 4 * i),
                    2 => BitConverter.ToInt16(bytes, 2 * i),
                    _ => bytes[i],
                };
            }
            return values;
        }

        static void writeBytes(string strPath, long nOffset, byte[] bytes)
        {
            using (FileStream fs = new FileStream(strPath, FileMode.Create))
            {
                fs.Position = nOffset;
                fs.Write(bytes);
            }
        }

        static void writeFloats(string strPath, long nOffset, float[] values)
        {
            byte[] bytes = new byte[values.Length * sizeof(float)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            writeBytes(strPath, nOffset, bytes);
        }
        #endregion

        #region numerics
        // in-place radix-2 complex FFT; the inverse is scaled by 1/n
        static void fft(double[] re, double[] im, bool bInverse)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double dAngle = (bInverse ? 2 : -2) * Math.PI / len;
                double wr = Math.Cos(dAngle), wi = Math.Sin(dAngle);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = a + len / 2;
                        double xr = re[b] * cr - im[b] * ci, xi = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - xr;
                        im[b] = im[a] - xi;
                        re[a] += xr;
                        im[a] += xi;
                        double t = cr * wr - ci * wi;
                        ci = cr * wi + ci * wr;
                        cr = t;
                    }
                }
            }
            if (bInverse)
            {
                for (int i = 0; i < n; i++)
                {
                    re[i] /= n;
                    im[i] /= n;
                }
            }
        }

        static int pow2Above(int n)
        {
            int p = 1;
            while (p < n)
            {
                p <<= 1;
            }
            return p;
        }

        // filters the nx x ny x nz block at nStart by window(f), f the radial frequency as a fraction of Nyquist;
        // each axis longer than one is zero-padded to twice its length
        static void filterBlock(float[] data, int nStart, int nx, int ny, int nz, Func<double, double> window)
        {
            int[] n = { nx, ny, nz };
            int[] p = n.Select(v => v > 1 ? pow2Above(2 * v) : 1).ToArray();
            double[] re = new double[p[0] * p[1] * p[2]], im = new double[re.Length];
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        re[(z * p[1] + y) * p[0] + x] = data[nStart + (z * ny + y) * nx + x];
            fft3(re, im, p, false);
            for (int z = 0; z < p[2]; z++)
                for (int y = 0; y < p[1]; y++)
                    for (int x = 0; x < p[0]; x++)
                    {
                        double fx = freq(x, p[0]), fy = freq(y, p[1]), fz = freq(z, p[2]);
                        double w = window(2 * Math.Sqrt(fx * fx + fy * fy + fz * fz));
                        int i = (z * p[1] + y) * p[0] + x;
                        re[i] *= w;
                        im[i] *= w;
                    }
            fft3(re, im, p, true);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        data[nStart + (z * ny + y) * nx + x] = (float)re[(z * p[1] + y) * p[0] + x];
        }

        // frequency of index k of an n-point transform, in cycles per sample
        static double freq(int k, int n) => n == 1 ? 0 : (k <= n / 2 ? k : k - n) / (double)n;

        static void fft3(double[] re, double[] im, int[] p, bool bInverse)
        {
            int[] stride = { 1, p[0], p[0] * p[1] };
            for (int axis = 0; axis < 3; axis++)
            {
                int len = p[axis];
                if (len == 1)
                {
                    continue;
                }
                double[] lr = new double[len], li = new double[len];
                for (int start = 0; start < re.Length; start++)
                {
                    if ((start / stride[axis]) % len != 0)
                    {
                        continue;
                    }
                    for (int k = 0; k < len; k++)
                    {
                        lr[k] = re[start + k * stride[axis]];
                        li[k] = im[start + k * stride[axis]];
                    }
                    fft(lr, li, bInverse);
                    for (int k = 0; k < len; k++)
                    {
                        re[start + k * stride[axis]] = lr[k];
                        im[start + k * stride[axis]] = li[k];
                    }
                }
            }
        }

        // the frequency window of an NMFilterType number: 1 none, 2 Hanning, 3 Butterworth, 4 Hamming, 5 Metz, 6 Wiener
        static Func<double, double> frequencyWindow(int nFilterType, double fc, int nOrder)
        {
            if (nFilterType != 1 && (fc <= 0 || nOrder < 0))
            {
                throw new InvalidDataException("invalid cut-off or order");
            }
            Func<double, double> mtf = f => Math.Exp(-Math.Log(2) * (f / fc) * (f / fc));
            double k = 1.0 / Math.Max(1, nOrder * nOrder);
            return nFilterType switch
            {
                1 => f => 1,
                2 => f => f < fc ? 0.5 + 0.5 * Math.Cos(Math.PI * f / fc) : 0,
                3 => f => 1 / (1 + Math.Pow(f / fc, 2 * nOrder)),
                4 => f => f < fc ? 0.54 + 0.46 * Math.Cos(Math.PI * f / fc) : 0,
                5 => f => (1 - Math.Pow(1 - mtf(f) * mtf(f), Math.Max(1, nOrder))) / mtf(f),
                6 => f => mtf(f) * (1 + k) / (mtf(f) * mtf(f) + k),
                _ => throw new InvalidDataException("unsupported frequency filter " + nFilterType),
            };
        }

        // separable Gaussian smoothing of an nx x ny x nz volume; sigmas and kernel sizes per axis, in samples
        static float[] gaussianSmooth(float[] data, int[] n, double[] sigma, int[] kernel)
        {
            float[] cur = data;
            int[] stride = { 1, n[0], n[0] * n[1] };
            for (int axis = 0; axis < 3; axis++)
            {
                int half = (kernel[axis] - 1) / 2;
                if (half <= 0 || sigma[axis] <= 0)
                {
                    continue;
                }
                double[] w = Enumerable.Range(-half, 2 * half + 1).Select(k => Math.Exp(-k * k / (2 * sigma[axis] * sigma[axis]))).ToArray();
                float[] next = new float[cur.Length];
                for (int i = 0; i < cur.Length; i++)
                {
                    int pos = (i / stride[axis]) % n[axis];
                    double dSum = 0, dWeight = 0;
                    for (int k = -half; k <= half; k++)
                    {
                        if (pos + k >= 0 && pos + k < n[axis])
                        {
                            dSum += w[k + half] * cur[i + k * stride[axis]];
                            dWeight += w[k + half];
                        }
                    }
                    next[i] = (float)(dSum / dWeight);
                }
                cur = next;
            }
            return cur;
        }

        static double[] viewAngles(int nViews, double dStart, double dRange)
        {
            return Enumerable.Range(0, nViews).Select(v => (dStart + v * dRange / nViews) * Math.PI / 180).ToArray();
        }

        // parallel-hole geometry on an n x n slice: pixel (x, y) falls on bin t = (x - c) cos + (y - c) sin + c, c = (n - 1) / 2
        static void binOf(int x, int y, int n, double cos, double sin, out int b0, out double w)
        {
            double c = (n - 1) / 2.0;
            double t = (x - c) * cos + (y - c) * sin + c;
            b0 = (int)Math.Floor(t);
            w = t - b0;
        }
        #endregion

        #region algorithms
        public static int doFilter(string strParamFile, string strReconID)
        {
            return run("doFilter", strReconID, r =>
            {
                var p = readParams(strParamFile);
                int nx = integer(p, "XDimSize"), ny = integer(p, "YDimSize"), nz = integer(p, "ZDimSize");
                int nType = integer(p, "Type");
                float[] data = readSamples(str(p, "OrigFileName"), integer(p, "OrigDataOffSet"), nx * ny * nz, integer(p, "OrigDataType"));
                if (nType == 1)
                {
                    var window = frequencyWindow(integer(p, "FilterTypeF"), real(p, "CutOff"), integer(p, "Order"));
                    for (int z = 0; z < nz; z++)
                    {
                        r.Check();
                        filterBlock(data, z * nx * ny, nx, ny, 1, window);
                        r.Progress(z + 1, nz);
                    }
                }
                else if (nType == 3)
                {
                    r.Check();
                    double dFWHM = real(p, "FWHM");
                    double[] pixel = { real(p, "PixelSize_x"), real(p, "PixelSize_y"), real(p, "SliceThickness") };
                    double[] sigma = pixel.Select(s => dFWHM / (2 * Math.Sqrt(2 * Math.Log(2))) / s).ToArray();
                    data = gaussianSmooth(data, new[] { nx, ny, nz }, sigma, new[] { integer(p, "XSize"), integer(p, "YSize"), integer(p, "ZSize") });
                    r.Progress(1, 1);
                }
                else if (nType == 5)
                {
                    r.Check();
                    filterBlock(data, 0, nx, ny, nz, frequencyWindow(3, real(p, "CutOff"), integer(p, "Order")));
                    r.Progress(1, 1);
                }
                else
                {
                    throw new InvalidDataException("unsupported filter Type " + nType);
                }
                writeFloats(str(p, "OutputFileName"), integer(p, "FilterDataOffSet"), data);
                return 0;
            });
        }

        public static int doFPBRecon(string strParamFile, string strReconID)
        {
            return run("doFPBRecon", strReconID, r =>
            {
                var p = readParams(strParamFile);
                int nx = integer(p, "PrjXDimSize"), nz = integer(p, "PrjZDimSize");
                int nViews = integer(p, "NumOfPrjViews"), nGates = Math.Max(1, integer(p, "NumofGates"));
                float[] prj = readSamples(str(p, "ProjectionFileName"), long.Parse(str(p, "PrjDataOffSet")),
                    nGates * nViews * nz * nx, integer(p, "PrjDataType"));
                double[] angles = viewAngles(nViews, real(p, "StartAngleOfSimpleOrbit"), real(p, "AngleRangeOfSimpleOrbit"));

                // Ram-Lak ramp kernel in space
                double[] h = new double[2 * nx - 1];
                for (int k = -(nx - 1); k < nx; k++)
                {
                    h[k + nx - 1] = k == 0 ? 0.25 : (k % 2 == 0 ? 0 : -1 / (Math.PI * Math.PI * k * k));
                }

                float[] img = new float[nGates * nz * nx * nx];
                double[] q = new double[nx];
                for (int g = 0; g < nGates; g++)
                {
                    for (int z = 0; z < nz; z++)
                    {
                        r.Check();
                        int nSlice = (g * nz + z) * nx * nx;
                        for (int v = 0; v < nViews; v++)
                        {
                            int nRow = ((g * nViews + v) * nz + z) * nx;
                            for (int t = 0; t < nx; t++)
                            {
                                double s = 0;
                                for (int u = 0; u < nx; u++)
                                {
                                    s += prj[nRow + u] * h[t - u + nx - 1];
                                }
                                q[t] = s;
                            }
                            double cos = Math.Cos(angles[v]), sin = Math.Sin(angles[v]);
                            for (int y = 0; y < nx; y++)
                            {
                                for (int x = 0; x < nx; x++)
                                {
                                    binOf(x, y, nx, cos, sin, out int b0, out double w);
                                    double val = (b0 >= 0 && b0 < nx ? (1 - w) * q[b0] : 0) + (b0 + 1 >= 0 && b0 + 1 < nx ? w * q[b0 + 1] : 0);
                                    img[nSlice + y * nx + x] += (float)(val * Math.PI / nViews);
                                }
                            }
                        }
                        r.Progress(g * nz + z + 1, nGates * nz);
                    }
                }
                writeFloats(str(p, "OutputImageFileName"), long.Parse(str(p, "OutputDataOffSet")), img);
                return 0;
            });
        }

        // energy-window scatter estimate in the peak window: the side windows' counts per keV times the peak width,
        // halved when both sides are there (triple-energy-window rule)
        public static int doScattCorrection(string strParamFile, string strReconID)
        {
            return run("doScattCorrection", strReconID, r =>
            {
                var p = readParams(strParamFile);
                int nx = integer(p, "PrjXDimSize"), nz = integer(p, "PrjZDimSize"), nFrames = integer(p, "Number_of_Frame");
                double wLow = real(p, "LowEnergySize"), wHigh = real(p, "HighEnergySize"), wPeak = real(p, "PeakEnergySize");
                int nLow = wLow > 0 ? 1 : -1, nHigh = wHigh > 0 ? (wLow > 0 ? 2 : 1) : -1;
                int nWindows = integer(p, "Number_of_EnergySize");
                if (nWindows < 1 + Math.Max(nLow, Math.Max(0, nHigh)))
                {
                    throw new InvalidDataException("fewer energy windows than the widths name");
                }
                int nFrameSize = nx * nz;
                float[] data = readSamples(str(p, "ProjectionFileName"), integer(p, "Proj_Data_Header_OffSet"),
                    nWindows * nFrames * nFrameSize, integer(p, "Proj_Data_Type"));
                double dScale = (nLow > 0 && nHigh > 0) ? 0.5 : 1.0;
                float[] est = new float[nFrames * nFrameSize];
                for (int f = 0; f < nFrames; f++)
                {
                    r.Check();
                    for (int i = f * nFrameSize; i < (f + 1) * nFrameSize; i++)
                    {
                        double dLow = nLow > 0 ? data[nLow * nFrames * nFrameSize + i] / wLow : 0;
                        double dHigh = nHigh > 0 ? data[nHigh * nFrames * nFrameSize + i] / wHigh : 0;
                        est[i] = (float)((dLow + dHigh) * wPeak * dScale);
                    }
                    r.Progress(f + 1, nFrames);
                }
                int nFilterType = integer(p, "FilterType");
                if (nFilterType == 2)
                {
                    double dSigma = real(p, "FWHM") / (2 * Math.Sqrt(2 * Math.Log(2)));
                    double[] sigma = { dSigma / real(p, "Prj_Bin_XSize"), dSigma / real(p, "Prj_Slice_Thickness"), 0 };
                    est = gaussianSmooth(est, new[] { nx, nz, nFrames }, sigma, sigma.Select(s => 2 * (int)Math.Ceiling(3 * s) + 1).ToArray());
                }
                else if (nFilterType == 3)
                {
                    var window = frequencyWindow(3, real(p, "CutOff"), integer(p, "Order"));
                    for (int f = 0; f < nFrames; f++)
                    {
                        filterBlock(est, f * nFrameSize, nx, nz, 1, window);
                    }
                }
                else if (nFilterType != 1)
                {
                    throw new InvalidDataException("unsupported scatter filter " + nFilterType);
                }
                int nOutputType = integer(p, "OutputFileType");
                if (nOutputType == 2)
                {
                    for (int i = 0; i < est.Length; i++)
                    {
                        est[i] = Math.Max(0, data[i] - est[i]);
                    }
                }
                else if (nOutputType != 1)
                {
                    throw new InvalidDataException("unsupported OutputFileType " + nOutputType);
                }
                writeFloats(str(p, "ScatteredFileName"), integer(p, "Output_Data_Header_OffSet"), est);
                return 0;
            });
        }

        // the attenuation map (1/mm) on the SPECT grid, from the CT (HU) and the coefficient table
        public static int doAttenCorrection(string strParamFile, string strReconID)
        {
            return run("doAttenCorrection", strReconID, r =>
            {
                var p = readParams(strParamFile);
                int[] nCT = { integer(p, "CTXDimSize"), integer(p, "CTYDimSize"), integer(p, "CTZDimSize") };
                double[] ctPixel = { real(p, "CTPixelSizeX"), real(p, "CTPixelSizeY"), real(p, "CTPixelSizeZ") };
                double[] ctPos = { real(p, "CTPositionX"), real(p, "CTPositionY"), real(p, "CTPositionZ") };
                int[] nSP = { integer(p, "SPECTXDimSize"), integer(p, "SPECTYDimSize"), integer(p, "SPECTZDimSize") };
                double[] spPixel = { real(p, "SPECTPixelSizeX"), real(p, "SPECTPixelSizeY"), real(p, "SPECTSliceThickness") };
                double[] spPos = { real(p, "SPECTPositionX") + real(p, "SPECTCenterOffsetX"),
                    real(p, "SPECTPositionY") + real(p, "SPECTCenterOffsetY"), real(p, "SPECTPositionZ") + real(p, "SPECTCenterOffsetZ") };
                float[] ct = readSamples(str(p, "CTDataFileName"), integer(p, "CTDataOffSet"), nCT[0] * nCT[1] * nCT[2], integer(p, "CTDataType"));
                float[] m = readSamples(str(p, "RegistMatrixName"), 0, 16, 1);
                muOfEnergy(str(p, "AttenuationCoefName"), real(p, "SPECTEnergy"), out double dMuWater, out double dMuBone, out double dBoneHU);

                float[] mu = new float[nSP[0] * nSP[1] * nSP[2]];
                double[] ps = new double[3], idx = new double[3];
                for (int k = 0; k < nSP[2]; k++)
                {
                    r.Check();
                    for (int j = 0; j < nSP[1]; j++)
                        for (int i = 0; i < nSP[0]; i++)
                        {
                            ps[0] = spPos[0] + i * spPixel[0];
                            ps[1] = spPos[1] + j * spPixel[1];
                            ps[2] = spPos[2] + k * spPixel[2];
                            for (int a = 0; a < 3; a++)
                            {
                                double pc = m[4 * a] * ps[0] + m[4 * a + 1] * ps[1] + m[4 * a + 2] * ps[2] + m[4 * a + 3];
                                idx[a] = (pc - ctPos[a]) / ctPixel[a];
                            }
                            double dHU = trilinear(ct, 0, nCT, idx, -1000);
                            double dMu = dHU <= 0 ? dMuWater * Math.Max(0, 1 + dHU / 1000) : dMuWater + dHU / dBoneHU * (dMuBone - dMuWater);
                            mu[(k * nSP[1] + j) * nSP[0] + i] = (float)dMu;
                        }
                    r.Progress(k + 1, nSP[2]);
                }
                writeFloats(str(p, "OutputDataName"), integer(p, "OutputDataOffSet"), mu);
                return 0;
            });
        }

        // water's and bone's coefficients at dEnergy (keV), linear in energy between the table's rows
        static void muOfEnergy(string strTable, double dEnergy, out double dMuWater, out double dMuBone, out double dBoneHU)
        {
            var rows = new List<double[]>();
            dBoneHU = 1000;
            foreach (string strLine in File.ReadAllLines(strTable))
            {
                string[] parts = strLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (strLine.StartsWith("BoneHU:="))
                {
                    dBoneHU = double.Parse(strLine.Substring(8).Trim().TrimEnd(';'), CultureInfo.InvariantCulture);
                }
                else if (parts.Length == 3 && !strLine.StartsWith("#"))
                {
                    rows.Add(parts.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                }
            }
            rows.Sort((a, b) => a[0].CompareTo(b[0]));
            int n = 1;
            while (n < rows.Count - 1 && rows[n][0] < dEnergy)
            {
                n++;
            }
            double w = Math.Clamp((dEnergy - rows[n - 1][0]) / (rows[n][0] - rows[n - 1][0]), 0, 1);
            dMuWater = rows[n - 1][1] + w * (rows[n][1] - rows[n - 1][1]);
            dMuBone = rows[n - 1][2] + w * (rows[n][2] - rows[n - 1][2]);
        }

        // the volume (x fastest) at nStart, at fractional indices; dOutside beyond its edges
        static double trilinear(float[] vol, int nStart, int[] n, double[] idx, double dOutside)
        {
            int[] i0 = new int[3];
            double[] w = new double[3];
            for (int a = 0; a < 3; a++)
            {
                double v = n[a] == 1 ? 0 : idx[a];
                if (v < -0.5 || v > n[a] - 0.5)
                {
                    return dOutside;
                }
                v = Math.Clamp(v, 0, n[a] - 1);
                i0[a] = Math.Min((int)Math.Floor(v), Math.Max(0, n[a] - 2));
                w[a] = n[a] == 1 ? 0 : v - i0[a];
            }
            double s = 0;
            for (int c = 0; c < 8; c++)
            {
                int[] d = { c & 1, (c >> 1) & 1, (c >> 2) & 1 };
                double wt = 1;
                int[] at = new int[3];
                for (int a = 0; a < 3; a++)
                {
                    wt *= d[a] == 1 ? w[a] : 1 - w[a];
                    at[a] = Math.Min(i0[a] + d[a], n[a] - 1);
                }
                s += wt * vol[nStart + (at[2] * n[1] + at[1]) * n[0] + at[0]];
            }
            return s;
        }

        // ordered-subsets expectation maximisation, slice by slice (parallel hole), attenuating each ray by the map
        // and adding the scatter estimate to the forward projection where they are named
        public static int doOSEMRecon(string strParamFile, string strReconID)
        {
            return run("doOSEMRecon", strReconID, r =>
            {
                var p = readParams(strParamFile);
                int nx = integer(p, "PrjXDimSize"), nz = integer(p, "PrjZDimSize");
                int nViews = integer(p, "NumOfPrjViews"), nGates = Math.Max(1, integer(p, "NumofGates"));
                int nPrj = nGates * nViews * nz * nx;
                float[] prj = readSamples(str(p, "ProjectionFileName"), integer(p, "PrjDataOffSet"), nPrj, integer(p, "PrjDataType"), true);
                string strAtn = str(p, "AtnMap_File_Name"), strScatter = str(p, "Scatter_Prj_Est_File");
                float[] mu = File.Exists(strAtn) ? readSamples(strAtn, integer(p, "AtnMap_Data_Header_OffSet"), nz * nx * nx, 1) : null;
                float[] est = strScatter.Length > 0 ? readSamples(strScatter, 0, nPrj, 1) : null;
                double[] angles = viewAngles(nViews, real(p, "StartAngleOfSimpleOrbit"), real(p, "AngleRangeOfSimpleOrbit"));
                double dPixel = real(p, "Image_Pixel_Width");
                int nIterations = integer(p, "Iterations");
                int nViewsPerSubset = Math.Max(1, integer(p, "Number_of_Views_Per_Subset"));
                int nSubsets = (nViews + nViewsPerSubset - 1) / nViewsPerSubset;

                int nSlice = nx * nx;
                float[] img = new float[nGates * nz * nSlice];
                double[] att = new double[nViews * nSlice];
                // the bin each pixel falls on in each view, the same for every slice, gate and iteration
                int[] bins = new int[nViews * nSlice];
                double[] weights = new double[nViews * nSlice];
                for (int v = 0; v < nViews; v++)
                    for (int i = 0; i < nSlice; i++)
                        binOf(i % nx, i / nx, nx, Math.Cos(angles[v]), Math.Sin(angles[v]), out bins[v * nSlice + i], out weights[v * nSlice + i]);
                for (int z = 0; z < nz; z++)
                {
                    for (int v = 0; v < nViews; v++)
                        for (int i = 0; i < nSlice; i++)
                            att[v * nSlice + i] = mu == null ? 1 : Math.Exp(-rayIntegral(mu, z * nSlice, nx, i % nx, i / nx, angles[v]) * dPixel);
                    for (int g = 0; g < nGates; g++)
                    {
                        r.Check();
                        double[] f = Enumerable.Repeat(1.0, nSlice).ToArray(), num = new double[nSlice], den = new double[nSlice];
                        double[] fp = new double[nx];
                        for (int it = 0; it < nIterations; it++)
                            for (int s = 0; s < nSubsets; s++)
                            {
                                Array.Clear(num);
                                Array.Clear(den);
                                for (int v = s; v < nViews; v += nSubsets)
                                {
                                    int nRow = ((g * nViews + v) * nz + z) * nx;
                                    for (int t = 0; t < nx; t++)
                                        fp[t] = est == null ? 0 : est[nRow + t];
                                    for (int i = 0; i < nSlice; i++)
                                    {
                                        int b0 = bins[v * nSlice + i];
                                        double w = weights[v * nSlice + i];
                                        double a = f[i] * att[v * nSlice + i];
                                        if (b0 >= 0 && b0 < nx) fp[b0] += (1 - w) * a;
                                        if (b0 + 1 >= 0 && b0 + 1 < nx) fp[b0 + 1] += w * a;
                                    }
                                    for (int i = 0; i < nSlice; i++)
                                    {
                                        int b0 = bins[v * nSlice + i];
                                        double w = weights[v * nSlice + i];
                                        double a = att[v * nSlice + i];
                                        if (b0 >= 0 && b0 < nx)
                                        {
                                            den[i] += (1 - w) * a;
                                            num[i] += fp[b0] > 0 ? (1 - w) * a * prj[nRow + b0] / fp[b0] : 0;
                                        }
                                        if (b0 + 1 >= 0 && b0 + 1 < nx)
                                        {
                                            den[i] += w * a;
                                            num[i] += fp[b0 + 1] > 0 ? w * a * prj[nRow + b0 + 1] / fp[b0 + 1] : 0;
                                        }
                                    }
                                }
                                for (int i = 0; i < nSlice; i++)
                                    f[i] = den[i] > 0 ? f[i] * num[i] / den[i] : 0;
                            }
                        for (int i = 0; i < nSlice; i++)
                            img[(g * nz + z) * nSlice + i] = (float)f[i];
                        r.Progress(z * nGates + g + 1, nz * nGates);
                    }
                }
                writeFloats(str(p, "OutputImageFileName"), integer(p, "Output_Image_Header_OffSet"), img);
                return 0;
            });
        }

        // the sum, in pixels, of the map along the ray from pixel (x, y) of a slice toward the detector at dAngle
        static double rayIntegral(float[] mu, int nStart, int nx, int x, int y, double dAngle)
        {
            double dx = -Math.Sin(dAngle), dy = Math.Cos(dAngle), s = 0;
            int[] n = { nx, nx, 1 };
            double[] idx = new double[3];
            for (double l = 0.5; ; l += 1)
            {
                idx[0] = x + l * dx;
                idx[1] = y + l * dy;
                if (idx[0] < -0.5 || idx[0] > nx - 0.5 || idx[1] < -0.5 || idx[1] > nx - 0.5)
                {
                    return s;
                }
                s += trilinear(mu, nStart, n, idx, 0);
            }
        }

        // finds the left ventricle as the bright blob: its intensity-weighted centre and its long axis (the principal
        // axis of the voxels above half the maximum); writes the rotation that turns the long axis onto z, the axis's
        // angles and the centre, and the volume rotated about the centre
        public static int doCardiacReorientation(string strParamFile, string strReconID)
        {
            return run("doCardiacReorientation", strReconID, r =>
            {
                Dictionary<string, string> p;
                try
                {
                    p = readParams(strParamFile);
                }
                catch (IOException)
                {
                    return (int)procStatus.PROC_ERR_OPEN_INPUT_PARAM_FILE;
                }
                int[] n = { integer(p, "Width"), integer(p, "Height"), integer(p, "NumberOfSlices") };
                double[] spacing = { real(p, "PixelSpaceingAlongX"), real(p, "PixelSpaceingAlongY"), real(p, "PixelSpaceingAlongZ") };
                int nCount = n[0] * n[1] * n[2];
                double[] vol = new double[nCount];
                try
                {
                    using (FileStream fs = File.OpenRead(str(p, "InputRawDataPathFileName")))
                    {
                        byte[] bytes = new byte[nCount * sizeof(double)];
                        fs.Position = long.Parse(str(p, "InputOffset"));
                        fs.ReadExactly(bytes);
                        Buffer.BlockCopy(bytes, 0, vol, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                    return (int)procStatus.PROC_ERR_OPEN_INPUT_RAW_DATA_FILE;
                }

                // centre (pixels) and covariance (mm) of the voxels above half the maximum, weighted by intensity
                double dHalf = vol.Max() / 2, dSum = 0;
                double[] centre = new double[3];
                double[,] cov = new double[3, 3];
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < nCount; i++)
                    {
                        if (vol[i] <= dHalf)
                        {
                            continue;
                        }
                        double[] pos = { i % n[0], i / n[0] % n[1], i / (n[0] * n[1]) };
                        if (pass == 0)
                        {
                            dSum += vol[i];
                            for (int a = 0; a < 3; a++) centre[a] += vol[i] * pos[a];
                            continue;
                        }
                        for (int a = 0; a < 3; a++)
                            for (int b = 0; b < 3; b++)
                                cov[a, b] += vol[i] * (pos[a] - centre[a]) * spacing[a] * (pos[b] - centre[b]) * spacing[b];
                    }
                    if (pass == 0)
                    {
                        for (int a = 0; a < 3; a++) centre[a] /= dSum;
                    }
                }
                double[] axis = principalAxis(cov);
                if (axis[2] < 0)
                {
                    axis = axis.Select(v => -v).ToArray();
                }
                double dAlpha = Math.Atan2(axis[1], axis[0]) * 180 / Math.PI;
                double dBeta = Math.Acos(Math.Clamp(axis[2], -1, 1)) * 180 / Math.PI;

                // Rodrigues: the rotation about axis x z that turns the axis onto z
                double[] k = { axis[1], -axis[0], 0 };
                double dSin = Math.Sqrt(k[0] * k[0] + k[1] * k[1]), dCos = axis[2];
                double[] rot = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
                if (dSin > 1e-12)
                {
                    for (int a = 0; a < 2; a++) k[a] /= dSin;
                    double[,] kx = { { 0, -k[2], k[1] }, { k[2], 0, -k[0] }, { -k[1], k[0], 0 } };
                    for (int a = 0; a < 3; a++)
                        for (int b = 0; b < 3; b++)
                            rot[3 * a + b] = (a == b ? dCos : 0) + dSin * kx[a, b] + (1 - dCos) * k[a] * k[b];
                }

                try
                {
                    File.WriteAllLines(str(p, "OutputParameterPathFileName"), new[]
                    {
                        "# automatic cardiac reorientation results",
                        "TranslationRotatedMatrix:=" + string.Join(",", rot.Select(v => v.ToString(CultureInfo.InvariantCulture))),
                        "AlphaAngle:=" + dAlpha.ToString(CultureInfo.InvariantCulture),
                        "BeltaAngle:=" + dBeta.ToString(CultureInfo.InvariantCulture),
                        "GeneralEllipsoidCenter:=" + string.Join(",", centre.Select(v => v.ToString(CultureInfo.InvariantCulture))),
                    });
                }
                catch (IOException)
                {
                    return (int)procStatus.PROC_ERR_OPEN_OUTPUT_PARAM_FILE;
                }

                if (integer(p, "WriteResultImage") == 1)
                {
                    // the rotated voxel q comes from c + R^T (q - c), in mm
                    float[] src = Array.ConvertAll(vol, v => (float)v);
                    double[] rotated = new double[nCount];
                    double[] idx = new double[3], d = new double[3];
                    for (int z = 0; z < n[2]; z++)
                    {
                        r.Check();
                        for (int y = 0; y < n[1]; y++)
                            for (int x = 0; x < n[0]; x++)
                            {
                                d[0] = (x - centre[0]) * spacing[0];
                                d[1] = (y - centre[1]) * spacing[1];
                                d[2] = (z - centre[2]) * spacing[2];
                                for (int a = 0; a < 3; a++)
                                    idx[a] = centre[a] + (rot[a] * d[0] + rot[3 + a] * d[1] + rot[6 + a] * d[2]) / spacing[a];
                                rotated[(z * n[1] + y) * n[0] + x] = trilinear(src, 0, n, idx, 0);
                            }
                        r.Progress(z + 1, n[2]);
                    }
                    try
                    {
                        byte[] bytes = new byte[nCount * sizeof(double)];
                        Buffer.BlockCopy(rotated, 0, bytes, 0, bytes.Length);
                        writeBytes(str(p, "RotatedDataPathFileName"), long.Parse(str(p, "OutputOffset")), bytes);
                    }
                    catch (IOException)
                    {
                        return (int)procStatus.PROC_ERR_OPEN_OUTPUT_ROTATED_RAW_DATA_FILE;
                    }
                }
                return (int)procStatus.PROC_ERR_SUCCESS;
            });
        }

        // the unit eigenvector of the largest eigenvalue of a symmetric 3 x 3 matrix (Jacobi rotations)
        static double[] principalAxis(double[,] m)
        {
            double[,] a = (double[,])m.Clone(), v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                for (int pi = 0; pi < 2; pi++)
                    for (int qi = pi + 1; qi < 3; qi++)
                    {
                        if (Math.Abs(a[pi, qi]) < 1e-15)
                        {
                            continue;
                        }
                        double theta = 0.5 * Math.Atan2(2 * a[pi, qi], a[qi, qi] - a[pi, pi]);
                        double c = Math.Cos(theta), s = Math.Sin(theta);
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, pi], akq = a[k, qi];
                            a[k, pi] = c * akp - s * akq;
                            a[k, qi] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[pi, k], aqk = a[qi, k];
                            a[pi, k] = c * apk - s * aqk;
                            a[qi, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, pi], vkq = v[k, qi];
                            v[k, pi] = c * vkp - s * vkq;
                            v[k, qi] = s * vkp + c * vkq;
                        }
                    }
            }
            int best = Enumerable.Range(0, 3).Aggregate((i, j) => a[j, j] > a[i, i] ? j : i);
            return new[] { v[0, best], v[1, best], v[2, best] };
        }
        #endregion
    }
}

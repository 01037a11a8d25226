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

        static double real(Dictionary<string, string> p, string strKey) => double.Parse(str(p, strKey), CultureInfo.CurrentCulture);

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

        public static int doScattCorrection(string strParamFile, string strReconID)
        {
            return run("doScattCorrection", strReconID, r => -1);
        }

        public static int doAttenCorrection(string strParamFile, string strReconID)
        {
            return run("doAttenCorrection", strReconID, r => -1);
        }

        public static int doOSEMRecon(string strParamFile, string strReconID)
        {
            return run("doOSEMRecon", strReconID, r => -1);
        }

        public static int doCardiacReorientation(string strParamFile, string strReconID)
        {
            return run("doCardiacReorientation", strReconID, r => -1);
        }
        #endregion
    }
}

/*
 * Builds one-dimensional filter response curves as lists of NMPoint, and separately builds
 * normalized Gaussian convolution kernels. Every curve method clears the caller's list first; on
 * rejected input it returns false with the list left empty, except NoFilterCurve, which fills it
 * anyway. The CWF_ methods step x by delta from 0 up to about 1 − delta. The *FilterCurve methods
 * place nSample points evenly on [0, 1] and express the cutoff as a fraction of nSample.
 * MetzFilterCurve and WienerFilterCurve share one pipeline: GuassianKern builds a kernel,
 * GSLTranslated transforms it, the magnitudes are resampled by a linear spline, and a per-sample
 * formula turns them into the curve.
 */
using System;
using System.Collections.Generic;

namespace TomoRecon
{
    public class FilterCurveGenerators
    {
        public static bool CWF_RectWindow(double fNyquist, double delta, List<NMPoint> pts)
        {
            pts.Clear();

            // The sample count is 1/delta rounded to nearest, so delta 0.01 gives 100 points at x
            // = 0 … 0.99. A delta of 0 makes 1/delta infinite, and Convert.ToInt32 then throws
            // OverflowException.
            int nSamples = System.Convert.ToInt32(1.0 / delta);

            for (int i = 0; i < nSamples; i++)
            {
                double dX = delta * i;
                double dY = 0;
                // Gain is 1 up to and including fNyquist, and 0 beyond it.
                if (dX <= fNyquist)
                    dY = 1;
                pts.Add(new NMPoint(dX, dY));

                // Exact equality only occurs when delta*i lands on fNyquist. For example, delta
                // 0.25 and fNyquist 0.5 give (0,1),(0.25,1),(0.5,1),(0.5,0),(0.75,0), a vertical
                // drop at the cutoff.
                if (dX == fNyquist)
                {
                    pts.Add(new NMPoint(dX, 0));
                }
            }
            return true;
        }

        public static bool CWF_HannWindow(double fNyquist, double delta, List<NMPoint> pts)
        {
            pts.Clear();
            // A zero cutoff would divide by zero inside the cosine, so it is rejected.
            if (fNyquist == 0)
                return false;

            int nSamples = Convert.ToInt32(1.0 / delta);

            for (int i = 0; i < nSamples; ++i)
            {
                double x = delta * i;
                double dY = 0;
                // Cosine taper from 1 at x = 0 down to 0.5 at x = fNyquist/2; samples at or past
                // fNyquist stay 0.
                if (x < fNyquist)
                    dY = 0.5 + 0.5 * System.Math.Cos(Math.PI * x / fNyquist);
                pts.Add(new NMPoint(x, dY));
            }
            return true;
        }

        public static bool CWF_ButterworthWindow(double fNyquist, int nOrder, double delta, List<NMPoint> pts)
        {
            pts.Clear();
            if (fNyquist == 0)
                return false;

            int nSamples = Convert.ToInt32(1.0 / delta);

            for (int i = 0; i < nSamples; ++i)
            {
                double x = delta * i;
                double dY = 0;
                // Gain is 1/sqrt(1 + 3(x/fNyquist)^(2·nOrder)). It is 1 at x = 0 and exactly 0.5
                // at x = fNyquist, and never reaches zero, so there is no hard cutoff.
                dY = 1 + 3 * System.Math.Pow(x / fNyquist, (2 * nOrder));
                dY = System.Math.Sqrt(1.0 / dY);
                pts.Add(new NMPoint(x, dY));
            }
            return true;
        }

        public static bool NoFilterCurve(double fCutOff, int nSample, List<NMPoint> pts)
        {
            pts.Clear();
            // Gives a flat zero response from two end points. fCutOff is not read, and the list is
            // filled even when nSample ≤ 0 makes the method return false.
            pts.Add(new NMPoint(0.0, 0.0));
            pts.Add(new NMPoint(1.0, 0.0));
            return (nSample > 0);
        }

        public static bool HannFilterCurve(double fCutOff, int nSample, List<NMPoint> pts)
        {
            pts.Clear();

            if (nSample < 2 || fCutOff < 0.0 || fCutOff > 1.0)
            {
                return false;
            }

            double fCutOffPoint = 0.0;
            // Cutoff in sample-index units: nSample 128 and fCutOff 0.5 give 64.
            fCutOffPoint = fCutOff * nSample;

            for (int i = 0; i < nSample; ++i)
            {
                double fY = 0.0;
                // x runs from 0 at i = 0 to exactly 1 at i = nSample − 1.
                double fX = (1.0 * i) / (nSample - 1);

                // Samples with i + 1 ≤ cutoff point follow the cosine; i = 32 in the example gives
                // 0.5. The rest stay 0, and a zero cutoff leaves the whole curve at 0.
                if ((i + 1) <= fCutOffPoint && System.Math.Abs(fCutOffPoint) > 1e-6)
                {
                    fY = 0.5 + 0.5 * System.Math.Cos(System.Math.PI * i / fCutOffPoint);
                }

                pts.Add(new NMPoint(fX, fY));
            }

            return true;
        }

        public static bool ButterworthFilterCurve(double fCutOff, int nOrder, int nSample, List<NMPoint> pts)
        {
            pts.Clear();

            if (nSample < 2 || fCutOff < 0.0 || fCutOff > 1.0 || nOrder < 1 || nOrder > 30)
            {
                return false;
            }

            // As in HannFilterCurve, 0.5 with 128 samples gives 64, and the gain at i = 64 is
            // 1/(1+1) = 0.5.
            double fCutOffPoint = fCutOff * nSample;

            // Declared outside the loop so that every sample keeps 0 when the cutoff point is
            // zero.
            double fY = 0.0;
            for (int i = 0; i < nSample; ++i)
            {
                double fX = (1.0 * i) / (nSample - 1);

                if (System.Math.Abs(fCutOffPoint) > 1e-6)
                {
                    // Unlike the Hann and Hamming curves, there is no hard zero past the cutoff;
                    // nOrder sets how steeply the gain falls around it.
                    fY = 1.0 / (1 + System.Math.Pow(i / fCutOffPoint, 2 * nOrder));
                }

                pts.Add(new NMPoint(fX, fY));
            }

            return true;
        }

        public static bool HammFilterCurve(double fCutOff, int nSample, List<NMPoint> pts)
        {
            pts.Clear();

            if (nSample < 2 || fCutOff < 0.0 || fCutOff > 1.0)
            {
                return false;
            }

            double fCutOffPoint = 0.0;
            fCutOffPoint = fCutOff * nSample;

            for (int i = 0; i < nSample; ++i)
            {
                double fY = 0.0;
                double fX = (1.0 * i) / (nSample - 1);

                // Same cutoff rule as HannFilterCurve but with 0.54/0.46 weights: gain is 1.0 at i
                // = 0 and nears 0.08 just before the cutoff.
                if ((i + 1) <= fCutOffPoint && System.Math.Abs(fCutOffPoint) > 1e-6)
                {
                    fY = 0.54 + 0.46 * System.Math.Cos(System.Math.PI * i / fCutOffPoint);
                }

                pts.Add(new NMPoint(fX, fY));
            }

            return true;
        }

        /// <summary>
        /// Writes 2·nX + 1 values into pKernel, putting offset i at index i + nX, so the array must
        /// hold at least that many; a null array returns without doing anything.
        /// </summary>
        public static void GuassianKern(double dSamplePoint, int nX, double[] pKernel)
        {
            if (pKernel == null)
            {
                return;
            }

            double dSigma = 0.0;
            double dTerm0 = 0.0;
            double dTerm1 = 0.0;
            double dTerm2 = 0.0;

            // Squares dSamplePoint divided by sqrt(8·ln 2) and adds 1e-6, so a zero dSamplePoint
            // does not cause division by zero in the terms below.
            dSigma = System.Math.Pow((dSamplePoint / (System.Math.Sqrt(8 * System.Math.Log(2)))), 2) + 1e-6;
            dTerm0 = 0.5 * System.Math.Sqrt(2 / dSigma);
            dTerm1 = -0.5 / dSigma;
            dTerm2 = System.Math.Sqrt(dSigma / System.Math.PI / 2);

            double dTerm20 = 0.0;
            double dTerm21 = 0.0;
            double dTerm22 = 0.0;

            double dGaussian0 = 0.0;
            double dGaussian1 = 0.0;
            double dGaussian2 = 0.0;

            for (int i = -nX; i <= nX; ++i)
            {
                // 1 − Erfc(z) equals erf(z). These three terms, and the three Gaussian values
                // below, are taken at offsets i + 1, i − 1 and i.
                dTerm20 = (1.0 - MathNet.Numerics.SpecialFunctions.Erfc(dTerm0 * (i + 1))) * (i + 1);
                dTerm21 = (1.0 - MathNet.Numerics.SpecialFunctions.Erfc(dTerm0 * (i - 1))) * (i - 1);
                dTerm22 = 2.0 * (1.0 - MathNet.Numerics.SpecialFunctions.Erfc(dTerm0 * i)) * i;

                dGaussian0 = System.Math.Exp(dTerm1 * System.Math.Pow(i + 1.0, 2));
                dGaussian1 = System.Math.Exp(dTerm1 * System.Math.Pow(i - 1.0, 2));
                dGaussian2 = 2.0 * System.Math.Exp(dTerm1 * System.Math.Pow(1.0 * i, 2));

                // Both groups are combined with weights +1, +1 and −2, a second difference over i
                // and its two neighbours.
                pKernel[i + nX] = 0.5 * (dTerm20 + dTerm21 - dTerm22) + dTerm2 * (dGaussian0 + dGaussian1 - dGaussian2);
            }
        }

        public static bool MetzFilterCurve(double fCutOff, int nOrder, int nSample, List<NMPoint> pts)
        {
            pts.Clear();

            if (nSample < 2 || fCutOff < 0.0 || fCutOff > 1.0 || nOrder < 1 || nOrder > 30)
            {
                return false;
            }

            // The cutoff maps linearly onto the kernel width: fCutOff 0 gives 6, and fCutOff 1
            // gives 2.5.
            double fVariance = 6.0 - 3.5 * fCutOff;
            // Strength grows linearly with order: 0.4 at order 1, and 0.4 + 29 ×
            // 0.36551724137931035 = 11.0 at order 30.
            double fMetzStrength = 0.4 + 0.36551724137931035 * (nOrder - 1);

            double dSigma = 0.0;
            dSigma = fVariance / (System.Math.Sqrt(8 * System.Math.Log(2)));

            int nMetzKernelHalfSize = 0;
            int nMetzKernelSize = 0;

            // For fCutOff 0, dSigma ≈ 2.548 and Round(15.29) = 15, so the kernel has 31 taps.
            nMetzKernelHalfSize = Convert.ToInt32(System.Math.Round(6.0 * dSigma));
            nMetzKernelSize = 2 * nMetzKernelHalfSize + 1;

            double[] pMyMetzKernel = new double[nMetzKernelSize];
            for (int i = 0; i < nMetzKernelSize; ++i)
            {
                pMyMetzKernel[i] = 0.0;
            }

            GuassianKern(fVariance, nMetzKernelHalfSize, pMyMetzKernel);

            double[] pMetzDataIn = new double[nSample];

            // The kernel is copied into the start of an nSample buffer and zero-padded; any taps
            // beyond nSample are dropped.
            for (int i = 0; i < nSample; ++i)
            {
                if (i < nMetzKernelSize)
                {
                    pMetzDataIn[i] = pMyMetzKernel[i];
                }
                else
                {
                    pMetzDataIn[i] = 0.0;
                }
            }

            // The in-place transform only runs when nSample is a power of two. Afterwards, the
            // real part of frequency i sits at index i and the imaginary part at index nSample −
            // i.
            GSLTranslated.gsl_fft_real_radix2_transform(pMetzDataIn, 1, nSample);

            double[] pFFTAmplitude = new double[nSample / 2 + 1];
            for (int i = 0; i < pFFTAmplitude.Length; ++i)
            {
                pFFTAmplitude[i] = 0;
            }

            double fSum = 0.0;
            for (int i = 0; i < nSample / 2 + 1; ++i)
            {
                // Indices 0 and nSample/2 hold purely real values, so their magnitude is just the
                // absolute value.
                if (i == 0 || i == nSample / 2)
                {
                    pFFTAmplitude[i] = System.Math.Abs(pMetzDataIn[i]);
                }
                else
                {
                    fSum = System.Math.Pow(pMetzDataIn[i], 2.0) + System.Math.Pow(pMetzDataIn[nSample - i], 2.0);
                    pFFTAmplitude[i] = System.Math.Sqrt(fSum);
                }
            }

            double[] pFilters = new double[nSample];
            double[] pXPositions = new double[nSample / 2 + 1];
            for (int i = 0; i < pFilters.Length; i++)
            {
                pFilters[i] = 0;
            }

            for (int i = 0; i < pXPositions.Length; i++)
            {
                // Knots sit at i/(nSample/2 + 1), so for nSample 8 they are 0, 0.2, …, 0.8.
                pXPositions[i] = (1.0 * i) / (nSample / 2 + 1);
            }

            MathNet.Numerics.Interpolation.LinearSpline Spline = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(pXPositions, pFFTAmplitude);

            double fFreq = 0;
            for (int i = 0; i < nSample; ++i)
            {
                // Maps sample i onto the knot range. i = 0 gives 0, and i = nSample − 1 gives
                // (nSample/2)/(nSample/2 + 1); for nSample 8 that is 7 · 4/7/5 = 0.8, the last
                // knot.
                fFreq = i * (((1.0 * (nSample / 2)) / (nSample - 1)));
                fFreq /= (nSample / 2 + 1);
                pFilters[i] = Spline.Interpolate(fFreq);
            }

            double fPower = 0.0;
            double fValue;

            for (int i = 0; i < nSample; ++i)
            {
                // Metz response (1 − (1 − H²)^strength)/H, where H is the resampled magnitude; H =
                // 1 gives exactly 1.
                fPower = System.Math.Pow(1.0 - System.Math.Pow(pFilters[i], 2.0), fMetzStrength);
                fValue = (1.0 - fPower) / pFilters[i];
                double fX = (1.0 * i) / (nSample - 1);
                pts.Add(new NMPoint(fX, fValue));
            }
            return true;
        }

        public static bool WienerFilterCurve(double fCutOff, int nOrder, int nSample, List<NMPoint> pts)
        {
            pts.Clear();

            if (nSample < 2 || fCutOff < 0.0 || fCutOff > 1.0 || nOrder < 1 || nOrder > 30)
            {
                return false;
            }

            double fVariance = 6.0 - 3.5 * fCutOff;
            // Weight grows linearly with order: 0.1 at order 1, and 0.1 + 29 × 0.3206896551724138
            // = 9.4 at order 30.
            double fWS = 0.1 + (nOrder - 1) * 0.3206896551724138;

            double dSigma = 0.0;
            dSigma = fVariance / (System.Math.Sqrt(8 * System.Math.Log(2)));

            int nKernelHalfSize = 0;
            int nKernelSize = 0;

            // For fCutOff 0, Convert.ToInt32(0.5 + 15.29) = 16, giving 33 taps.
            nKernelHalfSize = Convert.ToInt32(0.5 + 6.0 * dSigma);
            nKernelSize = 2 * nKernelHalfSize + 1;

            double[] pMyMetzKernel = new double[nKernelSize];
            for (int i = 0; i < pMyMetzKernel.Length; ++i)
            {
                pMyMetzKernel[i] = 0.0;
            }

            GuassianKern(fVariance, nKernelHalfSize, pMyMetzKernel);

            double[] pMetzDataIn = new double[nSample];

            for (int i = 0; i < nSample; ++i)
            {
                if (i < nKernelSize)
                {
                    pMetzDataIn[i] = pMyMetzKernel[i];
                }
                else
                {
                    pMetzDataIn[i] = 0.0;
                }
            }
            // Same transform and output layout as in MetzFilterCurve.
            GSLTranslated.gsl_fft_real_radix2_transform(pMetzDataIn, 1, nSample);

            double[] pFFTAmplitude = new double[nSample / 2 + 1];

            double fSum = 0.0;

            for (int i = 0; i < nSample / 2 + 1; ++i)
            {
                if (i == 0 || i == nSample / 2)
                {
                    pFFTAmplitude[i] = System.Math.Abs(pMetzDataIn[i]);
                }
                else
                {
                    fSum = System.Math.Pow(pMetzDataIn[i], 2.0) + System.Math.Pow(pMetzDataIn[nSample - i], 2.0);
                    pFFTAmplitude[i] = System.Math.Sqrt(fSum);
                }
            }

            double[] pFilters = new double[nSample];
            double[] pXPositions = new double[nSample / 2 + 1];

            for (int i = 0; i < nSample / 2 + 1; ++i)
            {
                pXPositions[i] = (1.0 * i) / (nSample / 2 + 1);
            }

            MathNet.Numerics.Interpolation.LinearSpline Spline = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(pXPositions, pFFTAmplitude);

            double fFreq = 0.0;
            for (int i = 0; i < nSample; ++i)
            {
                fFreq = i * (((1.0 * (nSample / 2)) / (nSample - 1)));
                fFreq /= nSample / 2 + 1;
                pFilters[i] = Spline.Interpolate(fFreq);
            }

            double fPower = 0.0;
            double fValue;

            for (int i = 0; i < nSample; ++i)
            {
                fPower = System.Math.Pow(pFilters[i], 2.0) / (System.Math.Pow(pFilters[i], 2.0) + 1.0 / fWS);
                // Simplifies to H(1 + 1/w)/(H² + 1/w), with w = fWS; it is scaled so that H = 1
                // gives exactly 1.
                fValue = fPower / pFilters[i] * (1 + 1 / fWS);
                double fX = (1.0 * i) / (nSample - 1);
                pts.Add(new NMPoint(fX, fValue));
            }
            return true;
        }

        /// <summary>
        /// 生成一个高斯卷积核
        /// </summary>
        /// <param name="dPixelSpacings">体素尺寸     </param>
        /// <param name="nKernelSizes">核尺寸        </param>
        /// <param name="KernelSamples">输出的卷积核</param>
        public static bool GaussianKernelCurve(double[] dPixelSpacings, int[] nKernelSizes, double dFWHM, ref double[,,] KernelSamples)
        {
            // 0.42466090014400953 is 1/sqrt(8·ln 2), so each entry converts dFWHM into a standard
            // deviation in pixels along x, y and z. For example, FWHM 8 at spacing 2 gives about
            // 1.70.
            double[] dVariances = { 0.42466090014400953 * dFWHM / dPixelSpacings[0], 
				                    0.42466090014400953 * dFWHM / dPixelSpacings[1],
						            0.42466090014400953 * dFWHM / dPixelSpacings[2] };

            // These are the denominators 2σ² of the Gaussian exponent, one per axis.
            double[] dCoefs = { 2.0 * dVariances[0] * dVariances[0],
						        2.0 * dVariances[1] * dVariances[1],
						        2.0 * dVariances[2] * dVariances[2] };

            // A zero size on any axis rejects the call before KernelSamples is replaced.
            if (nKernelSizes[0] == 0 || nKernelSizes[1] == 0 || nKernelSizes[2] == 0)
            {
                return false;
            }

            // Size 5 gives half-width 2, so the loops below run from −2 to 2 and fill all five
            // entries.
            int[] nHalfWidths = { (nKernelSizes[0] - 1) / 2, (nKernelSizes[1] - 1) / 2, (nKernelSizes[2] - 1) / 2 };

            double dKernelSum = 0.0;
            // Indexed [z, y, x], the reverse of the order in nKernelSizes; the caller's reference
            // is replaced by this new array.
            KernelSamples = new double[nKernelSizes[2], nKernelSizes[1], nKernelSizes[0]];
            // A depth of one builds a 2-D kernel with no z term.
            if (1 == nKernelSizes[2])
            {
                for (int i = -nHalfWidths[1]; i <= nHalfWidths[1]; ++i)
                {
                    for (int j = -nHalfWidths[0]; j <= nHalfWidths[0]; ++j)
                    {
                        double dValue = System.Math.Exp(-1.0 * i * i / dCoefs[1] - 1.0 * j * j / dCoefs[0]);

                        KernelSamples[0, i + nHalfWidths[1], j + nHalfWidths[0]] = dValue;

                        dKernelSum += dValue;
                    }
                }
            }
            else
            {
                for (int i = -nHalfWidths[2]; i <= nHalfWidths[2]; ++i)
                {
                    for (int j = -nHalfWidths[1]; j <= nHalfWidths[1]; ++j)
                    {
                        for (int k = -nHalfWidths[0]; k <= nHalfWidths[0]; ++k)
                        {
                            double dValue = System.Math.Exp(-1.0 * j * j / dCoefs[1] - 1.0 * k * k / dCoefs[0] - 1.0 * i * i / dCoefs[2]);
                            
                            KernelSamples[i + nHalfWidths[2], j + nHalfWidths[1], k + nHalfWidths[0]] = dValue;

                            dKernelSum += dValue;
                        }
                    }
                }
            }

            //normalize kernel
            for (int i = 0; i < nKernelSizes[2]; ++i)
            {
                for (int j = 0; j < nKernelSizes[1]; ++j)
                {
                    for (int k = 0; k < nKernelSizes[0]; ++k)
                    {
                        // Dividing by the accumulated sum makes all entries add up to 1.
                        KernelSamples[i, j, k] /= dKernelSum;
                    }
                }
            }

            return true;
        }
    }
}

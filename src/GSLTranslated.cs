/*
 * Performs an in-place radix-2 fast Fourier transform of real data. The public entry checks that
 * the length is a power of two, reorders elements into bit-reversed order, then runs log2(n)
 * butterfly passes. These passes leave the spectrum in half-complex layout: index 0 holds
 * frequency 0, index n/2 the highest frequency, and indices i and n − i the real and imaginary
 * parts of frequency i. Every access is scaled by stride, so interleaved data can be transformed
 * by passing a stride above 1.
 */
using System;

namespace TomoRecon
{
    class GSLTranslated
    {
        /// <summary>
        /// Doubles k until it reaches n. n = 8 gives 3, while n = 6 overshoots to 8 and yields −1;
        /// n ≤ 0 also yields −1, and n = 1 yields 0.
        /// </summary>
        private static int fft_binary_logn(int n)
        {
            int i;
            int logn = 0, k = 1;

            while (k < n)
            {
                k *= 2;
                logn++;
            }

            i = (1 << logn);

            if (n != i)
            {
                return -1;              /* n not a power of two */
            }

            return logn;
        }

        static int fft_real_bitreverse_order(double[] data, int stride, int n, int logn)
        {
            int i;
            int j;

            j = 0;
            // Acts only when i < j, so each pair is swapped once. j advances as a bit-reversed
            // counter: its high set bits are cleared, then the next bit is set.
            for (i = 0; i < n - 1; i++)
            {
                int k = n / 2;

                if (i < j)
                {
                    double tmp = data[stride * i];
                    data[stride * i] = data[stride * j];
                    data[stride * j] = tmp;
                }

                while (k <= j)
                {
                    j -= k;
                    k /= 2;
                }

                j += k;
            }

            return GSL_SUCCESS;
        }

        const int GSL_SUCCESS = 0;

        /* radix-2 FFT for real data */

        public static int gsl_fft_real_radix2_transform(double[] data, int stride, int n)
        {
            int errFlag = GSL_SUCCESS;

            int p_1, p_2, p_3;
            int q;
            int logn = 0;

            // A single value is its own transform.
            if (n == 1)
            {                /* identity operation */
                return GSL_SUCCESS;
            }

            /* make sure that n is a power of 2 */

            int n_logn = fft_binary_logn(n);

            // Returns before touching data, so a length that is not a power of two leaves the
            // array unchanged.
            if (n_logn == -1)
            {
                return -1;    /* n not a power of 2 */
            }

            logn = n_logn;
            errFlag += fft_real_bitreverse_order(data, stride, n, logn);

            p_1 = 1;
            p_2 = n;

            // Each pass doubles the block size p_1 and halves the block count p_2, and p_3 is half
            // a block. For n = 8 the passes use (p_1, p_2) = (2, 4), (4, 2), (8, 1).
            for (q = 1; q <= logn; q++)
            {
                p_3 = p_1;
                p_1 = 2 * p_1;
                p_2 /= 2;

                int a;
                // Butterflies at frequency 0 need no twiddle factor, only a sum and a difference.
                for (a = 0; a < p_2; a++)
                {
                    double u0 = data[stride * a * p_1];
                    double u1 = data[stride * (a * p_1 + p_3)];
                    data[stride * a * p_1] = u0 + u1;
                    data[stride * (a * p_1 + p_3)] = u0 - u1;
                }

                double w_real = 1.0;
                double w_imag = 0.0;

                double theta = -2.0 * Math.PI / (1.0 * p_1);

                double s = Math.Sin(theta);
                double t = Math.Sin(theta / 2.0);
                double s2 = 2.0 * t * t;

                // Twiddle factors are advanced by rotation using s = sin θ and s2 = 2·sin²(θ/2) =
                // 1 − cos θ, so no sin/cos call is needed per step.
                for (a = 1; a < p_3 / 2; a++)
                {
                    /* compute W^a = exp(-2*pi*i*a/p_1) by recurrence */

                    double wtmp_real = w_real - s * w_imag - s2 * w_real;
                    double wtmp_imag = w_imag + s * w_real - s2 * w_imag;

                    w_real = wtmp_real;
                    w_imag = wtmp_imag;

                    for (int b = 0; b < p_2; b++)
                    {
                        double t0 = data[stride * (b * p_1 + a)];
                        double t1 = data[stride * (b * p_1 + p_3 - a)];

                        double t2 = data[stride * (b * p_1 + p_3 + a)];
                        double t3 = data[stride * (b * p_1 + p_1 - a)];

                        double z0 = t0 + (w_real * t2 - w_imag * t3);
                        double z1 = t1 + (w_real * t3 + w_imag * t2);
                        double z2 = t0 - (w_real * t2 - w_imag * t3);
                        double z3 = t1 - (w_real * t3 + w_imag * t2);

                        data[stride * (b * p_1 + a)] = z0;
                        data[stride * (b * p_1 + p_1 - a)] = z1;
                        data[stride * (b * p_1 + p_3 - a)] = z2;
                        data[stride * (b * p_1 + p_3 + a)] = -z3;
                    }
                }

                // Negates the element at offset p_1 − p_3/2 in every block; the first pass, with
                // p_3 = 1, skips this.
                if (p_3 > 1)
                {
                    for (a = 0; a < p_2; a++)
                    {
                        data[stride * (a * p_1 + p_1 - p_3 / 2)] *= -1.0;
                    }
                }
            }
            // Returns 0 on success; the −1 cases have already returned earlier.
            return errFlag;
        }
    }
}

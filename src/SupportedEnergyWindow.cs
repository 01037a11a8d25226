/*
 * Snaps an energy value to the nearest entry of a fixed ascending table, and declares a
 * pixel-layout constant.
 */
using System;

namespace TomoRecon {
    public class PixelStorageArrangement
    {
        /// <summary>
        /// A const is copied into callers at compile time, so changing it needs every assembly that
        /// reads it rebuilt.
        /// </summary>
        public const bool bViewChangedFastest = false;
    }

    public class SupportedEnergyWindow
    {
        /// <summary>
        /// Must stay sorted ascending, since getSupportedWindowLevel binary-searches it.
        /// </summary>
        static readonly double[] EnergyLevels = new double[]
            {70, 80, 100, 120, 130, 140, 172, 247, 364, 511};
        public static double getSupportedWindowLevel(double dOrigVal)
        {
            // Binary Search to approximate given value
            int left = 0;
            int right = EnergyLevels.Length - 1;
            while (left <= right)
            {
                int middle = (left + right) / 2;
                if (dOrigVal > EnergyLevels[middle])
                {
                    left = middle + 1;
                }
                else if (dOrigVal < EnergyLevels[middle])
                {
                    right = middle - 1;
                }
                else
                {
                    // An exact match returns the input unchanged.
                    return dOrigVal;
                }
            }
            // After the loop left equals right plus one and the two bracket the value: above 511
            // clamps to 511, below 70 clamps to 70, otherwise the nearer neighbour wins and a tie
            // goes to the higher one, e.g. 90 returns 100.
            if (right == (EnergyLevels.Length - 1))
            {
                return EnergyLevels[right];
            }
            else if (left == 0)
            {
                return EnergyLevels[0];
            }
            else
            {
                if (Math.Abs(dOrigVal - EnergyLevels[left]) > Math.Abs(dOrigVal - EnergyLevels[right]))
                {
                    return EnergyLevels[right];
                }
                else
                {
                    return EnergyLevels[left];
                }
            }
        }
    }

}

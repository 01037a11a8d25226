/*
 * Mutable pair of doubles that the curve generators fill as (x, y) samples.
 */
namespace TomoRecon
{
    public class NMPoint
    {
        public double m_dX = 0.0;
        public double m_dY = 0.0;

        public NMPoint(double x, double y)
        {
            m_dX = x;
            m_dY = y;
        }

        public NMPoint()
        {
        }
    }
}

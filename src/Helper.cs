/*
 * Declares the enums that select the reconstruction algorithm, the OSEM physics model and the
 * output image kind. MaskingEllipsoid tests points against an axis-aligned ellipsoid; it caches
 * the squared half-axes so each test costs only multiplications, divisions and additions.
 * CardiacReorientationInfo stores a 3x3 rotation matrix, two angles and an ellipsoid center, and
 * its array properties copy on both get and set.
 */
namespace TomoRecon
{
    // reconstruction algorithm type
    public enum NMTomoReconType
    {
        TRT_NONE = 0,
        TRT_FBP,
        TRT_OSEM
    }

    // physics model ued in osem reconstrction
    public enum OSEM_SYSTEM_MODEL_TYPE
    {
        /// <summary>
        /// ReconParam.OSEMModel returns every value here except OSEM_SCATTER.
        /// </summary>
        OSEM_NO_MODEL = 0,
        OSEM_ATN,
        OSEM_ATN_SCATTER,
        OSEM_ATN_CDR,
		OSEM_ATN_SCAT_CDR,
        OSEM_CDR,
        OSEM_SCATTER
    };

    public enum OutputImageType
    {
        CountImage = 0,
        QuantImage_SUV,
        QuantImage_Bq_per_Ml,
        QuantImage_KBq_per_Ml,
    }

    public class MaskingEllipsoid
    {
        // long-axis length of the ellipsoid
        private double m_da = 0;
        /// <summary>
        /// Half-axes along Y and Z; the property setters keep m_dsqrb and m_dsqrc in step with
        /// them.
        /// </summary>
        private double m_db = 0;
        private double m_dc = 0;

        // center position of the ellipsoid
        private double m_dCenterX = 0;
        private double m_dCenterY = 0;
        private double m_dCenterZ = 0;

        // square of long axis length
        private double m_dsqra = 0;
        /// <summary>
        /// Cached squares of the half-axes, used as denominators in all three point tests.
        /// </summary>
        private double m_dsqrb = 0;
        private double m_dsqrc = 0;

        #region PROPERTY
        public double CenterOnAxisX
        {
            get { return m_dCenterX; }
            set { m_dCenterX = value; }
        }
        public double CenterOnAxisY
        {
            get { return m_dCenterY; }
            set { m_dCenterY = value; }
        }
        public double CenterOnAxisZ
        {
            get { return m_dCenterZ; }
            set { m_dCenterZ = value; }
        }
        public double HalfLenOfPrincipleAxisAlongX
        {
            get { return m_da; }
            // Setting a half-axis also refreshes its cached square, so the point tests never see a
            // stale denominator.
            set { m_da = value; m_dsqra = m_da * m_da; }
        }
        public double HalfLenOfPrincipleAxisAlongY
        {
            get { return m_db; }
            set { m_db = value; m_dsqrb = m_db * m_db; }
        }
        public double HalfLenOfPrincipleAxisAlongZ
        {
            get { return m_dc; }
            set { m_dc = value; m_dsqrc = m_dc * m_dc; }
        }
        #endregion

        #region INTERFACE
        // ctor
        public MaskingEllipsoid(double a, double b, double c,
            double dCenterX = 0, double dCenterY = 0, double dCenterZ = 0)
        {
            m_dCenterX = dCenterX;
            m_dCenterY = dCenterY;
            m_dCenterZ = dCenterZ;

            m_da = a;
            m_db = b;
            m_dc = c;

            // Squares are computed once here; e.g. a=2 gives m_dsqra=4.
            m_dsqra = m_da * m_da;
            m_dsqrb = m_db * m_db;
            m_dsqrc = m_dc * m_dc;
        }

        // determine if a point is inside the ellipsoid
        public bool IsPointInMask(double x, double y, double z)
        {
            // Strictly inside means the normalised sum is below 1; with a=2, b=c=1 and the center
            // at the origin, point (1,0,0) gives 1/4 = 0.25 and is inside, while (2,0,0) gives
            // exactly 1 and is not.
            return (((x - m_dCenterX) * (x - m_dCenterX) / m_dsqra)
                + ((y - m_dCenterY) * (y - m_dCenterY) / m_dsqrb)
                + ((z - m_dCenterZ) * (z - m_dCenterZ) / m_dsqrc) < 1.0);
        }

        // determine if a point is outside the ellipsoid
        public bool IsPointOutsideMask(double x, double y, double z)
        {
            // Strictly greater than 1, so points exactly on the surface are neither inside nor
            // outside.
            return (((x - m_dCenterX) * (x - m_dCenterX) / m_dsqra)
                + ((y - m_dCenterY) * (y - m_dCenterY) / m_dsqrb)
                + ((z - m_dCenterZ) * (z - m_dCenterZ) / m_dsqrc) > 1.0);
        }

        public bool IsPointOnMask(double x, double y, double z)
        {
            double val = (((x - m_dCenterX) * (x - m_dCenterX) / m_dsqra)
                + ((y - m_dCenterY) * (y - m_dCenterY) / m_dsqrb)
                + ((z - m_dCenterZ) * (z - m_dCenterZ) / m_dsqrc));
            // True only when val equals 1 exactly. If a half-axis is 0 and the coordinate equals
            // the center, that term is 0/0 = NaN; both comparisons are then false, so this returns
            // true while the other two tests return false.
            return (!(val > 1.0) && !(val < 1.0));
        }

        #endregion
    }

    public class CardiacReorientationInfo
    {
        // rotation matrix
        private double[] dMatrix = new double[] { 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 };
        /// <summary>
        /// Defaults to the 3x3 identity; the getter returns a fresh copy, so editing the returned
        /// array does not change the stored matrix.
        /// </summary>
        public double[] RotationMatrix
        {
            get 
            {
                return new double[] { dMatrix[0], dMatrix[1], dMatrix[2], dMatrix[3], dMatrix[4],
                    dMatrix[5], dMatrix[6], dMatrix[7], dMatrix[8] }; 
            }
            set
            {
                // Copies the first nine elements; a shorter array throws IndexOutOfRangeException
                // and any extra elements are ignored.
                dMatrix = new double[] { value[0], value[1], value[2], value[3], value[4], value[5],
                    value[6], value[7], value[8] };
            }
        }

        // alpha angle
        private double dAlphaAngle = 0; 
        public double Alpha
        {
            get { return dAlphaAngle; }
            set { dAlphaAngle = value; }
        }

        // beta angle
        private double dBetaAngle = 0;
        public double Beta
        {
            get { return dBetaAngle; }
            set { dBetaAngle = value; }
        }

        // ellipsoid center
        private double[] dGeneralEllipsoidCenter = new double[3];
        public double[] EllipsoidCenter
        {
            get { return new double[] { dGeneralEllipsoidCenter[0], dGeneralEllipsoidCenter[1], 
                        dGeneralEllipsoidCenter[2] }; }
            // Copies the first three elements into a new array, so the caller's array is not kept.
            set { dGeneralEllipsoidCenter = new double[] { value[0], value[1], value[2] }; }
        }

    }
}

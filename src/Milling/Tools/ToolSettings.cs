/*
 * Holds a cutter's sizes (radius, plus tip radius and half angle for a cone) and the X/Y rectangle
 * it may move in, from which the rectangle's width and height are derived.
 */
namespace CNCSim.Milling.Tools
{
    /// <summary>
    /// Cutter dimensions and the working range of the tool.
    /// </summary>
    public class ToolSettings
    {
        #region Private members

        private float _radius;

        private float _radius2;

        private float _angle;

        private float _minX;

        private float _maxX;

        private float _minY;

        private float _maxY;

        #endregion Private members

        #region Public properties

        public float Radius
        {
            get { return _radius; }
            set { _radius = value; }
        }

        /// <summary>
        /// Tip radius of the cone tool.
        /// </summary>
        public float Radius2
        {
            get { return _radius2; }
            set { _radius2 = value; }
        }

        /// <summary>
        /// Half angle of the cone tool, in radians.
        /// </summary>
        public float Angle
        {
            get { return _angle; }
            set { _angle = value; }
        }

        public float MinX
        {
            get { return _minX; }
            set { _minX = value; }
        }

        public float MaxX
        {
            get { return _maxX; }
            set { _maxX = value; }
        }

        public float MinY
        {
            get { return _minY; }
            set { _minY = value; }
        }

        public float MaxY
        {
            get { return _maxY; }
            set { _maxY = value; }
        }

        /// <summary>
        /// Recomputed on every read, so it follows later changes to MinX or MaxX; nothing clamps
        /// it, and it turns negative when MaxX is below MinX (MinX 10, MaxX 4 gives -6).
        /// </summary>
        public float RangeX
        {
            get { return _maxX - _minX; }
        }

        public float RangeY
        {
            get { return _maxY - _minY; }
        }
        #endregion Public properties

        #region Construction

        /// <summary>
        /// Only the radius is set here; Radius2, Angle and all four limits start at 0, so RangeX
        /// and RangeY read 0 until the limits are assigned.
        /// </summary>
        public ToolSettings(float radius)
        {
            _radius = radius;
        }
        #endregion Construction
    }
}

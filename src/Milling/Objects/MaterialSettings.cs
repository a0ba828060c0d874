/*
 * Holds the material block's size, cell size and origin, and derives the cell count per axis by
 * truncating size over cell size. Material sizes its height map from these counts plus one.
 */
using ISLib.Math;

namespace CNCSim.Milling.Objects
{
    public class MaterialSettings
    {
        #region Private members

        private float _materialSizeX;

        private float _materialSizeY;

        private float _materialSizeZ;

        private float _cellSize;

        /// <summary>
        /// Origin used for map coordinates in x and y, and as the base height for tool depths.
        /// </summary>
        private Vector3 _position;

        #endregion Private members

        #region Public properties

        public float MaterialSizeX
        {
            get { return _materialSizeX; }
            set { _materialSizeX = value; }
        }

        public float MaterialSizeY
        {
            get { return _materialSizeY; }
            set { _materialSizeY = value; }
        }

        public float MaterialSizeZ
        {
            get { return _materialSizeZ; }
            set { _materialSizeZ = value; }
        }

        public float CellSize
        {
            get { return _cellSize; }
            set { _cellSize = value; }
        }

        public int NumCellsX
        {
            get
            {
                // Example: size 100 with cell size 0.3 gives 333. A cell size of nearly zero
                // returns 0 instead of dividing, which leaves Material with a one-by-one map.
                return System.Math.Abs(CellSize) < float.Epsilon ? 0 : (int)(MaterialSizeX / CellSize);
            }
        }

        public int NumCellsY
        {
            get
            {
                return System.Math.Abs(CellSize) < float.Epsilon ? 0 : (int)(MaterialSizeY / CellSize);
            }
        }

        public Vector3 Position
        {
            get { return _position; }
            set { _position = value; }
        }
        #endregion Public properties
    }
}

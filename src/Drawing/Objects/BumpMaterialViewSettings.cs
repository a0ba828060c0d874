using System;

namespace CNCSim.Drawing.Objects
{
    /// <summary>
    /// Settings for bump view of material (<see cref="BumpMaterialView"/>).
    /// </summary>
    public class BumpMaterialViewSettings : MaterialViewSettings
    {
        #region fields
        /// <summary>
        /// Allows to calculate the logical size of a single cell of material in mesh
        /// (which can be treated as resolution of material).
        /// </summary>
        private int _bumpCellSize;
        /// <summary>
        /// Approximation factor of number of mesh cells.
        /// Reduces number of mesh cells by getting a normal map of high resolution with
        /// available memory and render it on a mesh with smaller resolution
        /// (which increase rendering speed).
        /// </summary>
        private float _meshNumCellsFactor;
        #endregion

        #region properties
        /// <summary>
        /// Gets or sets value that allows to approximate material rendering.
        /// Actually, has influence only on rendering grid backed by <see cref="BumpMaterialView"/>.
        /// Set to 1 to get standard representation of material.
        /// </summary>
        public int BumpCellSize
        {
            get
            {
                return _bumpCellSize;
            }
            set
            {
                // A zero or negative size is clamped to 1, so the factor computed below is always
                // in (0, 1] and never divides by zero.
                _bumpCellSize = value;
                if (_bumpCellSize <= 0)
                {
                    _bumpCellSize = 1;
                }
                // The reciprocal is cached so mesh sizes are a multiplication; size 4 gives factor
                // 0.25, so a 200-cell material maps to 50 mesh cells.
                _meshNumCellsFactor = 1.0f / _bumpCellSize;
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Creates settings of bump material view specifying the color.
        /// </summary>
        /// <param name="materialColor">Material's color</param>
        public BumpMaterialViewSettings(System.Drawing.Color materialColor)
            : base(materialColor)
        {
            // The default of 4 renders the mesh with a quarter of the material cells in each
            // direction, while the normal map keeps full resolution.
            BumpCellSize = 4;
        }
        #endregion

        #region mesh info
        /// <summary>
        /// Gets the approximation of material cell size.
        /// </summary>
        /// <param name="ms"><see cref="MaterialSettings"/></param>
        /// <returns>approximation of material cell size</returns>
        public float GetMeshCellSize(Milling.Objects.MaterialSettings ms)
        {
            // This guard is only reachable if the factor was never set, since the setter keeps it
            // at least 1/int.MaxValue; the raw cell size is then returned.
            if (Math.Abs(_meshNumCellsFactor) < float.Epsilon)
            {
                return ms.CellSize;
            }
            // The factor is at most 1 here, so a mesh cell spans BumpCellSize material cells.
            return ms.CellSize / _meshNumCellsFactor;
        }
        /// <summary>
        /// Gets the approximation of number of material cells in X direction.
        /// </summary>
        /// <param name="ms"><see cref="MaterialSettings"/></param>
        /// <returns>approximation of number of material cells in X direction</returns>
        public int GetMeshNumCellsX(Milling.Objects.MaterialSettings ms)
        {
            return getMeshResolution(ms.NumCellsX);
        }
        /// <summary>
        /// Gets the approximation of number of material cells in Y direction.
        /// </summary>
        /// <param name="ms"><see cref="MaterialSettings"/></param>
        /// <returns>approximation of number of material cells in Y direction</returns>
        public int GetMeshNumCellsY(Milling.Objects.MaterialSettings ms)
        {
            return getMeshResolution(ms.NumCellsY);
        }
        /// <summary>
        /// Gets a mesh coordinate from material cell coordinate.
        /// </summary>
        /// <param name="coord">material cell coordinate</param>
        /// <returns>mesh coordinate</returns>
        public int GetMeshCoord(int coord)
        {
            return getMeshResolution(coord);
        }
        /// <summary>
        /// Computes mesh number of cells in direction X or Y.
        /// </summary>
        /// <param name="inputResolution">number of material cells in X or Y direction</param>
        /// <returns>approximation of number of cells</returns>
        private int getMeshResolution(int inputResolution)
        {
            if (Math.Abs(_meshNumCellsFactor) < float.Epsilon)
            {
                return inputResolution;
            }
            // Rounds to nearest instead of truncating: with factor 0.25, 201 cells gives
            // (int)(50.25 + 0.5) = 50 and 202 gives 51.
            return (int)(inputResolution * _meshNumCellsFactor + 0.5f);
        }
        #endregion
    }
}

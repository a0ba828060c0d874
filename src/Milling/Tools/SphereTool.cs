using System;
using CNCSim.Milling.Objects;

namespace CNCSim.Milling.Tools
{
    /// <summary>
    /// Spherical tool used during simulation of milling.
    /// </summary>
    public class SphereTool : BaseTool
    {
        #region constructors
        /// <summary>
        /// Initializes instance of the class providing simulation context.
        /// </summary>
        /// <param name="context">see <see cref="ISimulationContext"/></param>
        public SphereTool(ISimulationContext context)
            : base(context)
        {
        }
        #endregion

        #region tool heightmap mechanisms
        /// <summary>
        /// Fills tool's heightmap with values representing shape of spherical tool.
        /// </summary>
        /// <param name="materialSettings">material settings instance</param>
        protected override void fillHeightMap(MaterialSettings materialSettings)
        {
            float radius = _settings.Radius;
            float startX = -radius;
            float startY;
            float incY = materialSettings.CellSize;
            float incX = materialSettings.CellSize;
            float squaredRadius = radius * radius;

            for (int i = 0; i < _hmWidth; i++)
            {
                startY = -radius;
                for (int j = 0; j < _hmHeight; j++)
                {
                    // r is the squared distance, reused below to avoid a second square root.
                    float r = startX * startX + startY * startY;
                    float tmp = radius - (float)Math.Sqrt(r);
                    if (tmp < 0)
                    {
                        _heightMap[i, j] = -1;
                        startY += incY;
                        continue;
                    }
                    // Hemisphere height: at the centre it equals radius and falls to 0 at the rim.
                    _heightMap[i, j] = (float)Math.Sqrt(squaredRadius - r);
                    startY += incY;
                }
                startX += incX;
            }
        }
        #endregion
    }
}

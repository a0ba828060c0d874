using System;
using CNCSim.Milling.Objects;
using ISLib.Math;

namespace CNCSim.Milling.Tools
{
    /// <summary>
    /// Cone tool used during simulation of milling.
    /// </summary>
    public class ConeTool : BaseTool
    {
        #region constructors
        /// <summary>
        /// Initializes instance of the class providing simulation context.
        /// </summary>
        /// <param name="context">see <see cref="ISimulationContext"/></param>
        public ConeTool(ISimulationContext context)
            : base(context)
        {
        }
        #endregion

        #region tool heightmap mechanisms
        /// <summary>
        /// Fills tool's heightmap with values representing shape of cone tool.
        /// </summary>
        /// <param name="materialSettings">material settings instance</param>
        protected override void fillHeightMap(MaterialSettings materialSettings)
        {
            float radius = _settings.Radius;
            float radius2 = _settings.Radius2;
            float startX = -radius;
            float startY;
            float incY = materialSettings.CellSize;
            float incX = materialSettings.CellSize;
            float height = radius - radius2;
            float length1 = 0;
            float rad1 = 0;

            // With zero angle or equal radii the tip is a flat disc of height radius: an infinite
            // rad1 caps every cell in the circle at length1.
            if (Utility.FloatEqual(_settings.Angle, 0) ||
                Utility.FloatEqual(height, 0))
            {
                length1 = radius;
                rad1 = float.PositiveInfinity;
            }
            else
            {
                // length1 is the tip height reached over the tapered part; rad1 scales so the
                // height at the centre is rad1, then capped at length1.
                length1 = (float)(height / Math.Tan(_settings.Angle));
                rad1 = radius * length1 / height;
            }
            for (int i = 0; i < _hmWidth; i++)
            {
                startY = -radius;
                for (int j = 0; j < _hmHeight; j++)
                {
                    float dist = (float)Math.Sqrt(startX * startX + startY * startY);
                    float tmp = radius - dist;
                    // Cells outside the circle get -1, so they never touch material.
                    if (tmp < 0)
                    {
                        _heightMap[i, j] = -1;
                        startY += incY;
                        continue;
                    }
                    
                    // Height grows linearly toward the centre: at dist 0 it would be rad1, but is
                    // capped at length1.
                    float cur = rad1 * (radius - dist) / radius;
                    if (cur < length1)
                    {
                        _heightMap[i, j] = cur;
                    }
                    else
                    {
                        _heightMap[i, j] = length1;
                    }
                    startY += incY;
                }
                startX += incX;
            }
        }
        #endregion
    }
}

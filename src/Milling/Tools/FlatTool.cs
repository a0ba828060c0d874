using System;
using CNCSim.Milling.Objects;

namespace CNCSim.Milling.Tools
{
    /// <summary>
    /// Flat-bottom tool used during simulation of milling.
    /// </summary>
    public class FlatTool : BaseTool
    {
        #region constructors
        /// <summary>
        /// Initializes instance of the class providing simulation context.
        /// </summary>
        /// <param name="context">see <see cref="ISimulationContext"/></param>
        public FlatTool(ISimulationContext context)
            :base(context)
        {
        }
        #endregion

        #region tool heightmap mechanisms
        /// <summary>
        /// Fills tool's heightmap with values representing shape of flat-bottom tool.
        /// </summary>
        /// <param name="materialSettings">material settings instance</param>
        protected override void fillHeightMap(MaterialSettings materialSettings)
        {
            float radius = _settings.Radius;
            float startX = -radius;
            float startY;
            float incY = materialSettings.CellSize;
            float incX = materialSettings.CellSize;

            for (int i = 0; i < _hmWidth; i++)
            {
                startY = -radius;
                for (int j = 0; j < _hmHeight; j++)
                {
                    float distFromCenter = (float)Math.Sqrt(startX * startX +
                        startY * startY);
                    // Inside the circle every cell is at height 0, giving a flat bottom; outside
                    // is -1.
                    if (distFromCenter <= radius)
                    {
                        _heightMap[i, j] = 0;
                    }
                    else
                    {
                        _heightMap[i, j] = -1;
                    }
                    startY += incY;
                }
                startX += incX;
            }
        }
        #endregion
    }
}

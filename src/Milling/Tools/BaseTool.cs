using System;
using CNCSim.Milling.Objects;

namespace CNCSim.Milling.Tools
{
    /// <summary>
    /// Base class for all tool representations for CNC simulator library.
    /// Describes base heightmap and contains code to manage tool heightmap.
    /// </summary>
    public abstract class BaseTool : IDisposable
    {
        #region fields
        /// <summary>
        /// Currently considered simulation context.
        /// </summary>
        protected ISimulationContext _context;
        /// <summary>
        /// Heightmap width.
        /// </summary>
        protected int _hmWidth;
        /// <summary>
        /// Heightmap height.
        /// </summary>
        protected int _hmHeight;
        /// <summary>
        /// Tool heightmap (just a local array).
        /// </summary>
        protected float[,] _heightMap;
        #endregion

        #region properties
        /// <summary>
        /// Number of cells of tool heightmap in X direction.
        /// </summary>
        public int NumCellsX
        {
            get
            {
                return _hmWidth;
            }
        }
        /// <summary>
        /// Number of cells of tool heightmap in Y direction.
        /// </summary>
        public int NumCellsY
        {
            get
            {
                return _hmHeight;
            }
        }
        /// <summary>
        /// Shorthand for tool's settings.
        /// </summary>
        protected ToolSettings _settings
        {
            get
            {
                return _context.ToolSettings;
            }
        }
        /// <summary>
        /// Shorthand for material's settings.
        /// </summary>
        protected MaterialSettings _materialSettings
        {
            get
            {
                return _context.MaterialSettings;
            }
        }
        /// <summary>
        /// Tool heightmap access property.
        /// </summary>
        internal float[,] HeightMap
        {
            get
            {
                return _heightMap;
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Initializes instance of the class providing simulation context.
        /// </summary>
        /// <param name="context">see <see cref="ISimulationContext"/></param>
        public BaseTool(ISimulationContext context)
        {
            // Handlers stay attached to the context, which keeps this tool alive, until Dispose.
            _context = context;
            context.MaterialSettingsChanged
                += new MaterialEventHandler(context_MaterialSettingsChanged);
            context.ToolSettingsChanged
                += new ToolSettingEventHandler(context_ToolSettingsChanged);
            // The heightmap is built at once so the tool is usable before any settings change.
            context_MaterialSettingsChanged(context.MaterialSettings);
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Event handler for tool change in simulation context.
        /// </summary>
        /// <param name="toolSettings">new tool settings</param>
        private void context_ToolSettingsChanged(ToolSettings toolSettings)
        {
            // A tool change keeps the material cell size, so the grid is rebuilt from the current
            // material settings.
            createHeightMap(_materialSettings);
            fillHeightMap(_materialSettings);
        }
        /// <summary>
        /// Event handler for material change in simulation context.
        /// </summary>
        /// <param name="materialSettings">new material settings</param>
        private void context_MaterialSettingsChanged(MaterialSettings materialSettings)
        {
            createHeightMap(materialSettings);
            fillHeightMap(materialSettings);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Detaches the tool from the context's events, so a replaced tool stops following them.
        /// </summary>
        public void Dispose()
        {
            _context.MaterialSettingsChanged -= context_MaterialSettingsChanged;
            _context.ToolSettingsChanged -= context_ToolSettingsChanged;
        }
        #endregion

        #region operational mechanisms
        /// <summary>
        /// Performs initial creation of tool heightmap.
        /// </summary>
        /// <param name="materialSettings">material settings</param>
        protected void createHeightMap(Objects.MaterialSettings materialSettings)
        {
            // The grid spans the tool diameter in material cells: radius 5 and cell size 0.5 give
            // 20 by 20 cells; truncation drops a partial cell.
            _hmWidth = (int)(_settings.Radius * 2 / materialSettings.CellSize);
            _hmHeight = (int)(_settings.Radius * 2 / materialSettings.CellSize);
            _heightMap = new float[_hmWidth, _hmHeight];
        }
        /// <summary>
        /// Calculates the tool's heightmap- actual shape of its working tip.
        /// This is the only function that should be open for implementation in
        /// subclasses for purposes of extending the library in the future.
        /// </summary>
        /// <param name="materialSettings">material settings instance</param>
        protected abstract void fillHeightMap(MaterialSettings materialSettings);
        /// <summary>
        /// Gets a tool's heightmap level (on tool heightmap) corresponding to specified
        /// material heigthmap value.
        /// </summary>
        /// <param name="h">material heightmap value</param>
        /// <param name="i">tool heightmap X coordinate</param>
        /// <param name="j">tool heightmap Y coordinate</param>
        /// <returns>tool heightmap level</returns>
        internal virtual float GetToolHeightLevel(float h, int i, int j)
        {
            // The result is the height the tool reference point must sit at for its tip at (i, j)
            // to touch height h.
            return h - _heightMap[i, j];
        }
        #endregion
    }
}

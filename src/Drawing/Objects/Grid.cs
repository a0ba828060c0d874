using ISLib.Drawing.RenderSystem;
using System.Drawing;
using Tao.OpenGl;
using CNCSim.Milling;

namespace CNCSim.Drawing.Objects
{
    /// <summary>
    /// Draws a work grid on a XY plane covering the tool's working range.
    /// </summary>
    public class Grid : Renderable
    {
        #region fields
        /// <summary>
        /// Simulation context to work on.
        /// </summary>
        private ISimulationContext _context;
        /// <summary>
        /// Color of work grid lines.
        /// </summary>
        private Color _lineColor = Color.Gray;
        /// <summary>
        /// Number of grid divisions in each direction.
        /// </summary>
        private float _resolution = 20.0f;
        #endregion

        #region constructors
        /// <summary>
        /// Creates an instance of the class supplying simulation context.
        /// </summary>
        /// <param name="context">simulation context</param>
        public Grid(ISimulationContext context)
        {
            _context = context;
        }
        #endregion

        #region renderable
        /// <summary>
        /// Performs rendering of work grid.
        /// </summary>
        /// <param name="drawArgs">see <see cref="RenderSystemDrawArgs"/></param>
        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            // save attributes
            Gl.glPushAttrib(Gl.GL_CURRENT_BIT | Gl.GL_ENABLE_BIT);
            // Lines are drawn in a plain colour, so lighting is turned off; PushAttrib restores it
            // afterwards.
            Gl.glDisable(Gl.GL_LIGHTING);

            Gl.glColor3f(_lineColor.R / 255F, _lineColor.G / 255F, _lineColor.B / 255F);
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);
            // The spacing covers the tool range in 20 steps, so 21 lines are drawn in each
            // direction including both edges.
            float incX = _context.ToolSettings.RangeX / _resolution;
            float incY = _context.ToolSettings.RangeY / _resolution;
            // The float comparison includes i = 20, which draws the closing line at MaxX.
            for (int i = 0; i <= _resolution; i++)
            {
                Gl.glVertex3f(_context.ToolSettings.MinX + i * incX,
                    _context.ToolSettings.MinY, 0);
                Gl.glVertex3f(_context.ToolSettings.MinX + i * incX,
                    _context.ToolSettings.MaxY, 0);
            }
            for (int i = 0; i <= _resolution; i++)
            {
                Gl.glVertex3f(_context.ToolSettings.MinX,
                    _context.ToolSettings.MinY + i * incY, 0);
                Gl.glVertex3f(_context.ToolSettings.MaxX,
                    _context.ToolSettings.MinY + i * incY, 0);
            }
            Gl.glEnd();

            // restore attributes
            Gl.glPopAttrib();
        }
        #endregion
    }
}

/*
 * Moves the tool along the loaded path by one decoded position per Update call and records the
 * previous position for the deformation step.
 */
using De.Selmerex.Source;
using ISLib.Math;

namespace CNCSim.Milling.Controllers
{
    // Represents a controller reading motion instructions from an 
    // external source
    public class PathController : BaseController
    {
        #region Construction
        
        public PathController(ISimulationContext context) : base(context)
        {
        }
        #endregion Construction

        #region Public methods

        /// <summary>
        /// Returns true at once when playback has already ended, leaving everything unchanged.
        /// Otherwise the index advances before the struct index is chosen. A position without a
        /// line index therefore records the post-increment index, for example 5 after reading
        /// position 4. The result tells whether this step reached the end.
        /// </summary>
        public override bool Update(float dt)
        {
            if (isCurIndexLast())
                return true;

            _oldToolPosition = _toolPosition;

            var conv = new StructConverter(_context.ToolPathViewSettings.StartPosition.x,
                                           _context.ToolPathViewSettings.StartPosition.y,
                                           _context.ToolPathViewSettings.StartPosition.z,
                                           _context.ToolPathViewSettings.ZMatSize, 
                                           _context.ToolPathViewSettings.ZMatPos);
            Position p = conv.GetStruct(_context.Positions[_curPathIndex++]);
            if (p.IndexOfLine != null)
                _curStructIndex = p.IndexOfLine.Value;
            else 
                _curStructIndex = _curPathIndex;
            _toolPosition = new Vector3(p.X.Value, p.Y.Value, p.Z.Value);

            return isCurIndexLast();
        }
        #endregion Public methods

    }
}

/*
 * Provides the shared state for controllers that move the tool: current and previous tool
 * positions, a path index, and a struct-index limit that can end playback early. A new path from
 * the context resets the indices. Prepare resets the path index and places the tool, and
 * subclasses then call Update repeatedly until it reports the end.
 */
using ISLib.Math;

namespace CNCSim.Milling.Controllers
{
    // Represents a base class for motion controllers
    public abstract class BaseController
    {
        #region Private members

        protected Vector3 _toolPosition;
        protected Vector3 _oldToolPosition;
        protected ISimulationContext _context;
        /// <summary>
        /// Index of the next position to consume from the context's list.
        /// </summary>
        protected int _curPathIndex;

        /// <summary>
        /// Line index of the last consumed position, or -1 before any position has been consumed.
        /// </summary>
        protected int _curStructIndex;
        /// <summary>
        /// Last line index to play, or -1 for no limit.
        /// </summary>
        protected int _lastStructIndex;
        #endregion Private members

        #region Properties

        public int CurrentPathIndex
        {
            get { return _curPathIndex; }
        }

        public int LastStructIndex
        {
            get { return _lastStructIndex; }
            set { _lastStructIndex = value; }
        }

        public int CurrentStructIndex
        {
            get { return _curStructIndex; }
            set { _curStructIndex = value; }
        }

        #endregion Properties

        #region Construction

        public BaseController(ISimulationContext context)
        {
            _context = context;
            _curPathIndex = 0;
            _lastStructIndex = -1;
            _curStructIndex = -1;
            context.PositionsChanged += context_PositionsChanged;
        }

        private void context_PositionsChanged(System.Collections.Generic.IList<byte[]> positions)
        {
            _curPathIndex = 0;
            _lastStructIndex = -1;
            _curStructIndex = -1;
        }

        #endregion Construction
    
        #region Public methods

        public virtual void Prepare(Vector3 startToolPosition)
        {
            _curPathIndex = 0;
            _toolPosition = startToolPosition;
        }
        #endregion Public methods

        #region Abstract stuff

        public abstract bool Update(float dt);

        #endregion 

        #region Properties

        public Vector3 ToolPosition
        {
            get { return _toolPosition; }
            set { _toolPosition = value; }
        }

        #endregion Properties

        public Vector3 PrevToolPosition
        {
            get { return _oldToolPosition; }
        }

        /// <summary>
        /// Ends playback when there is no path, when every position has been consumed, or when both
        /// struct indices are set and the current one has passed the limit. Example: limit 7 with
        /// current 8 ends playback even with positions left.
        /// </summary>
        protected bool isCurIndexLast()
        {
            if (_context.Positions == null)
                return true;
            return _curPathIndex >= _context.Positions.Count || (_lastStructIndex >= 0 && _curStructIndex >= 0 && _curStructIndex > _lastStructIndex);
        }
    }
}

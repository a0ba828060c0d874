/*
 * Holds the settings for drawing the tool path and for decoding its positions: visibility mode,
 * selection colour, and the start position, ZMatSize and ZMatPos. ToolPathView and PathController
 * pass those last three to every StructConverter. Defaults are ProcessedOnly, yellow and a zero
 * start vector.
 */
using System.Drawing;
using De.Selmerex.Source;
using ISLib.Math;

namespace CNCSim.Drawing.Tools
{
    public class ToolPathViewSettings
    {
        #region Private members

        /// <summary>
        /// With ProcessedOnly and a current path index of zero, a freshly loaded path shows nothing
        /// until progress is reported.
        /// </summary>
        private ToolPathVisibility _pathVisibility = ToolPathVisibility.ProcessedOnly;

        private Color _selectedColor = Color.Yellow;

        private Vector3 _startPosition = new Vector3();

        private float _zMatSize;

        private float _zMatPos;

        #endregion Private members

        #region Properties

        public ToolPathVisibility PathVisibility
        {
            get { return _pathVisibility; }
            set { _pathVisibility = value; }
        }

        public Color SelectedColor
        {
            get { return _selectedColor; }
            set { _selectedColor = value; }
        }

        public Vector3 StartPosition
        {
            get { return _startPosition; }
            set { _startPosition = value; }
        }
        public float ZMatSize
        {
            get { return _zMatSize; }
            set { _zMatSize = value; }
        }
        public float ZMatPos
        {
            get { return _zMatPos; }
            set { _zMatPos = value; }
        }
        #endregion Properties
    }
}

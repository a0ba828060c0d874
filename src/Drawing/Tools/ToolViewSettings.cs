/*
 * Stores how the tool is shown: its colour, a height defaulting to 40 and a slice count defaulting
 * to 15. ToolPathView also reads ToolColor to colour every path vertex.
 */
using System.Drawing;
using CNCSim.Milling;

namespace CNCSim.Drawing.Tools
{
    public class ToolViewSettings
    {
        #region Private members

        private Color _toolColor;

        private float _height;

        private int _slices;
        #endregion Private members

        #region Properties

        public Color ToolColor
        {
            get { return _toolColor; }
            set { _toolColor = value; }
        }

        public float Height
        {
            get { return _height; }
            set { _height = value; }
        }

        public int Slices
        {
            get { return _slices; }
            set { _slices = value; }
        }
        #endregion Properties

        #region Construction

        public ToolViewSettings(Color toolColor)
        {
            _toolColor = toolColor;
            _height = 40;
            _slices = 15;
        }
        #endregion Construction
    }
}

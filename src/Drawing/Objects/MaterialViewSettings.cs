/*
 * Holds display options for the material mesh: its colour, whether it is shown, whether it is
 * drawn as wireframe, and a texture path. The constructor takes only the colour and starts the
 * mesh visible and solid, while TexturePath stays null until it is assigned.
 */
using System.Drawing;

namespace CNCSim.Drawing.Objects
{
    public class MaterialViewSettings
    {
        #region Private members

        private Color _meshColor;

        private bool _meshVisible;

        private bool _wireframe;

        private string _texturePath;

        #endregion Private members

        #region Properties

        public Color MeshColor
        {
            get { return _meshColor; }
            set { _meshColor = value; }
        }

        public bool MeshVisible
        {
            get { return _meshVisible; }
            set { _meshVisible = value; }
        }

        public bool Wireframe
        {
            get { return _wireframe; }
            set { _wireframe = value; }
        }

        public string TexturePath
        {
            get { return _texturePath; }
            set { _texturePath = value; }
        }
        #endregion Properties

        #region Construction

        public MaterialViewSettings(Color materialColor)
        {
            _meshColor = materialColor;
            _meshVisible = true;
            _wireframe = false;
        }
        #endregion Construction
    }
}

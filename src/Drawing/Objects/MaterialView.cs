/*
 * Concrete material mesh that only supplies the single OpenGL texture name MaterialBase uses as
 * its diffuse texture.
 */
using CNCSim.Milling;
using CNCSim.Milling.Controllers;
using CNCSim.Milling.Objects;
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Vertex;
using ISLib.Math;
using Tao.OpenGl;

namespace CNCSim.Drawing.Objects
{
    public unsafe class MaterialView : MaterialBase
    {
        #region Constructor

        public MaterialView(ISimulationContext context)
            : base(context)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called from the base constructor, before this class's constructor body runs.
        /// </summary>
        protected override void generateTextures()
        {
            _textures = new int[1];
            Gl.glGenTextures(1, _textures);
        }

        #endregion
    }
}

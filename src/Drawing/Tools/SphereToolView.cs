/*
 * Draws a ball-end tool with GLU quadrics instead of the inherited vertex buffers. It draws a
 * cylinder from z = 0 up to the view height, a sphere of the tool radius at its base and a disk
 * closing the top. createMeshes, called by the base constructor and on each view-settings change,
 * deletes any earlier quadrics before making new ones. _initialized guards both rendering and
 * deletion.
 */
using ISLib.Drawing.RenderSystem;
using Tao.OpenGl;
using ISLib.Math;
using CNCSim.Milling;
using ISLib.Drawing.OpenGL.RenderSystem;
using ISLib.Drawing.RenderSystem.Vertex;

namespace CNCSim.Drawing.Tools
{   
    public class SphereToolView : BaseToolView
    {
        private Glu.GLUquadric _sphere;
        private Glu.GLUquadric _cylinder;
        private Glu.GLUquadric _cap;
        private bool _initialized;

        public SphereToolView(ISimulationContext context) : base(context)
        {
            
        }

        protected override void createMeshes()
        {
            if (_initialized)
            {
                Glu.gluDeleteQuadric(_sphere);
                Glu.gluDeleteQuadric(_cylinder);
                Glu.gluDeleteQuadric(_cap);
            }

            _sphere = Glu.gluNewQuadric();
            Glu.gluQuadricNormals(_sphere, Glu.GLU_SMOOTH);
            Glu.gluQuadricOrientation(_sphere, Glu.GLU_OUTSIDE);
            Glu.gluQuadricDrawStyle(_sphere, Glu.GLU_FILL);

            _cylinder = Glu.gluNewQuadric();
            Glu.gluQuadricNormals(_cylinder, Glu.GLU_SMOOTH);
            Glu.gluQuadricOrientation(_cylinder, Glu.GLU_OUTSIDE);
            Glu.gluQuadricDrawStyle(_cylinder, Glu.GLU_FILL);

            _cap = Glu.gluNewQuadric();
            Glu.gluQuadricNormals(_cap, Glu.GLU_SMOOTH);
            Glu.gluQuadricOrientation(_cap, Glu.GLU_OUTSIDE);
            Glu.gluQuadricDrawStyle(_cap, Glu.GLU_FILL); 

            _initialized = true;
        }

        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            // Render replaces the base method rather than extending it, so the inherited vertex
            // buffer is not drawn; the matrix push in beginRender still places the tool.
            beginRender(drawArgs);
            if (_initialized)
            {
                System.Drawing.Color color = _settings.ToolColor;
                
                Gl.glColor3f(color.R / 255f, color.G / 255f, color.B / 255f);
                Glu.gluCylinder(_cylinder, _toolSettings.Radius, _toolSettings.Radius, _settings.Height, _settings.Slices, _settings.Slices);
                Glu.gluSphere(_sphere, _toolSettings.Radius, _settings.Slices, _settings.Slices);

                // This translation happens inside the matrix pushed by beginRender, so the pop in
                // endRender undoes it.
                Gl.glTranslatef(0, 0, _settings.Height);
                Glu.gluDisk(_cap, 0, _toolSettings.Radius, _settings.Slices, 1);
            }
            endRender(drawArgs);
        }

        /// <summary>
        /// Radius is read from the tool settings on each Render, so nothing needs rebuilding here.
        /// </summary>
        protected override void context_ToolSettingsChanged(CNCSim.Milling.Tools.ToolSettings toolSettings)
        {
            base.context_ToolSettingsChanged(toolSettings);
        }

        public override void Dispose()
        {
            base.Dispose();

            if (_initialized)
            {
                Glu.gluDeleteQuadric(_sphere);
                Glu.gluDeleteQuadric(_cylinder);
                Glu.gluDeleteQuadric(_cap);
                // Clearing the flag stops a second Dispose from deleting the same quadrics again.
                _initialized = false;
            }
        }
    }
}

/*
 * Draws an axis marker at the current origin: three 30-unit lines, red along X, green along Y and
 * blue along Z. Lighting, depth testing and depth writes are off, so the lines show over other
 * geometry.
 */
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using CNCSim.Milling;
using Tao.OpenGl;

namespace CNCSim.Drawing.Objects
{
    public class Triad : Renderable
    {
        private float _length = 30;

        public Triad(ISimulationContext context)
        {
        }

        public override void Render(RenderSystemDrawArgs drawArgs)
        {            
            // These bits cover the colour, the depth mask and the enable flags changed below, so
            // the pop at the end restores all of them.
            Gl.glPushAttrib(Gl.GL_CURRENT_BIT | Gl.GL_DEPTH_BUFFER_BIT | Gl.GL_ENABLE_BIT);

            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glDepthMask(false);

            Gl.glBegin(Gl.GL_LINES);

            Gl.glColor3f(1.0f, 0.0f, 0.0f);
            Gl.glVertex3f(0.0f, 0.0f, 0.0f);
            Gl.glVertex3f(_length, 0, 0);

            Gl.glColor3f(0.0f, 1.0f, 0.0f);
            Gl.glVertex3f(0.0f, 0.0f, 0.0f);
            Gl.glVertex3f(0, _length, 0);

            Gl.glColor3f(0.0f, 0.0f, 1.0f);
            Gl.glVertex3f(0.0f, 0.0f, 0.0f);
            Gl.glVertex3f(0, 0, _length);     
    
            Gl.glEnd();

            Gl.glPopAttrib();
        }
    }
}

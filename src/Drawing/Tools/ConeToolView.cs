/*
 * Draws a tapered milling tool as GLU quadrics: a straight shank, a cone-shaped tip below it, and
 * flat disks closing both ends. createMeshes allocates the three quadric objects, and Dispose
 * frees them, with _initialized guarding both against double deletion. The tip height is
 * recalculated from the radii and angle whenever the tool settings change, before the base handler
 * runs. Render draws only once the meshes exist, stepping the origin along z between the parts.
 */
using System;
using ISLib.Drawing.RenderSystem;
using ISLib.Drawing.RenderSystem.Cameras;
using CNCSim.Milling;
using CNCSim.Milling.Controllers;
using CNCSim.Milling.Tools;
using CNCSim.Milling.Objects;
using ISLib.Math;
using Tao.OpenGl;

namespace CNCSim.Drawing.Tools
{
    public class ConeToolView : BaseToolView
    {
        private Tao.OpenGl.Glu.GLUquadric _cone;
        private Tao.OpenGl.Glu.GLUquadric _cylinder;
        private Tao.OpenGl.Glu.GLUquadric _cap;
        private bool _initialized;
        /// <summary>
        /// Axial length of the conical tip, derived from Radius, Radius2 and Angle.
        /// </summary>
        private float _tipHeight;

        public ConeToolView(ISimulationContext context)
            : base(context)
        {
            // Calling the change handler directly sets _tipHeight from the starting settings.
            context_ToolSettingsChanged(context.ToolSettings);            
        }

        protected override void createMeshes()
        {
            // Deleting the old quadrics first means repeated calls do not pile up GLU objects.
            if (_initialized)
            {
                Glu.gluDeleteQuadric(_cone);
                Glu.gluDeleteQuadric(_cylinder);
                Glu.gluDeleteQuadric(_cap);
            }
            _cone = Glu.gluNewQuadric();
            Glu.gluQuadricNormals(_cone, Glu.GLU_SMOOTH);
            Glu.gluQuadricOrientation(_cone, Glu.GLU_OUTSIDE);
            Glu.gluQuadricDrawStyle(_cone, Glu.GLU_FILL);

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
            beginRender(drawArgs);
            if (_initialized)
            {
                System.Drawing.Color c = _settings.ToolColor;
                int slices = _settings.Slices;

                // The colour's byte channels (0 to 255) are scaled to the 0 to 1 range that
                // glColor3f expects.
                Gl.glColor3f(c.R / 255f, c.G / 255f, c.B / 255f);
                // gluCylinder extrudes along +z, so the shank runs from the current origin up to
                // Height.
                Glu.gluCylinder(_cylinder, _toolSettings.Radius, _toolSettings.Radius, _settings.Height, slices, slices);

                // Moves the origin down by the tip height so the cone ends exactly where the shank
                // begins.
                Gl.glTranslatef(0, 0, -_tipHeight);

                // The cone widens from Radius2 at its bottom to Radius at its top, which matches
                // the shank.
                Glu.gluCylinder(_cone, _toolSettings.Radius2, _toolSettings.Radius, _tipHeight, slices, slices);

                Glu.gluDisk(_cap, 0, _toolSettings.Radius2, slices, 1);

                // The net move is -tip + (Height + tip) = Height, which places the top disk at the
                // shank's upper end.
                Gl.glTranslatef(0, 0, _settings.Height + _tipHeight);

                Glu.gluDisk(_cap, 0, _toolSettings.Radius, slices, 1);
            }
            endRender(drawArgs);
        }


        protected override void context_ToolSettingsChanged(ToolSettings toolSettings)
        {            
            float radiusDiff = toolSettings.Radius - toolSettings.Radius2;
            // A zero angle would make Math.Tan return 0 and the division below blow up, so the tip
            // height falls back to Radius.
            if (Utility.FloatEqual(toolSettings.Angle, 0))
            {
                _tipHeight = toolSettings.Radius;
            }
            else
            {
                // Math.Tan takes radians. For example, Radius 5, Radius2 2 and Angle π/4 give 3 /
                // 1 = 3.
                _tipHeight = (float)(radiusDiff / Math.Tan(toolSettings.Angle));
            }
            base.context_ToolSettingsChanged(toolSettings);
        }

        public override void Dispose()
        {
   	        base.Dispose();
            // Clearing the flag makes a second Dispose call skip the deletes.
            if (_initialized)
            {
                Glu.gluDeleteQuadric(_cone);
                Glu.gluDeleteQuadric(_cylinder);
                Glu.gluDeleteQuadric(_cap);
                _initialized = false;
            }            
        }
    }
}

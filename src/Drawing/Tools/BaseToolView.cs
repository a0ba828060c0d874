/*
 * Base for tool views that draw a tool mesh at a movable position. The constructor subscribes to
 * the context's settings events and calls the view-settings handler once. As a result, the
 * subclass's createMeshes runs before the subclass's own constructor body. Render wraps the
 * drawing in a pushed modelview matrix translated by Position. Dispose releases the buffers and
 * drops the event subscriptions.
 */
using System;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using Tao.OpenGl;
using ISLib.Drawing.OpenGL.RenderSystem;
using CNCSim.Milling;
using ISLib.Drawing.RenderSystem.Vertex;

namespace CNCSim.Drawing.Tools
{
    public abstract class BaseToolView : VBORenderable<PositionNormalColored>, IDisposable
    {
        protected ISimulationContext _context;
        protected Vector3 _position;

        /// <summary>
        /// Read through the context on each access, so the view always sees the settings the
        /// context currently holds.
        /// </summary>
        protected ToolViewSettings _settings { get { return _context.ToolViewSettings; } }
        protected CNCSim.Milling.Tools.ToolSettings _toolSettings { get { return _context.ToolSettings; } }

       
	    public Vector3 Position
	    {
		    get { return _position; }
		    set { _position = value; }
	    }

        public BaseToolView(ISimulationContext context)
        {
            _context = context;
            context.ToolViewSettingsChanged += context_ToolViewSettingsChanged;
            context.ToolSettingsChanged += context_ToolSettingsChanged;

            context_ToolViewSettingsChanged(context.ToolViewSettings);
        }

        protected virtual void context_ToolSettingsChanged(CNCSim.Milling.Tools.ToolSettings toolSettings)
        {
           
        }

        protected virtual void context_ToolViewSettingsChanged(ToolViewSettings toolViewSettings)
        {
            createMeshes();
        }

        protected abstract void createMeshes();

        protected virtual void beginRender(RenderSystemDrawArgs drawArgs)
        {
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();
            // Mesh data is built around the local origin; this translation places it at the tool
            // position.
            Gl.glTranslatef(_position.x, _position.y, _position.z);
        }

        protected virtual void endRender(RenderSystemDrawArgs drawArgs)
        {
            Gl.glPopMatrix();
        }

        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            beginRender(drawArgs);
            base.Render(drawArgs);       
            endRender(drawArgs);
        }

        public virtual void Dispose()
        {
            releaseVertexBuffer();
            releaseIndexBuffer();

            // Unsubscribing stops the context from calling back into a disposed view.
            _context.ToolViewSettingsChanged -= context_ToolViewSettingsChanged;
            _context.ToolSettingsChanged -= context_ToolSettingsChanged;
        }
    }
}

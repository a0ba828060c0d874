/*
 * Builds and draws the 3D scene from one simulation context: a grid, the material mesh, the
 * current tool, the tool path and an axis triad. The constructor creates every part except the
 * tool. The tool view is created each time the context raises ToolTypeChanged, so it stays null
 * until the first such event. Which material view is used depends on bump-mapping support, and
 * MaterialBumpMapping can swap it at run time, disposing the view it replaces.
 */
using System;
using CNCSim.Drawing.Objects;
using CNCSim.Drawing.Tools;
using CNCSim.Milling;
using CNCSim.Milling.Tools;
using ISLib.Drawing.RenderSystem;
using Tao.OpenGl;
using Gl = Tao.OpenGl.Gl;

namespace CNCSim.Drawing
{

    public class Scene : Renderable
    {
        #region Private members

        private ISimulationContext _context;

        MaterialBase _mesh;
        public MaterialBase Mesh
        {
            get { return _mesh; }
        }

        BaseToolView _tool;
        public BaseToolView Tool
        {
            get { return _tool; }
        }

        ToolPathView _toolPathView;
        public ToolPathView ToolPath
        {
            get { return _toolPathView; }
        }


        Grid _grid;
        Triad _triad;

        #endregion Private members

        #region Properties

        /// <summary>
        /// Reads true only while the mesh is a bump-mapped view. Setting true on a context without
        /// bump-mapping support is ignored, and setting a value the mesh already matches keeps the
        /// current view instead of rebuilding it.
        /// </summary>
        public bool MaterialBumpMapping
        {
            get { return _mesh is BumpMaterialView; }

            set
            {
                if (value)
                {
                    if (!_context.BumpMappingSupported)
                        return;

                    if (!(_mesh is BumpMaterialView))
                    {
                        _mesh.Dispose();
                        _mesh = new BumpMaterialView(_context);
                    }
                }
                else
                {
                    if (!(_mesh is MaterialView))
                    {
                        _mesh.Dispose();
                        _mesh = new MaterialView(_context);
                    }
                }
            }
        }
        #endregion Properties

        #region Construction

        public Scene(ISimulationContext context)
        {
            initObjects(context);
        }

        #endregion Construction

        private void initObjects(ISimulationContext context)
        {
            // Throws ArgumentException at once, because every child view and the tool-type
            // subscription below need the context.
            if (context == null)
                throw new ArgumentException("Passed context cannot be null");

            _context = context;

            _grid = new Grid(context);
            _triad = new Triad(context);

            if (_context.BumpMappingSupported)
                _mesh = new BumpMaterialView(context);
            else
                _mesh = new MaterialView(context);

            _toolPathView = new ToolPathView(context);
            // Because of this subscription, a tool view appears only after the context reports a
            // tool type.
            context.ToolTypeChanged += context_ToolTypeChanged;
        }

        /// <summary>
        /// Disposes the previous tool view before choosing a new one by exact tool type, so
        /// FlatTool, SphereTool and ConeTool each get their matching view.
        /// </summary>
        private void context_ToolTypeChanged(Type toolType)
        {
            if (_tool != null)
                _tool.Dispose();

            if (toolType == typeof(FlatTool))
                _tool = new FlatToolView(_context);
            else if (toolType == typeof(SphereTool))
                _tool = new SphereToolView(_context);
            else if (toolType == typeof(ConeTool))
                _tool = new ConeToolView(_context);
        }

        /// <summary>
        /// Draws the grid, mesh, tool and path in that order and the triad last. The null checks
        /// let the scene render before a tool type has been set.
        /// </summary>
        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            if (_grid != null)
            {
                _grid.Render(drawArgs);
            }

            if (_mesh != null)
            {
                _mesh.Render(drawArgs);
            }

            if (_tool != null)
            {
                _tool.Render(drawArgs);
            }

            if (_toolPathView != null)
            {
                _toolPathView.Render(drawArgs);
            }

            _triad.Render(drawArgs);
        }
    }
}

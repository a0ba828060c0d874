/*
 * Holds the material, the active tool and the controller for one run, all built from the shared
 * context. The tool and controller are created by reflection when the context raises its
 * type-change events, so they stay null until then. Each Update first advances the controller,
 * then deforms the material using the tool's current and previous positions.
 */
using System;
using CNCSim.Milling.Objects;
using CNCSim.Milling.Tools;
using CNCSim.Milling.Controllers;
using CNCSim.Drawing.Tools;
using CNCSim.Drawing.Objects;

namespace CNCSim.Milling
{
    public class Simulation
    {
        private ISimulationContext _context;
        private Material _material;
        private BaseTool _tool;
        private BaseController _controller;

        public Material Material
        {
            get { return _material; }
        }

        public BaseController Controller
        {
            get { return _controller; }
        }

        public Simulation(ISimulationContext context)
        {
            // Every object built here depends on the context, so a null context is rejected at
            // once.
            if (context == null)
            {
                throw new ArgumentException("Passed context cannot be null");
            }

            _context = context;
            _material = new Material(context);

            context.ToolTypeChanged += new ToolTypeEventHandler(context_ToolTypeChanged);
            context.ControllerTypeChanged += new ControllerTypeEventHandler(context_ControllerTypeChanged);
        }

        void context_ControllerTypeChanged(Type controllerType)
        {
            // CreateInstance throws unless controllerType has a public constructor matching the
            // context argument.
            _controller = (BaseController)Activator.CreateInstance(controllerType, _context);
        }        

        void context_ToolTypeChanged(Type toolType)
        {
            // The old tool is disposed before it is replaced, so its resources are released.
            if (_tool != null)
                _tool.Dispose();
            _tool = (BaseTool)Activator.CreateInstance(toolType, _context);
        }

        public bool Update(float dt)
        {
            // Stays false when no controller has been created yet.
            bool result = false;

            if (_controller != null)
            {
                result = _controller.Update(dt);
            }
           
            // Runs on every call whatever the controller returned, provided all three objects
            // exist.
            if (_tool != null && _material != null && _controller != null)
                _material.Deform(_tool, _controller.ToolPosition, _controller.PrevToolPosition);

            return result;
        }

    }
}

// Stand-in for the render system of the render library ISLib (ISLib.Drawing.RenderSystem), which
// can't be had: logging, the renderable base, the create, draw and drag arguments, the vertex
// layouts and the abstract render system that a host picks a concrete one of.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ISLib.Drawing.RenderSystem.Cameras;
using ISLib.Math;

namespace ISLib.Drawing.RenderSystem
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Where the library and its hosts write their messages.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel level, string text);

        void LogLine(LogLevel level, string text);
    }

    /// <summary>
    /// Something that draws itself with the current GL context.
    /// </summary>
    public abstract class Renderable
    {
        public abstract void Render(RenderSystemDrawArgs drawArgs);
    }

    public class RenderSystemDrawArgs
    {
        private Camera _camera;

        public Camera Camera
        {
            get { return _camera; }
            set { _camera = value; }
        }
    }

    public class RenderSystemCreateArgs
    {
        private Control _renderTarget;
        private CameraCreateArgs _cameraCreateArgs = new CameraCreateArgs();

        /// <summary>
        /// The control that is drawn on.
        /// </summary>
        public Control RenderTarget
        {
            get { return _renderTarget; }
            set { _renderTarget = value; }
        }

        public CameraCreateArgs CameraCreateArgs
        {
            get { return _cameraCreateArgs; }
            set { _cameraCreateArgs = value; }
        }
    }

    [Flags]
    public enum MouseButtonMask
    {
        None = 0,
        Left = 1,
        Middle = 2,
        Right = 4,
        MouseWheel = 8
    }

    [Flags]
    public enum ModifierKey
    {
        None = 0,
        Ctrl = 1,
        Alt = 2,
        Shift = 4
    }

    public class DraggingUpdateArgs
    {
        private Point _mouseScreenPos;
        private MouseButtonMask _button;
        private ModifierKey _keys;
        private int _wheelDelta;

        public Point MouseScreenPos
        {
            get { return _mouseScreenPos; }
            set { _mouseScreenPos = value; }
        }

        public MouseButtonMask Button
        {
            get { return _button; }
            set { _button = value; }
        }

        public ModifierKey Keys
        {
            get { return _keys; }
            set { _keys = value; }
        }

        public int WheelDelta
        {
            get { return _wheelDelta; }
            set { _wheelDelta = value; }
        }
    }

    public enum PrimitiveType
    {
        Triangles,
        LineStrip
    }

    /// <summary>
    /// Sets up a GL context on a control and draws frames into it.
    /// </summary>
    public abstract class RenderSystem
    {
        private Camera _camera;

        public Camera Camera
        {
            get { return _camera; }
            protected set { _camera = value; }
        }

        /// <summary>
        /// Whether the context runs GLSL through the ARB shader object extensions.
        /// </summary>
        public abstract bool ShadersEnabled { get; }

        /// <summary>
        /// Creates the context on createArgs.RenderTarget; false where it can't.
        /// </summary>
        public abstract bool Initialize(RenderSystemCreateArgs createArgs);

        /// <summary>
        /// Follows a new size of the render target.
        /// </summary>
        public abstract void Reset();

        public abstract void BeginRender(RenderSystemDrawArgs drawArgs);

        public abstract void EndRender();

        /// <summary>
        /// Gives the points under pixel (x, y) on the near and far planes of the last frame's view.
        /// </summary>
        public abstract void UnprojectRay(int x, int y, ref Vector3 from, ref Vector3 to);
    }
}

namespace ISLib.Drawing.RenderSystem.Vertex
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PositionColored
    {
        public Vector3 Position;
        public Vector3 Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PositionNormalColored
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector3 Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PositionNormalColoredTextured
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector3 Color;
        public Vector2 Texture;
    }
}

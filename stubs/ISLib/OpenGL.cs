// Stand-in for the OpenGL render system of the render library ISLib
// (ISLib.Drawing.OpenGL.RenderSystem), which can't be had: a GLX context on the render target's X
// window (under Mono a control's Handle is its X window), and buffers kept in plain memory and
// drawn as client arrays.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ISLib.Drawing.RenderSystem;
using ISLib.Math;
using Tao.OpenGl;
using Tao.Platform.X11;

namespace ISLib.Drawing.OpenGL.RenderSystem
{
    /// <summary>
    /// Draws on a control through GLX; GL calls belong on the thread that owns the control.
    /// </summary>
    public class OpenGLRenderSystem : global::ISLib.Drawing.RenderSystem.RenderSystem
    {
        #region Fields

        private Control _target;
        private IntPtr _display;
        private IntPtr _window;
        private IntPtr _context;
        private bool _shadersEnabled;
        private double[] _modelview = new double[16];
        private double[] _projection = new double[16];
        private int[] _viewport = new int[4];

        #endregion

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XDefaultScreen(IntPtr display);

        #region RenderSystem

        public override bool ShadersEnabled
        {
            get { return _shadersEnabled; }
        }

        public override bool Initialize(RenderSystemCreateArgs createArgs)
        {
            _target = createArgs.RenderTarget;
            _window = _target.Handle;
            _display = XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero)
                return false;

            int[] attributes = { Glx.GLX_RGBA, Glx.GLX_DOUBLEBUFFER, Glx.GLX_DEPTH_SIZE, 16, 0 };
            IntPtr visual = Glx.glXChooseVisual(_display, XDefaultScreen(_display), attributes);
            if (visual == IntPtr.Zero)
                return false;

            _context = Glx.glXCreateContext(_display, visual, IntPtr.Zero, true);
            if (_context == IntPtr.Zero || !Glx.glXMakeCurrent(_display, _window, _context))
                return false;

            Gl.ReloadFunctions();
            _shadersEnabled = Gl.IsExtensionSupported("GL_ARB_shader_objects")
                && Gl.IsExtensionSupported("GL_ARB_vertex_shader")
                && Gl.IsExtensionSupported("GL_ARB_fragment_shader");
            Camera = new global::ISLib.Drawing.RenderSystem.Cameras.Camera(createArgs.CameraCreateArgs);
            return true;
        }

        public override void Reset()
        {
            Glx.glXMakeCurrent(_display, _window, _context);
            Gl.glViewport(0, 0, _target.ClientSize.Width, _target.ClientSize.Height);
        }

        public override void BeginRender(RenderSystemDrawArgs drawArgs)
        {
            Reset();
            Gl.glClearColor(0.2f, 0.2f, 0.25f, 1);
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Glu.gluPerspective(45, _target.ClientSize.Width / (double)System.Math.Max(1, _target.ClientSize.Height), 1, 10000);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            // A light from the eye, before the view moves the scene.
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_POSITION, new float[] { 0, 0, 1, 0 });
            Gl.glEnable(Gl.GL_LIGHT0);
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glColorMaterial(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT_AND_DIFFUSE);
            Gl.glEnable(Gl.GL_COLOR_MATERIAL);
            // Mesa leaves the material alone when glColor repeats the current colour, and a
            // colour restored by glPopAttrib does not reach the material: a colour that no draw
            // uses keeps the first glColor of each draw in the material.
            Gl.glColor4f(0, 0, 0, 0);
            Gl.glEnable(Gl.GL_NORMALIZE);
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            // The mesh binds its texture on unit 0; draws with no texture bound stay untextured.
            Gl.glActiveTexture(Gl.GL_TEXTURE0);
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Camera.Apply();

            Gl.glGetDoublev(Gl.GL_MODELVIEW_MATRIX, _modelview);
            Gl.glGetDoublev(Gl.GL_PROJECTION_MATRIX, _projection);
            Gl.glGetIntegerv(Gl.GL_VIEWPORT, _viewport);
        }

        public override void EndRender()
        {
            Glx.glXSwapBuffers(_display, _window);
        }

        public override void UnprojectRay(int x, int y, ref Vector3 from, ref Vector3 to)
        {
            from = unproject(x, y, 0);
            to = unproject(x, y, 1);
        }

        #endregion

        private Vector3 unproject(int x, int y, double depth)
        {
            double ox, oy, oz;
            Glu.gluUnProject(x, _viewport[3] - y - 1, depth, _modelview, _projection, _viewport, out ox, out oy, out oz);
            return new Vector3((float)ox, (float)oy, (float)oz);
        }
    }

    /// <summary>
    /// Vertices of type T and uint indices, drawn with the fields that T has: Position, Normal,
    /// Color and Texture.
    /// </summary>
    public unsafe abstract class VBORenderable<T> : Renderable where T : struct
    {
        #region Fields

        protected int _vertsCount;
        protected int _indicesCount;
        protected int _startVertexIndex;
        protected int _endVertexIndex;
        private IntPtr _vertexBuffer;
        private IntPtr _indexBuffer;
        private PrimitiveType _primitiveType = PrimitiveType.Triangles;

        #endregion

        #region Properties

        public PrimitiveType PrimitiveType
        {
            get { return _primitiveType; }
            set { _primitiveType = value; }
        }

        /// <summary>
        /// The bytes of one vertex.
        /// </summary>
        public int VertexSize
        {
            get { return Marshal.SizeOf(typeof(T)); }
        }

        /// <summary>
        /// False: the buffers stay in plain memory and are drawn as client arrays.
        /// </summary>
        public bool VBOSupported
        {
            get { return false; }
        }

        #endregion

        #region Buffers

        protected void createVertexBuffer()
        {
            releaseVertexBuffer();
            _vertexBuffer = allocate(_vertsCount * VertexSize);
        }

        protected void createIndexBuffer()
        {
            releaseIndexBuffer();
            _indexBuffer = allocate(_indicesCount * sizeof(uint));
        }

        /// <summary>
        /// Zeroed memory, as a new GL buffer object comes, so that indices a caller reserves but
        /// never writes name the first vertex.
        /// </summary>
        private static IntPtr allocate(int size)
        {
            size = System.Math.Max(1, size);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, buffer, size);
            return buffer;
        }

        protected void* mapVertexBuffer()
        {
            return (void*)_vertexBuffer;
        }

        protected uint* mapIndexBuffer()
        {
            return (uint*)_indexBuffer;
        }

        protected void unmapVertexBuffer()
        {
        }

        protected void unmapIndexBuffer()
        {
        }

        protected void releaseVertexBuffer()
        {
            if (_vertexBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(_vertexBuffer);
            _vertexBuffer = IntPtr.Zero;
        }

        protected void releaseIndexBuffer()
        {
            if (_indexBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(_indexBuffer);
            _indexBuffer = IntPtr.Zero;
        }

        #endregion

        /// <summary>
        /// Draws _indicesCount indices where there are any, else the vertices from
        /// _startVertexIndex up to _endVertexIndex.
        /// </summary>
        public override void Render(RenderSystemDrawArgs drawArgs)
        {
            if (_vertexBuffer == IntPtr.Zero)
                return;

            int stride = VertexSize;
            setArray("Position", Gl.GL_VERTEX_ARRAY, (p) => Gl.glVertexPointer(3, Gl.GL_FLOAT, stride, p));
            setArray("Normal", Gl.GL_NORMAL_ARRAY, (p) => Gl.glNormalPointer(Gl.GL_FLOAT, stride, p));
            setArray("Color", Gl.GL_COLOR_ARRAY, (p) => Gl.glColorPointer(3, Gl.GL_FLOAT, stride, p));
            setArray("Texture", Gl.GL_TEXTURE_COORD_ARRAY, (p) => Gl.glTexCoordPointer(2, Gl.GL_FLOAT, stride, p));

            int mode = _primitiveType == PrimitiveType.LineStrip ? Gl.GL_LINE_STRIP : Gl.GL_TRIANGLES;
            if (_indicesCount > 0 && _indexBuffer != IntPtr.Zero)
                Gl.glDrawElements(mode, _indicesCount, Gl.GL_UNSIGNED_INT, _indexBuffer);
            else if (_endVertexIndex > _startVertexIndex)
                Gl.glDrawArrays(mode, _startVertexIndex, _endVertexIndex - _startVertexIndex);

            Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glDisableClientState(Gl.GL_NORMAL_ARRAY);
            Gl.glDisableClientState(Gl.GL_COLOR_ARRAY);
            Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
        }

        private void setArray(string field, int array, Action<IntPtr> pointer)
        {
            if (typeof(T).GetField(field) == null)
                return;

            Gl.glEnableClientState(array);
            pointer(_vertexBuffer + (int)Marshal.OffsetOf(typeof(T), field));
        }
    }
}

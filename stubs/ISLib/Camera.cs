// Stand-in for the camera of the render library ISLib (ISLib.Drawing.RenderSystem.Cameras), which
// can't be had. Its view is translate(0, 0, -distance) * translate(EyePt) * rotation: EyePt moves
// the scene's point of interest to the origin, and the distance backs the eye away from it.
using System.Drawing;
using ISLib.Math;
using Tao.OpenGl;

namespace ISLib.Drawing.RenderSystem.Cameras
{
    public class CameraCreateArgs
    {
        private Vector3 _eyePt;

        public Vector3 EyePt
        {
            get { return _eyePt; }
            set { _eyePt = value; }
        }
    }

    /// <summary>
    /// Wheel: nearer or farther; left drag: turn about the view's centre; right or middle drag:
    /// move the scene across the view.
    /// </summary>
    public class Camera
    {
        private const float TurnPerPixel = 0.01f;
        private const float MovePerPixel = 0.002f;

        private Vector3 _eyePt;
        private Quaternion _rotation = new Quaternion();
        private float _distance = 220;
        private Point _lastMousePos;

        public Camera(CameraCreateArgs createArgs)
        {
            _eyePt = createArgs.EyePt;
        }

        public Vector3 EyePt
        {
            get { return _eyePt; }
            set { _eyePt = value; }
        }

        public void SetRotation(Quaternion rotation)
        {
            _rotation = rotation;
        }

        public void OnBeginDrag(DraggingUpdateArgs args)
        {
            _lastMousePos = args.MouseScreenPos;
        }

        public void OnDrag(DraggingUpdateArgs args)
        {
            float dx = args.MouseScreenPos.X - _lastMousePos.X;
            float dy = args.MouseScreenPos.Y - _lastMousePos.Y;
            _lastMousePos = args.MouseScreenPos;

            if ((args.Button & MouseButtonMask.Left) > 0)
            {
                Quaternion turn = Quaternion.FromAngleAxis(dy * TurnPerPixel, Vector3.UnitX)
                    * Quaternion.FromAngleAxis(dx * TurnPerPixel, new Vector3(0, 1, 0));
                _rotation = turn * _rotation;
                // The point at the view's centre stays there.
                _eyePt = turn.Rotate(_eyePt);
            }
            else if ((args.Button & (MouseButtonMask.Right | MouseButtonMask.Middle)) > 0)
            {
                float scale = _distance * MovePerPixel;
                _eyePt = _eyePt + new Vector3(dx * scale, -dy * scale, 0);
            }
        }

        public void OnEndDrag(DraggingUpdateArgs args)
        {
            _lastMousePos = args.MouseScreenPos;
        }

        public void OnWheelRotate(DraggingUpdateArgs args)
        {
            _distance *= (float)System.Math.Pow(0.999, args.WheelDelta);
        }

        /// <summary>
        /// Multiplies the view into the current GL matrix.
        /// </summary>
        internal void Apply()
        {
            Gl.glTranslatef(0, 0, -_distance);
            Gl.glTranslatef(_eyePt.x, _eyePt.y, _eyePt.z);
            Gl.glMultMatrixf(_rotation.ToMatrix());
        }
    }
}

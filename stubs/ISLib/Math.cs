// Replacement for the math of the render library ISLib (ISLib.Math), which can't be had: vectors,
// the quaternion the camera turns by, the plane and the helpers that milling, mesh optimizing and
// path picking call.
using System;

namespace ISLib.Math
{
    /// <summary>
    /// A point or direction in 3D.
    /// </summary>
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static readonly Vector3 UnitX = new Vector3(1, 0, 0);
        public static readonly Vector3 UnitZ = new Vector3(0, 0, 1);
        public static readonly Vector3 NegativeUnitZ = new Vector3(0, 0, -1);

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Length
        {
            get { return (float)System.Math.Sqrt(x * x + y * y + z * z); }
        }

        /// <summary>
        /// Scales this vector to length 1; a zero vector stays as it is.
        /// </summary>
        public void Normalize()
        {
            float length = Length;
            if (length > 0)
            {
                x /= length;
                y /= length;
                z /= length;
            }
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        internal static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
    }

    /// <summary>
    /// A texture coordinate.
    /// </summary>
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// A rotation. A new quaternion is the identity, no turn at all.
    /// </summary>
    public class Quaternion
    {
        private float _w = 1;
        private float _x;
        private float _y;
        private float _z;

        public Quaternion()
        {
        }

        private Quaternion(float w, float x, float y, float z)
        {
            _w = w;
            _x = x;
            _y = y;
            _z = z;
        }

        /// <summary>
        /// A turn of radians about axis, counter-clockwise looking down the axis.
        /// </summary>
        public static Quaternion FromAngleAxis(float radians, Vector3 axis)
        {
            axis.Normalize();
            float s = (float)System.Math.Sin(radians / 2);
            return new Quaternion((float)System.Math.Cos(radians / 2), axis.x * s, axis.y * s, axis.z * s);
        }

        /// <summary>
        /// (a * b) turns by b first, then by a.
        /// </summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a._w * b._w - a._x * b._x - a._y * b._y - a._z * b._z,
                a._w * b._x + a._x * b._w + a._y * b._z - a._z * b._y,
                a._w * b._y - a._x * b._z + a._y * b._w + a._z * b._x,
                a._w * b._z + a._x * b._y - a._y * b._x + a._z * b._w);
        }

        /// <summary>
        /// The rotation as a column-major 4 x 4 matrix, as OpenGL takes it.
        /// </summary>
        internal float[] ToMatrix()
        {
            float w = _w, x = _x, y = _y, z = _z;
            return new float[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y), 0,
                2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x), 0,
                2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y), 0,
                0, 0, 0, 1
            };
        }

        internal Vector3 Rotate(Vector3 v)
        {
            float[] m = ToMatrix();
            return new Vector3(m[0] * v.x + m[4] * v.y + m[8] * v.z,
                               m[1] * v.x + m[5] * v.y + m[9] * v.z,
                               m[2] * v.x + m[6] * v.y + m[10] * v.z);
        }
    }

    /// <summary>
    /// The plane through three points.
    /// </summary>
    public class Plane
    {
        private Vector3 _normal;
        private float _d;

        public Plane(Vector3 a, Vector3 b, Vector3 c)
        {
            _normal = Vector3.Cross(b - a, c - a);
            _normal.Normalize();
            _d = -Vector3.Dot(_normal, a);
        }

        internal float Distance(Vector3 p)
        {
            return Vector3.Dot(_normal, p) + _d;
        }
    }

    /// <summary>
    /// Small geometric helpers.
    /// </summary>
    public static class Utility
    {
        private const float Tolerance = 1e-4f;

        public static void SwapInt(ref int a, ref int b)
        {
            int tmp = a;
            a = b;
            b = tmp;
        }

        public static bool FloatEqual(float a, float b)
        {
            return System.Math.Abs(a - b) < Tolerance;
        }

        public static bool PointOnPlane(Plane plane, Vector3 point)
        {
            return System.Math.Abs(plane.Distance(point)) < Tolerance;
        }

        /// <summary>
        /// Finds the shortest segment pa-pb between line p1-p2 and line p3-p4; mua and mub are
        /// where pa and pb lie on them (0 at p1 or p3, 1 at p2 or p4). Returns the segment's
        /// length, or -1 where the lines are parallel or degenerate or pb falls outside p3-p4.
        /// </summary>
        public static float LineLineIntersect(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4,
            ref Vector3 pa, ref Vector3 pb, ref float mua, ref float mub)
        {
            Vector3 p13 = p1 - p3;
            Vector3 p43 = p4 - p3;
            Vector3 p21 = p2 - p1;
            double d1343 = Vector3.Dot(p13, p43);
            double d4321 = Vector3.Dot(p43, p21);
            double d1321 = Vector3.Dot(p13, p21);
            double d4343 = Vector3.Dot(p43, p43);
            double d2121 = Vector3.Dot(p21, p21);
            double denom = d2121 * d4343 - d4321 * d4321;
            if (d4343 < 1e-12 || d2121 < 1e-12 || System.Math.Abs(denom) < 1e-9 * d2121 * d4343)
                return -1;

            double a = (d1343 * d4321 - d1321 * d4343) / denom;
            double b = (d1343 + d4321 * a) / d4343;
            if (b < 0 || b > 1)
                return -1;

            mua = (float)a;
            mub = (float)b;
            pa = new Vector3(p1.x + mua * p21.x, p1.y + mua * p21.y, p1.z + mua * p21.z);
            pb = new Vector3(p3.x + mub * p43.x, p3.y + mub * p43.y, p3.z + mub * p43.z);
            return (pa - pb).Length;
        }
    }
}

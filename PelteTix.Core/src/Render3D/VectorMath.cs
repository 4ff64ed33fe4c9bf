using System;

namespace PelteTix.Core
{
    /// <summary>A point or direction in three dimensions.</summary>
    public readonly struct Vec3
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>The unit vector along this one; a zero vector stays zero rather than turning to NaN.</summary>
        public Vec3 Normalized()
        {
            double length = Length;
            return length > 0.0 ? new Vec3(X / length, Y / length, Z / length) : this;
        }

        public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vec3 Cross(Vec3 a, Vec3 b)
            => new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
    }

    /// <summary>A homogeneous point: the clip-space position a <see cref="Mat4"/> produces.</summary>
    public readonly struct Vec4
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public readonly double W;

        public Vec4(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }

    /// <summary>
    /// A 4x4 transform acting on column vectors: Mrc is row r, column c, so a point p maps to M·p and
    /// the translation sits in the last column (M03, M13, M23). Multiply(a, b) applies b first.
    /// </summary>
    public readonly struct Mat4
    {
        public readonly double M00, M01, M02, M03;
        public readonly double M10, M11, M12, M13;
        public readonly double M20, M21, M22, M23;
        public readonly double M30, M31, M32, M33;

        /// <summary>Entries in row order.</summary>
        public Mat4(double m00, double m01, double m02, double m03,
                    double m10, double m11, double m12, double m13,
                    double m20, double m21, double m22, double m23,
                    double m30, double m31, double m32, double m33)
        {
            M00 = m00; M01 = m01; M02 = m02; M03 = m03;
            M10 = m10; M11 = m11; M12 = m12; M13 = m13;
            M20 = m20; M21 = m21; M22 = m22; M23 = m23;
            M30 = m30; M31 = m31; M32 = m32; M33 = m33;
        }

        public static Mat4 Identity() => new Mat4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1);

        /// <summary>The product a·b: b is applied first, then a.</summary>
        public static Mat4 Multiply(Mat4 a, Mat4 b) => new Mat4(
            a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20 + a.M03 * b.M30,
            a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21 + a.M03 * b.M31,
            a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22 + a.M03 * b.M32,
            a.M00 * b.M03 + a.M01 * b.M13 + a.M02 * b.M23 + a.M03 * b.M33,

            a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20 + a.M13 * b.M30,
            a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31,
            a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32,
            a.M10 * b.M03 + a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33,

            a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20 + a.M23 * b.M30,
            a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31,
            a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32,
            a.M20 * b.M03 + a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33,

            a.M30 * b.M00 + a.M31 * b.M10 + a.M32 * b.M20 + a.M33 * b.M30,
            a.M30 * b.M01 + a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31,
            a.M30 * b.M02 + a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32,
            a.M30 * b.M03 + a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33);

        /// <summary>
        /// The world-to-eye transform. Its rows are the camera's right, up and back axes in world
        /// space, so the eye looks down -z; the last column moves the eye to the origin (M03 = -r·eye,
        /// M13 = -u·eye, M23 = f·eye with f the forward direction).
        /// </summary>
        public static Mat4 LookAt(Vec3 eye, Vec3 target, Vec3 up)
        {
            Vec3 f = (target - eye).Normalized();
            Vec3 r = Vec3.Cross(f, up).Normalized();
            Vec3 u = Vec3.Cross(r, f);
            return new Mat4(
                r.X, r.Y, r.Z, -Vec3.Dot(r, eye),
                u.X, u.Y, u.Z, -Vec3.Dot(u, eye),
                -f.X, -f.Y, -f.Z, Vec3.Dot(f, eye),
                0, 0, 0, 1);
        }

        /// <summary>
        /// The OpenGL perspective projection: eye space to clip space, with clip w = -z_eye (the
        /// distance in front of the eye) and depth mapped to -1 at near and +1 at far, so
        /// M22 = -(f+n)/(f-n) and M23 = -2fn/(f-n).
        /// </summary>
        /// <param name="fovY">Vertical field of view, in radians.</param>
        public static Mat4 Perspective(double fovY, double aspect, double near, double far)
        {
            double f = 1.0 / Math.Tan(fovY * 0.5);
            double depth = near - far;
            return new Mat4(
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, (far + near) / depth, 2.0 * far * near / depth,
                0, 0, -1, 0);
        }

        /// <summary>Rotation by <paramref name="angle"/> radians about the z axis, counter-clockwise seen from +z.</summary>
        public static Mat4 RotationZ(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Mat4(
                c, -s, 0, 0,
                s, c, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1);
        }

        /// <summary>
        /// Reflection in the plane that holds the z axis at azimuth <paramref name="phi"/>: an azimuth
        /// θ goes to 2φ - θ and z is unchanged.
        /// </summary>
        public static Mat4 MirrorAboutAxialPlane(double phi)
        {
            double c = Math.Cos(2.0 * phi), s = Math.Sin(2.0 * phi);
            return new Mat4(
                c, s, 0, 0,
                s, -c, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1);
        }

        /// <summary>The full homogeneous product with (p, 1), left undivided.</summary>
        public Vec4 TransformPoint(Vec3 p) => new Vec4(
            M00 * p.X + M01 * p.Y + M02 * p.Z + M03,
            M10 * p.X + M11 * p.Y + M12 * p.Z + M13,
            M20 * p.X + M21 * p.Y + M22 * p.Z + M23,
            M30 * p.X + M31 * p.Y + M32 * p.Z + M33);

        /// <summary>The upper 3x3 applied to a direction; translation does not move it.</summary>
        public Vec3 TransformDirection(Vec3 d) => new Vec3(
            M00 * d.X + M01 * d.Y + M02 * d.Z,
            M10 * d.X + M11 * d.Y + M12 * d.Z,
            M20 * d.X + M21 * d.Y + M22 * d.Z);

        /// <summary>Determinant of the upper 3x3: negative when the transform mirrors.</summary>
        public double UpperDeterminant()
            => M00 * (M11 * M22 - M12 * M21)
             - M01 * (M10 * M22 - M12 * M20)
             + M02 * (M10 * M21 - M11 * M20);
    }
}

// SoftwareRasterizer names this namespace in a using; the vector types above live in PelteTix.Core,
// where every Render3D file finds them without one.
namespace PelteTix.Core.Geometry
{
}

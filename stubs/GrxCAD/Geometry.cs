// Stand-in for the host CAD's .NET API (GrxCAD.Geometry), written for the calls this plug-in makes.
using System;
using System.Globalization;

namespace GrxCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Point3d
    {
        private const double Tolerance = 1e-10;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d matrix)
        {
            return matrix.Apply(this);
        }

        public Vector3d GetAsVector()
        {
            return new Vector3d(X, Y, Z);
        }

        public static Point3d operator +(Point3d point, Vector3d vector)
        {
            return new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= Tolerance;
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d other && this == other;
        }

        public override int GetHashCode()
        {
            return Math.Round(X, 6).GetHashCode() ^ (Math.Round(Y, 6).GetHashCode() * 31) ^ (Math.Round(Z, 6).GetHashCode() * 17);
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor)
        {
        }

        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Keeps the lower corner, the one the plug-in reads.</summary>
    public struct Extents3d
    {
        /// <summary>
        /// This stub drops max, so there is no MaxPoint; the host API's Extents3d keeps both
        /// corners and exposes MaxPoint.
        /// </summary>
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
        }

        public Point3d MinPoint { get; }

        internal Extents3d Add(Point3d p)
        {
            return new Extents3d(
                new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z)), p);
        }
    }

    /// <summary>
    /// An affine transform: a 3x3 linear part (rows r0..r2) and a translation (t).
    /// </summary>
    public struct Matrix3d
    {
        private readonly double a00, a01, a02, t0;
        private readonly double a10, a11, a12, t1;
        private readonly double a20, a21, a22, t2;

        private Matrix3d(double a00, double a01, double a02, double t0,
                         double a10, double a11, double a12, double t1,
                         double a20, double a21, double a22, double t2)
        {
            this.a00 = a00; this.a01 = a01; this.a02 = a02; this.t0 = t0;
            this.a10 = a10; this.a11 = a11; this.a12 = a12; this.t1 = t1;
            this.a20 = a20; this.a21 = a21; this.a22 = a22; this.t2 = t2;
        }

        public static Matrix3d Identity => new Matrix3d(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0);

        public static Matrix3d Displacement(Vector3d vector)
        {
            return new Matrix3d(1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z);
        }

        /// <summary>Rotation by angle (radians) about an axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double len = axis.Length;
            double x = axis.X / len, y = axis.Y / len, z = axis.Z / len;
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c;
            var r = new Matrix3d(
                c + x * x * k, x * y * k - z * s, x * z * k + y * s, 0,
                y * x * k + z * s, c + y * y * k, y * z * k - x * s, 0,
                z * x * k - y * s, z * y * k + x * s, c + z * z * k, 0);
            return AboutPoint(r, center);
        }

        internal static Matrix3d Scaling(Scale3d scale)
        {
            return new Matrix3d(scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0);
        }

        private static Matrix3d AboutPoint(Matrix3d m, Point3d center)
        {
            Vector3d v = center.GetAsVector();
            return Displacement(v) * m * Displacement(new Vector3d(-v.X, -v.Y, -v.Z));
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            return new Matrix3d(
                a.a00 * b.a00 + a.a01 * b.a10 + a.a02 * b.a20,
                a.a00 * b.a01 + a.a01 * b.a11 + a.a02 * b.a21,
                a.a00 * b.a02 + a.a01 * b.a12 + a.a02 * b.a22,
                a.a00 * b.t0 + a.a01 * b.t1 + a.a02 * b.t2 + a.t0,
                a.a10 * b.a00 + a.a11 * b.a10 + a.a12 * b.a20,
                a.a10 * b.a01 + a.a11 * b.a11 + a.a12 * b.a21,
                a.a10 * b.a02 + a.a11 * b.a12 + a.a12 * b.a22,
                a.a10 * b.t0 + a.a11 * b.t1 + a.a12 * b.t2 + a.t1,
                a.a20 * b.a00 + a.a21 * b.a10 + a.a22 * b.a20,
                a.a20 * b.a01 + a.a21 * b.a11 + a.a22 * b.a21,
                a.a20 * b.a02 + a.a21 * b.a12 + a.a22 * b.a22,
                a.a20 * b.t0 + a.a21 * b.t1 + a.a22 * b.t2 + a.t2);
        }

        public Matrix3d Inverse()
        {
            double c00 = a11 * a22 - a12 * a21;
            double c01 = a12 * a20 - a10 * a22;
            double c02 = a10 * a21 - a11 * a20;
            double det = a00 * c00 + a01 * c01 + a02 * c02;
            double d = 1.0 / det;
            double i00 = c00 * d, i01 = (a02 * a21 - a01 * a22) * d, i02 = (a01 * a12 - a02 * a11) * d;
            double i10 = c01 * d, i11 = (a00 * a22 - a02 * a20) * d, i12 = (a02 * a10 - a00 * a12) * d;
            double i20 = c02 * d, i21 = (a01 * a20 - a00 * a21) * d, i22 = (a00 * a11 - a01 * a10) * d;
            return new Matrix3d(
                i00, i01, i02, -(i00 * t0 + i01 * t1 + i02 * t2),
                i10, i11, i12, -(i10 * t0 + i11 * t1 + i12 * t2),
                i20, i21, i22, -(i20 * t0 + i21 * t1 + i22 * t2));
        }

        internal Point3d Apply(Point3d p)
        {
            return new Point3d(
                a00 * p.X + a01 * p.Y + a02 * p.Z + t0,
                a10 * p.X + a11 * p.Y + a12 * p.Z + t1,
                a20 * p.X + a21 * p.Y + a22 * p.Z + t2);
        }

        /// <summary>Angle in the XY plane that the transform turns the X axis by.</summary>
        internal double RotationAngle => Math.Atan2(a10, a00);

        /// <summary>Length the transform gives the X axis (the scale of a uniform transform).</summary>
        internal double ScaleFactor => Math.Sqrt(a00 * a00 + a10 * a10 + a20 * a20);

        /// <summary>Length the transform gives the Y axis.</summary>
        internal double ScaleFactorY => Math.Sqrt(a01 * a01 + a11 * a11 + a21 * a21);

        /// <summary>Length the transform gives the Z axis.</summary>
        internal double ScaleFactorZ => Math.Sqrt(a02 * a02 + a12 * a12 + a22 * a22);
    }

    /// <summary>Number formatting shared by the stand-in's ToString methods.</summary>
    internal static class Format
    {
        internal static string Number(double value)
        {
            // Adding 0.0 turns a rounded -0 into 0.
            return (Math.Round(value, 3) + 0.0).ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static string Point(double x, double y)
        {
            return "(" + Number(x) + "," + Number(y) + ")";
        }

        internal static string Point(double x, double y, double z)
        {
            return "(" + Number(x) + "," + Number(y) + "," + Number(z) + ")";
        }
    }
}

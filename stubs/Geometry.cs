// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry (the host's geometry library): real vector,
// point and matrix math for the members the project calls. Matrices are 4x4, row-major, acting on
// column vectors, with the translation in elements 3, 7 and 11.
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global => new Tolerance(1e-12, 1e-10);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>A zero-length vector comes back unchanged, as the host does.</summary>
        public Vector3d GetNormal() { var l = Length; return IsZeroLength() ? this : this / l; }
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance tolerance) => (this - v).Length <= tolerance.EqualVector;

        /// <summary>0 to π.</summary>
        public double GetAngleTo(Vector3d v)
        {
            double d = Length * v.Length;
            return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d)));
        }

        public Vector3d GetPerpendicularVector() => Matrix3d.ArbitraryXAxis(this);

        /// <summary>The translation does not apply to a vector.</summary>
        public Vector3d TransformBy(Matrix3d m)
        {
            var a = m.Elements;
            return new Vector3d(a[0] * X + a[1] * Y + a[2] * Z, a[4] * X + a[5] * Y + a[6] * Z, a[8] * X + a[9] * Y + a[10] * Z);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance tolerance) => DistanceTo(p) <= tolerance.EqualPoint;

        public Point3d TransformBy(Matrix3d m)
        {
            var a = m.Elements;
            return new Point3d(a[0] * X + a[1] * Y + a[2] * Z + a[3], a[4] * X + a[5] * Y + a[6] * Z + a[7], a[8] * X + a[9] * Y + a[10] * Z + a[11]);
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
    }

    public class CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) : this(origin, xAxis, yAxis, xAxis.CrossProduct(yAxis)) { }
        internal CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis;
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    public class Plane : IDisposable
    {
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        /// <summary>
        /// Dispose does nothing in this stub, whereas AutoCAD's Plane wraps a native object that
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public struct Matrix3d
    {
        readonly double[] m_elements;

        public Matrix3d(double[] elements)
        {
            if (elements == null || elements.Length != 16) throw new ArgumentException("eInvalidInput");
            m_elements = (double[])elements.Clone();
        }

        internal double[] Elements => m_elements ?? Identity.m_elements;

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double[] ToArray() => (double[])Elements.Clone();

        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                var a = Elements;
                return new CoordinateSystem3d(new Point3d(a[3], a[7], a[11]), new Vector3d(a[0], a[4], a[8]),
                    new Vector3d(a[1], a[5], a[9]), new Vector3d(a[2], a[6], a[10]));
            }
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.Elements; var y = b.Elements; var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        /// <summary>Answers other × this: this applies first, then other.</summary>
        public Matrix3d PreMultiplyBy(Matrix3d other) => other * this;

        public Matrix3d Inverse()
        {
            var a = ToArray(); var r = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c])) p = i;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new InvalidOperationException("eSingularMatrix");
                for (int j = 0; j < 4; j++)
                {
                    double t = a[c * 4 + j]; a[c * 4 + j] = a[p * 4 + j]; a[p * 4 + j] = t;
                    t = r[c * 4 + j]; r[c * 4 + j] = r[p * 4 + j]; r[p * 4 + j] = t;
                }
                double d = a[c * 4 + c];
                for (int j = 0; j < 4; j++) { a[c * 4 + j] /= d; r[c * 4 + j] /= d; }
                for (int i = 0; i < 4; i++)
                {
                    if (i == c) continue;
                    double f = a[i * 4 + c];
                    for (int j = 0; j < 4; j++) { a[i * 4 + j] -= f * a[c * 4 + j]; r[i * 4 + j] -= f * r[c * 4 + j]; }
                }
            }
            return new Matrix3d(r);
        }

        /// <summary>True when the three axes are perpendicular and of one length.</summary>
        public bool IsUniscaledOrtho()
        {
            var cs = CoordinateSystem3d;
            var a = Elements;
            double l = cs.Xaxis.Length, tol = 1e-10 * Math.Max(1, l * l);
            return l > 0 && a[12] == 0 && a[13] == 0 && a[14] == 0 && a[15] == 1
                && Math.Abs(cs.Yaxis.Length - l) <= 1e-10 * Math.Max(1, l) && Math.Abs(cs.Zaxis.Length - l) <= 1e-10 * Math.Max(1, l)
                && Math.Abs(cs.Xaxis.DotProduct(cs.Yaxis)) <= tol && Math.Abs(cs.Yaxis.DotProduct(cs.Zaxis)) <= tol
                && Math.Abs(cs.Zaxis.DotProduct(cs.Xaxis)) <= tol;
        }

        static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1.0 });

        public static Matrix3d Displacement(Vector3d v) => FromAxes(new Point3d(v.X, v.Y, v.Z), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

        public static Matrix3d Scaling(double scale, Point3d center)
        {
            var v = center - Point3d.Origin;
            return FromAxes(Point3d.Origin + v * (1 - scale), Vector3d.XAxis * scale, Vector3d.YAxis * scale, Vector3d.ZAxis * scale);
        }

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var k = axis.GetNormal();
            Func<Vector3d, Vector3d> rotate = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var about = FromAxes(Point3d.Origin, rotate(Vector3d.XAxis), rotate(Vector3d.YAxis), rotate(Vector3d.ZAxis));
            return Displacement(center - Point3d.Origin) * about * Displacement(Point3d.Origin - center);
        }

        /// <summary>Maps the first frame onto the second.</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            return FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();
        }

        /// <summary>The arbitrary axis algorithm of the DXF reference.</summary>
        internal static Vector3d ArbitraryXAxis(Vector3d normal)
        {
            var n = normal.GetNormal();
            var x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return x.GetNormal();
        }

        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));

        public static Matrix3d PlaneToWorld(Plane plane)
        {
            var z = plane.Normal;
            var x = ArbitraryXAxis(z);
            return FromAxes(plane.PointOnPlane, x, z.CrossProduct(x), z);
        }

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
    }

    /// <summary>
    /// Here a plain Collection, whereas AutoCAD's Point3dCollection is a DisposableWrapper over a
    /// native array.
    /// </summary>
    public class Point3dCollection : Collection<Point3d> { }

    public class Point2dCollection : Collection<Point2d> { }

    public class IntegerCollection : Collection<int> { }

    public class DoubleCollection : Collection<double>
    {
        public double[] ToArray() { var a = new double[Count]; CopyTo(a, 0); return a; }
    }
}

/*
 * Plain mutable holders for a point, a vector, a 4×4 matrix and a coordinate system, with no
 * arithmetic. Coordinates3D groups one Point3D origin with three Vector3D axes.
 */
namespace Dravidor.Business.Geometry
{
    public class Point3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class Vector3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// 16 values, row-major, starting as the identity.
    /// </summary>
    public class Matrix3D
    {
        public double[] Values { get; private set; }

        public Matrix3D()
        {
            // The ones sit at indices 0, 5, 10 and 15, the diagonal of a row-major 4×4 grid.
            Values = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }
    }

    public class Coordinates3D
    {
        public Point3D Origin { get; set; }
        public Vector3D XAxis { get; set; }
        public Vector3D YAxis { get; set; }
        public Vector3D ZAxis { get; set; }

        /// <summary>
        /// The default is the world system: the origin at zero and unit axes along X, Y and Z.
        /// </summary>
        public Coordinates3D() : this(new Point3D(0, 0, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1)) { }

        public Coordinates3D(Point3D origin, Vector3D xAxis, Vector3D yAxis, Vector3D zAxis)
        {
            // These are the objects passed in, not copies, so later changes to them also change
            // this system.
            Origin = origin;
            XAxis = xAxis;
            YAxis = yAxis;
            ZAxis = zAxis;
        }
    }
}

/*
 * Extension methods that reinterpret a vector as a point, and a point as a vector, keeping the
 * same X, Y and Z coordinates.
 */
using Autodesk.AutoCAD.Geometry;

namespace Dravidor.AutoCAD
{
    public static class CastExtensions
    {
        public static Point3d AsPoint3d(this Vector3d vector)
        {
            return new Point3d(vector.X, vector.Y, vector.Z);
        }

        public static Vector3d AsVector3d(this Point3d point)
        {
            return new Vector3d(point.X, point.Y, point.Z);
        }
    }
}

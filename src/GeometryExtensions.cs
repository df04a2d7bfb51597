/*
 * Converts between AutoCAD geometry types and the business-layer point, vector, matrix and
 * coordinate-frame types, field by field. Nothing is normalized along the way, so values
 * round-trip unchanged.
 */
using System;
using System.Linq;

using Autodesk.AutoCAD.Geometry;
using BizPoint3D = Dravidor.Business.Geometry.Point3D;
using BizVector3D = Dravidor.Business.Geometry.Vector3D;
using BizMatrix3D = Dravidor.Business.Geometry.Matrix3D;
using BizCoordinates3D = Dravidor.Business.Geometry.Coordinates3D;


namespace Dravidor.AutoCAD
{
    public static class GeometryExtensions
    {
        /// <summary>
        /// Buffer.BlockCopy counts bytes, so 16 doubles means 128 bytes; Values must hold at least
        /// 16 elements.
        /// </summary>
        public static Matrix3d AsMatrix3d(this BizMatrix3D xform3D)
        {
            var vals = new double[16];
            Buffer.BlockCopy(xform3D.Values, 0,vals, 0, vals.Length*sizeof(double));
            return new Matrix3d(vals);
        }

        public static BizMatrix3D AsMatrix3D(this Matrix3d xform)
        {
            var vals = xform.ToArray();
            var xform3D = new BizMatrix3D();
            // ToArray yields 16 values, and the new matrix's Values array must be at least that
            // long to receive them.
            Buffer.BlockCopy(vals, 0,xform3D.Values, 0, vals.Length * sizeof(double));
            return xform3D;
        }

        public static BizPoint3D AsPoint3D(this Point3d point)
        {
            return new BizPoint3D(point.X, point.Y, point.Z);
        }

        public static Point3d AsPoint3d(this BizPoint3D point)
        {
            return new Point3d(point.X, point.Y, point.Z);
        }

        public static BizVector3D AsVector3D(this Vector3d vector)
        {
            return new BizVector3D(vector.X, vector.Y, vector.Z);
        }

        public static Vector3d AsVector3d(this BizVector3D vector)
        {
            return new Vector3d(vector.X, vector.Y, vector.Z);
        }

        public static BizCoordinates3D AsCoordinates3D(this Coordinates coords)
        {
            var tmp = new BizCoordinates3D();

            tmp.Origin = coords.Origin.AsPoint3D();
            tmp.XAxis = coords.XAxis.AsVector3D();
            tmp.YAxis = coords.YAxis.AsVector3D();
            tmp.ZAxis = coords.ZAxis.AsVector3D();

            return tmp;
        }

        public static Coordinates AsCoordinates(this BizCoordinates3D coords3d)
        {
            // The constructor starts from WCS, but all four components are overwritten right away.
            var tmp = new Coordinates();

            tmp.Origin = coords3d.Origin.AsPoint3d();
            tmp.XAxis = coords3d.XAxis.AsVector3d();
            tmp.YAxis = coords3d.YAxis.AsVector3d();
            tmp.ZAxis = coords3d.ZAxis.AsVector3d();

            return tmp;
        }
    }
}

/*
 * Represents a 3D coordinate frame as an origin plus three axis vectors, all held in mutable
 * properties with no enforced invariant. Frames can be built from AutoCAD matrices, planes,
 * normals, three points, the business-layer Coordinates3D or the active editor's UCS; only the
 * three-point path re-squares the axes. Frames also yield alignment matrices, can be compared
 * within tolerance, transformed in place, and mapped onto another frame's axes by index (0 = X, 1
 * = Y, 2 = Z), matching the indexer.
 */
using System;
using System.Linq;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

using Dravidor.Business;
using BizPoint3D = Dravidor.Business.Geometry.Point3D;
using BizVector3D = Dravidor.Business.Geometry.Vector3D;
using BizMatrix3D = Dravidor.Business.Geometry.Matrix3D;
using BizCoordinates3D = Dravidor.Business.Geometry.Coordinates3D;

namespace Dravidor.AutoCAD
{
    public class Coordinates
    {
        /// <summary>
        /// A new instance is built on every read, so a caller that mutates the result cannot change
        /// what later readers get.
        /// </summary>
        public static Coordinates WCS { get { return new Coordinates(); } }

        public Point3d Origin { get; set; }

        public Vector3d XAxis { get; set; }

        public Vector3d YAxis { get; set; }

        public Vector3d ZAxis { get; set; }


        public Coordinates()
        {
            SetToWCS();
        }

        public Coordinates(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin;
            XAxis = xAxis;
            YAxis = yAxis;
            ZAxis = zAxis;
        }

        /// <summary>
        /// When zAxis is null, Z is the unnormalized cross product of X and Y, e.g. X = (2,0,0) and
        /// Y = (0,3,0) give Z = (0,0,6).
        /// </summary>
        public Coordinates(BizPoint3D origin, BizVector3D xAxis, BizVector3D yAxis, BizVector3D zAxis = null)
        {
            Origin = origin.AsPoint3d();
            XAxis = xAxis.AsVector3d();
            YAxis = yAxis.AsVector3d();
            if (zAxis != null)
                ZAxis = zAxis.AsVector3d();
            else
                ZAxis = XAxis.CrossProduct(YAxis);
        }

        public Coordinates(Point3d origin, Point3d pointOnX, Point3d pointOnY)
        {
            SetFrom(origin, pointOnX, pointOnY);
        }

        public Coordinates(Coordinates rhs)
        {
            SetFrom(rhs);
        }

        public Coordinates(Matrix3d xform)
        {
            SetFromMatrix(xform);
        }

        public Coordinates(Vector3d normal)
        {
            SetFromNormal(normal);
        }

        public Coordinates(Plane plane)
        {
            SetFromPlane(plane);
        }

        public Coordinates(Point3d pointOnPlane, Vector3d normal)
        {
            SetFromPlane(pointOnPlane, normal);
        }

        public Coordinates(BizCoordinates3D coords3D)
        {
            SetFrom(coords3D);
        }

        public void SetFrom(BizCoordinates3D coords3D)
        {
            Origin = coords3D.Origin.AsPoint3d();
            XAxis = coords3D.XAxis.AsVector3d();
            YAxis = coords3D.YAxis.AsVector3d();
            ZAxis = coords3D.ZAxis.AsVector3d();
        }

        public void SetFrom(Coordinates rhs)
        {
            Origin = rhs.Origin;
            XAxis = rhs.XAxis;
            YAxis = rhs.YAxis;
            ZAxis = rhs.ZAxis;
        }

        /// <summary>
        /// The axes are normalized and Z is taken from X × Y, then Y is re-squared if needed.
        /// Example: origin (0,0,0), pointOnX (2,0,0), pointOnY (1,1,0) give X = (1,0,0), Y ≈
        /// (0.707,0.707,0) and Z = (0,0,1); the frame is not orthogonal, so MakeUniScaledOrtho
        /// replaces Y with (0,1,0).
        /// </summary>
        public void SetFrom(Point3d origin, Point3d pointOnX, Point3d pointOnY)
        {
            Origin = origin;
            XAxis = (pointOnX - origin).GetNormal();
            YAxis = (pointOnY - origin).GetNormal();
            ZAxis = XAxis.CrossProduct(YAxis).GetNormal();

            EnsureUniScaledOrtho();
        }

        public void SetToWCS()
        {
            Origin = Point3d.Origin;
            XAxis = Vector3d.XAxis;
            YAxis = Vector3d.YAxis;
            ZAxis = Vector3d.ZAxis;
        }

        /// <summary>
        /// Needs an open active document; reads the editor's current UCS matrix and normalizes its
        /// axes.
        /// </summary>
        public void SetUcs()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            SetFromMatrix(ed.CurrentUserCoordinateSystem);
        }

        /// <summary>
        /// With normalize left true, any scale in the matrix is stripped from the axes while the
        /// origin keeps its translated position; pass false to keep the scaled axis lengths.
        /// </summary>
        public void SetFromMatrix(Matrix3d xform, bool normalize = true)
        {
            CoordinateSystem3d cs = xform.CoordinateSystem3d;

            Origin = cs.Origin;
            XAxis = cs.Xaxis;
            YAxis = cs.Yaxis;
            ZAxis = cs.Zaxis;

            if (normalize)
                Normalize();
        }

        /// <summary>
        /// The origin ends up at the world origin, and the in-plane X and Y directions are the ones
        /// AutoCAD picks for that normal.
        /// </summary>
        public void SetFromNormal(Vector3d normal)
        {
            Matrix3d xform = Matrix3d.PlaneToWorld(normal.GetNormal());
            SetFromMatrix(xform);
        }

        public void SetFromPlane(Plane plane)
        {
            Matrix3d xform = Matrix3d.PlaneToWorld(plane);
            SetFromMatrix(xform);
        }

        public void SetFromPlane(Point3d pointOnPlane, Vector3d normal)
        {
            // Plane is disposable, so it is released as soon as its matrix has been read.
            using (var plane = new Plane(pointOnPlane, normal.GetNormal()))
            {
                SetFromPlane(plane);
            }
        }

        public void Normalize()
        {
            XAxis = XAxis.GetNormal();
            YAxis = YAxis.GetNormal();
            ZAxis = ZAxis.GetNormal();
        }

        public void EnsureUniScaledOrtho()
        {
            if (!IsUniScaledOrtho)
                MakeUniScaledOrtho();
        }

        /// <summary>
        /// Z is kept as the leading direction, with a fallback to WCS Z if it normalizes to zero
        /// length. X is then projected into the plane perpendicular to Z, since (Z × X) × Z removes
        /// its Z component, and Y is rebuilt perpendicular to both. The dot-product sign checks
        /// keep each new axis on the same side as the old one, so a mirrored (left-handed) frame
        /// stays mirrored.
        /// </summary>
        public void MakeUniScaledOrtho()
        {
            ZAxis = ZAxis.GetNormal();
            if (ZAxis.IsZeroLength())
                ZAxis = Vector3d.ZAxis;

            XAxis = XAxis.GetNormal();
            if (XAxis.IsZeroLength())
                XAxis = Vector3d.XAxis;

            var yAxis1 = ZAxis.CrossProduct(XAxis).GetNormal();
            var xAxis1 = yAxis1.CrossProduct(ZAxis).GetNormal();
            if (yAxis1.DotProductRounded(YAxis) < 0)
                YAxis = -yAxis1;
            else
                YAxis = yAxis1;

            if (XAxis.DotProductRounded(xAxis1) < 0)
                XAxis = -xAxis1;
            else
                XAxis = xAxis1;
        }

        /// <summary>
        /// Origin does not affect the result: the test checks only that the axes are mutually
        /// perpendicular and of equal length, not that they are unit length.
        /// </summary>
        public bool IsUniScaledOrtho
        {
            get { return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Origin, XAxis, YAxis, ZAxis).IsUniscaledOrtho(); }
        }

        /// <summary>
        /// Objects that are not Coordinates fall back to the base reference comparison; Coordinates
        /// instances are compared within tolerance by IsSame.
        /// </summary>
        public override bool Equals(object obj)
        {
            var rhs = obj as Coordinates;
            if (rhs == null)
                return base.Equals(obj);

            return IsSame(rhs);
        }

        /// <summary>
        /// Sums the exact hash codes of the four components.
        /// </summary>
        public override int GetHashCode()
        {
            return Origin.GetHashCode() + XAxis.GetHashCode() + YAxis.GetHashCode() + ZAxis.GetHashCode();
        }

        /// <summary>
        /// Every component must match within AutoCAD's default tolerance; the first mismatch
        /// returns false.
        /// </summary>
        public bool IsSame(Coordinates rhs)
        {
            if (Origin.IsEqualTo(rhs.Origin))
                if (XAxis.IsEqualTo(rhs.XAxis))
                    if (YAxis.IsEqualTo(rhs.YAxis))
                        return (ZAxis.IsEqualTo(rhs.ZAxis));

            return false;
        }

        public static Matrix3d MakeMatrix(Coordinates from, Coordinates to)
        {
            return Matrix3dExtensions.AlignOrtho(from.Origin, from.XAxis, from.YAxis, from.ZAxis, to.Origin, to.XAxis, to.YAxis, to.ZAxis);
        }

        /// <summary>
        /// The source frame is WCS and the target is this frame, so a point at world (1,0,0) maps
        /// to Origin + XAxis. WcsToUcs below swaps the two frames.
        /// </summary>
        public Matrix3d UcsToWcs()
        {
            return Matrix3dExtensions.AlignOrtho(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Origin, XAxis, YAxis, ZAxis);
        }

        public Matrix3d WcsToUcs()
        {
            return Matrix3dExtensions.AlignOrtho(Origin, XAxis, YAxis, ZAxis, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
        }

        /// <summary>
        /// Mutates this instance. Vectors ignore the matrix's translation, and any scaling in xform
        /// is left on the axes because nothing renormalizes them.
        /// </summary>
        public void TransformBy(Matrix3d xform)
        {
            Origin = Origin.TransformBy(xform);
            XAxis = XAxis.TransformBy(xform);
            YAxis = YAxis.TransformBy(xform);
            ZAxis = ZAxis.TransformBy(xform);
        }

        public Coordinates GetTransformedCopy(Matrix3d xform)
        {
            var tmp = new Coordinates(this);
            tmp.TransformBy(xform);
            return tmp;
        }

        /// <summary>
        /// For each of this frame's X, Y and Z, returns the index of the axis of coords nearest in
        /// direction. Two entries can hold the same index.
        /// </summary>
        public int[] ClosestAxis(Coordinates coords)
        {
            return new int[] { coords.ChooseClosestAxis(XAxis), coords.ChooseClosestAxis(YAxis), coords.ChooseClosestAxis(ZAxis) };
        }

        /// <summary>
        /// Angles from GetAngleTo pass through GeometryHelper.Radians2PI, then anything over π/2 is
        /// folded, so an opposite direction counts as aligned. Example against WCS with vector
        /// (0,0,-1): the angles π/2, π/2 and π fold to π/2, π/2 and 0, giving index 2. Ties keep
        /// the lower index because the comparison is strict.
        /// </summary>
        public int ChooseClosestAxis(Vector3d vector)
        {
            var angles = new double[] { XAxis.GetAngleTo(vector), YAxis.GetAngleTo(vector), ZAxis.GetAngleTo(vector) };
            int closestIdx = 0;
            double closestAngle = double.PositiveInfinity;

            for (int ctr = 0; ctr < 3; ctr++)
            {
                double angle = angles[ctr];
                angle = GeometryHelper.Radians2PI(angle);
                if (angle > Math.PI / 2)
                    angle = Math.PI - angle;

                if (angle < closestAngle)
                {
                    closestIdx = ctr;
                    closestAngle = angle;
                }
            }

            return closestIdx;
        }

        /// <summary>
        /// Each axis is expressed in the plane of the given normal and its Z is dropped; the
        /// shortest in-plane remainder wins, which for unit axes is the axis most nearly parallel
        /// to the normal. Example with normal (0,0,1) on WCS: lengths 1, 1 and 0 give index 2.
        /// </summary>
        public int ShortestAxis(Vector3d normal)
        {
            var xform = Matrix3d.WorldToPlane(normal);
            int shortestIdx = 0;
            double shortestLen = double.PositiveInfinity;

            for (int ctr = 0; ctr < 3; ctr++)
            {
                Vector3d axis;
                switch (ctr)
                {
                    case 0:
                        axis = XAxis;
                        break;
                    case 1:
                        axis = YAxis;
                        break;
                    default:
                        axis = ZAxis;
                        break;
                }

                // Vector transforms ignore translation, so the plane's position does not matter
                // here.
                axis = axis.TransformBy(xform);
                var axis2d = new Vector2d(axis.X, axis.Y);
                double len = axis2d.Length;
                if (len < shortestLen)
                {
                    shortestIdx = ctr;
                    shortestLen = len;
                }
            }

            return shortestIdx;
        }

        /// <summary>
        /// Indices 0, 1 and 2 are X, Y and Z, the same numbering that ClosestAxis,
        /// ChooseClosestAxis and ShortestAxis return; any other index throws.
        /// </summary>
        public Vector3d this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return XAxis;
                    case 1:
                        return YAxis;
                    case 2:
                        return ZAxis;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0:
                        XAxis = value;
                        break;
                    case 1:
                        YAxis = value;
                        break;
                    case 2:
                        ZAxis = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Measures, within the plane normal to ZAxis, the angle from AutoCAD's default X direction
        /// for that plane to this frame's XAxis, using Trig.AngleOnPlane.
        /// </summary>
        public double GetRotationOnPlaneToWorld()
        {
            var plane = new Plane(Origin, ZAxis);
            var matrix = Matrix3d.PlaneToWorld(plane);
            plane.Dispose();
            var coords = matrix.CoordinateSystem3d;

            return Trig.AngleOnPlane(XAxis, coords.Xaxis, coords.Zaxis);
        }

        /// <summary>
        /// A negative dot product between X × Y and Z means a left-handed frame.
        /// </summary>
        public bool IsMirrored
        {
            get
            {
                var tmp = XAxis.CrossProduct(YAxis);
                return (tmp.DotProductRounded(ZAxis) < 0);
            }
        }

        /// <summary>
        /// Only origin, X and Y are passed on, so ZAxis, and with it any mirroring, is not carried
        /// over.
        /// </summary>
        public CoordinateSystem3d ToCoodinateSystem3d()
        {
            return new CoordinateSystem3d(Origin, XAxis, YAxis);
        }

        public static implicit operator CoordinateSystem3d(Coordinates coords)
        {
            return coords.ToCoodinateSystem3d();
        }

        public override string ToString()
        {
            // Numbers are formatted with the current culture; WCS yields
            // "O0,0,0;X1,0,0;Y0,1,0;Z0,0,1;".
            string tmplt = "{0}{1},{2},{3};";

            var name = new StringBuilder();
            name.AppendFormat(tmplt, 'O', Origin.X, Origin.Y, Origin.Z);
            name.AppendFormat(tmplt, 'X', XAxis.X, XAxis.Y, XAxis.Z);
            name.AppendFormat(tmplt, 'Y', YAxis.X, YAxis.Y, YAxis.Z);
            name.AppendFormat(tmplt, 'Z', ZAxis.X, ZAxis.Y, ZAxis.Z);

            return name.ToString();
        }

        public static implicit operator Coordinates(BizCoordinates3D coords3D)
        {
            return new Coordinates(coords3D);
        }

        /// <summary>
        /// Copies all four components as given, without normalizing.
        /// </summary>
        public static implicit operator BizCoordinates3D(Coordinates coords)
        {
            return new BizCoordinates3D(coords.Origin.AsPoint3D(), coords.XAxis.AsVector3D(), coords.YAxis.AsVector3D(), coords.ZAxis.AsVector3D());
        }

    }
}

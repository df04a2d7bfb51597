/*
 * Exercises the geometry helpers through their public calls: frames built from points, normals,
 * matrices and the business types, conversions between those types, vector and point helpers,
 * point collections and extents. Each fact builds small values whose expected results can be
 * worked out by hand, so the numbers in the asserts double as worked examples of each rule. The
 * helpers Open, Append, Output, Folder and Near come from Host. Host's fresh document, shared temp
 * folder and redirected console are why these facts run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dravidor.Business.Geometry;
using Xunit;
using static Dravidor.AutoCAD.Tests.Host;

namespace Dravidor.AutoCAD.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Checks unit length and mutual perpendicularity to nine decimal places. Handedness is not
        /// checked, so a mirrored frame also passes.
        /// </summary>
        static void AssertOrthonormal(Vector3d x, Vector3d y, Vector3d z)
        {
            Assert.Equal(1, x.Length, 9);
            Assert.Equal(1, y.Length, 9);
            Assert.Equal(1, z.Length, 9);
            Assert.Equal(0, x.DotProduct(y), 9);
            Assert.Equal(0, y.DotProduct(z), 9);
            Assert.Equal(0, z.DotProduct(x), 9);
        }

        [Fact]
        public void A_frame_from_three_points_that_are_not_square_comes_out_orthonormal_with_Z_kept()
        {
            // The third point (2,2,0) is not square to the X direction (2,0,0). The expected
            // string shows Y coming out as (0,1,0), so only the part of (1,1,0) across X is kept.
            var frame = new Coordinates(new Point3d(1, 1, 0), new Point3d(3, 1, 0), new Point3d(2, 2, 0));
            AssertOrthonormal(frame.XAxis, frame.YAxis, frame.ZAxis);
            Near(Vector3d.ZAxis, frame.ZAxis);
            Near(Vector3d.XAxis, frame.XAxis);
            Assert.True(frame.IsUniScaledOrtho);
            Assert.Equal("O1,1,0;X1,0,0;Y0,1,0;Z0,0,1;", frame.ToString());
        }

        [Fact]
        public void MakeUniScaledOrtho_replaces_zero_axes_and_keeps_a_mirrored_frame_mirrored()
        {
            // Both X and Z are zero here. After MakeUniScaledOrtho the frame must match WCS
            // exactly, so the zero axes are rebuilt around the surviving Y.
            var zero = new Coordinates(Point3d.Origin, new Vector3d(0, 0, 0), Vector3d.YAxis, new Vector3d(0, 0, 0));
            zero.MakeUniScaledOrtho();
            Assert.True(zero.IsSame(Coordinates.WCS));

            // (2,2,0)×(1,-1,0) = (0,0,-4), which points against the given Z, so the frame is
            // left-handed. Normalising must keep that sign and give X and Y lengths of √0.5.
            var mirrored = new Coordinates(Point3d.Origin, new Vector3d(2, 2, 0), new Vector3d(1, -1, 0), Vector3d.ZAxis);
            Assert.True(mirrored.IsMirrored);
            mirrored.MakeUniScaledOrtho();
            Assert.True(mirrored.IsMirrored);
            Near(new Vector3d(Math.Sqrt(0.5), Math.Sqrt(0.5), 0), mirrored.XAxis);
            Near(new Vector3d(Math.Sqrt(0.5), -Math.Sqrt(0.5), 0), mirrored.YAxis);
        }

        [Fact]
        public void WcsToUcs_of_a_moved_and_rotated_frame_maps_its_origin_to_zero()
        {
            // The frame is rotated π/6 about world Z before its origin is moved.
            // GetRotationOnPlaneToWorld should then report exactly that angle.
            var frame = Coordinates.WCS.GetTransformedCopy(Matrix3d.Rotation(Math.PI / 6, Vector3d.ZAxis, Point3d.Origin));
            frame.Origin = new Point3d(5, 6, 7);
            Near(Point3d.Origin, frame.Origin.TransformBy(frame.WcsToUcs()));
            Near(new Point3d(5, 6, 7), Point3d.Origin.TransformBy(frame.UcsToWcs()));
            Near(frame.XAxis, Vector3d.XAxis.TransformBy(Coordinates.MakeMatrix(Coordinates.WCS, frame)));
            Assert.Equal(Math.PI / 6, frame.GetRotationOnPlaneToWorld(), 9);
            Assert.True(new Coordinates(frame.UcsToWcs()).IsSame(frame));
            Assert.Equal(frame, new Coordinates(frame));
            // Pushes the frame into the editor's current UCS, and SetUcs must read the same frame
            // back. This needs a document opened by Open.
            Open().Editor.CurrentUserCoordinateSystem = frame.UcsToWcs();
            var ucs = new Coordinates();
            ucs.SetUcs();
            Assert.True(ucs.IsSame(frame));
        }

        [Fact]
        public void Axis_choices_fold_opposite_directions_and_break_ties_to_the_lower_index()
        {
            var wcs = Coordinates.WCS;
            // Vector (-1,0,0) picks axis 0 just like +X, so a direction and its opposite count as
            // the same axis.
            Assert.Equal(2, wcs.ShortestAxis(Vector3d.ZAxis));
            Assert.Equal(0, wcs.ShortestAxis(new Vector3d(-1, 0, 0)));
            // The vector (1,1,0) is equally close to X and Y, and the lower index 0 wins.
            Assert.Equal(0, wcs.ChooseClosestAxis(new Vector3d(1, 1, 0)));
            Assert.Equal(2, wcs.ChooseClosestAxis(new Vector3d(0.1, 0, -1)));
            // Axes here are X=world Y and Y=world -X. ClosestAxis maps axis 0 to world index 1 and
            // axis 1, folded, to world index 0.
            var turned = new Coordinates(Point3d.Origin, Vector3d.YAxis, -Vector3d.XAxis, Vector3d.ZAxis);
            Assert.Equal(new[] { 1, 0, 2 }, turned.ClosestAxis(wcs));
            Assert.Equal(Vector3d.YAxis, turned[0]);
            Assert.Throws<IndexOutOfRangeException>(() => turned[3]);
        }

        [Fact]
        public void Frames_come_from_normals_planes_and_business_types()
        {
            // The normal's length 3 is dropped, so Z comes out as unit -Y. X is expected to stay
            // world X.
            var normal = new Vector3d(0, -3, 0);
            var fromNormal = new Coordinates(normal);
            Near(-Vector3d.YAxis, fromNormal.ZAxis);
            Near(Vector3d.XAxis, fromNormal.XAxis);
            var onPlane = new Coordinates(new Point3d(0, 4, 0), normal);
            Near(new Point3d(0, 4, 0), onPlane.Origin);
            Assert.True(onPlane.IsUniScaledOrtho);

            // The business constructor takes X (2,0,0) and Y (0,3,0) and keeps their lengths. Z is
            // their cross product (0,0,6), not a unit vector.
            var business = new Coordinates(new Point3D(1, 2, 3), new Vector3D(2, 0, 0), new Vector3D(0, 3, 0));
            Near(new Vector3d(0, 0, 6), business.ZAxis);
            // Implicit conversions run both ways between Coordinates and Coordinates3D, and to
            // CoordinateSystem3d. Each hop must keep the origin and axes.
            Coordinates3D back = business;
            Assert.Equal(6, back.ZAxis.Z);
            Coordinates again = back;
            Assert.True(again.IsSame(business));
            Assert.True(business.AsCoordinates3D().AsCoordinates().IsSame(business));
            CoordinateSystem3d cs = business;
            Near(new Point3d(1, 2, 3), cs.Origin);
        }

        [Fact]
        public void Conversions_keep_every_value()
        {
            var m = Matrix3d.Displacement(new Vector3d(4, 5, 6)) * Matrix3d.Rotation(1, new Vector3d(1, 2, 3), Point3d.Origin);
            var business = m.AsMatrix3D();
            // Values[3] holds 4, the X translation, so the business matrix uses the same row-major
            // order as ToArray.
            Assert.Equal(4, business.Values[3]);
            Assert.Equal(m.ToArray(), business.AsMatrix3d().ToArray());
            var p = new Point3d(1, 2, 3).AsPoint3D().AsPoint3d();
            Assert.Equal(new Point3d(1, 2, 3), p);
            Assert.Equal(new Vector3d(1, 2, 3), new Vector3d(1, 2, 3).AsVector3D().AsVector3d());
            Assert.Equal(new Vector3d(1, 2, 3), p.AsVector3d());
            Assert.Equal(p, p.AsVector3d().AsPoint3d());
        }

        [Fact]
        public void ForceUniscaledOrtho_of_a_skewed_matrix_is_orthonormal_and_keeps_its_translation()
        {
            // Row-major values give origin (7,8,9) and axes X (2,0,0), Y (1,3,0), Z (0,0,4). Y
            // leans toward X and the three lengths differ.
            var skewed = new Matrix3d(new double[] { 2, 1, 0, 7, 0, 3, 0, 8, 0, 0, 4, 9, 0, 0, 0, 1 });
            Assert.False(skewed.IsUniscaledOrtho());
            var fixedUp = skewed.MakeUniscaledOrtho();
            var cs = fixedUp.CoordinateSystem3d;
            AssertOrthonormal(cs.Xaxis, cs.Yaxis, cs.Zaxis);
            Near(new Point3d(7, 8, 9), cs.Origin);
            Near(Vector3d.ZAxis, cs.Zaxis);
            // A uniform scale of 2 already counts as uniscaled-ortho. MakeUniscaledOrtho must then
            // return it unchanged rather than shrink it to unit axes.
            var scaled = Matrix3d.Scaling(2, Point3d.Origin);
            Assert.Equal(new[] { 2.0, 2.0, 2.0 }, scaled.GetAxisLengths());
            Assert.Equal(scaled.ToArray(), scaled.MakeUniscaledOrtho().ToArray());
            // The source X axis is stretched to length 2, yet the aligning matrix must still come
            // out uniscaled-ortho.
            var aligned = Matrix3dExtensions.AlignOrtho(Point3d.Origin, Vector3d.XAxis * 2, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
            Assert.True(aligned.IsUniscaledOrtho());
        }

        [Fact]
        public void Vector_helpers_measure_round_and_align()
        {
            // A zero vector yields cosine 0 rather than NaN.
            Assert.Equal(0, new Vector3d().CosineTo(Vector3d.XAxis));
            Assert.Equal(-1, new Vector3d(-2, 0, 0).CosineTo(Vector3d.XAxis), 12);
            // The expected result is 1 even though the target points along -Y.
            Assert.Equal(1, Vector3d.XAxis.SineTo(new Vector3d(0, -5, 0)), 12);
            Assert.True(new Vector3d(1, 2, 3).IsEqualXY(new Vector3d(1, 2, 9)));
            Assert.False(new Vector3d(1, 2, 3).IsEqualXY(new Vector3d(1, 2.1, 3)));
            Assert.Equal(0, new Vector3d(1, 1e-13, 0).DotProductRounded(Vector3d.YAxis));
            Assert.Equal(1.5, new Vector3d(1.4, 0, 0).DotProduct(Vector3d.XAxis, 0.5));
            var v = new Vector3d(1, 2, -3);
            // ToMatrix3d turns the direction of v onto world X.
            Near(Vector3d.XAxis, v.GetNormal().TransformBy(v.ToMatrix3d()));
        }

        [Fact]
        public void Point_helpers_compute_midpoints_polar_points_and_snaps()
        {
            Assert.Equal(new Point3d(1, 2, 3), new Point3d(0, 0, 0).MidPoint(new Point3d(2, 4, 6)));
            Assert.Equal(new Point3d(1, 2, 0), new Point3d(1, 2, 3).XYPoint());
            Assert.Equal(5, new Point3d(0, 0, 5).XYDistance(new Point3d(3, 4, -1)));
            Assert.Equal(new Point2d(1, 2), new Point3d(1, 2, 3).AsPoint2d());
            // Polar(angle, distance) moves in XY and keeps Z: (1,1,7) at π/2, distance 2, gives
            // (1,3,7). The three-argument form with elevation π/2 moves straight up to (1,1,9).
            Near(new Point3d(1, 3, 7), new Point3d(1, 1, 7).Polar(Math.PI / 2, 2));
            Near(new Point3d(1, 1, 9), new Point3d(1, 1, 7).Polar(0, Math.PI / 2, 2));
            Near(new Point3d(3, 0, 0), new Point3d(3, 4, 5).SnapToLine(Point3d.Origin, new Vector3d(2, 0, 0)));
            // The line through the origin and (1,1,0) has unit direction (1,1,0)/√2. (4,0,0)
            // projects to 4/√2 along it, which is (2,2,0).
            Near(new Point3d(2, 2, 0), new Point3d(4, 0, 0).SnapToLine(Point3d.Origin, new Point3d(1, 1, 0)));
            Assert.False(new Point3d(double.NaN, 0, 0).IsValid());
            Assert.True(new Point3d(1, 2, 3).IsValid());
            Assert.Equal(new Point2d(2, 1), new Point2d(0, 0).MidPoint(new Point2d(4, 2)));
            Assert.Equal(new Point3d(4, 2, 0), new Point2d(4, 2).AsPoint3d());
            Assert.Equal(3, new Point2d(1, 1).Polar(Math.PI / 2, 2).Y, 12);

            var file = Path.Combine(Folder, "points.bin");
            // Each point is appended as three doubles of 8 bytes, so two points make 48 bytes.
            // Offset 40 is the sixth double, the Z of the second point, which is 6.
            new Point3d(1, 2, 3).WriteToFile(file, FileMode.Append);
            new Point3d(4, 5, 6).WriteToFile(file, FileMode.Append);
            var bytes = File.ReadAllBytes(file);
            Assert.Equal(48, bytes.Length);
            Assert.Equal(6.0, BitConverter.ToDouble(bytes, 40));
        }

        [Fact]
        public void Point_collections_find_compare_merge_and_flatten()
        {
            // The second value, 0.1, is the point tolerance. 2.05 lies 0.05 from index 1 and is
            // found, while 2.2 lies 0.2 away and is not.
            var tolerance = new Tolerance(1e-6, 0.1);
            var points = new Point3dCollection { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(-2, 0, 5) };
            Assert.Equal(1, points.Find(new Point3d(2.05, 0, 0), tolerance));
            Assert.False(points.Has(new Point3d(2.2, 0, 0), tolerance));
            Assert.Equal(1, points.FindClosestTo(new Point3d(1.9, 0, 0)));
            // (1,0,0) is distance 1 from both index 0 and index 1, and the lower index wins. An
            // empty collection gives -1.
            Assert.Equal(0, points.FindClosestTo(new Point3d(1, 0, 0)));
            Assert.Equal(-1, new Point3dCollection().FindClosestTo(Point3d.Origin));

            // Called on null, IsEqualTo treats two nulls as equal and null against a list as
            // unequal.
            Assert.True(((Point3dCollection)null).IsEqualTo(null, tolerance));
            Assert.False(points.IsEqualTo(null, tolerance));
            var reversed = new Point3dCollection { points[2], points[1], points[0] };
            // Order matters, so the same points reversed are not equal.
            Assert.False(points.IsEqualTo(reversed, tolerance));

            var merged = new Point3dCollection();
            // 1.01 is within 0.1 of 1, so it is dropped and two points remain.
            merged.AddUnique(new Point3dCollection { new Point3d(1, 0, 0), new Point3d(1.01, 0, 0), new Point3d(3, 0, 0) }, tolerance);
            Assert.Equal(2, merged.Count);
            merged.SetFrom(points);
            Assert.True(merged.IsEqualTo(points, tolerance));
            // SetFrom replaces the contents and AppendFrom adds, so 3+3 gives 6. TransformBy then
            // changes the points in place.
            merged.AppendFrom(points);
            Assert.Equal(6, merged.Count);
            merged.TransformBy(Matrix3d.Displacement(new Vector3d(0, 1, 0)));
            Assert.Equal(new Point3d(2, 1, 0), merged[1]);
            Assert.Equal(new Point2d(-2, 0), points.AsPoint2dCollection()[2]);
            // The conversion to 2D drops Z, so a pure Z displacement leaves the result unchanged.
            Assert.Equal(new Point2d(-2, 0), points.AsPoint2dCollection(Matrix3d.Displacement(new Vector3d(0, 0, 9)))[2]);

            var doubles = new DoubleCollection { 3, -1, 2 };
            doubles.Sort();
            Assert.Equal(new[] { -1.0, 2, 3 }, doubles.ToArray());
        }

        [Fact]
        public void Extents_measure_grow_and_skip_the_null_extents()
        {
            // Opens an empty drawing first. The later Append calls name no database.
            Open();
            var box = new Extents3d(new Point3d(1, 2, 3), new Point3d(5, 8, 4));
            Assert.True(Extents3dExtensions.NULL.IsNull());
            Assert.Equal(0, Extents3dExtensions.NULL.DeltaX());
            Assert.Equal(new Point3d(3, 5, 3.5), box.MidPoint());
            Assert.Equal(new Point3d(4, 6, 1), box.Delta());
            Assert.Equal(4, box.DeltaX());
            Assert.Equal(1, box.DeltaZ());
            Assert.Equal(0, box.XYExtents().MinPoint.Z);
            Assert.True(new Extents3d(new Point3d(1, 1, 1), new Point3d(1, 1, 1)).IsEmpty());
            // A point 1e-11 beyond MaxPoint.X still counts as inside, while 0.1 beyond does not.
            // IsInRangeY takes its own tolerance.
            Assert.True(box.IsInRangeXYZ(new Point3d(5 + 1e-11, 2, 3)));
            Assert.False(box.IsInRangeXY(new Point3d(5.1, 2, 3)));
            Assert.True(box.IsInRangeY(8.05, 0.1));

            var grown = box.AddIfNotNull(new Line(new Point3d(0, 0, 0), new Point3d(1, 1, 1)));
            Assert.Equal(new Point3d(0, 0, 0), grown.MinPoint);
            Assert.Equal(box, box.AddIfNotNull(Extents3dExtensions.NULL));
            Assert.Equal(box, Extents3dExtensions.NULL.AddIfNotNull(box));
            // A ray has no finite extents, so AddIfNotNull writes a message containing
            // eInvalidExtents to the console. The box comes back unchanged.
            var output = Output(() => Assert.Equal(box, box.AddIfNotNull(new Ray { BasePoint = Point3d.Origin, UnitDir = Vector3d.XAxis })));
            Assert.Contains("eInvalidExtents", output);
            // A block reference with a null block still adds its insertion point (9,9,9). Starting
            // from NULL, that gives a single-point extents.
            var empty = new BlockReference(new Point3d(9, 9, 9), ObjectId.Null);
            Assert.Equal(new Point3d(9, 9, 9), box.AddIfNotNull(empty).MaxPoint);
            var point = new Extents3d(new Point3d(9, 9, 9), new Point3d(9, 9, 9));
            Assert.Equal(point, Extents3dExtensions.NULL.AddIfNotNull(empty));
            var line = Append(new Line(new Point3d(10, 10, 10), new Point3d(12, 12, 12)));
            var reference = Append(new BlockReference(new Point3d(9, 9, 9), ObjectId.Null));
            var both = new Extents3d(new Point3d(9, 9, 9), new Point3d(12, 12, 12));
            // Both orders must give the same union, so the result does not depend on which id
            // comes first.
            Assert.Equal(both, new ObjectIdCollection { reference, line }.CalcExtents());
            Assert.Equal(both, new ObjectIdCollection { line, reference }.CalcExtents());

            // SmartTransformBy returns moved extents, and the source box keeps its old MinPoint.
            var moved = box.SmartTransformBy(Matrix3d.Displacement(new Vector3d(10, 0, 0)));
            Assert.Equal(new Point3d(11, 2, 3), moved.MinPoint);
            Assert.Equal(new Point3d(1, 2, 3), box.MinPoint);
        }
    }
}

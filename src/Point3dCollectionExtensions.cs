/*
 * Extension helpers for searching, comparing, merging, transforming and flattening
 * Point3dCollection instances. Lookups compare points with a Tolerance supplied by the caller and
 * return an index, or -1 when nothing matches. Has and AddUnique build on Find, and SetFrom builds
 * on AppendFrom.
 */
using Autodesk.AutoCAD.Geometry;
using System;

namespace Dravidor.AutoCAD
{
    public static class Point3dCollectionExtensions
    {
        /// <summary>
        /// Scans linearly and returns the first index whose point lies within tolerance of the
        /// given point; returns -1 when nothing matches or the collection is empty.
        /// </summary>
        public static int Find(this Point3dCollection points, Point3d point, Tolerance tolerance)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].IsEqualTo(point, tolerance))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the nearest point, or -1 when the collection is empty. The strict
        /// comparison keeps the earliest of equally near points: for (0,0,0), (2,0,0), (1,0,0) and
        /// query (1.5,0,0), the distances 1.5, 0.5, 0.5 give index 1.
        /// </summary>
        public static int FindClosestTo(this Point3dCollection points, Point3d point)
        {
            int index = -1;
            double distance = double.PositiveInfinity;
            for (int i = 0, n = points.Count; i < n; i++)
            {
                double d = point.DistanceTo(points[i]);
                if (d < distance)
                {
                    distance = d;
                    index = i;
                }
            }
            return index;
        }

        public static bool Has(this Point3dCollection points, Point3d point, Tolerance tolerance)
        {
            return Find(points, point, tolerance) >= 0;
        }

        /// <summary>
        /// Two null collections are equal, and one null is not. Otherwise the counts must match and
        /// the points are compared pairwise in order, so the same points in a different order are
        /// unequal.
        /// </summary>
        public static bool IsEqualTo(this Point3dCollection leftPoints, Point3dCollection rightPoints, Tolerance tolerance)
        {
            if (leftPoints == null)
            {
                if (rightPoints == null)
                    return true;
                return false;
            }
            if (rightPoints == null)
                return false;

            if (leftPoints.Count != rightPoints.Count)
                return false;

            int n = leftPoints.Count;
            for (int i = 0; i < n; ++i)
            {
                if (!leftPoints[i].IsEqualTo(rightPoints[i], tolerance))
                    return false;
            }

            return true;
        }

        public static void AppendFrom(this Point3dCollection points, Point3dCollection list)
        {
            foreach (Point3d point in list)
                points.Add(point);
        }

        /// <summary>
        /// Each candidate is checked against the target as it grows, so points within tolerance of
        /// each other inside the source are added only once, keeping the first.
        /// </summary>
        public static void AddUnique(this Point3dCollection points, Point3dCollection list, Tolerance tolerance)
        {
            foreach (Point3d point in list)
            {
                if (Find(points, point, tolerance) < 0)
                    points.Add(point);
            }
        }

        public static void SetFrom(this Point3dCollection points, Point3dCollection list)
        {
            points.Clear();
            AppendFrom(points, list);
        }

        public static void TransformBy(this Point3dCollection points, Matrix3d xform)
        {
            if (points != null)
            {
                for (int i = 0, n = points.Count; i < n; ++i)
                    points[i] = points[i].TransformBy(xform);
            }
        }

        public static Point2dCollection AsPoint2dCollection(this Point3dCollection points)
        {
            Point2dCollection result = new Point2dCollection();
            foreach (Point3d point in points)
                result.Add(new Point2d(point.X, point.Y));
            return result;
        }

        /// <summary>
        /// The transform is applied before Z is dropped, so X and Y come from the transformed
        /// point.
        /// </summary>
        public static Point2dCollection AsPoint2dCollection(this Point3dCollection points, Matrix3d xform)
        {
            Point2dCollection result = new Point2dCollection();
            foreach (Point3d p in points)
            {
                var point = p.TransformBy(xform);
                result.Add(new Point2d(point.X, point.Y));
            }
            return result;
        }
    }
}

/*
 * Point helpers: midpoints, flattening to XY, planar distance, polar offsets in radians and binary
 * output. Snapping to a line is handed on to GeometryTools.
 */
using System;
using System.IO;

using Autodesk.AutoCAD.Geometry;


namespace Dravidor.AutoCAD
{
  public static class Point3dExtensions
  {
    #region Methods
    public static Point3d MidPoint(this Point3d pt1, Point3d pt2)
    {
      double x = (pt1.X+pt2.X)/2.0;
      double y = (pt1.Y+pt2.Y)/2.0;
      double z = (pt1.Z+pt2.Z)/2.0;

      return new Point3d(x, y, z);
    }

    /// <summary>
    /// Drops Z to zero, keeping X and Y.
    /// </summary>
    public static Point3d XYPoint(this Point3d point)
    {
      return new Point3d(point.X, point.Y, 0.0);
    }

    /// <summary>
    /// Planar distance, e.g. (0,0,5) to (3,4,-2) is 5, since Z is ignored.
    /// </summary>
    public static double XYDistance(this Point3d point, Point3d other)
    {
      double x = point.X - other.X;
      double y = point.Y - other.Y;
      return Math.Sqrt(x*x + y*y);
    }

    public static Point2d AsPoint2d(this Point3d point)
    {
      return new Point2d(point.X, point.Y);
    }

    /// <summary>
    /// Offsets in the XY plane by an angle in radians; Z is kept.
    /// </summary>
    public static Point3d Polar(this Point3d point, double angle, double distance)
    {
      double x = point.X + Math.Cos(angle)*distance;
      double y = point.Y + Math.Sin(angle)*distance;
      return new Point3d(x, y, point.Z);
    }

    /// <summary>
    /// xyAngle turns within the XY plane and xzAngle lifts out of it. The horizontal reach is
    /// distance × cos(xzAngle), so xzAngle = π/2 moves the point straight up by distance.
    /// </summary>
    public static Point3d Polar(this Point3d point, double xyAngle, double xzAngle, double distance)
    {
      double sinA1 = Math.Sin(xyAngle);
      double cosA1 = Math.Cos(xyAngle);

      double sinA2 = Math.Sin(xzAngle);
      double cosA2 = Math.Cos(xzAngle);

      double x = point.X + distance * cosA1 * cosA2;
      double y = point.Y + distance * sinA1 * cosA2;
      double z = point.Z + distance * sinA2;

      return new Point3d(x, y, z);
    }

    /// <summary>
    /// Writes X, Y and Z as three 8-byte doubles. Disposing the writer also closes the file stream.
    /// Errors are shown, not thrown.
    /// </summary>
    public static void WriteToFile(this Point3d point, string filename, FileMode mode)
    {
      try
      {
        var f = File.Open(filename, mode);

        using (var writer = new BinaryWriter(f))
        {
          writer.Write(point.X);
          writer.Write(point.Y);
          writer.Write(point.Z);
        }
      }
      catch (Exception ex)
      {
        MessageTools.ShowException(ex, null);
      }
    }

    public static Point3d SnapToLine(this Point3d point, Point3d linePoint, Vector3d lineVector)
    {
      return GeometryTools.SnapToLine(point, linePoint, lineVector);
    }

    public static Point3d SnapToLine(this Point3d point, Point3d lineStartPoint, Point3d lineEndPoint)
    {
      return GeometryTools.SnapToLine(point, lineStartPoint, lineEndPoint);
    }

    /// <summary>
    /// False if any coordinate is NaN or infinite.
    /// </summary>
    public static bool IsValid(this Point3d point)
    {
      if (double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y) || double.IsNaN(point.Z) || double.IsInfinity(point.Z))
        return false;
      else
        return true;
    }
    #endregion
  }

  public static class Point2dExtensions
  {
    #region Methods
    /// <summary>
    /// Adds half the difference vector to pt1.
    /// </summary>
    public static Point2d MidPoint(this Point2d pt1, Point2d pt2)
    {
      return pt1 + (pt2 - pt1)/2;
    }

    public static Point3d AsPoint3d(this Point2d point)
    {
      return new Point3d(point.X, point.Y, 0.0);
    }

    public static Point2d Polar(this Point2d point, double angle, double distance)
    {
      double x = point.X + Math.Cos(angle)*distance;
      double y = point.Y + Math.Sin(angle)*distance;
      return new Point2d(x, y);
    }
    #endregion
  }
}

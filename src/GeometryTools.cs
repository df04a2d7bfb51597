using Autodesk.AutoCAD.Geometry;

namespace Dravidor.AutoCAD
{
  public static class GeometryTools
  {
    /// <summary>
    /// The foot of the perpendicular from the point to the line.
    /// </summary>
    public static Point3d SnapToLine(Point3d point, Point3d linePoint, Vector3d lineVector)
    {
      double t = (point - linePoint).DotProduct(lineVector) / lineVector.DotProduct(lineVector);
      return linePoint + lineVector * t;
    }

    public static Point3d SnapToLine(Point3d point, Point3d lineStartPoint, Point3d lineEndPoint)
    {
      return SnapToLine(point, lineStartPoint, lineEndPoint - lineStartPoint);
    }
  }
}

using System;
using Autodesk.AutoCAD.Geometry;
using Dravidor.Business;

namespace Dravidor.AutoCAD
{
  public static class Trig
  {
    /// <summary>
    /// The angle about normal from reference to vector, 0 to 2π: counterclockwise seen from the
    /// normal's tip.
    /// </summary>
    public static double AngleOnPlane(Vector3d vector, Vector3d reference, Vector3d normal)
    {
      double sine = normal.GetNormal().DotProduct(reference.CrossProduct(vector));
      return GeometryHelper.Radians2PI(Math.Atan2(sine, reference.DotProduct(vector)));
    }
  }
}

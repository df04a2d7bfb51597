/*
 * Counts a 3D polyline's items by enumerating it and incrementing once per item, so the cost grows
 * with the polyline's length.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public static class Polyline3dExtensions
    {
        public static int Count(this Polyline3d poly3d)
        {
            int count = 0;
            foreach (var v in poly3d)
                ++count;
            return count;
        }
    }
}

/*
 * Matrix helpers that turn an alignment or arbitrary transform into a uniformly scaled orthogonal
 * one, and report each axis's scale.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dravidor.Business;

namespace Dravidor.AutoCAD
{
  public static class Matrix3dExtensions
  {
    /// <summary>
    /// Builds the from-to alignment matrix, then orthonormalises it if needed.
    /// </summary>
    public static Matrix3d AlignOrtho(Point3d fromOrigin, Vector3d fromXaxis, Vector3d fromYaxis, Vector3d fromZaxis, Point3d toOrigin, Vector3d toXaxis, Vector3d toYaxis, Vector3d toZaxis)
    {
      Matrix3d matrix = Matrix3d.AlignCoordinateSystem(fromOrigin, fromXaxis, fromYaxis, fromZaxis, toOrigin, toXaxis, toYaxis, toZaxis);
      return matrix.MakeUniscaledOrtho();
    }
    
    public static Matrix3d MakeUniscaledOrtho(this Matrix3d xform)
    {
      if (xform.IsUniscaledOrtho())
        return xform;
      return xform.ForceUniscaledOrtho();
    }
    
    /// <summary>
    /// Rebuilds the rotation part from the normalised Z and X axes. Y = Z × X and then X = Y × Z,
    /// so all three axes are unit length and mutually perpendicular. The axes go into columns 0, 1
    /// and 2 of the row-major array. Translation and the bottom row stay as they were, so any scale
    /// or skew is dropped.
    /// </summary>
    public static Matrix3d ForceUniscaledOrtho(this Matrix3d xform)
    {
      double[] matrix = xform.ToArray();
      CoordinateSystem3d coordinateSystem = xform.CoordinateSystem3d;
      
      Vector3d normal = coordinateSystem.Zaxis.GetNormal();
      Vector3d xAxis = coordinateSystem.Xaxis.GetNormal();
 
      Vector3d yAxis = normal.CrossProduct(xAxis).GetNormal();
      xAxis = yAxis.CrossProduct(normal).GetNormal();
 
      matrix[0] = xAxis.X;    matrix[4] = xAxis.Y;    matrix[8]  = xAxis.Z;
      matrix[1] = yAxis.X;    matrix[5] = yAxis.Y;    matrix[9]  = yAxis.Z;
      matrix[2] = normal.X;   matrix[6] = normal.Y;   matrix[10] = normal.Z;
      
      return new Matrix3d(matrix);
    }

    /// <summary>
    /// Length of each transformed axis, e.g. a uniform scale of 2 gives {2, 2, 2}.
    /// </summary>
    public static double[] GetAxisLengths(this Matrix3d xform)
    {
      CoordinateSystem3d cs = xform.CoordinateSystem3d;
      return new double[] { cs.Xaxis.Length, cs.Yaxis.Length, cs.Zaxis.Length };
    }
  }
}

/*
 * Vector helpers for clamped cosine, sine of the angle between vectors, XY-only equality, a matrix
 * that aligns a direction with the X axis, and dot products rounded with GeometryHelper.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using Dravidor.Business;

namespace Dravidor.AutoCAD
{
  public static class Vector3dExtensions
  {
    #region Methods
    /// <summary>
    /// Clamped to [-1, 1] so rounding cannot push it out of range. A zero-length vector gives 0.
    /// Example: (1,0,0) and (1,1,0) give about 0.7071.
    /// </summary>
    public static double CosineTo(this Vector3d thisVec, Vector3d vec)
    {
      double product = thisVec.Length*vec.Length;
      if (product != 0.0)
      {
        double cosVal = thisVec.DotProduct(vec)/product;
        if (cosVal > 1.0)
          return 1.0;
        if (cosVal < -1.0)
          return -1.0;
        return cosVal;
      }
      return 0.0;
    }
    
    /// <summary>
    /// GetAngleTo yields 0 to π, so the sine is never negative.
    /// </summary>
    public static double SineTo(this Vector3d thisVec, Vector3d vec)
    {
      return Math.Sin(thisVec.GetAngleTo(vec));
    }

    public static bool IsEqualXY(this Vector3d thisVec, Vector3d vec)
    {
      return thisVec.IsEqualXY(vec, Tolerance.Global);
    }

    /// <summary>
    /// Compares X and Y within EqualVector and ignores Z.
    /// </summary>
    public static bool IsEqualXY(this Vector3d thisVec, Vector3d vec, Tolerance tolerance)
    {
      return Math.Abs(thisVec.X-vec.X) <= tolerance.EqualVector &&
             Math.Abs(thisVec.Y-vec.Y) <= tolerance.EqualVector;
    }

    /// <summary>
    /// Builds an orthonormal frame with the normalised vector first and maps it onto the world
    /// axes. Transforming the vector by the result therefore points it along +X.
    /// </summary>
    public static Matrix3d ToMatrix3d(this Vector3d vector)
    {
      Vector3d firstMatrixVec = vector.GetNormal();
      Vector3d secondMatrixVec = firstMatrixVec.GetPerpendicularVector();
      Vector3d thirdMatrixVec = firstMatrixVec.CrossProduct(secondMatrixVec);
      return Matrix3d.AlignCoordinateSystem(Point3d.Origin, firstMatrixVec, secondMatrixVec, thirdMatrixVec, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
    }

    public static double DotProduct(this Vector3d thisVec, Vector3d vec, double tolerance)
    {
      double dot = thisVec.DotProduct(vec);
      return GeometryHelper.Round(dot, tolerance);
    }

    /// <summary>
    /// Rounds the dot product with a fixed tolerance of 1e-10.
    /// </summary>
    public static double DotProductRounded(this Vector3d thisVec, Vector3d vec)
    {
      return thisVec.DotProduct(vec, 1e-10);
    }
    #endregion Methods
  }
}

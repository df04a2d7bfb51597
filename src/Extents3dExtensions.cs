/*
 * Extension helpers for AutoCAD extents, built around treating a default-constructed Extents3d as
 * an empty marker. IsNull compares against that marker, and it is the check behind the per-axis
 * sizes, IsEmpty and the AddIfNotNull overloads. The AddIfNotNull overloads all run through the
 * by-ref versions, which fold an entity's or another box's extents into a running total. Failures
 * are reported through MessageTools rather than thrown. The range tests hand each axis to
 * GeometryHelper with a default tolerance of 1e-10.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dravidor.Business;


namespace Dravidor.AutoCAD
{
  public static class Extents3dExtensions
  {
    /// <summary>
    /// Default-constructed value that IsNull compares against to recognise extents that hold
    /// nothing yet.
    /// </summary>
    public static readonly Extents3d NULL = new Extents3d();

    /// <summary>
    /// Averages the two corners per axis; a null extents gives the midpoint of the marker's stored
    /// corners.
    /// </summary>
    public static Point3d MidPoint(this Extents3d extents)
    {
      return Point3dExtensions.MidPoint(extents.MinPoint, extents.MaxPoint);
    }
    
    /// <summary>
    /// Flattens both corners to Z = 0. If construction throws, the error is shown and a default
    /// (null) extents is returned instead.
    /// </summary>
    public static Extents3d XYExtents(this Extents3d extents)
    {
      try
      {
        return new Extents3d(extents.MinPoint.XYPoint(), extents.MaxPoint.XYPoint());
      }
      catch (Exception e)
      {
        MessageTools.ShowException(e, null);
      }
      return new Extents3d();
    }

    /// <summary>
    /// Per-axis size as a point, e.g. min (1,2,3) and max (4,6,3) give (3,4,0). Unlike DeltaX/Y/Z
    /// there is no null check here.
    /// </summary>
    public static Point3d Delta(this Extents3d extents)
    {
      var min = extents.MinPoint;
      var max = extents.MaxPoint;

      return new Point3d(Math.Abs(min.X - max.X), Math.Abs(min.Y - max.Y), Math.Abs(min.Z - max.Z));
    }

    /// <summary>
    /// Absolute width along X; null extents count as zero width.
    /// </summary>
    public static double DeltaX(this Extents3d extents)
    {        
      if (extents.IsNull())
        return 0.0;
      
      return Math.Abs(extents.MinPoint.X - extents.MaxPoint.X);
    }

    public static double DeltaY(this Extents3d extents)
    {
      if (extents.IsNull())
        return 0.0;

      return Math.Abs(extents.MinPoint.Y - extents.MaxPoint.Y);
    }

    public static double DeltaZ(this Extents3d extents)
    {
      if (extents.IsNull())
        return 0.0;

      return Math.Abs(extents.MinPoint.Z - extents.MaxPoint.Z);
    }

    public static bool IsNull(this Extents3d extents)
    {
      return extents.IsEqualTo(NULL);
    }

    public static void AddIfNotNull(ref Extents3d extents, Entity entity)
    {      
      try
      {
        if (entity != null)
        {
          var additional = entity.GeometricExtents;
          AddIfNotNull(ref extents, additional);
        }
      }
      catch (Exception e)
      {
        // Some block references cannot report geometric extents; their insertion point is used
        // instead so they still count. An empty result takes that point as it is, so the empty
        // marker's stored corners do not widen it.
        var bref = entity as BlockReference;
        if (bref == null)
          MessageTools.ShowException(e, null);
        else if (extents.IsNull())
          extents = new Extents3d(bref.Position, bref.Position);
        else
          extents.AddPoint(bref.Position);
      }
    }

    /// <summary>
    /// Widens extents in place. A failing AddExtents is shown, not thrown, and extents is left as
    /// it was.
    /// </summary>
    public static void AddIfNotNull(ref Extents3d extents, Extents3d additional)
    {
      try
      {
        // Skipped when empty so a default extents does not widen the result toward its stored
        // corners; an empty result takes the additional extents as they are, for the same reason.
        if (!additional.IsNull())
        {
          if (extents.IsNull())
            extents = additional;
          else
            extents.AddExtents(additional);
        }
      }
      catch (Exception e)
      {
        MessageTools.ShowException(e, null);
      }
    }

    /// <summary>
    /// Takes the struct by value and widens that copy, so the caller's variable only changes if the
    /// returned value is assigned back.
    /// </summary>
    public static Extents3d AddIfNotNull(this Extents3d extents, Entity entity)
    {
      AddIfNotNull(ref extents, entity);
      return extents;
    }

    public static Extents3d AddIfNotNull(this Extents3d extents, Extents3d additional)
    {
      AddIfNotNull(ref extents, additional);
      return extents;
    }

    /// <summary>
    /// True for null extents, and also for extents whose corners coincide, such as the box of a
    /// single point.
    /// </summary>
    public static bool IsEmpty(this Extents3d extents)
    {
      if (extents.IsNull())
        return true;

      return extents.MinPoint.DistanceTo(extents.MaxPoint).IsEqualToZero();
    }

    /// <summary>
    /// Extents3d is a struct, so the transform is applied to a local copy and returned, and the
    /// passed-in value is untouched.
    /// </summary>
    public static Extents3d SmartTransformBy(this Extents3d value, Matrix3d xform)
    {
      var res = value;
      res.TransformBy(xform);
      return res;
    }
    
    #region In Range
    /// <summary>
    /// Checks x against the box's X interval via GeometryHelper, within the given tolerance.
    /// </summary>
    public static bool IsInRangeX(this Extents3d extents, double x, double tolerance=1e-10)
    {
      return GeometryHelper.IsInRange(x, extents.MinPoint.X, extents.MaxPoint.X, tolerance);
    }
    
    public static bool IsInRangeY(this Extents3d extents, double y, double tolerance=1e-10)
    {
      return GeometryHelper.IsInRange(y, extents.MinPoint.Y, extents.MaxPoint.Y, tolerance);
    }
    
    public static bool IsInRangeZ(this Extents3d extents, double z, double tolerance=1e-10)
    {
      return GeometryHelper.IsInRange(z, extents.MinPoint.Z, extents.MaxPoint.Z, tolerance);
    }
    
    /// <summary>
    /// Ignores Z, so a point above or below the box still passes if its X and Y fall inside.
    /// </summary>
    public static bool IsInRangeXY(this Extents3d extents, Point3d point, double tolerance=1e-10)
    {
      return extents.IsInRangeX(point.X, tolerance) &&
             extents.IsInRangeY(point.Y, tolerance);
    }
    
    public static bool IsInRangeXYZ(this Extents3d extents, Point3d point, double tolerance=1e-10)
    {
      return extents.IsInRangeX(point.X, tolerance) &&
             extents.IsInRangeY(point.Y, tolerance) &&
             extents.IsInRangeZ(point.Z, tolerance);
    }
    #endregion
  }
}

/*
 * Conversions from hexadecimal handle strings to ObjectIds, plus ObjectIdCollection helpers for
 * copying, adding, measuring and transforming entities. The overloads without a database resolve
 * against the active document's database. CalcExtents and TransformBy open each object inside a
 * transaction wrapper and only act on Entity instances.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Dravidor.AutoCAD
{
  public static class ObjectIdExtensions
  {
    #region As
    /// <summary>
    /// Parses str as a hex handle, e.g. "1A" becomes 26. Null, blank or "0" give ObjectId.Null. A
    /// parse or lookup failure is shown with the database file name and also yields ObjectId.Null.
    /// </summary>
    public static ObjectId AsObjectId(this string str, Database db)
    {
      try
      {
        long handle = str.IsNullOrWhiteSpace() ? 0L : Convert.ToInt64(str, 16);
        if (handle == 0L)
          return ObjectId.Null;

        var ahandle = new Handle(handle);
        return db.GetObjectId(false, ahandle, 0);
      }
      catch (Exception e)
      {
        string message = String.Format("Invalid handle {0} in \"{1}\"", str, db.Filename);
        MessageTools.ShowException(e, message);
      }
      return ObjectId.Null;
    }

    public static ObjectId AsObjectId(this string str)
    {
      return str.AsObjectId(Core.Application.DocumentManager.MdiActiveDocument.Database);
    }

    /// <summary>
    /// Uses the string form of the typed value as the handle text.
    /// </summary>
    public static ObjectId AsObjectId(this TypedValue value, Database db)
    {
      return value.Value.ToString().AsObjectId(db);
    }

    public static ObjectId AsObjectId(this TypedValue value)
    {
      return value.AsObjectId(Core.Application.DocumentManager.MdiActiveDocument.Database);
    }
    #endregion As
  } 

  public static class ObjectIdCollectionExtensions
  {
    #region Methods
    /// <summary>
    /// A null collection gives an empty array rather than throwing.
    /// </summary>
    public static ObjectId[] ToArray(this ObjectIdCollection objectIds)
    {
      var count = (objectIds != null) ? objectIds.Count : 0;
      var ret = new ObjectId[count];
      for (int i = 0; i < count; i++)
        ret[i] = objectIds[i];
      return ret;
    }

    public static void AddIfNotNull(this ObjectIdCollection objectIds, ObjectId objectId)
    {
      if (!objectId.IsNull)
        objectIds.Add(objectId);
    }

    public static Extents3d CalcExtents(this ObjectIdCollection objectIds)
    {
      return objectIds.CalcExtents(null);
    }

    /// <summary>
    /// With a transform, each entity is opened for write, moved, measured and moved back with the
    /// inverse. The result is in the transformed frame while the entities return to where they
    /// were. Objects that are not entities are skipped. The running extents start as the null
    /// marker, so the first entity's box replaces it.
    /// </summary>
    public static Extents3d CalcExtents(this ObjectIdCollection objectIds, Matrix3d? xform)
    {
      Extents3d extents = new Extents3d();

      Matrix3d? xformInverse = null;
      if (xform.HasValue)
        xformInverse = xform.Value.Inverse();

      using (var tr = new AutoTransactions())
      {
        var openMode = xform.HasValue ? OpenMode.ForWrite : OpenMode.ForRead;

        foreach (ObjectId objectId in objectIds)
        {
          Entity entity = tr.GetObject(objectId, openMode) as Entity;
          if (entity == null)
            continue;

          if (xform.HasValue)
            entity.TransformBy(xform.Value);

          Extents3dExtensions.AddIfNotNull(ref extents, entity);

          if (xformInverse.HasValue)
            entity.TransformBy(xformInverse.Value);
        }
      }
      return extents;
    }

    /// <summary>
    /// Linear Contains check, so repeated calls grow quadratically on large collections.
    /// </summary>
    public static void AddUnique(this ObjectIdCollection objectIds, ObjectId objectId)
    {
      if (!objectIds.Contains(objectId))
        objectIds.Add(objectId);
    }

    /// <summary>
    /// Does nothing if either collection is null; duplicates are kept.
    /// </summary>
    public static void Append(this ObjectIdCollection objectIds, ObjectIdCollection other)
    {
      if (objectIds != null && other != null)
        foreach (ObjectId id in other)
          objectIds.Add(id);
    }

    /// <summary>
    /// Opens every id in a transaction on the first id's database and transforms the ones that are
    /// entities.
    /// </summary>
    public static void TransformBy(this ObjectIdCollection objectIds, Matrix3d xform)
    {
      if (objectIds != null && objectIds.Count > 0)
      {
        using (var tr = new AutoTransaction(objectIds[0].Database))
        {
          var t = tr.Transaction;

          foreach (ObjectId id in objectIds)
          {
            DBObject obj = t.GetObject(id, OpenMode.ForWrite);

            var entity = obj as Entity;
            if (entity != null)
              entity.TransformBy(xform);
          }
        }
      }
    }
    #endregion Methods
  }
}

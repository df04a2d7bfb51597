/*
 * Entity helpers for cloning with a layer, measuring extents under a transform, moving entities
 * off layer "0", and testing for empty geometry. Both clone methods copy through
 * AcadAllocator.NewClone and touch the clone's layer only when the source has one. Layer failures
 * are shown through MessageTools.ShowException instead of being thrown. CalcExtents and
 * AssignLayerIfZero upgrade the entity to write mode when needed, so the entity must be open in a
 * transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Dravidor.AutoCAD
{
    public static class EntityExtensions
    {
        public static T TryCloneWithLayer<T>(this T entity) where T : Entity
        {
            var clone = AcadAllocator.NewClone(entity);
            if (clone != null)
            {
                if (!entity.LayerId.IsNull)
                {
                    // A layer the clone already has is kept; only an empty one is filled from the
                    // source.
                    if (clone.LayerId.IsNull)
                    {
                        try { clone.LayerId = entity.LayerId; }
                        catch (System.Exception exc) { MessageTools.ShowException(exc); }
                    }
                }
            }

            return clone;
        }

        public static T TryCloneWithLayer<T>(this T entity, ObjectId layerIf0) where T : Entity
        {
            var clone = AcadAllocator.NewClone(entity);
            if (clone != null)
            {
                if (!entity.LayerId.IsNull)
                {
                    try
                    {
                        // A source on layer "0" with a non-null layerIf0 moves the clone to
                        // layerIf0, even if the clone already had a layer; otherwise the source
                        // layer only fills an empty clone layer.
                        if (entity.Layer=="0" && !layerIf0.IsNull)
                            clone.LayerId = layerIf0;
                        else if (clone.LayerId.IsNull)
                            clone.LayerId = entity.LayerId;
                    }
                    catch (System.Exception exc) { MessageTools.ShowException(exc); }
                }
            }

            return clone;
        }

        public static Extents3d CalcExtents(this Entity entity, Matrix3d xform)
        {
            // The entity itself is transformed, and finally applies the inverse so it returns to
            // its place even if GeometricExtents throws; the result is the extents of the
            // transformed geometry.
            if (!entity.IsWriteEnabled) entity.UpgradeOpen();

            entity.TransformBy(xform);
            try
            {
                return entity.GeometricExtents;
            }
            finally
            {
                entity.TransformBy(xform.Inverse());
            }
        }

        public static void AssignLayerIfZero(this Entity entity, string layer)
        {
            try
            {
                if (!string.IsNullOrEmpty(layer))
                {
                    var olayer = entity.Layer;
                    // An empty layer name or "0" counts as unassigned; any other layer is left
                    // alone.
                    if (string.IsNullOrEmpty(olayer) || olayer == "0")
                    {
                        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
                        entity.Layer = layer;
                    }
                }
            }
            catch (System.Exception exc) { MessageTools.ShowException(exc); }
        }

        public static bool IsNull(this Entity entity)
        {
            // A null entity counts as null; Solid3d and Region report their own IsNull, and every
            // other type gives false.
            if (null == entity) return true;
            var solid = entity as Solid3d;
            if (solid != null) return solid.IsNull;
            var region = entity as Region;
            if (region != null) return region.IsNull;
            return false;
        }
    }
}

/*
 * Clones a DBObject, sending entities to the layer-keeping Entity clone and other objects to
 * AcadAllocator.NewClone.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public static class DBObjectExtensions
    {
        public static DBObject TryCloneWithLayer(this DBObject obj)
        {
            var ent = obj as Entity;
            return ent != null
                ? ent.TryCloneWithLayer()
                : AcadAllocator.NewClone(obj);
        }
    }
}

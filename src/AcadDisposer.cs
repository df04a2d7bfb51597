/*
 * Extension methods that release AutoCAD database objects: single objects, collections and lists
 * of collections, all built on the single-object DisposeOf. Each object is first passed to
 * AcadAllocator.Deallocted. A Polyline3d whose native handle is still set has its vertex items
 * disposed before the polyline itself. Collections are emptied after their members are disposed.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public static class AcadDisposer
    {
        /// <summary>
        /// deletes object from memory (and allocator)
        /// </summary>
        public static void DisposeOf(this DBObject dbObject)
        {
            if (dbObject != null)
            {
                AcadAllocator.Deallocted(dbObject);

                // A zero UnmanagedObject means there is no native object left, so the vertex walk
                // is skipped; Dispose is still called.
                if (dbObject.UnmanagedObject != System.IntPtr.Zero)
                {
                    // polyline3d
                    var poly3d = dbObject as Polyline3d;
                    // Only items that are PolylineVertex3d are disposed; any other item from the
                    // enumeration is skipped.
                    if (poly3d != null)
                        foreach (var vx in poly3d)
                        {
                            var vx3d = vx as PolylineVertex3d;
                            if (vx3d != null)
                                vx3d.Dispose();
                        }
                }

                dbObject.Dispose();
            }
        }

        /// <summary>
        /// deletes objects (but not the collection) from memory
        /// </summary>
        public static void DisposeMembers(this DBObjectCollection objects)
        {
            if (objects != null)
            {
                foreach (DBObject item in objects)
                    DisposeOf(item);

                // Clearing leaves the collection with no references to the members that were just
                // disposed.
                objects.Clear();
            }
        }

        public static void DisposeOf(this DBObjectCollection objects)
        {
            if (objects != null)
            {
                DisposeMembers(objects);

                objects.Dispose();
            }
        }

        public static void DisposeOf(this List<DBObjectCollection> list)
        {
            if (list != null)
            {
                var count = list.Count;
                // Walks from the end so RemoveAt never shifts an index still to be visited; for
                // example, count 3 handles indices 2, 1, 0 and leaves the list empty.
                while (count-- > 0)
                {
                    list[count].DisposeOf();
                    list.RemoveAt(count);
                }
            }
        }
    }
}

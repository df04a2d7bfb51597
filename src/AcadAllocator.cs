/*
 * Keeps a registry of DBObject instances created through New or NewClone, or reported through
 * Allocated, until Deallocted removes them. At Terminate it lists whatever is still registered. A
 * static counter gives each allocation a sequence number. A lazily created dictionary, keyed by
 * the object itself, holds that number. Terminate prints the leftovers in sequence order and then
 * drops the registry.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Dravidor.AutoCAD
{
    public static class AcadAllocator
    {
        class AllocationPair
        {
            public DBObject DBObject { get; private set; }
            public int Counter { get; private set; }

            public AllocationPair(DBObject dbObject, int counter)
            {
                DBObject = dbObject;
                Counter = counter;
            }
        }

        class Allocations
        {
            private Dictionary<DBObject, AllocationPair> m_items = new Dictionary<DBObject, AllocationPair>();

            public void AddAllocation(DBObject dbObject, int counter)
            {
                AllocationPair allocationPair = new AllocationPair(dbObject, counter);
                // Indexer assignment keeps one entry per object: registering the same object again
                // replaces its number instead of throwing.
                m_items[dbObject] = allocationPair;
            }

            public void RemoveAllocation(DBObject dbObject)
            {
                m_items.Remove(dbObject);
            }

            public IEnumerable<AllocationPair> GetAllocationPairs()
            {
                return m_items.Values;
            }

            public int Count
            {
                get { return m_items.Count; }
            }
        }

        /// <summary>
        /// Incremented before use, so the first allocation is #1; Terminate never resets it, so
        /// numbering continues across registries.
        /// </summary>
        private static int s_allocationId;
        private static Allocations s_allocations;

        public static void Allocated(DBObject dbObject)
        {
            if (dbObject != null)
            {
                // Created on first use, so calling Deallocted before any Allocated does nothing.
                if (s_allocations == null)
                    s_allocations = new Allocations();

                s_allocationId++;
                s_allocations.AddAllocation(dbObject, s_allocationId);
            }
        }

        public static void Deallocted(DBObject dbObject)
        {
            if (dbObject != null)
            {
                if (s_allocations != null)
                    s_allocations.RemoveAllocation(dbObject);
            }
        }

        public static T New<T>() where T : DBObject, new()
        {
            T result = new T();
            Allocated(result);

            return result;
        }

        /// <summary>
        /// Extension method; only the clone is registered, not the source object.
        /// </summary>
        public static T NewClone<T>(this T dbObject) where T : DBObject
        {
            T result = (T) dbObject.Clone();
            Allocated(result);
            return result;
        }


        /// <summary>
        /// Should be called after all allocations are deallocated.
        /// </summary>
        public static void Terminate()
        {
            if (s_allocations != null)
            {
                if (s_allocations.Count > 0)
                {
                    // not dealocated, pretty print all
                    var dict = new SortedDictionary<int, DBObject>();

                    foreach (AllocationPair pair in s_allocations.GetAllocationPairs())
                        dict[pair.Counter] = pair.DBObject;

                    foreach (var kvp in dict)
                    {
                        string info = string.Format("{0}Not deallocatd #{1} {2}", Environment.NewLine, kvp.Key, kvp.Value.GetType());
                        info.Dump();
                    }
                }

                // A later Allocated call starts a fresh, empty registry.
                s_allocations = null;
            }
        }
    }
}

/*
 * Sorts a DoubleCollection into ascending order in place. It copies the values to an array, sorts
 * the whole array, then writes each value back by index, so the count is unchanged.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace Dravidor.AutoCAD
{
    public static class DoubleCollectionExtensions
    {
        public static void Sort(this DoubleCollection doubles)
        {
            var array = doubles.ToArray();
            Array.Sort(array, 0, array.Length);
            for (int i = 0; i < array.Length; i++)
                doubles[i] = array[i];
        }
    }
}

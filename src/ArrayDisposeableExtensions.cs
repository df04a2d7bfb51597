/*
 * Disposes every element of an array in order, and ignores a null array.
 */
using System;

namespace Dravidor.AutoCAD
{
    public static class ArrayDisposeableExtensions
    {
        public static void DisposeOf<T>(this T[] array) where T : IDisposable
        {
            if (array != null)
            {
                foreach (var d in array)
                    d.Dispose();
            }
        }
    }
}

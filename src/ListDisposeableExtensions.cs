/*
 * Disposes each element of a list in enumeration order, and ignores a null list.
 */
using System;
using System.Collections.Generic;

namespace Dravidor.AutoCAD
{
    public static class ListDisposeableExtensions
    {
        public static void DisposeOf<T>(this List<T> list) where T : IDisposable
        {
            if (list != null)
            {
                foreach (var d in list)
                    d.Dispose();
            }
        }
    }
}

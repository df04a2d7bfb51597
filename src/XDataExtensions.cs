/*
 * Copies the TypedValue entries of a ResultBuffer into a new list in enumeration order. A null
 * buffer, or one whose native handle is zero, yields an empty list, so callers can iterate the
 * result without checks.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public static class XDataExtensions
    {
        public static List<TypedValue> ToList(this ResultBuffer xdata)
        {
            var list = new List<TypedValue>();
            if (xdata != null)
            {
                if (xdata.UnmanagedObject != System.IntPtr.Zero)
                {
                    ResultBufferEnumerator enr = xdata.GetEnumerator();
                    while (enr.MoveNext())
                    {
                        TypedValue tv = enr.Current;
                        list.Add(tv);
                    }
                }
            }
            return list;
        }
    }
}

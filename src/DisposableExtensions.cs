/*
 * Disposes any IDisposable value and skips null. Database objects go to AcadDisposer, and
 * everything else has Dispose called directly.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public static class DisposableExtensions
    {
        public static void DisposeOf<T>(this T value) where T : IDisposable
        {
            if (value != null)
            {
                DBObject obj = value as DBObject;
                if (obj != null)
                    AcadDisposer.DisposeOf(obj);
                else
                    value.Dispose();
            }
        }
    }
}

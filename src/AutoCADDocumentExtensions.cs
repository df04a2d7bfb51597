/*
 * Extension method that returns a BricsCAD document's AcadDocument property as a plain object.
 */
using System;
namespace Dravidor.AutoCAD
{
    public static class AutoCADDocumentExtensions
    {
        public static Object GetAcadDocument(this Bricscad.ApplicationServices.Document value)
        {
            // The result is untyped, so callers must cast it or use dynamic binding.
            return value.AcadDocument;
        }
    }
}

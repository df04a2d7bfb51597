/*
 * Static helpers for the geometry tests: a per-run temp folder, writing DXF-style text files and
 * opening them as the active document, appending entities to model space, reading objects back,
 * capturing console and trace text, and comparing points and vectors within 1e-9. Tests share the
 * open document, Console.Out and Trace.Listeners. The assembly attribute turns off parallel test
 * runs so these redirections do not overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dravidor.AutoCAD;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravidor.AutoCAD.Tests
{
    /// <summary>Drives the stand-in host as a user of the library would.</summary>
    internal static class Host
    {
        /// <summary>
        /// Created once per process under the temp path with a new GUID name, so runs do not share
        /// files.
        /// </summary>
        internal static string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dravidor-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Writes a drawing file (DXF group-code pairs) and opens it as the active document.</summary>
        internal static Document Open(params string[] dxf)
        {
            // Each call writes a file with a new GUID name, so earlier documents are never
            // overwritten.
            return Application.DocumentManager.Open(WriteDrawing(Guid.NewGuid().ToString("N") + ".dwg", dxf), false);
        }

        internal static string WriteDrawing(string name, params string[] dxf)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllLines(path, dxf);
            return path;
        }

        /// <summary>
        /// Invariant culture keeps the X value's decimal point as '.' whatever the machine locale.
        /// The prompt, code 3, is the tag with '?' appended.
        /// </summary>
        internal static string[] Attdef(string tag, string text, double x) => new[] { "0", "ATTDEF", "10", x.ToString(System.Globalization.CultureInfo.InvariantCulture), "20", "0", "30", "0", "40", "1", "1", text, "2", tag, "3", tag + "?" };

        internal static ObjectId Append(Entity entity, Database db = null)
        {
            using (var at = new AutoTransaction(db))
            {
                var table = (BlockTable)at.Transaction.GetObject(at.Database.BlockTableId, OpenMode.ForRead);
                // Model space is opened for write because AppendEntity adds to it.
                var model = (BlockTableRecord)at.Transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                return model.AppendEntity(entity);
            }
        }

        internal static T Read<T>(ObjectId id, Func<DBObject, T> read)
        {
            // The final true on GetObject also opens erased objects, so a test can still read an
            // object after deleting it.
            using (var at = new AutoTransaction(id.Database))
                return read(at.Transaction.GetObject(id, OpenMode.ForRead, true));
        }

        internal static string Output(Action action)
        {
            // Console.Out is restored in finally, so a failing action does not leave later output
            // captured.
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(old); }
            return writer.ToString();
        }

        internal static string Trace(Action action)
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try { action(); }
            finally { System.Diagnostics.Trace.Listeners.Remove(listener); listener.Flush(); }
            return writer.ToString();
        }

        internal static void Near(Point3d expected, Point3d actual) => Assert.True(expected.IsEqualTo(actual, new Tolerance(1e-9, 1e-9)), expected + " != " + actual);
        internal static void Near(Vector3d expected, Vector3d actual) => Assert.True(expected.IsEqualTo(actual, new Tolerance(1e-9, 1e-9)), expected + " != " + actual);
    }
}

/*
 * Exercises AcadBlockTools against drawing files that the constructor writes into a blocks folder
 * named on the ACAD support path, so blocks are found by their bare names. The Values and Make
 * helpers each read attribute values or place a reference in model space inside their own
 * AutoTransaction, which ends when its using block closes. Each test then checks the outcome
 * through Read, Near and Values after the transaction that made the change has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Dravidor.AutoCAD.Tests.Host;

namespace Dravidor.AutoCAD.Tests
{
    public class BlockTests
    {
        /// <summary>
        /// Runs once, when the static field is first initialized; Directory.CreateDirectory returns
        /// the existing folder without throwing, so repeated runs reuse it.
        /// </summary>
        static readonly string Blocks = Directory.CreateDirectory(Path.Combine(Folder, "blocks")).FullName;

        /// <summary>
        /// xUnit builds a new BlockTests for every test, so each test gets the support path and
        /// freshly written block files before Open is called. This matters because the first test
        /// deletes Door.dwg.
        /// </summary>
        public BlockTests()
        {
            Environment.SetEnvironmentVariable("ACAD", Folder + ";" + Blocks);
            // In DXF group codes, 8 is the layer, 10/20/30 the start and 11/21/31 the end. Door
            // therefore holds one LINE on layer Frame from (0,0,0) to (1,0,0), plus TAG1 and TAG2
            // definitions with the defaults one and two: the three entities counted in the first
            // test.
            File.WriteAllLines(Path.Combine(Blocks, "Door.dwg"), new[] { "0", "LINE", "8", "Frame", "10", "0", "20", "0", "30", "0", "11", "1", "21", "0", "31", "0" }
                .Concat(Attdef("TAG1", "one", 1)).Concat(Attdef("TAG2", "two", 2)).Concat(new[] { "0", "EOF" }));
            // Window shares TAG1 with Door but has TAG3 in place of TAG2, which the ChangeBlock
            // test relies on.
            File.WriteAllLines(Path.Combine(Blocks, "Window.dwg"), Attdef("TAG1", "w1", 0).Concat(Attdef("TAG3", "w3", 0)));
            Open();
        }

        static Dictionary<string, string> Values(ObjectId blockRefId)
        {
            using (var at = new AutoTransaction())
                return AcadBlockTools.GetAttributeValues(at.Transaction, (BlockReference)at.Transaction.GetObject(blockRefId, OpenMode.ForRead));
        }

        static ObjectId Make(ObjectId existing, string block, Matrix3d xform, double scale, Dictionary<string, string> values, IXData xdata = null)
        {
            // Model space is opened only for read and handed over with existing. A null result
            // from MakeBlockReference, as for an unknown block name, becomes ObjectId.Null.
            using (var at = new AutoTransaction())
            {
                var table = (BlockTable)at.Transaction.GetObject(at.Database.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)at.Transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                var blkRef = AcadBlockTools.MakeBlockReference(at.Transaction, existing, model, block, xform, scale, values, xdata);
                return blkRef == null ? ObjectId.Null : blkRef.ObjectId;
            }
        }

        [Fact]
        public void CreateOrGetBlock_inserts_the_drawing_file_once_through_the_support_path()
        {
            var id = AcadBlockTools.CreateOrGetBlock("Door");
            Assert.False(id.IsNull);
            Assert.Equal("Door", AcadBlockTools.GetBlockName(id));
            Assert.Equal(3, Read(id, o => ((BlockTableRecord)o).Cast<ObjectId>().Count()));
            Assert.Contains("Frame", AcadLayer.GetLayerNames());

            // With the file gone, the second lookup can succeed only by reusing the definition
            // already in the drawing. The folder prefix and the .dwg extension are not part of the
            // block name that is matched.
            File.Delete(Path.Combine(Blocks, "Door.dwg"));
            Assert.Equal(id, AcadBlockTools.CreateOrGetBlock(@"Blocks\Door"));
            Assert.Equal(id, AcadBlockTools.FindBlock(@"C:\elsewhere\Door.dwg"));
        }

        [Fact]
        public void A_missing_block_gives_null()
        {
            Assert.True(AcadBlockTools.FindBlock("Nothing").IsNull);
            Assert.True(AcadBlockTools.CreateOrGetBlock("Nothing").IsNull);
            Assert.True(Make(ObjectId.Null, "Nothing", Matrix3d.Identity, 1, null).IsNull);
        }

        class Tagger : XDataBase
        {
            public override void SetXData(DBObject obj)
            {
                IsRegistered("TAGGER");
                // 1001 is the xdata group code naming the application and 1000 holds a string, so
                // element 1 read back by the test is "tagged".
                obj.XData = new ResultBuffer(new TypedValue(1001, "TAGGER"), new TypedValue(1000, "tagged"));
            }
        }

        [Fact]
        public void MakeBlockReference_places_a_new_reference_and_replaces_the_placement_of_an_existing_one()
        {
            var id = Make(ObjectId.Null, "Door", Matrix3d.Displacement(new Vector3d(10, 0, 0)), 2, new Dictionary<string, string> { { "TAG1", "v1" } }, new Tagger());
            // Only TAG1 is given, so TAG2 keeps Door's default "two".
            Assert.Equal(new Dictionary<string, string> { { "TAG1", "v1" }, { "TAG2", "two" } }, Values(id));
            Near(new Point3d(10, 0, 0), Read(id, o => ((BlockReference)o).Position));
            // The TAG1 definition was written with 1, so at scale 2 and a displacement of 10 its
            // attribute sits at x = 10 + 2 × 1 = 12.
            Near(new Point3d(12, 0, 0), Read(id, o => Read(((BlockReference)o).AttributeCollection.Cast<ObjectId>().First(), a => ((DBText)a).Position)));
            Assert.Equal("tagged", Read(id, o => o.XData.AsArray()[1].Value));

            // Passing the id back reuses the same reference and replaces its position and scale.
            // The attribute moves to 0 + 1 × 1 = 1 with y 5, and the count of 2 shows the
            // attributes are not added a second time.
            Assert.Equal(id, Make(id, "Door", Matrix3d.Displacement(new Vector3d(0, 5, 0)), 1, null));
            Near(new Point3d(0, 5, 0), Read(id, o => ((BlockReference)o).Position));
            Near(new Point3d(1, 5, 0), Read(id, o => Read(((BlockReference)o).AttributeCollection.Cast<ObjectId>().First(), a => ((DBText)a).Position)));
            Assert.Equal(2, Read(id, o => ((BlockReference)o).AttributeCollection.Count));
        }

        [Fact]
        public void ChangeBlock_keeps_the_values_whose_tags_remain()
        {
            var id = Make(ObjectId.Null, "Door", Matrix3d.Identity, 1, new Dictionary<string, string> { { "TAG1", "kept" }, { "TAG2", "dropped" } });
            var window = AcadBlockTools.CreateOrGetBlock("Window");
            using (var at = new AutoTransaction())
            {
                var blkRef = (BlockReference)at.Transaction.GetObject(id, OpenMode.ForWrite);
                AcadBlockTools.ChangeBlock(at.Transaction, blkRef, window, null);
            }
            // TAG1 keeps "kept" because Window defines it too. TAG2 has no counterpart and is
            // dropped, and TAG3 takes Window's default "w3".
            Assert.Equal(new Dictionary<string, string> { { "TAG1", "kept" }, { "TAG3", "w3" } }, Values(id));
            Assert.Equal("Window", AcadBlockTools.GetBlockName(id));
        }

        [Fact]
        public void Attribute_values_are_updated_and_read_and_block_names_answer()
        {
            var id = Make(ObjectId.Null, "Door", Matrix3d.Identity, 1, null);
            // An unknown tag such as NONE is ignored, and a null dictionary changes nothing, as
            // the expected values below show.
            AcadBlockTools.UpdateAttributeValues(id, new Dictionary<string, string> { { "TAG2", "new" }, { "NONE", "x" } });
            AcadBlockTools.UpdateAttributeValues(id, null);
            Assert.Equal(new Dictionary<string, string> { { "TAG1", "one" }, { "TAG2", "new" } }, Values(id));

            using (var at = new AutoTransaction())
            {
                var blkRef = (BlockReference)at.Transaction.GetObject(id, OpenMode.ForRead);
                // Erasing TAG1's attribute leaves it out of the values read afterwards, while the
                // reference still reports its block name.
                at.Transaction.GetObject(blkRef.AttributeCollection.Cast<ObjectId>().First(), OpenMode.ForWrite).Erase();
            }
            Assert.Equal(new Dictionary<string, string> { { "TAG2", "new" } }, Values(id));
            Assert.Equal("Door", AcadBlockTools.GetBlockName(id));
            // A line is not a block reference, so its block name comes back as an empty string
            // rather than an exception.
            Assert.Equal(string.Empty, AcadBlockTools.GetBlockName(Append(new Line(Point3d.Origin, new Point3d(1, 1, 0)))));
        }
    }
}

/*
 * Covers the database helpers: the allocation tracker, DisposeOf over objects and collections, the
 * transaction wrappers, layer creation and lock scopes, extension-dictionary values, XData
 * packets, handle conversion, and extension methods on id collections and entities. Most tests use
 * a new Database(true, true), which has a default layer "0", so that they stay independent of the
 * active drawing. Tests that call Open use the helpers' overloads without a database argument,
 * which act on the active document. Results are read back in fresh transactions through Read and
 * IsLocked, so the assertions see committed state rather than objects still open for write.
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
    public class DatabaseTests
    {
        static ObjectId AddLayer(Database db, string name, bool locked = false)
        {
            var id = AcadLayer.AutoCreateLayer(name, db);
            using (var at = new AutoTransaction(db))
                ((LayerTableRecord)at.Transaction.GetObject(id, OpenMode.ForWrite)).IsLocked = locked;
            return id;
        }

        static bool IsLocked(ObjectId layerId) => Read(layerId, o => ((LayerTableRecord)o).IsLocked);

        [Fact]
        public void Terminate_reports_the_objects_not_deallocated_in_creation_order()
        {
            // The first Terminate clears whatever earlier tests left tracked, so the report below
            // covers only this test's objects.
            AcadAllocator.Terminate();
            var text = AcadAllocator.New<DBText>();
            var record = AcadAllocator.New<Xrecord>();
            var dictionary = AcadAllocator.New<DBDictionary>();
            // The clone is tracked as well. Of the four objects, text is disposed, which leaves
            // the record, the dictionary and the clone: three lines in creation order, with the
            // clone's Xrecord last.
            var clone = record.NewClone();
            text.DisposeOf();

            var report = Trace(AcadAllocator.Terminate);

            // The report is split on both \r and \n with empty entries removed, so CRLF line ends
            // don't produce blank lines.
            var lines = report.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith(typeof(Xrecord).FullName, lines[0]);
            Assert.EndsWith(typeof(DBDictionary).FullName, lines[1]);
            Assert.EndsWith(typeof(Xrecord).FullName, lines[2]);
            // A second Terminate reports nothing, which shows that the first one also cleared the
            // tracking list.
            Assert.Empty(Trace(AcadAllocator.Terminate));
        }

        [Fact]
        public void DisposeOf_releases_polyline_vertices_members_and_lists()
        {
            var polyline = new Polyline3d();
            var vertex = new PolylineVertex3d(new Point3d(1, 2, 3));
            // The vertex now belongs to the polyline, and disposing the polyline is expected to
            // release the vertex too, so both unmanaged pointers end as zero.
            polyline.AppendVertex(vertex);
            polyline.DisposeOf();
            Assert.Equal(IntPtr.Zero, vertex.UnmanagedObject);
            Assert.Equal(IntPtr.Zero, polyline.UnmanagedObject);

            var line = new Line(Point3d.Origin, new Point3d(1, 0, 0));
            var objects = new DBObjectCollection { line };
            var list = new List<DBObjectCollection> { objects };
            // Disposing the outer list reaches through the nested collection: both containers end
            // empty and the line inside is disposed.
            list.DisposeOf();
            Assert.Empty(list);
            Assert.Empty(objects);
            Assert.True(line.IsDisposed);
        }

        [Fact]
        public void DisposeOf_disposes_plain_disposables_alone_in_arrays_and_in_lists()
        {
            var single = new MemoryStream();
            var inArray = new MemoryStream();
            var inList = new MemoryStream();
            single.DisposeOf();
            new[] { inArray }.DisposeOf();
            new List<MemoryStream> { inList }.DisposeOf();
            // MemoryStream reports CanRead false once disposed, so one check covers a lone object,
            // an array element and a list element.
            Assert.False(single.CanRead || inArray.CanRead || inList.CanRead);
            ((MemoryStream[])null).DisposeOf();
        }

        [Fact]
        public void AutoTransaction_commits_on_dispose_unless_AutoCommit_is_off()
        {
            var db = new Database(true, true);
            // With AutoCommit off, the layer added in this block is discarded on dispose. The next
            // block commits, so only "0" and "Kept" remain.
            using (var at = new AutoTransaction(db) { AutoCommit = false })
            {
                var table = (LayerTable)at.Transaction.GetObject(db.LayerTableId, OpenMode.ForWrite);
                table.Add(new LayerTableRecord { Name = "Dropped" });
            }
            using (var at = new AutoTransaction(db))
            {
                var table = (LayerTable)at.Transaction.GetObject(db.LayerTableId, OpenMode.ForWrite);
                table.Add(new LayerTableRecord { Name = "Kept" });
            }
            Assert.Equal(new[] { "0", "Kept" }, AcadLayer.GetLayerNames(db));
        }

        [Fact]
        public void AutoTransactions_keeps_one_transaction_per_database_and_can_drop_all_changes()
        {
            var db1 = new Database(true, true);
            var db2 = new Database(true, true);
            // Two databases make each GetObject below go to a different database's transaction.
            var layer1 = AddLayer(db1, "A");
            var layer2 = AddLayer(db2, "B");
            using (var transactions = new AutoTransactions())
            {
                // A null id returns null without starting a transaction, so the collection is
                // still empty.
                Assert.Null(transactions.GetObject(ObjectId.Null, OpenMode.ForRead));
                Assert.Empty(transactions);
                ((LayerTableRecord)transactions.GetObject(layer1, OpenMode.ForWrite)).IsLocked = true;
                ((LayerTableRecord)transactions.GetObject(layer2, OpenMode.ForWrite)).IsLocked = true;
                // FindOrAdd returns the same transaction for the same database, and the count of 2
                // shows one transaction per database.
                Assert.Same(transactions.FindOrAdd(db1), transactions.FindOrAdd(db1));
                Assert.Equal(2, transactions.Count);
                transactions.SetAutoCommitForAll(false);
            }
            Assert.False(IsLocked(layer1));
            Assert.False(IsLocked(layer2));
        }

        [Fact]
        public void AutoCreateLayer_creates_once_and_the_names_read_back()
        {
            var db = new Database(true, true);
            var first = AcadLayer.AutoCreateLayer("Walls", db);
            Assert.Equal(first, AcadLayer.AutoCreateLayer("Walls", db));
            // The bar marks an xref-dependent name. GetLayerNames leaves it out unless its second
            // argument is true.
            AcadLayer.AutoCreateLayer("Xref|Walls", db);
            AcadLayer.AutoCreateLayer("Doors", db);

            // Doors was created after Walls yet comes before it, so the names come back sorted,
            // with "0" first.
            Assert.Equal(new[] { "0", "Doors", "Walls" }, AcadLayer.GetLayerNames(db));
            Assert.Equal(new[] { "0", "Doors", "Walls", "Xref|Walls" }, AcadLayer.GetLayerNames(db, true));
            Assert.Equal("Walls", AcadLayer.GetLayerName(first));
            var line = new Line(Point3d.Origin, new Point3d(1, 0, 0)) { LayerId = first };
            // GetLayerName also accepts an entity id, and then returns the name of that entity's
            // layer.
            Assert.Equal("Walls", AcadLayer.GetLayerName(Append(line, db)));
            Assert.Null(AcadLayer.GetLayerName(ObjectId.Null));
        }

        [Fact]
        public void AcadLayerUnlock_unlocks_inside_the_owning_scope_and_relocks_when_it_ends()
        {
            var db = new Database(true, true);
            var layer = AddLayer(db, "Locked");
            var lineId = Append(new Line(Point3d.Origin, new Point3d(1, 0, 0)) { LayerId = layer }, db);
            // The layer is locked only after the line is on it, so any write to the line needs the
            // unlock below.
            AddLayer(db, "Locked", true);

            using (new AcadLayerUnlock())
            {
                using (new AcadLayerUnlock())
                    AcadLayerUnlock.CheckUnlock(lineId);
                Assert.False(IsLocked(layer));
                using (var at = new AutoTransaction(db))
                    ((Line)at.Transaction.GetObject(lineId, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(0, 1, 0)));
            }
            Assert.True(IsLocked(layer));
            Near(new Point3d(0, 1, 0), Read(lineId, o => ((Line)o).StartPoint));
        }

        [Fact]
        public void CheckUnlock_outside_a_scope_shows_the_error_and_leaves_the_layer_locked()
        {
            Open();
            var db = new Database(true, true);
            var layer = AddLayer(db, "Locked", true);
            // Without an open AcadLayerUnlock scope, the test expects NullReferenceException text
            // on the command line. Open provides the editor that shows it, and the layer stays
            // locked.
            var output = Output(() => AcadLayerUnlock.CheckUnlock(layer));
            Assert.Contains("NullReferenceException", output);
            Assert.True(IsLocked(layer));
        }

        [Fact]
        public void Dictionary_values_are_written_read_and_removed()
        {
            var db = new Database(true, true);
            var layer = AddLayer(db, "Data");
            using (var at = new AutoTransaction(db))
            {
                var tr = at.Transaction;
                var host = tr.GetObject(layer, OpenMode.ForRead);
                // The layer has no extension dictionary yet, so the plain call returns null and
                // the call with true creates one.
                Assert.Null(host.GetExtensionDictionary(tr));
                var data = host.GetExtensionDictionary(tr, true).ReadOrCreateDictionary(tr, "Settings");
                data.WriteStringValue(tr, "Name", "first");
                // Writing the same key twice keeps only the second value.
                data.WriteStringValue(tr, "Name", "second");
                data.WriteDoubleValue(tr, "Width", 2.5);
                data.WriteIntValue(tr, "Count", 7);
                // 1L << 40 is 1,099,511,627,776, which is outside the int range, so this checks
                // true 64-bit storage.
                data.WriteLongValue(tr, "Big", 1L << 40);
                data.WriteBoolValue(tr, "Flag", true);
            }
            using (var at = new AutoTransaction(db))
            {
                var tr = at.Transaction;
                var host = tr.GetObject(layer, OpenMode.ForRead);
                var data = host.GetExtensionDictionary(tr).ReadOrCreateDictionary(tr, "Settings");
                Assert.Equal("second", data.ReadStringValue(tr, "Name"));
                Assert.Equal(2.5, data.ReadDoubleValue(tr, "Width"));
                Assert.Equal(7, data.ReadIntValue(tr, "Count"));
                Assert.Equal(1L << 40, data.ReadLongValue(tr, "Big"));
                Assert.True(data.ReadBoolValue(tr, "Flag"));
                // A missing key reads as an empty string or as a null nullable. Reading an int
                // from the string-valued Name key gives 0.
                Assert.Equal(string.Empty, data.ReadStringValue(tr, "Missing"));
                Assert.Null(data.ReadNullableDoubleValue(tr, "Missing"));
                Assert.Equal(0, data.ReadIntValue(tr, "Name"));
                // Creates an Xrecord with no value, so each nullable reader below returns null for
                // a key that exists but holds nothing.
                data.ReadOrCreateXrecord(tr, "Empty");
                Assert.Null(data.ReadNullableDoubleValue(tr, "Empty"));
                Assert.Null(data.ReadNullableIntValue(tr, "Empty"));
                Assert.Null(data.ReadNullableLongValue(tr, "Empty"));
                Assert.Null(data.ReadNullableBoolValue(tr, "Empty"));

                // Removing the entry succeeds once and returns false the second time. A null
                // dictionary gives null instead of an Xrecord.
                Assert.True(host.RemoveFromExtensionDictionary(tr, "Settings"));
                Assert.False(host.RemoveFromExtensionDictionary(tr, "Settings"));
                Assert.Null(((DBDictionary)null).ReadOrCreateXrecord(tr, "x"));
            }
        }

        /// <summary>
        /// Group code 1002 "{" and "}" bracket a packet, and the first 1000 string names it. P1
        /// contains a nested brace pair, so matching must find the outer closing brace.
        /// </summary>
        static readonly List<TypedValue> P1 = new List<TypedValue> { new TypedValue(1002, "{"), new TypedValue(1000, "P1"), new TypedValue(1002, "{"), new TypedValue(1000, "inner"), new TypedValue(1002, "}"), new TypedValue(1002, "}") };
        /// <summary>
        /// P2 holds a 1070 (16-bit integer) value of 5 after its name.
        /// </summary>
        static readonly List<TypedValue> P2 = new List<TypedValue> { new TypedValue(1002, "{"), new TypedValue(1000, "P2"), new TypedValue(1070, 5), new TypedValue(1002, "}") };

        [Fact]
        public void UpdatePacket_replaces_one_packet_and_keeps_the_others()
        {
            // Starting from null xdata builds a new list headed by the 1001 application name.
            var xdata = XDataBase.UpdatePacket(null, "APP", "P1", P1);
            xdata = XDataBase.UpdatePacket(xdata, "APP", "P2", P2);
            var newP1 = new List<TypedValue> { new TypedValue(1002, "{"), new TypedValue(1000, "P1"), new TypedValue(1000, "new"), new TypedValue(1002, "}") };
            // The new P1 has four values where the old one had six, so P2 has to shift left after
            // the replacement.
            var values = XDataBase.UpdatePacket(xdata, "APP", "P1", newP1).ToList();

            // The new P1 takes the place of the old one, ahead of P2, under a single APP header.
            Assert.Equal(new[] { new TypedValue(1001, "APP") }.Concat(newP1).Concat(P2), values);
            Assert.True(XDataBase.FindPacket(values, "APP", "P2", out int start, out int end));
            // Index 0 is APP, indices 1 to 4 are the new P1, and P2 fills 5 to 8, so start and end
            // are the inclusive positions of its braces.
            Assert.Equal(5, start);
            Assert.Equal(8, end);
            // An unknown application gives false and sets start to -1.
            Assert.False(XDataBase.FindPacket(values, "OTHER", "P2", out start, out end));
            Assert.Equal(-1, start);
        }

        [Fact]
        public void UpdatePacket_with_null_removes_the_packet_and_moves_an_emptied_app_to_the_end()
        {
            var xdata = XDataBase.UpdatePacket(XDataBase.UpdatePacket(null, "A", "P1", P1), "B", "P2", P2);
            // Removing A's only packet leaves A's bare 1001 header, and that header is moved
            // behind B and its packet.
            var values = XDataBase.UpdatePacket(xdata, "A", "P1", null).ToList();
            Assert.Equal(new[] { new TypedValue(1001, "B") }.Concat(P2).Concat(new[] { new TypedValue(1001, "A") }), values);
        }

        /// <summary>
        /// A minimal subclass: it registers TESTAPP, then writes P2 into the object's XData through
        /// UpdatePacket.
        /// </summary>
        class PacketWriter : XDataBase
        {
            public override void SetXData(DBObject obj)
            {
                IsRegistered("TESTAPP");
                obj.XData = UpdatePacket(obj.XData, "TESTAPP", "P2", P2);
            }
        }

        [Fact]
        public void SetXData_registers_the_application_and_writes_onto_the_object()
        {
            Open();
            Assert.False(XDataBase.IsRegistered("TESTAPP", false));
            var lineId = Append(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            // The overload that takes an id is expected to open the line and call the override, so
            // the packet lands on the stored entity.
            new PacketWriter().SetXData(lineId);
            Assert.True(XDataBase.IsRegistered("TESTAPP", false));
            var values = Read(lineId, o => o.XData.ToList());
            Assert.Equal(new[] { new TypedValue(1001, "TESTAPP") }.Concat(P2), values);

            var buffer = new ResultBuffer(new TypedValue(1000, "x"));
            buffer.Dispose();
            // A disposed ResultBuffer enumerates as empty.
            Assert.Empty(buffer.ToList());
            // "AB123" gives 123 from its trailing digits, while "A1B" and null both give 0.
            Assert.Equal(123u, XDataBase.ToUint("AB123"));
            Assert.Equal(0u, XDataBase.ToUint("A1B"));
            Assert.Equal(0u, XDataBase.ToUint(null));
        }

        [Fact]
        public void Handles_convert_to_ids_and_bad_handles_give_null_with_a_message()
        {
            var document = Open();
            var lineId = Append(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            // The handle string round-trips to the same id in the active drawing, and a 1005
            // (database handle) TypedValue converts the same way.
            Assert.Equal(lineId, lineId.Handle.ToString().AsObjectId());
            Assert.Equal(lineId, new TypedValue(1005, lineId.Handle.ToString()).AsObjectId());
            // "0" and whitespace map to ObjectId.Null without a message. An unknown handle also
            // gives Null but prints "Invalid handle".
            Assert.Equal(ObjectId.Null, "0".AsObjectId(document.Database));
            Assert.Equal(ObjectId.Null, " ".AsObjectId(document.Database));
            string id = null;
            var output = Output(() => Assert.Equal(ObjectId.Null, "FFFFF".AsObjectId(document.Database)));
            Assert.Contains("Invalid handle FFFFF", output);
        }

        [Fact]
        public void Id_sets_collect_move_and_measure_their_entities()
        {
            Open();
            var a = Append(new Line(new Point3d(10, 10, 0), new Point3d(20, 10, 0)));
            var b = Append(new Circle(new Point3d(20, 20, 0), Vector3d.ZAxis, 5));
            var layer = AcadLayer.AutoCreateLayer("Walls");
            var ids = new ObjectIdCollection();
            // Null is not added and the repeated AddUnique is ignored, so the collection ends as
            // a, b, layer.
            ids.AddIfNotNull(ObjectId.Null);
            ids.AddUnique(a);
            ids.AddUnique(a);
            ids.Append(new ObjectIdCollection { b, layer });
            Assert.Equal(new[] { a, b, layer }, ids.ToArray());
            Assert.Empty(((ObjectIdCollection)null).ToArray());

            // The line spans 10..20 in x at y 10, and the circle at (20, 20) with radius 5 spans
            // 15..25. The box is therefore (10, 10, 0)..(25, 25, 0), and the layer id does not
            // affect it.
            var extents = ids.CalcExtents();
            Near(new Point3d(10, 10, 0), extents.MinPoint);
            Near(new Point3d(25, 25, 0), extents.MaxPoint);
            // The matrix only shifts the computed box up by 7. The line itself keeps its original
            // start point.
            var moved = ids.CalcExtents(Matrix3d.Displacement(new Vector3d(0, 0, 7)));
            Near(new Point3d(10, 10, 7), moved.MinPoint);
            Near(new Point3d(10, 10, 0), Read(a, o => ((Line)o).StartPoint));

            // TransformBy does move the entities, so the line now starts at (11, 10, 0).
            ids.TransformBy(Matrix3d.Displacement(new Vector3d(1, 0, 0)));
            Near(new Point3d(11, 10, 0), Read(a, o => ((Line)o).StartPoint));
            Assert.True(new ObjectIdCollection().CalcExtents().IsNull());
        }

        [Fact]
        public void Entity_clones_keep_or_move_their_layer_and_measure_transformed()
        {
            Open();
            var walls = AcadLayer.AutoCreateLayer("Walls");
            var onWalls = new Line(Point3d.Origin, new Point3d(2, 0, 0)) { LayerId = walls };
            var onZeroId = Append(new Line(Point3d.Origin, new Point3d(2, 0, 0)));
            // A clone keeps its source's layer, and the DBObject overload gives the same result as
            // the Entity one. A non-entity still clones, to its own type.
            Assert.Equal("Walls", onWalls.TryCloneWithLayer().Layer);
            Assert.Equal("Walls", ((Entity)((DBObject)onWalls).TryCloneWithLayer()).Layer);
            Assert.IsType<Xrecord>(new Xrecord().TryCloneWithLayer());
            var onZero = Read(onZeroId, o => (Line)o);
            // Passing a layer moves a clone of an entity on "0" to that layer. Null keeps "0", and
            // an entity already on Walls stays on Walls even when Other is passed.
            Assert.Equal("Walls", onZero.TryCloneWithLayer(walls).Layer);
            Assert.Equal("0", onZero.TryCloneWithLayer(ObjectId.Null).Layer);
            Assert.Equal("Walls", onWalls.TryCloneWithLayer(AcadLayer.AutoCreateLayer("Other")).Layer);

            // Without a database argument, AutoTransaction works on the active document, where
            // onZeroId was appended.
            using (var at = new AutoTransaction())
            {
                var line = (Line)at.Transaction.GetObject(onZeroId, OpenMode.ForRead);
                var box = line.CalcExtents(Matrix3d.Displacement(new Vector3d(0, 3, 0)));
                Near(new Point3d(0, 3, 0), box.MinPoint);
                Near(Point3d.Origin, line.StartPoint);
                // Only an entity on "0" is reassigned, so the second call leaves the line on
                // Walls.
                line.AssignLayerIfZero("Walls");
                Assert.Equal("Walls", line.Layer);
                line.AssignLayerIfZero("Other");
                Assert.Equal("Walls", line.Layer);
            }

            var solid = new Solid3d();
            // An empty solid or region counts as null, as does a null reference. Creating a box
            // makes the solid non-null.
            Assert.True(solid.IsNull());
            solid.CreateBox(1, 1, 1);
            Assert.False(solid.IsNull());
            Assert.True(new Region().IsNull());
            Assert.True(((Entity)null).IsNull());
            Assert.False(onWalls.IsNull());

            var polyline = new Polyline3d();
            polyline.AppendVertex(new PolylineVertex3d(Point3d.Origin));
            polyline.AppendVertex(new PolylineVertex3d(new Point3d(1, 1, 1)));
            // Count on a polyline counts its vertices: two appended gives 2.
            Assert.Equal(2, polyline.Count());
        }
    }
}

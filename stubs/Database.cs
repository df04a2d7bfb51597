// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices, part of the host
// program): an in-memory database of objects with handles, nested transactions that undo on abort,
// and a reader for drawing files. No served package reads DWG, so ReadDwgFile reads a plain text form
// of its own: DXF group-code pairs (code line, value line) of LINE, CIRCLE, TEXT and ATTDEF entities
// (8 layer, 10/20/30 first point, 11/21/31 second point, 40 radius or height, 1 text, 2 tag, 3 prompt).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum FindFileHint { Default = 0 }
    public enum FileOpenMode { OpenForReadAndAllShare = 3 }
    public enum DxfCode { Text = 1, Real = 40, Int32 = 90, Int64 = 160, Byte = 280 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Object == null;
        public bool IsValid => Object != null && Object.Database != null;
        public bool IsErased => Object != null && Object.IsErased;
        public Database Database => Object?.Database;
        public Handle Handle => Object?.Handle ?? default(Handle);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Object == b.Object;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Object != b.Object;
        public override bool Equals(object obj) => obj is ObjectId && (ObjectId)obj == this;
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
    }

    public class ObjectIdCollection : Collection<ObjectId> { }

    /// <summary>Dispose releases the collection's hold on its members, not the members.</summary>
    public class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose() { Clear(); }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : DisposableWrapper, IEnumerable
    {
        internal readonly List<TypedValue> Values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { Values.AddRange(values); }
        public void Add(TypedValue value) { Values.Add(value); }
        public TypedValue[] AsArray() => Values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(Values);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ResultBufferEnumerator : IEnumerator
    {
        readonly List<TypedValue> m_values;
        int m_index = -1;
        internal ResultBufferEnumerator(List<TypedValue> values) { m_values = values; }
        public TypedValue Current => m_values[m_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++m_index < m_values.Count;
        public void Reset() { m_index = -1; }
    }

    public class TransactionManager
    {
        internal readonly Database Database;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database database) { Database = database; }
        public Transaction TopTransaction => Stack.LastOrDefault();
        public Transaction StartTransaction() { var t = new Transaction(this, TopTransaction); Stack.Add(t); return t; }
        /// <summary>Behaves as a nested transaction here.</summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
    }

    /// <summary>
    /// Records each object's state before its first change and each object it adds. Commit hands
    /// them to the enclosing transaction; Abort, or Dispose without Commit, puts them back.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly TransactionManager m_manager;
        readonly Transaction m_parent;
        readonly Dictionary<DBObject, object[]> m_before = new Dictionary<DBObject, object[]>();
        readonly List<DBObject> m_added = new List<DBObject>();
        readonly Dictionary<DBObject, Transaction> m_opened = new Dictionary<DBObject, Transaction>();

        internal Transaction(TransactionManager manager, Transaction parent) { m_manager = manager; m_parent = parent; IsActive = true; }
        internal bool IsActive { get; private set; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (!IsActive) throw new InvalidOperationException("eNoActiveTransactions");
            if (id.IsNull) throw new ArgumentNullException(nameof(id), "eNullObjectId");
            if (!id.IsValid) throw new ArgumentException("eInvalidObjectId");
            if (id.Database != m_manager.Database) throw new ArgumentException("eWrongDatabase");
            var obj = id.Object;
            if (obj.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            var entity = obj as Entity;
            if (mode == OpenMode.ForWrite && entity != null && (entity.LayerId.Object as LayerTableRecord)?.IsLocked == true)
                throw new InvalidOperationException("eOnLockedLayer");
            if (obj.IsDisposed) obj.Rewrap();
            if (mode == OpenMode.ForWrite) OpenForWrite(obj);
            return obj;
        }

        internal void OpenForWrite(DBObject obj)
        {
            if (obj.Writer == this) return;
            if (!m_opened.ContainsKey(obj)) m_opened[obj] = obj.Writer;
            obj.Writer = this;
        }

        internal void Record(DBObject obj) { if (!m_before.ContainsKey(obj)) m_before[obj] = obj.Snapshot(); }
        internal void RecordAdded(DBObject obj) { m_added.Add(obj); }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.Database != m_manager.Database) throw new ArgumentException("eNotInDatabase");
            if (add) OpenForWrite(obj);
        }

        public void Commit()
        {
            if (!IsActive) throw new InvalidOperationException("eNoActiveTransactions");
            if (m_parent != null && m_parent.IsActive)
            {
                foreach (var pair in m_before) if (!m_parent.m_before.ContainsKey(pair.Key)) m_parent.m_before[pair.Key] = pair.Value;
                m_parent.m_added.AddRange(m_added);
                foreach (var obj in m_opened.Keys) m_parent.OpenForWrite(obj);
            }
            End(true);
        }

        public void Abort()
        {
            if (!IsActive) return;
            foreach (var pair in m_before) pair.Key.Restore(pair.Value);
            foreach (var obj in m_added) obj.Database?.Remove(obj);
            End(false);
        }

        void End(bool committed)
        {
            IsActive = false;
            foreach (var pair in m_opened)
                if (pair.Key.Writer == this) pair.Key.Writer = committed ? null : pair.Value;
            m_manager.Stack.Remove(this);
        }

        public void Dispose() { Abort(); }
    }

    public sealed class Database : DisposableWrapper
    {
        readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        long m_nextHandle = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Add(new BlockTable());
            LayerTableId = Add(new LayerTable());
            RegAppTableId = Add(new RegAppTable());
            LayoutDictionaryId = Add(new DBDictionary());
            Dimscale = 1.0;
            TileMode = true;
            Cvport = 2;
            if (!buildDefaultDrawing) return;
            Tables<LayerTable>().AddRecord(new LayerTableRecord { Name = "0" });
            Tables<RegAppTable>().AddRecord(new RegAppTableRecord { Name = "ACAD" });
            AddLayout("Model", BlockTableRecord.ModelSpace);
            var paper = AddLayout("Layout1", BlockTableRecord.PaperSpace);
            paper.AddEntity(new Viewport(1));
            paper.AddEntity(new Viewport(2));
            PaperLayout = "Layout1";
        }

        BlockTableRecord AddLayout(string name, string blockName)
        {
            var record = new BlockTableRecord { Name = blockName };
            Tables<BlockTable>().AddRecord(record);
            var layout = new Layout { LayoutName = name, BlockTableRecordId = record.ObjectId };
            ((DBDictionary)LayoutDictionaryId.Object).Entries[name] = Add(layout);
            record.LayoutId = layout.ObjectId;
            return record;
        }

        internal T Tables<T>() where T : DBObject => (T)new[] { BlockTableId, LayerTableId, RegAppTableId }.First(id => id.Object is T).Object;

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public string Filename { get; private set; } = string.Empty;
        public int Pdmode { get; set; }
        public double Dimscale { get; set; }
        /// <summary>The TILEMODE of this drawing: true on the model tab.</summary>
        public bool TileMode { get; set; }
        /// <summary>The CVPORT of this drawing.</summary>
        internal int Cvport { get; set; }
        /// <summary>The paper-space layout last made current.</summary>
        internal string PaperLayout { get; set; }

        internal ObjectId Add(DBObject obj)
        {
            if (obj.Database != null) throw new InvalidOperationException("eAlreadyInDb");
            obj.Database = this;
            obj.Handle = new Handle(m_nextHandle++);
            m_objects[obj.Handle.Value] = obj;
            var top = TransactionManager.TopTransaction;
            if (top != null) { top.RecordAdded(obj); top.OpenForWrite(obj); }
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj)
        {
            m_objects.Remove(obj.Handle.Value);
            obj.Database = null;
        }

        /// <summary>Records a change that the host makes on its own, outside any open.</summary>
        internal void Touch(DBObject obj) { TransactionManager.TopTransaction?.Record(obj); }

        /// <summary>
        /// createIfNotFound and identifier are ignored, so an unknown handle always throws.
        /// AutoCAD, with createIfNotFound true, returns an ObjectId for the handle instead.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            DBObject obj;
            if (!m_objects.TryGetValue(objHandle.Value, out obj)) throw new ArgumentException("eUnknownHandle");
            return obj.ObjectId;
        }

        public ObjectIdCollection GetViewports(bool bGetPaperspaceVports)
        {
            var result = new ObjectIdCollection();
            if (TileMode) return result;
            var layouts = (DBDictionary)LayoutDictionaryId.Object;
            var layout = (Layout)layouts.GetAt(PaperLayout).Object;
            foreach (ObjectId id in (BlockTableRecord)layout.BlockTableRecordId.Object)
            {
                var viewport = id.Object as Viewport;
                if (viewport != null && (bGetPaperspaceVports || viewport.Number != 1)) result.Add(id);
            }
            return result;
        }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("eFileNotFound", fileName);
            var lines = File.ReadAllLines(fileName);
            var layers = Tables<LayerTable>();
            if (!layers.Has("0")) layers.AddRecord(new LayerTableRecord { Name = "0" });
            var model = Tables<BlockTable>().Has(BlockTableRecord.ModelSpace) ? (BlockTableRecord)Tables<BlockTable>()[BlockTableRecord.ModelSpace].Object : AddLayout("Model", BlockTableRecord.ModelSpace);
            string type = null;
            var codes = new Dictionary<int, string>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
                string value = lines[i + 1].Trim();
                if (code != 0) { codes[code] = value; continue; }
                if (type != null) model.AddEntity(ReadEntity(type, codes));
                type = value == "EOF" ? null : value;
                codes.Clear();
            }
            if (type != null) model.AddEntity(ReadEntity(type, codes));
            Filename = Path.GetFullPath(fileName);
        }

        Entity ReadEntity(string type, Dictionary<int, string> codes)
        {
            Func<int, double> number = c => codes.ContainsKey(c) ? double.Parse(codes[c], CultureInfo.InvariantCulture) : 0.0;
            Func<int, Point3d> point = c => new Point3d(number(c), number(c + 10), number(c + 20));
            Func<int, string> text = c => codes.ContainsKey(c) ? codes[c] : string.Empty;
            Entity entity;
            switch (type)
            {
                case "LINE": entity = new Line(point(10), point(11)); break;
                case "CIRCLE": entity = new Circle(point(10), Vector3d.ZAxis, number(40)); break;
                case "TEXT": entity = new DBText { Position = point(10), Height = number(40), TextString = text(1) }; break;
                case "ATTDEF": entity = new AttributeDefinition { Position = point(10), Height = number(40), TextString = text(1), Tag = text(2), Prompt = text(3) }; break;
                default: throw new InvalidDataException("eBadDwgFile: " + type);
            }
            var layer = codes.ContainsKey(8) ? codes[8] : "0";
            var layers = Tables<LayerTable>();
            entity.LayerId = layers.Has(layer) ? layers[layer] : layers.AddRecord(new LayerTableRecord { Name = layer });
            return entity;
        }

        /// <summary>Makes a block named blockName from copies of the source's model space.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var blocks = Tables<BlockTable>();
            var block = blocks.Has(blockName) ? (BlockTableRecord)blocks[blockName].Object : null;
            if (block == null) blocks.AddRecord(block = new BlockTableRecord { Name = blockName });
            else { Touch(block); block.Entities.Clear(); }
            var layers = Tables<LayerTable>();
            foreach (ObjectId id in (BlockTableRecord)dataBase.Tables<BlockTable>()[BlockTableRecord.ModelSpace].Object)
            {
                var source = (Entity)id.Object;
                var copy = (Entity)source.Clone();
                // A missing layer is created carrying only its name, so settings such as IsLocked
                // are lost. AutoCAD's Insert deep-clones the layer records the entities use, with
                // their settings.
                copy.LayerId = layers.Has(source.Layer) ? layers[source.Layer] : layers.AddRecord(new LayerTableRecord { Name = source.Layer });
                block.AddEntity(copy);
            }
            return block.ObjectId;
        }

    }

    public abstract class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new StandInHostServices();
        public static Database WorkingDatabase { get; set; }

        /// <summary>
        /// Looks the name up as given, then in the drawing's folder and each folder of the support path
        /// (the ACAD environment variable, folders separated by ';'); null when nothing is found.
        /// </summary>
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (File.Exists(fileName)) return Path.GetFullPath(fileName);
            var folders = (Environment.GetEnvironmentVariable("ACAD") ?? string.Empty).Split(';').ToList();
            if (database != null && database.Filename.Length > 0) folders.Insert(0, Path.GetDirectoryName(database.Filename));
            return folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, fileName)).Where(File.Exists).Select(Path.GetFullPath).FirstOrDefault();
        }

        sealed class StandInHostServices : HostApplicationServices { }
    }

    /// <summary>The layout tabs of the working drawing.</summary>
    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        public string CurrentLayout
        {
            get
            {
                var db = HostApplicationServices.WorkingDatabase;
                return db.TileMode ? ModelLayout(db).LayoutName : db.PaperLayout;
            }
            set
            {
                var db = HostApplicationServices.WorkingDatabase;
                var layouts = (DBDictionary)db.LayoutDictionaryId.Object;
                var key = layouts.Entries.Keys.FirstOrDefault(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase));
                if (key == null) throw new ArgumentException("eKeyNotFound: " + value);
                db.TileMode = layouts.GetAt(key).Object == ModelLayout(db);
                if (!db.TileMode) db.PaperLayout = key;
                db.Cvport = db.TileMode ? 2 : 1;
                // Writes a console line on each change of layout, which AutoCAD's LayoutManager
                // does not do.
                Console.WriteLine("[layout] " + key);
            }
        }

        static Layout ModelLayout(Database db) => (Layout)((BlockTableRecord)db.Tables<BlockTable>()[BlockTableRecord.ModelSpace].Object).LayoutId.Object;
    }
}

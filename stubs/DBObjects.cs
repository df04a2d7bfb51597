// Stand-in for AutoCAD's database objects (Autodesk.AutoCAD.DatabaseServices, part of the host
// program): tables, dictionaries, xrecords and the entities the project creates, with real geometry.
// A database-resident object changes only while an active transaction holds it open for write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            if (min.X > max.X || min.Y > max.Y || min.Z > max.Z) throw new ArgumentException("eInvalidInput");
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d extents) { AddPoint(extents.MinPoint); AddPoint(extents.MaxPoint); }

        public bool IsEqualTo(Extents3d other) => MinPoint.IsEqualTo(other.MinPoint) && MaxPoint.IsEqualTo(other.MaxPoint);

        /// <summary>Becomes the box around the eight transformed corners.</summary>
        public void TransformBy(Matrix3d m)
        {
            Point3d a = MinPoint, b = MaxPoint;
            this = Of(from x in new[] { a.X, b.X } from y in new[] { a.Y, b.Y } from z in new[] { a.Z, b.Z } select new Point3d(x, y, z).TransformBy(m));
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var first = points.First();
            var result = new Extents3d(first, first);
            foreach (var p in points) result.AddPoint(p);
            return result;
        }
    }

    public abstract class DBObject : Drawable
    {
        [NonSerialized] Database m_database;
        [NonSerialized] internal Handle Handle;
        /// <summary>The transaction that holds this object open for write.</summary>
        [NonSerialized] internal Transaction Writer;
        bool m_isErased;
        ObjectId m_extensionDictionary;
        List<TypedValue> m_xdata;

        public Database Database { get { return m_database; } internal set { m_database = value; } }
        public ObjectId ObjectId => m_database != null ? new ObjectId(this) : ObjectId.Null;
        public bool IsErased => m_isErased;
        public bool IsWriteEnabled => m_database == null || (Writer != null && Writer.IsActive);
        public ObjectId ExtensionDictionary => m_extensionDictionary;

        /// <summary>
        /// UpgradeOpen returns without error when the object is already open for write. AutoCAD
        /// instead throws eWasOpenForWrite for an object already open for write.
        /// </summary>
        public void UpgradeOpen()
        {
            if (IsWriteEnabled) return;
            var top = m_database.TransactionManager.TopTransaction;
            if (top == null) throw new InvalidOperationException("eNoActiveTransactions");
            top.OpenForWrite(this);
        }

        /// <summary>Called before each change: refuses it unless open for write, and records the old state.</summary>
        protected internal void WillWrite()
        {
            if (m_database == null) return;
            if (!IsWriteEnabled) throw new InvalidOperationException("eNotOpenForWrite");
            Writer.Record(this);
        }

        public void Erase() { WillWrite(); m_isErased = true; }

        public void CreateExtensionDictionary()
        {
            if (!m_extensionDictionary.IsNull) return;
            if (m_database == null) throw new InvalidOperationException("eNoDatabase");
            WillWrite();
            m_extensionDictionary = m_database.Add(new DBDictionary());
        }

        /// <summary>
        /// Setting replaces the section of each application the buffer names and keeps the others; an
        /// application named with no values loses its section.
        /// </summary>
        public ResultBuffer XData
        {
            get { return m_xdata == null || m_xdata.Count == 0 ? null : new ResultBuffer(m_xdata.ToArray()); }
            set
            {
                WillWrite();
                var values = value == null ? new TypedValue[0] : value.AsArray();
                var list = m_xdata == null ? new List<TypedValue>() : new List<TypedValue>(m_xdata);
                for (int i = 0, end; i < values.Length; i = end)
                {
                    if (values[i].TypeCode != 1001) throw new ArgumentException("eBadDxfSequence");
                    for (end = i + 1; end < values.Length && values[end].TypeCode != 1001; end++) { }
                    var app = values[i].Value.ToString();
                    if (m_database != null && !m_database.Tables<RegAppTable>().Has(app)) throw new ArgumentException("eRegappIdNotFound: " + app);
                    int start = list.FindIndex(v => v.TypeCode == 1001 && v.Value.ToString() == app), stop = start + 1;
                    if (start >= 0)
                    {
                        while (stop < list.Count && list[stop].TypeCode != 1001) stop++;
                        list.RemoveRange(start, stop - start);
                    }
                    if (end > i + 1) list.AddRange(values.Skip(i).Take(end - i));
                }
                m_xdata = list;
            }
        }

        static FieldInfo[] StateFields(Type type)
        {
            var fields = new List<FieldInfo>();
            for (var t = type; t != typeof(Drawable); t = t.BaseType)
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized));
            return fields.ToArray();
        }

        static object CopyValue(object value)
        {
            if (!(value is ICollection) || !value.GetType().IsGenericType) return value;
            var comparer = value.GetType().GetProperty("Comparer");
            return comparer != null ? Activator.CreateInstance(value.GetType(), value, comparer.GetValue(value)) : Activator.CreateInstance(value.GetType(), value);
        }

        internal object[] Snapshot() => StateFields(GetType()).Select(f => CopyValue(f.GetValue(this))).ToArray();

        internal void Restore(object[] state)
        {
            var fields = StateFields(GetType());
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(this, CopyValue(state[i]));
        }

        /// <summary>A copy outside any database, with its own collections.</summary>
        public virtual object Clone()
        {
            var clone = (DBObject)MemberwiseClone();
            clone.Restore(Snapshot());
            clone.m_database = null;
            clone.Handle = default(Handle);
            clone.Writer = null;
            clone.m_extensionDictionary = ObjectId.Null;
            clone.Rewrap();
            clone.OnCloned();
            return clone;
        }

        protected virtual void OnCloned() { }

        public override string ToString() => GetType().Name + (m_database != null ? "(" + Handle + ")" : string.Empty);
    }

    public abstract class Entity : DBObject
    {
        ObjectId m_layerId;
        Color m_color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public ObjectId LayerId { get { return m_layerId; } set { WillWrite(); m_layerId = value; } }

        public string Layer
        {
            get { return (m_layerId.Object as LayerTableRecord)?.Name ?? string.Empty; }
            set { LayerId = (Database ?? HostApplicationServices.WorkingDatabase).Tables<LayerTable>()[value]; }
        }

        public Color Color { get { return m_color; } set { WillWrite(); m_color = value; } }

        public void TransformBy(Matrix3d transform) { WillWrite(); Transform(transform); }

        protected internal abstract void Transform(Matrix3d m);

        /// <summary>Throws where the entity has no finite extents.</summary>
        public Extents3d GeometricExtents
        {
            get
            {
                var extents = Extents();
                if (extents == null) throw new InvalidOperationException("eInvalidExtents");
                return extents.Value;
            }
        }

        protected internal virtual Extents3d? Extents() => null;
    }

    public abstract class SymbolTableRecord : DBObject
    {
        string m_name;
        public string Name { get { return m_name; } set { WillWrite(); m_name = value; } }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        bool m_isLocked;
        public bool IsLocked { get { return m_isLocked; } set { WillWrite(); m_isLocked = value; } }
    }

    public class RegAppTableRecord : SymbolTableRecord { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<ObjectId> Entities = new List<ObjectId>();
        ObjectId m_layoutId;

        public ObjectId LayoutId { get { return m_layoutId; } internal set { m_layoutId = value; } }

        public ObjectId AppendEntity(Entity entity) { WillWrite(); return AddEntity(entity); }

        internal ObjectId AddEntity(Entity entity)
        {
            if (Database == null) throw new InvalidOperationException("eNoDatabase");
            Database.Touch(this);
            if (entity.LayerId.IsNull) entity.LayerId = Database.Tables<LayerTable>()["0"];
            var id = Database.Add(entity);
            Entities.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Entities.Where(id => id.IsValid && !id.IsErased).Cast<object>().GetEnumerator();
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> Records = new List<ObjectId>();

        ObjectId Find(string name) => Records.FirstOrDefault(id => id.IsValid && !id.IsErased && string.Equals(((SymbolTableRecord)id.Object).Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => !Find(key).IsNull;

        public ObjectId this[string key]
        {
            get
            {
                var id = Find(key);
                if (id.IsNull) throw new KeyNotFoundException("eKeyNotFound: " + key);
                return id;
            }
        }

        public ObjectId Add(SymbolTableRecord value) { WillWrite(); return AddRecord(value); }

        internal ObjectId AddRecord(SymbolTableRecord value)
        {
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            Database.Touch(this);
            var id = Database.Add(value);
            Records.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Records.Where(id => id.IsValid && !id.IsErased).Cast<object>().GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }

    public class DBDictionary : DBObject
    {
        internal Dictionary<string, ObjectId> Entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) => Entries.ContainsKey(entryName);

        public ObjectId GetAt(string entryName)
        {
            ObjectId id;
            if (!Entries.TryGetValue(entryName, out id)) throw new KeyNotFoundException("eKeyNotFound: " + entryName);
            return id;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            WillWrite();
            var id = newValue.Database == null ? Database.Add(newValue) : newValue.ObjectId;
            Entries[searchKey] = id;
            return id;
        }

        public void Remove(ObjectId objId)
        {
            WillWrite();
            var key = Entries.FirstOrDefault(p => p.Value == objId).Key;
            if (key == null) throw new KeyNotFoundException("eKeyNotFound");
            Entries.Remove(key);
        }
    }

    public class Xrecord : DBObject
    {
        List<TypedValue> m_data;
        public ResultBuffer Data
        {
            get { return m_data == null ? null : new ResultBuffer(m_data.ToArray()); }
            set { WillWrite(); m_data = value?.AsArray().ToList(); }
        }
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; internal set; }
        public ObjectId BlockTableRecordId { get; internal set; }
    }

    public class Viewport : Entity
    {
        Point3d m_center;
        internal Viewport(int number) { Number = number; }
        public int Number { get; }
        protected internal override void Transform(Matrix3d m) { m_center = m_center.TransformBy(m); }
    }

    public class Line : Entity
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public Point3d StartPoint { get; private set; }
        public Point3d EndPoint { get; private set; }
        protected internal override void Transform(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        protected internal override Extents3d? Extents() => Extents3d.Of(new[] { StartPoint, EndPoint });
    }

    public class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal.GetNormal(); Radius = radius; }
        public Point3d Center { get; private set; }
        public Vector3d Normal { get; private set; }
        public double Radius { get; private set; }

        protected internal override void Transform(Matrix3d m)
        {
            Radius = (Normal.GetPerpendicularVector() * Radius).TransformBy(m).Length;
            Center = Center.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
        }

        protected internal override Extents3d? Extents()
        {
            Func<double, double> half = n => Radius * Math.Sqrt(Math.Max(0, 1 - n * n));
            var v = new Vector3d(half(Normal.X), half(Normal.Y), half(Normal.Z));
            return new Extents3d(Center - v, Center + v);
        }
    }

    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; private set; }
        protected internal override void Transform(Matrix3d m) { Position = Position.TransformBy(m); }
        protected internal override Extents3d? Extents() => new Extents3d(Position, Position);
    }

    public class DBText : Entity
    {
        Point3d m_position;
        double m_height = 1.0;
        string m_textString = string.Empty;
        Vector3d m_direction = Vector3d.XAxis;
        Vector3d m_normal = Vector3d.ZAxis;

        public Point3d Position { get { return m_position; } set { WillWrite(); m_position = value; } }
        public double Height { get { return m_height; } set { WillWrite(); m_height = value; } }
        public string TextString { get { return m_textString; } set { WillWrite(); m_textString = value; } }

        protected internal override void Transform(Matrix3d m)
        {
            var direction = m_direction.TransformBy(m);
            m_height *= direction.Length;
            m_direction = direction.GetNormal();
            m_normal = m_normal.TransformBy(m).GetNormal();
            m_position = m_position.TransformBy(m);
        }

        /// <summary>Without fonts, each character is taken as 0.6 of the height wide.</summary>
        protected internal override Extents3d? Extents()
        {
            var width = m_direction * (0.6 * m_height * m_textString.Length);
            var up = m_normal.CrossProduct(m_direction) * m_height;
            return Extents3d.Of(new[] { m_position, m_position + width, m_position + up, m_position + width + up });
        }

        internal void CopyTextFrom(DBText source)
        {
            WillWrite();
            m_position = source.m_position; m_height = source.m_height; m_textString = source.m_textString;
            m_direction = source.m_direction; m_normal = source.m_normal;
        }
    }

    public class AttributeDefinition : DBText
    {
        string m_tag = string.Empty;
        public string Tag { get { return m_tag; } set { WillWrite(); m_tag = value; } }
        /// <summary>
        /// Setting Prompt does not call WillWrite, so the change is neither refused nor recorded
        /// for undo. AutoCAD throws eNotOpenForWrite when the object is not open for write.
        /// </summary>
        public string Prompt { get; set; }
    }

    public class AttributeReference : DBText
    {
        string m_tag = string.Empty;
        public string Tag { get { return m_tag; } set { WillWrite(); m_tag = value; } }

        /// <summary>Takes the definition's tag, text and placement, carried through blockTransform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            CopyTextFrom(attributeDefinition);
            Tag = attributeDefinition.Tag;
            LayerId = attributeDefinition.LayerId;
            Transform(blockTransform);
        }
    }

    public class Ray : Entity
    {
        Point3d m_basePoint;
        Vector3d m_unitDir = Vector3d.XAxis;
        public Point3d BasePoint { get { return m_basePoint; } set { WillWrite(); m_basePoint = value; } }
        public Vector3d UnitDir { get { return m_unitDir; } set { WillWrite(); m_unitDir = value.GetNormal(); } }
        protected internal override void Transform(Matrix3d m) { m_basePoint = m_basePoint.TransformBy(m); m_unitDir = m_unitDir.TransformBy(m).GetNormal(); }
    }

    /// <summary>
    /// Xline derives from Ray in this stub, so a test such as "is Ray" matches it. In AutoCAD,
    /// Xline and Ray both derive from Curve separately.
    /// </summary>
    public class Xline : Ray { }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; private set; }
        protected internal override void Transform(Matrix3d m) { Position = Position.TransformBy(m); }
    }

    public class Polyline3d : Entity, IEnumerable
    {
        List<PolylineVertex3d> m_vertices = new List<PolylineVertex3d>();

        /// <summary>
        /// The vertex is kept only in the polyline's own list and the call returns ObjectId.Null.
        /// AutoCAD adds the vertex to the database and returns its new ObjectId.
        /// </summary>
        public ObjectId AppendVertex(PolylineVertex3d vertexToAppend) { WillWrite(); m_vertices.Add(vertexToAppend); return ObjectId.Null; }
        public IEnumerator GetEnumerator() => m_vertices.GetEnumerator();
        protected internal override void Transform(Matrix3d m) { foreach (var v in m_vertices) v.Transform(m); }
        protected internal override Extents3d? Extents() => m_vertices.Count == 0 ? (Extents3d?)null : Extents3d.Of(m_vertices.Select(v => v.Position));
        protected override void OnCloned() { m_vertices = m_vertices.Select(v => (PolylineVertex3d)v.Clone()).ToList(); }
    }

    public class Solid3d : Entity
    {
        Extents3d? m_box;
        public bool IsNull => m_box == null;
        /// <summary>A box centred on the origin.</summary>
        public void CreateBox(double xLength, double yLength, double zLength)
        {
            WillWrite();
            var half = new Vector3d(xLength, yLength, zLength) / 2;
            m_box = new Extents3d(Point3d.Origin - half, Point3d.Origin + half);
        }
        protected internal override void Transform(Matrix3d m) { if (m_box != null) { var box = m_box.Value; box.TransformBy(m); m_box = box; } }
        protected internal override Extents3d? Extents() => m_box;
    }

    /// <summary>An empty region: nothing here gives it a boundary.</summary>
    public class Region : Entity
    {
        Extents3d? m_boundary;
        public bool IsNull => m_boundary == null;
        protected internal override void Transform(Matrix3d m) { if (m_boundary != null) { var b = m_boundary.Value; b.TransformBy(m); m_boundary = b; } }
        protected internal override Extents3d? Extents() => m_boundary;
    }

    public class BlockReference : Entity
    {
        Matrix3d m_transform;
        ObjectId m_blockTableRecord;
        internal List<ObjectId> Attributes = new List<ObjectId>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            m_transform = Matrix3d.Displacement(position - Point3d.Origin);
            m_blockTableRecord = blockTableRecord;
        }

        public Point3d Position => Point3d.Origin.TransformBy(m_transform);
        public Matrix3d BlockTransform => m_transform;
        public ObjectId BlockTableRecord { get { return m_blockTableRecord; } set { WillWrite(); m_blockTableRecord = value; } }
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>The attribute references move with the reference.</summary>
        protected internal override void Transform(Matrix3d m)
        {
            m_transform = m * m_transform;
            foreach (var id in Attributes.Where(a => a.IsValid))
            {
                Database.Touch(id.Object);
                ((Entity)id.Object).Transform(m);
            }
        }

        protected internal override Extents3d? Extents()
        {
            var boxes = new List<Point3d>();
            var block = m_blockTableRecord.Object as BlockTableRecord;
            foreach (var id in block == null ? new ObjectId[0] : block.Entities.Where(e => e.IsValid && !e.IsErased && !(e.Object is AttributeDefinition)))
            {
                var box = ((Entity)id.Object).Extents();
                if (box == null) continue;
                var b = box.Value;
                b.TransformBy(m_transform);
                boxes.Add(b.MinPoint);
                boxes.Add(b.MaxPoint);
            }
            foreach (var box in Attributes.Where(a => a.IsValid && !a.IsErased).Select(a => ((Entity)a.Object).Extents()).Where(b => b != null))
            {
                boxes.Add(box.Value.MinPoint);
                boxes.Add(box.Value.MaxPoint);
            }
            return boxes.Count == 0 ? (Extents3d?)null : Extents3d.Of(boxes);
        }
    }

    public class AttributeCollection : IEnumerable
    {
        readonly BlockReference m_owner;
        internal AttributeCollection(BlockReference owner) { m_owner = owner; }
        public int Count => m_owner.Attributes.Count;

        public ObjectId AppendAttribute(AttributeReference attributeReference)
        {
            if (m_owner.Database == null) throw new InvalidOperationException("eNoDatabase");
            m_owner.WillWrite();
            var id = m_owner.Database.Add(attributeReference);
            m_owner.Attributes.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => m_owner.Attributes.Cast<object>().GetEnumerator();
    }
}

/*
 * Draws short-lived on-screen copies of entities through AutoCAD's TransientManager without adding
 * them to the drawing database. Callers pass source entities, or let helper methods build lines,
 * points, rays, xlines, circles and text, which this object then owns as temporaries; each source
 * is cloned once, recoloured, put on the Transient layer and registered for the viewports captured
 * at construction. Instances chain through Current and m_previous, so a nested instance hands
 * Current back to the outer one when disposed. Disposal erases every transient, releases the owned
 * temporaries and restores PDMODE if AddPoint changed it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Dravidor.AutoCAD;

namespace Dravidor.AutoCAD
{
    public class TransientEntities : IDisposable
    {
        public const string LAYER = "Transient";

        /// <summary>
        /// Set by each constructor and reverted by Dispose; disposing in reverse order of creation
        /// lets each instance restore its predecessor, while disposing out of order leaves Current
        /// unchanged.
        /// </summary>
        public static TransientEntities Current { get; protected set; }

        /// <summary>
        /// Maps each source entity to its transient clone; the clones belong to this object and are
        /// disposed when erased.
        /// </summary>
        protected Dictionary<Entity, Entity> m_entities;
        /// <summary>
        /// Entities built by the Add helpers or passed to AddTemporary; this object owns them and
        /// releases them in RemoveAll and Dispose.
        /// </summary>
        protected DBObjectCollection m_temporaryEntities;
        /// <summary>
        /// Viewport numbers captured once at construction and passed to every TransientManager
        /// call, so viewport changes made afterwards are not picked up.
        /// </summary>
        protected IntegerCollection m_viewPortNumbers;
        protected TransientEntities m_previous;
        /// <summary>
        /// Original PDMODE, saved on the first AddPoint call; null means PDMODE was never changed
        /// and Dispose leaves it alone.
        /// </summary>
        protected int? m_pdmode;

        public DBObjectCollection TemporaryEntities { get { return m_temporaryEntities; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public TransientEntities()
        {
            // m_previous must be read before Current is overwritten, or the link to the outer
            // instance would be lost.
            m_previous = Current;
            Current = this;
            m_viewPortNumbers = ViewPortNumbers();
            m_entities = new Dictionary<Entity, Entity>();
            m_temporaryEntities = new DBObjectCollection();
        }

        /// <summary>
        /// Virtual so derived classes can choose how the Transient layer is obtained; the null
        /// database from AddClone is passed straight to AcadLayer.AutoCreateLayer.
        /// </summary>
        public virtual ObjectId AutoCreateLayer(string layer, Database database)
        {
            return AcadLayer.AutoCreateLayer(layer, database);
        }

        /// <summary>
        /// The first call for a source clones, transforms, layers, colours and registers the clone
        /// as a DirectShortTerm transient; later calls for the same source only recolour and
        /// refresh it, ignoring xform. A colorIndex of -1 keeps the clone's inherited colour, other
        /// values are ACI indices cast to short. Does not redraw, so callers follow it with
        /// UpdateScreen.
        /// </summary>
        protected virtual void AddClone(Entity entity, int colorIndex, Matrix3d? xform)
        {
            if (entity == null) return;
            Entity transientEntity = null;
            if (!m_entities.ContainsKey(entity))
            {
                transientEntity = (Entity)entity.Clone();
                // The transform is applied only to the clone, so the source entity's geometry
                // stays unchanged.
                if (xform.HasValue) transientEntity.TransformBy(xform.Value);
                m_entities.Add(entity, transientEntity);
                // If the layer cannot be obtained the error is dumped and the clone keeps the
                // source's layer, so the preview still appears.
                try {
                    transientEntity.LayerId = AutoCreateLayer(LAYER, null);
                }
                catch (Exception ex)
                {
                    ex.Dump();
                }
                if (colorIndex != -1) transientEntity.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                
                TransientManager.CurrentTransientManager.AddTransient(transientEntity, TransientDrawingMode.DirectShortTerm, 0, m_viewPortNumbers);
            }
            else
            {
                transientEntity = m_entities[entity];
                if (colorIndex != -1) transientEntity.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                TransientManager.CurrentTransientManager.UpdateTransient(transientEntity, m_viewPortNumbers);
            }
        }

        /// <summary>
        /// Takes ownership of entity as well as showing it, so it is released by RemoveAll or
        /// Dispose; use Add for entities the caller keeps owning.
        /// </summary>
        public void AddTemporary(Entity entity, int colorIndex, Matrix3d? xform = null)
        {
            if (entity != null)
            {
                m_temporaryEntities.Add(entity);
                Add(entity, colorIndex, xform);
            }
        }

        public void Add(Entity entity, int colorIndex, Matrix3d? xform = null)
        {
            AddClone(entity, colorIndex, xform);
            UpdateScreen();
        }

        /// <summary>
        /// The collection overloads clone every member before redrawing once; a null collection is
        /// ignored, and each member must be an Entity because foreach casts it.
        /// </summary>
        public void Add(DBObjectCollection entities, int colorIndex, Matrix3d? xform = null)
        {
            if (entities == null) return;
            foreach (Entity entity in entities) AddClone(entity, colorIndex, xform);
            UpdateScreen();
        }

        public void Add(List<DBObjectCollection> entitiesList, int colorIndex, Matrix3d? xform = null)
        {
            if (entitiesList == null) return;
            foreach (DBObjectCollection entities in entitiesList)
                foreach (Entity entity in entities) AddClone(entity, colorIndex, xform);
            UpdateScreen();
        }

        /// <summary>
        /// Each helper builds a new entity, takes ownership of it and shows a clone; the returned
        /// entity is the owned original, not the drawn clone, so editing it later does not change
        /// the display, and passing it to Add again only recolours.
        /// </summary>
        public Line AddLine(Point3d startPoint, Point3d endPoint, int colorIndex, Matrix3d? xform = null)
        {
            Line line = new Line(startPoint, endPoint);
            m_temporaryEntities.Add(line);
            AddClone(line, colorIndex, xform);
            UpdateScreen();
            return line;
        }

        public DBPoint AddPoint(Point3d point, int colorIndex, Matrix3d? xform = null)
        {
            // PDMODE is saved only on the first call, so later calls cannot overwrite the saved
            // original with 3.
            if (m_pdmode.HasValue == false)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                // The database system variable is changed inside a DocumentLocker scope on the
                // active document.
                using (DocumentLocker documentLocker = new DocumentLocker(document))
                {
                    Database database = document.Database;
                    m_pdmode = database.Pdmode;
                    database.Pdmode = 3;
                }
            }
            DBPoint dbPoint = new DBPoint(point);
            m_temporaryEntities.Add(dbPoint);
            AddClone(dbPoint, colorIndex, xform);
            UpdateScreen();
            return dbPoint;
        }

        /// <summary>
        /// Places the 2D point at Z = 0.
        /// </summary>
        public DBPoint AddPoint(Point2d point, int colorIndex, Matrix3d? xform = null)
        {
            return AddPoint(new Point3d(point.X, point.Y, 0.0), colorIndex, xform);
        }

        public Ray AddRay(Point3d point, Vector3d direction, int colorIndex, Matrix3d? xform = null)
        {
            Ray ray = new Ray();
            ray.BasePoint = point;
            // The direction is normalised, so only its orientation matters; for example (0, 5, 0)
            // becomes (0, 1, 0).
            ray.UnitDir = direction.GetNormal();
            m_temporaryEntities.Add(ray);
            AddClone(ray, colorIndex, xform);
            UpdateScreen();
            return ray;
        }

        public Xline AddXline(Point3d point, Vector3d direction, int colorIndex, Matrix3d? xform = null)
        {
            Xline xline = new Xline();
            xline.BasePoint = point;
            xline.UnitDir = direction.GetNormal();
            m_temporaryEntities.Add(xline);
            AddClone(xline, colorIndex, xform);
            UpdateScreen();
            return xline;
        }

        public Circle AddCircle(Point3d centre, Vector3d normal, double radius, int colorIndex, Matrix3d? xform = null)
        {
            Circle circle = new Circle(centre, normal, radius);
            m_temporaryEntities.Add(circle);
            AddClone(circle, colorIndex, xform);
            UpdateScreen();
            return circle;
        }

        public DBText AddText(string text, int colorIndex, Point3d point, Vector3d xAxis, Vector3d yAxis, double size = 2.5, Matrix3d? xform = null)
        {
            // The text normal comes from xAxis × yAxis, so the two axes must not be parallel.
            Vector3d zAxis = xAxis.CrossProduct(yAxis).GetNormal();
            // Maps the WCS origin and axes onto point and the given axes, so text created at the
            // origin ends up at point, oriented by xAxis and yAxis.
            Matrix3d matrix = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, point, xAxis, yAxis, zAxis);
            double dimscale = Application.DocumentManager.MdiActiveDocument.Database.Dimscale;
            DBText dbText = new DBText();
            dbText.TextString = text;
            // Height scales with DIMSCALE: the default size 2.5 with DIMSCALE 4 gives a height of
            // 10.
            dbText.Height = size * dimscale;
            dbText.TransformBy(matrix);
            m_temporaryEntities.Add(dbText);
            AddClone(dbText, colorIndex, xform);
            UpdateScreen();
            return dbText;
        }

        /// <summary>
        /// Erases and disposes the clone of a tracked source and ignores untracked ones; entity
        /// must not be null because Dictionary keys cannot be null. An owned source stays in the
        /// temporaries until RemoveAll or Dispose.
        /// </summary>
        public void Remove(Entity entity, bool updateScreen = true)
        {
            if (m_entities.ContainsKey(entity))
            {
                Entity transientEntity = m_entities[entity];
                // Erasure comes before disposal so the clone is unregistered while it is still
                // valid.
                TransientManager.CurrentTransientManager.EraseTransient(transientEntity, m_viewPortNumbers);
                if (updateScreen) UpdateScreen();
                m_entities.Remove(entity);
                if (transientEntity != null) transientEntity.Dispose();
            }
        }

        public void Remove(DBObjectCollection entities, bool updateScreen = true)
        {
            if (entities == null) return;
            // Redraw is suppressed for each entity and done once at the end.
            foreach (Entity entity in entities) Remove(entity, false);
            if (updateScreen) UpdateScreen();
        }

        /// <summary>
        /// Unlike the matching Add overload, entitiesList must not be null.
        /// </summary>
        public void Remove(List<DBObjectCollection> entitiesList)
        {
            foreach (DBObjectCollection entities in entitiesList) Remove(entities, false);
            UpdateScreen();
        }

        public void RemoveAll()
        {
            // Each clone is erased and disposed in its own try block, so one failure does not stop
            // the rest; the map is cleared only after the loop because a Dictionary cannot change
            // while it is enumerated.
            foreach (KeyValuePair<Entity, Entity> entity in m_entities)
            {
                try {
                    Entity transientEntity = entity.Value;
                    TransientManager.CurrentTransientManager.EraseTransient(transientEntity, m_viewPortNumbers);
                    if (transientEntity != null) transientEntity.Dispose();
                } 
                catch (Exception ex) {
                    ex.Dump();
                }  
            }
            m_entities.Clear();
            // The owned temporaries are handed to AcadDisposer here, but the collection itself
            // stays referenced until Dispose.
            AcadDisposer.DisposeMembers(m_temporaryEntities);
            UpdateScreen();
        }

        public static void UpdateScreen()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            document.Editor.UpdateScreen();
        }

        /// <summary>
        /// In model space (TILEMODE on) returns an empty collection; in a layout returns only 1
        /// when the active viewport is number 1, otherwise the numbers of the viewports from
        /// GetViewports(false).
        /// </summary>
        public static IntegerCollection ViewPortNumbers()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            Editor editor = document.Editor;
            Database database = document.Database;
            IntegerCollection viewPortNumbers = new IntegerCollection();
            if (database.TileMode) return viewPortNumbers;
            using (AutoTransaction transaction = new AutoTransaction(database))
            {
                Transaction tr = transaction.Transaction;
                Viewport viewport = tr.GetObject(editor.ActiveViewportId, OpenMode.ForRead) as Viewport;
                // The as-cast gives null when the active viewport id does not open as a Viewport,
                // which falls through to listing the viewports.
                if (viewport != null && viewport.Number == 1) viewPortNumbers.Add(1);
                else
                {
                    foreach (ObjectId id in database.GetViewports(false))
                    {
                        viewport = (Viewport)tr.GetObject(id, OpenMode.ForRead);
                        viewPortNumbers.Add(viewport.Number);
                    }
                }
            }
            return viewPortNumbers;

        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guards Dispose(bool) so that repeated calls do nothing.
        /// </summary>
        protected bool m_isDisposed = false;

        protected virtual void Dispose(bool isDisposing)
        {
            if (m_isDisposed) return;
            m_isDisposed = true;
            if (Current == this) Current = m_previous;
            RemoveAll();
            m_entities = null;
            AcadDisposer.DisposeOf(m_temporaryEntities);
            m_temporaryEntities = null;
            // PDMODE is restored on whichever document is active at disposal time.
            if (m_pdmode.HasValue)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                using (DocumentLocker locker = new DocumentLocker(document))
                {
                    document.Database.Pdmode = m_pdmode.Value;
                }
            }
        }
    }
}

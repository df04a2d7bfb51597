/*
 * Temporarily unlocks locked layers and relocks them when the owning scope ends. The first
 * AcadLayerUnlock constructed while the static dictionary is null creates that dictionary and
 * becomes its owner. Instances constructed before that owner is disposed share the dictionary but
 * own nothing. The static CheckUnlock overloads resolve an object to its layer record, record the
 * record's id per Database and clear its lock. Disposing the owner relocks every recorded layer,
 * using one transaction per database, then sets the dictionary to null so a later instance can own
 * a fresh one. CheckUnlock therefore needs an owning instance alive, because only the constructor
 * creates the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public class AcadLayerUnlock : IDisposable
    {
        /// <summary>
        /// Maps each database to the ids of the layers this class unlocked in it. It is null
        /// whenever no owning instance exists.
        /// </summary>
        static Dictionary<Database, ObjectIdCollection> s_lockedIdsDictionary;

        /// <summary>
        /// True only for the instance that created the dictionary, and only that instance relocks
        /// on dispose.
        /// </summary>
        protected bool m_free = false;
        protected bool m_isDisposed = false;


        public AcadLayerUnlock()
        {
            if (s_lockedIdsDictionary == null)
            {
                s_lockedIdsDictionary = new Dictionary<Database, ObjectIdCollection>();
                m_free = true;
            }
        }

        /// <summary>
        /// A layer record is unlocked directly, so it must allow UpgradeOpen in the caller's
        /// transaction. An entity is redirected to its layer by id. Other objects are ignored.
        /// </summary>
        public static void CheckUnlock(DBObject dbObject)
        {
            LayerTableRecord layerRecord = dbObject as LayerTableRecord;
            if (layerRecord != null)
                CheckUnlock(layerRecord);
            else
            {
                Entity entity = dbObject as Entity;
                if (entity != null)
                    CheckUnlock(entity.LayerId);
            }
        }

        /// <summary>
        /// A null id returns at once. An entity id recurses with its LayerId, which opens another
        /// AutoTransaction to reach the layer record.
        /// </summary>
        public static void CheckUnlock(ObjectId objectId)
        {
            if (objectId.IsNull)
                return;

            try
            {
                Database database = objectId.Database;
                using (AutoTransaction at = new AutoTransaction(database))
                {
                    Transaction tr = at.Transaction;

                    DBObject dbObject = tr.GetObject(objectId, OpenMode.ForRead);

                    LayerTableRecord layerRecord = dbObject as LayerTableRecord;

                    if (layerRecord == null)
                    {
                        Entity entity = dbObject as Entity;

                        if (entity != null)
                            CheckUnlock(entity.LayerId);

                        return;
                    }

                    CheckUnlock(layerRecord);
                }
            }
            catch (System.Exception ex)
            {
                MessageTools.ShowException(ex);
            }
        }

        public static void CheckUnlock(LayerTableRecord layerRecord)
        {
            try
            {
                if (layerRecord.IsLocked)
                {
                    Database database = layerRecord.Database;

                    ObjectIdCollection lockedIds;
                    // Ids are stored once per database, so unlocking the same layer again does not
                    // add a second entry and it is relocked once.
                    if (s_lockedIdsDictionary.TryGetValue(database, out lockedIds) == false)
                    {
                        lockedIds = new ObjectIdCollection();
                        s_lockedIdsDictionary[database] = lockedIds;
                        lockedIds.Add(layerRecord.ObjectId);
                    }
                    else
                    {
                        if (lockedIds.Contains(layerRecord.ObjectId) == false)
                            lockedIds.Add(layerRecord.ObjectId);
                    }

                    // A record passed in while opened for read is upgraded before its lock flag is
                    // changed.
                    if (layerRecord.IsWriteEnabled == false)
                        layerRecord.UpgradeOpen();

                    layerRecord.IsLocked = false;
                }
            }
            catch (System.Exception ex)
            {
                MessageTools.ShowException(ex);
            }
        }

        /// <summary>
        /// Each layer is reopened for write by id. A failure on one layer is reported and the loop
        /// continues with the rest.
        /// </summary>
        protected static void Relock(Database database, ObjectIdCollection lockedIds)
        {
            if (lockedIds != null  &&  lockedIds.Count > 0)
            {
                using (AutoTransaction at = new AutoTransaction(database))
                {
                    Transaction tr = at.Transaction;

                    foreach (ObjectId layerId in lockedIds)
                    {
                        try
                        {
                            LayerTableRecord layerRecord = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForWrite);

                            layerRecord.IsLocked = true;
                        }
                        catch (System.Exception ex)
                        {
                            MessageTools.ShowException(ex);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            // Repeated Dispose calls return here, so relocking happens at most once per instance.
            if (m_isDisposed)
                return;
            m_isDisposed = true;

            if (m_free)
            {
                foreach (var kvp in s_lockedIdsDictionary)
                    Relock(kvp.Key, kvp.Value);

                s_lockedIdsDictionary = null;
            }
        }
    }
}

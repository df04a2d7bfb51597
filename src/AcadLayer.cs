/*
 * Layer helpers that each open their own AutoTransaction and read the layer table of the Database
 * it exposes. AutoCreateLayer finds or adds a layer by name and returns its id. GetLayerName maps
 * a layer record or entity id to a layer name. GetLayerNames lists the table's names in sorted
 * order. The two methods that take a Database report exceptions through MessageTools instead of
 * throwing, so on failure callers get a null id or a partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Dravidor.AutoCAD
{
    public class AcadLayer
    {
        /// <summary>
        /// Returns the id of the named layer, adding a new LayerTableRecord only when the table
        /// lacks that name. On an exception the id stays ObjectId.Null unless it was already
        /// assigned.
        /// </summary>
        public static ObjectId AutoCreateLayer(string layerName, Database database = null)
        {
            ObjectId layerId = ObjectId.Null;
            LayerTableRecord layerTableRecord = null;

            try
            {
                using (AutoTransaction at = new AutoTransaction(database))
                {
                    Database db = at.Database;

                    Transaction tr = at.Transaction;

                    LayerTable acLyrTbl = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                    // The table is opened for read and upgraded only when a record must be added,
                    // so looking up an existing layer does not open the table for write.
                    if (acLyrTbl.Has(layerName) == false)
                    {
                        layerTableRecord = new LayerTableRecord();

                        layerTableRecord.Name = layerName;

                        // Upgrade the Layer table for write
                        acLyrTbl.UpgradeOpen();

                        // Append the new layer to the Layer table and the transaction
                        layerId = acLyrTbl.Add(layerTableRecord);
                        // After being appended to the table, the new record must be registered
                        // with the transaction so that it becomes part of the transaction's
                        // changes.
                        tr.AddNewlyCreatedDBObject(layerTableRecord, true);
                    }
                    else
                        layerId = acLyrTbl[layerName];

                }
            }
            catch (System.Exception ex)
            {
                MessageTools.ShowException(ex);
            }
            finally
            {
                layerTableRecord.DisposeOf();
            }
            return layerId;
        }

        /// <summary>
        /// Returns null for an invalid id, or for an object that is neither a layer record nor an
        /// entity. Unlike the other methods, it lets exceptions propagate.
        /// </summary>
        public static string GetLayerName(ObjectId objectId)
        {
            if (objectId.IsValid)
            {
                using (AutoTransaction at = new AutoTransaction(objectId.Database))
                {
                    Transaction tr = at.Transaction;

                    DBObject dbObject = tr.GetObject(objectId, OpenMode.ForRead);

                    LayerTableRecord layerTableRecord = dbObject as LayerTableRecord;
                    if (layerTableRecord != null)
                        return layerTableRecord.Name;

                    Entity entity = dbObject as Entity;
                    if (entity != null)
                        return entity.Layer;
                }
            }
            return null;
        }

        public static List<string> GetLayerNames(Database database = null, bool includeXRefLayers = false)
        {
            List<string> layerNames = new List<string>();

            try
            {
                using (AutoTransaction at = new AutoTransaction(database))
                {
                    Database db = at.Database;
                    Transaction tr = at.Transaction;

                    LayerTable acLyrTbl = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                    foreach (ObjectId layerId in acLyrTbl)
                    {
                        LayerTableRecord layerRec = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                        string layerName = layerRec.Name;

                        if (includeXRefLayers == false)
                        {
                            // Xref-dependent layers are named like "xref|layer", so a vertical bar
                            // marks a name to skip.
                            if (layerName.Contains("|"))
                                continue;
                        }

                        layerNames.Add(layerName);
                    }
                }
            }
            catch(System.Exception ex)
            {
                MessageTools.ShowException(ex);
            }

            // Sorting runs even after a caught exception, so a partial list is still returned in
            // order.
            layerNames.Sort();

            return layerNames;
        }
    }
}

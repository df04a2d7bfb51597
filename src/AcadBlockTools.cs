using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dravidor.Business;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dravidor.AutoCAD
{
    /// <summary>
    /// Tools for working with blocks and attributes
    /// </summary>
    public static class AcadBlockTools
    {
        /// <summary>
        /// Finds the block and returns its objectId. Returns ObjectId.Null if the block does not exist in the drawing.
        /// </summary>
        /// <param name="blockPath"></param>
        /// <returns></returns>
        public static ObjectId FindBlock(string blockPath)
        {
            {
                try
                {
                    // Only the file name is used as the block name, so "Blocks\MyBlock.dwg" and
                    // "MyBlock" both look up "MyBlock".
                    string blockName = Path.GetFileNameWithoutExtension(blockPath);

                    using (AutoTransaction ta = new AutoTransaction())
                    {
                        var tr = ta.Transaction;
                        var db = ta.Database;
                        BlockTable blkTab = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        // A name missing from the table makes the indexer throw. The catch turns
                        // that, and any other failure, into ObjectId.Null.
                        return blkTab[blockName];
                    }
                }
                catch (Exception e)
                {
                    e.Dump();
                }

            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Creates block from a separate dwg file and returns the blockId. If the block already exists in current drawing, it just returns the Id.
        /// </summary>
        /// <param name="blockPath"></param>
        /// <returns></returns>
        public static ObjectId CreateOrGetBlock(string blockPath)
        {
            {
                // An existing definition is kept as it is. The file is read only when the name is
                // not yet in the drawing.
                ObjectId blockId = FindBlock(blockPath);
                if (blockId.IsNull)
                {
                    // For example, "Blocks\MyBlock" becomes "Blocks\MyBlock.dwg" before the host
                    // searches for it.
                    string path = PathHelper.AddExtensionIfMissing(blockPath, ".dwg");
                    Database destinationDb = HostApplicationServices.WorkingDatabase;
                    string fileName = HostApplicationServices.Current.FindFile(path, destinationDb, FindFileHint.Default);
                    // If the host cannot find the file, blockId stays ObjectId.Null.
                    if (fileName != null)
                    {
                        // A side database with no default drawing and no document, used only as
                        // the source for Insert.
                        using (Database sourceDb = new Database(false, true))
                        {
                            sourceDb.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);
                            // Derived the same way as in FindBlock, so a later lookup finds the
                            // inserted block.
                            string blockName = Path.GetFileNameWithoutExtension(blockPath);
                            // true would overwrite the block in the current drawing, but this would overwrite any changes
                            // the user may have made
                            blockId = destinationDb.Insert(blockName, sourceDb, false);
                        }
                    }
                }

                return blockId;
            }
        }


        /// <summary>
        /// Used for inserting / modifying a block reference.
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="blkRefId"></param>
        /// Existing object to update - pass ObjectId.Null to create a new one
        /// <param name="owner"></param>
        /// The block table record the file belongs to - e.g. ModelSpace
        /// <param name="blockName"></param>
        /// Path to a file containing this block - e.g "Blocks\MyBlock". Path must be relative to one of the paths in my settings Aliases. If the block is already loaded in the drawing, the alias is not needed.
        /// <param name="xform"></param>
        /// Datum transform
        /// <param name="scale"></param>
        /// Scale factor
        /// <param name="attributeValues"></param>
        /// Dictionary of key (attribute name) and value (value of attribute). New attributes are automatically added to the block and will show up the next time OpenDesign is 
        /// run (since dynamic properties are only created on start up). Attributes that are NOT in this dictionary will remain at their defaults or will be overwritten if the
        /// block is changed.
        /// <param name="xdata"></param>
        /// Objects that can read/write xdata can be passed in here
        /// <returns></returns>
        public static BlockReference MakeBlockReference(Transaction tr, ObjectId blkRefId, BlockTableRecord owner, string blockName, Matrix3d xform, double scale,
            Dictionary<string, string> attributeValues, IXData xdata)
        {
            // A block that cannot be found yields null rather than a reference.
            ObjectId blockId = CreateOrGetBlock(blockName);
            if (blockId.IsNull) return null;
            return MakeBlockReference(tr, blkRefId, owner, blockId, xform, scale, attributeValues, xdata);
        }

        /// <summary>
        /// Used for inserting / modifying a block reference.
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="blkRefId"></param>
        /// Existing object to update - pass ObjectId.Null to create a new one
        /// <param name="owner"></param>
        /// The block table record the file belongs to - e.g. ModelSpace
        /// <param name="blockId"></param>
        /// ObjectId for a block in this drawing.
        /// <param name="xform"></param>
        /// Datum transform
        /// <param name="scale"></param>
        /// Scale factor
        /// <param name="attributeValues"></param> 
        /// Dictionary of key (attribute name) and value (value of attribute). New attributes are automatically added to the block and will show up the next time OpenDesign is 
        /// run (since dynamic properties are only created on start up). Attributes that are NOT in this dictionary will remain at their defaults or will be overwritten if the
        /// block is changed.
        /// <param name="xdata"></param>
        /// Objects that can read/write xdata can be passed in here
        /// <returns></returns>
        public static BlockReference MakeBlockReference(Transaction tr, ObjectId blkRefId, BlockTableRecord owner, ObjectId blockId, Matrix3d xform, double scale,
            Dictionary<string, string> attributeValues, IXData xdata)
        {
            BlockReference blkRef = null;
            Matrix3d blkXform = Matrix3d.Identity;

            if (!blockId.IsNull)
            {
                {
                    // New references are built at the origin with an identity transform, so the
                    // shared transform step below places them from scratch.
                    if (blkRefId.IsNull)
                    {
                        // make a new block reference entity and insert it in the current drawing

                        blkRef = new BlockReference(new Point3d(), blockId);
                        // The reference is appended to the owner before attributes are added, so
                        // it is already in the database when they are attached.
                        if (!owner.IsWriteEnabled)
                            owner.UpgradeOpen();
                        owner.AppendEntity(blkRef);
                        AddAttributes(tr, blkRef, attributeValues);
                        tr.AddNewlyCreatedDBObject(blkRef, true);
                    }
                    else
                    {
                        // update an existing block reference entity

                        blkRef = (BlockReference)tr.GetObject(blkRefId, OpenMode.ForWrite);
                        // Starting from the inverse of the current placement makes the transform
                        // below undo it first. Placement is always absolute, never added to the
                        // old one.
                        blkXform = blkRef.BlockTransform.Inverse();
                        ChangeBlock(tr, blkRef, blockId, attributeValues);
                    }

                    // PreMultiplyBy applies the new matrix after the existing one: undo the old
                    // placement, scale about the origin, then apply xform. For example, scale 2
                    // and an xform moving by (10,0,0) take block point (1,0,0) to (12,0,0),
                    // whatever the previous placement was.
                    blkXform = blkXform.PreMultiplyBy(Matrix3d.Scaling(scale, Point3d.Origin));
                    blkXform = blkXform.PreMultiplyBy(xform);
                    // The attribute references were laid out for the placement before this call,
                    // and they move with the reference here.
                    blkRef.TransformBy(blkXform);

                    // Extra data is written on every call, for new and updated references alike.
                    if (xdata != null) xdata.SetXData(blkRef);
                }
            }

            return blkRef;
        }

        /// <summary>
        /// Adds attributes to a block 
        /// </summary>
        /// <param name="tr"></param>
        /// Already open transaction
        /// <param name="blkRef"></param>
        /// <param name="attributeValues"></param>
        public static void AddAttributes(Transaction tr, BlockReference blkRef, Dictionary<string, string> attributeValues)
        {
            // Attributes are laid out for the reference's current placement, so callers add them
            // before moving the reference.
            Matrix3d blkXform = blkRef.BlockTransform;
            BlockTableRecord blkDef = (BlockTableRecord)tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead);

            // for each attribute definition in the block definition, create a new attribute
            // reference and add it to the block reference

            foreach (ObjectId subEnt in blkDef)
            {
                // Only attribute definitions matter. Other entities in the definition are skipped.
                AttributeDefinition attDef = tr.GetObject(subEnt, OpenMode.ForRead) as AttributeDefinition;
                if (attDef == null)
                    continue;

                AttributeReference attRef = new AttributeReference();
                attRef.SetAttributeFromBlock(attDef, blkXform);

                string attValue;
                // A null dictionary or a missing tag keeps the definition's default text.
                if (attributeValues != null && attributeValues.TryGetValue(attDef.Tag, out attValue))
                    attRef.TextString = attValue;
                else
                    attRef.TextString = attDef.TextString;

                // Each call appends one new attribute reference per definition and leaves existing
                // ones untouched, which is why ChangeBlock erases the old set first.
                blkRef.AttributeCollection.AppendAttribute(attRef);
                tr.AddNewlyCreatedDBObject(attRef, true);
            }
        }

        /// <summary>
        /// Changes the information in a block reference to reflect a new block. Also reapplies any attribute values still supplied in the list.
        /// </summary>
        /// <param name="blkRef"></param>
        /// <param name="blockId"></param>
        /// <param name="attributeValues"></param>
        public static void ChangeBlock(Transaction tr, BlockReference blkRef, ObjectId blockId, Dictionary<string, string> attributeValues)
        {
            {
                {
                    // For the same block, the existing attribute references are kept and only
                    // supplied values are overwritten.
                    if (blkRef.BlockTableRecord == blockId)
                    {
                        UpdateAttributeValues(tr, blkRef, attributeValues);
                        return;
                    }

                    // get old attribute settings (so we can apply them if attribute names haven't changed)
                    Dictionary<string, string> attributes = new Dictionary<string, string>();

                    foreach (ObjectId attribId in blkRef.AttributeCollection)
                    {
                        // Erased objects may be opened here, but they are skipped so values
                        // already removed are not carried over.
                        AttributeReference attrib = tr.GetObject(attribId, OpenMode.ForWrite, true) as AttributeReference;
                        if (attrib == null) continue;
                        if (!attrib.IsErased)
                        {
                            attributes[attrib.Tag] = attrib.TextString;
                            // Old references are erased because AddAttributes appends a fresh set
                            // from the new definition.
                            attrib.Erase();
                        }
                    }

                    // add the new attribute values
                    if (attributeValues != null)
                        foreach (var pair in attributeValues)
                            attributes[pair.Key] = pair.Value;

                    // By now, supplied values have overridden old ones with the same tag. Tags the
                    // new definition lacks are dropped when attributes are rebuilt. For example,
                    // old {A=1, B=2} plus supplied {B=5} gives A=1, B=5 if the new block defines A
                    // and B.
                    blkRef.BlockTableRecord = blockId;

                    AddAttributes(tr, blkRef, attributes);
                }
            }
        }

        /// <summary>
        /// Library doesn't seem to have a way to modify existing attribute values, so this function implements it.
        /// </summary>
        /// <param name="blockRefId"></param>
        /// <param name="attributeValues"></param>
        public static void UpdateAttributeValues(ObjectId blockRefId, Dictionary<string, string> attributeValues)
        {
            // Null or empty input returns before any transaction is opened.
            if (attributeValues == null || attributeValues.Count == 0)
                return;

            using (AutoTransaction ta = new AutoTransaction())
            {
                var tr = ta.Transaction;
                // The direct cast throws if the id is not a block reference.
                BlockReference blkRef = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForWrite);
                UpdateAttributeValues(tr, blkRef, attributeValues);
            }
        }

        /// <summary>
        /// Library doesn't seem to have a way to modify existing attribute values, so this function implements it.
        /// </summary>
        /// <param name="tr"></param>
        /// Already-open transaction
        /// <param name="blkRef"></param>
        /// <param name="attributeValues"></param>
        public static void UpdateAttributeValues(Transaction tr, BlockReference blkRef, Dictionary<string, string> attributeValues)
        {
            if (attributeValues == null || attributeValues.Count == 0)
                return;

            {
                foreach (ObjectId att in blkRef.AttributeCollection)
                {
                    AttributeReference attRef = (AttributeReference)tr.GetObject(att, OpenMode.ForRead, true);
                    if (attRef.IsErased)
                        continue;
                    string value;
                    // Tags with no supplied value are left alone, and supplied tags with no
                    // attribute reference are ignored. Nothing is added here.
                    if (attributeValues.TryGetValue(attRef.Tag, out value))
                    {

                        // Opening for write only when the text differs leaves references with
                        // equal text unmodified.
                        if (attRef.TextString != value)
                        {
                            attRef.UpgradeOpen();
                            attRef.TextString = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a dictionary of all the attribute tags and values in the block reference.
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="blkRef"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetAttributeValues(Transaction tr, BlockReference blkRef)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (ObjectId att in blkRef.AttributeCollection)
            {
                AttributeReference attRef = tr.GetObject(att, OpenMode.ForRead, true) as AttributeReference;
                if (attRef == null)
                    continue;
                if (attRef.IsErased)
                    continue;
                // A repeated tag keeps the last value found.
                result[attRef.Tag] = attRef.TextString;
            }
            return result;
        }

        /// <summary>
        /// Returns the name of a block, or of the block a block reference points to
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static string GetBlockName(ObjectId objectId)
        {
            using (AutoTransaction ta = new AutoTransaction())
            {
                var tr = ta.Transaction;

                // Objects that are neither blocks nor block references fall through to an empty
                // string.
                DBObject obj = tr.GetObject(objectId, OpenMode.ForRead);
                BlockTableRecord record = obj as BlockTableRecord;
                if (record != null)
                    return record.Name;
                BlockReference blkRef = obj as BlockReference;
                if (blkRef != null)
                {
                    record = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (record != null)
                        return record.Name;
                }
            }

            return string.Empty;
        }
    }
}

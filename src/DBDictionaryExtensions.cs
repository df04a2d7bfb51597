/*
 * Extension methods for storing typed values in AutoCAD dictionaries, all working inside a
 * Transaction supplied by the caller. ReadOrCreateDictionary and ReadOrCreateXrecord look up a
 * named entry and add a new one when it is absent, upgrading the parent to write only then.
 * GetExtensionDictionary and the Remove methods manage an object's extension dictionary and its
 * entries. Each typed value lives in its own Xrecord under its name. Write methods replace the
 * Xrecord's data with one TypedValue of the matching DXF code, nullable Read methods return the
 * first value of that code or null, and plain Read methods turn null into the type's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;


namespace Dravidor.AutoCAD
{
    public static class DBDictionaryExtensions
    {
        /// <summary>
        /// Returns null when the parent is null. An existing entry is opened for read and cast to
        /// DBDictionary, which throws if the entry is another object type.
        /// </summary>
        public static DBDictionary ReadOrCreateDictionary(this DBDictionary parentDictionary, Transaction tr, string name)
        {
            DBDictionary subDictionary = null;
            if (parentDictionary != null)
            {
                if (parentDictionary.Contains(name))
                    subDictionary = (DBDictionary)tr.GetObject(parentDictionary.GetAt(name), OpenMode.ForRead);
                else
                {
                    subDictionary = new DBDictionary();

                    // The parent is upgraded to write only if it is still open for read, since the
                    // new entry must be written into it.
                    if (parentDictionary.IsWriteEnabled == false)
                        parentDictionary.UpgradeOpen();

                    parentDictionary.SetAt(name, subDictionary);
                    // The new dictionary is registered with the transaction after SetAt, so it is
                    // committed or rolled back along with that transaction.
                    tr.AddNewlyCreatedDBObject(subDictionary, true);
                }
            }
            return subDictionary;
        }

        /// <summary>
        /// Follows the same lookup-or-add pattern as ReadOrCreateDictionary, but for an Xrecord. An
        /// existing Xrecord comes back open for read, so writers must upgrade it before changing
        /// Data.
        /// </summary>
        public static Xrecord ReadOrCreateXrecord(this DBDictionary parentDictionary, Transaction tr, string name)
        {
            Xrecord xrec = null;
            if (parentDictionary != null)
            {
                if (parentDictionary.Contains(name))
                    xrec = (Xrecord)tr.GetObject(parentDictionary.GetAt(name), OpenMode.ForRead);
                else
                {
                    if (parentDictionary.IsWriteEnabled == false)
                        parentDictionary.UpgradeOpen();

                    xrec = new Xrecord();
                    parentDictionary.SetAt(name, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
            }
            return xrec;
        }

        /// <summary>
        /// Returns null for a null host, or when the host has no extension dictionary and
        /// autoCreate is false. Creating a dictionary needs the host open for write, so the host is
        /// upgraded first.
        /// </summary>
        public static DBDictionary GetExtensionDictionary(this DBObject hostObject, Transaction tr, bool autoCreate = false)
        {
            DBDictionary dictionary = null;

            if (hostObject != null)
            {
                ObjectId dictionaryId = hostObject.ExtensionDictionary;

                if (dictionaryId.IsNull)
                {
                    if (autoCreate)
                    {
                        if (hostObject.IsWriteEnabled == false)
                            hostObject.UpgradeOpen();

                        hostObject.CreateExtensionDictionary();
                        dictionaryId = hostObject.ExtensionDictionary;
                    }
                    else
                        return null;
                }

                // The true argument lets an erased extension dictionary still be opened, and the
                // as cast yields null if the id is not a dictionary.
                dictionary = tr.GetObject(dictionaryId, OpenMode.ForRead, true) as DBDictionary;
            }
            return dictionary;
        }
        
        /// <summary>
        /// Returns true only when the name existed. The entry is first detached from the
        /// dictionary, and then its object is opened for write and erased.
        /// </summary>
        public static bool RemoveFromDictionary(this DBDictionary parentDictionary, Transaction tr, string name)
        {
            if (parentDictionary != null)
            {
                if (parentDictionary.Contains(name))
                {
                    ObjectId dbObjectId = parentDictionary.GetAt(name);

                    if (parentDictionary.IsWriteEnabled == false)
                        parentDictionary.UpgradeOpen();

                    parentDictionary.Remove(dbObjectId);

                    DBObject dbObject = tr.GetObject(dbObjectId, OpenMode.ForWrite);
                    dbObject.Erase();

                    return true;
                }
            }
            return false;
        }

        public static bool RemoveFromExtensionDictionary(this DBObject hostObject, Transaction tr, string name)
        {
            // No extension dictionary is created here. A missing dictionary or a null host yields
            // null, which RemoveFromDictionary treats as nothing removed, so it returns false.
            DBDictionary extDictionary = hostObject.GetExtensionDictionary(tr);
            return extDictionary.RemoveFromDictionary(tr, name);
        }




        /// <summary>
        /// A missing value comes back as an empty string, so callers cannot tell a stored empty
        /// string from an absent entry.
        /// </summary>
        public static string ReadStringValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            string value = dictionary.ReadNullableStringValue(tr, name);

            if (value != null)
                return value;
            else
                return string.Empty;
        }

        /// <summary>
        /// Returns null when the name is absent, the entry is not an Xrecord, the Xrecord has no
        /// data, or no Text item is present. With several Text items, only the first is returned.
        /// </summary>
        public static string ReadNullableStringValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            if (dictionary.Contains(name))
            {
                ObjectId entryId = dictionary.GetAt(name);
                Xrecord xrecord = tr.GetObject(entryId, OpenMode.ForRead) as Xrecord;

                if (xrecord != null)
                {
                    ResultBuffer resultBuffer = xrecord.Data;
                    if (resultBuffer != null)
                    {
                        foreach (TypedValue typedValue in resultBuffer)
                        {
                            if (typedValue.TypeCode == (int)DxfCode.Text)
                                return (string)typedValue.Value;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Any earlier data in the Xrecord, of whatever types, is replaced by a buffer holding just
        /// this one Text value.
        /// </summary>
        public static void WriteStringValue(this DBDictionary dictionary, Transaction tr, string name, string value)
        {
            Xrecord xrecord = dictionary.ReadOrCreateXrecord(tr, name);

            ResultBuffer resultBuffer = new ResultBuffer();
            resultBuffer.Add(new TypedValue((int)DxfCode.Text, value));

            if (xrecord.IsWriteEnabled == false)
                xrecord.UpgradeOpen();

            xrecord.Data = resultBuffer;
        }




        /// <summary>
        /// A stored 0.0 and a missing entry both read as 0 here, so use ReadNullableDoubleValue to
        /// tell them apart.
        /// </summary>
        public static double ReadDoubleValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            double? value = dictionary.ReadNullableDoubleValue(tr, name);

            if (value.HasValue)
                return value.Value;
            else
                return 0d;
        }

        /// <summary>
        /// Uses the same search as ReadNullableStringValue, but matches DxfCode.Real items and
        /// unboxes the value as double.
        /// </summary>
        public static double? ReadNullableDoubleValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            if (dictionary.Contains(name))
            {
                ObjectId entryId = dictionary.GetAt(name);
                Xrecord xrecord = tr.GetObject(entryId, OpenMode.ForRead) as Xrecord;

                if (xrecord != null)
                {
                    ResultBuffer resultBuffer = xrecord.Data;
                    if (resultBuffer != null)
                    {
                        foreach (TypedValue typedValue in resultBuffer)
                        {
                            if (typedValue.TypeCode == (int)DxfCode.Real)
                                return (double)typedValue.Value;
                        }
                    }
                }
            }

            return null;
        }

        public static void WriteDoubleValue(this DBDictionary dictionary, Transaction tr, string name, double value)
        {
            Xrecord xrecord = dictionary.ReadOrCreateXrecord(tr, name);

            ResultBuffer resultBuffer = new ResultBuffer();
            resultBuffer.Add(new TypedValue((int)DxfCode.Real, value));

            if (xrecord.IsWriteEnabled == false)
                xrecord.UpgradeOpen();

            xrecord.Data = resultBuffer;
        }




        public static int ReadIntValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            int? value = dictionary.ReadNullableIntValue(tr, name);

            if (value.HasValue)
                return value.Value;
            else
                return 0;
        }

        /// <summary>
        /// Matches DxfCode.Int32 items and unboxes the first one found as int.
        /// </summary>
        public static int? ReadNullableIntValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            if (dictionary.Contains(name))
            {
                ObjectId entryId = dictionary.GetAt(name);
                Xrecord xrecord = tr.GetObject(entryId, OpenMode.ForRead) as Xrecord;

                if (xrecord != null)
                {
                    ResultBuffer resultBuffer = xrecord.Data;
                    if (resultBuffer != null)
                    {
                        foreach (TypedValue typedValue in resultBuffer)
                        {
                            if (typedValue.TypeCode == (int)DxfCode.Int32)
                                return (int)typedValue.Value;
                        }
                    }
                }
            }

            return null;
        }

        public static void WriteIntValue(this DBDictionary dictionary, Transaction tr, string name, int value)
        {
            Xrecord xrecord = dictionary.ReadOrCreateXrecord(tr, name);

            ResultBuffer resultBuffer = new ResultBuffer();
            resultBuffer.Add(new TypedValue((int)DxfCode.Int32, value));

            if (xrecord.IsWriteEnabled == false)
                xrecord.UpgradeOpen();

            xrecord.Data = resultBuffer;
        }




        public static long ReadLongValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            long? value = dictionary.ReadNullableLongValue(tr, name);

            if (value.HasValue)
                return value.Value;
            else
                return 0L;
        }

        /// <summary>
        /// Int64 items are converted with Convert.ToInt64 instead of a direct unboxing cast.
        /// </summary>
        public static long? ReadNullableLongValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            if (dictionary.Contains(name))
            {
                ObjectId entryId = dictionary.GetAt(name);
                Xrecord xrecord = tr.GetObject(entryId, OpenMode.ForRead) as Xrecord;

                if (xrecord != null)
                {
                    ResultBuffer resultBuffer = xrecord.Data;
                    if (resultBuffer != null)
                    {
                        foreach (TypedValue typedValue in resultBuffer)
                        {
                            if (typedValue.TypeCode == (int)DxfCode.Int64)
                                return Convert.ToInt64(typedValue.Value);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Like the other Write methods, creates the Xrecord when it is missing and overwrites its
        /// whole data with a single item, here of DXF code Int64.
        /// </summary>
        public static void WriteLongValue(this DBDictionary dictionary, Transaction tr, string name, long value)
        {
            Xrecord xrecord = dictionary.ReadOrCreateXrecord(tr, name);

            ResultBuffer resultBuffer = new ResultBuffer();
            resultBuffer.Add(new TypedValue((int)DxfCode.Int64, value));

            if (xrecord.IsWriteEnabled == false)
                xrecord.UpgradeOpen();

            xrecord.Data = resultBuffer;
        }




        public static byte ReadByteValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            Byte? value = dictionary.ReadNullableByteValue(tr, name);

            if (value.HasValue)
                return value.Value;
            else
                return 0;
        }

        /// <summary>
        /// Matches Byte items and converts the first one with Convert.ToByte. ReadNullableBoolValue
        /// builds on this method.
        /// </summary>
        public static Byte? ReadNullableByteValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            if (dictionary.Contains(name))
            {
                ObjectId entryId = dictionary.GetAt(name);
                Xrecord xrecord = tr.GetObject(entryId, OpenMode.ForRead) as Xrecord;

                if (xrecord != null)
                {
                    ResultBuffer resultBuffer = xrecord.Data;
                    if (resultBuffer != null)
                    {
                        foreach (TypedValue typedValue in resultBuffer)
                        {
                            if (typedValue.TypeCode == (int)DxfCode.Byte)
                                return Convert.ToByte(typedValue.Value);
                        }
                    }
                }
            }

            return null;
        }

        public static void WriteByteValue(this DBDictionary dictionary, Transaction tr, string name, byte value)
        {
            Xrecord xrecord = dictionary.ReadOrCreateXrecord(tr, name);

            ResultBuffer resultBuffer = new ResultBuffer();
            resultBuffer.Add(new TypedValue((int)DxfCode.Byte, value));

            if (xrecord.IsWriteEnabled == false)
                xrecord.UpgradeOpen();

            xrecord.Data = resultBuffer;
        }




        /// <summary>
        /// Any nonzero stored byte reads as true, so a byte of 2 gives true just as 1 does. Returns
        /// null when no byte is stored.
        /// </summary>
        public static bool? ReadNullableBoolValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            Byte? value = dictionary.ReadNullableByteValue(tr, name);

            if (value.HasValue)
                return Convert.ToBoolean(value.Value);
            else
                return null;
        }

        public static bool ReadBoolValue(this DBDictionary dictionary, Transaction tr, string name)
        {
            bool? value = dictionary.ReadNullableBoolValue(tr, name);

            if (value.HasValue)
                return value.Value;
            else
                return false;
        }

        /// <summary>
        /// Booleans are stored as a Byte item of 1 or 0, so they can also be read back with
        /// ReadByteValue.
        /// </summary>
        public static void WriteBoolValue(this DBDictionary dictionary, Transaction tr, string name, bool value)
        {
            byte byteValue = value ? (byte)1 : (byte)0;
            dictionary.WriteByteValue(tr, name, byteValue);
        }
    }
}

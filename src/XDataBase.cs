/*
 * Base for types that write extended data (XData) onto database objects, plus static helpers that
 * edit XData held as TypedValue lists. XData is grouped under application names (code 1001);
 * within an application, a packet is a 1002 "{" followed by a 1000 string holding its name and
 * runs to the matching 1002 "}". FindPacket finds a packet's index range, and UpdatePacket uses it
 * to cut the old packet out and insert a replacement after its application name. IsRegistered
 * checks or adds the application in the RegApp table, which AutoCAD requires before XData can be
 * stored under that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public abstract class XDataBase :IXData 
    {
        // tag characters
        public const string OPEN_BRACE = "{";
        /// <summary>
        /// Both values are compared with 1002 control strings; FindPacket counts them to find the
        /// close that matches a packet's opening brace.
        /// </summary>
        public const string CLOSE_BRACE = "}";

        protected ObjectId m_objectId;

        /// <summary>
        /// Derived classes write their XData onto obj; the overloads below feed it each object of a
        /// collection, or an object opened for write by id.
        /// </summary>
        public abstract void SetXData(DBObject obj);

        public ObjectId ObjectId
        {
            get { return m_objectId; }
            set { m_objectId = value; } 
        }

        public void SetXData(DBObjectCollection objects)
        {
            foreach (DBObject obj in objects) SetXData(obj);
        }

        /// <summary>
        /// Opens the object for write in a transaction on the object's own database, so the
        /// abstract overload receives a writable object.
        /// </summary>
        public void SetXData(ObjectId objectId)
        {
            using (AutoTransaction transaction = new AutoTransaction(objectId.Database))
            {
                DBObject obj = transaction.Transaction.GetObject(objectId, OpenMode.ForWrite);
                SetXData(obj);
            }
        }

        /// <summary>
        /// Returns true when appName is already in the RegAppTable or has just been added; returns
        /// false only when it is absent and bRegister is false. Works on the database
        /// AutoTransaction selects when given none.
        /// </summary>
        public static bool IsRegistered(string appName, bool bRegister = true)
        {
            using (AutoTransaction transaction = new AutoTransaction())
            {
                Transaction tr = transaction.Transaction;
                RegAppTable regAppTable = (RegAppTable)tr.GetObject(transaction.Database.RegAppTableId, OpenMode.ForRead, false);
                if (regAppTable.Has(appName)) return true;
                if (bRegister)
                {
                    RegAppTableRecord regAppTableRcd = new RegAppTableRecord();
                    regAppTableRcd.Name = appName;
                    // The table is opened for read first and upgraded only when a record has to be
                    // added.
                    regAppTable.UpgradeOpen();
                    regAppTable.Add(regAppTableRcd);
                    tr.AddNewlyCreatedDBObject(regAppTableRcd, true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a new buffer in which the packet named packetName under appName is replaced by
        /// packet, or removed when packet is null; the list taken from xdata is only read. packet
        /// is inserted as given, so it must carry its own 1002 "{", 1000 name and 1002 "}" for
        /// FindPacket to find it later.
        /// </summary>
        public static ResultBuffer UpdatePacket(ResultBuffer xdata, string appName, string packetName, List<TypedValue> packet)
        {
            bool appFound = false;
            List<TypedValue> values = new List<TypedValue>();
            if (xdata != null) {
                List<TypedValue> xd = xdata.ToList();
                // When no packet matches, start and end are both -1, so the range test below keeps
                // every value.
                FindPacket(xd, appName, packetName, out int start, out int end);
                for (int i = 0, count = xd.Count; i < count; i++)
                {
                    var v = xd[i];
                    if (i < start || i > end)
                    {
                        values.Add(v);
                        // Example: [1001 A, 1002 {, 1000 P, 1040 x, 1002 }, 1001 B] with
                        // packetName P gives start 1 and end 4; A is kept and the new packet goes
                        // right after it, followed by B.
                        if (v.TypeCode == 1001 && v.Value.ToString() == appName)
                        {
                            appFound = true;
                            if (packet != null)
                                foreach (TypedValue o in packet) values.Add(o);
                        }
                    }
                }
            }
            // An application not yet present is appended with its name and the packet; with a null
            // packet nothing is added.
            if (!appFound)
            {
                if (packet != null) {
                    values.Add(new TypedValue(1001, appName));
                    foreach (TypedValue o in packet) values.Add(o);
                }
            }

            // Moves each application name directly followed by another name, one with no values
            // left, to the end; count shrinks with each move so moved names are not rescanned and
            // the loop ends. For example [1001 A, 1001 B, 1000 b] becomes [1001 B, 1000 b, 1001
            // A]. The last value is never tested, which keeps values[i + 1] in range.
            for (int i = 0, count = values.Count - 1; i < count; )
            {
                var v = values[i];
                if (v.TypeCode == 1001 && values[i + 1].TypeCode == 1001)
                {
                    values.RemoveAt(i);
                    values.Add(v);
                    count--;
                    continue;
                }
                i++;
            }

            ResultBuffer myResBuf = new ResultBuffer();
            foreach (TypedValue o in values) myResBuf.Add(o);
            return myResBuf;
        }

        /// <summary>
        /// Scans in order, taking the current application from the latest 1001 value. Returns true
        /// with startIndex at the 1002 "{" and endIndex at its matching "}" for the first packet
        /// under appName whose next value is a 1000 string equal to packetName; otherwise both are
        /// -1.
        /// </summary>
        public static bool FindPacket(List<TypedValue> values, string appName, string packetName, out int startIndex, out int endIndex)
        {
            if (values != null)
            {
                string app = "";
                for (int i = 0, count = values.Count; i < count; i++)
                {
                    TypedValue value = values[i];
                    switch (value.TypeCode)
                    {
                        case 1001:
                            app = value.Value.ToString();
                            break;
                        case 1002:
                            if (app != appName) break;
                            if (value.Value.ToString() != OPEN_BRACE) break;
                            // The i++ moves to the value after the brace, which must hold the
                            // packet's name.
                            startIndex = i++;
                            value = values[i];
                            if (value.TypeCode == 1000 && value.Value.ToString() == packetName)
                            {
                                // Depth starts at 1 for the opening brace; nested braces raise it,
                                // and the close that brings it to 0 ends the packet.
                                int nest = 1;
                                for (; i < count; i++)
                                {
                                    value = values[i];
                                    if (value.TypeCode == 1002)
                                    {
                                        string str = value.Value.ToString();
                                        if (str == OPEN_BRACE) nest++;
                                        else if (str == CLOSE_BRACE)
                                        {
                                            if (--nest == 0)
                                            {
                                                endIndex = i;
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                            // When the name does not match, scanning resumes after it, so a packet
                            // nested inside another packet of the same application can still
                            // match.
                            break;
                    }
                }
            }
            startIndex = endIndex = -1;
            return false;
        }

        /// <summary>
        /// Skips everything before the first digit and parses the rest: "H42" gives 42, while "A1B"
        /// gives 0 because "1B" does not parse. Null, empty or digit-free input, and values above
        /// uint.MaxValue, also give 0.
        /// </summary>
        public static uint ToUint(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            int i = 0;
            uint uid;
            for (int count = id.Length; i < count; i++)
            {
                if (Char.IsDigit(id[i])) break;
            }
            if (!uint.TryParse(id.Substring(i), out uid)) uid = 0;
            return uid;
        }
    }
}

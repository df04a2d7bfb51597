/*
 * Declares an ObjectId property and a method that applies data to a DBObject.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
    public interface IXData
    {
        ObjectId ObjectId { get; }
        void SetXData(DBObject obj);
    }
}

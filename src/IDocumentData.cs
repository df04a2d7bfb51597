/*
 * Declares one method through which implementers receive an AutoCAD Document.
 */
using Autodesk.AutoCAD.ApplicationServices;

namespace Dravidor.AutoCAD
{
    public interface IDocumentData
    {
        void SetDocument(Document document);
    }
}

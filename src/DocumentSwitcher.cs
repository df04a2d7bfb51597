#region -=<Using>=-

using System;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcApDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using AcWnd = Autodesk.AutoCAD.Windows;
using Dravidor.Business;
using Dravidor.Windows;

#endregion

namespace Dravidor.AutoCAD
{
    /// <summary>Switch to a different AutoCAD drawing</summary>
    public class DocumentSwitcher : IAcadDocumentSwitcher, System.IDisposable
    {
        #region -=<Enums>=-

        /// <summary>
        /// None leaves whatever layout is active. ModelSpaceInPaperSpace only acts when the active
        /// layout is not the model layout. ModelSpace selects the model tab. Specific selects a
        /// named tab and then switches to paper space.
        /// </summary>
        public enum LayoutTab
        { None, ModelSpace, ModelSpaceInPaperSpace, Specific }

        #endregion

        #region -=<Properties>=-

        /// <summary>AutoCAD document to switch to</summary>
        public Autodesk.AutoCAD.ApplicationServices.Document CurrentDocument => m_currentDocument;

        /// <summary>Name of current layout</summary>
        public string LayoutName => m_layoutName;

        /// <summary>Whether switching to an existing document</summary>
        public bool WasAlreadyOpen => m_wasAlreadyOpen;

        /// <summary>Whether to stay in the new document</summary>
        public bool StayInNewDocument { get; set; }

        #endregion

        #region -=<Data>=-

        /// <summary>
        /// These fields are captured before switching, so that Dispose can return to the same
        /// document, tab and space.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.DocumentCollection m_documentManager = null;
        private Autodesk.AutoCAD.ApplicationServices.Document m_currentDocument = null;
        private DocumentLocker m_documentLocker = null;

        private string m_layoutName = null;
        private bool m_isPaperSpace = false;
        private bool m_wasAlreadyOpen = false;

        /// <summary>
        /// This guards Dispose, so a second call does not restore or unlock twice.
        /// </summary>
        protected bool m_isDisposed = false;

        #endregion

        #region -=<Constructors>=-

        /// <summary>Locks the current document and switches document focus to a specific AutoCAD file</summary>
        public DocumentSwitcher(string fileName, bool forReadOnly, bool lockDocument)
        {
            // The default selection is ModelSpaceInPaperSpace.
            SwitchTo(fileName, forReadOnly, lockDocument, LayoutTab.ModelSpaceInPaperSpace, null);
        }

        /// <summary>Locks the current document and switches document focus to a specific AutoCAD file</summary>
        public DocumentSwitcher(
            string fileName, bool forReadOnly, bool lockDocument,
            LayoutTab toSelect, string layoutNameToSelect
            )
        {
            SwitchTo(fileName, forReadOnly, lockDocument, toSelect, layoutNameToSelect);
        }

        #endregion

        #region -=<Statics>=-

        /// <summary>Show a generated exception</summary>
        private static void ShowException(System.Exception ex)
        {
            // Errors are written to the command line when a document is active, and otherwise
            // shown in a message box.
            var document = AcApp.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                document.Editor.WriteMessage(System.Environment.NewLine);
                document.Editor.WriteMessage(ex.ToString());
                document.Editor.WriteMessage(System.Environment.NewLine);
            }
            else FormMessage.ShowError(ex);
        }

        /// <summary>
        /// Answer whether paper space is current
        /// </summary>
        /// <remarks>As opposed to model space</remarks>
        public static bool IsPaperSpace()
        {
            // TILEMODE 0 means a layout tab is current. CVPORT 1 means the paper space viewport
            // itself. So a layout tab with a floating viewport active counts as model space.
            var tileMode = System.Convert.ToInt16(AcApp.GetSystemVariable("TILEMODE"));
            var cVPort = System.Convert.ToInt16(AcApp.GetSystemVariable("CVPORT"));
            return tileMode == 0 && cVPort == 1;
        }

        #endregion

        #region -=<Core Methods>=-

        /// <summary>
        /// Order matters here. The previous state must be read before the switch changes the active
        /// document, and the lock is taken last so that it applies to the new document.
        /// </summary>
        private void SwitchTo(string fileName, bool forReadOnly, bool lockDocument, LayoutTab toSelect, string layoutNameToSelect)
        {
            // Retain the current document for return when disposed
            m_documentManager = AcApp.DocumentManager;
            m_currentDocument = m_documentManager.MdiActiveDocument;
            m_isPaperSpace = IsPaperSpace();
            // This reads the layout of the document active at this point, not the one being
            // switched to.
            m_layoutName = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;

            // Switch to the new document, and the requested layout tab
            string currentLayoutName; // ignored
            // The returned layout name is not kept. m_layoutName must stay the previous document's
            // tab for the restore in Dispose.
            SwitchToFileOrTab(fileName, forReadOnly, toSelect, layoutNameToSelect, out currentLayoutName, out m_wasAlreadyOpen);

            // Lock document only when all else done
            if (lockDocument) LockDocument();
        }

        /// <summary>Switch to a file / tab, without retaining the current document</summary>
        public static void SwitchToFileOrTab(string fileName, bool forReadOnly, LayoutTab toSelect, string layoutNameToSelect)
        {
            string currentLayoutName; // ignored
            bool isDocumentAlreadyOpen; // ignored
            SwitchToFileOrTab(fileName, forReadOnly, toSelect, layoutNameToSelect,
                out currentLayoutName, out isDocumentAlreadyOpen);
        }

        /// <summary>Find an open AutoCAD document, based upon its full path and file name</summary>
        public static AcApDoc FindExistingDocument(string fileName)
        {
            // Find an existing document, which refers to the file
            var documentManager = AcApp.DocumentManager;
            // The first open document referring to the same file wins. The result is null when
            // none matches.
            foreach (AcApDoc document in documentManager)
            {
                var documentName = document.Name;
                if (PathHelper.IsSameFile(documentName, fileName)) return document;
            }
            return null;
        }

        /// <summary>
        /// Switch to a file / tab, without retaining the current document
        /// </summary>
        /// <remarks>The given filename remains open and active after switching layout</remarks>
        public static void SwitchToFileOrTab(
            string fileName, bool forReadOnly, LayoutTab toSelect, string layoutNameToSelect,
            out string currentLayoutName, out bool isDocumentAlreadyOpen
        )
        {
            var documentManager = AcApp.DocumentManager;
            var currentDocument = documentManager.MdiActiveDocument;

            // Open a document, which can either be the active one, or a different one to switch to
            var document = FindExistingDocument(fileName);
            // The document is only reassigned as active when it is not already the active one.
            if (document != null)
            {
                // Switch to an existing document
                if (document != currentDocument) documentManager.MdiActiveDocument = document;
                isDocumentAlreadyOpen = true;
            }
            else
            {
                // Open the requested drawing
                isDocumentAlreadyOpen = false;
                // The file is opened only when no open document refers to it.
                document = documentManager.Open(fileName, forReadOnly);
            }

            // Switch tab, if necessary
            currentLayoutName = SelectLayoutTab(toSelect, layoutNameToSelect, document);
        }

        /// <summary>
        /// Select a tab, in a new or an already active
        /// layout, in readiness for read/writing entities
        /// </summary>
        public static string SelectLayoutTab(
            LayoutTab toSelect, string layoutName,
            Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            // Select tab
            switch (toSelect)
            {
                case LayoutTab.None:
                    // The new, or an existing document, may have a different layout active,
                    // so make no change in such cases

                    // Note that this is likely to fail to access the database, 
                    // via any active transaction, in cases where the found layout is hidden
                    // So the default, when not specified, is to do nothing
                    // See http://adndevblog.typepad.com/autocad/2012/08/subentity-picking-is-unreliable-for-a-layout-after-it-was-hiddendeleted-and-recreated-using-net-api.html
                    break;

                case LayoutTab.ModelSpaceInPaperSpace:
                    // get model space title, and ensure it's chosen
                    var modelSpace = FindModelSpaceLayoutName(document.Database);
                    // This overwrites the layoutName argument with the currently active layout.
                    // This case therefore returns the tab that was active before any switch.
                    layoutName = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;
                    // This is an ordinal, case-sensitive comparison with the model layout name. A
                    // null model name never matches, so the switch is always attempted.
                    if (layoutName != modelSpace)
                    {
                        using ( var l = new DocumentLocker() )
                        {
                            try { document.Editor.SwitchToModelSpace(); }
                            catch (System.Exception ex)
                            {
                                // If the editor switch fails, the model tab is selected instead,
                                // and its name is returned rather than the previous tab.
                                ex.Dump();
                                return SelectModelSpace(document);
                            }
                        }
                    }
                    break;

                // This returns the model layout name, which may be null if it could not be read.
                case LayoutTab.ModelSpace:
                    return SelectModelSpace(document);

                // The named tab is selected with a regeneration, then the editor is moved to paper
                // space. The given name is returned unchanged.
                case LayoutTab.Specific:
                    // Switch to specific paper space layout tab
                    SelectLayoutTab(layoutName);
                    using ( var lock1 = new DocumentLocker() )
                    { document.Editor.SwitchToPaperSpace(); }
                    break;
            }

            return layoutName;
        }

        /// <summary>
        /// Select a layout tab in the UI, including button, file, and rendering,
        /// followed by a regeneration.
        /// </summary>
        /// <param name="layoutName">The layout name to select</param>
        public static void SelectLayoutTab(string layoutName)
        { SelectLayoutTab(layoutName, true); }

        /// <summary>
        /// Select a layout tab in the UI, including button, file, and rendering.
        /// If regeneration is true, a layout regeneration may follow, otherwise not.
        /// </summary>
        /// <param name="layoutName">The layout name to select</param>
        public static bool SelectLayoutTab(string layoutName, bool regen)
        {
            // The result is true when there is nothing to do (null or empty name, or that tab
            // already current, compared ignoring case). It is false only after an error has been
            // shown.
            try
            {
                // Validate request
                if (string.IsNullOrEmpty(layoutName)) return true;

                // Ensure not already in that layout
                var layoutManager = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                var currentLayout = layoutManager.CurrentLayout;
                // This early return skips the lock and the regeneration when the tab is already
                // current.
                if (currentLayout.Equals(layoutName, System.StringComparison.CurrentCultureIgnoreCase))
                    return true;

                // May fail is a setup wizard appears - in "AutoCAD 2007 and 2008", at least
                using ( var l = new DocumentLocker() )
                { layoutManager.CurrentLayout = layoutName; }

                // Best to force this
                // Otherwise the new layout becomes active
                // But occasionally, the layout tabs is off, and if it's on, there's a slight flicker
                if (regen)
                    AcApp.DocumentManager.MdiActiveDocument.Editor.Regen();

                return true;
            }
            catch (System.Exception ex)
            { ShowException(ex); }
            return false;
        }

        /// <summary>Select the model space tab</summary>
        public static string SelectModelSpace(AcApDoc document)
        {
            // If the model layout name cannot be found, no tab changes and null is returned.
            var modelSpaceLayoutName = FindModelSpaceLayoutName(document.Database);
            SelectLayoutTab(modelSpaceLayoutName);
            return modelSpaceLayoutName;
        }

        /// <summary>Find the layout in a drawing that maps to model space</summary>
        /// <returns>The layout name</returns>
        public static string FindModelSpaceLayoutName(Autodesk.AutoCAD.DatabaseServices.Database database)
        {
            try
            {
                // The name is taken from the model space block's own layout, so it does not depend
                // on what the tab is called. On error, the exception is shown and null is
                // returned.
                using ( var tr = new AutoTransaction(database) )
                {
                    var transaction = tr.Transaction;
                    var table = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(tr.Database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var record = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(table[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var layout = (Autodesk.AutoCAD.DatabaseServices.Layout)transaction.GetObject(record.LayoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    return layout.LayoutName;
                }
            }
            catch (System.Exception ex) { ShowException(ex); }
            return null;
        }

        /// <summary>Get a layout in the selected drawing</summary>
        public static Autodesk.AutoCAD.DatabaseServices.ObjectId GetLayoutId(
            string layoutName, Autodesk.AutoCAD.DatabaseServices.Database database = null)
        {
            // The layout is looked up by dictionary key. ObjectId.Null is returned when no layout
            // has that name.
            using ( var tr = new AutoTransaction(database) )
            {
                var transaction = tr.Transaction;
                var db = tr.Database;
                var layoutDictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)
                    transaction.GetObject(db.LayoutDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (layoutDictionary.Contains(layoutName)) return layoutDictionary.GetAt(layoutName);
            }
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        }

        /// <summary>
        /// Get the name of a layout, given its ObjectId
        /// </summary>
        public static string GetLayoutName(Autodesk.AutoCAD.DatabaseServices.ObjectId layoutId)
        {
            // The result is null when the id does not refer to a layout.
            using ( var tr = new AutoTransaction(layoutId.Database) )
            {
                var layout = tr.Transaction.GetObject(layoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Layout;
                if (layout != null) return layout.LayoutName;
            }
            return null;
        }

        #endregion

        #region -=<Document Management>=-

        /// <summary>Lock the current document</summary>
        private void LockDocument()
        {
            // The lock is held until Dispose releases it.
            m_documentLocker = new DocumentLocker();
        }

        /// <summary>
        /// Tidy up when disposed
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The lock is released first. Every editor switch below takes its own lock.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Only do this once
            if (m_isDisposed) return;
            m_isDisposed = true;

            // Unlock the document if locked
            if (m_documentLocker != null)
            {
                m_documentLocker.Dispose();
                m_documentLocker = null;
            }

            // Return to retained document, if applicable
            if (m_currentDocument != null)
            {
                if (!StayInNewDocument)
                {
                    // If the retained document was closed meanwhile, it is not found among those
                    // open, and nothing is restored.
                    var docSame = m_documentManager.MdiActiveDocument == m_currentDocument;
                    if (!docSame)
                    {
                        // Look for the retained document among those open
                        foreach (AcApDoc doc in m_documentManager)
                        {
                            if (doc == m_currentDocument)
                            {
                                m_documentManager.MdiActiveDocument = m_currentDocument;
                                docSame = true;
                                break;
                            }
                        }
                    }
                    // Tab and space are restored only once the retained document is active again.
                    if (docSame)
                    {
                        // Restore layout tab
                        if (!string.IsNullOrEmpty(m_layoutName))
                        {
                            // No regeneration is done when restoring. The space is restored only
                            // if the tab selection succeeded.
                            if (SelectLayoutTab(m_layoutName, false))
                            {
                                // Restore model / paper space
                                var isPaperSpace = IsPaperSpace();
                                // This switches space only when the current space differs from
                                // what was captured at construction.
                                if (isPaperSpace != m_isPaperSpace)
                                {
                                    using ( var l = new DocumentLocker() )
                                    {
                                        if (m_isPaperSpace) m_currentDocument.Editor.SwitchToPaperSpace();
                                        else m_currentDocument.Editor.SwitchToModelSpace();
                                    }
                                }
                            }
                        }
                    }
                }
                // These fields are cleared even when StayInNewDocument left the new document
                // active.
                m_currentDocument = null;
                m_layoutName = null;
            }

            // Restore cmd prompt
            ArxAPI.acedPostCommandPrompt();
        }

        #endregion
    }
}

/*
 * Ties a document lock to the lifetime of a disposable object, normally used in a using block. A
 * static dictionary holds at most one DocumentLock per document across all instances. Only the
 * instance that took the lock releases it. For example, an outer locker locks document A, an inner
 * locker finds A already in the dictionary and leaves m_unlock false, so disposing the inner one
 * leaves A locked until the outer one is disposed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Dravidor.AutoCAD
{
    //**********************************************************************
    public class DocumentLocker : IDisposable
    {
        /// <summary>
        /// This is shared by all instances, created on the first lock and set back to null once the
        /// last lock is released.
        /// </summary>
        static Dictionary<Document, DocumentLock> s_lockDictionary;

        Document m_document = null;
        /// <summary>
        /// This is true only for the instance that created the lock, and Dispose releases the lock
        /// only when it is true.
        /// </summary>
        bool m_unlock = false;
        protected bool m_isDisposed = false;

        //**********************************************************************
        public DocumentLocker()
        {
            LockDocument(Core.Application.DocumentManager.MdiActiveDocument);
        }

        //**********************************************************************
        public DocumentLocker(Database database)
        {
            if (database == null)
                LockDocument(Core.Application.DocumentManager.MdiActiveDocument);
            else
            {
                // If no open document uses this database, no lock is taken and Dispose does
                // nothing.
                foreach (Document document in Core.Application.DocumentManager)
                {
                    if (document.Database == database)
                    {
                        LockDocument(document);
                        break;
                    }
                }
            }
        }

        //**********************************************************************
        public DocumentLocker(Document document)
        {
            LockDocument(document);
        }

        //**********************************************************************
        private void LockDocument(Document document)
        {
            // With a null document, for example when no drawing is active, the locker does
            // nothing.
            if (document != null)
            {
                m_document = document;

                if (s_lockDictionary == null) s_lockDictionary = new Dictionary<Document, DocumentLock>();

                DocumentLock documentLock;

                if (!s_lockDictionary.TryGetValue(document, out documentLock))
                {
                    // The lock is taken in ProtectedAutoWrite mode without prompting on failure.
                    documentLock = document.LockDocument(DocumentLockMode.ProtectedAutoWrite, null, null, false);
                    s_lockDictionary[document] = documentLock;

                    m_unlock = true;
                }
            }
        }

        //**********************************************************************
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        //**********************************************************************
        private void Dispose(bool disposing)
        {
            // A second Dispose call stops here, so the lock is never released twice.
            if (m_isDisposed) return;

            m_isDisposed = true;

            if (m_unlock)
            {
                if (s_lockDictionary != null)
                {
                    DocumentLock documentLock;

                    if (s_lockDictionary.TryGetValue(m_document, out documentLock))
                    {
                        s_lockDictionary.Remove(m_document);
                        documentLock.Dispose();

                        // Dropping the empty dictionary returns the class to its starting state.
                        if (s_lockDictionary.Count == 0) s_lockDictionary = null;
                    }
                }

                m_document = null;
            }
        }
    }
}

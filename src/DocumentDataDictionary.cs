/*
 * Keeps one T value for each open AutoCAD document, created on demand and disposed when that
 * document closes. The constructor subscribes to three document manager events. Creation and
 * activation both call GetData, so entries appear early, and the to-be-destroyed event removes and
 * disposes the entry. Current and both GetData overloads read the dictionary, and only the
 * Document overload adds to it. Finish unsubscribes, disposes every value and empties the
 * dictionary; the finalizer also calls it. Exceptions in the handlers and in Finish are passed to
 * Dump and are not rethrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Dravidor.AutoCAD
{
    //************************************************************************************
    public class DocumentDataDictionary<T> : Dictionary<Document, T> where T: IDocumentData, new()
    {
        /// <summary>
        /// Kept so Finish can unsubscribe from the same collection it subscribed to.
        /// </summary>
        DocumentCollection m_documentManager = null;

        //*****************************************************************************
        public DocumentDataDictionary()
        {
            Init();
        }

        //*****************************************************************************
        ~DocumentDataDictionary()
        {
            Finish();

            m_documentManager = null;
        }

        //*****************************************************************************
        protected void Init()
        {
            m_documentManager = Core.Application.DocumentManager;
            m_documentManager.DocumentCreated += OnDocumentCreated;
            m_documentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            m_documentManager.DocumentActivated += OnDocumentActivated;
        }

        //*****************************************************************************
        public void Finish()
        {
            // This returns early only when Init never stored the manager; Finish itself leaves the
            // field set.
            if (m_documentManager == null) return;

            try
            {
                if (m_documentManager != null)
                {
                    m_documentManager.DocumentCreated -= OnDocumentCreated;
                    m_documentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
                    m_documentManager.DocumentActivated -= OnDocumentActivated;
                }

                // Only values that implement IDisposable are disposed; the others are simply
                // dropped by Clear.
                foreach (var pair in this)
                {
                    var value = pair.Value;
                    IDisposable disposable = value as IDisposable;

                    if (disposable != null) disposable.Dispose();
                }
                

                // Clearing after disposal means a later GetData builds a fresh value instead of
                // handing back a disposed one.
                Clear();
            }
            catch (System.Exception ex)
            {
                ex.Dump();
            }
        }

        //*****************************************************************************
        protected virtual void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                // The entry is created as soon as the document opens, so later lookups by file
                // name can find it.
                GetData(e.Document);
            }
            catch (System.Exception ex)
            {
                ex.Dump();
            }
        }

        //*****************************************************************************
        protected virtual void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                T data;
                if (TryGetValue(e.Document, out data))
                {
                    // The entry is removed before Dispose runs, so it is gone even if Dispose
                    // throws.
                    Remove(e.Document);
                    IDisposable disposable = data as IDisposable;

                    if (disposable != null) disposable.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                ex.Dump();
            }
        }

        //*****************************************************************************
        protected virtual void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                // A document that was open before this dictionary existed gets its entry the first
                // time it is activated.
                GetData(e.Document);
            }
            catch (System.Exception ex)
            {
                ex.Dump();
            }
        }
        
        //*****************************************************************************
        public T Current
        {
            // When no drawing is active, GetData receives null and Current returns default(T).
            get { return GetData(Core.Application.DocumentManager.MdiActiveDocument); }
        }

        //*****************************************************************************
        public T GetData(Document document)
        {
            // No entry is created for null, so for a reference type T the caller gets null back.
            if (document == null) return default(T);
            
            T data;

            if (TryGetValue(document, out data)) return data;

            // The new() constraint allows this construction, and SetDocument binds the value to
            // its document before it is stored, so every stored value is already bound.
            data = new T();
            data.SetDocument(document);
            Add(document, data);

            return data;
        }

        //*****************************************************************************
        public T GetData(string filename)
        {
            foreach (var pair in this)
            {
                Document document = pair.Key;
                // The search covers only documents that already have an entry, compares
                // Document.Name ignoring case under the current culture, and returns the first
                // match.
                if (document.Name.Equals(filename, StringComparison.CurrentCultureIgnoreCase)) return pair.Value;
            }

            return default(T);
        }
    }
}

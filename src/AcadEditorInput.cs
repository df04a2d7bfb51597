/*
 * Starts an AutoCAD editor user interaction for a Windows Forms control when constructed and ends
 * it when disposed, so editor input can be wrapped in a using block.
 */
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Dravidor.AutoCAD
{
    public class AcadEditorInput : IDisposable
    {
        EditorUserInteraction m_interaction = null;
        protected bool m_isDisposed = false;

        public AcadEditorInput(Control control)
        {
            // Reads the active document's editor, so a document must be open; a null control
            // starts nothing, and disposal then only sets the flag.
            if (control != null)
                m_interaction = Application.DocumentManager.MdiActiveDocument.Editor.StartUserInteraction(control);
            else
                m_interaction = null;
        }

        #region IDisposable Members

        /// <summary>
        /// Implements the Dispose pattern
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ends the user interaction, if one was started.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (m_isDisposed) return;

            // The flag is set first so that repeated Dispose calls end the interaction only once.
            m_isDisposed = true;

            if (m_interaction != null)
            {
                m_interaction.End();
                m_interaction = null;
            }
        }


        #endregion
    }
}

using System;
using System.Windows.Forms;

namespace Dravidor.AutoCAD
{
    public static class MessageTools
    {
        /// <summary>
        /// Writes the message and the exception to the command line when a drawing is active, and
        /// otherwise shows them in a message box.
        /// </summary>
        public static void ShowException(Exception ex, string message = null)
        {
            var text = message == null ? ex.ToString() : message + Environment.NewLine + ex;
            var document = Core.Application.DocumentManager.MdiActiveDocument;
            if (document != null)
                document.Editor.WriteMessage(Environment.NewLine + text + Environment.NewLine);
            else
                MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
}

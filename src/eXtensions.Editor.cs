/*
 * Command-line write helpers for the AutoCAD Editor. The formatted variants run String.Format and
 * show any failure, such as a malformed format string, in a message box instead of throwing.
 * WriteLine appends the newline and WriteNewLine prepends it. The bare WriteLine swallows errors
 * silently, and the count overload repeats it.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace Dravidor.AutoCAD
{
    public static class EditorExtensions
    {
        public static void WriteLine(this Editor editor, string message, params object[] args)
        {
            try
            {
                // For example, ("{0} items", 3) writes "3 items" followed by a newline.
                var text = String.Format(message, args) + Environment.NewLine;
                editor.WriteMessage(text);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        public static void WriteLine(this Editor editor)
        {
            try
            {
                editor.WriteMessage(Environment.NewLine);
            }
            catch { }
        }

        public static void WriteLine(this Editor editor, int number)
        {
            // A count of zero or less writes nothing.
            for (var i = 0; i < number; i++)
                editor.WriteLine();
        }

        public static void WriteNewLine(this Editor editor, string message, params object[] args)
        {
            try
            {
                // The newline comes first, so the text starts on a fresh line after whatever is
                // already shown.
                var text = Environment.NewLine + String.Format(message, args);
                editor.WriteMessage(text);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

    }
}

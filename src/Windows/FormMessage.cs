/*
 * Shows an exception's full text, stack trace included, in an error message box.
 */
using System;
using System.Windows.Forms;

namespace Dravidor.Windows
{
    public static class FormMessage
    {
        public static void ShowError(Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

/*
 * Defines two AutoCAD commands run by double-clicking blocks and attributed blocks, and adds
 * matching double-click items to a CuiDoubleClickItems list. Each command first raises the static
 * DoubleClick event with a fresh BlockDoubleClickEditEventArgs. Any subscriber can set Handled to
 * stop the default action. Otherwise the command queues a built-in AutoCAD command on the active
 * document through SendStringToExecute.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;


namespace Dravidor.AutoCAD
{
    //**************************************************************
    public class EntityDoubleClickEdit
    {
        //**************************************************************
        public const string DRAVIDOR = "Dravidor";
        //**************************************************************

        //**************************************************************
        public const string SOLVITIX_BEDIT = "SOLVITIX_BEDIT";
        //**************************************************************
        public static event EventHandler<BlockDoubleClickEditEventArgs> DoubleClick;

        //**************************************************************
        private static void OnDoubleClick(Document document, BlockDoubleClickEditEventArgs args)
        {
            // Every subscriber receives the same args object with the document as sender, so the
            // last handler to set Handled decides the outcome.
            if (DoubleClick != null) DoubleClick(document, args);
        }

        //**************************************************************
        public static string DoubleClickEditDescription
        {
            // Both double-click items use this same description from StringsSza.
            get { return StringsSza.DoubleClickEditDescription; }
        }

        
        //**************************************************************
        [CommandMethod(DRAVIDOR, SOLVITIX_BEDIT, CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.Session)]
        public static void BEdit()
        {
            // The Session flag runs the command in application context, which is why the built-in
            // command is queued on the document instead of being called directly.
            Document document = Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            
            BlockDoubleClickEditEventArgs args = new BlockDoubleClickEditEventArgs(document);
            
            OnDoubleClick(document, args);
            if (args.Handled) return;

            // The system variable is read as text and parsed, so if parsing fails blockEdit stays
            // 0 and the Block Editor opens.
            string blockEditLock = Core.Application.GetSystemVariable("BlockEditLock").ToString();
            int blockEdit = 0;
            int.TryParse(blockEditLock, out blockEdit);

            // A value of 0 opens BEDIT, and any other value, such as 1, opens the Properties
            // palette instead; the "_." prefix asks for the built-in English command name, and the
            // trailing space acts as Enter.
            if (blockEdit == 0)
                document.SendStringToExecute("_.BEDIT ", true, false, false);
            else
                document.SendStringToExecute("_.PROPERTIES ", true, false, false);
        }

        //**************************************************************
        public const string SOLVITIX_EATTEDIT = "SOLVITIX_EATTEDIT";

        //**************************************************************
        [CommandMethod(DRAVIDOR, SOLVITIX_EATTEDIT, CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.Session)]
        public static void EAttEdit()
        {
            Document document = Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            BlockDoubleClickEditEventArgs args = new BlockDoubleClickEditEventArgs(document);
            
            OnDoubleClick(document, args);
            if (args.Handled) return;

            // Attributed blocks have no BlockEditLock check and always go to the attribute editor
            // unless a handler sets Handled.
            document.SendStringToExecute("_.EATTEDIT ", true, false, false);
        }

        //**************************************************************
        public const string CTRLC_CTRLC = "^C^C";

        //**************************************************************
        public static void AddCuiDoubleClickItems(CuiDoubleClickItems doubleClickItems)
        {
            // "^C^C" cancels any running command before the macro starts. This gives macros such
            // as "^C^CSOLVITIX_BEDIT".
            doubleClickItems.Add(new CuiDoubleClickItem("Block", "BlockRef", SOLVITIX_BEDIT, DoubleClickEditDescription, CTRLC_CTRLC + SOLVITIX_BEDIT));
            // This links the ATTBLOCKREF DXF type to the attribute-edit command, using the same
            // description as the block item.
            doubleClickItems.Add(new CuiDoubleClickItem("Attribute Block", "ATTBLOCKREF", SOLVITIX_EATTEDIT, DoubleClickEditDescription, CTRLC_CTRLC + SOLVITIX_EATTEDIT));
        }
    }

    //*********************************************************************************
    public class BlockDoubleClickEditEventArgs : EventArgs
    {
        //*****************************************************************************
        public Document Document { get; private set; }
        /// <summary>
        /// Handled starts false in the constructor, and handlers set it to true to stop the
        /// command's default action.
        /// </summary>
        public bool Handled { get; set; }

        //*****************************************************************************
        public BlockDoubleClickEditEventArgs(Document document)
        {
            Document = document;
            Handled = false;
        }
    }
}

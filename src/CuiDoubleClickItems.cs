/*
 * Holds the data for double-click actions in the customization file. Each CuiDoubleClickItem keeps
 * five strings that are set once in its constructor and can't change afterwards, because every
 * setter is private. CuiDoubleClickItems is a plain list of ICuiDoubleClick with no behaviour of
 * its own, and callers such as AddCuiDoubleClickItems fill it.
 */
using System.Collections.Generic;

namespace Dravidor.AutoCAD
{
    //*********************************************************************************
    public class CuiDoubleClickItem : ICuiDoubleClick
    {
        //*****************************************************************************
        public string ObjectName { get; private set; }
        /// <summary>
        /// The DXF name, such as "BlockRef", picks which object type the action applies to, while
        /// ObjectName is the readable label.
        /// </summary>
        public string ObjectDxfName { get; private set; }
        public string CommandName { get; private set; }
        public string CommandDescription { get; private set; }
        /// <summary>
        /// The macro holds the full text to run, which may carry a prefix in front of CommandName.
        /// </summary>
        public string CommandMacro { get; private set; }

        //*****************************************************************************
        public CuiDoubleClickItem(string objectName, string objectDxfName, string commandName, string commandDescription, string commandMacro)
        {
            ObjectName = objectName;
            ObjectDxfName = objectDxfName;
            CommandName = commandName;
            CommandDescription = commandDescription;
            CommandMacro = commandMacro;
        }
    }

    //*********************************************************************************
    public class CuiDoubleClickItems : List<ICuiDoubleClick>
    {
        //*****************************************************************************
        public CuiDoubleClickItems() { }
    }
}

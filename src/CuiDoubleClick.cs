/*
 * Registers double-click edit commands in the main customisation file of the running AutoCAD
 * session. AddDoubleClickEdits loads that file, and for each item it reuses or creates a macro in
 * the first macro group. It then reuses or creates the double-click action for the item's DXF name
 * and points it at that macro. Afterwards it rewrites the command of a macro named "Quick
 * Properties", if one exists, and saves and reloads only when the section reports changes. Both
 * lookups match case-insensitively in the current culture and take the first hit.
 */
#region -=<Using>=-

using System;
using System.Collections.Generic;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcCustomize = Autodesk.AutoCAD.Customization;

#endregion

namespace Dravidor.AutoCAD
{
    /// <summary>Editing double-click behaviour via UI</summary>
    public class CuiDoubleClick
    {
        #region -=<Main AutoCAD API>=-

        /// <summary>Add one or more double-click handler commands</summary>
        public void AddDoubleClickEdits(IEnumerable<ICuiDoubleClick> doubleClickItems)
        {
            // The file name is the value of the MENUNAME system variable with the .cuix extension
            // appended.
            var mnuFile = $"{AcApp.GetSystemVariable("MenuName")}.cuix";

            // Load customisation
            var customisationSection = new AcCustomize.CustomizationSection(mnuFile);
            var menuGroup = customisationSection.MenuGroup;
            // This one collection is shared by every item, so an action added for one item is
            // found by a later item with the same DXF name.
            var doubleClickActions = menuGroup.DoubleClickActions;

            // Add the macros
            foreach (var doubleClickItem in doubleClickItems)
                AddDoubleClickEdit(menuGroup, doubleClickActions, doubleClickItem);

            // Ensure quick properties function fixed
            FixQuickPropertiesCommand(menuGroup, doubleClickActions);

            // Save if required
            SaveCui(customisationSection);
        }

        /// <summary>Add one command handler</summary>
        private void AddDoubleClickEdit(
            AcCustomize.MenuGroup menuGroup,
            AcCustomize.DoubleClickCollection doubleClickActions,
            ICuiDoubleClick doubleClickItem
            )
        {
            // Step 1 - Create the Menu Macro
            var mgMyMacros = menuGroup.MacroGroups[0];

            // Finds an existing macro whose name matches CommandName, skipping entries that have
            // no macro data or no name.
            AcCustomize.MenuMacro menuMacro = null;
            foreach (AcCustomize.MenuMacro item in mgMyMacros.MenuMacros)
            {
                var macro = item.macro;
                if (macro == null) continue;
                var n = macro.Name;
                if (n == null) continue;
                if (n.Equals(doubleClickItem.CommandName, StringComparison.CurrentCultureIgnoreCase))
                {
                    menuMacro = item;
                    break;
                }
            }

            if (menuMacro == null)
            {
                // A new macro gets the element id "ID_" plus the command name, so "EDITTAG" gives
                // "ID_EDITTAG". The help string is set only at creation.
                var id = $"ID_{doubleClickItem.CommandName}";
                menuMacro = mgMyMacros.CreateMenuMacro(
                    doubleClickItem.CommandName, doubleClickItem.CommandMacro, id
                );
                menuMacro.macro.HelpString = doubleClickItem.CommandDescription;
            }
            // Overwritten for found macros too, so an existing macro takes on the item's current
            // CommandMacro.
            menuMacro.macro.Command = doubleClickItem.CommandMacro;

            // Step 2 - Construct the Double Click Action
            AcCustomize.DoubleClickAction doubleClickAction = null;
            foreach (AcCustomize.DoubleClickAction item in doubleClickActions)
            {
                // Matching ignores case, and new actions store the DXF name upper-cased, so
                // "insert" and "INSERT" resolve to the same action.
                if (item.DxfName.Equals(doubleClickItem.ObjectDxfName, StringComparison.CurrentCultureIgnoreCase))
                {
                    doubleClickAction = item;
                    break;
                }
            }
            if (doubleClickAction == null)
            {
                doubleClickAction = new AcCustomize.DoubleClickAction(
                    menuGroup, doubleClickItem.ObjectName,
                    string.Empty,
                    doubleClickItem.ObjectDxfName.ToUpper(),
                    menuMacro
                );
                doubleClickActions.Add(doubleClickAction);
            }

            // A fresh command object replaces one that is missing or bound to another macro.
            // MacroID is then set in either case.
            if (doubleClickAction.DoubleClickCmd == null
            || doubleClickAction.DoubleClickCmd.MacroID != menuMacro.ElementID)
                doubleClickAction.DoubleClickCmd = new AcCustomize.DoubleClickCmd(doubleClickAction);
            doubleClickAction.DoubleClickCmd.MacroID = menuMacro.ElementID;
        }

        private void FixQuickPropertiesCommand(AcCustomize.MenuGroup menuGroup, AcCustomize.DoubleClickCollection doubleClickActions)
        {
            var mgMyMacros = menuGroup.MacroGroups[0];

            AcCustomize.MenuMacro menuMacro = null;
            foreach (AcCustomize.MenuMacro item in mgMyMacros.MenuMacros)
            {
                var macro = item.macro;
                if (macro == null) continue;
                var n = macro.Name;
                if (n == null) continue;
                if (n.Equals("Quick Properties", StringComparison.CurrentCultureIgnoreCase))
                {
                    menuMacro = item;
                    break;
                }
            }
            // When no macro named "Quick Properties" exists, nothing is changed.
            if (menuMacro == null) return;
            menuMacro.macro.Command = "^P_.QUICKPROPERTIES";
        }

        /// <summary>
        /// Save the CUI customisation file
        /// </summary>
        public void SaveCui(AcCustomize.CustomizationSection customisationSection)
        {
            // When nothing is modified, the file is neither saved nor reloaded.
            if (customisationSection.IsModified)
            {
                customisationSection.Save();
                CuiHelper.ReloadCui(customisationSection);
            }
        }

        #endregion
    }
}

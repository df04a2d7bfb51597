/*
 * Reloads AutoCAD customization files through the command line. The menu group is unloaded once,
 * then each existing file is loaded. FILEDIA is set to 0 for the whole run and set back to 1 in
 * finally, even when a command throws. QueueCommand instead queues a LISP expression that prints a
 * newline and then runs the named command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Dravidor.AutoCAD
{
    public static class CuiHelper
    {
        public const string FILEDIA = "FileDia";
        public const string CUILOAD = "_Cuiload";
        public const string CUIUNLOAD = "_CuiUnload";

        public const string COMMAND_START = "(command ";
        public const string COMMAND_END = ") ";

        public static void QueueCommand(string commandName)
        {
            // For "_REGEN" this builds (PRINC "\n")(COMMAND "_REGEN"), where the \n is a real
            // newline character inside the LISP string.
            string command = "(PRINC \"\n\")" + @"(COMMAND """ + commandName + @""")";
            ArxAPI.ads_queueexpr(command);
        }


        public static void ReloadCui(CustomizationSection customisationSection)
        {
            // Wraps the section's single file name together with its menu group name.
            string[] cuis = { customisationSection.CUIFileName };
            ReloadCui(customisationSection.MenuGroup.Name, cuis);
        }

        public static void ReloadCui(string menuGroupName, IEnumerable<string> cuiFileNames)
        {
            try
            {
                // With FILEDIA at 0, commands prompt on the command line instead of opening
                // dialogs, so the file name can be passed as an argument.
                Application.SetSystemVariable(FILEDIA, 0);

                //Unload CUI file
                using (var resultBuffer = new ResultBuffer())
                {
                    resultBuffer.Add(new TypedValue((int)LispDataType.Text, CUIUNLOAD));
                    resultBuffer.Add(new TypedValue((int)LispDataType.Text, menuGroupName));
                    ArxAPI.acedCmd(resultBuffer);
                }

                foreach (string cuiFileName in cuiFileNames)
                {
                    // Missing files are skipped without any report.
                    if (File.Exists(cuiFileName))
                    {
                        // For "menu.cuix" this gives "menu.cui", and that file is deleted before
                        // loading.
                        string cuFileName = Path.ChangeExtension(cuiFileName, ".cui");
                        if (File.Exists(cuFileName))
                        {
                            try
                            {
                                File.Delete(cuFileName);
                            }
                            catch (Exception ex)
                            {
                                // A failed delete is reported and loading goes on.
                                ex.Dump(cuFileName); // assume being used by other instance of AutoCAD
                            }
                        }

                        // Quoting keeps a path containing spaces as a single argument.
                        string quotedFileName = "\"" + cuiFileName + "\"";

                        //Load CUI file
                        using (var resultBuffer = new ResultBuffer())
                        {
                            resultBuffer.Add(new TypedValue((int)LispDataType.Text, CUILOAD));
                            resultBuffer.Add(new TypedValue((int)LispDataType.Text, quotedFileName));
                            ArxAPI.acedCmd(resultBuffer);
                        }
                    }
                }
            }
            finally
            {
                // Sets the variable to 1 whatever its earlier value was.
                Application.SetSystemVariable(FILEDIA, 1);
            }
        }
    }
}

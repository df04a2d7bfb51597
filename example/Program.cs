// Plays AutoCAD's part and no more: loads the library's commands into the stand-in host as NETLOAD
// would, then runs each line typed on standard input as a command in the active drawing.
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

static class Program
{
    static void Main()
    {
        ExtensionLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dravidor.AutoCAD.dll"));
        string line;
        while ((line = Console.ReadLine()) != null)
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(line + " ", true, false, true);
    }
}

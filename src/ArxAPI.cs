using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
  /// <summary>
  /// Calls into AutoCAD's native core module.
  /// </summary>
  public static class ArxAPI
  {
    private const string ACCORE = "accore.dll";

    [DllImport(ACCORE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "acedCmdS")]
    private static extern int acedCmdS(IntPtr resultBuffer);

    /// <summary>
    /// Runs the command and arguments held in the result buffer, and waits for it to end.
    /// </summary>
    public static int acedCmd(ResultBuffer resultBuffer)
    {
      return acedCmdS(resultBuffer.UnmanagedObject);
    }

    [DllImport(ACCORE, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ads_queueexpr")]
    public static extern int ads_queueexpr(string expression);

    [DllImport(ACCORE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "acedPostCommandPrompt")]
    public static extern void acedPostCommandPrompt();
  }
}

/*
 * Exposes two functions of a native ARX module through P/Invoke with the Cdecl convention;
 * SetDocTitle marshals its string as UTF-16, and the module must be loadable when either is
 * called.
 */
using System.Runtime.InteropServices;

namespace Dravidor.AutoCAD
{
  public static class LayoutManagerUtility
  {
    private const string NATIVE_ARX = "Dravidor.AutoCAD.Native.arx";

    [DllImport(NATIVE_ARX, CallingConvention = CallingConvention.Cdecl, EntryPoint = "UpdateLayoutTabs")]
    public static extern void UpdateLayoutTabs();

    [DllImport(NATIVE_ARX, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetDocTitle")]
    public static extern void SetDocTitle(string newDocTitle);
  }
}

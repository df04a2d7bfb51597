// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime, Colors, Windows and GraphicsInterface (parts of
// the host program): wrappers, command attributes, NETLOAD's loader, colours, the document window
// and the transient graphics manager, whose changes are written to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Holds a handle to itself as the native pointer; Dispose releases it.</summary>
    public abstract class DisposableWrapper : IDisposable
    {
        [NonSerialized] GCHandle m_handle;

        protected DisposableWrapper() { Rewrap(); }

        internal void Rewrap() { m_handle = GCHandle.Alloc(this, GCHandleType.Weak); }

        public IntPtr UnmanagedObject => m_handle.IsAllocated ? GCHandle.ToIntPtr(m_handle) : IntPtr.Zero;
        public bool IsDisposed => !m_handle.IsAllocated;

        public void Dispose()
        {
            if (m_handle.IsAllocated) m_handle.Free();
        }

        internal static T FromUnmanagedObject<T>(IntPtr pointer) where T : class => (T)GCHandle.FromIntPtr(pointer).Target;
    }

    [Flags]
    public enum CommandFlags { UsePickSet = 2, Redraw = 4, Session = 0x2000000 }

    public enum LispDataType { Text = 5005 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// groupName and flags are ignored in this stub, whereas AutoCAD's attribute keeps them as
        /// GroupName and Flags.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>What NETLOAD does: loads an assembly and registers its [CommandMethod] commands.</summary>
    public static class ExtensionLoader
    {
        public static Assembly Load(string fileName)
        {
            var assembly = Assembly.LoadFrom(fileName);
            foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
                foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                    CommandLine.Commands[attribute.GlobalName] = method;
            return assembly;
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByAci = 195 }

    public class Color
    {
        Color(ColorMethod colorMethod, short colorIndex) { ColorMethod = colorMethod; ColorIndex = colorIndex; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 256) throw new ArgumentOutOfRangeException(nameof(colorIndex));
            return new Color(colorMethod, colorIndex);
        }

    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        string m_text;
        internal Window(string text) { m_text = text; }
        public string Text
        {
            get { return m_text; }
            // Setting Text only writes the new title to standard output in this stub, whereas in
            // AutoCAD it changes the window caption.
            set { m_text = value; Console.WriteLine("[title] " + value); }
        }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : Autodesk.AutoCAD.Runtime.DisposableWrapper { }

    public enum TransientDrawingMode { DirectShortTerm = 1 }

    /// <summary>Keeps what is shown and writes each change, with its viewports, to standard output.</summary>
    public class TransientManager
    {
        readonly HashSet<Drawable> m_shown = new HashSet<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || !m_shown.Add(drawable)) return false;
            Show("shown", drawable, viewportNumbers);
            return true;
        }

        public void UpdateTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            if (m_shown.Contains(drawable)) Show("updated", drawable, viewportNumbers);
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            if (drawable == null || !m_shown.Remove(drawable)) return false;
            Console.WriteLine("[transient] erased " + drawable);
            return true;
        }

        void Show(string what, Drawable drawable, IntegerCollection viewportNumbers)
        {
            var where = viewportNumbers.Count == 0 ? "model space" : "viewports " + string.Join(",", viewportNumbers);
            Console.WriteLine("[transient] " + what + " " + drawable + " in " + where);
        }
    }
}

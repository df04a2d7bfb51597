// Stand-in for AutoCAD's application, documents, editor and command line
// (Autodesk.AutoCAD.ApplicationServices and EditorInput, part of the host program). The host starts
// with one new drawing open; what AutoCAD would show a user goes to standard output. The native
// stand-in (stubs/native/host.c) hands its calls to Dispatch here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        delegate int HostCall(int op, IntPtr argument);
        static readonly HostCall s_hostCall = Dispatch;
        /// <summary>
        /// Only these three, with TILEMODE and CVPORT read from the working database, are known;
        /// any other name, such as OSMODE, fails here, although AutoCAD has hundreds of system
        /// variables.
        /// </summary>
        static readonly Dictionary<string, object> s_variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "BLOCKEDITLOCK", (short)0 },
            { "FILEDIA", (short)1 },
            { "MENUNAME", Path.Combine(Path.GetTempPath(), "acad") },
        };

        [DllImport("accore.dll", EntryPoint = "StandInAttach")] static extern void AttachCore(HostCall call);
        [DllImport("Dravidor.AutoCAD.Native.arx", EntryPoint = "StandInAttach")] static extern void AttachArx(HostCall call);

        static Application()
        {
            DocumentManager = new DocumentCollection();
            try { AttachCore(s_hostCall); AttachArx(s_hostCall); }
            catch (DllNotFoundException e) { Console.Error.WriteLine("native stand-in not found (set LD_LIBRARY_PATH): " + e.Message); }
        }

        public static DocumentCollection DocumentManager { get; }

        /// <summary>TILEMODE and CVPORT belong to the active drawing; an unknown name fails.</summary>
        public static object GetSystemVariable(string name)
        {
            var db = HostApplicationServices.WorkingDatabase;
            if (name.Equals("TILEMODE", StringComparison.OrdinalIgnoreCase)) return (short)(db.TileMode ? 1 : 0);
            if (name.Equals("CVPORT", StringComparison.OrdinalIgnoreCase)) return (short)db.Cvport;
            object value;
            // This stub throws ArgumentException, where AutoCAD throws its own
            // Autodesk.AutoCAD.Runtime.Exception with eInvalidInput.
            if (!s_variables.TryGetValue(name, out value)) throw new ArgumentException("eInvalidInput: " + name);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            var db = HostApplicationServices.WorkingDatabase;
            if (name.Equals("TILEMODE", StringComparison.OrdinalIgnoreCase))
                LayoutManager.Current.CurrentLayout = Convert.ToInt16(value) == 1 ? "Model" : db.PaperLayout;
            else if (name.Equals("CVPORT", StringComparison.OrdinalIgnoreCase)) db.Cvport = Convert.ToInt16(value);
            else if (!s_variables.ContainsKey(name)) throw new ArgumentException("eInvalidInput: " + name);
            else s_variables[name] = value is string ? value : (object)Convert.ToInt16(value);
        }

        /// <summary>0 acedCmdS, 1 ads_queueexpr, 2 acedPostCommandPrompt, 3 UpdateLayoutTabs, 4 SetDocTitle.</summary>
        static int Dispatch(int op, IntPtr argument)
        {
            const int RTNORM = 5100;
            var document = DocumentManager.MdiActiveDocument;
            switch (op)
            {
                case 0:
                    var values = DisposableWrapper.FromUnmanagedObject<ResultBuffer>(argument).AsArray();
                    CommandLine.Run(values[0].Value.ToString(), values.Skip(1).Select(v => v.Value.ToString()).ToArray());
                    break;
                case 1:
                    var expression = Marshal.PtrToStringUni(argument);
                    CommandLine.Post(() =>
                    {
                        foreach (Match call in Regex.Matches(expression, "\\((\\w+)\\s+\"((?:[^\"\\\\]|\\\\.)*)\"\\)"))
                        {
                            var text = Regex.Unescape(call.Groups[2].Value);
                            if (call.Groups[1].Value.Equals("PRINC", StringComparison.OrdinalIgnoreCase)) Console.Write(text);
                            else if (call.Groups[1].Value.Equals("COMMAND", StringComparison.OrdinalIgnoreCase)) CommandLine.Run(text, new string[0]);
                        }
                    });
                    break;
                case 2:
                    Console.Write(Environment.NewLine + "Command: ");
                    break;
                case 3:
                    var db = document.Database;
                    var names = ((DBDictionary)db.LayoutDictionaryId.Object).Entries.Keys;
                    var current = LayoutManager.Current.CurrentLayout;
                    Console.WriteLine("[layout tabs] " + string.Join(" | ", names.Select(n => n == current ? "[" + n + "]" : n)));
                    break;
                case 4:
                    document.Window.Text = Marshal.PtrToStringUni(argument);
                    break;
            }
            return RTNORM;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    /// <summary>
    /// Runs commands one at a time: a command started while another runs waits until it ends.
    /// [CommandMethod] commands run by name; the host's own commands are echoed as AutoCAD starts them.
    /// </summary>
    internal static class CommandLine
    {
        internal static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Queue<Action> s_pending = new Queue<Action>();
        static readonly HashSet<string> s_loadedMenuGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool s_running;

        internal static void Post(Action action)
        {
            s_pending.Enqueue(action);
            if (s_running) return;
            s_running = true;
            try { while (s_pending.Count > 0) s_pending.Dequeue()(); }
            finally { s_running = false; }
        }

        internal static void Execute(string input)
        {
            foreach (var token in input.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = token;
                while (text.StartsWith("^C", StringComparison.Ordinal)) { Console.WriteLine("*Cancel*"); text = text.Substring(2); }
                if (text.Length > 0) Run(text, new string[0]);
            }
        }

        internal static void Run(string typed, string[] arguments)
        {
            var name = typed.TrimStart('_', '.', '\'', '-');
            Console.WriteLine("Command: " + string.Join(" ", new[] { typed }.Concat(arguments)));
            MethodInfo command;
            if (Commands.TryGetValue(name, out command)) { command.Invoke(null, null); return; }
            var argument = arguments.FirstOrDefault()?.Trim('"');
            switch (name.ToUpperInvariant())
            {
                case "CUIUNLOAD":
                    Console.WriteLine(s_loadedMenuGroups.Remove(argument ?? string.Empty) ? "Menu group " + argument + " unloaded." : "Menu group " + argument + " is not loaded.");
                    break;
                case "CUILOAD":
                    if (Convert.ToInt16(Core.Application.GetSystemVariable("FILEDIA")) != 0) { Console.WriteLine("[file dialog] select a customization file"); break; }
                    if (argument == null || !File.Exists(argument)) { Console.WriteLine("Unable to find " + argument); break; }
                    var group = new Customization.CustomizationSection(argument).MenuGroup.Name;
                    s_loadedMenuGroups.Add(group);
                    Console.WriteLine("Customization file loaded successfully. Customization Group: " + group);
                    break;
                // These are accepted and do nothing here; in AutoCAD they open the Block Editor,
                // the Properties palette, the Enhanced Attribute Editor and the Quick Properties
                // panel.
                case "BEDIT": case "PROPERTIES": case "EATTEDIT": case "QUICKPROPERTIES":
                    break;
                default:
                    Console.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".  Press F1 for help.");
                    break;
            }
        }
    }

    public enum DocumentLockMode { NotLocked = 0, ProtectedAutoWrite = 2 }

    public class DocumentLock : IDisposable
    {
        readonly Document m_document;
        bool m_released;
        internal DocumentLock(Document document, DocumentLockMode mode) { m_document = document; Mode = mode; }
        internal DocumentLockMode Mode { get; }

        public void Dispose()
        {
            if (m_released) return;
            m_released = true;
            m_document.Locks.Remove(this);
        }
    }

    public class Document
    {
        internal readonly List<DocumentLock> Locks = new List<DocumentLock>();

        internal Document(string name, Database database)
        {
            Name = name;
            Database = database;
            Editor = new Editor(this);
            Window = new Windows.Window(Path.GetFileName(name));
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public Windows.Window Window { get; }

        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            // The command names and promptIfFails are ignored, and no lock is ever refused, unlike
            // AutoCAD, where a lock can fail.
            var documentLock = new DocumentLock(this, lockMode);
            Locks.Add(documentLock);
            return documentLock;
        }

        /// <summary>The mode of the latest lock still held.</summary>
        public DocumentLockMode LockMode() => Locks.Count == 0 ? DocumentLockMode.NotLocked : Locks[Locks.Count - 1].Mode;

        /// <summary>Runs the text as typed on the command line once the current command has ended.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // activate, wrapUpInactiveDoc and echoCommand are ignored: the text always goes
            // through the shared command queue and is always echoed, whereas AutoCAD honours each
            // flag.
            CommandLine.Post(() => CommandLine.Execute(command));
        }

        public void CloseAndDiscard() { Core.Application.DocumentManager.Close(this); }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> m_documents = new List<Document>();
        Document m_active;

        internal DocumentCollection()
        {
            var document = new Document(Path.GetFullPath("Drawing1.dwg"), new Database(true, false));
            m_documents.Add(document);
            MdiActiveDocument = document;
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public Document MdiActiveDocument
        {
            get { return m_active; }
            set
            {
                if (value == m_active) return;
                if (value != null && !m_documents.Contains(value)) throw new ArgumentException("eInvalidInput");
                m_active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        /// <summary>Reads the drawing file (see Database.ReadDwgFile) and makes it the active document.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var database = new Database(true, false);
            // forReadOnly is ignored and the file is read with full sharing, whereas AutoCAD opens
            // the drawing read-only when it is true.
            database.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);
            var document = new Document(database.Filename, database);
            m_documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!m_documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            m_documents.Remove(document);
            if (m_active == document) MdiActiveDocument = m_documents.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => m_documents.ToList().GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public class Editor
    {
        readonly Document m_document;
        internal Editor(Document document) { m_document = document; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) { Console.Write(message); }

        /// <summary>Makes the first floating viewport of the layout current; fails where there is none.</summary>
        public void SwitchToModelSpace()
        {
            var floating = m_document.Database.GetViewports(false);
            if (floating.Count == 0) throw new InvalidOperationException("eNotApplicable: no floating viewport");
            m_document.Database.Cvport = ((Viewport)floating[0].Object).Number;
        }

        public void SwitchToPaperSpace()
        {
            if (m_document.Database.TileMode) throw new InvalidOperationException("eNotApplicable: model tab");
            m_document.Database.Cvport = 1;
        }

        /// <summary>
        /// This only prints a line and nothing is regenerated, unlike AutoCAD's Regen, which
        /// regenerates the drawing's display.
        /// </summary>
        public void Regen() { Console.WriteLine("Regenerating " + (m_document.Database.TileMode ? "model." : "layout.")); }

        /// <summary>
        /// This only flushes standard output; AutoCAD's UpdateScreen redraws the screen.
        /// </summary>
        public void UpdateScreen() { Console.Out.Flush(); }

        /// <summary>The current viewport: the paper-space or a floating viewport on a layout tab.</summary>
        public ObjectId ActiveViewportId
        {
            get
            {
                var db = m_document.Database;
                foreach (ObjectId id in db.GetViewports(true))
                    if (((Viewport)id.Object).Number == db.Cvport) return id;
                return ObjectId.Null;
            }
        }

        /// <summary>Hides the control's form until the interaction ends.</summary>
        public EditorUserInteraction StartUserInteraction(Control modalForm) => new EditorUserInteraction(modalForm.FindForm() ?? modalForm);
    }

    /// <summary>
    /// Unlike AutoCAD's, this class is not IDisposable, so a using block around
    /// StartUserInteraction does not compile, and only End shows the form again.
    /// </summary>
    public sealed class EditorUserInteraction
    {
        Control m_hidden;

        internal EditorUserInteraction(Control form)
        {
            if (!form.Visible) return;
            m_hidden = form;
            form.Hide();
        }

        public void End()
        {
            m_hidden?.Show();
            m_hidden = null;
        }
    }
}

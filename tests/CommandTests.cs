/*
 * Exercises the double-click edit commands, the CUI installer and the command-line helpers inside
 * a hosted AutoCAD session, and judges each one by the command-line text it produces. xUnit builds
 * a new instance for every test, so the constructor loads the extension and opens a drawing before
 * each test runs. Type sends a line to the active document and returns the captured output. Tests
 * compare that output exactly or by its ending. Tests that change a system variable or subscribe
 * to a static event undo the change in a finally block, so later tests start from the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Runtime;
using Xunit;
using static Dravidor.AutoCAD.Tests.Host;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Dravidor.AutoCAD.Tests
{
    public class CommandTests
    {
        public CommandTests()
        {
            // Loads the assembly that holds EntityDoubleClickEdit so that its SOLVITIX_ commands
            // exist when Type sends them.
            ExtensionLoader.Load(typeof(EntityDoubleClickEdit).Assembly.Location);
            Open();
        }

        /// <summary>
        /// The trailing space acts as Enter and ends the typed command. The last flag of
        /// SendStringToExecute turns on echo, which is why each expected output begins with
        /// "Command: " and the typed name.
        /// </summary>
        static string Type(string line) => Output(() => Application.DocumentManager.MdiActiveDocument.SendStringToExecute(line + " ", true, false, true));

        [Fact]
        public void SOLVITIX_BEDIT_sends_the_block_editor_or_properties_when_it_is_locked()
        {
            // The exact match checks two things: with the lock off, SOLVITIX_BEDIT echoes itself
            // and queues _.BEDIT, and nothing else is printed.
            Assert.Equal("Command: SOLVITIX_BEDIT" + Environment.NewLine + "Command: _.BEDIT" + Environment.NewLine, Type("SOLVITIX_BEDIT"));
            // BLOCKEDITLOCK 1 forbids the block editor, so the same command is expected to fall
            // back to _.PROPERTIES. The finally block sets the variable back to 0 for later tests.
            Application.SetSystemVariable("BLOCKEDITLOCK", 1);
            try { Assert.EndsWith("Command: _.PROPERTIES" + Environment.NewLine, Type("SOLVITIX_BEDIT")); }
            finally { Application.SetSystemVariable("BLOCKEDITLOCK", 0); }
            // The ^C^C cancel prefix used in menu macros may add output of its own, so only the
            // ending of the output is checked.
            Assert.EndsWith("Command: _.EATTEDIT" + Environment.NewLine, Type("^C^CSOLVITIX_EATTEDIT"));
            Assert.False(string.IsNullOrEmpty(EntityDoubleClickEdit.DoubleClickEditDescription));
        }

        [Fact]
        public void A_DoubleClick_handler_that_sets_Handled_stops_the_host_command()
        {
            // A subscriber that sets Handled is expected to suppress the host command, so neither
            // _.BEDIT nor _.EATTEDIT may appear. The event is static, so the handler is removed in
            // finally to keep it out of other tests.
            EventHandler<BlockDoubleClickEditEventArgs> handler = (sender, e) => e.Handled = true;
            EntityDoubleClickEdit.DoubleClick += handler;
            try
            {
                Assert.DoesNotContain("_.BEDIT", Type("SOLVITIX_BEDIT"));
                Assert.DoesNotContain("_.EATTEDIT", Type("SOLVITIX_EATTEDIT"));
            }
            finally { EntityDoubleClickEdit.DoubleClick -= handler; }
        }

        [Fact]
        public void AddDoubleClickEdits_installs_the_actions_in_the_main_CUI_file_once()
        {
            // MENUNAME is given without an extension, and both the .cuix and .cui names are built
            // from that same base path.
            var folder = Directory.CreateDirectory(Path.Combine(Folder, "cui")).FullName;
            var menu = Path.Combine(folder, "acad");
            Application.SetSystemVariable("MENUNAME", menu);
            var existing = new CustomizationSection(menu + ".cuix");
            existing.MenuGroup.MacroGroups[0].CreateMenuMacro("Quick Properties", "^C^C_QUICKPROPERTIES", "ID_QP");
            existing.Save();
            File.WriteAllText(menu + ".cui", "stale");
            var items = new CuiDoubleClickItems();
            EntityDoubleClickEdit.AddCuiDoubleClickItems(items);

            var output = Output(() => new CuiDoubleClick().AddDoubleClickEdits(items));

            var section = new CustomizationSection(menu + ".cuix");
            var macros = section.MenuGroup.MacroGroups[0].MenuMacros.ToDictionary(m => m.macro.Name, m => m);
            Assert.Equal("^C^CSOLVITIX_BEDIT", macros["SOLVITIX_BEDIT"].macro.Command);
            Assert.Equal("^C^CSOLVITIX_EATTEDIT", macros["SOLVITIX_EATTEDIT"].macro.Command);
            Assert.Equal("^P_.QUICKPROPERTIES", macros["Quick Properties"].macro.Command);
            // Maps each DXF name to the macro id bound to it: BLOCKREF should run SOLVITIX_BEDIT,
            // and ATTBLOCKREF should run SOLVITIX_EATTEDIT.
            var actions = section.MenuGroup.DoubleClickActions.Cast<DoubleClickAction>().ToDictionary(a => a.DxfName, a => a.DoubleClickCmd.MacroID);
            Assert.Equal(macros["SOLVITIX_BEDIT"].ElementID, actions["BLOCKREF"]);
            Assert.Equal(macros["SOLVITIX_EATTEDIT"].ElementID, actions["ATTBLOCKREF"]);
            Assert.False(File.Exists(menu + ".cui"));
            Assert.Contains("Command: _CuiUnload ACAD", output);
            Assert.Contains("Customization Group: ACAD", output);
            // The reload is expected to leave FILEDIA at 1 once it finishes.
            Assert.Equal((short)1, Application.GetSystemVariable("FILEDIA"));

            var written = File.ReadAllText(menu + ".cuix");
            // A second run with the same items prints nothing and leaves the .cuix byte-for-byte
            // unchanged, which is the "once" in the test name.
            Assert.Equal(string.Empty, Output(() => new CuiDoubleClick().AddDoubleClickEdits(items)));
            Assert.Equal(written, File.ReadAllText(menu + ".cuix"));
        }

        [Fact]
        public void ReloadCui_skips_missing_files_and_sets_FILEDIA_back_when_a_command_fails()
        {
            // The listed file does not exist, so the group is still unloaded but no _Cuiload is
            // issued for it.
            var output = Output(() => CuiHelper.ReloadCui("GROUP", new[] { Path.Combine(Folder, "missing.cuix") }));
            Assert.Contains("Command: _CuiUnload GROUP", output);
            Assert.DoesNotContain("_Cuiload", output);
            // The test expects a null file list to surface as a NullReferenceException. The next
            // assertion checks that FILEDIA reads 1 even after that throw.
            Assert.Throws<NullReferenceException>(() => CuiHelper.ReloadCui("GROUP", null));
            Assert.Equal((short)1, Application.GetSystemVariable("FILEDIA"));
        }

        [Fact]
        public void QueueCommand_runs_the_named_command()
        {
            var output = Output(() => CuiHelper.QueueCommand("SOLVITIX_EATTEDIT"));
            // Unlike the output of Type, this output begins with "\n" before the echoed command.
            Assert.Equal("\nCommand: SOLVITIX_EATTEDIT" + Environment.NewLine + "Command: _.EATTEDIT" + Environment.NewLine, output);
        }

        [Fact]
        public void The_native_module_sets_the_title_and_shows_the_layout_tabs()
        {
            // The en dash in the title checks that non-ASCII text reaches the window caption
            // unchanged.
            LayoutManagerUtility.SetDocTitle("Plan – level 1");
            Assert.Equal("Plan – level 1", Application.DocumentManager.MdiActiveDocument.Window.Text);
            // The expected text puts Model in brackets and Layout1 after a bar, on the line that
            // follows the "[layout tabs]" tag.
            Assert.Equal("[layout tabs] [Model] | Layout1" + Environment.NewLine, Output(LayoutManagerUtility.UpdateLayoutTabs));
        }
    }
}

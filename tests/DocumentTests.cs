/*
 * Covers the document-level helpers: timing output, editor write extensions, hiding a form during
 * editor input, nested document locks, per-drawing data, switching drawings and layout tabs,
 * transient graphics, and exception display. Each test opens a drawing through Open, which returns
 * the active Document. Some tests open more than one drawing and rely on MdiActiveDocument
 * following the most recent. Output is captured as text and checked exactly, by pattern where
 * times vary, or by counting marker words.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Dravidor.AutoCAD.Tests.Host;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Dravidor.AutoCAD.Tests
{
    public class DocumentTests
    {
        [Fact]
        public void AcadEasyStopwatch_writes_start_and_end_lines_with_the_nesting_depth()
        {
            Open();
            var output = Output(() =>
            {
                using (new AcadEasyStopwatch("outer"))
                using (new AcadEasyStopwatch("inner")) { }
                using (new AcadEasyStopwatch("again")) { }
            });
            var lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("+ outer", lines[0]);
            Assert.Equal("++ inner", lines[1]);
            Assert.Matches(@"^-- inner \d\d:\d\d:\d\d", lines[2]);
            Assert.Matches(@"^- outer \d\d:\d\d:\d\d", lines[3]);
            Assert.Equal("+ again", lines[4]);
        }

        [Fact]
        public void EditorExtensions_write_formatted_lines_and_blank_lines()
        {
            var editor = Open().Editor;
            var nl = Environment.NewLine;
            // The format overload appends a newline, WriteNewLine puts the newline first,
            // WriteLine(2) writes two blank lines, and a negative count writes nothing.
            Assert.Equal("x=1" + nl, Output(() => editor.WriteLine("x={0}", 1)));
            Assert.Equal(nl + "y", Output(() => editor.WriteNewLine("y")));
            Assert.Equal(nl + nl, Output(() => editor.WriteLine(2)));
            Assert.Equal(string.Empty, Output(() => editor.WriteLine(-1)));
        }

        [Fact]
        public void AcadEditorInput_hides_the_form_until_disposed()
        {
            Open();
            using (var form = new Form())
            {
                var box = new TextBox();
                form.Controls.Add(box);
                form.Show();
                // The form is hidden while the scope is open and shown again once it is disposed.
                // A null control is accepted.
                using (new AcadEditorInput(box))
                    Assert.False(form.Visible);
                Assert.True(form.Visible);
                new AcadEditorInput(null).Dispose();
            }
        }

        [Fact]
        public void Nested_DocumentLockers_take_one_lock_and_release_it_once()
        {
            var document = Open();
            using (new DocumentLocker())
            {
                // A nested locker on the same database takes no second lock: the mode is still
                // ProtectedAutoWrite after the inner locker is disposed, and the document is
                // NotLocked only after the outer one.
                using (new DocumentLocker(document.Database))
                    Assert.Equal(DocumentLockMode.ProtectedAutoWrite, document.LockMode());
                Assert.Equal(DocumentLockMode.ProtectedAutoWrite, document.LockMode());
            }
            Assert.Equal(DocumentLockMode.NotLocked, document.LockMode());
            // A database that belongs to no open drawing leaves the active document unlocked.
            using (new DocumentLocker(new Database(true, true)))
                Assert.Equal(DocumentLockMode.NotLocked, document.LockMode());
        }

        /// <summary>
        /// Records the document it is given and whether it was disposed, so the test can watch when
        /// the dictionary creates and releases entries.
        /// </summary>
        class DrawingData : IDocumentData, IDisposable
        {
            public Document Document;
            public bool Disposed;
            public void SetDocument(Document document) { Document = document; }
            public void Dispose() { Disposed = true; }
        }

        [Fact]
        public void DocumentDataDictionary_follows_drawings_as_they_open_activate_and_close()
        {
            var first = Open();
            var data = new DocumentDataDictionary<DrawingData>();
            // Creating the dictionary fills an entry for the drawing that is already open and
            // active.
            Assert.Same(first, data.Current.Document);
            var second = Open();
            var secondData = data[second];
            // Lookup by name ignores case, since the upper-cased name finds the same entry.
            Assert.Same(secondData, data.GetData(second.Name.ToUpperInvariant()));
            // Closing a drawing disposes its data and removes its key.
            second.CloseAndDiscard();
            Assert.True(secondData.Disposed);
            Assert.False(data.ContainsKey(second));
            Assert.Null(data.GetData("nothing.dwg"));

            var firstData = data[first];
            // Finish disposes every entry and empties the dictionary. Drawings opened afterwards
            // are no longer added.
            data.Finish();
            Assert.True(firstData.Disposed);
            Assert.Empty(data);
            Open();
            Assert.Empty(data);
        }

        [Fact]
        public void DocumentSwitcher_opens_another_drawing_and_returns_with_tab_and_space_restored()
        {
            var first = Open();
            LayoutManager.Current.CurrentLayout = "Layout1";
            var other = WriteDrawing("other.dwg");
            string prompt;
            // The switcher opens the unopened drawing, makes it active on the Model tab and locks
            // it. Disposing it returns to the first drawing on Layout1 in paper space and prints a
            // fresh command prompt.
            using (var switcher = new DocumentSwitcher(other, false, true, DocumentSwitcher.LayoutTab.ModelSpace, null))
            {
                Assert.False(switcher.WasAlreadyOpen);
                Assert.True(PathHelperSame(other, Application.DocumentManager.MdiActiveDocument.Name));
                Assert.Equal("Model", LayoutManager.Current.CurrentLayout);
                Assert.Equal(DocumentLockMode.ProtectedAutoWrite, Application.DocumentManager.MdiActiveDocument.LockMode());
                prompt = Output(switcher.Dispose);
            }
            Assert.Same(first, Application.DocumentManager.MdiActiveDocument);
            Assert.Equal("Layout1", LayoutManager.Current.CurrentLayout);
            Assert.True(DocumentSwitcher.IsPaperSpace());
            Assert.EndsWith("Command: ", prompt);

            // On Layout1 this enters model space through the viewport, and a switch within the
            // same drawing restores that state rather than paper space.
            first.Editor.SwitchToModelSpace();
            using (var same = new DocumentSwitcher(first.Name, false, false, DocumentSwitcher.LayoutTab.ModelSpace, null))
            {
                Assert.True(same.WasAlreadyOpen);
                Assert.Equal("Model", LayoutManager.Current.CurrentLayout);
            }
            Assert.Equal("Layout1", LayoutManager.Current.CurrentLayout);
            Assert.False(DocumentSwitcher.IsPaperSpace());

            // With StayInNewDocument set, disposing the switcher leaves the other drawing active.
            using (var stay = new DocumentSwitcher(other, false, false) { StayInNewDocument = true }) { }
            Assert.True(PathHelperSame(other, Application.DocumentManager.MdiActiveDocument.Name));
        }

        /// <summary>
        /// Paths are compared through PathHelper.IsSameFile rather than as plain strings.
        /// </summary>
        static bool PathHelperSame(string a, string b) => Dravidor.Business.PathHelper.IsSameFile(a, b);

        [Fact]
        public void Layout_tabs_and_spaces_are_selected_by_kind()
        {
            var document = Open();
            Assert.Equal("Model", DocumentSwitcher.FindModelSpaceLayoutName(document.Database));
            var layoutId = DocumentSwitcher.GetLayoutId("Layout1");
            Assert.Equal("Layout1", DocumentSwitcher.GetLayoutName(layoutId));
            Assert.True(DocumentSwitcher.GetLayoutId("Nothing").IsNull);

            // Specific activates the named layout in paper space, ModelSpaceInPaperSpace keeps
            // Layout1 but leaves paper space, and ModelSpace moves to the Model tab.
            Assert.Equal("Layout1", DocumentSwitcher.SelectLayoutTab(DocumentSwitcher.LayoutTab.Specific, "Layout1", document));
            Assert.True(DocumentSwitcher.IsPaperSpace());
            Assert.Equal("Layout1", DocumentSwitcher.SelectLayoutTab(DocumentSwitcher.LayoutTab.ModelSpaceInPaperSpace, null, document));
            Assert.Equal("Layout1", LayoutManager.Current.CurrentLayout);
            Assert.False(DocumentSwitcher.IsPaperSpace());
            Assert.Equal("Model", DocumentSwitcher.SelectLayoutTab(DocumentSwitcher.LayoutTab.ModelSpace, null, document));
            Assert.Equal("Model", LayoutManager.Current.CurrentLayout);

            // The name-based overload returns a bool. An unknown name gives false and prints
            // eKeyNotFound.
            Assert.True(DocumentSwitcher.SelectLayoutTab(null, true));
            var output = Output(() => Assert.False(DocumentSwitcher.SelectLayoutTab("Nothing", true)));
            Assert.Contains("eKeyNotFound", output);
        }

        [Fact]
        public void TransientEntities_draws_clones_and_restores_PDMODE_when_disposed()
        {
            var document = Open();
            document.Database.Pdmode = 2;
            document.Database.Dimscale = 4;
            var source = new Line(Point3d.Origin, new Point3d(1, 0, 0));
            string output;
            // While a TransientEntities instance is alive, PDMODE reads 3. Disposing the outer one
            // puts back the 2 set above.
            using (var outer = new TransientEntities())
            {
                TransientEntities inner = null;
                output = Output(() =>
                {
                    inner = new TransientEntities();
                    inner.AddLine(Point3d.Origin, new Point3d(1, 1, 0), 1);
                    inner.AddPoint(new Point2d(1, 1), 2);
                    inner.AddCircle(Point3d.Origin, Vector3d.ZAxis, 3, -1);
                    var text = inner.AddText("hi", 3, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
                    // The test expects a height of 10 for a size argument of 3, with DIMSCALE set
                    // to 4 above.
                    Assert.Equal(10, text.Height);
                    inner.Add(source, 5, Matrix3d.Displacement(new Vector3d(0, 0, 1)));
                    // Six add calls give five "shown". The second Add of the same source counts as
                    // the one "updated", and Remove gives the first "erased".
                    inner.Add(source, 6);
                    inner.Remove(source);
                });
                Assert.Equal(3, document.Database.Pdmode);
                Assert.Same(inner, TransientEntities.Current);
                Assert.Equal(5, Regex.Matches(output, "shown").Count);
                Assert.Equal(1, Regex.Matches(output, "updated").Count);
                Assert.Equal(1, Regex.Matches(output, "erased").Count);
                // The transients are drawn on a layer named Transient.
                Assert.Contains("Transient", AcadLayer.GetLayerNames());
                // Disposing inner erases the four graphics left (line, point, circle and text) and
                // makes outer current again.
                output = Output(inner.Dispose);
                Assert.Same(outer, TransientEntities.Current);
            }
            Assert.Equal(4, Regex.Matches(output, "erased").Count);
            Assert.Equal(2, document.Database.Pdmode);
            // Only clones are drawn, so the source line is never disposed.
            Assert.False(source.IsDisposed);
            Assert.Equal(0, TransientEntities.ViewPortNumbers().Count);
            // On Layout1 the reported number is 1. After switching into model space through the
            // viewport it is 2.
            LayoutManager.Current.CurrentLayout = "Layout1";
            Assert.Equal(new[] { 1 }, TransientEntities.ViewPortNumbers());
            document.Editor.SwitchToModelSpace();
            Assert.Equal(new[] { 2 }, TransientEntities.ViewPortNumbers());
        }

        [Fact]
        public void ShowException_writes_the_message_and_exception_to_the_command_line()
        {
            Open();
            var output = Output(() => MessageTools.ShowException(new InvalidOperationException("broken"), "While testing"));
            // The message comes first, followed on the next line by the exception's type name and
            // its message.
            Assert.Contains("While testing" + Environment.NewLine + "System.InvalidOperationException: broken", output);
        }
    }
}

/*
 * Times a block of code, usually a using block. Construction writes a line of "+" marks and the
 * message to the active document's command line, then starts timing. Dispose stops timing and
 * writes "-" marks, the message and the elapsed time. A static list of live instances sets the
 * nesting depth: the mark count is the instance's position plus one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Dravidor.AutoCAD
{
    public class AcadEasyStopwatch : System.IDisposable
    {
        public Stopwatch Stopwatch { get; private set; }
        public string Message { get; set; }

        public AcadEasyStopwatch() : this(string.Empty) { }
        public AcadEasyStopwatch(string message)
        {
            Stopwatch = new Stopwatch();
            Message = message;

            // The instance is added before printing so IndexOf finds it; for example, a second
            // live instance prints "++".
            _list.Add(this);

            var doc = Application.DocumentManager.MdiActiveDocument;

            if (doc != null)
            {
                var editor = doc.Editor;

                var index = _list.IndexOf(this);
                if (0 <= index)
                    for (var i = 0; i <= index; i++)
                        editor.WriteMessage("+");
                editor.WriteMessage(" " + Message + System.Environment.NewLine);
            }

            Stopwatch.Start();
        }

        public void Dispose()
        {
            try
            {
                Stopwatch.Stop();

                var doc = Application.DocumentManager.MdiActiveDocument;

                if (doc != null)
                {
                    var editor = doc.Editor;

                    var index = _list.IndexOf(this);
                    if (0 <= index)
                        for (var i = 0; i <= index; i++)
                            editor.WriteMessage("-");
                    editor.WriteMessage(" " + Message + " " + Stopwatch.Elapsed.ToString() + System.Environment.NewLine);
                }
            }
            catch (System.Exception exc) 
            {
                // Reporting errors go to Dump instead of propagating, so the removal below still
                // runs.
                exc.ToString().Dump();
            }

            // Removal sits outside the try so a failed report never leaves the instance in the
            // list.
            _list.Remove(this);
        }

        private static List<AcadEasyStopwatch> _list = new List<AcadEasyStopwatch>();
    }
}

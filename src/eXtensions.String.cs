using System.Diagnostics;

namespace Dravidor.AutoCAD
{
    public static class StringExtensions
    {
        /// <summary>
        /// Writes the text to the trace listeners.
        /// </summary>
        public static void Dump(this string text)
        {
            Trace.WriteLine(text);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

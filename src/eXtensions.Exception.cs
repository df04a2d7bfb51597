using System;

namespace Dravidor.AutoCAD
{
    public static class ExceptionExtensions
    {
        public static void Dump(this Exception exception)
        {
            exception.ToString().Dump();
        }

        /// <summary>
        /// The message, such as the file concerned, goes on the line before the exception.
        /// </summary>
        public static void Dump(this Exception exception, string message)
        {
            (message + Environment.NewLine + exception).Dump();
        }
    }
}

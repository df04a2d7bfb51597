/*
 * Declares one method for reporting an exception, with an optional message.
 */
using System;

namespace Dravidor.AutoCAD
{
    public interface IMessageTools
    {
        void ShowException(Exception ex, string message = null);
    }
}

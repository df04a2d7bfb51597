/*
 * Declares five read-only strings: two naming an object, three describing a command.
 */
namespace Dravidor.AutoCAD
{
    public interface ICuiDoubleClick
    {
        string ObjectName { get; }
        string ObjectDxfName { get; }
        string CommandName { get; }
        string CommandDescription { get; }
        string CommandMacro { get; }
    }
}

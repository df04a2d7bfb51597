namespace Dravidor.Business
{
    /// <summary>
    /// Switches to another drawing until disposed.
    /// </summary>
    public interface IAcadDocumentSwitcher
    {
    }
}

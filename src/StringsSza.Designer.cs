using System.Globalization;
using System.Resources;

namespace Dravidor.AutoCAD
{
    /// <summary>
    /// Strongly typed access to StringsSza.resx.
    /// </summary>
    internal class StringsSza
    {
        private static ResourceManager s_resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (s_resourceManager == null)
                    s_resourceManager = new ResourceManager("Dravidor.AutoCAD.StringsSza", typeof(StringsSza).Assembly);
                return s_resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string DoubleClickEditDescription
        {
            get { return ResourceManager.GetString("DoubleClickEditDescription", Culture); }
        }
    }
}

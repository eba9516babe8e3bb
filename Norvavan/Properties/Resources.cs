using System.Drawing;
using System.Reflection;

namespace Norvavan.Properties
{
    /// <summary>
    /// Resources embedded in Norvavan.exe. The tray icon is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Every read opens the resource stream and builds a new Icon.
        /// </summary>
        internal static Icon Norvavan_Icon => new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Norvavan.Properties.Norvavan.ico"));
    }
}

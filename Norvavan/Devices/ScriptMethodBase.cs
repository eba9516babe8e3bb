using mshtml;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace Norvavan.Devices
{
    /// <summary>
    /// The base of the objects that a device's configuration page reaches as window.external.
    /// </summary>
    [ComVisible(true)]
    public abstract class ScriptMethodBase
    {
        protected DeviceWindow Window { get; }
        protected WebBrowser Browser { get; }
        /// <summary>
        /// Cast anew on every read, so it always reflects the document currently loaded in Browser.
        /// </summary>
        protected IHTMLDocument3 Document => (IHTMLDocument3)Browser.Document;

        /// <summary>
        /// Internal, so only types in this assembly can derive from it or create instances.
        /// </summary>
        internal ScriptMethodBase(DeviceBase device, DeviceWindow window, WebBrowser browser)
        {
            Window = window;
            Browser = browser;
        }
    }
}

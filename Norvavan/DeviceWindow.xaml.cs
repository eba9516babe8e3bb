/*
 * Builds one self-contained HTML page for a device from embedded resources and shows it in the Web
 * browser control. It reads Norvavan.Devices.{Id}.{page}.html and fills in any FuelBowser labels.
 * It then replaces the page's two stylesheet links with inline style blocks, taken from the global
 * and device CSS resources, after turning the colour variables into the device's Theme RGB values.
 * Only the Config page is wired to the device: it gets a script object and the Browser reference,
 * and it passes the loaded MSHTML document to ConfigWindowOpened. Window_Closed clears that
 * reference again.
 */
using mshtml;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Norvavan
{
    /// <summary>
    /// Interaction logic for DeviceWindow.xaml
    /// </summary>
    public partial class DeviceWindow : Window
    {
        internal MainWindow Main { get; set; }
        internal Devices.DeviceBase Device { get; set; }
        public IHTMLDocument3 Document { get; set; }

        internal DeviceWindow(Devices.DeviceBase device, string page = "Config")
        {
            var assembly = Assembly.GetExecutingAssembly();
            string htmlString = string.Empty;
            string styleString = string.Empty;

            InitializeComponent();

            Device = device;

            // Load the correct html page for display
            using (Stream stream = assembly.GetManifestResourceStream($"Norvavan.Devices.{device.Id}.{page}.html"))
            {
                // Each device Id needs embedded {page}.html and Styles.css resources with exactly
                // these names; a missing one leaves stream null and the constructor throws.
                using (var inputStream = new StreamReader(stream))
                {
                    htmlString = inputStream.ReadToEnd();

                    // Instead of one main HTML to load sub sections of the control
                    // this code replaces a couple of config control variables
                    if (device is Devices.FuelBowser.Device fuelBowser)
                    {
                        // Only FuelBowser pages have {DRIVER} and {CAR} filled in; any other page
                        // keeps these placeholders as literal text.
                        htmlString = htmlString.Replace("{DRIVER}", fuelBowser.Config.DriverLabel);
                        htmlString = htmlString.Replace("{CAR}", fuelBowser.Config.CarLabel);
                    }
                }
            }

            // Load the global style for display
            using (Stream stream = assembly.GetManifestResourceStream("Norvavan.Devices.GlobalStyles.css"))
            {
                using (var inputStream = new StreamReader(stream))
                {
                    styleString = inputStream.ReadToEnd();
                    // Theme entries 0 to 2 are used as red, green and blue, so a Theme of 33, 150,
                    // 243 gives "rgb(33, 150, 243)" and "rgba(33, 150, 243, 0.4)".
                    // "var(--main-color)" includes its closing parenthesis, so it never matches
                    // inside "var(--main-color-alpha)", and the order of the two replacements does
                    // not matter.
                    styleString = styleString.Replace("var(--main-color)", $"rgb({Device.Theme[0]}, {Device.Theme[1]}, {Device.Theme[2]})");
                    styleString = styleString.Replace("var(--main-color-alpha)", $"rgba({Device.Theme[0]}, {Device.Theme[1]}, {Device.Theme[2]}, 0.4)");
                }

                // The link tag must match this text exactly, spaces and closing slash included;
                // otherwise the stylesheet is not inlined. The page is loaded from a string, so a
                // relative link would have no location to resolve against.
                htmlString = htmlString.Replace("<link href=\"../globalstyles.css\" rel=\"stylesheet\" />", $"<style>{styleString}</style>");
            }

            // Load the device style for display
            using (Stream stream = assembly.GetManifestResourceStream($"Norvavan.Devices.{device.Id}.Styles.css"))
            {
                using (var inputStream = new StreamReader(stream))
                {
                    // styleString is reused, and its global-stylesheet content was already inlined
                    // above.
                    styleString = inputStream.ReadToEnd();
                    styleString = styleString.Replace("var(--main-color)", $"rgb({Device.Theme[0]}, {Device.Theme[1]}, {Device.Theme[2]})");
                    styleString = styleString.Replace("var(--main-color-alpha)", $"rgba({Device.Theme[0]}, {Device.Theme[1]}, {Device.Theme[2]}, 0.4)");
                }

                htmlString = htmlString.Replace("<link href=\"styles.css\" rel=\"stylesheet\" />", $"<style>{styleString}</style>");
            }

            Web.NavigateToString(htmlString);

            // Other pages are display-only; they get no script object and no load hook.
            if (page == "Config")
            {
                Device.Browser = Web;
                Web.ObjectForScripting = Device.GetScriptObject(this, Web);
                // NavigateToString completes asynchronously on this UI thread, so subscribing
                // after the call still catches the event.
                Web.LoadCompleted += Web_LoadCompleted;
            }
        }

        private void Web_LoadCompleted(object sender, NavigationEventArgs e)
        {
            Document = (IHTMLDocument3)Web.Document;

            // Hands the device both the control and the parsed document once the page has fully
            // loaded, so the device can read and fill page elements.
            Device.ConfigWindowOpened(Web, Document);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // ObjectForScripting is set only for Config windows, so only the window that set
            // Device.Browser clears it.
            if (Web.ObjectForScripting != null)
            {
                Device.Browser = null;
            }
        }
    }
}

/*
 * Connects a fuel bowser device to the desktop app and drives its embedded HTML config page. On a
 * config change it fetches CONFIG from the device over HTTP, copies the name and theme onto the
 * shared base state, and refills the page. While the config window is visible, keep-alive packets
 * are decoded into a KEEPALIVE struct and written onto the page's dashboard; every UI write goes
 * through the main window's dispatcher. OpenDevice creates the window once and reuses it until it
 * closes, and Device_OnStop closes it. SyncToExcel writes transaction records into an open Excel
 * sheet below a header row whose first cell reads "Fill #".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using mshtml;
using Excel = Microsoft.Office.Interop.Excel;

namespace Norvavan.Devices.FuelBowser
{
    internal class Device : DeviceBase
    {
        #region Properties

        /// <summary>
        /// Null while no config window exists: OpenDevice sets it and Window_Closed clears it, so
        /// the UI code checks it before use.
        /// </summary>
        private DeviceWindow Window { get; set; }
        /// <summary>
        /// The last configuration read from the device. Each successful GET replaces it whole, and
        /// the live-data, form-filling, PIN and Excel code all read it.
        /// </summary>
        internal CONFIG Config;
        /// <summary>
        /// Copied from MainWindow.ShowAll when the config page opens; it decides whether the page's
        /// system section was revealed.
        /// </summary>
        internal bool SaveSystem { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The four event handlers are attached before the lock check, so they are wired up even on
        /// a locked device.
        /// </summary>
        public Device(MainWindow.Device device, MainWindow main, string serialNo, string ipAddress, int version, string companyName) :
                      base(DeviceType.FuelBowser, device, main, serialNo, ipAddress, version, companyName)
        {
            OnConfigChange += new ConfigChange(Device_OnConfigChange);
            OnKeepAlive += new KeepAlive(Device_OnKeepAlive);
            OnConfigWindowOpened += new ConfigWindowOpenedHandler(Device_OnConfigWindowOpened);
            OnStop += new StopHandler(Device_OnStop);

            // Firmware below version 32 locks the device, and OpenDevice then refuses to open a
            // window. Version is in tenths, so 32 is shown as V3.2.
            Locked = version < 32;
        }

        #region Config Form

        /// <summary>
        /// Re-reads the whole configuration from the device's /CONFIG endpoint. Only an HTTP 200
        /// updates the friendly name, the three theme channels, the main window entry and the open
        /// config page.
        /// </summary>
        private void Device_OnConfigChange()
        {
            (var httpStatus, Config) = Helper.HttpGet<CONFIG>($"http://{IpAddress}/CONFIG");

            if (httpStatus == HttpStatusCode.OK)
            {
                FriendlyName = Config.DeviceName;
                Theme[0] = Config.ThemeR;
                Theme[1] = Config.ThemeG;
                Theme[2] = Config.ThemeB;

                // Each Invoke runs on the dispatcher's thread and blocks until it finishes.
                // SetBrowserFields returns at once when no page is showing.
                MainWindow.Dispatcher.Invoke(() => MainWindow.Refresh(Device));
                MainWindow.Dispatcher.Invoke(SetBrowserFields);
            }
        }

        /// <summary>
        /// Returns the unmanaged size of KEEPALIVE, so it follows the struct's field layout.
        /// </summary>
        internal override int GetKeepAliveSize()
        {
            return Marshal.SizeOf(typeof(KEEPALIVE));
        }

        /// <summary>
        /// Packets that arrive while the window is closed or hidden, or before a browser exists,
        /// are dropped without being decoded.
        /// </summary>
        private void Device_OnKeepAlive(byte[] rawKeepAlive)
        {
            // The null-conditional with ?? false treats a missing Window as not visible.
            if ((Window?.IsVisible ?? false) && Browser != null)
            {
                var liveData = Helper.ByteArrayToStructure<KEEPALIVE>(rawKeepAlive);
                MainWindow.Dispatcher.Invoke(() => SetLiveDataFields(liveData));
            }
        }

        #endregion

        #endregion

        #region Config Form Methods

        /// <summary>
        /// Runs once the config page has loaded. It unlocks the settings if the stored PIN matches,
        /// builds the event drop-down, fills every field and may reveal the system section.
        /// </summary>
        private void Device_OnConfigWindowOpened(WebBrowser browser, IHTMLDocument3 document)
        {
            // The stored PIN is a string under the current user's registry key for this serial
            // number. A missing key or value gives an empty string and so no match.
            var pinString = Microsoft.Win32.Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "Pin", null)?.ToString() ?? string.Empty;
            // Subtracting 48, the code of '0', turns each character into its digit: "1234" becomes
            // {1,2,3,4}.
            var savedPin = pinString.Select(x => (byte)x - 48).ToArray();

            // Only an exact four-digit match against Config.PinCode hides the PIN area and shows
            // the settings. Otherwise the page stays as it loaded.
            if (savedPin.Length == 4 && Config.PinCode[0] == savedPin[0] && Config.PinCode[1] == savedPin[1] && Config.PinCode[2] == savedPin[2] && Config.PinCode[3] == savedPin[3])
            {
                // Allow
                document.getElementById("PinArea").style.display = "none";
                document.getElementById("Settings").style.display = "inline";
            }

            // Options are built in name order, and SetBrowserFields uses the same order to turn
            // Config.EventId into a select index. Event id 0 shows the device's custom event name
            // instead of its database name, and both names are HTML-encoded.
            var newContent = string.Empty;
            foreach (var line in EventsDatabase.Event.OrderBy(x => x.Name))
            {
                if (line.Id == 0)
                    newContent += $"<option value=\"{line.Id}\">[CUSTOM] {WebUtility.HtmlEncode(Config.CustomEventName)}</option>";
                else
                    newContent += $"<option value=\"{line.Id}\">{WebUtility.HtmlEncode(line.Name)}</option>";
            }

            // The options are replaced before SetBrowserFields picks an index, so that index lines
            // up with these entries.
            document.getElementById("RaceEvent").innerHTML = newContent;
            SetBrowserFields();

            // ShowSystem runs only when the main window is showing everything. SetFormats runs on
            // every open, after the fields are filled.
            SaveSystem = MainWindow.ShowAll;
            if (SaveSystem)
            {
                browser.InvokeScript("ShowSystem");
            }
            browser.InvokeScript("SetFormats");
        }

        /// <summary>
        /// JavaScript interface
        /// </summary>
        internal override object GetScriptObject(DeviceWindow window, WebBrowser browser) =>
            new ScriptMethods(this, window, browser);

        #endregion

        #region Device Methods

        /// <summary>
        /// Returns true only when this call created the window. An open window is just shown and
        /// focused again, and a locked device returns false without any window.
        /// </summary>
        internal override bool OpenDevice(MainWindow mainWindow, MainWindow.Device device)
        {
            if (Locked)
                return false;

            bool opened = false;
            if (Window == null)
            {
                // The window starts at 960x810 and is held between 780x460 and 1280x1000. It is
                // tagged with the main window's device entry.
                Window = new DeviceWindow(this, "Config")
                {
                    Tag = device,
                    Main = mainWindow,
                    Width = 960,
                    Height = 810,
                    Title = device.Title.Content.ToString(),
                    ResizeMode = ResizeMode.CanResize,
                    MinWidth = 780,
                    MaxWidth = 1280,
                    MinHeight = 460,
                    MaxHeight = 1000
                };
                // Clearing Window on close makes the next OpenDevice build a fresh window.
                Window.Closed += Window_Closed;
                opened = true;
            }

            Window.Show();
            Window.Focus();
            // WindowInteropHelper gives a valid handle only once the window has been shown, which
            // is why this follows Show.
            var helper = new System.Windows.Interop.WindowInteropHelper(Window);
            Helper.SetForegroundWindow(helper.Handle);

            return opened;
        }

        #endregion

        #region Controls

        #region Window

        private void Window_Closed(object sender, EventArgs e)
        {
            Window = null;
        }

        /// <summary>
        /// Closing raises Closed, and Window_Closed then resets Window to null.
        /// </summary>
        private void Device_OnStop()
        {
            if (Window != null)
            {
                Window.Close();
            }
        }

        #endregion

        #region Browser Fields

        /// <summary>
        /// Writes one keep-alive sample into both the dashboard and the calibration inputs.
        /// Thresholds go from raw readings to weight by (raw - Zerotare) / Divisor: Max 10500,
        /// Zerotare 500 and Divisor 100 give a maximum of 100. Marker heights scale against a 265px
        /// bar, so with maximum 100 and low 20 the low line sits at 53px.
        /// </summary>
        private void SetLiveDataFields(KEEPALIVE liveData)
        {
            // Bar heights use Full clamped to 0-100, while the bar's label shows the unclamped
            // value rounded to a whole percent.
            float fuelPercent = liveData.Full > 100 ? 100 : liveData.Full < 0 ? 0 : liveData.Full;
            var maximum = (Config.Settings.Max - Config.Settings.Zerotare) / Config.Settings.Divisor;
            var lowThreshold = (Config.Settings.Low - Config.Settings.Zerotare) / Config.Settings.Divisor;
            var emptyThreshold = (Config.Settings.Empty - Config.Settings.Zerotare) / Config.Settings.Divisor;

            Window.Document.getElementById("DashWeight").innerHTML = string.Format("{0:0.0}", GetWeight(liveData.Kg, Config.ShowAsKg));
            // Fluid volume is kg divided by density. The same density is displayed multiplied by
            // 1000 in FuelDensityCurrent.
            Window.Document.getElementById("DashFluid").innerHTML = string.Format("{0:0.0}", liveData.Kg / liveData.Density);
            Window.Document.getElementById("DashTemp").innerHTML = string.Format("{0:0.0}", GetTemperature(liveData.Fuel, Config.ShowAsC));
            Window.Document.getElementById("DashCurrentBar").setAttribute("value", Math.Round(liveData.Full, 0).ToString() + "%", 1);
            Window.Document.getElementById("DashCurrentBar").style.height = fuelPercent.ToString() + "%";
            Window.Document.getElementById("DashMaxLine").setAttribute("value", Math.Round(maximum, 1), 1);
            Window.Document.getElementById("DashMaxLine").style.height = "265px";
            Window.Document.getElementById("DashLowLine").setAttribute("value", Math.Round(lowThreshold, 1), 1);
            Window.Document.getElementById("DashLowLine").style.height = ((265f / maximum) * lowThreshold).ToString() + "px";
            Window.Document.getElementById("DashEmptyLine").setAttribute("value", Math.Round(emptyThreshold, 1), 1);
            Window.Document.getElementById("DashEmptyLine").style.height = ((265f / maximum) * emptyThreshold).ToString() + "px";
            // Status text and colour use the same tests, comparing Kg with the scaled thresholds.
            // At or below empty gives EMPTY in red, else at or below low gives LOW in yellow, else
            // OK in green.
            Window.Document.getElementById("DashStatus").innerHTML = liveData.Kg <= emptyThreshold
                ? "EMPTY"
                : liveData.Kg <= lowThreshold
                    ? "LOW"
                    : "OK";
            Window.Document.getElementById("DashStatus").style.backgroundColor = liveData.Kg <= emptyThreshold
                ? "rgb(150, 0, 0)"
                : liveData.Kg <= lowThreshold
                    ? "rgb(150, 150, 0)"
                    : "rgb(0, 100, 0)";
            // Each of the three car tiles turns red when the current fluid volume is at or below
            // that car's capacity, and green otherwise. Config.Drivers must hold at least three
            // entries.
            for (int i = 0; i < 3; i++)
            {
                Window.Document.getElementById($"DashCar{i + 1}").style.backgroundColor = liveData.Kg / liveData.Density <= Config.Drivers[i].Capacity
                    ? "rgb(150, 0, 0)"
                    : "rgb(0, 100, 0)";
                Window.Document.getElementById($"DashCar{i + 1}").innerHTML = Config.Drivers[i].Number.ToString();
            }
            // Here EventId is used directly as a list index.
            Window.Document.getElementById("DashEvent").innerHTML = WebUtility.HtmlEncode(EventsDatabase.Event[Config.EventId].Name);
            Window.Document.getElementById("DashSession").innerHTML = WebUtility.HtmlEncode(Config.Session);

            Window.Document.getElementById("WeightBar").style.height = fuelPercent.ToString() + "%";
            ((IHTMLInputElement)Window.Document.getElementById("WeightCurrent")).value = string.Format("{0:0.0}", GetWeight(liveData.Kg, Config.ShowAsKg));
            ((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureCurrent1")).value = string.Format("{0:0.0}", GetTemperature(liveData.Fuel, Config.ShowAsC));
            ((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureCurrent2")).value = string.Format("{0:0.0}", GetTemperature(liveData.Fuel, Config.ShowAsC));
            ((IHTMLInputElement)Window.Document.getElementById("AmbientTemperatureCurrent")).value = string.Format("{0:0.0}", GetTemperature(liveData.Ambient, Config.ShowAsC));
            ((IHTMLInputElement)Window.Document.getElementById("FuelDensityCurrent")).value = string.Format("{0:0.0}", liveData.Density * 1000);
            // Each Actual input takes its Current reading only while it still reads "0.0", so a
            // value the user has typed survives later packets.
            if (((IHTMLInputElement)Window.Document.getElementById("WeightActual")).value == "0.0")
            {
                ((IHTMLInputElement)Window.Document.getElementById("WeightActual")).value = ((IHTMLInputElement)Window.Document.getElementById("WeightCurrent")).value;
            }
            if (((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureActual")).value == "0.0")
            {
                ((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureActual")).value = ((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureCurrent1")).value;
            }
            if (((IHTMLInputElement)Window.Document.getElementById("AmbientTemperatureActual")).value == "0.0")
            {
                ((IHTMLInputElement)Window.Document.getElementById("AmbientTemperatureActual")).value = ((IHTMLInputElement)Window.Document.getElementById("AmbientTemperatureCurrent")).value;
            }
            ((IHTMLInputElement)Window.Document.getElementById("VoltageCurrent")).value = string.Format("{0:0.0}", liveData.Voltage);
            if (((IHTMLInputElement)Window.Document.getElementById("VoltageActual")).value == "0.0")
            {
                ((IHTMLInputElement)Window.Document.getElementById("VoltageActual")).value = ((IHTMLInputElement)Window.Document.getElementById("VoltageCurrent")).value;
            }
            // Called last, after every input holds the new sample.
            Browser.InvokeScript("FuelGraph_SetCurrent");
        }

        /// <summary>
        /// Copies Config into every form field. It returns early unless the window exists, is
        /// visible and has a document, so the config-change handler may call it at any time.
        /// </summary>
        private void SetBrowserFields()
        {
            if (Window == null || !Window.IsVisible || Window.Document == null)
                return;

            // Finds EventId's position in the name-sorted list, matching the option order built
            // when the page opened. If no id matches, index ends equal to the event count.
            int index = 0;
            foreach (var line in EventsDatabase.Event.OrderBy(x => x.Name))
            {
                if (line.Id == Config.EventId)
                    break;
                index++;
            }
            SetBrowserValue<IHTMLSelectElement>(Document, "RaceEvent", index);
            SetBrowserValue<IHTMLInputElement>(Document, "RaceSession", Config.Session);
            SetBrowserValue<IHTMLInputElement>(Document, "CustomEventName", Config.CustomEventName);
            // Fills three driver slots and forty density entries, so Config's arrays must hold at
            // least that many.
            for (int i = 0; i < 3; i++)
            {
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}Number", Config.Drivers[i].Number.ToString());
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}DriverName", Config.Drivers[i].Name);
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}TeamName", Config.Drivers[i].Team);
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}Capacity", string.Format("{0:0.0}", Config.Drivers[i].Capacity));
            }
            for (int i = 0; i < 40; i++)
            {
                SetBrowserValue<IHTMLInputElement>(Document, $"FuelDensity{i + 1}", string.Format("{0:0.0}", Config.Settings.FuelDensity[i]));
            }
            // Uses the same raw-to-weight conversion as the live dashboard, then GetWeight applies
            // the chosen unit for display.
            var maximum = (Config.Settings.Max - Config.Settings.Zerotare) / Config.Settings.Divisor;
            var lowThreshold = (Config.Settings.Low - Config.Settings.Zerotare) / Config.Settings.Divisor;
            var emptyThreshold = (Config.Settings.Empty - Config.Settings.Zerotare) / Config.Settings.Divisor;
            SetBrowserValue<IHTMLInputElement>(Document, "FullCapacity", string.Format("{0:0.0}", GetWeight(maximum, Config.ShowAsKg)));
            SetBrowserValue<IHTMLInputElement>(Document, "LowWarning", string.Format("{0:0.0}", GetWeight(lowThreshold, Config.ShowAsKg)));
            SetBrowserValue<IHTMLInputElement>(Document, "TankEmpty", string.Format("{0:0.0}", GetWeight(emptyThreshold, Config.ShowAsKg)));
            SetBrowserValue<IHTMLInputElement>(Document, "StabilisationThresholdA", $"{Config.Settings.StabilisationA}");
            SetBrowserValue<IHTMLInputElement>(Document, "StabilisationThresholdB", $"{Config.Settings.StabilisationB}");

            SetBrowserValue<IHTMLInputElement>(Document, "SerialNumber", SerialNo);
            SetBrowserValue<IHTMLInputElement>(Document, "DeviceType", $"{Id} V{(decimal)Version / 10}");
            SetBrowserValue<IHTMLInputElement>(Document, "DeviceName", Config.DeviceName);
            SetBrowserValue<IHTMLInputElement>(Document, "DateTime", DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
            // Units selects use 0 for C or kg and 1 for the other unit, while EnableWifi and
            // EnableManual use 1 for on.
            SetBrowserValue<IHTMLSelectElement>(Document, "TemperatureUnits", Config.ShowAsC ? 0 : 1);
            SetBrowserValue<IHTMLSelectElement>(Document, "WeightUnits", Config.ShowAsKg ? 0 : 1);
            SetBrowserValue<IHTMLSelectElement>(Document, "EnableWifi", Config.EnableWifi ? 1 : 0);
            SetBrowserValue<IHTMLInputElement>(Document, "FuelLink", Config.FuelLink);
            SetBrowserValue<IHTMLInputElement>(Document, "ThemeRed", $"{Config.ThemeR}");
            SetBrowserValue<IHTMLInputElement>(Document, "ThemeGreen", $"{Config.ThemeG}");
            SetBrowserValue<IHTMLInputElement>(Document, "ThemeBlue", $"{Config.ThemeB}");
            // The PIN boxes always show asterisks, and the real digits are never written to the
            // page.
            SetBrowserValue<IHTMLInputElement>(Document, "Pin1", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "Pin2", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "Pin3", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "Pin4", "*");
            // The system fields show raw calibration values, unlike the converted capacity fields
            // above.
            SetBrowserValue<IHTMLInputElement>(Document, "SystemZerotare", string.Format("{0:0}", Config.Settings.Zerotare));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemDivisor", string.Format("{0:0.0000}", Config.Settings.Divisor));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemMax", string.Format("{0:0}", Config.Settings.Max));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemLow", string.Format("{0:0}", Config.Settings.Low));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemEmpty", string.Format("{0:0}", Config.Settings.Empty));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemFuelOffset", string.Format("{0:0}", Config.Settings.OffsetTemp1));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemAmbientOffset", string.Format("{0:0}", Config.Settings.OffsetTemp2));
            SetBrowserValue<IHTMLInputElement>(Document, "SystemVoltageMultiplier", string.Format("{0:0.0000}", Config.Settings.VoltageMultiplier));
            SetBrowserValue<IHTMLInputElement>(Document, "DriverLabel", Config.DriverLabel);
            SetBrowserValue<IHTMLInputElement>(Document, "CarLabel", Config.CarLabel);
            SetBrowserValue<IHTMLInputElement>(Document, "TankStartSpeed", string.Format("{0:0}", Config.TankStartSpeed));
            SetBrowserValue<IHTMLInputElement>(Document, "TankEndSpeed", string.Format("{0:0}", Config.TankEndSpeed));
            SetBrowserValue<IHTMLInputElement>(Document, "TankRampdownSeconds", string.Format("{0:0.0}", Config.TankRampdownSeconds));
            SetBrowserValue<IHTMLSelectElement>(Document, "EnableManual", Config.EnableManual ? 1 : 0);
        }

        #endregion

        #region Excel Methods

        /// <summary>
        /// Writes transactions into the Excel sheet found for this serial number. With clear set,
        /// data rows are rewritten from the list in order, and the known columns are blanked past
        /// its end. Without clear, only the first row with an empty first cell receives
        /// transactions.First(), then the loop stops.
        /// </summary>
        public void SyncToExcel(string serial, List<TRANSACTION> transactions, bool clear)
        {
            var excel = Helper.FindExcelWorksheet(serial);

            try
            {
                if (excel.ws != null)
                {
                    // Setting Interactive can throw while Excel is busy, so it is retried every
                    // 100 ms until Excel accepts it.
                    while (excel.xl.Interactive)
                    {
                        try
                        {
                            excel.xl.Interactive = false;
                        }
                        catch (Exception)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }

                    // Locates the header row by a cell whose whole value is "Fill #" within
                    // A1:AZ500. Returning when it is missing still runs the finally block, which
                    // restores interactivity.
                    Excel.Range reference = excel.ws.Range["A1", "AZ500"].Find("Fill #", Type.Missing, Excel.XlFindLookIn.xlValues,
                        Excel.XlLookAt.xlWhole, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext, false, Type.Missing, Type.Missing);
                    if (reference == null)
                    {
                        return;
                    }

                    // When clearing, only cells under these header names are blanked, and other
                    // columns keep their contents.
                    var columns = new[] { "Fill #", "Date/Time", "Driver", "Event", "Session", "Method", "Target", "Finish", "Duration", "Start Kg", "Start Lb", "Start Ltrs", "Finish Kg", "Finish Lb", "Finish Ltrs", "Amount Kg", "Amount Lb", "Amount Ltrs", "Temperature 'C", "Temperature 'F", "Density", "Flow Rate" };

                    // Bulk update the cells
                    Excel.Range topLeft = excel.ws.Cells[reference.Row, 1];
                    // The block spans the header row plus the 201 rows below it, across 50
                    // columns, and is read and written in one go. The returned array is 1-based,
                    // so values[1, j] is the header and rows 2 to 201 are data, with columns 1 to
                    // 49 examined.
                    Excel.Range bottomRight = excel.ws.Cells[reference.Row + 201, 50];
                    Excel.Range range = excel.ws.Range[topLeft, bottomRight];
                    object[,] values = range.FormulaR1C1;
                    // fillNumber numbers rows within one event and session run, restarting at 1
                    // when either changes. It increases once for each row examined.
                    int fillNumber = 1;
                    string prevEvent = string.Empty;
                    string prevSession = string.Empty;
                    for (int i = 2; i < 202; i++)
                    {
                        TRANSACTION? transaction;

                        if (!clear && values[i, 1].ToString() == string.Empty)
                        {
                            // Export only new transactions
                            transaction = transactions.First();
                        }
                        else if (clear && i - 2 < transactions.Count)
                        {
                            // Export everything
                            transaction = transactions[i - 2];
                        }
                        else
                        {
                            // No more transactions, delete next row
                            transaction = null;
                        }

                        var rowEvent = transaction?.Event ?? string.Empty;
                        var rowSession = transaction?.Session ?? string.Empty;
                        // A row without a transaction never resets the numbering here.
                        if (transaction != null && (rowEvent != prevEvent || rowSession != prevSession))
                        {
                            // New event, start fill number from 1
                            fillNumber = 1;
                        }

                        for (int j = 1; j < 50; j++)
                        {
                            var columnName = values[1, j]?.ToString();

                            // When clearing, rows past the end of the list have their known
                            // columns set to null.
                            if (clear && transaction == null && columns.Any(x => x == columnName))
                            {
                                values[i, j] = null;
                            }
                            // In append mode, filled rows are only read so that prevEvent,
                            // prevSession and fillNumber follow the existing data. Two existing
                            // rows of event A and session S make an appended A/S row get Fill # 3.
                            if (!clear && transaction == null)
                            {
                                if (columnName == "Event" && prevEvent != values[i, j].ToString())
                                {
                                    prevEvent = values[i, j].ToString();
                                    fillNumber = 1;
                                }
                                else if (columnName == "Session" && prevSession != values[i, j].ToString())
                                {
                                    prevSession = values[i, j].ToString();
                                    fillNumber = 1;
                                }
                            }
                            else if (transaction != null)
                            {
                                // A header equal to Config.DriverLabel is handled as the Driver
                                // column, so a renamed driver header still receives driver data.
                                if (columnName == Config.DriverLabel)
                                    columnName = "Driver";
                                switch (columnName)
                                {
                                    case "Fill #":
                                        values[i, j] = fillNumber;
                                        break;
                                    case "Date/Time":
                                        // The stored month is one lower than DateTime expects,
                                        // hence the +1. Finish reuses the start date with the
                                        // finish time.
                                        values[i, j] = new DateTime(transaction.Value.Year, transaction.Value.Month + 1, transaction.Value.Day, transaction.Value.Hour, transaction.Value.Minute, transaction.Value.Second);
                                        break;
                                    case "Driver":
                                        values[i, j] = $"{transaction.Value.Number}, {transaction.Value.Name}, {transaction.Value.Team}";
                                        break;
                                    case "Event":
                                        values[i, j] = transaction.Value.Event;
                                        prevEvent = rowEvent;
                                        break;
                                    case "Session":
                                        values[i, j] = transaction.Value.Session;
                                        prevSession = rowSession;
                                        break;
                                    case "Method":
                                        // Method indexes two labels and Target indexes six, and
                                        // the first three targets all give the car label with the
                                        // car number.
                                        values[i, j] = new[] { "Fill Up", "Drain Down" }[transaction.Value.Method];
                                        break;
                                    case "Target":
                                        values[i, j] = new[] { $"{Config.CarLabel} {transaction.Value.Number}", $"{Config.CarLabel} {transaction.Value.Number}", $"{Config.CarLabel} {transaction.Value.Number}", "Fuel Rig", "Container", "Dump Churn" }[transaction.Value.Target];
                                        break;
                                    case "Finish":
                                        values[i, j] = new DateTime(transaction.Value.Year, transaction.Value.Month + 1, transaction.Value.Day, transaction.Value.FHour, transaction.Value.FMinute, transaction.Value.FSecond);
                                        break;
                                    case "Duration":
                                        values[i, j] = transaction.Value.Duration;
                                        break;
                                    case "Start Kg":
                                        values[i, j] = transaction.Value.StartKg;
                                        break;
                                    case "Start Lb":
                                        values[i, j] = Helper.Kgs2Lbs(transaction.Value.StartKg);
                                        break;
                                    case "Start Ltrs":
                                        values[i, j] = Helper.Kgs2Ltrs(transaction.Value.StartKg, transaction.Value.Density);
                                        break;
                                    case "Finish Kg":
                                        values[i, j] = transaction.Value.FinishKg;
                                        break;
                                    case "Finish Lb":
                                        values[i, j] = Helper.Kgs2Lbs(transaction.Value.FinishKg);
                                        break;
                                    case "Finish Ltrs":
                                        values[i, j] = Helper.Kgs2Ltrs(transaction.Value.FinishKg, transaction.Value.Density);
                                        break;
                                    case "Amount Kg":
                                        // Amounts use the absolute difference, so fills and drains
                                        // both come out positive.
                                        values[i, j] = Math.Abs(transaction.Value.StartKg - transaction.Value.FinishKg);
                                        break;
                                    case "Amount Lb":
                                        values[i, j] = Math.Abs(Helper.Kgs2Lbs(Math.Abs(transaction.Value.StartKg - transaction.Value.FinishKg)));
                                        break;
                                    case "Amount Ltrs":
                                        values[i, j] = Math.Abs(Helper.Kgs2Ltrs(Math.Abs(transaction.Value.StartKg - transaction.Value.FinishKg), transaction.Value.Density));
                                        break;
                                    case "Temperature 'C":
                                        values[i, j] = transaction.Value.Temperature;
                                        break;
                                    case "Temperature 'F":
                                        values[i, j] = Helper.C2F(transaction.Value.Temperature);
                                        break;
                                    case "Density":
                                        values[i, j] = transaction.Value.Density;
                                        break;
                                    case "Flow Rate":
                                        // Target 5, Dump Churn, gets N/A. Any other target
                                        // converts kg moved per unit of Duration into litres.
                                        if (transaction.Value.Target == 5)
                                            values[i, j] = "N/A";
                                        else
                                            values[i, j] = Math.Abs(Helper.Kgs2Ltrs((transaction.Value.StartKg - transaction.Value.FinishKg) / transaction.Value.Duration, transaction.Value.Density));
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                        // In append mode exactly one transaction is written.
                        if (!clear && transaction != null)
                        {
                            break;
                        }
                        fillNumber++;
                    }
                    // The whole block goes back in one assignment, including cells left untouched.
                    range.FormulaR1C1 = values;
                }
            }
            finally
            {
                // Interactivity is restored whether the write finishes, returns early or throws.
                excel.xl.Interactive = true;
            }
        }

        #endregion

        #endregion
    }
}

/*
 * Bridges the settings page hosted in the WebBrowser control to a single timer device on the
 * network. The page script calls the public methods, which read and write DOM elements by id. They
 * talk to the device over plain HTTP at its IpAddress, exchanging fixed-layout structures as
 * bytes. Transaction data from GET /TRANSACTIONS is split into TRANSACTION-sized chunks, then
 * either shown as a list, written to a workbook, or passed to a background sync. RefreshLogFile
 * stores the parsed list in Transactions, and GetTelemetry reads it, so a refresh must run before
 * any detail lookup. Form values are copied into SimpleTimer.Config before the whole config is
 * posted back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Norvavan.Devices.SimpleTimer
{
    /// <summary>
    /// ComVisible lets COM clients, such as the hosted page's script, reach the public methods. The
    /// buttons that RefreshLogFile builds call back through window.external.
    /// </summary>
    [ComVisible(true)]
    public class ScriptMethods : ScriptMethodBase
    {
        /// <summary>
        /// The same object as the base class device, typed as Device so that Config, SerialNo,
        /// IpAddress and the windows are reachable without casting.
        /// </summary>
        internal readonly Device SimpleTimer;

        /// <summary>
        /// Filled and put newest first by RefreshLogFile, then searched by GetTelemetry.
        /// SyncToExcel and DownloadLogFile parse their own local lists and never touch it.
        /// </summary>
        internal System.Collections.Generic.List<TRANSACTION> Transactions { get; set; }

        /// <summary>
        /// The cast in the body throws InvalidCastException if the device passed in is not a
        /// Device.
        /// </summary>
        internal ScriptMethods(DeviceBase device, DeviceWindow window, System.Windows.Controls.WebBrowser browser)
            : base(device, window, browser)
        {
            SimpleTimer = (Device)device;
        }

        /// <summary>
        /// On a match, hides the PIN area, shows the settings area and stores the entered PIN under
        /// this device's serial in the current user's registry. On a mismatch nothing changes on
        /// the page.
        /// </summary>
        public void CheckPin(string pinCode)
        {
            // A null or short PIN becomes four non-digit characters, so the four-element
            // comparison below can still run without indexing past the end and simply fails.
            if (pinCode == null || pinCode.Length < 4) pinCode = "xxxx";

            // Subtracting 48, the character code of '0', turns each digit character into its
            // numeric value. For example "1234" becomes 1, 2, 3, 4.
            int[] pinCodeInt = pinCode.Select(x => (byte)x - 48).ToArray();

            // Requiring exactly four values makes longer input fail even when its first four
            // digits match.
            if (pinCodeInt.Count() == 4 && 
                SimpleTimer.Config.PinCode[0] == pinCodeInt[0] &&
                SimpleTimer.Config.PinCode[1] == pinCodeInt[1] &&
                SimpleTimer.Config.PinCode[2] == pinCodeInt[2] &&
                SimpleTimer.Config.PinCode[3] == pinCodeInt[3]
                )
            {
                Document.getElementById("PinArea").style.display = "none";
                Document.getElementById("Settings").style.display = "inline";
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\" + SimpleTimer.SerialNo,
                    "Pin",
                    pinCode);
            }
        }

        public void SetDateTime()
        {
            // DateTime.TryParse uses the current culture, so the accepted day and month order
            // follows the machine's regional settings.
            if (DateTime.TryParse(((mshtml.IHTMLInputElement)Document.getElementById("DateTime")).value, out DateTime dt))
            {
                if (System.Windows.MessageBox.Show("Set date and time on simple timer to '" +
                    dt.ToShortDateString() + " " + dt.ToShortTimeString() + "'", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                    MessageBoxResult.Yes)
                {
                    // Fields are taken straight from the parsed DateTime, so Month here is 1 to
                    // 12.
                    var dateTimePacket = new DATETIME()
                    {
                        Day = dt.Day,
                        Month = dt.Month,
                        Year = dt.Year,
                        Hour = dt.Hour,
                        Minute = dt.Minute,
                        Second = dt.Second
                    };

                    // The HTTP result is not checked. The input is then rewritten in short date
                    // and time form, which drops the seconds from what the user sees.
                    Helper.HttpPost("http://" + SimpleTimer.IpAddress + "/SETDATETIME", Helper.StructureToByteArray(dateTimePacket));
                    ((mshtml.IHTMLInputElement)Document.getElementById("DateTime")).value = dt.ToShortDateString() + " " + dt.ToShortTimeString();
                }
            }
            else
                System.Windows.MessageBox.Show("Unable to set Date/Time, check if format is correct (dd/mm/yyyy hh:mm:ss)", "Datetime error", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks for confirmation, then posts a one-byte body to /CLEARLOG. A thrown exception is
        /// treated as the device being unreachable and closes the window. Any other non-OK status
        /// falls through to the generic error message.
        /// </summary>
        public void ClearLogFile()
        {
            if (System.Windows.MessageBox.Show("Are you sure you want to remove all transaction log entries from this simple timer?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    (var clearStatusCode, var clearResponse) = Helper.HttpPost("http://" + SimpleTimer.IpAddress + "/CLEARLOG", new byte[1]);

                    // Only an OK status returns early, so every other status code reaches the
                    // error message after the try block.
                    if (clearStatusCode == HttpStatusCode.OK)
                    {
                        System.Windows.MessageBox.Show("Log file has been cleared.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Unable to find simple timer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                    return;
                }
                
                System.Windows.MessageBox.Show("An error occured while trying to clear the log file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marks the button busy, downloads the raw transaction bytes and parses them on the UI
        /// thread. It then hands the list to Device.SyncToExcel on a BackgroundWorker and restores
        /// the button when the worker finishes. Any exception in the synchronous part shows its
        /// message and closes the window.
        /// </summary>
        public void SyncToExcel()
        {
            try
            {
                Document.getElementById("SyncToExcel").innerHTML = "Syncing...";
                ((mshtml.IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = true;

                (var trxStatusCode, var trxResponse) = Helper.HttpGet("http://" + SimpleTimer.IpAddress + "/TRANSACTIONS");

                if (trxStatusCode == HttpStatusCode.OK)
                {
                    var transactions = new System.Collections.Generic.List<TRANSACTION>();
                    // Records are packed back to back at the marshalled size of TRANSACTION, so
                    // the response is walked in steps of that size.
                    var structSz = Marshal.SizeOf<TRANSACTION>();

                    for (int s = 0; s < trxResponse.Length; s += structSz)
                    {
                        // Skip and Take copy each record's bytes into their own array for
                        // unmarshalling. A response of 3 records yields offsets 0, size and 2 ×
                        // size.
                        var structData = trxResponse.Skip(s).Take(structSz).ToArray();
                        var trx = Helper.ByteArrayToStructure<TRANSACTION>(structData);
                        transactions.Add(trx);
                    }

                    // The sync runs off the UI thread so the page stays responsive while the
                    // workbook is written.
                    var bw = new System.ComponentModel.BackgroundWorker();

                    bw.DoWork += (s, args) =>
                    {
                        // Captures the local list, not the Transactions property, so a refresh
                        // during the sync does not change the data being written.
                        Device.SyncToExcel(SimpleTimer.SerialNo, transactions, true, SimpleTimer.IpAddress);
                    };

                    // BackgroundWorker raises this event through the synchronization context
                    // captured when RunWorkerAsync was called. That is what lets the handler touch
                    // the DOM button here.
                    bw.RunWorkerCompleted += (s, eargs) =>
                    {
                        Document.getElementById("SyncToExcel").innerHTML = "Sync to Excel";
                        ((mshtml.IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = false;
                    };

                    bw.RunWorkerAsync();
                }
                else
                {
                    System.Windows.MessageBox.Show("There are no log entries to synchronise.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Window.Close();
            }
        }

        /// <summary>
        /// Fetches the transaction log and writes one worksheet row per record to a user-chosen
        /// .xlsx file. It then tries to open the file. A non-OK status is reported as an empty log,
        /// and an exception while fetching or building closes the window.
        /// </summary>
        public void DownloadLogFile()
        {
            // The dialog is created first but only shown after the device answers OK, so the user
            // is never asked for a path when there is nothing to save.
            var sfd = new SaveFileDialog()
            {
                Title = "Save fuel log as an Excel file",
                Filter = "Microsoft Excel Document|*.xlsx"
            };

            try
            {
                (var trxStatusCode, var trxResponse) = Helper.HttpGet("http://" + SimpleTimer.IpAddress + "/TRANSACTIONS");

                if (trxStatusCode == HttpStatusCode.OK)
                {
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        using (var xlsx = new ExcelPackage())
                        {
                            // The worksheet is named after the device serial.
                            ExcelWorksheet sheet = xlsx.Workbook.Worksheets.Add(SimpleTimer.SerialNo);

                            var structSz = Marshal.SizeOf<TRANSACTION>();

                            sheet.Cells[1, 1].Value = "Fill #";
                            sheet.Cells[1, 2].Value = "Date/Time";
                            sheet.Cells[1, 3].Value = "Driver";
                            sheet.Cells[1, 4].Value = "Event";
                            sheet.Cells[1, 5].Value = "Session";
                            sheet.Cells[1, 6].Value = "Requested Time";
                            sheet.Cells[1, 7].Value = "Time";
                            sheet.Cells[1, 8].Value = "Delivered Kg";
                            sheet.Cells[1, 9].Value = "Delivered Lb";
                            sheet.Cells[1, 10].Value = "Litres";
                            sheet.Cells[1, 11].Value = "Temperature 'C";
                            sheet.Cells[1, 12].Value = "Temperature 'F";
                            sheet.Cells[1, 13].Value = "Density";
                            sheet.Cells[1, 14].Value = "Flowrate";
                            // The header texts and number formats above must stay in step with the
                            // column order written in the row loop below, A through N.
                            sheet.Column(2).Style.Numberformat.Format = "dd/mm/yyyy hh:mm";
                            sheet.Column(6).Style.Numberformat.Format = "0.0";
                            sheet.Column(7).Style.Numberformat.Format = "0.0";
                            sheet.Column(8).Style.Numberformat.Format = "0.00";
                            sheet.Column(9).Style.Numberformat.Format = "0.00";
                            sheet.Column(10).Style.Numberformat.Format = "0.00";
                            sheet.Column(11).Style.Numberformat.Format = "0.00";
                            sheet.Column(12).Style.Numberformat.Format = "0.00";
                            sheet.Column(13).Style.Numberformat.Format = "0.00";
                            sheet.Column(14).Style.Numberformat.Format = "0.00";
                            // The header styling covers A1:N1, which matches the fourteen header
                            // cells.
                            sheet.Cells["A1:N1"].Style.Fill.PatternType = ExcelFillStyle.Solid;
                            sheet.Cells["A1:N1"].Style.Font.Color.SetColor(Color.White);
                            sheet.Cells["A1:N1"].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 50, 100, 150));
                            sheet.Cells["A1:N1"].Style.Font.Bold = true;

                            int row = 2;
                            // fillNum counts fills within one event and session pair. It resets to
                            // 1 whenever either field differs from the previous record, so
                            // sessions A, A, B give 1, 2, 1.
                            var fillNum = 1;
                            string lastEvent = string.Empty;
                            string lastSession = string.Empty;
                            // Each iteration has its own try, so one bad record does not abort the
                            // export. Because row and fillNum only advance after all cells are
                            // set, the next record reuses the row of a failed one.
                            for (int s = 0; s < trxResponse.Length; s += structSz)
                            {
                                try
                                {
                                    var structData = trxResponse.Skip(s).Take(structSz).ToArray();
                                    var trx = Helper.ByteArrayToStructure<TRANSACTION>(structData);
                                    string driver = string.Format("{0}, {1}, {2}", trx.Number, trx.Name, trx.Team);
                                    // The delivered mass is the drop in weight over the fill.
                                    // Column 9 converts it with Helper.Kgs2Lbs.
                                    var kgWeight = trx.StartWeight - trx.EndWeight;

                                    if ((trx.Event != lastEvent || trx.Session != lastSession)) fillNum = 1;

                                    lastEvent = trx.Event;
                                    lastSession = trx.Session;

                                    sheet.Cells[row, 1].Value = fillNum;
                                    // The device's month field is treated as zero-based, hence the
                                    // +1. An out-of-range date throws here and sends the record to
                                    // the empty catch.
                                    sheet.Cells[row, 2].Value = new DateTime(trx.Year, trx.Month + 1, trx.Day, trx.Hour, trx.Minute, trx.Second);
                                    sheet.Cells[row, 3].Value = driver;
                                    sheet.Cells[row, 4].Value = trx.Event;
                                    sheet.Cells[row, 5].Value = trx.Session;
                                    sheet.Cells[row, 6].Value = trx.RequestTime;
                                    sheet.Cells[row, 7].Value = trx.TimeTaken;
                                    sheet.Cells[row, 8].Value = kgWeight;
                                    sheet.Cells[row, 9].Value = Helper.Kgs2Lbs(kgWeight);
                                    sheet.Cells[row, 10].Value = trx.Ltrs;
                                    sheet.Cells[row, 11].Value = trx.Temperature;
                                    sheet.Cells[row, 12].Value = Helper.C2F(trx.Temperature);
                                    sheet.Cells[row, 13].Value = trx.Density;
                                    // The flow rate column is litres divided by the time taken for
                                    // that fill.
                                    sheet.Cells[row, 14].Value = trx.Ltrs / trx.TimeTaken;
                                    row++;
                                    fillNum++;
                                }
                                catch (Exception)
                                {

                                }
                            }

                            // Column widths are fitted after every row is written, so they cover
                            // the widest value.
                            sheet.Cells.AutoFitColumns();

                            xlsx.File = new FileInfo(sfd.FileName);

                            // Save failures, typically a file locked by another program, get their
                            // own message instead of reaching the outer catch that closes the
                            // window.
                            try
                            {
                                xlsx.Save();

                                try
                                {
                                    // The path is wrapped in quotes so a file name containing
                                    // spaces arrives as one argument. A failure to start the
                                    // program is ignored because the file is already saved.
                                    System.Diagnostics.Process.Start("excel.exe", "\"" + sfd.FileName + "\"");
                                }
                                catch (Exception)
                                {

                                }
                            }
                            catch (Exception)
                            {
                                System.Windows.MessageBox.Show("Unable to save log file, check file is not already open.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("The log file is empty.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Unable to find simple timer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Window.Close();
            }
        }

        /// <summary>
        /// Copies the chosen colour's red, green and blue bytes into the theme input fields.
        /// SaveChanges later reads those fields into Config.
        /// </summary>
        public void ColourPicker()
        {
            var cd = new ColorDialog();

            if (cd.ShowDialog() == DialogResult.OK)
            {
                ((mshtml.IHTMLInputElement)Document.getElementById("ThemeRed")).value = cd.Color.R.ToString();
                ((mshtml.IHTMLInputElement)Document.getElementById("ThemeGreen")).value = cd.Color.G.ToString();
                ((mshtml.IHTMLInputElement)Document.getElementById("ThemeBlue")).value = cd.Color.B.ToString();
            }
        }

        /// <summary>
        /// Copies every settings field from the page into SimpleTimer.Config, writes the workbook
        /// sync options to the registry and posts the whole Config to /CONFIG. Config is changed in
        /// memory before the post, so on a failed post the local copy no longer matches the device.
        /// OK refreshes the friendly name and clears the page's dirty markers. NotAcceptable and
        /// exceptions close the window, and any other status does nothing further.
        /// </summary>
        public void SaveChanges()
        {
            try
            {
                // Text settings are limited to 30 characters through Helper.MaxLen.
                SimpleTimer.Config.Event = Helper.MaxLen(((mshtml.IHTMLInputElement)Document.getElementById("RaceEvent")).value, 30);
                SimpleTimer.Config.Session = Helper.MaxLen(((mshtml.IHTMLInputElement)Document.getElementById("RaceSession")).value, 30);

                // There are three driver slots, read from the ids Car1… to Car3…, with n + 1
                // giving the one-based number used in the ids.
                for (int n = 0; n < 3; n++)
                {
                    SimpleTimer.Config.Drivers[n].Number = Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById(string.Format("Car{0}Number", n + 1))).value, 0);
                    SimpleTimer.Config.Drivers[n].Name = Helper.MaxLen(((mshtml.IHTMLInputElement)Document.getElementById(string.Format("Car{0}DriverName", n + 1))).value, 30);
                    SimpleTimer.Config.Drivers[n].Team = Helper.MaxLen(((mshtml.IHTMLInputElement)Document.getElementById(string.Format("Car{0}TeamName", n + 1))).value, 30);
                    SimpleTimer.Config.Drivers[n].Capacity = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById(string.Format("Car{0}Capacity", n + 1))).value);
                }

                SimpleTimer.Config.DefaultTime = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("FillTime")).value);
                SimpleTimer.Config.QuickFill[0] = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("Quick1")).value);
                SimpleTimer.Config.QuickFill[1] = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("Quick2")).value);
                SimpleTimer.Config.QuickFill[2] = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("Quick3")).value);
                SimpleTimer.Config.QuickFill[3] = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("Quick4")).value);
                SimpleTimer.Config.QuickFill[4] = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("Quick5")).value);

                // Each drop-down's selectedIndex is stored as the byte code for that quick-fill
                // type, so the option order in the page defines the codes.
                SimpleTimer.Config.QuickFillType[0] = (byte)((mshtml.IHTMLSelectElement)Document.getElementById("Quick1Type")).selectedIndex;
                SimpleTimer.Config.QuickFillType[1] = (byte)((mshtml.IHTMLSelectElement)Document.getElementById("Quick2Type")).selectedIndex;
                SimpleTimer.Config.QuickFillType[2] = (byte)((mshtml.IHTMLSelectElement)Document.getElementById("Quick3Type")).selectedIndex;
                SimpleTimer.Config.QuickFillType[3] = (byte)((mshtml.IHTMLSelectElement)Document.getElementById("Quick4Type")).selectedIndex;
                SimpleTimer.Config.QuickFillType[4] = (byte)((mshtml.IHTMLSelectElement)Document.getElementById("Quick5Type")).selectedIndex;

                float firstDen = 0f;
                float step = 0f;

                // The page script reports the temperature unit in use. When it returns 1, the
                // density pair is read from a different pair of fields.
                int tempunit = (int)Browser.InvokeScript("GetTemperatureUnit");

                
                float f1 =  Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("FuelDensity10")).value);
                float f2 =  Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("FuelDensity35")).value);

                if (tempunit == 1) 
                    {
                        f1 =  Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("FuelDensity9")).value);
                        f2 =  Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("FuelDensity27")).value);
                    }

                // The two entered densities are treated as 25 entries apart on a straight line.
                // step is the change per entry.
                step = (f1 - f2) / 25;
                // Index 0 is placed 9 steps above f1, so entry 9 equals f1 and entry 34 equals f2.
                // For example, with f1 = 0.75 and f2 = 0.70, step is 0.002, entry 0 is 0.768 and
                // entry 39 is 0.690.
                firstDen = f1 + (9 * step);

                // Fills all 40 entries, indices 0 to 39, of the density table from that line.
                for (int n = 0; n <= 39; n++)
                {
                    SimpleTimer.Config.Settings.FuelDensity[n] = firstDen - (n * step);
                }
                

                SimpleTimer.Config.DeviceName = Helper.MaxLen(((mshtml.IHTMLInputElement)Document.getElementById("DeviceName")).value, 30);
                SimpleTimer.Config.FuelTemperature = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("FuelTemp")).value);
                SimpleTimer.Config.Alps = Helper.ToFloat(((mshtml.IHTMLInputElement)Document.getElementById("AvgFlowRate")).value);

                // The first option in each unit drop-down means Celsius or kilograms. For the
                // on/off drop-downs, the second option means enabled.
                SimpleTimer.Config.ShowAsC = ((mshtml.IHTMLSelectElement)Document.getElementById("TemperatureUnits")).selectedIndex == 0;
                SimpleTimer.Config.ShowAsKg = ((mshtml.IHTMLSelectElement)Document.getElementById("WeightUnits")).selectedIndex == 0;
                SimpleTimer.Config.EnableWifi = ((mshtml.IHTMLSelectElement)Document.getElementById("EnableWifi")).selectedIndex == 1;
                SimpleTimer.Config.LockFill = ((mshtml.IHTMLSelectElement)Document.getElementById("LockFill")).selectedIndex == 1;

                SimpleTimer.Config.ThemeR = (byte)Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("ThemeRed")).value, 0);
                SimpleTimer.Config.ThemeG = (byte)Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("ThemeGreen")).value, 0);
                SimpleTimer.Config.ThemeB = (byte)Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("ThemeBlue")).value, 0);

                // A missing or unparsable digit gives -1.
                var c1 = Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("Pin1")).value, -1);
                var c2 = Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("Pin2")).value, -1);
                var c3 = Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("Pin3")).value, -1);
                var c4 = Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("Pin4")).value, -1);

                // The PIN is replaced only when all four fields parse to non-negative values, so
                // leaving any field blank keeps the existing PIN.
                if (c1 >= 0 && c2 >= 0 && c3 >= 0 && c4 >= 0)
                {
                    SimpleTimer.Config.PinCode[0] = (byte)c1;
                    SimpleTimer.Config.PinCode[1] = (byte)c2;
                    SimpleTimer.Config.PinCode[2] = (byte)c3;
                    SimpleTimer.Config.PinCode[3] = (byte)c4;
                }

                // These values are kept only on this machine, under the device's serial in the
                // current user's registry, and are not part of the posted Config. A null cell
                // reference is stored as an empty string.
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\" + SimpleTimer.SerialNo,
                    "FillTimeCell",
                    ((mshtml.IHTMLInputElement)Document.getElementById("ExcelFillTimeCell")).value ?? string.Empty);

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\" + SimpleTimer.SerialNo,
                    "AutoSyncFillTime",
                    (int)((mshtml.IHTMLSelectElement)Document.getElementById("ExcelAutoSyncFillTime")).selectedIndex);

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\" + SimpleTimer.SerialNo,
                    "SyncFrequency",
                    Helper.ToInt(((mshtml.IHTMLInputElement)Document.getElementById("ExcelSyncFrequency")).value, 0));

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\" + SimpleTimer.SerialNo,
                    "CarIndex",
                    (int)((mshtml.IHTMLSelectElement)Document.getElementById("ExcelCarIndex")).selectedIndex);

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\" + SimpleTimer.SerialNo,
                    "ValueFormat",
                    (int)((mshtml.IHTMLSelectElement)Document.getElementById("ExcelValueFormat")).selectedIndex);

                // The in-memory theme is updated before the post, whatever the post's result.
                SimpleTimer.Theme[0] = SimpleTimer.Config.ThemeR;
                SimpleTimer.Theme[1] = SimpleTimer.Config.ThemeG;
                SimpleTimer.Theme[2] = SimpleTimer.Config.ThemeB;

                (var statusCode, var response) = Helper.HttpPost("http://" + SimpleTimer.IpAddress + "/CONFIG", SimpleTimer.Config);

                if (statusCode == HttpStatusCode.OK)
                {
                    SimpleTimer.FriendlyName = SimpleTimer.Config.DeviceName;
                    System.Windows.MessageBox.Show("Settings have been saved.", "Norvavan", MessageBoxButton.OK, MessageBoxImage.Information);
                    // ResetDirtyFields runs only after a successful save, so fields still show as
                    // changed when the post fails.
                    Browser.InvokeScript("ResetDirtyFields");
                }
                else if (statusCode == HttpStatusCode.NotAcceptable)
                {
                    System.Windows.MessageBox.Show("This config page is not compatible with this simple timer device. Check version!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Window.Close();
            }
        }

        /// <summary>
        /// car arrives one-based from the page and is sent as a zero-based index. value is rounded
        /// to one decimal, so 12.345 is sent as 12.3. A first response byte of 0x01 means the
        /// device accepted the request, and any other value is reported as the device not being
        /// ready.
        /// </summary>
        public void SendRequest_Click(int car, float value)
        {
            try
            {
                var requestPacket = new FUELREQUEST()
                {
                    CarIndex = car - 1,
                    FillTime = (float)Math.Round(value, 1)
                };

                (var statusCode, var response) = Helper.HttpPost("http://" + SimpleTimer.IpAddress + "/FUELREQUEST", Helper.StructureToByteArray(requestPacket));

                if (statusCode == HttpStatusCode.OK)
                {
                    // The OK reply body is expected to hold at least one status byte.
                    if (response[0] == 0x01)
                    {
                        SimpleTimer.MainWindow.NotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                        SimpleTimer.MainWindow.NotifyIcon.BalloonTipText = string.Format("New fuel request time of {0}s has been processed successfully.", (float)Math.Round(value, 1));
                        SimpleTimer.MainWindow.NotifyIcon.ShowBalloonTip(1);
                    }
                    else
                    {
                        SimpleTimer.MainWindow.NotifyIcon.BalloonTipIcon = ToolTipIcon.Error;
                        SimpleTimer.MainWindow.NotifyIcon.BalloonTipText = "Unable to process fuel request, device is not in ready state.";
                        SimpleTimer.MainWindow.NotifyIcon.ShowBalloonTip(1);
                    }
                }

                // A separate check rather than an else, so NotAcceptable closes the window whether
                // or not the OK branch ran.
                if (statusCode == HttpStatusCode.NotAcceptable)
                {
                    System.Windows.MessageBox.Show("Fuel request is not compatible with this simple timer device. Check version!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Window.Close();
            }
        }

        public void Cancel()
        {
            Window.Close();
        }

        /// <summary>
        /// An unparsable entry leaves volt at 0. Values are clamped to 0 to 40, and the field is
        /// rewritten to show the clamped value. After confirmation the voltage is posted. On OK the
        /// device replies with a float multiplier, which is shown to four decimals.
        /// </summary>
        public void SetVoltage()
        {
            float.TryParse(((mshtml.IHTMLInputElement)Document.getElementById("VoltageActual")).value, out float volt);

            if (volt < 0)
            {
                volt = 0;
                ((mshtml.IHTMLInputElement)Document.getElementById("VoltageActual")).value = "0.0";
            }

            if (volt > 40)
            {
                volt = 40;
                ((mshtml.IHTMLInputElement)Document.getElementById("VoltageActual")).value = "40.0";
            }

            if (System.Windows.MessageBox.Show(string.Format("Set battery voltage to {0:0.0}v", volt), "Are you sure?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                (var statusCode, var multiplierResponse) = Helper.HttpPost<float>("http://" + SimpleTimer.IpAddress + "/SETVOLTAGE", Helper.StructureToByteArray(volt));

                if (statusCode == HttpStatusCode.OK)
                {
                    ((mshtml.IHTMLInputElement)Document.getElementById("SystemVoltageMultiplier")).value = string.Format("{0:0.0000}", multiplierResponse);
                }
                else
                    System.Windows.MessageBox.Show("Unable to set battery voltage.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                
            }
        }

        /// <summary>
        /// An unparsable screen number posts 0. The status and reply are ignored.
        /// </summary>
        public void SetScreen()
        {
            int.TryParse(((mshtml.IHTMLInputElement)Document.getElementById("SystemScreen")).value, out int screen);
            Helper.HttpPost<float>("http://" + SimpleTimer.IpAddress + "/SETSCREEN", Helper.StructureToByteArray(screen));
        }

        /// <summary>
        /// Shows the details of the record whose TelemetryId matches id, reading from the
        /// Transactions list that RefreshLogFile must have filled first. element is passed to the
        /// page's SetButtons script and may be null when called from RefreshLogFile.
        /// </summary>
        public void GetTelemetry(mshtml.IHTMLElement element, long id)
        {
            Browser.InvokeScript("SetButtons", new object[] { element });

            var fillDetail = Transactions.FirstOrDefault(x => x.TelemetryId == id);

            // FirstOrDefault returns a default record when nothing matches. Comparing its
            // TelemetryId with id again skips the update in that case.
            if (fillDetail.TelemetryId == id)
            {
                var dt = new DateTime(fillDetail.Year, fillDetail.Month + 1, fillDetail.Day, fillDetail.Hour, fillDetail.Minute, fillDetail.Second);

                var weight = string.Format("{0:0.0}", DeviceBase.GetWeight(fillDetail.StartWeight - fillDetail.EndWeight, SimpleTimer.Config.ShowAsKg));
                // Volume is derived as mass over density. For example, 7.5 over 0.75 gives 10.0.
                var fluid = string.Format("{0:0.0}", (fillDetail.StartWeight - fillDetail.EndWeight) / fillDetail.Density);

                Document.getElementById("TransactionDateTime").innerHTML = dt.ToString();
                // Text that came from the device is HTML-encoded before being placed into
                // innerHTML. The numeric fields are inserted as formatted text.
                Document.getElementById("TransactionEvent").innerHTML = WebUtility.HtmlEncode(fillDetail.Event);
                Document.getElementById("TransactionSession").innerHTML = WebUtility.HtmlEncode(fillDetail.Session);
                Document.getElementById("TransactionDriver").innerHTML = WebUtility.HtmlEncode(string.Format("({0}) {1}", fillDetail.Number, fillDetail.Name));
                Document.getElementById("TransactionTeam").innerHTML = WebUtility.HtmlEncode(fillDetail.Team);
                Document.getElementById("TransactionDeliveredWeight").innerHTML = string.Format("{0:0.0}<span class=\"weightSuffix\"></span>", weight);
                Document.getElementById("TransactionDeliveredFluid").innerHTML = string.Format("{0:0.0}<span class=\"fluidSuffix\"></span>", fluid);
                Document.getElementById("TransactionTimeActual").innerHTML = string.Format("{0:0.0} / {1:0.0}sec", fillDetail.TimeTaken, fillDetail.RequestTime);
                Document.getElementById("TransactionFlowRate").innerHTML = string.Format("{0:0.000}", (fillDetail.Ltrs / fillDetail.TimeTaken));
                Document.getElementById("TransactionTemperature").innerHTML = string.Format("{0:0.0}<span class=\"tempSuffix\"></span>", DeviceBase.GetTemperature(fillDetail.Temperature, SimpleTimer.Config.ShowAsC));
                Document.getElementById("TransactionDensity").innerHTML = string.Format("{0:0.000}", fillDetail.Density);
            }
        }

        /// <summary>
        /// Downloads and parses the log, reverses it so the last record in the response is listed
        /// first, and renders one button per record with a plausible date. It then shows the
        /// details of the first such record. A non-OK status empties the list and hides the
        /// summary.
        /// </summary>
        public void RefreshLogFile()
        {
            (var statusCode, var response) = Helper.HttpGet("http://" + SimpleTimer.IpAddress + "/TRANSACTIONS");

            if (statusCode == HttpStatusCode.OK)
            {
                Transactions = new System.Collections.Generic.List<TRANSACTION>();

                var structSz = Marshal.SizeOf<TRANSACTION>();

                for (int s = 0; s < response.Length; s += structSz)
                {
                    var structData = response.Skip(s).Take(structSz).ToArray();
                    var trx = Helper.ByteArrayToStructure<TRANSACTION>(structData);
                    Transactions.Add(trx);
                }

                // Reversing here also fixes the order that GetTelemetry searches and the choice of
                // newest below.
                Transactions.Reverse();

                var trxList = new System.Collections.Generic.List<string>();

                foreach (var trx in Transactions)
                {
                    // Records with a year outside 1900 to 2100 are skipped. This also keeps the
                    // DateTime constructor below from throwing on blank or corrupt entries.
                    if (trx.Year < 1900 || trx.Year > 2100)
                        continue;

                    var dt = new DateTime(trx.Year, trx.Month + 1, trx.Day, trx.Hour, trx.Minute, trx.Second);
                    var weight = string.Format("{0:0.0}{1}", DeviceBase.GetWeight(trx.StartWeight - trx.EndWeight, SimpleTimer.Config.ShowAsKg),
                                SimpleTimer.Config.ShowAsKg ? "kgs" : "lbs");
                    var fluid = string.Format("{0:0.0}ltrs", (trx.StartWeight - trx.EndWeight) / trx.Density);

                    // Each button calls back into GetTelemetry through window.external, passing
                    // itself and the record's TelemetryId.
                    var str = string.Format("<button onclick=\"window.external.getTelemetry(this, {0})\">", trx.TelemetryId);
                    str += dt.ToShortDateString() + " - " + dt.ToLongTimeString() + "<br /><br />";
                    str += string.Format("Car {0}<br />", WebUtility.HtmlEncode(trx.Number.ToString()));
                    str += WebUtility.HtmlEncode(trx.Event) + "<br />" + WebUtility.HtmlEncode(trx.Session) +"<br /><br />";
                    str += string.Format("{0:0.0}secs / {1} / {2}", trx.TimeTaken, weight, fluid);
                    str += "</button>";
                    trxList.Add(str);
                }

                Document.getElementById("TransactionList").innerHTML = string.Join(string.Empty, trxList);
                Document.getElementById("TransactionSummary").style.display = "block";

                // If no record passes the year filter, the default record has year 0. The check
                // below then prevents showing details.
                var newest = Transactions.FirstOrDefault(trx => trx.Year >= 1900 && trx.Year <= 2100);
                if (newest.Year >= 1900)
                {
                    GetTelemetry(null, newest.TelemetryId);
                }
            }
            else
            {
                Document.getElementById("TransactionList").innerHTML = string.Empty;
                Document.getElementById("TransactionSummary").style.display = "none";
            }

            
        }


        /// <summary>
        /// Saves the device's raw config bytes to a chosen .cfg file. Nothing is written on a
        /// non-OK status.
        /// </summary>
        public void GetConfig()
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "Config Files (*.cfg)|*.cfg";
            sfd.FileName = "SimpleTimer.cfg";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                (var statusCode, var response) = Helper.HttpGet("http://" + SimpleTimer.IpAddress + "/CONFIG");

                if (statusCode == HttpStatusCode.OK)
                {
                    File.WriteAllBytes(sfd.FileName, response);
                }
            }
        }

        /// <summary>
        /// Uploads a chosen .cfg file's bytes unchanged to /CONFIG. The device's response is
        /// ignored.
        /// </summary>
        public void SetConfig()
        {
            var sfd = new OpenFileDialog();
            sfd.Filter = "Config Files (*.cfg)|*.cfg";
            sfd.FileName = "SimpleTimer.cfg";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                var fileData = File.ReadAllBytes(sfd.FileName);
                Helper.HttpPost("http://" + SimpleTimer.IpAddress + "/CONFIG", fileData);
            }
        }


        /// <summary>
        /// Saves the raw transaction bytes, in the same layout that RefreshLogFile parses, to a
        /// chosen .log file.
        /// </summary>
        public void GetLog()
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "Log Files (*.log)|*.log";
            sfd.FileName = "SimpleTimer.Log";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                (var statusCode, var response) = Helper.HttpGet("http://" + SimpleTimer.IpAddress + "/TRANSACTIONS");

                if (statusCode == HttpStatusCode.OK)
                {
                    File.WriteAllBytes(sfd.FileName, response);
                }
            }
        }

        /// <summary>
        /// Posts a chosen .log file's bytes unchanged to /TRANSACTIONS. The response is ignored.
        /// </summary>
        public void SetLog()
        {
            var sfd = new OpenFileDialog();
            sfd.Filter = "Log Files (*.log)|*.log";
            sfd.FileName = "SimpleTimer.Log";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                var fileData = File.ReadAllBytes(sfd.FileName);
                Helper.HttpPost("http://" + SimpleTimer.IpAddress + "/TRANSACTIONS", fileData);
            }
        }

        /// <summary>
        /// Keeps at most one fill-timing window per device. A second call only focuses the open
        /// window.
        /// </summary>
        public void ShowPopout()
        {
            if (SimpleTimer.FillScreen == null)
            {
                SimpleTimer.FillScreen = new DeviceWindow(SimpleTimer, "FillScreen")
                {
                    Width = 640,
                    Height = 480,
                    Title = SimpleTimer.FriendlyName + " - Fill Timing",
                    ResizeMode = System.Windows.ResizeMode.CanResize,
                    MinWidth = 640,
                    MinHeight = 480
                };

                SimpleTimer.FillScreen.Show();
                // The Closed handler clears the reference, which lets the next call create a fresh
                // window.
                SimpleTimer.FillScreen.Closed += FillScreen_Closed;
            }
            else
            {
                SimpleTimer.FillScreen.Focus();
            }
        }

        /// <summary>
        /// Setting FillScreen to null is what allows ShowPopout to open a new window after this one
        /// is closed.
        /// </summary>
        private void FillScreen_Closed(object sender, EventArgs e)
        {
            SimpleTimer.FillScreen = null;
        }
    }
}

/*
 * Connects one fuel-timer device to the desktop app, working over HTTP calls to the device's
 * address. A config-change event fetches the CONFIG, repaints the config window and main list, and
 * (re)starts an Excel fill-time sync timer. Each keep-alive packet is read into a KEEPALIVE
 * snapshot and drawn into the config window and the fill screen on the UI dispatcher. A finished
 * transaction raises a tray balloon and is appended to an Excel worksheet found by the device
 * serial. The Excel sync settings come from per-serial registry values, which are re-read on every
 * timer tick. Rendering reads Config, so a config must already have been fetched.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using mshtml;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Application = Microsoft.Office.Interop.Excel.Application;
using Timer = System.Timers.Timer;
using Window = System.Windows.Window;

namespace Norvavan.Devices.SimpleTimer
{
    /// <summary>
    /// Device implementation for the simple timer; all its behaviour is driven by the base-class
    /// events it subscribes to in the constructor.
    /// </summary>
    internal class Device : DeviceBase
    {
        /// <summary>
        /// Last CONFIG received from the device. It is replaced as a whole on each successful
        /// config fetch, and every rendering and Excel conversion reads it.
        /// </summary>
        internal CONFIG Config;

        /// <summary>
        /// Config window; null until OpenDevice creates it and set back to null by Window_Closed,
        /// so a closed window is rebuilt on the next open.
        /// </summary>
        private DeviceWindow Window { get; set; }
        /// <summary>
        /// Most recent keep-alive snapshot; overwritten on every packet and read by both renderers
        /// and by the fill-time conversion.
        /// </summary>
        internal KEEPALIVE LiveData { get; set; }
        /// <summary>
        /// Stays null until a transaction has been fetched; later fetches overwrite it.
        /// </summary>
        internal TRANSACTION? LastTransaction { get; set; }
        /// <summary>
        /// One-shot timer for the Excel fill-time sync; null means no sync is running, and
        /// SetupFillSyncTimer only creates one in that state.
        /// </summary>
        private Timer FillSyncTimer { get; set; }
        /// <summary>
        /// Keeps the last-transaction panel from being rewritten on every keep-alive; reset to
        /// false whenever a new transaction arrives or the window opens.
        /// </summary>
        private bool LastTransactionDrawn { get; set; }

        /// <summary>
        /// Worksheet address such as "=Sheet1!B4"; an empty value disables the sync.
        /// </summary>
        private string FillTimeCell { get; set; }
        private int AutoSyncFillTime { get; set; }
        /// <summary>
        /// Seconds between sync ticks; defaults to 5 when the registry value is missing.
        /// </summary>
        private int SyncFrequency { get; set; }
        private int CarIndex { get; set; }
        /// <summary>
        /// Unit of the Excel cell value: 1 kgs, 2 lbs, 3 ltrs, anything else seconds.
        /// </summary>
        private int ValueFormat { get; set; }

        /// <summary>
        /// Set by Button_Click so the next config-window open jumps to page 2, then cleared by that
        /// handler.
        /// </summary>
        private bool ShowRequestFuel { get; set; }
        /// <summary>
        /// Copy of MainWindow.ShowAll taken each time the config window opens.
        /// </summary>
        internal bool SaveSystem { get; set; }
        public DeviceWindow FillScreen { get; internal set; }

        public Device(MainWindow.Device device, MainWindow main, string serialNo, string ipAddress, int version, string companyName) : base(
            DeviceType.SimpleTimer,
            device,
            main,
            serialNo,
            ipAddress,
            version,
            companyName
        )
        {
            OnConfigChange += Device_OnConfigChange;
            OnMessageReady += Device_OnMessageReady;
            OnKeepAlive += Device_OnKeepAlive;
            OnConfigWindowOpened += Device_OnConfigWindowOpened;
            OnStop += Device_OnStop;

            // Devices reporting a version below 10 are locked, and OpenDevice refuses to open
            // them. With the Version/10 display used in SetBrowserFields, version 9 shows as V0.9
            // and is locked, while 10 shows as V1 and is not.
            Locked = version < 10;
        }

        /// <summary>
        /// Pulls the device config; on any non-OK status nothing is changed, including the theme,
        /// button and sync timer.
        /// </summary>
        private void Device_OnConfigChange()
        {
            (System.Net.HttpStatusCode statusCode, CONFIG response) = Helper.HttpGet<CONFIG>($"http://{IpAddress}/CONFIG");
            if (statusCode == System.Net.HttpStatusCode.OK)
            {
                Config = response;
                FriendlyName = Config.DeviceName;

                Theme[0] = Config.ThemeR;
                Theme[1] = Config.ThemeG;
                Theme[2] = Config.ThemeB;

                // The form is an MSHTML document, so it is filled on the UI thread;
                // SetBrowserFields itself returns early when the window is not visible.
                MainWindow.Dispatcher.Invoke(SetBrowserFields);

                // The stored PIN string is turned into digits by subtracting '0' from each
                // character, so "1234" becomes [1,2,3,4]. Only a four-character value matching
                // Config.PinCode enables the "Fuel" button name; a missing value gives an empty
                // array and clears it.
                string pin = Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "Pin", null)?.ToString() ?? string.Empty;
                var values = pin.Select(x => (byte)x - (byte)'0').ToArray();
                if (values.Length == 4 && Config.PinCode != null && Config.PinCode[0] == values[0] && Config.PinCode[1] == values[1] && Config.PinCode[2] == values[2] && Config.PinCode[3] == values[3])
                {
                    ButtonName = "Fuel";
                }
                else
                {
                    ButtonName = string.Empty;
                }

                MainWindow.Dispatcher.Invoke(() => MainWindow.Refresh(Device));

                // Re-reads the registry sync settings; a timer is only created if none is already
                // running.
                SetupFillSyncTimer();
            }
        }

        /// <summary>
        /// Runs when the device signals a finished transaction. It fetches the transaction, shows
        /// it in the tray and appends it to the Excel sheet.
        /// </summary>
        private void Device_OnMessageReady()
        {
            (System.Net.HttpStatusCode statusCode, TRANSACTION response) = Helper.HttpGet<TRANSACTION>($"http://{IpAddress}/LASTTRANSACTION");
            if (statusCode == System.Net.HttpStatusCode.OK)
            {
                var text = $"{response.Number}, {response.Name}, {response.Team}";
                // Delivered weight is the drop in kilograms between start and end; 10 kg becomes
                // 22.05 lbs with this factor.
                var weight = response.StartWeight - response.EndWeight;
                var weightlb = weight * 2.204622;
                var message = $"{text}\r\nWeight: {weight:F2}kgs / {weightlb:F2}lbs\r\nLitres: {response.Ltrs:F3}\r\n{string.Format(@"Temperature: {0}'c", Math.Round(response.Temperature, 1))}";
                MainWindow.NotifyIcon.BalloonTipTitle = "Fuel transaction complete";
                MainWindow.NotifyIcon.BalloonTipText = message;
                MainWindow.NotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                MainWindow.NotifyIcon.ShowBalloonTip(1);

                // Append mode (clear=false) writes only this one transaction into the first empty
                // row of the serial's worksheet.
                SyncToExcel(Device.Type.SerialNo, new List<TRANSACTION> { response }, false, IpAddress);

                LastTransaction = response;
                // Marks the panel stale so the next keep-alive redraws it with this transaction.
                LastTransactionDrawn = false;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the keep-alive caller waits until both screens are
        /// updated.
        /// </summary>
        private void Device_OnKeepAlive(byte[] rawKeepAlive)
        {
            LiveData = Helper.ByteArrayToStructure<KEEPALIVE>(rawKeepAlive);

            // The live fields are only written while the config window is showing and its browser
            // exists.
            if (Window?.IsVisible == true && Browser != null)
            {
                MainWindow.Dispatcher.Invoke(SetLiveDataFields);
            }

            if (FillScreen != null)
            {
                MainWindow.Dispatcher.Invoke(SetFillScreen);
            }
        }

        /// <summary>
        /// Updates the fill screen's countdown, driver and progress bar. Any exception is
        /// swallowed, so a failure here never stops keep-alive processing.
        /// </summary>
        private void SetFillScreen()
        {
            try
            {
                var doc = (IHTMLDocument3)FillScreen.Web.Document;
                var progressbarColour = "green";
                // Percentage of the requested time already elapsed: FillTime 20 s with FillingTime
                // 5 s gives 25%. Overruns clamp to 100 and turn the bar red, as does a zero
                // FillTime with time elapsed, because the float division gives infinity.
                var progress = 100f / LiveData.FillTime * LiveData.FillingTime;
                if (progress > 100)
                {
                    progress = 100;
                    progressbarColour = "red";
                }

                // Remaining seconds, shown with one decimal; this goes negative once the fill
                // overruns the request.
                doc.getElementById("Time").innerHTML = string.Format(@"{0:0.0}", LiveData.FillTime - LiveData.FillingTime);
                doc.getElementById("Driver").innerText = Config.Drivers[LiveData.DriverIndex].Name;
                doc.getElementById("Team").innerText = Config.Drivers[LiveData.DriverIndex].Team;
                doc.getElementById("Progress_Bar").style.width = string.Format(@"{0}%", progress);
                doc.getElementById("Progress_Bar").style.backgroundColor = progressbarColour;
                doc.getElementById("Progress_Text").innerHTML = string.Format(@"Fill: {0:0}%", progress);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prepares a freshly opened config window. It reveals the settings when the stored PIN
        /// matches, fills the form, reloads the last transaction, and applies any pending page
        /// request.
        /// </summary>
        private void Device_OnConfigWindowOpened(WebBrowser browser, IHTMLDocument3 document)
        {
            string pin = Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "Pin", null)?.ToString() ?? string.Empty;
            var values = pin.Select(x => (byte)x - (byte)'0').ToArray();
            if (values.Length == 4 && Config.PinCode[0] == values[0] && Config.PinCode[1] == values[1] && Config.PinCode[2] == values[2] && Config.PinCode[3] == values[3])
            {
                // A matching PIN hides the PIN prompt and shows the settings section straight
                // away.
                Document.getElementById("PinArea").style.display = "none";
                Document.getElementById("Settings").style.display = "inline";
            }

            // The redraw flag is reset before the fetch, so the panel is drawn on the next
            // keep-alive even if the fetch fails.
            LastTransactionDrawn = false;
            SetBrowserFields();
            RefreshLastTransaction();
            browser.InvokeScript("SetSliderValue", Config.DefaultTime);

            SaveSystem = MainWindow.ShowAll;
            if (SaveSystem)
            {
                browser.InvokeScript("ShowSystem");
            }

            if (ShowRequestFuel)
            {
                browser.InvokeScript("SetPage", 2);
                ShowRequestFuel = false;
            }
        }

        /// <summary>
        /// Tears down everything the device owns: the sync timer, the fill screen and the config
        /// window. Window_Closed then clears Window.
        /// </summary>
        private void Device_OnStop()
        {
            if (FillSyncTimer != null)
            {
                FillSyncTimer.Stop();
                FillSyncTimer = null;
            }

            if (FillScreen != null)
            {
                FillScreen.Close();
                FillScreen = null;
            }

            Window?.Close();
        }

        /// <summary>
        /// Returns true only when it created a new window. It returns false when locked or when a
        /// window already existed, and Button_Click depends on that distinction.
        /// </summary>
        internal override bool OpenDevice(MainWindow mainWindow, MainWindow.Device device)
        {
            if (Locked) { return false; }

            var result = false;
            if (Window == null)
            {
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
                    MaxHeight = 1000,
                };
                Window.Closed += Window_Closed;

                result = true;
            }

            Window.Show();
            Window.Focus();
            // The native handle of the WPF window is passed to SetForegroundWindow so the window
            // comes in front of other applications, not just gets focus.
            WindowInteropHelper helper = new WindowInteropHelper(Window);
            Helper.SetForegroundWindow(helper.Handle);

            return result;
        }

        internal override object GetScriptObject(DeviceWindow window, WebBrowser browser)
        {
            return new ScriptMethods(this, window, browser);
        }

        /// <summary>
        /// Byte size of the marshaled KEEPALIVE structure, the layout Device_OnKeepAlive reads each
        /// packet into.
        /// </summary>
        internal override int GetKeepAliveSize()
        {
            return Marshal.SizeOf(typeof(KEEPALIVE));
        }

        #region Events

        private void Window_Closed(object sender, EventArgs e)
        {
            Window = null;
        }

        #endregion Events

        #region Private Methods

        /// <summary>
        /// Writes the live fill state into two matching panels (Dash_ and Request_) of the config
        /// window. Fuel amounts are estimated from time: litres = seconds × Alps and kg = litres ×
        /// density. With Alps 1.5 and 10 s filled this gives 15 L; at density 0.745 that is 11.2
        /// kg.
        /// </summary>
        private void SetLiveDataFields()
        {
            Window.Document.getElementById("DashSession").innerText = Config.Session;
            Window.Document.getElementById("DashEvent").innerText = Config.Event;
            var alps = Config.Alps;
            var progressbarColour = "green";
            var progress = 100f / LiveData.FillTime * LiveData.FillingTime;
            if (progress > 100)
            {
                progress = 100;
                progressbarColour = "red";
            }

            var currentLtrs = LiveData.FillingTime * alps;
            var currentKgs = currentLtrs * LiveData.Density;

            var requestedLtrs = LiveData.FillTime * alps;
            var requestedKgs = requestedLtrs * LiveData.Density;

            Window.Document.getElementById("Dash_Request_CarNumber").innerHTML = Config.Drivers[LiveData.DriverIndex].Number.ToString();
            Window.Document.getElementById("Dash_Request_Driver").innerText = Config.Drivers[LiveData.DriverIndex].Name;
            Window.Document.getElementById("Dash_Request_Team").innerText = Config.Drivers[LiveData.DriverIndex].Team;
            Window.Document.getElementById("Dash_Request_ProgressBar").style.width = string.Format(@"{0}%", progress);
            Window.Document.getElementById("Dash_Request_ProgressBar").style.backgroundColor = progressbarColour;
            Window.Document.getElementById("Dash_Request_Milliseconds").innerHTML = string.Format(@"{0:0.0}", LiveData.FillingTime);
            Window.Document.getElementById("Dash_Request_Time").innerHTML = string.Format(@"{0:0.0}", LiveData.FillTime);
            Window.Document.getElementById("Dash_Request_CurrentKgs").innerHTML = string.Format(@"{0:0.0}", currentKgs);
            Window.Document.getElementById("Dash_Request_CurrentLbs").innerHTML = string.Format(@"{0:0.0}", Helper.Kgs2Lbs(currentKgs));
            Window.Document.getElementById("Dash_Request_CurrentLtrs").innerHTML = string.Format(@"{0:0.0}", currentLtrs);
            Window.Document.getElementById("Dash_Request_RequestedKgs").innerHTML = string.Format(@"{0:0.0}", requestedKgs);
            Window.Document.getElementById("Dash_Request_RequestedLbs").innerHTML = string.Format(@"{0:0.0}", Helper.Kgs2Lbs(requestedKgs));
            Window.Document.getElementById("Dash_Request_RequestedLtrs").innerHTML = string.Format(@"{0:0.0}", requestedLtrs);

            // The last-transaction panel is hidden until one exists. It is drawn once per new
            // transaction, and only when the year is at least 1900.
            Window.Document.getElementById("DashLastTransaction").style.display = LastTransaction == null ? "none" : "block";
            if (LastTransaction != null && !LastTransactionDrawn && LastTransaction.Value.Year >= 1900)
            {
                // The transaction's month is zero-based, hence the +1 when building the DateTime.
                var date = new DateTime(LastTransaction.Value.Year, LastTransaction.Value.Month + 1, LastTransaction.Value.Day, LastTransaction.Value.Hour, LastTransaction.Value.Minute, LastTransaction.Value.Second);
                var delivered = $"{GetWeight(LastTransaction.Value.StartWeight - LastTransaction.Value.EndWeight, Config.ShowAsKg):0.0}";
                // Delivered litres are the kilogram difference divided by the transaction's own
                // density, not the live density.
                var deliveredLtrs = $"{(LastTransaction.Value.StartWeight - LastTransaction.Value.EndWeight) / LastTransaction.Value.Density:0.0}";
                Window.Document.getElementById("DashLTDateTime").innerHTML = $@"{date.ToShortDateString()} {date.ToShortTimeString()}";
                Window.Document.getElementById("DashLTCar").innerHTML = LastTransaction.Value.Number.ToString();
                Window.Document.getElementById("DashLTDriver").innerText = LastTransaction.Value.Name;
                Window.Document.getElementById("DashLTRequested").innerHTML = $"{LastTransaction.Value.RequestTime:0.0}";
                Window.Document.getElementById("DashLTActual").innerHTML = $"{LastTransaction.Value.TimeTaken:0.0}";
                Window.Document.getElementById("DashLTDelivered").innerHTML = $"{delivered}{(Config.ShowAsKg ? "kgs" : "lbs")} / {deliveredLtrs}ltrs";
                LastTransactionDrawn = true;
            }

            Window.Document.getElementById("Request_CarNumber").innerHTML = Config.Drivers[LiveData.DriverIndex].Number.ToString();
            Window.Document.getElementById("Request_Driver").innerText = Config.Drivers[LiveData.DriverIndex].Name;
            Window.Document.getElementById("Request_Team").innerText = Config.Drivers[LiveData.DriverIndex].Team;
            Window.Document.getElementById("Request_ProgressBar").style.width = string.Format(@"{0}%", progress);
            Window.Document.getElementById("Request_ProgressBar").style.backgroundColor = progressbarColour;
            Window.Document.getElementById("Request_Milliseconds").innerHTML = string.Format(@"{0:0.0}", LiveData.FillingTime);
            Window.Document.getElementById("Request_Time").innerHTML = string.Format(@"{0:0.0}", LiveData.FillTime);
            Window.Document.getElementById("Request_CurrentKgs").innerHTML = string.Format(@"{0:0.0}", currentKgs);
            Window.Document.getElementById("Request_CurrentLbs").innerHTML = string.Format(@"{0:0.0}", Helper.Kgs2Lbs(currentKgs));
            Window.Document.getElementById("Request_CurrentLtrs").innerHTML = string.Format(@"{0:0.0}", currentLtrs);
            Window.Document.getElementById("Request_RequestedKgs").innerHTML = string.Format(@"{0:0.0}", requestedKgs);
            Window.Document.getElementById("Request_RequestedLbs").innerHTML = string.Format(@"{0:0.0}", Helper.Kgs2Lbs(requestedKgs));
            Window.Document.getElementById("Request_RequestedLtrs").innerHTML = string.Format(@"{0:0.0}", requestedLtrs);

            ((IHTMLInputElement)Window.Document.getElementById("EstimateFuelTemperature")).value = string.Format(@"{0:0.0}", GetTemperature(Config.FuelTemperature, Config.ShowAsC));
            ((IHTMLInputElement)Window.Document.getElementById("EstimateFuelDensity")).value = (LiveData.Density * 1000).ToString("F1");
            ((IHTMLInputElement)Window.Document.getElementById("FuelDensityCurrent")).value = (LiveData.Density * 1000).ToString("F1");
            Browser.InvokeScript("SetDensity", Config.FuelTemperature, LiveData.Density);

            ((IHTMLInputElement)Window.Document.getElementById("VoltageCurrent")).value = string.Format(@"{0:0.0}", LiveData.Voltage);
            // VoltageActual is seeded from the live reading only while it still shows "0.0", so a
            // value the user typed is not overwritten by later keep-alives.
            if (((IHTMLInputElement)Window.Document.getElementById("VoltageActual")).value == "0.0")
            {
                ((IHTMLInputElement)Window.Document.getElementById("VoltageActual")).value = ((IHTMLInputElement)Window.Document.getElementById("VoltageCurrent")).value;
            }
        }

        /// <summary>
        /// Fetches the device's last transaction and marks it for redraw; returns whether the
        /// request succeeded.
        /// </summary>
        private bool RefreshLastTransaction()
        {
            (System.Net.HttpStatusCode statusCode, TRANSACTION response) = Helper.HttpGet<TRANSACTION>($"http://{IpAddress}/LASTTRANSACTION");
            if (statusCode == System.Net.HttpStatusCode.OK)
            {
                LastTransaction = response;
                LastTransactionDrawn = false;
            }

            return statusCode == System.Net.HttpStatusCode.OK;
        }

        /// <summary>
        /// Loads the Excel sync settings for this serial from the registry. The DWORD values are
        /// unboxed with (int?) casts, and missing ones become 0, except SyncFrequency, which
        /// becomes 5.
        /// </summary>
        private void RefreshExcelSyncConfig()
        {
            FillTimeCell = Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "FillTimeCell", null)?.ToString() ?? string.Empty;
            AutoSyncFillTime = ((int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "AutoSyncFillTime", null)).GetValueOrDefault();
            SyncFrequency = ((int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "SyncFrequency", null)) ?? 5;
            CarIndex = ((int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "CarIndex", null)).GetValueOrDefault();
            ValueFormat = ((int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "ValueFormat", null)).GetValueOrDefault();
        }

        /// <summary>
        /// Starts the sync only when no timer exists, a cell is configured and the frequency is
        /// positive. AutoReset is off, so each tick must restart the timer itself, e.g. 5 s gives a
        /// 5000 ms one-shot.
        /// </summary>
        private void SetupFillSyncTimer()
        {
            RefreshExcelSyncConfig();
            if (FillSyncTimer == null && !string.IsNullOrEmpty(FillTimeCell) && SyncFrequency > 0)
            {
                FillSyncTimer = new Timer(SyncFrequency * 1000);
                FillSyncTimer.Elapsed += FillSyncTimer_Tick;
                FillSyncTimer.AutoReset = false;
                FillSyncTimer.Start();
            }
        }

        /// <summary>
        /// One sync pass. It reads the configured cell, converts its value to fill seconds,
        /// optionally posts a fuel request, colours the cell, and restarts the timer. Settings are
        /// re-read every tick, so registry edits take effect without a restart.
        /// </summary>
        private void FillSyncTimer_Tick(object sender, EventArgs e)
        {
            RefreshExcelSyncConfig();
            // Clearing the cell or setting the frequency to 0 stops the timer and nulls it, which
            // lets a later config change start it again.
            if (string.IsNullOrEmpty(FillTimeCell) || SyncFrequency == 0)
            {
                FillSyncTimer.Stop();
                FillSyncTimer = null;
                return;
            }

            FillSyncTimer.Stop();
            // The interval is updated while stopped, so the next restart uses the latest
            // frequency.
            FillSyncTimer.Interval = SyncFrequency * 1000;
            // 99.9 is what gets shown and used when the cell cannot be read.
            var fillTime = 99.9f;
            var suffix = "s";
            // "=Sheet1!B4" is trimmed of '=' and split into ["Sheet1","B4"]: the sheet name used
            // for the lookup, then the cell address.
            var cells = FillTimeCell.Trim('=').Split('!');
            (Application app, Worksheet sheet) = Helper.FindExcelWorksheet(cells[0]);
            var value = 99.9f;
            if (sheet != null)
            {
                try
                {
                    // A parsed value turns the cell orange. A successful post later turns it
                    // green, and every other outcome ends red.
                    if (float.TryParse(sheet.Range[cells[1]].Value.ToString(), out value))
                    {
                        SetExcelCellColour(sheet, cells[1], XlRgbColor.rgbOrange);
                        var alps = Config.Alps;
                        var density = LiveData.Density;
                        // Converts the cell value to seconds of filling. Kilograms give kg /
                        // density / Alps, so 15 kg at density 0.75 and Alps 1.5 is 20 L, or 13.3
                        // s. Pounds first go through SetWeight before the same division, and
                        // litres divide by Alps only, so 30 L gives 20 s.
                        switch (ValueFormat)
                        {
                            case 1:
                                suffix = "kgs";
                                fillTime = value / density / alps;
                                break;
                            case 2:
                                suffix = "lbs";
                                fillTime = SetWeight(value, false) / density / alps;
                                break;
                            case 3:
                                suffix = "ltrs";
                                fillTime = value / alps;
                                break;
                            default:
                                suffix = "s";
                                fillTime = value;
                                break;

                        }

                        if (AutoSyncFillTime != 0)
                        {
                            // The request targets the configured car, rounds the time to 0.1 s and
                            // is sent unlocked; the structure is serialised to raw bytes for the
                            // POST.
                            var request = new FUELREQUEST { CarIndex = CarIndex, FillTime = (float)Math.Round(fillTime, 1), Lock = 0 };
                            byte[] requestBytes = Helper.StructureToByteArray(request);
                            (System.Net.HttpStatusCode statusCode, byte[] response) = Helper.HttpPost<byte[]>(url: $"http://{IpAddress}/FUELREQUEST", postObject: requestBytes);
                            if (statusCode == System.Net.HttpStatusCode.OK)
                            {
                                SetExcelCellColour(sheet, cells[1], XlRgbColor.rgbGreen);
                                Browser?.Dispatcher.Invoke(() => { Browser.InvokeScript("SetExcelTime", value, suffix); });
                                // On success the timer restarts here and the method returns early,
                                // so the red colouring below is skipped.
                                FillSyncTimer.Start();
                                return;
                            }
                        }
                    }
                }
                catch (Exception) { }

                // Reached after a parse failure, an exception, disabled auto-sync, or a non-OK
                // response. SetExcelCellColour does nothing when auto-sync is off.
                SetExcelCellColour(sheet, cells[1], XlRgbColor.rgbRed);
            }

            // The browser always shows the raw cell value with its unit, not the converted
            // seconds.
            Browser?.Dispatcher.Invoke(() => { Browser.InvokeScript("SetExcelTime", value, suffix); });
            // The timer restarts even when the worksheet was not found, so polling continues until
            // the settings disable it.
            FillSyncTimer.Start();
        }

        /// <summary>
        /// Colouring only happens when auto-sync is enabled, and Excel errors are ignored.
        /// TintAndShade 0.8 lightens the fill so the cell text stays readable.
        /// </summary>
        private void SetExcelCellColour(Worksheet worksheet, string address, XlRgbColor colour)
        {
            if (AutoSyncFillTime != 0)
            {
                try
                {
                    worksheet.Range[address].Interior.Color = colour;
                    worksheet.Range[address].Interior.TintAndShade = 0.8;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Sets the page request first, so a newly created window jumps to page 2 in its open
        /// handler. If OpenDevice returns false, the page is switched on the existing browser
        /// directly.
        /// </summary>
        internal override void Button_Click(object sender, RoutedEventArgs e)
        {
            ShowRequestFuel = true;
            if (!OpenDevice(MainWindow, Device))
            {
                Browser.InvokeScript("SetPage", 2);
            }
        }

        /// <summary>
        /// Writes transactions into a worksheet found by serial, in a table headed by a "Fill #"
        /// cell. With clear=true the list is rewritten from the first data row and the listed
        /// columns of any later rows are emptied. With clear=false the first transaction goes into
        /// the first row whose column A is empty, continuing that event and session's fill
        /// numbering.
        /// </summary>
        public static void SyncToExcel(string serial, List<TRANSACTION> transactions, bool clear, string ipAddress)
        {
            (Application app, Worksheet sheet) = Helper.FindExcelWorksheet(serial);
            if (sheet != null)
            {
                try
                {
                    // Setting Interactive to false locks out user edits during the write; if Excel
                    // rejects the call, it waits a second and tries again.
                    while (app.Interactive)
                    {
                        try
                        {
                            app.Interactive = false;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(1000);
                        }
                    }

                    // Only the first "Fill #" header within A1:AZ500, matched as the whole cell
                    // without case, anchors the table.
                    var start = sheet.Range["A1", "AZ500"].Find("Fill #", LookIn: XlFindLookIn.xlValues, LookAt: XlLookAt.xlWhole, SearchOrder: XlSearchOrder.xlByRows, SearchDirection: XlSearchDirection.xlNext, MatchCase: false);
                    if (start == null) { return; }

                    var columnsToClear = new[] { "Fill #", "Date/Time", "Driver", "Event", "Session", "Requested Time", "Time", "Delivered Kg", "Delivered Lb", "Litres", "Temperature 'C", "Temperature 'F", "Density", "Flowrate" };
                    Range startCell = sheet.Cells[start.Row, 1];
                    // The block runs from the header row down 201 rows and across 50 columns. It
                    // is read as one 1-based array where row 1 is the header and rows 2 to 201 are
                    // data.
                    Range endCell = sheet.Cells[start.Row + 201, 50];
                    var excelRange = sheet.Range[startCell, endCell];
                    object[,] cells = excelRange.FormulaR1C1;
                    var current = 1;
                    var curEvent = "";
                    var curSession = "";
                    for (var i = 2; i < 202; i++)
                    {
                        // In clear mode, row i takes transactions[i-2], or null past the end of
                        // the list. In append mode, only a row whose first column is empty takes
                        // the first transaction; the others are null.
                        var trans = clear ? i - 2 < transactions.Count ? transactions[i - 2] : (TRANSACTION?)null : cells[i, 1].ToString() == string.Empty ? transactions.First() : (TRANSACTION?)null;
                        var strEvent = trans?.Event ?? string.Empty;
                        var strSession = trans?.Session ?? string.Empty;
                        // Fill # restarts at 1 whenever the event or session differs from the row
                        // above.
                        if (trans != null && (strEvent != curEvent || strSession != curSession))
                        {
                            current = 1;
                        }

                        for (var j = 1; j < 50; j++)
                        {
                            var columnName = cells[1, j]?.ToString();
                            // Only the known transaction columns are cleared, so other columns in
                            // the table keep their contents.
                            if (clear && trans == null && columnsToClear.Any(x => x == columnName))
                            {
                                cells[i, j] = null;
                            }

                            // Existing rows in append mode only track the running event, session
                            // and count. After three rows of the same event and session, the new
                            // row gets Fill # 4.
                            if (!clear && trans == null)
                            {
                                if (columnName == "Event" && curEvent != cells[i, j].ToString())
                                {
                                    curEvent = cells[i, j].ToString();
                                    current = 1;
                                }

                                if (columnName == "Session" && curSession != cells[i, j].ToString())
                                {
                                    curSession = cells[i, j].ToString();
                                    current = 1;
                                }
                            }
                            else if (trans != null)
                            {
                                switch (columnName)
                                {
                                    case "Fill #":
                                        cells[i, j] = current;
                                        break;

                                    case "Date/Time":
                                        DateTime? dt = null;
                                        // Years outside 1901 to 2099 leave the Date/Time cell
                                        // empty rather than throwing.
                                        if (trans.Value.Year > 1900 && trans.Value.Year < 2100)
                                        {
                                            dt = new DateTime(trans.Value.Year, trans.Value.Month + 1, trans.Value.Day, trans.Value.Hour, trans.Value.Minute, trans.Value.Second);
                                        }

                                        cells[i, j] = dt;

                                        break;

                                    case "Driver":
                                        cells[i, j] = $"{trans.Value.Number}, {trans.Value.Name}, {trans.Value.Team}";
                                        break;

                                    case "Event":
                                        cells[i, j] = trans.Value.Event;
                                        curEvent = strEvent;
                                        break;

                                    case "Session":
                                        cells[i, j] = trans.Value.Session;
                                        curSession = strSession;
                                        break;

                                    case "Requested Time":
                                        cells[i, j] = trans.Value.RequestTime;
                                        break;

                                    case "Time":
                                        cells[i, j] = trans.Value.TimeTaken;
                                        break;

                                    case "Delivered Lb":
                                        cells[i, j] = Helper.Kgs2Lbs(trans.Value.StartWeight - trans.Value.EndWeight);
                                        break;

                                    case "Delivered Kg":
                                        cells[i, j] = trans.Value.StartWeight - trans.Value.EndWeight;
                                        break;

                                    case "Litres":
                                        cells[i, j] = trans.Value.Ltrs;
                                        break;

                                    case "Temperature 'C":
                                        cells[i, j] = trans.Value.Temperature;
                                        break;

                                    case "Temperature 'F":
                                        cells[i, j] = Helper.C2F(trans.Value.Temperature);
                                        break;

                                    case "Density":
                                        cells[i, j] = trans.Value.Density;
                                        break;

                                    case "Flowrate":
                                        // Flow rate in litres per second of actual fill time.
                                        cells[i, j] = trans.Value.Ltrs / trans.Value.TimeTaken;
                                        break;
                                }
                            }

                        }

                        // Append mode writes exactly one row and stops.
                        if (!clear && trans != null) { break; }

                        current++;
                    }

                    // The whole array is written back in one COM call; the finally block restores
                    // Interactive even after the early return when no header is found.
                    excelRange.FormulaR1C1 = cells;
                }
                finally
                {
                    app.Interactive = true;
                }
            }
        }

        /// <summary>
        /// Fills the config form from Config and the registry: three car entries, the default time
        /// plus five quick-fill tiles, 40 density entries, device details and the Excel sync
        /// settings. It returns early when the window is not visible.
        /// </summary>
        private void SetBrowserFields()
        {
            // Display units indexed by QuickFillType, in the same order as the Excel ValueFormat
            // codes.
            string[] formats = {"s", "kgs", "lbs", "ltrs"};

            if (Window?.IsVisible != true) return; // Don't set fields if the window isn't open
            SetBrowserValue<IHTMLInputElement>(Document, "RaceEvent", Config.Event);
            SetBrowserValue<IHTMLInputElement>(Document, "RaceSession", Config.Session);
            for (var i = 0; i < 3; i++)
            {
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}Number", Config.Drivers[i].Number.ToString());
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}DriverName", Config.Drivers[i].Name);
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}TeamName", Config.Drivers[i].Team);
                SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}Capacity", $"{Config.Drivers[i].Capacity:0.0}");

                // Names and teams are HTML-encoded because this tile is written through innerHTML,
                // unlike the form inputs above.
                Document.getElementById($"Car{i + 1}").children[0].innerHTML = $"{Config.Drivers[i].Number}<br />{System.Net.WebUtility.HtmlEncode(Config.Drivers[i].Name)}<br />{System.Net.WebUtility.HtmlEncode(Config.Drivers[i].Team)}";
            }

            SetBrowserValue<IHTMLInputElement>(Document, "FillTime", $"{Config.DefaultTime:0.0}");
            // The first quick-fill tile shows the default time, so the configured quick fills
            // start at tile index 1.
            Document.getElementById("QuickFills").children[0].children[0].children[1].innerHTML = $"{Config.DefaultTime:0.0}<span>s</span>";
            for (var i = 0; i < 5; i++)
            {
                SetBrowserValue<IHTMLInputElement>(Document, $"Quick{i + 1}", $"{Config.QuickFill[i]:0.0}");
                SetBrowserValue<IHTMLSelectElement>(Document, $"Quick{i + 1}Type", Config.QuickFillType[i]);
                Document.getElementById("QuickFills").children[i + 1].children[0].children[1].innerHTML = $"{Config.QuickFill[i]:0.0}<span>{formats[(int)Config.QuickFillType[i]]}</span>";
            }

            for (var i = 0; i < 40; i++)
            {
                SetBrowserValue<IHTMLInputElement>(Document, $"FuelDensity{i + 1}", $"{Config.Settings.FuelDensity[i]:0.0}");
            }

            SetBrowserValue<IHTMLInputElement>(Document, "SerialNumber", SerialNo);
            // The version is shown in tenths: 12 is displayed as V1.2.
            SetBrowserValue<IHTMLInputElement>(Document, "DeviceType", $"{Id} V{(decimal)Version / 10}");
            SetBrowserValue<IHTMLInputElement>(Document, "DeviceName", Config.DeviceName);
            SetBrowserValue<IHTMLInputElement>(Document, "DateTime", DateTime.Now.ToShortDateString() + @" " + DateTime.Now.ToShortTimeString());
            SetBrowserValue<IHTMLInputElement>(Document, "FuelTemp", $"{Config.FuelTemperature:0.0}");
            SetBrowserValue<IHTMLInputElement>(Document, "AvgFlowRate", $"{Config.Alps:0.00}");
            SetBrowserValue<IHTMLSelectElement>(Document, "TemperatureUnits", Config.ShowAsC ? 0 : 1);
            SetBrowserValue<IHTMLSelectElement>(Document, "WeightUnits", Config.ShowAsKg ? 0 : 1);
            SetBrowserValue<IHTMLSelectElement>(Document, "EnableWifi", Config.EnableWifi ? 1 : 0);
            SetBrowserValue<IHTMLSelectElement>(Document, "LockFill", Config.LockFill ? 1 : 0);
            SetBrowserValue<IHTMLInputElement>(Document, "ThemeRed", $@"{Config.ThemeR}");
            SetBrowserValue<IHTMLInputElement>(Document, "ThemeGreen", $@"{Config.ThemeG}");
            SetBrowserValue<IHTMLInputElement>(Document, "ThemeBlue", $@"{Config.ThemeB}");
            // The PIN inputs are only masked with "*"; the real digits are never put into the
            // form.
            SetBrowserValue<IHTMLInputElement>(Document, "Pin1", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "Pin2", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "Pin3", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "Pin4", "*");
            SetBrowserValue<IHTMLInputElement>(Document, "ExcelFillTimeCell", Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "FillTimeCell", null)?.ToString() ?? string.Empty);
            SetBrowserValue<IHTMLSelectElement>(Document, "ExcelAutoSyncFillTime", (int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "AutoSyncFillTime", null) ?? 0);
            SetBrowserValue<IHTMLInputElement>(Document, "ExcelSyncFrequency", Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "SyncFrequency", null)?.ToString() ?? "5");
            SetBrowserValue<IHTMLSelectElement>(Document, "ExcelCarIndex", (int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "CarIndex", null) ?? 0);
            SetBrowserValue<IHTMLSelectElement>(Document, "ExcelValueFormat", (int?)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\{SerialNo}", "ValueFormat", null) ?? 0);
            SetBrowserValue<IHTMLInputElement>(Document, "SystemVoltageMultiplier", $"{Config.Settings.VoltageMultiplier:0.0000}");
            Browser.InvokeScript("SetFormats");
            Browser.InvokeScript("SetFlowRate", Config.Alps);
        }

        #endregion Private Methods
    }
}

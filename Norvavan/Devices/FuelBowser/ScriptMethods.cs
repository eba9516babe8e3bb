/*
 * Lets an HTML settings page, hosted in a WPF WebBrowser inside a device window, read and write a
 * fuel bowser's configuration, calibrate it, and browse or export its transaction log. Each public
 * method is meant to be called from page script: it reads form elements from Document, talks to
 * the bowser over plain HTTP at FuelBowser.IpAddress, and writes results back into the page or
 * shows a message box. Calibration calls such as zerotare, weight, temperature and voltage only
 * fill the System* form fields from the device reply; those values reach FuelBowser.Config only
 * when SaveChanges later runs with SaveSystem set. RefreshLogFile must run before ShowLogDetails,
 * because it fills the Transactions list that ShowLogDetails indexes into.
 */
using EPPlus = OfficeOpenXml;

using mshtml;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Runtime.InteropServices;

using Drawing = System.Drawing;
using MessageBox = System.Windows.MessageBox;
using WebBrowser = System.Windows.Controls.WebBrowser;

namespace Norvavan.Devices.FuelBowser
{
    /// <summary>
    /// COM visibility lets page script reach these public methods through window.external, which is
    /// how the log buttons built in RefreshLogFile call ShowLogDetails.
    /// </summary>
    [ComVisible(true)]
    public class ScriptMethods : ScriptMethodBase
    {
        /// <summary>
        /// The same device object handed to the base class, kept under its concrete type so Config,
        /// SerialNo, IpAddress and Theme can be reached; the constructor's cast throws if a
        /// different DeviceBase subtype is passed.
        /// </summary>
        internal readonly Device FuelBowser;
        /// <summary>
        /// Decoded log records, stored with the last record in the HTTP response at index 0.
        /// RefreshLogFile fills it and ShowLogDetails reads it by the button index.
        /// </summary>
        internal List<TRANSACTION> Transactions { get; set; }

        internal ScriptMethods(DeviceBase device, DeviceWindow window, WebBrowser browser) : base(device, window, browser)
        {
            // A plain cast, not "as", so a mismatched device fails at construction rather than on
            // the first script call.
            FuelBowser = (Device)device;
        }

        /// <summary>
        /// Unlocks the settings area when the typed PIN matches the four stored PIN digits, and
        /// remembers the PIN in the current user's registry under a key named by the device serial
        /// number.
        /// </summary>
        public void CheckPin(string pinCode)
        {
            // A null or short input is replaced by a four-character non-digit placeholder so the
            // digit conversion and the length check below still run without throwing.
            if (pinCode == null || pinCode.Length < 4) pinCode = "xxxx";
            // Each character becomes its offset from '0', so "1234" gives {1,2,3,4}; any other
            // character gives a value outside 0–9.
            int[] code = pinCode.Select(x => (byte)x - '0').ToArray();
            // Only input of exactly four characters can match; a five-digit entry fails the length
            // test even if its first four digits are right. No message is shown on a mismatch.
            if (code.Length == 4 && FuelBowser.Config.PinCode[0] == code[0] && FuelBowser.Config.PinCode[1] == code[1] && FuelBowser.Config.PinCode[2] == code[2] && FuelBowser.Config.PinCode[3] == code[3])
            {
                // Hiding the PIN panel and showing the settings panel is the only unlock step;
                // nothing else in this class checks the PIN.
                Document.getElementById("PinArea").style.display = "none";
                Document.getElementById("Settings").style.display = "inline";
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelBowser.SerialNo, "Pin", pinCode);
            }
        }

        /// <summary>
        /// Reads every form field into FuelBowser.Config, derives the density table and raw scale
        /// thresholds, optionally applies system calibration fields, then POSTs the whole CONFIG
        /// structure to the device. Any exception from a missing element, a failed cast or the HTTP
        /// call is shown in a message box and the window is closed.
        /// </summary>
        public void SaveChanges()
        {
            try
            {
                // Text fields are cut by Helper.MaxLen to fixed lengths (63 for names, 30 for the
                // session and device name), which keeps them within the limits this code sets for
                // the CONFIG fields.
                FuelBowser.Config.EventId = Helper.ToInt(((HTMLSelectElement)Document.getElementById("RaceEvent")).value);
                FuelBowser.Config.CustomEventName = Helper.MaxLen(((HTMLInputElement)Document.getElementById("CustomEventName")).value, 63);
                FuelBowser.Config.Session = Helper.MaxLen(((HTMLInputElement)Document.getElementById("RaceSession")).value, 30);

                // Exactly three car/driver slots are read, from elements Car1… to Car3…, into
                // Drivers[0..2].
                for (int i = 0; i < 3; i++)
                {
                    FuelBowser.Config.Drivers[i].Number = Helper.ToInt(((HTMLInputElement)Document.getElementById($"Car{i + 1}Number")).value);
                    FuelBowser.Config.Drivers[i].Name = Helper.MaxLen(((HTMLInputElement)Document.getElementById($"Car{i + 1}DriverName")).value, 63);
                    FuelBowser.Config.Drivers[i].Team = Helper.MaxLen(((HTMLInputElement)Document.getElementById($"Car{i + 1}TeamName")).value, 63);
                    FuelBowser.Config.Drivers[i].Capacity = Helper.ToFloat(((HTMLInputElement)Document.getElementById($"Car{i + 1}Capacity")).value);
                }

                // The page script reports the temperature unit shown on the page; it picks which
                // pair of density inputs is read as the two anchor points.
                bool fahrenheit = (int)Browser.InvokeScript("GetTemperatureUnit") == 1;                // 0 = C, 1 = F
                float maxD = Helper.ToFloat(((HTMLInputElement)Document.getElementById($"FuelDensity{(fahrenheit ? 9 : 10)}")).value);
                float minD = Helper.ToFloat(((HTMLInputElement)Document.getElementById($"FuelDensity{(fahrenheit ? 27 : 35)}")).value);
                // The 40-entry density table is a straight line through the two entered values:
                // maxD lands at index 9 and minD at index 34, with 25 steps between them, and the
                // rest is extended at the same slope. For maxD 760 and minD 735, interval is 1 and
                // start is 769, so the table runs 769 at index 0, 760 at 9, 735 at 34, down to 730
                // at 39.
                float interval = (maxD - minD) / 25;
                float start = maxD + 9 * interval;
                for (int i = 0; i <= 39; i++)
                {
                    FuelBowser.Config.Settings.FuelDensity[i] = start - i * interval;
                }

                FuelBowser.Config.Settings.StabilisationA = Helper.ToInt(((HTMLInputElement)Document.getElementById("StabilisationThresholdA")).value);
                FuelBowser.Config.Settings.StabilisationB = Helper.ToInt(((HTMLInputElement)Document.getElementById("StabilisationThresholdB")).value);

                // SetWeight converts from the page's display unit using ShowAsKg as it stands
                // before the WeightUnits select is read further down, so the thresholds are read
                // in the unit the page was showing when it was filled in.
                var max = DeviceBase.SetWeight(Helper.ToFloat(((HTMLInputElement)Document.getElementById("FullCapacity")).value), FuelBowser.Config.ShowAsKg);
                var low = DeviceBase.SetWeight(Helper.ToFloat(((HTMLInputElement)Document.getElementById("LowWarning")).value), FuelBowser.Config.ShowAsKg);
                var empty = DeviceBase.SetWeight(Helper.ToFloat(((HTMLInputElement)Document.getElementById("TankEmpty")).value), FuelBowser.Config.ShowAsKg);

                // Thresholds are stored as raw scale counts: raw = Divisor × weight + Zerotare.
                // With Divisor 100, Zerotare 5000 and a 50 kg entry, Max becomes 10000. The
                // Divisor and Zerotare used here are the ones in Config before the system block
                // below runs.
                FuelBowser.Config.Settings.Max = (int)(FuelBowser.Config.Settings.Divisor * max + FuelBowser.Config.Settings.Zerotare);
                FuelBowser.Config.Settings.Low = (int)(FuelBowser.Config.Settings.Divisor * low + FuelBowser.Config.Settings.Zerotare);
                FuelBowser.Config.Settings.Empty = (int)(FuelBowser.Config.Settings.Divisor * empty + FuelBowser.Config.Settings.Zerotare);

                FuelBowser.Config.DeviceName = Helper.MaxLen(((HTMLInputElement)Document.getElementById("DeviceName")).value, 30);
                // Selects are read by position: index 0 means Celsius or kilograms, and index 1
                // turns WiFi on.
                FuelBowser.Config.ShowAsC = ((HTMLSelectElement)Document.getElementById("TemperatureUnits")).selectedIndex == 0;
                FuelBowser.Config.ShowAsKg = ((HTMLSelectElement)Document.getElementById("WeightUnits")).selectedIndex == 0;
                FuelBowser.Config.EnableWifi = ((HTMLSelectElement)Document.getElementById("EnableWifi")).selectedIndex == 1;
                FuelBowser.Config.FuelLink = ((HTMLInputElement)Document.getElementById("FuelLink")).value;
                // Theme values are cast straight to byte, so a value above 255 wraps rather than
                // being clamped.
                FuelBowser.Config.ThemeR = (byte)Helper.ToInt(((HTMLInputElement)Document.getElementById("ThemeRed")).value);
                FuelBowser.Config.ThemeG = (byte)Helper.ToInt(((HTMLInputElement)Document.getElementById("ThemeGreen")).value);
                FuelBowser.Config.ThemeB = (byte)Helper.ToInt(((HTMLInputElement)Document.getElementById("ThemeBlue")).value);

                // Each PIN digit falls back to -1 when it can't be read, and the stored PIN
                // changes only if all four are non-negative, so an empty PIN row leaves the
                // current PIN alone.
                int p1 = Helper.ToInt(((HTMLInputElement)Document.getElementById("Pin1")).value, -1);
                int p2 = Helper.ToInt(((HTMLInputElement)Document.getElementById("Pin2")).value, -1);
                int p3 = Helper.ToInt(((HTMLInputElement)Document.getElementById("Pin3")).value, -1);
                int p4 = Helper.ToInt(((HTMLInputElement)Document.getElementById("Pin4")).value, -1);
                if (p1 >= 0 && p2 >= 0 && p3 >= 0 && p4 >= 0)
                {
                    FuelBowser.Config.PinCode[0] = (byte)p1;
                    FuelBowser.Config.PinCode[1] = (byte)p2;
                    FuelBowser.Config.PinCode[2] = (byte)p3;
                    FuelBowser.Config.PinCode[3] = (byte)p4;
                }

                // Only when SaveSystem is set are the raw calibration fields read; they overwrite
                // the Max, Low and Empty counts derived from the weight inputs above with the raw
                // values typed into the system fields.
                if (FuelBowser.SaveSystem)
                {
                    FuelBowser.Config.Settings.Zerotare = Helper.ToInt(((HTMLInputElement)Document.getElementById("SystemZerotare")).value);
                    FuelBowser.Config.Settings.Divisor = Helper.ToFloat(((HTMLInputElement)Document.getElementById("SystemDivisor")).value);
                    FuelBowser.Config.Settings.Max = Helper.ToInt(((HTMLInputElement)Document.getElementById("SystemMax")).value);
                    FuelBowser.Config.Settings.Low = Helper.ToInt(((HTMLInputElement)Document.getElementById("SystemLow")).value);
                    FuelBowser.Config.Settings.Empty = Helper.ToInt(((HTMLInputElement)Document.getElementById("SystemEmpty")).value);
                    FuelBowser.Config.Settings.OffsetTemp1 = Helper.ToFloat(((HTMLInputElement)Document.getElementById("SystemFuelOffset")).value);
                    FuelBowser.Config.Settings.OffsetTemp2 = Helper.ToFloat(((HTMLInputElement)Document.getElementById("SystemAmbientOffset")).value);
                    FuelBowser.Config.Settings.VoltageMultiplier = Helper.ToFloat(((HTMLInputElement)Document.getElementById("SystemVoltageMultiplier")).value);
                    FuelBowser.Config.DriverLabel = Helper.MaxLen(((HTMLInputElement)Document.getElementById("DriverLabel")).value, 32);
                    FuelBowser.Config.CarLabel = Helper.MaxLen(((HTMLInputElement)Document.getElementById("CarLabel")).value, 32);
                    FuelBowser.Config.TankStartSpeed = Helper.ToInt(((HTMLInputElement)Document.getElementById("TankStartSpeed")).value);
                    FuelBowser.Config.TankEndSpeed = Helper.ToInt(((HTMLInputElement)Document.getElementById("TankEndSpeed")).value);
                    FuelBowser.Config.TankRampdownSeconds = Helper.ToFloat(((HTMLInputElement)Document.getElementById("TankRampdownSeconds")).value);
                    FuelBowser.Config.EnableManual = ((HTMLSelectElement)Document.getElementById("EnableManual")).selectedIndex == 1;

                    // Clamps keep 35 ≤ TankStartSpeed ≤ 100 and 30 ≤ TankEndSpeed ≤
                    // TankStartSpeed; for example a start of 120 and an end of 110 become 100 and
                    // 100. The end is clamped to the start after the start is fixed, and because
                    // the start is at least 35, the floor of 30 can't push the end above it.
                    if (FuelBowser.Config.TankStartSpeed > 100) FuelBowser.Config.TankStartSpeed = 100;
                    if (FuelBowser.Config.TankStartSpeed < 35) FuelBowser.Config.TankStartSpeed = 35;
                    if (FuelBowser.Config.TankEndSpeed > FuelBowser.Config.TankStartSpeed) FuelBowser.Config.TankEndSpeed = FuelBowser.Config.TankStartSpeed;
                    if (FuelBowser.Config.TankEndSpeed < 30) FuelBowser.Config.TankEndSpeed = 30;
                    // The ramp-down time is held to 0–60 seconds.
                    if (FuelBowser.Config.TankRampdownSeconds < 0.0f) FuelBowser.Config.TankRampdownSeconds = 0.0f;
                    if (FuelBowser.Config.TankRampdownSeconds > 60.0f) FuelBowser.Config.TankRampdownSeconds = 60.0f;
                }

                (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpPost<CONFIG>("http://" + FuelBowser.IpAddress + "/CONFIG", FuelBowser.Config);
                // A 200 reply means the device took the configuration: the window's friendly name
                // follows the new device name and the page is told to clear its dirty-field
                // markers.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    FuelBowser.FriendlyName = FuelBowser.Config.DeviceName;
                    MessageBox.Show("Settings have been saved.", "Norvavan", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // ResetDirtyFields runs only on success, so on any other status the page keeps
                    // showing its unsaved edits.
                    Browser.InvokeScript("ResetDirtyFields");
                }
                else if (response.HttpStatusCode == HttpStatusCode.NotAcceptable)
                {
                    // 406 is treated as a page/firmware mismatch, and the window is closed so the
                    // incompatible page can't be used further. Any other status falls through with
                    // no message.
                    MessageBox.Show("This configuration page is not compatible with this fuel bowser device. Check version!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }

                // The local theme colour is updated from Config whatever status came back, as long
                // as no exception was thrown.
                FuelBowser.Theme[0] = FuelBowser.Config.ThemeR;
                FuelBowser.Theme[1] = FuelBowser.Config.ThemeG;
                FuelBowser.Theme[2] = FuelBowser.Config.ThemeB;
            }
            catch (Exception e)
            {
                // Any failure, including a missing element or a bad cast, ends the session by
                // closing the window after reporting the exception text.
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Window.Close();
            }
        }

        /// <summary>
        /// Sends the date and time typed on the page to the device as a binary DATETIME structure,
        /// after the user confirms.
        /// </summary>
        public void SetDateTime()
        {
            // Parsing uses DateTime.TryParse with the current culture, which decides how day and
            // month order in the typed text are read.
            if (DateTime.TryParse(((HTMLInputElement)Document.getElementById("DateTime")).value, out DateTime dt))
            {
                // The confirmation shows the short date and time forms, so seconds are not shown
                // even though they are sent.
                if (MessageBox.Show("Set the date and time on the fuel bowser to '" + dt.ToShortDateString() + " " + dt.ToShortTimeString() + "'", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Month is copied as 1–12 straight from DateTime, with no zero-based shift.
                    DATETIME date_time = new DATETIME()
                    {
                        Day = dt.Day,
                        Month = dt.Month,
                        Year = dt.Year,
                        Hour = dt.Hour,
                        Minute = dt.Minute,
                        Second = dt.Second,
                    };
                    (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpPost<byte[]>("http://" + FuelBowser.IpAddress + "/SETDATETIME", postObject: Helper.StructureToByteArray<DATETIME>(date_time));
                    // On success the field is rewritten in short date and time format, which drops
                    // the seconds that were sent.
                    if (response.HttpStatusCode == HttpStatusCode.OK) ((HTMLInputElement)Document.getElementById("DateTime")).value = dt.ToShortDateString() + " " + dt.ToShortTimeString();
                    else MessageBox.Show("Unable to set Date/Time", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Unable to set Date/Time, check if format is correct (dd/mm/yyyy hh:mm:ss)", "Datetime error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Asks the device to take its current reading as the zero point and shows the returned raw
        /// value in the SystemZerotare field.
        /// </summary>
        public void SetZerotare()
        {
            // Only "Yes" sends the request, and the POST body is a single zero byte.
            if (MessageBox.Show("Set weight zerotare?", "Are you sure?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                (HttpStatusCode HttpStatusCode, int Response) response = Helper.HttpPost<int>("http://" + FuelBowser.IpAddress + "/SETZEROTARE", new byte[1]);
                // The returned int fills only the form field; it becomes Config.Settings.Zerotare
                // when SaveChanges next runs with SaveSystem set.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    ((HTMLInputElement)Document.getElementById("SystemZerotare")).value = response.Response.ToString();
                }
                else MessageBox.Show("Unable to zerotare.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tells the device the true weight now on the scale so it can calibrate, then shows the
        /// divisor and thresholds it sends back in the System fields.
        /// </summary>
        public void SetCurrentWeight()
        {
            // An unparsable entry leaves weight at 0, which is then sent as a 0 calibration weight
            // if confirmed.
            float.TryParse(((HTMLInputElement)Document.getElementById("WeightActual")).value, out float weight);
            // Input is clamped to 0–999.99 and the field is rewritten to show the clamped value.
            if (weight < 0)
            {
                weight = 0;
                ((HTMLInputElement)Document.getElementById("WeightActual")).value = "0.0";
            }
            if (weight > 999.99)
            {
                weight = 999.99f;
                ((HTMLInputElement)Document.getElementById("WeightActual")).value = "999.9";
            }
            // The unit in the prompt follows ShowAsKg, and the same flag tells SetWeight which
            // unit to convert from before the value is sent as a float.
            var t = FuelBowser.Config.ShowAsKg ? $"Set weight to {weight:0.0}kgs" : $"Set weight to {weight:0.0}lbs";
            if (MessageBox.Show(t, "Are you sure?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                (HttpStatusCode HttpStatusCode, WEIGHTCALIBRATION Response) response = Helper.HttpPost<WEIGHTCALIBRATION>("http://" + FuelBowser.IpAddress + "/SETWEIGHT", Helper.StructureToByteArray<float>(DeviceBase.SetWeight(weight, FuelBowser.Config.ShowAsKg)));
                // The returned WEIGHTCALIBRATION fills the System fields only; SaveChanges with
                // SaveSystem carries them into Config.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    ((HTMLInputElement)Document.getElementById("SystemDivisor")).value = string.Format("{0:0.0000}", response.Response.Divisor);
                    ((HTMLInputElement)Document.getElementById("SystemMax")).value = response.Response.Max.ToString();
                    ((HTMLInputElement)Document.getElementById("SystemLow")).value = response.Response.Low.ToString();
                    ((HTMLInputElement)Document.getElementById("SystemEmpty")).value = response.Response.Empty.ToString();
                }
                else MessageBox.Show("Unable to set weight.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tells the device the actual fuel temperature so it can return a new fuel temperature
        /// offset, shown in SystemFuelOffset.
        /// </summary>
        public void SetFuelTemperature()
        {
            // An unparsable value becomes 0, and the clamp holds the value in 0–999.9, so
            // temperatures below zero can't be entered.
            float.TryParse(((HTMLInputElement)Document.getElementById("FuelTemperatureActual")).value, out float temperature);
            if (temperature < 0)
            {
                temperature = 0;
                ((HTMLInputElement)Document.getElementById("FuelTemperatureActual")).value = "0.0";
            }
            if (temperature > 999.9)
            {
                temperature = 999.9f;
                ((HTMLInputElement)Document.getElementById("FuelTemperatureActual")).value = "999.9";
            }
            // ShowAsC selects the unit in the prompt and tells SetTemperature which unit the entry
            // is in before it is sent as a float.
            var t = FuelBowser.Config.ShowAsC ? $"Set fuel temperature to {temperature:0.0}'c" : $"Set fuel temperature to {temperature:0.0}'f";
            if (MessageBox.Show(t, "Are you sure?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                (HttpStatusCode HttpStatusCode, float Response) response = Helper.HttpPost<float>("http://" + FuelBowser.IpAddress + "/SETFUELTEMPERATURE", Helper.StructureToByteArray<float>(DeviceBase.SetTemperature(temperature, FuelBowser.Config.ShowAsC)));
                // The reply is the new offset, shown to one decimal place; it is stored by
                // SaveChanges with SaveSystem set.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    ((HTMLInputElement)Document.getElementById("SystemFuelOffset")).value = $"{response.Response:0.0}";
                }
                else MessageBox.Show("Unable to set fuel temperature.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as SetFuelTemperature but for the ambient sensor, with the reply written to
        /// SystemAmbientOffset.
        /// </summary>
        public void SetAmbientTemperature()
        {
            // An unparsable value becomes 0 and the value is clamped to 0–999.9 before use.
            float.TryParse(((HTMLInputElement)Document.getElementById("AmbientTemperatureActual")).value, out float temperature);
            if (temperature < 0)
            {
                temperature = 0;
                ((HTMLInputElement)Document.getElementById("AmbientTemperatureActual")).value = "0.0";
            }
            if (temperature > 999.9)
            {
                temperature = 999.9f;
                ((HTMLInputElement)Document.getElementById("AmbientTemperatureActual")).value = "999.9";
            }
            var t = FuelBowser.Config.ShowAsC ? $"Set ambient temperature to {temperature:0.0}'c" : $"Set ambient temperature to {temperature:0.0}'f";
            if (MessageBox.Show(t, "Are you sure?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                (HttpStatusCode HttpStatusCode, float Response) response = Helper.HttpPost<float>("http://" + FuelBowser.IpAddress + "/SETAMBIENTTEMPERATURE", Helper.StructureToByteArray<float>(DeviceBase.SetTemperature(temperature, FuelBowser.Config.ShowAsC)));
                // The reply fills the SystemAmbientOffset field, which reaches Config only through
                // SaveChanges with SaveSystem set.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    ((HTMLInputElement)Document.getElementById("SystemAmbientOffset")).value = $"{response.Response:0.0}";
                }
                else MessageBox.Show("Unable to set ambient temperature.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the measured battery voltage so the device can return a new voltage multiplier,
        /// shown in SystemVoltageMultiplier.
        /// </summary>
        public void SetVoltage()
        {
            // An unparsable value becomes 0, and the clamp below keeps the value within 0–40.
            float.TryParse(((HTMLInputElement)Document.getElementById("VoltageActual")).value, out float voltage);
            if (voltage < 0)
            {
                voltage = 0;
                ((HTMLInputElement)Document.getElementById("VoltageActual")).value = "0.0";
            }
            if (voltage > 40)
            {
                voltage = 40;
                ((HTMLInputElement)Document.getElementById("VoltageActual")).value = "40.0";
            }

            // The voltage is sent as a raw float with no unit conversion, unlike weight and
            // temperature.
            if (MessageBox.Show($"Set battery voltage to {voltage:0.0}v", "Are you sure?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                (HttpStatusCode HttpStatusCode, float Response) response = Helper.HttpPost<float>("http://" + FuelBowser.IpAddress + "/SETVOLTAGE", Helper.StructureToByteArray<float>(voltage));
                // The multiplier is shown to four decimal places and is stored by SaveChanges with
                // SaveSystem set.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    ((HTMLInputElement)Document.getElementById("SystemVoltageMultiplier")).value = $"{response.Response:0.0000}";
                }
                else MessageBox.Show("Unable to set battery voltage.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks the device to delete every stored transaction, after a confirmation.
        /// </summary>
        public void ClearLogFile()
        {
            if (MessageBox.Show($"Are you sure you want to remove all transaction log entries from this fuel bowser?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Only the status code is used; the body is a single zero byte.
                HttpStatusCode response = Helper.HttpPost<byte[]>("http://" + FuelBowser.IpAddress + "/CLEARLOG", postObject: new byte[1]).HttpStatusCode;
                if (response == HttpStatusCode.OK)
                {
                    MessageBox.Show($"Log file has been cleared.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else MessageBox.Show("Unable to clear the log file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog and copies the chosen colour's channels into the
        /// three theme fields; they take effect only when SaveChanges runs.
        /// </summary>
        public void ColourPicker()
        {
            var dialog = new ColorDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                ((HTMLInputElement)Document.getElementById("ThemeRed")).value = $"{dialog.Color.R}";
                ((HTMLInputElement)Document.getElementById("ThemeGreen")).value = $"{dialog.Color.G}";
                ((HTMLInputElement)Document.getElementById("ThemeBlue")).value = $"{dialog.Color.B}";
            }
        }
        /// <summary>
        /// Closes the window without saving anything left on the page.
        /// </summary>
        public void Cancel()
        {
            Window.Close();
        }

        /// <summary>
        /// Fills the transaction detail panel from Transactions[id], where id is the position in
        /// the reversed list built by RefreshLogFile. The element is the clicked button and goes to
        /// the page's SetButtons script; RefreshLogFile passes null for the first entry.
        /// </summary>
        public void ShowLogDetails(IHTMLElement element, int id)
        {
            Browser.InvokeScript("SetButtons", new object[] { element });
            // Skip(id).First() throws if id is beyond the list, and Transactions is null until
            // RefreshLogFile has succeeded once.
            TRANSACTION t = Transactions.Skip(id).First();

            // The record's month is stored zero-based, hence the +1. If the text does not parse,
            // dt stays DateTime.MinValue and that is what gets shown.
            DateTime.TryParse($"{t.Year}-{t.Month + 1}-{t.Day} {t.Hour}:{t.Minute}:{t.Second}", out DateTime dt);
            string deliveredKg = string.Format("{0:0.0}", DeviceBase.GetWeight(t.StartKg - t.FinishKg, FuelBowser.Config.ShowAsKg));
            // Litres come from kilograms divided by density per litre: with density 750, 50 kg
            // gives 50 / 0.75 = 66.7 litres.
            float deliveredLtrs = (t.StartKg - t.FinishKg) / (t.Density / 1000);
            // Method 0 is a fill and 1 a drain; Target 0–2 refer to a car by number, and 3–5 to
            // fixed names.
            string method = new string[] { "Fill Up", "Drain Down" }[t.Method];
            string target = new string[] { $"{FuelBowser.Config.CarLabel} {t.Number}", $"{FuelBowser.Config.CarLabel} {t.Number}", $"{FuelBowser.Config.CarLabel} {t.Number}", $"Fuel Rig", $"Container", $"Dump Churn" }[t.Target];

            Document.getElementById("TransactionDateTime").innerHTML = dt.ToString();
            // Values read from the device are HTML-encoded before going into innerHTML; the method
            // text is one of two fixed strings and is written as is.
            Document.getElementById("TransactionEvent").innerHTML = WebUtility.HtmlEncode(t.Event);
            Document.getElementById("TransactionSession").innerHTML = WebUtility.HtmlEncode(t.Session);
            Document.getElementById("TransactionDriver").innerHTML = WebUtility.HtmlEncode(t.Number.ToString());
            Document.getElementById("TransactionName").innerHTML = WebUtility.HtmlEncode(t.Name);
            Document.getElementById("TransactionTeam").innerHTML = WebUtility.HtmlEncode(t.Team);
            Document.getElementById("TransactionMethod").innerHTML = method;
            Document.getElementById("TransactionTarget").innerHTML = WebUtility.HtmlEncode(target);
            Document.getElementById("TransactionStartWeight").innerHTML = string.Format("{0:0.0}", DeviceBase.GetWeight(t.StartKg, FuelBowser.Config.ShowAsKg));
            Document.getElementById("TransactionStartFluid").innerHTML = string.Format("{0:0.0}", t.StartKg / (t.Density / 1000));
            Document.getElementById("TransactionEndWeight").innerHTML = string.Format("{0:0.0}", DeviceBase.GetWeight(t.FinishKg, FuelBowser.Config.ShowAsKg));
            Document.getElementById("TransactionEndFluid").innerHTML = string.Format("{0:0.0}", t.FinishKg / (t.Density / 1000));
            Document.getElementById("TransactionDeliveredWeight").innerHTML = deliveredKg;
            Document.getElementById("TransactionDeliveredFluid").innerHTML = string.Format("{0:0.0}", deliveredLtrs);
            Document.getElementById("TransactionDuration").innerHTML = string.Format("{0:0.0}", t.Duration);
            // Flow rate is delivered litres per second of Duration, shown to three decimals.
            Document.getElementById("TransactionFlowRate").innerHTML = string.Format("{0:0.000}", deliveredLtrs / t.Duration);
            Document.getElementById("TransactionTemperature").innerHTML = string.Format("{0:0.0}", DeviceBase.GetTemperature(t.Temperature, FuelBowser.Config.ShowAsC));
            Document.getElementById("TransactionDensity").innerHTML = string.Format("{0:0.0}", t.Density);
        }

        /// <summary>
        /// Downloads the device's transaction log, decodes it into Transactions, builds one button
        /// per record in the TransactionList element, and shows the first record's details.
        /// </summary>
        public void RefreshLogFile()
        {
            (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpGet("http://" + FuelBowser.IpAddress + "/TRANSACTIONS");
            // Any status but 200 clears the list and hides the summary panel, leaving Transactions
            // as it was.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // A new list is built on each refresh, so button indices always match the list
                // they were built with.
                Transactions = new List<TRANSACTION>();
                // The body is a packed array of TRANSACTION structures, cut into pieces of the
                // marshalled structure size.
                int sizeofTransaction = Marshal.SizeOf(default(TRANSACTION));
                for (int i = 0; i < response.Response.Length; i += sizeofTransaction)
                {
                    byte[] b = response.Response.Skip(i).Take(sizeofTransaction).ToArray();
                    TRANSACTION t = Helper.ByteArrayToStructure<TRANSACTION>(b);
                    Transactions.Add(t);
                }
                // After the reverse, index 0 is the last record in the device's reply, and that
                // order is what the button indices and ShowLogDetails use.
                Transactions.Reverse();

                List<string> listofentries = new List<string>();
                for (int e = 0; e < Transactions.Count; e++)
                {
                    // Same zero-based month handling as ShowLogDetails; a record that can't be
                    // parsed shows DateTime.MinValue.
                    DateTime.TryParse($"{Transactions[e].Year}-{Transactions[e].Month + 1}-{Transactions[e].Day} {Transactions[e].Hour}:{Transactions[e].Minute}:{Transactions[e].Second}", out DateTime dt);
                    string deliveredKg = string.Format("{0:0.0}{1}", DeviceBase.GetWeight(Transactions[e].StartKg - Transactions[e].FinishKg, FuelBowser.Config.ShowAsKg), FuelBowser.Config.ShowAsKg ? "kgs" : "lbs");
                    string deliveredLtrs = string.Format("{0:0.0}ltrs", (Transactions[e].StartKg - Transactions[e].FinishKg) / (Transactions[e].Density / 1000));

                    // Each button passes its list index e back through window.external, so the
                    // index must stay aligned with Transactions.
                    string str = $"<button onclick=\"window.external.showLogDetails(this, {e})\">";
                    str += $"{dt.ToShortDateString()} - {dt.ToLongTimeString()}<br /><br />";
                    str += $"{WebUtility.HtmlEncode(FuelBowser.Config.CarLabel)} {WebUtility.HtmlEncode(Transactions[e].Number.ToString())}<br />";
                    str += $"{WebUtility.HtmlEncode(Transactions[e].Event)}<br />{WebUtility.HtmlEncode(Transactions[e].Session)}<br /><br />";
                    str += $"{Transactions[e].Duration:0.0}secs / {deliveredKg} / {deliveredLtrs}";
                    str += $"</button>";
                    listofentries.Add(str);
                }
                // All buttons are joined and written in one innerHTML assignment.
                Document.getElementById("TransactionList").innerHTML = string.Join(string.Empty, listofentries);
                Document.getElementById("TransactionSummary").style.display = "block";
                // With at least one record, the detail panel opens on the first entry in the
                // reversed list; null stands for "no clicked button".
                if (Transactions.Count > 0) ShowLogDetails(null, 0);
            }
            else
            {
                // On failure the list is emptied and the summary is hidden.
                Document.getElementById("TransactionList").innerHTML = string.Empty;
                Document.getElementById("TransactionSummary").style.display = "none";
            }
        }

        /// <summary>
        /// Downloads the transaction log and passes it to FuelBowser.SyncToExcel on a background
        /// thread, disabling the page button while that runs.
        /// </summary>
        public void SyncToExcel()
        {
            // The button is relabelled and disabled before the blocking HTTP GET, and every path
            // below re-enables it.
            Document.getElementById("SyncToExcel").innerHTML = "Syncing...";
            ((IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = true;

            (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpGet("http://" + FuelBowser.IpAddress + "/TRANSACTIONS");
            // Any status other than 200 is reported as an empty log.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // This list is local and kept in device order; it does not touch the Transactions
                // property used by the log view.
                List<TRANSACTION> transactions = new List<TRANSACTION>();
                int sizeofTransaction = Marshal.SizeOf(default(TRANSACTION));
                for (int i = 0; i < response.Response.Length; i += sizeofTransaction)
                {
                    byte[] b = response.Response.Skip(i).Take(sizeofTransaction).ToArray();
                    TRANSACTION t = Helper.ByteArrayToStructure<TRANSACTION>(b);
                    transactions.Add(t);
                }

                // The BackgroundWorker moves the sync off the UI thread; when it is created on the
                // UI thread, RunWorkerCompleted runs back on that thread, so the page element can
                // be updated there.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (s, args) =>
                {
                    // The third argument is passed as true; its meaning is defined by
                    // Device.SyncToExcel.
                    FuelBowser.SyncToExcel(FuelBowser.SerialNo, transactions, true);
                };
                // The button is restored when the work ends, whether or not the sync threw.
                bw.RunWorkerCompleted += (s, eargs) =>
                {
                    Document.getElementById("SyncToExcel").innerHTML = "Sync to Excel";
                    ((IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = false;
                };
                // Returns at once; the sync finishes after this method has returned.
                bw.RunWorkerAsync();
            }
            else
            {
                // The button is restored here because no worker was started.
                Document.getElementById("SyncToExcel").innerHTML = "Sync to Excel";
                ((IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = false;
                MessageBox.Show("There are no log entries to synchronise.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Fetches the transaction log and, if the user picks a file, writes it as an .xlsx
        /// worksheet with one row per record, then tries to open it in Excel.
        /// </summary>
        public void DownloadLogFile()
        {
            // The dialog is set up first but shown only after the log download succeeds.
            SaveFileDialog saveAsDialog = new SaveFileDialog()
            {
                Title = "Save bowser log as an Excel file",
                Filter = "Microsoft Excel Document|*.xlsx",
            };

            (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpGet("http://" + FuelBowser.IpAddress + "/TRANSACTIONS");
            // A non-200 reply is reported as an empty log and no dialog appears.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // Cancelling the dialog ends the method and discards the downloaded log.
                if (saveAsDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The EPPlus package is disposed at the end of the using block, after the
                    // save.
                    using (var p = new EPPlus.ExcelPackage())
                    {
                        var wb = p.Workbook;
                        // The worksheet is named after the device serial number.
                        var worksheet = wb.Worksheets.Add(FuelBowser.SerialNo);
                        int sizeofTransaction = Marshal.SizeOf(default(TRANSACTION));

                        // headers
                        worksheet.Cells[1, 1].Value = "Fill #";
                        // Row 1 holds 22 headings in columns A–V; column 3 uses the configured
                        // driver label.
                        worksheet.Cells[1, 2].Value = "Date/Time";
                        worksheet.Cells[1, 3].Value = FuelBowser.Config.DriverLabel;
                        worksheet.Cells[1, 4].Value = "Event";
                        worksheet.Cells[1, 5].Value = "Session";
                        worksheet.Cells[1, 6].Value = "Method";
                        worksheet.Cells[1, 7].Value = "Target";
                        worksheet.Cells[1, 8].Value = "Finish";
                        worksheet.Cells[1, 9].Value = "Duration";
                        worksheet.Cells[1, 10].Value = "Start Kg";
                        worksheet.Cells[1, 11].Value = "Start Lb";
                        worksheet.Cells[1, 12].Value = "Start Ltrs";
                        worksheet.Cells[1, 13].Value = "Finish Kg";
                        worksheet.Cells[1, 14].Value = "Finish Lb";
                        worksheet.Cells[1, 15].Value = "Finish Ltrs";
                        worksheet.Cells[1, 16].Value = "Amount Kg";
                        worksheet.Cells[1, 17].Value = "Amount Lb";
                        worksheet.Cells[1, 18].Value = "Amount Ltrs";
                        worksheet.Cells[1, 19].Value = "Temperature 'C";
                        worksheet.Cells[1, 20].Value = "Temperature 'F";
                        worksheet.Cells[1, 21].Value = "Density";
                        worksheet.Cells[1, 22].Value = "Flow Rate";

                        // Date/Time and Finish columns get a day/month/year format so the DateTime
                        // values written below show as dates.
                        OfficeOpenXml.ExcelColumn dateTimeColumn = worksheet.Column(2);
                        dateTimeColumn.Style.Numberformat.Format = "dd/mm/yyyy hh:mm";                             // Date/Time

                        OfficeOpenXml.ExcelColumn targetColumn = worksheet.Column(7);
                        targetColumn.Style.Numberformat.Format = "0.0";                                            // Target

                        OfficeOpenXml.ExcelColumn durationTimeColumn = worksheet.Column(8);
                        // The Finish column holds a full DateTime built from the start date, so it
                        // uses the same date format.
                        durationTimeColumn.Style.Numberformat.Format = "dd/mm/yyyy hh:mm";                         // Finish

                        OfficeOpenXml.ExcelColumn durationColumn = worksheet.Column(9);
                        durationColumn.Style.Numberformat.Format = "0.00";                                         // Duration

                        OfficeOpenXml.ExcelColumn startKgColumn = worksheet.Column(10);
                        startKgColumn.Style.Numberformat.Format = "0.00";                                          // Start Kg

                        OfficeOpenXml.ExcelColumn startLbColumn = worksheet.Column(11);
                        startLbColumn.Style.Numberformat.Format = "0.00";                                          // Start Lb

                        OfficeOpenXml.ExcelColumn startLtrsColumn = worksheet.Column(12);
                        startLtrsColumn.Style.Numberformat.Format = "0.00";                                        // Start Ltrs

                        OfficeOpenXml.ExcelColumn finishKgColumn = worksheet.Column(13);
                        finishKgColumn.Style.Numberformat.Format = "0.00";                                         // Finish Kg

                        OfficeOpenXml.ExcelColumn finishLbColumn = worksheet.Column(14);
                        finishLbColumn.Style.Numberformat.Format = "0.00";                                         // Finish Lb

                        OfficeOpenXml.ExcelColumn finishLtrsColumn = worksheet.Column(15);
                        finishLtrsColumn.Style.Numberformat.Format = "0.00";                                       // Finish Ltrs

                        OfficeOpenXml.ExcelColumn fillKgColumn = worksheet.Column(16);
                        fillKgColumn.Style.Numberformat.Format = "0.00";                                           // Amount Kg

                        OfficeOpenXml.ExcelColumn fillLbColumn = worksheet.Column(17);
                        fillLbColumn.Style.Numberformat.Format = "0.00";                                           // Amount Lb

                        OfficeOpenXml.ExcelColumn fillLtrsColumn = worksheet.Column(18);
                        fillLtrsColumn.Style.Numberformat.Format = "0.00";                                         // Amount Ltrs

                        OfficeOpenXml.ExcelColumn tempColumn = worksheet.Column(19);
                        tempColumn.Style.Numberformat.Format = "0.0";                                              // Temperature 'C

                        OfficeOpenXml.ExcelColumn tempFahColumn = worksheet.Column(20);
                        tempFahColumn.Style.Numberformat.Format = "0.0";                                           // Temperature 'F

                        OfficeOpenXml.ExcelColumn densityColumn = worksheet.Column(21);
                        densityColumn.Style.Numberformat.Format = "0.0";                                           // Density

                        OfficeOpenXml.ExcelColumn flowColumn = worksheet.Column(22);
                        flowColumn.Style.Numberformat.Format = "0.000";                                            // Flow

                        // header styling
                        worksheet.Cells["A1:V1"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        // Styling covers A1:V1, matching the 22 heading columns.
                        worksheet.Cells["A1:V1"].Style.Font.Color.SetColor(Drawing.Color.White);
                        worksheet.Cells["A1:V1"].Style.Fill.BackgroundColor.SetColor(Drawing.Color.FromArgb(255, 50, 100, 150));
                        worksheet.Cells["A1:V1"].Style.Font.Bold = true;

                        // Data starts on row 2 and row only advances after a record is written
                        // successfully.
                        int row = 2;
                        // Records are taken in device order here, unlike the reversed order in
                        // RefreshLogFile.
                        for (int i = 0; i < response.Response.Length; i += sizeofTransaction)
                        {
                            // A record that fails to decode, has an invalid date, or has an
                            // out-of-range Method or Target index is skipped silently.
                            try
                            {
                                byte[] b = response.Response.Skip(i).Take(sizeofTransaction).ToArray();
                                TRANSACTION t = Helper.ByteArrayToStructure<TRANSACTION>(b);
                                // Month is zero-based in the record, so +1 is added; an impossible
                                // date throws and the row is skipped.
                                DateTime dt = new DateTime(t.Year, t.Month + 1, t.Day, t.Hour, t.Minute, t.Second);
                                // The finish time is combined with the start date, so a
                                // transaction that runs past midnight gets a finish time earlier
                                // than its start.
                                DateTime finish = new DateTime(t.Year, t.Month + 1, t.Day, t.FHour, t.FMinute, t.FSecond);

                                string method = new string[] { "Fill Up", "Drain Down" }[t.Method];
                                string target = new string[] { $"{FuelBowser.Config.CarLabel} {t.Number}", $"{FuelBowser.Config.CarLabel} {t.Number}", $"{FuelBowser.Config.CarLabel} {t.Number}", $"Fuel Rig", $"Container", $"Dump Churn" }[t.Target];
                                // For targets 0–2 the driver column lists car number, name and
                                // team; for the fixed targets it repeats the target name.
                                string driver = target;
                                if (t.Target < 3) driver = $"{t.Number}, {t.Name}, {t.Team}";

                                // Fill # is row − 1, so numbering stays continuous even when bad
                                // records were skipped.
                                worksheet.Cells[row, 1].Value = row - 1;                                // Fill #
                                worksheet.Cells[row, 2].Value = dt;                                     // Date/Time
                                worksheet.Cells[row, 3].Value = driver;                                 // Driver
                                worksheet.Cells[row, 4].Value = t.Event;                                // Event
                                worksheet.Cells[row, 5].Value = t.Session;                              // Session
                                worksheet.Cells[row, 6].Value = method;                                 // Method
                                worksheet.Cells[row, 7].Value = target;                                 // Target
                                worksheet.Cells[row, 8].Value = finish;                                 // Finish
                                worksheet.Cells[row, 9].Value = t.Duration;                             // Duration
                                worksheet.Cells[row, 10].Value = t.StartKg;                             // Start Kg
                                worksheet.Cells[row, 11].Value = Helper.Kgs2Lbs(t.StartKg);             // Start Lb
                                worksheet.Cells[row, 12].Value = Helper.Kgs2Ltrs(t.StartKg, t.Density); // Start Ltrs
                                worksheet.Cells[row, 13].Value = t.FinishKg;                            // Finish Kg
                                worksheet.Cells[row, 14].Value = Helper.Kgs2Lbs(t.FinishKg);            // Finish Lb
                                worksheet.Cells[row, 15].Value = Helper.Kgs2Ltrs(t.FinishKg, t.Density);// Finish Ltrs
                                // Amount columns use absolute values so fills and drains both show
                                // positive amounts.
                                worksheet.Cells[row, 16].Value = Math.Abs(t.StartKg - t.FinishKg);      // Amount Kg
                                // The pound and litre amounts are taken from finish − start, and
                                // Math.Abs makes the sign match the kilogram column.
                                worksheet.Cells[row, 17].Value = Math.Abs(Helper.Kgs2Lbs(t.FinishKg - t.StartKg));    // Amount Lb
                                worksheet.Cells[row, 18].Value = Math.Abs(Helper.Kgs2Ltrs(t.FinishKg - t.StartKg, t.Density));  // Amount Ltrs
                                worksheet.Cells[row, 19].Value = t.Temperature;                         // Temperature 'C
                                worksheet.Cells[row, 20].Value = Helper.C2F(t.Temperature);             // Temperature 'F
                                worksheet.Cells[row, 21].Value = t.Density;                             // Density
                                // Target 5 gets "N/A" for flow; other targets get litres per
                                // second from the weight change divided by Duration.
                                if (t.Target == 5) worksheet.Cells[row, 22].Value = "N/A";
                                else worksheet.Cells[row, 22].Value = Math.Abs(Helper.Kgs2Ltrs(((t.StartKg - t.FinishKg) / t.Duration), t.Density)); // Flow

                                // Advancing only here keeps skipped records from leaving blank
                                // rows.
                                row++;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // fit the columns to contents
                        worksheet.Cells.AutoFitColumns();

                        // write out the log file
                        p.File = new FileInfo(saveAsDialog.FileName);
                        // Save fails when the target file is already open, which is the case the
                        // message below describes.
                        try
                        {
                            // The outer handler catches only save errors; launching Excel has its
                            // own handler.
                            p.Save();
                            try
                            {
                                // A failure to start Excel is ignored because the file has already
                                // been saved.
                                Process.Start("excel.exe", "\"" + saveAsDialog.FileName + "\"");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception)
                        {
                            // The package is still disposed, and nothing is written to disk.
                            MessageBox.Show("Unable to save log file, check file is not already open.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            else
            {
                // Shown for any non-200 reply, not only for an empty log.
                MessageBox.Show("The log file is empty.", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Saves the device's raw CONFIG bytes to a .cfg file the user chooses.
        /// </summary>
        public void GetConfig()
        {
            // The default file name is set before the dialog opens.
            SaveFileDialog saveAsDialog = new SaveFileDialog();
            saveAsDialog.Filter = "Config Files (*.cfg)|*.cfg";
            saveAsDialog.FileName = "FuelBowser.cfg";

            // The device is only contacted after a file is chosen.
            if (saveAsDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpGet("http://" + FuelBowser.IpAddress + "/CONFIG");
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    // The bytes are written unchanged; a non-200 reply writes nothing and shows
                    // nothing.
                    File.WriteAllBytes(saveAsDialog.FileName, response.Response);
                }
            }
        }

        /// <summary>
        /// Reads a .cfg file and POSTs its raw bytes to the device's CONFIG endpoint, the same
        /// endpoint SaveChanges uses.
        /// </summary>
        public void SetConfig()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Config Files (*.cfg)|*.cfg";
            openFileDialog.FileName = "FuelBowser.cfg";

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var b = File.ReadAllBytes(openFileDialog.FileName);
                // The reply is ignored, so the user gets no confirmation or error, and
                // FuelBowser.Config in memory is not updated.
                Helper.HttpPost<byte[]>("http://" + FuelBowser.IpAddress + "/CONFIG", postObject: b);
            }
        }

        /// <summary>
        /// Saves the raw TRANSACTIONS bytes to a .log file, in the same packed layout
        /// RefreshLogFile decodes.
        /// </summary>
        public void GetLog()
        {
            SaveFileDialog saveAsDialog = new SaveFileDialog();
            saveAsDialog.Filter = "Log Files (*.log)|*.log";
            saveAsDialog.FileName = "FuelBowser.Log";

            if (saveAsDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                (HttpStatusCode HttpStatusCode, byte[] Response) response = Helper.HttpGet("http://" + FuelBowser.IpAddress + "/TRANSACTIONS");
                // Only a 200 reply is written; any other status does nothing.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    File.WriteAllBytes(saveAsDialog.FileName, response.Response);
                }
            }
        }

        /// <summary>
        /// Uploads a .log file's raw bytes to the TRANSACTIONS endpoint.
        /// </summary>
        public void SetLog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Log Files (*.log)|*.log";
            openFileDialog.FileName = "FuelBowser.Log";

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var b = File.ReadAllBytes(openFileDialog.FileName);
                // The reply is not checked, and the page's log view is not refreshed afterwards.
                Helper.HttpPost<byte[]>("http://" + FuelBowser.IpAddress + "/TRANSACTIONS", postObject: b);
            }
        }

        /// <summary>
        /// After confirmation, asks the device to store its current weight scale settings as its
        /// defaults.
        /// </summary>
        public void SetDefaults()
        {
            if (MessageBox.Show("Set weight scale defaults to the current configuration?", "Set Defaults", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // A bare GET whose result is ignored.
                Helper.HttpGet("http://" + FuelBowser.IpAddress + "/SETDEFAULTS");
            }
        }

        /// <summary>
        /// After confirmation, asks the device to reset its weight scale settings to the stored
        /// defaults.
        /// </summary>
        public void RestoreDefaults()
        {
            if (MessageBox.Show("Restore weight scale settings to their defaults?", "Restore Defaults", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The result is ignored and the page fields are not reloaded, so they may show
                // values the device no longer holds.
                Helper.HttpGet("http://" + FuelBowser.IpAddress + "/RESTOREDEFAULTS");
            }
        }

        /// <summary>
        /// Sends the selected screen option to the device as an int.
        /// </summary>
        public void SetScreen()
        {
            // A non-numeric select value leaves option at 0, which is still sent.
            int.TryParse(((HTMLSelectElement)Document.getElementById("SystemScreen")).value, out int option);
            // The reply is not checked.
            Helper.HttpPost<float>("http://" + FuelBowser.IpAddress + "/SETSCREEN", Helper.StructureToByteArray<int>(option));
        }
    }
}

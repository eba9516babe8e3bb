/*
 * Lets an HTML page hosted in a WPF WebBrowser configure a fuel rig and inspect its fill log; the
 * rig is reached over HTTP at FuelRig.IpAddress. Page script calls the public methods, which read
 * input elements from Document, usually ask for confirmation, send packed structures through
 * Helper and write the replies back into page fields. FuelRig.Config is edited in place and posted
 * whole by SaveChanges. Transactions is filled by RefreshLogFile and read by GetTelemetry, so a
 * refresh must come first. Calibration replies land in the System* fields, which SaveChanges
 * copies into Config only when FuelRig.SaveSystem is set.
 */
using Microsoft.Win32;
using mshtml;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WebBrowser = System.Windows.Controls.WebBrowser;

namespace Norvavan.Devices.FuelRigServer
{
    /// <summary>
    /// COM visibility lets the page's script reach these public methods; the buttons built in
    /// RefreshLogFile call back through window.external.getTelemetry.
    /// </summary>
    [ComVisible(true)]
    public class ScriptMethods : ScriptMethodBase
    {
        /// <summary>
        /// Holds the same object as the base class's device, already cast to the fuel rig type, so
        /// every method can reach Config, IpAddress, SerialNo and the windows without casting
        /// again.
        /// </summary>
        internal readonly Device FuelRig;

        /// <summary>
        /// Decoded log records, newest first, replaced as a whole by each successful
        /// RefreshLogFile. GetTelemetry searches it, so it stays null until a refresh has
        /// succeeded.
        /// </summary>
        internal List<TRANSACTION> Transactions { get; set; }

        /// <summary>
        /// The cast throws InvalidCastException if the device passed in is not the fuel rig Device
        /// type, so this class only works with that device.
        /// </summary>
        internal ScriptMethods(DeviceBase device, DeviceWindow window, WebBrowser browser) : base(device, window, browser)
        {
            FuelRig = (Device)device;
        }

        /// <summary>
        /// Checks a four-digit pin typed on the page against Config.PinCode. On a match it shows
        /// the settings area and stores the pin in the per-serial registry key; on a mismatch
        /// nothing changes on the page.
        /// </summary>
        public void CheckPin(string pinCode)
        {
            // A null or short pin is swapped for a placeholder so the conversion below still gets
            // four characters; those letters map to numbers no typed digit can produce.
            if (pinCode == null || pinCode.Length < 4)
            {
                pinCode = "xxxx";
            }

            // Subtracting 48 turns an ASCII digit into its value: "1234" becomes 1, 2, 3, 4.
            // Non-digit characters give other numbers that the digit comparison below will not
            // accept.
            int[] code = pinCode.Select<char, int>(x => (byte)x - 48).ToArray();

            // A pin of five or more characters yields five or more values, so the length test
            // rejects it even when its first four digits match.
            if (code.Length == 4 && FuelRig.Config.PinCode[0] == code[0] && FuelRig.Config.PinCode[1] == code[1] &&
                FuelRig.Config.PinCode[2] == code[2] && FuelRig.Config.PinCode[3] == code[3])
            {
                // Hide pin entry and display settigs screen
                Document.getElementById("PinArea").style.display = "none";
                Document.getElementById("Settings").style.display = "inline";
                // The key path ends with the device's serial number, so each rig keeps its own
                // stored pin.
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelRig.SerialNo, "Pin", pinCode);
            }
        }

        /// <summary>
        /// Parses the DateTime input, confirms, and sends the date and time to the rig as a packed
        /// DATETIME structure.
        /// </summary>
        public void SetDateTime()
        {
            DateTime dt;
            // TryParse uses the current culture, so whether "03/04" means March or April depends
            // on the Windows regional settings.
            if (DateTime.TryParse(((IHTMLInputElement)Document.getElementById("DateTime")).value, out dt))
            {
                // The prompt and the rewritten field show seconds dropped, but the Second byte
                // below still carries the seconds that were parsed.
                if (MessageBox.Show("Set date and time on fuel rig to '" + dt.ToShortDateString() + " " + dt.ToShortTimeString() + "'", "Confirm", 
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Each part is narrowed to the width of its struct field. The HTTP reply is
                    // ignored, and there is no try block here, so a failed post goes up to the
                    // caller.
                    Helper.HttpPost("http://" + FuelRig.IpAddress + "/SETDATETIME", Helper.StructureToByteArray(new DATETIME()
                    {
                        Day = (byte)dt.Day,
                        Month = (byte)dt.Month,
                        Year = (short)dt.Year,
                        Hour = (byte)dt.Hour,
                        Minute = (byte)dt.Minute,
                        Second = (byte)dt.Second
                    }));
                    ((IHTMLInputElement)Document.getElementById("DateTime")).value = dt.ToShortDateString() + " " + dt.ToShortTimeString();
                }
            }
            else
            {
                // Reached only when parsing fails; a confirmed or declined prompt shows nothing
                // further.
                MessageBox.Show("Unable to set Date/Time, check if format is correct (dd/mm/yyyy hh:mm:ss)", "Datetime error", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// After confirmation, asks the rig to take its current load as zero. The reply is the new
        /// zerotare count, which goes into SystemZerotare.
        /// </summary>
        public void SetZerotare()
        {
            // No icon is given here, unlike the other confirmations.
            if (MessageBox.Show("Set weight zerotare?", "Are you sure?",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // A failed connection, and any other exception from the post, closes the window
                // after the message, so the user has to reopen the device to go on.
                try
                {
                    (HttpStatusCode statusCode, int zerotare) 
                        = Helper.HttpPost<int>("http://" + FuelRig.IpAddress + "/SETZEROTARE", new byte[1]);

                    // Any status other than OK leaves the field unchanged and shows nothing.
                    if (statusCode == HttpStatusCode.OK)
                    {
                        ((IHTMLInputElement)Document.getElementById("SystemZerotare")).value = zerotare.ToString();
                    }
                }
                catch(Exception)
                {
                    MessageBox.Show("Unable to find fuel rig.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
        }

        /// <summary>
        /// Calibrates the scale against a known weight typed by the user. The rig replies with a
        /// new divisor and raw Max, Low and Empty counts, which fill the System* fields for
        /// SaveChanges to use later.
        /// </summary>
        public void SetCurrentWeight()
        {
            // A value that will not parse leaves scaleWeight at 0, which then flows through the
            // checks below as a zero weight.
            float.TryParse(((IHTMLInputElement)Document.getElementById("WeightActual")).value, out var scaleWeight);

            // Clamps the weight to 0–999.99 and rewrites the input so the page shows the value
            // that will be confirmed.
            if (scaleWeight < 0)
            {
                scaleWeight = 0;
                ((IHTMLInputElement)Document.getElementById("WeightActual")).value = "0.0";
            }
            if (scaleWeight > 999.99)
            {
                scaleWeight = 999.99f;
                ((IHTMLInputElement)Document.getElementById("WeightActual")).value = "999.9";
            }

            // Both the prompt and the conversion below use the unit flag as currently saved in
            // Config, not any unsaved choice in the WeightUnits select.
            string message = (FuelRig.Config.ShowAsKg) ? string.Format("Set weight to {0:0.0}kgs", scaleWeight) : string.Format("Set weight to {0:0.0}lbs", scaleWeight);

            // Only a Yes sends anything; No leaves the clamped value in the field.
            if (MessageBox.Show(message, "Are you sure?",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The weight is first converted by DeviceBase.SetWeight using ShowAsKg, then
                // packed, so the rig always gets the unit SetWeight produces.
                try
                {
                    (HttpStatusCode statusCode, WEIGHTCALIBRATION calibration) result
                        = Helper.HttpPost<WEIGHTCALIBRATION>("http://" + FuelRig.IpAddress + "/SETWEIGHT",
                            Helper.StructureToByteArray(DeviceBase.SetWeight(scaleWeight, FuelRig.Config.ShowAsKg)));

                    // The divisor is shown to four decimals because small changes in it shift
                    // every raw count computed in SaveChanges.
                    if (result.statusCode == HttpStatusCode.OK)
                    {
                        ((IHTMLInputElement)Document.getElementById("SystemDivisor")).value = string.Format("{0:0.0000}", result.calibration.Divisor);
                        ((IHTMLInputElement)Document.getElementById("SystemMax")).value = result.calibration.Max.ToString();
                        ((IHTMLInputElement)Document.getElementById("SystemLow")).value = result.calibration.Low.ToString();
                        ((IHTMLInputElement)Document.getElementById("SystemEmpty")).value = result.calibration.Empty.ToString();
                    }
                }
                catch (Exception)
                {
                    // Same handling as in SetZerotare: any failure closes the window.
                    MessageBox.Show("Unable to find fuel rig.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
        }

        /// <summary>
        /// Calibrates the fuel temperature probe to a reading typed on the page; the rig replies
        /// with the new offset, which goes into SystemFuelOffset.
        /// </summary>
        public void SetFuelTemperature()
        {
            // As with the weight, text that will not parse becomes 0.
            float.TryParse(((IHTMLInputElement)Document.getElementById("FuelTemperatureActual")).value, out var temperature);

            // Clamps to 0–999.9, so a negative reading can never be entered, even in Celsius.
            if (temperature < 0)
            {
                temperature = 0;
                ((IHTMLInputElement)Document.getElementById("FuelTemperatureActual")).value = "0.0";
            }
            if (temperature > 999.9)
            {
                temperature = 999.9f;
                ((IHTMLInputElement)Document.getElementById("FuelTemperatureActual")).value = "999.9";
            }

            // ShowAsC chooses both the unit in the prompt and the conversion done by
            // DeviceBase.SetTemperature below.
            string message = (FuelRig.Config.ShowAsC) ? string.Format("Set fuel temperature to {0:0.0}'c", temperature) : string.Format("Set fuel temperature to {0:0.0}'f", temperature);

            // Only a Yes sends the reading.
            if (MessageBox.Show(message, "Are you sure?",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The packed body carries the converted temperature; the reply is read as a single
                // float.
                try
                {
                    (HttpStatusCode statusCode, float offset) result
                        = Helper.HttpPost<float>("http://" + FuelRig.IpAddress + "/SETFUELTEMPERATURE", 
                            Helper.StructureToByteArray(DeviceBase.SetTemperature(temperature, FuelRig.Config.ShowAsC)));

                    // The offset is shown to one decimal; SaveChanges reads that text back into
                    // OffsetTemp1.
                    if (result.statusCode == HttpStatusCode.OK)
                    {
                        ((IHTMLInputElement)Document.getElementById("SystemFuelOffset")).value = string.Format("{0:0.0}", result.offset);
                    }
                }
                catch (Exception)
                {
                    // Any failure closes the window.
                    MessageBox.Show("Unable to find fuel rig.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
        }

        /// <summary>
        /// Same flow as SetFuelTemperature, but for the ambient probe, with its own endpoint and
        /// result field.
        /// </summary>
        public void SetAmbientTemperature()
        {
            // Unparsable text becomes 0.
            float.TryParse(((IHTMLInputElement)Document.getElementById("AmbientTemperatureActual")).value, out var temperature);

            // Same 0–999.9 clamp as the fuel probe.
            if (temperature < 0)
            {
                temperature = 0;
                ((IHTMLInputElement)Document.getElementById("AmbientTemperatureActual")).value = "0.0";
            }
            // Upper bound matches the fuel probe.
            if (temperature > 999.9)
            {
                temperature = 999.9f;
                ((IHTMLInputElement)Document.getElementById("AmbientTemperatureActual")).value = "999.9";
            }

            // Unit choice follows the saved ShowAsC flag.
            string message = (FuelRig.Config.ShowAsC) ? string.Format("Set ambient temperature to {0:0.0}'c", temperature) : string.Format("Set ambient temperature to {0:0.0}'f", temperature);

            // Only a Yes sends the reading.
            if (MessageBox.Show(message, "Are you sure?",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Uses the same SetTemperature conversion as the fuel probe, posted to the ambient
                // endpoint.
                try
                {
                    (HttpStatusCode statusCode, float offset) result
                        = Helper.HttpPost<float>("http://" + FuelRig.IpAddress + "/SETAMBIENTTEMPERATURE", 
                            Helper.StructureToByteArray(DeviceBase.SetTemperature(temperature, FuelRig.Config.ShowAsC)));

                    // The returned offset feeds OffsetTemp2 when SaveChanges runs with SaveSystem
                    // set.
                    if (result.statusCode == HttpStatusCode.OK)
                    {
                        ((IHTMLInputElement)Document.getElementById("SystemAmbientOffset")).value = string.Format("{0:0.0}", result.offset);
                    }
                }
                catch (Exception)
                {
                    // Any failure closes the window.
                    MessageBox.Show("Unable to find fuel rig.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
        }

        /// <summary>
        /// Asks the rig to erase its whole transaction log after confirmation. OK gives a success
        /// message; any other status falls through to the generic error below.
        /// </summary>
        public void ClearLogFile()
        {
            // The question icon marks this as a destructive choice.
            if (MessageBox.Show("Are you sure you want to remove all transaction log entries from this fuel rig?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Only the status is checked; the reply body is not used.
                try
                {
                    (HttpStatusCode statusCode, byte[]) result = 
                        Helper.HttpPost("http://" + FuelRig.IpAddress + "/CLEARLOG", new byte[1]);

                    // The early return keeps the error message at the end from showing after a
                    // success.
                    if (result.statusCode == HttpStatusCode.OK)
                    {
                        MessageBox.Show("Log file has been cleared.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Leaves before the error message below.
                        return;
                    }
                }
                catch (Exception)
                {
                    // A thrown exception closes the window; the return stops the generic error
                    // from showing as well.
                    MessageBox.Show("Unable to find fuel rig.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                    // Stops the generic error from showing on top of this one.
                    return;
                }
                // Reached only for a reply whose status is not OK.
                MessageBox.Show("An error occured while trying to clear the log file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Downloads the log, decodes it on the UI thread, then passes the records to
        /// Device.SyncToExcel on a background thread. The button is disabled and relabelled until
        /// that work ends.
        /// </summary>
        public void SyncToExcel()
        {
            try
            {
                // Disabling the button before the download stops a second sync from starting while
                // one is still running.
                Document.getElementById("SyncToExcel").innerHTML = "Syncing...";
                ((IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = true;
                (HttpStatusCode statusCode, byte[] result) = Helper.HttpGet("http://" + FuelRig.IpAddress + "/TRANSACTIONS");
                // Any status other than OK is taken to mean there is nothing to sync.
                if (statusCode == HttpStatusCode.OK)
                {
                    // The records are collected here, before the worker starts, so the worker
                    // never touches the page or the reply buffer.
                    var transactions = new List<TRANSACTION>();
                    // The reply is a plain run of fixed-size records with the TRANSACTION
                    // marshalled size. For example, with 64-byte records, 192 bytes give three
                    // records starting at 0, 64 and 128.
                    int length = Marshal.SizeOf(new TRANSACTION());
                    // A trailing fragment shorter than one record is still passed on; Take simply
                    // returns fewer bytes.
                    for (int i = 0; i < result.Length; i += length)
                    {
                        // Skip and Take rescan the array from its start for every record, so
                        // decoding time grows with the square of the log size.
                        byte[] buffer = result.Skip(i).Take(length).ToArray();
                        // Helper.ByteArrayToStructure turns each slice into one TRANSACTION value.
                        var t = Helper.ByteArrayToStructure<TRANSACTION>(buffer);
                        // Records keep the order the rig sent them, unlike RefreshLogFile, which
                        // reverses them.
                        transactions.Add(t);
                    }

                    // The worker keeps the Excel work off the UI thread while the user can still
                    // see the page.
                    var bw = new BackgroundWorker();
                    // Runs on a thread-pool thread.
                    bw.DoWork += (s, args) =>
                    {
                        // Passes the rig's serial number, the decoded records, true and the rig's
                        // address.
                        Device.SyncToExcel(FuelRig.SerialNo, transactions, true, FuelRig.IpAddress);
                    };
                    // RunWorkerCompleted is raised on the thread that called RunWorkerAsync when
                    // that thread has a synchronization context, as a WPF UI thread does, so the
                    // page can be touched here.
                    bw.RunWorkerCompleted += (s, eargs) =>
                    {
                        // Restores the label and re-enables the button after the sync, whether it
                        // succeeded or threw.
                        Document.getElementById("SyncToExcel").innerHTML = "Sync to Excel";
                        ((IHTMLButtonElement)Document.getElementById("SyncToExcel")).disabled = false;
                    };
                    // Returns at once; the button stays disabled until the completed handler runs.
                    bw.RunWorkerAsync();
                }
                else
                {
                    // On this path the button keeps its disabled "Syncing..." state, since only
                    // the worker's completed handler restores it.
                    MessageBox.Show("There are no log entries to synchronise.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch(Exception e)
            {
                // The exception text is shown as it is before the window closes.
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Closing also ends the session on this path, with the button still disabled.
                Window.Close();
            }
        }

        /// <summary>
        /// Builds an .xlsx workbook from the rig's log with one worksheet named after the serial
        /// number, a styled header row and one row per record, then saves it and tries to open it
        /// in Excel.
        /// </summary>
        public void DownloadLogFile()
        {
            // The dialog is only shown once the log download has succeeded, so an unreachable rig
            // never prompts for a file name.
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save fuel log as an Excel file",
                Filter = "Microsoft Excel Document|*.xlsx"
            };

            // The outer catch treats any failure, including errors while building the workbook, as
            // the rig not being found.
            try
            {
                (HttpStatusCode statusCode, byte[] result) = Helper.HttpGet("http://" + FuelRig.IpAddress + "/TRANSACTIONS");

                // A non-OK status is reported as an empty log.
                if (statusCode == HttpStatusCode.OK)
                {
                    // Cancelling the dialog skips all the work silently.
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // Disposing the package at the end releases it after saving.
                        using (var p = new ExcelPackage())
                        {
                            // Add worksheet
                            ExcelWorksheet ws = p.Workbook.Worksheets.Add(FuelRig.SerialNo);

                            // Record size used to step through the reply, as in SyncToExcel.
                            int length = Marshal.SizeOf(new TRANSACTION());

                            // The header row defines 21 columns, A to U; the styling range below
                            // must be kept in step if columns are added.
                            ws.Cells[1, 1].Value = "Fill #";
                            ws.Cells[1, 2].Value = "Date/Time";
                            ws.Cells[1, 3].Value = "Driver";
                            ws.Cells[1, 4].Value = "Event";
                            ws.Cells[1, 5].Value = "Session";
                            ws.Cells[1, 6].Value = "Requested Time";
                            ws.Cells[1, 7].Value = "Time";
                            ws.Cells[1, 8].Value = "Delivered Kg";
                            ws.Cells[1, 9].Value = "Delivered Lb";
                            ws.Cells[1, 10].Value = "Litres";
                            ws.Cells[1, 11].Value = "Temperature 'C";
                            ws.Cells[1, 12].Value = "Temperature 'F";
                            ws.Cells[1, 13].Value = "Imbalance";
                            ws.Cells[1, 14].Value = "Start Weight Kg";
                            ws.Cells[1, 15].Value = "End Weight Kg";
                            ws.Cells[1, 16].Value = "Start Weight Lb";
                            ws.Cells[1, 17].Value = "End Weight Lb";
                            ws.Cells[1, 18].Value = "Density";
                            ws.Cells[1, 19].Value = "Deadman";
                            ws.Cells[1, 20].Value = "Flowrate";
                            ws.Cells[1, 21].Value = "Telemetry Id";

                            // This date format is applied to the whole column, so the header cell
                            // in row 1 is unaffected because it holds text.
                            ws.Column(2).Style.Numberformat.Format = "dd/mm/yyyy hh:mm";
                            // Requested and actual fill times use one decimal, as the page does
                            // elsewhere.
                            ws.Column(6).Style.Numberformat.Format = "0.0";
                            ws.Column(7).Style.Numberformat.Format = "0.0";
                            // Columns 8 to 20 use two decimals; the column 13 imbalance is a value
                            // in milliseconds.
                            ws.Column(8).Style.Numberformat.Format = "0.00";
                            ws.Column(9).Style.Numberformat.Format = "0.00";
                            ws.Column(10).Style.Numberformat.Format = "0.00";
                            ws.Column(11).Style.Numberformat.Format = "0.00";
                            ws.Column(12).Style.Numberformat.Format = "0.00";
                            ws.Column(13).Style.Numberformat.Format = "0.00";
                            ws.Column(14).Style.Numberformat.Format = "0.00";
                            ws.Column(15).Style.Numberformat.Format = "0.00";
                            ws.Column(16).Style.Numberformat.Format = "0.00";
                            ws.Column(17).Style.Numberformat.Format = "0.00";
                            ws.Column(18).Style.Numberformat.Format = "0.00";
                            ws.Column(19).Style.Numberformat.Format = "0.00";
                            ws.Column(20).Style.Numberformat.Format = "0.00";

                            // The A1:U1 range covers exactly the 21 header cells written above.
                            ws.Cells["A1:U1"].Style.Fill.PatternType = ExcelFillStyle.Solid;
                            ws.Cells["A1:U1"].Style.Font.Color.SetColor(Color.White);
                            ws.Cells["A1:U1"].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 50, 100, 150));
                            ws.Cells["A1:U1"].Style.Font.Bold = true;
                            // Data rows start under the header.
                            int rowCount = 2;
                            // fillCount numbers fills within one event and session, starting from
                            // 1.
                            int fillCount = 1;
                            // Starting these at empty makes the first record count as a change, so
                            // its count is 1.
                            string event_id = string.Empty;
                            string session_id = string.Empty;
                            // Each record is written in its own try block, so one bad record is
                            // skipped and its row number reused by the next good one.
                            for (int i = 0; i < result.Length; i += length)
                            {
                                // A failure anywhere in a row, for example an invalid date, drops
                                // that row without a message.
                                try
                                {
                                    // Same record slicing as in SyncToExcel.
                                    byte[] buffer = result.Skip(i).Take(length).ToArray();
                                    // Decodes one fixed-size record.
                                    var t = Helper.ByteArrayToStructure<TRANSACTION>(buffer);

                                    // Joins car number, driver and team into one cell, for example
                                    // "7, Smith, Blue".
                                    string driverName = $"{t.Number}, {t.Name}, {t.Team}";

                                    // Delivered fuel is the drop in kilograms between the start
                                    // and end of the fill.
                                    float delivered = t.StartWeight - t.EndWeight;

                                    // The count restarts when either field differs from the
                                    // previous record. For example, records in sessions Q, Q, R
                                    // are numbered 1, 2, 1.
                                    if (t.Event != event_id || t.Session != session_id)
                                        fillCount = 1;

                                    // Remembers this record's event for the next comparison.
                                    event_id = t.Event;
                                    // Remembers this record's session for the next comparison.
                                    session_id = t.Session;

                                    ws.Cells[rowCount, 1].Value = fillCount;
                                    // Month is stored zero-based, so adding 1 turns 0 into
                                    // January; an out-of-range value throws and drops the row.
                                    ws.Cells[rowCount, 2].Value = new DateTime(t.Year, t.Month + 1, t.Day, t.Hour, t.Minute, t.Second);
                                    ws.Cells[rowCount, 3].Value = driverName;
                                    ws.Cells[rowCount, 4].Value = t.Event;
                                    ws.Cells[rowCount, 5].Value = t.Session;
                                    ws.Cells[rowCount, 6].Value = t.RequestTime;
                                    ws.Cells[rowCount, 7].Value = t.TimeTaken;
                                    ws.Cells[rowCount, 8].Value = delivered;
                                    // Pound columns are derived from the kilogram values, which
                                    // stay the stored unit.
                                    ws.Cells[rowCount, 9].Value = Helper.Kgs2Lbs(delivered);
                                    ws.Cells[rowCount, 10].Value = t.Ltrs;
                                    ws.Cells[rowCount, 11].Value = t.Temperature;
                                    // Temperature is stored in Celsius; the Fahrenheit column is
                                    // derived.
                                    ws.Cells[rowCount, 12].Value = Helper.C2F(t.Temperature);
                                    // A TimeSpan tick is 100 ns, so multiplying the difference by
                                    // 10 treats it as microseconds. For example, 2500 gives 25000
                                    // ticks, which is 2.5 ms.
                                    ws.Cells[rowCount, 13].Value = new TimeSpan((t.VentTime - t.HoseTime) * 10).TotalMilliseconds;
                                    ws.Cells[rowCount, 14].Value = t.StartWeight;
                                    ws.Cells[rowCount, 15].Value = t.EndWeight;
                                    ws.Cells[rowCount, 16].Value = Helper.Kgs2Lbs(t.StartWeight);
                                    ws.Cells[rowCount, 17].Value = Helper.Kgs2Lbs(t.EndWeight);
                                    ws.Cells[rowCount, 18].Value = t.Density;
                                    ws.Cells[rowCount, 19].Value = t.DeadmanPercent;
                                    // Flow rate in litres per second; for example, 40 litres in 8
                                    // seconds gives 5.
                                    ws.Cells[rowCount, 20].Value = t.Ltrs / t.TimeTaken;
                                    // The cell shows the word Telemetry and links to the rig's
                                    // per-fill telemetry page.
                                    ws.Cells[rowCount, 21].Value = "Telemetry";
                                    // The id from the record picks the same TELEMETRY_ resource
                                    // that GetTelemetry downloads.
                                    var link = new Uri($"http://{FuelRig.IpAddress}/TELEMETRY_{t.TelemetryId}");
                                    ws.Cells[rowCount, 21].Hyperlink = link;
                                    ws.Cells[rowCount, 21].Style.Font.Color.SetColor(Color.Blue);
                                    rowCount++;
                                    fillCount++;
                                }
                                catch (Exception) { }
                            }

                            // Runs after all rows are written, so widths fit the data as well as
                            // the headers.
                            ws.Cells.AutoFitColumns();

                            // The file is only written by Save below.
                            p.File = new FileInfo(saveFileDialog.FileName);
                            try
                            {
                                // Save fails if the target file is locked, for example when it is
                                // already open in Excel, and that is what the message below
                                // assumes.
                                p.Save();
                                try
                                {
                                    // Quoting the path keeps names with spaces as a single
                                    // argument; if Excel cannot be started, the file is still
                                    // saved and nothing is shown.
                                    Process.Start("excel.exe", $"\"{saveFileDialog.FileName}\"");
                                }
                                catch (Exception) { }
                            }
                            catch (Exception)
                            {
                                // This catch covers only the save.
                                MessageBox.Show("Unable to save log file, check file is not already open.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                else
                {
                    // Shown for any non-OK status.
                    MessageBox.Show("The log file is empty.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
                // Any failure in download or building closes the window.
                MessageBox.Show("Unable to find fuel rig.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Closes the device window after the message.
                Window.Close();
            }
        }

        /// <summary>
        /// Fills the three theme inputs from a Windows color dialog; nothing is saved until
        /// SaveChanges reads them.
        /// </summary>
        public void ColourPicker()
        {
            // Windows Forms dialog, used from WPF.
            var colourDialog = new ColorDialog();
            // Each channel is written as a number 0–255, and SaveChanges casts those numbers back
            // to bytes.
            if (colourDialog.ShowDialog() == DialogResult.OK)
            {
                ((IHTMLInputElement)Document.getElementById("ThemeRed")).value = colourDialog.Color.R.ToString();
                ((IHTMLInputElement)Document.getElementById("ThemeGreen")).value = colourDialog.Color.G.ToString();
                ((IHTMLInputElement)Document.getElementById("ThemeBlue")).value = colourDialog.Color.B.ToString();
            }
        }

        /// <summary>
        /// Copies every settings input into FuelRig.Config, writes Excel sync options to the
        /// registry, posts the two temperature overrides, then posts the whole Config. Only the
        /// status of that last post decides the message shown.
        /// </summary>
        public void SaveChanges()
        {
            // Any exception, including a failed post, shows its text and closes the window.
            try
            {
                // Text fields are cut to 30 characters.
                FuelRig.Config.Event = Helper.MaxLen(((IHTMLInputElement)Document.getElementById("RaceEvent")).value, 30);
                FuelRig.Config.Session = Helper.MaxLen(((IHTMLInputElement)Document.getElementById("RaceSession")).value, 30);

                // Exactly three drivers are read, from inputs Car1 to Car3, into Drivers[0] to
                // Drivers[2].
                for (int index = 0; index < 3; index++)
                {
                    // Helper.ToInt and Helper.ToFloat do the conversion from the page text.
                    FuelRig.Config.Drivers[index].Number = Helper.ToInt(((IHTMLInputElement)Document.getElementById($"Car{index + 1}Number")).value);
                    FuelRig.Config.Drivers[index].Name = Helper.MaxLen(((IHTMLInputElement)Document.getElementById($"Car{index + 1}DriverName")).value, 30);
                    FuelRig.Config.Drivers[index].Team = Helper.MaxLen(((IHTMLInputElement)Document.getElementById($"Car{index + 1}TeamName")).value, 30);
                    FuelRig.Config.Drivers[index].Capacity = Helper.ToFloat(((IHTMLInputElement)Document.getElementById($"Car{index + 1}Capacity")).value);
                }

                // The default fill time taken from FillTime.
                FuelRig.Config.DefaultTime = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("FillTime")).value);

                // Five quick-fill values, paired by index with the type selects below.
                FuelRig.Config.QuickFill[0] = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("Quick1")).value);
                FuelRig.Config.QuickFill[1] = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("Quick2")).value);
                FuelRig.Config.QuickFill[2] = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("Quick3")).value);
                FuelRig.Config.QuickFill[3] = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("Quick4")).value);
                FuelRig.Config.QuickFill[4] = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("Quick5")).value);

                // The type is the select's zero-based option index, stored as a byte.
                FuelRig.Config.QuickFillType[0] = (byte)((IHTMLSelectElement)Document.getElementById("Quick1Type")).selectedIndex;
                FuelRig.Config.QuickFillType[1] = (byte)((IHTMLSelectElement)Document.getElementById("Quick2Type")).selectedIndex;
                FuelRig.Config.QuickFillType[2] = (byte)((IHTMLSelectElement)Document.getElementById("Quick3Type")).selectedIndex;
                FuelRig.Config.QuickFillType[3] = (byte)((IHTMLSelectElement)Document.getElementById("Quick4Type")).selectedIndex;
                FuelRig.Config.QuickFillType[4] = (byte)((IHTMLSelectElement)Document.getElementById("Quick5Type")).selectedIndex;

                // Read with ToFloat like the other numeric fields.
                FuelRig.Config.Alps = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("Alps")).value);

                // These two start at 0 but are always set below.
                float density = 0.0f;
                float minmax = 0.0f;
                // Asks the page's script which temperature scale its density inputs use; 1
                // switches to the other pair of fields.
                int temperatureUnit = (int)Browser.InvokeScript("GetTemperatureUnit");
                float min = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("FuelDensity10")).value);
                float max = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("FuelDensity35")).value);
                // Only the source fields change with the unit; the same 25-step interpolation
                // follows.
                if (temperatureUnit == 1)
                {
                    min = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("FuelDensity9")).value);
                    max = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("FuelDensity27")).value);
                }
                // minmax is the density drop per table step, taking max as 25 steps after min.
                minmax = (min - max) / 25.0f;
                // density is the value for entry 0, nine steps before min, so entry 9 equals min
                // and entry 34 equals max.
                density = min + minmax * 9;
                // Fills 40 entries by straight-line extension. With min 0.755 and max 0.735, the
                // step is 0.0008, entry 0 is 0.7622, entry 9 is 0.755, entry 34 is 0.735 and entry
                // 39 is 0.731.
                for (int d = 0; d <= 39; d++)
                {
                    FuelRig.Config.Settings.FuelDensity[d] = (density - d * minmax);
                }

                // Minimum and maximum from the deadman fields, stored in Settings.
                FuelRig.Config.Settings.DeadmanMin = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("DeadmanMinimum")).value);
                FuelRig.Config.Settings.DeadmanMax = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("DeadmanMaximum")).value);

                // The stabilisation threshold is stored as an integer.
                FuelRig.Config.Settings.Stabilisation = Helper.ToInt(((IHTMLInputElement)Document.getElementById("StabilisationThreshold")).value);

                // These conversions use ShowAsKg as it stands before this save, because the
                // WeightUnits select is read only further down.
                float full = DeviceBase.SetWeight(Helper.ToFloat(((IHTMLInputElement)Document.getElementById("FullCapacity")).value), FuelRig.Config.ShowAsKg);
                float low = DeviceBase.SetWeight(Helper.ToFloat(((IHTMLInputElement)Document.getElementById("LowWarning")).value), FuelRig.Config.ShowAsKg);
                float empty = DeviceBase.SetWeight(Helper.ToFloat(((IHTMLInputElement)Document.getElementById("TankEmpty")).value), FuelRig.Config.ShowAsKg);

                // Raw scale counts are weight times Divisor plus Zerotare. With Divisor 100 and
                // Zerotare 5000, a full capacity of 80 gives 13000.
                FuelRig.Config.Settings.Max = (int)(FuelRig.Config.Settings.Divisor * full + FuelRig.Config.Settings.Zerotare);
                FuelRig.Config.Settings.Low = (int)(FuelRig.Config.Settings.Divisor * low + FuelRig.Config.Settings.Zerotare);
                FuelRig.Config.Settings.Empty = (int)(FuelRig.Config.Settings.Divisor * empty + FuelRig.Config.Settings.Zerotare);

                // The name is cut to 30 characters and becomes FriendlyName once the rig accepts
                // the config.
                FuelRig.Config.DeviceName = Helper.MaxLen(((IHTMLInputElement)Document.getElementById("DeviceName")).value, 30);
                // For these selects, option 1 means on, except the two unit selects, where option
                // 0 means Celsius and kilograms.
                FuelRig.Config.VentHose = ((IHTMLSelectElement)Document.getElementById("VentHose")).selectedIndex == 1;
                FuelRig.Config.ShowAsC = ((IHTMLSelectElement)Document.getElementById("TemperatureUnits")).selectedIndex == 0;
                FuelRig.Config.ShowAsKg = ((IHTMLSelectElement)Document.getElementById("WeightUnits")).selectedIndex == 0;
                FuelRig.Config.EnableWifi = ((IHTMLSelectElement)Document.getElementById("EnableWifi")).selectedIndex == 1;
                FuelRig.Config.LockFill = ((IHTMLSelectElement)Document.getElementById("LockFill")).selectedIndex == 1;
                
                // The cast to byte keeps only the low 8 bits, so a value of 256 would become 0.
                FuelRig.Config.ThemeR = (byte)Helper.ToInt(((IHTMLInputElement)Document.getElementById("ThemeRed")).value);
                FuelRig.Config.ThemeG = (byte)Helper.ToInt(((IHTMLInputElement)Document.getElementById("ThemeGreen")).value);
                FuelRig.Config.ThemeB = (byte)Helper.ToInt(((IHTMLInputElement)Document.getElementById("ThemeBlue")).value);
                
                // Option 1 turns this flag on.
                FuelRig.Config.UsePT100 = ((IHTMLSelectElement)Document.getElementById("UsePT100")).selectedIndex == 1;

                // A default of -1 marks a pin box that is empty or not a number.
                int pin1 = Helper.ToInt(((IHTMLInputElement)Document.getElementById("Pin1")).value, -1);
                int pin2 = Helper.ToInt(((IHTMLInputElement)Document.getElementById("Pin2")).value, -1);
                int pin3 = Helper.ToInt(((IHTMLInputElement)Document.getElementById("Pin3")).value, -1);
                int pin4 = Helper.ToInt(((IHTMLInputElement)Document.getElementById("Pin4")).value, -1);
                // The stored pin changes only when all four boxes hold non-negative numbers;
                // otherwise the old pin stays.
                if (pin1 >= 0 && pin2 >= 0 && pin3 >= 0 && pin4 >= 0)
                {
                    // Values above 255 lose their high bits when cast to byte.
                    FuelRig.Config.PinCode[0] = (byte)pin1;
                    FuelRig.Config.PinCode[1] = (byte)pin2;
                    FuelRig.Config.PinCode[2] = (byte)pin3;
                    FuelRig.Config.PinCode[3] = (byte)pin4;
                }

                // The Excel sync options live only in the local registry, under the same
                // per-serial key as the pin, and never go to the rig.
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelRig.SerialNo, "FillTimeCell", ((IHTMLInputElement)Document.getElementById("ExcelFillTimeCell")).value ?? string.Empty);
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelRig.SerialNo, "AutoSyncFillTime", ((IHTMLSelectElement)Document.getElementById("ExcelAutoSyncFillTime")).selectedIndex);
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelRig.SerialNo, "SyncFrequency", Helper.ToInt(((IHTMLInputElement)Document.getElementById("ExcelSyncFrequency")).value));
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelRig.SerialNo, "CarIndex", ((IHTMLSelectElement)Document.getElementById("ExcelCarIndex")).selectedIndex);
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Velrinex Technologies\" + FuelRig.SerialNo, "ValueFormat", ((IHTMLSelectElement)Document.getElementById("ExcelValueFormat")).selectedIndex);

                // Updates the in-memory theme at once, before the rig has accepted the config.
                FuelRig.Theme[0] = FuelRig.Config.ThemeR;
                FuelRig.Theme[1] = FuelRig.Config.ThemeG;
                FuelRig.Theme[2] = FuelRig.Config.ThemeB;

                // When SaveSystem is set, these fields overwrite Settings, including the Max, Low
                // and Empty counts computed above from the capacity fields.
                if (FuelRig.SaveSystem)
                {
                    // Zerotare and Divisor are overwritten only after the counts above were
                    // computed, so those counts used the old calibration.
                    FuelRig.Config.Settings.Zerotare = Helper.ToInt(((IHTMLInputElement)Document.getElementById("SystemZerotare")).value);
                    FuelRig.Config.Settings.Divisor = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("SystemDivisor")).value);
                    FuelRig.Config.Settings.Max = Helper.ToInt(((IHTMLInputElement)Document.getElementById("SystemMax")).value);
                    FuelRig.Config.Settings.Low = Helper.ToInt(((IHTMLInputElement)Document.getElementById("SystemLow")).value);
                    FuelRig.Config.Settings.Empty = Helper.ToInt(((IHTMLInputElement)Document.getElementById("SystemEmpty")).value);
                    FuelRig.Config.Settings.OffsetTemp1 = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("SystemFuelOffset")).value);
                    FuelRig.Config.Settings.OffsetTemp2 = Helper.ToFloat(((IHTMLInputElement)Document.getElementById("SystemAmbientOffset")).value);
                }

                (HttpStatusCode statusCode, byte[] result) configResults =
                Helper.HttpPost<float>("http://" + FuelRig.IpAddress + "/SETFUELTEMPOVERRIDE",
                    Helper.ToFloat(((IHTMLInputElement)Document.getElementById("SystemFuelOverride")).value));

                // This reply replaces the previous one without being checked.
                configResults =
                    Helper.HttpPost<float>("http://" + FuelRig.IpAddress + "/SETAMBIENTTEMPOVERRIDE",
                        Helper.ToFloat(((IHTMLInputElement)Document.getElementById("SystemAmbientOverride")).value));

                // Posts the whole Config; only this reply's status is checked below.
                configResults =
                    Helper.HttpPost<CONFIG>("http://" + FuelRig.IpAddress + "/CONFIG", FuelRig.Config);

                // OK confirms the save; NotAcceptable means the rig rejects this config layout;
                // any other status shows nothing.
                if (configResults.statusCode == HttpStatusCode.OK)
                {
                    // The window name is updated only after the rig has accepted the new config.
                    FuelRig.FriendlyName = FuelRig.Config.DeviceName;
                    // Shown only when the rig accepted the config.
                    MessageBox.Show("Settings have been saved.", "Norvavan", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Lets the page clear its record of fields edited since the last save.
                    Browser.InvokeScript("ResetDirtyFields");
                }
                else if (configResults.statusCode == HttpStatusCode.NotAcceptable)
                {
                    // The window closes, so an incompatible rig cannot be edited further.
                    MessageBox.Show("This config page is not compatible with this fuel rig device. Check version!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // show an error and close the window
                    Window.Close();
                }
            }
            catch (Exception e)
            {
                // The exception text is shown before the window closes.
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // show an error and close the window
                Window.Close();
            }
        }

        /// <summary>
        /// Sends a fill-time request for a car and reports the rig's answer in a tray balloon. car
        /// is 1-based, from 1 to 3 as in SaveChanges.
        /// </summary>
        public void SendRequest_Click(int car, float value)
        {
            // Any exception shows its text and closes the window.
            try
            {
                // CarIndex is zero-based, so car 1 becomes 0. The time is rounded to one decimal,
                // so 12.34 becomes 12.3.
                byte[] req = Helper.StructureToByteArray(new FUELREQUEST()
                {
                    CarIndex = car - 1,
                    FillTime = (float)Math.Round(value, 1)
                });

                (HttpStatusCode statusCode, byte[] result) = Helper.HttpPost("http://" + FuelRig.IpAddress + "/FUELREQUEST", req);

                // OK alone is not success; the first byte of the body carries the rig's verdict.
                if (statusCode == HttpStatusCode.OK)
                {
                    // A first byte of 1 means the request was accepted.
                    if (result[0] == 1)
                    {
                        // The balloon shows the rounded value that was actually sent.
                        FuelRig.MainWindow.NotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                        FuelRig.MainWindow.NotifyIcon.BalloonTipText = $"New fuel request time of {(float)Math.Round(value, 1)}s has been processed successfully.";
                        FuelRig.MainWindow.NotifyIcon.ShowBalloonTip(1);
                    }
                    else
                    {
                        // Any other first byte is reported as the device not being ready.
                        FuelRig.MainWindow.NotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                        FuelRig.MainWindow.NotifyIcon.BalloonTipText = $"Unable to process fuel request, device is not in ready state.";
                        FuelRig.MainWindow.NotifyIcon.ShowBalloonTip(1);
                    }
                }
                // This is a separate check, not an else branch; other statuses show nothing.
                if (statusCode == HttpStatusCode.NotAcceptable)
                {
                    // Shown before the window closes, as in SaveChanges.
                    MessageBox.Show("Fuel request is not compatible with this fuel rig device. Check version!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Window.Close();
                }
            }
            catch(Exception e)
            {
                // The exception text is shown as it is.
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // show an error and close the window
                Window.Close();
            }
        }

        /// <summary>
        /// Closes the device window without saving anything.
        /// </summary>
        public void Cancel()
        {
            // Unsaved edits on the page are lost.
            Window.Close();
        }

        /// <summary>
        /// Fills the detail panel for one log record found by telemetry id, then downloads that
        /// fill's telemetry text and draws the deadman and flow-rate charts as SVG polylines 140
        /// pixels tall.
        /// </summary>
        public void GetTelemetry(IHTMLElement element, long id)
        {
            // element is the clicked button, or null when RefreshLogFile picks the newest record;
            // the page's SetButtons decides what to highlight.
            Browser.InvokeScript("SetButtons", element);

            // Needs Transactions from RefreshLogFile. The id is compared again below, so a default
            // record from a missed search is not used.
            TRANSACTION t = Transactions.FirstOrDefault(x => x.TelemetryId == id);
            // An unknown id leaves the panel as it was.
            if (t.TelemetryId == id)
            {
                // Month is zero-based, as in the spreadsheet export.
                DateTime time = new DateTime(t.Year, t.Month + 1, t.Day, t.Hour, t.Minute, t.Second);

                // Weights are converted to the display unit; volume in litres is weight divided by
                // density per thousand, for example 36 kg at 720 gives 50.
                string sDeliveredWeight = string.Format("{0:0.0}", DeviceBase.GetWeight(t.StartWeight - t.EndWeight, FuelRig.Config.ShowAsKg));
                // Volume is worked out from the kilogram drop and the density.
                string sDeliveredFluid = string.Format("{0:0.0}", (t.StartWeight - t.EndWeight) / (t.Density / 1000f));

                Document.getElementById("TransactionDateTime").innerHTML = time.ToString();
                // Text fields from the rig are HTML-encoded before going into innerHTML.
                Document.getElementById("TransactionEvent").innerHTML = WebUtility.HtmlEncode(t.Event);
                Document.getElementById("TransactionSession").innerHTML = WebUtility.HtmlEncode(t.Session);
                Document.getElementById("TransactionDriver").innerHTML = t.Number.ToString();
                Document.getElementById("TransactionName").innerHTML = WebUtility.HtmlEncode(t.Name);
                Document.getElementById("TransactionTeam").innerHTML = WebUtility.HtmlEncode(t.Team);
                Document.getElementById("TransactionStartWeight").innerHTML = string.Format("{0:0.0}", DeviceBase.GetWeight(t.StartWeight, FuelRig.Config.ShowAsKg));
                Document.getElementById("TransactionStartFluid").innerHTML = string.Format("{0:0.0}", (t.StartWeight / (t.Density / 1000f)));
                Document.getElementById("TransactionEndWeight").innerHTML = string.Format("{0:0.0}", DeviceBase.GetWeight(t.EndWeight, FuelRig.Config.ShowAsKg));
                Document.getElementById("TransactionEndFluid").innerHTML = string.Format("{0:0.0}", (t.EndWeight / (t.Density / 1000f)));
                Document.getElementById("TransactionDeliveredWeight").innerHTML = sDeliveredWeight;
                Document.getElementById("TransactionDeliveredFluid").innerHTML = sDeliveredFluid;
                Document.getElementById("TransactionTimeActual").innerHTML = string.Format("{0:0.0}sec", t.TimeTaken);
                Document.getElementById("TransactionTimeRequested").innerHTML = string.Format("{0:0.0}sec", t.RequestTime);
                // Average flow in litres per second, shown to three decimals.
                Document.getElementById("TransactionFlowRate").innerHTML = string.Format("{0:0.000}", t.Ltrs / t.TimeTaken);
                Document.getElementById("TransactionTemperature").innerHTML = string.Format("{0:0.0}", DeviceBase.GetTemperature(t.Temperature, FuelRig.Config.ShowAsC));
                Document.getElementById("TransactionDensity").innerHTML = string.Format("{0:0.0}", t.Density);

                (HttpStatusCode statusCode, byte[] result) = Helper.HttpGet("http://" + FuelRig.IpAddress + "/TELEMETRY_" + id.ToString());

                if (statusCode == HttpStatusCode.OK)
                {
                    // Carriage returns are removed so the text splits cleanly on newlines whatever
                    // the line ending.
                    string data = Encoding.UTF8.GetString(result).Replace("\r", string.Empty);

                    string[] lines = data.Split('\n');
                    // Each series is a comma-separated line whose first field is its label.
                    string values = lines.FirstOrDefault(x => x.StartsWith("Deadman"));
                    if (values != null)
                    {
                        // Both charts are scaled to this element's width in pixels.
                        float max = Document.getElementById("TransactionAvgDeadman").offsetWidth;
                        string[] deadman = values.Split(',');
                        // Plots at most one point per pixel: points is the smaller of the sample
                        // count and the width.
                        float points = (deadman.Length - 1 < max) ? (deadman.Length - 1) : max;
                        // ratio is samples per plotted point. With 500 samples and a width of 250,
                        // ratio is 2, so samples 2, 4 and so on to 500 are used.
                        float ratio = (deadman.Length - 1) / points;
                        var offsets = new List<string>();
                        // Starting at 1 skips field 0, which is the label; the last index reached
                        // is deadman.Length - 1.
                        for (int i = 1; i <= points; i++)
                        {
                            int offset = (int)(i * ratio);
                            // A field that will not parse plots as 0.
                            float.TryParse(deadman[offset], out float d);
                            float x = (max / points) * i;
                            // Maps 0–100% onto 140–0 pixels, so 50% sits at y = 70, half way up
                            // the chart.
                            float y = 140 - (1.4f * d);
                            offsets.Add($"{x},{y}");
                        }
                        // The average bar height uses the same 1.4 pixels per percent as the line.
                        Document.getElementById("TransactionAvgDeadman").setAttribute("value", string.Format("{0:0}%", t.DeadmanPercent), 1);
                        Document.getElementById("TransactionAvgDeadman").style.height = (1.4f * t.DeadmanPercent).ToString() + "px";
                        Browser.InvokeScript("SetPolyline", "TransactionDeadmanPolyline", string.Join(" ", offsets));
                    }
                    // Flow samples are read from the line labelled "Flow Rate 10ms".
                    values = lines.FirstOrDefault(x => x.StartsWith("Flow Rate 10ms"));
                    if (values != null)
                    {
                        // Same width source as the deadman chart.
                        float max = Document.getElementById("TransactionAvgDeadman").offsetWidth;
                        // Skip(1) drops the label, so index 0 here is the first sample.
                        float[] flowrate = values.Split(',').Skip(1).Select(x => {float.TryParse(x, out float f); return f; }).ToArray();
                        // The chart top is the peak sample rounded up, at least 1, and raised to
                        // the average if that is higher. A peak of 1.23 gives a top of 2.
                        double range = Math.Ceiling(flowrate.Max());
                        if (range < 1)
                            range = 1;
                        // Keeps the average bar inside the chart.
                        if (t.Ltrs / t.TimeTaken > range)
                            range = t.Ltrs / t.TimeTaken;
                        // Same point thinning as the deadman chart.
                        float points = (flowrate.Length - 1 < max) ? (flowrate.Length - 1) : max;
                        // Samples per plotted point, as above.
                        float ratio = (flowrate.Length - 1) / points;
                        var offsets = new List<string>();
                        for (int i = 1; i <= points; i++)
                        {
                            // With index 0 the first sample, the loop never plots it.
                            int offset = (int)(i * ratio);
                            float x = (max / points) * i;
                            // Scales flow to pixels from the bottom: with a top of 2, a sample of
                            // 1.0 gives y = 70; a sample of 0 divides by zero and gives a double
                            // infinity, not an exception.
                            double y = 140 - (140 / (range / flowrate[offset]));
                            offsets.Add($"{x},{y}");
                        }

                        // The peak is rounded to three decimals for its label.
                        double mx = Math.Round(flowrate.Max(), 3);
                        Document.getElementById("TransactionMaxLps").setAttribute("value", mx.ToString() + "max", 1);
                        // Bar heights use the same pixels-per-unit as the line.
                        Document.getElementById("TransactionMaxLps").style.height = ((140 / range) * mx).ToString() + "px";

                        // The average is rounded to three decimals for its label.
                        double av = Math.Round(t.Ltrs / t.TimeTaken, 3);
                        Document.getElementById("TransactionAvgLps").setAttribute("value", av.ToString() + "avg", 1);
                        Document.getElementById("TransactionAvgLps").style.height = $"{(140 / range) * av}px";

                        // The page's SetPolyline draws the joined "x,y" pairs.
                        Browser.InvokeScript("SetPolyline", "TransactionFlowratePolyline", string.Join(" ", offsets));
                    }
                }
            }
        }

        /// <summary>
        /// Downloads and decodes the log, keeps it in Transactions newest first, and rebuilds the
        /// transaction list as HTML buttons. It then shows the newest record with a year of at
        /// least 1900, or hides the summary if the download fails.
        /// </summary>
        public void RefreshLogFile()
        {
            (HttpStatusCode statusCode, byte[] result) = Helper.HttpGet("http://" + FuelRig.IpAddress + "/TRANSACTIONS");

            // Any non-OK status empties the list and hides the summary.
            if (statusCode == HttpStatusCode.OK)
            {
                // A new list replaces the old one, so a failed refresh leaves the previous records
                // in place.
                Transactions = new List<TRANSACTION>();
                // Same fixed-size record slicing as the export methods.
                int length = Marshal.SizeOf(new TRANSACTION());
                // Steps through the reply one record size at a time.
                for (int i = 0; i < result.Length; i += length)
                {
                    // Each slice holds one record.
                    byte[] buffer = result.Skip(i).Take(length).ToArray();
                    // Decodes one record.
                    var t = Helper.ByteArrayToStructure<TRANSACTION>(buffer);
                    // Records are added in the order the rig sent them.
                    Transactions.Add(t);
                }

                // Reversing puts the last record the rig sent first.
                Transactions.Reverse();

                // Collects one HTML button per shown record.
                var tList = new List<string>();
                foreach (TRANSACTION t in Transactions)
                {
                    // Records with a year before 1900 are treated as empty and get no button, but
                    // they stay in Transactions.
                    if (t.Year < 1900)
                    {
                        // Skips this record and goes to the next.
                        continue;
                    }

                    // Month is stored zero-based.
                    DateTime time = new DateTime(t.Year, t.Month + 1, t.Day, t.Hour, t.Minute, t.Second);

                    // Units follow the saved ShowAsKg flag.
                    string sDeliveredWeight = string.Format("{0:0.0}{1}", DeviceBase.GetWeight(t.StartWeight - t.EndWeight, FuelRig.Config.ShowAsKg), (FuelRig.Config.ShowAsKg ? "kgs" : "lbs"));
                    // Volume in litres from the weight drop and density.
                    string sDeliveredFluid = string.Format("{0:0.0}ltrs", (t.StartWeight - t.EndWeight) / (t.Density / 1000f));

                    // Each button passes itself and its telemetry id back to GetTelemetry, through
                    // the page script.
                    string element = string.Format("<button onclick=\"window.external.getTelemetry(this, {0})\">", t.TelemetryId);
                    element += time.ToShortDateString() + " - " + time.ToLongTimeString() + "<br /><br />";
                    element += string.Format("Car {0}<br />", t.Number);
                    // Only event and session are encoded here; the number and values are formatted
                    // numbers.
                    element += WebUtility.HtmlEncode(t.Event) + "<br />" + WebUtility.HtmlEncode(t.Session) + "<br /><br />";
                    element += string.Format("{0:0.0}secs / {1} / {2}", t.TimeTaken, sDeliveredWeight, sDeliveredFluid);
                    element += "</button>";
                    tList.Add(element);
                }
                // Replacing innerHTML drops any earlier highlight set by SetButtons.
                Document.getElementById("TransactionList").innerHTML = string.Join(string.Empty, tList);
                Document.getElementById("TransactionSummary").style.display = "block";
                // Picks the first valid record, which after the reverse is the newest.
                TRANSACTION newest = Transactions.FirstOrDefault(t => t.Year >= 1900);
                // The year test covers a log where every record is invalid, in which case no
                // detail is shown.
                if (newest.Year >= 1900)
                    GetTelemetry(null, newest.TelemetryId);
            }
            else
            {
                // The failure path clears the list and hides the summary panel.
                Document.getElementById("TransactionList").innerHTML = string.Empty;
                Document.getElementById("TransactionSummary").style.display = "none";
            }
        }

        /// <summary>
        /// Saves the rig's config bytes to a .cfg file exactly as received, without decoding them.
        /// </summary>
        public void GetConfig()
        {
            // The dialog suggests FuelRig.cfg.
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Config Files (*.cfg)|*.cfg";
            saveFileDialog.FileName = "FuelRig.cfg";
            // The rig is only contacted after a file has been chosen.
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                (HttpStatusCode statusCode, byte[] result) = Helper.HttpGet("http://" + FuelRig.IpAddress + "/CONFIG");
                // Any other status writes nothing and says nothing.
                if (statusCode == HttpStatusCode.OK)
                {
                    // Overwrites any existing file.
                    File.WriteAllBytes(saveFileDialog.FileName, result);
                }
            }
        }

        /// <summary>
        /// Sends a chosen .cfg file to the rig's config endpoint as raw bytes; the reply is
        /// ignored, so a rejected file gives no message.
        /// </summary>
        public void SetConfig()
        {
            // Defaults to FuelRig.cfg to pair with GetConfig.
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Config Files (*.cfg)|*.cfg";
            openFileDialog.FileName = "FuelRig.cfg";

            // Cancelling sends nothing.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The whole file is read into memory.
                byte[] config = File.ReadAllBytes(openFileDialog.FileName);

                // The bytes are not checked locally.
                Helper.HttpPost("http://" + FuelRig.IpAddress + "/CONFIG", config);
            }
        }

        /// <summary>
        /// Saves the raw transaction log bytes to a file, in the same record layout the other log
        /// methods decode.
        /// </summary>
        public void GetLog()
        {
            // The dialog suggests FuelRig.Log.
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Log Files (*.log)|*.log";
            saveFileDialog.FileName = "FuelRig.Log";

            // The rig is only contacted after a file has been chosen.
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                (HttpStatusCode statusCode, byte[] result) = Helper.HttpGet("http://" + FuelRig.IpAddress + "/TRANSACTIONS");

                // Any other status writes nothing.
                if (statusCode == HttpStatusCode.OK)
                {
                    // Writes the reply exactly as received.
                    File.WriteAllBytes(saveFileDialog.FileName, result);
                }
            }
        }

        /// <summary>
        /// Posts a saved log file back to the transactions endpoint as raw bytes; the reply is
        /// ignored.
        /// </summary>
        public void SetLog()
        {
            // Uses the same file name as GetLog.
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Log Files (*.log)|*.log";
            openFileDialog.FileName = "FuelRig.Log";

            // Cancelling sends nothing.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The whole file is read into memory.
                byte[] log = File.ReadAllBytes(openFileDialog.FileName);

                // The upload goes to the same endpoint the log is downloaded from.
                Helper.HttpPost("http://" + FuelRig.IpAddress + "/TRANSACTIONS", log);
            }
        }

        /// <summary>
        /// After confirmation, asks the rig to store its current scale settings as its defaults. A
        /// plain GET is enough, and the reply is ignored.
        /// </summary>
        public void SetDefaults()
        {
            // Nothing is sent unless the user says Yes.
            if (MessageBox.Show("Set weight scale defaults to the current configuration?",
                                "Set Defaults",
                                MessageBoxButton.YesNo,
                       MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Carries no body.
                Helper.HttpGet("http://" + FuelRig.IpAddress + "/SETDEFAULTS");
            }
        }

        /// <summary>
        /// After confirmation, asks the rig to reset its scale settings to the stored defaults; the
        /// page fields are not refreshed here.
        /// </summary>
        public void RestoreDefaults()
        {
            // Nothing is sent unless the user says Yes.
            if (MessageBox.Show("Restore weight scale settings to their defaults?",
                                "Restore Defaults",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Carries no body and the reply is ignored.
                Helper.HttpGet("http://" + FuelRig.IpAddress + "/RESTOREDEFAULTS");
            }
        }

        /// <summary>
        /// Keeps a single fill-timing window per rig: opens one if FillScreen is null, otherwise
        /// brings the existing one to the front.
        /// </summary>
        public void ShowPopout()
        {
            // Null means no window is open.
            if (FuelRig.FillScreen == null)
            {
                // The new window is stored on FuelRig, so any script-methods instance for the same
                // rig sees it.
                FuelRig.FillScreen = new DeviceWindow(FuelRig, "FillScreen")
                {
                    Width = 640,
                    Height = 480,
                    Title = $"{FuelRig.FriendlyName} - Fill Timing",
                    ResizeMode = ResizeMode.CanResize,
                    MinWidth = 640,
                    MinHeight = 480
                };
                // The window is shown before the Closed handler is attached; both run on the UI
                // thread, so the handler is in place before any close can be handled.
                FuelRig.FillScreen.Show();
                // Clearing FillScreen on close lets the next call create a new window.
                FuelRig.FillScreen.Closed += FillScreen_Closed;
            }
            else
            {
                // Brings the open window forward.
                FuelRig.FillScreen.Focus();
            }
        }

        /// <summary>
        /// Dropping the reference makes ShowPopout build a fresh window next time.
        /// </summary>
        private void FillScreen_Closed(object sender, EventArgs e)
        {
            // Releases the closed window.
            FuelRig.FillScreen = null;
        }

        /// <summary>
        /// Sends the selected screen number to the rig as a packed int; text that will not parse
        /// sends 0, and the reply is ignored.
        /// </summary>
        public void SetScreen()
        {
            // The select element's value is read as the screen number.
            var t = (IHTMLSelectElement)Document.getElementById("SystemScreen");
            // Text that will not parse leaves screen at 0.
            int.TryParse(t.value, out var screen);

            // The reply is typed as a float but never read.
            Helper.HttpPost<float>("http://" + FuelRig.IpAddress + "/SETSCREEN",
                Helper.StructureToByteArray<int>(screen));
        }
    }
}

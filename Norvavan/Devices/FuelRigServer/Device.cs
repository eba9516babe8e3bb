/*
 * Connects one fuel rig to the desktop app over HTTP. The device's config, last transaction and
 * telemetry are fetched with GET, decoded from bytes, and written into an embedded HTML page
 * through mshtml. Base-class events drive the flow: a config change reloads Config and starts the
 * Excel sync timer, a keep-alive decodes LiveData and redraws the open window and fill screen, and
 * a finished transaction shows a balloon, is appended to an Excel sheet and is queued for redraw.
 * Config, LiveData, LastTransaction and LastTransactionDrawn are shared by all of these handlers,
 * so Config must be loaded before keep-alive rendering can show sensible values. A one-shot timer
 * separately reads a fill time from an Excel cell and posts it to the rig as a fuel request.
 */
using mshtml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;

namespace Norvavan.Devices.FuelRigServer
{
	internal class Device : DeviceBase
	{
		/// <summary>
		/// Holds the last copy decoded from the /CONFIG response. It is assigned only in
		/// Device_OnConfigChange and is read by every rendering and sync method below.
		/// </summary>
		internal CONFIG Config;

		/// <summary>
		/// When set, each keep-alive redraws this window through SetFillScreen. Device_OnStop
		/// closes it and sets it back to null.
		/// </summary>
		internal DeviceWindow FillScreen;

		/// <summary>
		/// Decoded from the raw /CONFIG bytes rather than from CONFIG. It is shown in the
		/// SystemFuelOverride field.
		/// </summary>
		internal float FuelTempOverride { get; set; }

		internal float AmbientTempOverride { get; set; }

		/// <summary>
		/// The config window. OpenDevice creates it lazily, and Window_Closed nulls it so the next
		/// open builds a fresh one.
		/// </summary>
		private DeviceWindow Window { get; set; }

		/// <summary>
		/// The latest keep-alive frame, replaced whole on each Device_OnKeepAlive.
		/// </summary>
		internal KEEPALIVE LiveData { get; set; }

		/// <summary>
		/// Null until the first successful /LASTTRANSACTION fetch, and the last-transaction panel
		/// stays hidden until then.
		/// </summary>
		internal TRANSACTION? LastTransaction { get; set; }

		/// <summary>
		/// One-shot timer (AutoReset false) that FillSyncTimer_Tick restarts by hand. Null means
		/// Excel fill-time sync is not running.
		/// </summary>
		private Timer FillSyncTimer { get; set; }

		/// <summary>
		/// While false, the next SetLiveDataFields pass redraws the last-transaction panel and
		/// fetches its telemetry once, then sets this true. Every new transaction resets it to
		/// false.
		/// </summary>
		private bool LastTransactionDrawn { get; set; }

		/// <summary>
		/// Sheet and cell address in the form "=Sheet1!B4", or empty to disable sync. This and the
		/// four values below are reloaded from the registry by RefreshExcelSyncConfig.
		/// </summary>
		private string FillTimeCell { get; set; }

		private int AutoSyncFillTime { get; set; }

		private int SyncFrequency { get; set; }

		private int CarIndex { get; set; }

		/// <summary>
		/// Selects how the cell value becomes seconds: 1 kgs, 2 lbs, 3 ltrs, anything else seconds.
		/// </summary>
		private int ValueFormat { get; set; }

		/// <summary>
		/// One-shot flag set by Button_Click. The next OnConfigWindowOpened consumes it to jump the
		/// page to page 2.
		/// </summary>
		private bool ShowRequestFuel { get; set; }

		internal bool SaveSystem { get; set; }

		public Device(MainWindow.Device device, MainWindow main, string serialNo, string ipAddress, int version, string companyName)
			: base(DeviceType.FuelRigServer, device, main, serialNo, ipAddress, version, companyName)
		{
			OnConfigChange += Device_OnConfigChange;
			OnMessageReady += Device_OnMessageReady;
			OnKeepAlive += Device_OnKeepAlive;
			OnConfigWindowOpened += Device_OnConfigWindowOpened;
			OnStop += Device_OnStop;
			// Firmware versions below 32 are locked, for example 31 is locked and 32 is not. A
			// locked device cannot open its window and never gets the Fuel button.
			Locked = version < 32;
		}

		private void Device_OnConfigChange()
		{
			// On any non-OK status nothing is updated and the sync timer is not set up.
			var (status, data) = Helper.HttpGet("http://" + IpAddress + "/CONFIG");
			if (status == HttpStatusCode.OK)
			{
				Config = Helper.ByteArrayToStructure<CONFIG>(data);
				// Both override floats are taken from the raw response at offsets 568 and 572, so
				// the response needs at least 576 bytes for each read to get four bytes.
				FuelTempOverride = Helper.ByteArrayToStructure<float>(data.Skip(568).Take(4).ToArray());
				AmbientTempOverride = Helper.ByteArrayToStructure<float>(data.Skip(572).Take(4).ToArray());
				FriendlyName = Config.DeviceName;
				Theme[0] = Config.ThemeR;
				Theme[1] = Config.ThemeG;
				Theme[2] = Config.ThemeB;
				// SetBrowserFields touches the HTML DOM, so it is marshalled to the UI thread. It
				// does nothing while the window is hidden.
				MainWindow.Dispatcher.Invoke(SetBrowserFields);
				string pin = Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "Pin", null)?.ToString() ?? string.Empty;
				// Subtracting 48, the character code of '0', turns each character into its digit,
				// so "1234" becomes {1,2,3,4}. A missing value gives an empty array and fails the
				// length check below.
				int[] savedPin = pin.Select(x => (byte)x - 48).ToArray();
				// The Fuel button appears only on an unlocked device whose stored PIN matches all
				// four digits of Config.PinCode. Otherwise the button name is cleared.
				if (!Locked && savedPin.Length == 4 && Config.PinCode != null && Config.PinCode[0] == savedPin[0] && Config.PinCode[1] == savedPin[1] && Config.PinCode[2] == savedPin[2] && Config.PinCode[3] == savedPin[3])
				{
					ButtonName = "Fuel";
				}
				else
				{
					ButtonName = string.Empty;
				}
				// Refreshes the main list on the UI thread so it picks up the new name, theme and
				// button.
				MainWindow.Dispatcher.Invoke(() => MainWindow.Refresh(Device));
				// Runs after every successful config load, but it creates a timer only when none
				// exists.
				SetupFillSyncTimer();
			}
		}

		private void Device_OnMessageReady()
		{
			var (status, result) = Helper.HttpGet<TRANSACTION>("http://" + IpAddress + "/LASTTRANSACTION");
			if (status == HttpStatusCode.OK)
			{
				// Builds the balloon text. Delivered weight is start minus end, for example 50 -
				// 38.5 = 11.5 kg, and 11.5 × 2.204622 ≈ 25.35 lb.
				string driver = $"{result.Number}, {result.Name}, {result.Team}";
				float weight = result.StartWeight - result.EndWeight;
				double weightLb = weight * 2.204622;

				string message = driver + $"\r\nWeight: {weight:F2}kgs / {weightLb:F2}lbs\r\n" +
								 string.Format("Litres: {0} / {1}%\r\n", result.Ltrs.ToString("F3"), Math.Round(result.DeadmanPercent)) +
								 $"Temperature: {Math.Round(result.Temperature, 1)}'c";

				MainWindow.NotifyIcon.BalloonTipTitle = "Fuel transaction complete";
				MainWindow.NotifyIcon.BalloonTipText = message;
				MainWindow.NotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
				MainWindow.NotifyIcon.ShowBalloonTip(1);

				// With clear=false, SyncToExcel writes just this transaction into the first row
				// whose column A is empty.
				SyncToExcel(Device.Type.SerialNo, new List<TRANSACTION> { result }, false, IpAddress);

				LastTransaction = result;
				// Marks the new transaction as undrawn so the next keep-alive redraws the panel
				// and its telemetry graphs.
				LastTransactionDrawn = false;
			}
		}

		private void Device_OnKeepAlive(byte[] rawKeepAlive)
		{
			LiveData = Helper.ByteArrayToStructure<KEEPALIVE>(rawKeepAlive);
			// The dashboard is filled only while the window is visible and its browser exists.
			// Both updates run on the UI thread because they touch the DOM.
			if ((Window?.IsVisible ?? false) && Browser != null)
			{
				MainWindow.Dispatcher.Invoke(SetLiveDataFields);
			}
			if (FillScreen != null)
			{
				MainWindow.Dispatcher.Invoke(SetFillScreen);
			}
		}

		private void SetFillScreen()
		{
			try
			{
				IHTMLDocument3 p = (IHTMLDocument3)FillScreen.Web.Document;
				string statusColour = "green";
				// Fill progress is the elapsed share of the requested time. For example, FillTime
				// 10 and FillingTime 4 give 40%, with 6.0 shown as time left. An overrun is capped
				// at 100% and turns the bar red.
				float progress = 100f / LiveData.FillTime * LiveData.FillingTime;
				if (progress > 100f)
				{
					progress = 100f;
					statusColour = "red";
				}
				p.getElementById("Time").innerHTML = $"{LiveData.FillTime - LiveData.FillingTime:0.0}";
				// Names are HTML-encoded because they are written through innerHTML.
				p.getElementById("Driver").innerHTML = WebUtility.HtmlEncode(Config.Drivers[LiveData.DriverIndex].Name);
				p.getElementById("Team").innerHTML = WebUtility.HtmlEncode(Config.Drivers[LiveData.DriverIndex].Team);
				p.getElementById("Progress_Bar").style.width = $"{progress}%";
				p.getElementById("Progress_Bar").style.backgroundColor = statusColour;
				p.getElementById("Progress_Text").innerHTML = $"Fill: {progress:0}%";
				// Maps the raw deadman reading onto 0–100% between DeadmanMin and DeadmanMax. For
				// example, min 100, max 900 and a reading of 500 give 50%. The result is clamped
				// to that range.
				float val = 100f / (Config.Settings.DeadmanMax - Config.Settings.DeadmanMin) * (LiveData.Deadman - Config.Settings.DeadmanMin);
				if (val < 0f)
				{
					val = 0f;
				}
				if (val > 100f)
				{
					val = 100f;
				}
				p.getElementById("Deadman_Bar").style.width = $"{val}%";
				p.getElementById("Deadman_Text").innerHTML = $"Deadman: {val:0}%";
			}
			catch (Exception)
			{
			}
		}

		private void Device_OnConfigWindowOpened(WebBrowser browser, IHTMLDocument3 document)
		{
			string pin = Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "Pin", null)?.ToString() ?? string.Empty;
			int[] savedPin = pin.Select(x => (byte)x - 48).ToArray();
			// The same registry PIN check as in Device_OnConfigChange, without the Locked or null
			// test. A match hides the PIN entry and reveals the Settings area directly.
			if (savedPin.Length == 4 && Config.PinCode[0] == savedPin[0] && Config.PinCode[1] == savedPin[1] && Config.PinCode[2] == savedPin[2] && Config.PinCode[3] == savedPin[3])
			{
				Document.getElementById("PinArea").style.display = "none";
				Document.getElementById("Settings").style.display = "inline";
			}
			// Forces the last-transaction panel to redraw on the next keep-alive, then fills the
			// fields and refetches the latest transaction.
			LastTransactionDrawn = false;
			SetBrowserFields();
			RefreshLastTransaction();
			browser.InvokeScript("SetSliderValue", Config.DefaultTime);
			// SaveSystem mirrors the main window's ShowAll flag at the moment the window opens,
			// and the System page is shown only when it is set.
			SaveSystem = MainWindow.ShowAll;
			if (SaveSystem)
			{
				browser.InvokeScript("ShowSystem");
			}
			// Consumes the one-shot request from Button_Click so the freshly opened window starts
			// on page 2.
			if (ShowRequestFuel)
			{
				browser.InvokeScript("SetPage", 2);
				ShowRequestFuel = false;
			}
		}

		/// <summary>
		/// Tears down in order: stop and drop the sync timer, close the fill screen, then close the
		/// config window. Its Closed handler clears Window.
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
			if (Window != null)
			{
				Window.Close();
			}
		}

		/// <summary>
		/// Returns true only when a new window was created. It returns false for a locked device or
		/// an existing window, which tells Button_Click whether it must switch the page itself.
		/// </summary>
		internal override bool OpenDevice(MainWindow mainWindow, MainWindow.Device device)
		{
			if (Locked)
			{
				return false;
			}
			bool created = false;
			if (Window == null)
			{
				Window = new DeviceWindow(this, "Config")
				{
					Tag = device,
					Main = mainWindow,
					Width = 960.0,
					Height = 810.0,
					Title = device.Title.Content.ToString(),
					ResizeMode = ResizeMode.CanResize,
					MinWidth = 780.0,
					MaxWidth = 1280.0,
					MinHeight = 460.0,
					MaxHeight = 1000.0
				};
				Window.Closed += new EventHandler(Window_Closed);
				created = true;
			}
			Window.Show();
			Window.Focus();
			System.Windows.Interop.WindowInteropHelper h = new System.Windows.Interop.WindowInteropHelper(Window);
			// Show and Focus alone may not bring the window in front, so the native handle is also
			// passed to SetForegroundWindow.
			Helper.SetForegroundWindow(h.Handle);
			return created;
		}

		internal override object GetScriptObject(DeviceWindow window, WebBrowser browser)
		{
			// Each call returns a new ScriptMethods bound to this device, window and browser.
			return new ScriptMethods(this, window, browser);
		}

		internal override int GetKeepAliveSize()
		{
			// Size in bytes of the marshalled KEEPALIVE layout. It has to match the bytes that
			// Device_OnKeepAlive decodes.
			return Marshal.SizeOf(typeof(KEEPALIVE));
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Window = null;
		}

		private void SetLiveDataFields()
		{
			// Full clamped to 0–100 for the bar heights.
			float val = ((LiveData.Full > 100f) ? 100f : ((LiveData.Full < 0f) ? 0f : LiveData.Full));
			// Raw scale readings become kilograms as (raw − Zerotare) / Divisor. For example, Max
			// 52000, Zerotare 2000 and Divisor 1000 give 50 kg.
			float dashMaxKg = (Config.Settings.Max - Config.Settings.Zerotare) / Config.Settings.Divisor;
			float dashLowKg = (Config.Settings.Low - Config.Settings.Zerotare) / Config.Settings.Divisor;
			float dashEmptyKg = (Config.Settings.Empty - Config.Settings.Zerotare) / Config.Settings.Divisor;
			try
			{
				Window.Document.getElementById("DashWeight").innerHTML = $"{GetWeight(LiveData.Kg, Config.ShowAsKg):0.0}";
				Window.Document.getElementById("DashFluid").innerHTML = $"{LiveData.Kg / LiveData.Density:0.0}";
				Window.Document.getElementById("DashTemp").innerHTML = $"{GetTemperature(LiveData.Fuel, Config.ShowAsC):0.0}";
				Window.Document.getElementById("DashCurrentBar").setAttribute("value", Math.Round(LiveData.Full).ToString()+"%");
				Window.Document.getElementById("DashCurrentBar").style.height = val.ToString() + "%";
				Window.Document.getElementById("DashMaxLine").setAttribute("value", Math.Round(dashMaxKg, 1));
				// The max line is fixed at 265px and the low and empty lines are scaled against
				// it. For example, max 50 kg and low 10 kg put the low line at 53px.
				Window.Document.getElementById("DashMaxLine").style.height = "265px";
				Window.Document.getElementById("DashLowLine").setAttribute("value", Math.Round(dashLowKg, 1));
				Window.Document.getElementById("DashLowLine").style.height = (265f / dashMaxKg * dashLowKg).ToString() + "px";
				Window.Document.getElementById("DashEmptyLine").setAttribute("value", Math.Round(dashEmptyKg, 1));
				Window.Document.getElementById("DashEmptyLine").style.height = (265f / dashMaxKg * dashEmptyKg).ToString() + "px";
				// Status thresholds: at or below empty shows EMPTY, at or below low shows LOW, and
				// anything above shows OK.
				Window.Document.getElementById("DashStatus").innerHTML = ((LiveData.Kg <= dashEmptyKg) ? "EMPTY" : ((LiveData.Kg <= dashLowKg) ? "LOW" : "OK"));
				Window.Document.getElementById("DashStatus").style.backgroundColor = ((LiveData.Kg <= dashEmptyKg) ? "rgb(150, 0, 0)" : ((LiveData.Kg <= dashLowKg) ? "rgb(150, 150, 0)" : "rgb(0, 100, 0)"));
				// Each of the three cars is marked red when the litres left in the tank are at or
				// below that car's capacity.
				for (int i = 0; i < 3; i++)
				{
					Window.Document.getElementById($"DashCar{i + 1}").style.backgroundColor = (LiveData.Kg / LiveData.Density <= Config.Drivers[i].Capacity) ? "rgb(150, 0, 0)" : "rgb(0, 100, 0)";
					Window.Document.getElementById($"DashCar{i + 1}").innerHTML = Config.Drivers[i].Number.ToString();
				}
				Window.Document.getElementById("DashSession").innerHTML = WebUtility.HtmlEncode(Config.Session);
				Window.Document.getElementById("DashEvent").innerHTML = WebUtility.HtmlEncode(Config.Event);
				// The A flow rate wins unless it is zero, in which case the E rate is used. It is
				// rounded to three decimals.
				float flowrate = (float)Math.Round(((Config.Alps == 0f) ? Config.Elps : Config.Alps), 3);
				string statusColour = "green";
				float progress = 100f / LiveData.FillTime * LiveData.FillingTime;
				if (progress > 100f)
				{
					progress = 100f;
					statusColour = "red";
				}
				// Delivered and requested amounts are derived from time × flow rate. For example,
				// 4 s × 1.25 L/s = 5 L, and 5 × 0.75 kg/L = 3.75 kg.
				float localLitres = LiveData.FillingTime * flowrate;
				float localKgs = localLitres * LiveData.Density;
				float requestedLitres = LiveData.FillTime * flowrate;
				float requestedKgs = requestedLitres * LiveData.Density;
				Window.Document.getElementById("Dash_Request_CarNumber").innerHTML = Config.Drivers[LiveData.DriverIndex].Number.ToString();
				Window.Document.getElementById("Dash_Request_Driver").innerHTML = WebUtility.HtmlEncode(Config.Drivers[LiveData.DriverIndex].Name);
				Window.Document.getElementById("Dash_Request_Team").innerHTML = WebUtility.HtmlEncode(Config.Drivers[LiveData.DriverIndex].Team);
				Window.Document.getElementById("Dash_Request_ProgressBar").style.width = $"{progress}%";
				Window.Document.getElementById("Dash_Request_ProgressBar").style.backgroundColor = statusColour;
				Window.Document.getElementById("Dash_Request_Milliseconds").innerHTML = $"{LiveData.FillingTime:0.0}";
				Window.Document.getElementById("Dash_Request_Time").innerHTML = $"{LiveData.FillTime:0.0}";
				Window.Document.getElementById("Dash_Request_CurrentKgs").innerHTML = $"{localKgs:0.0}";
				Window.Document.getElementById("Dash_Request_CurrentLbs").innerHTML = $"{Helper.Kgs2Lbs(localKgs):0.0}";
				Window.Document.getElementById("Dash_Request_CurrentLtrs").innerHTML = $"{localLitres:0.0}";
				Window.Document.getElementById("Dash_Request_RequestedKgs").innerHTML = $"{requestedKgs:0.0}";
				Window.Document.getElementById("Dash_Request_RequestedLbs").innerHTML = $"{Helper.Kgs2Lbs(requestedKgs):0.0}";
				Window.Document.getElementById("Dash_Request_RequestedLtrs").innerHTML = $"{requestedLitres:0.0}";
				float deadman = 100f / (Config.Settings.DeadmanMax - Config.Settings.DeadmanMin) * (LiveData.Deadman - Config.Settings.DeadmanMin);
				if (deadman < 0f)
				{
					deadman = 0f;
				}
				if (deadman > 100f)
				{
					deadman = 100f;
				}
				Window.Document.getElementById("Dash_Request_Deadman_Bar").style.width = $"{deadman}%";
				Window.Document.getElementById("Dash_Request_Deadman_Text").innerHTML = $"Deadman: {deadman:0}%";
				Window.Document.getElementById("DashLastTransaction").style.display = ((!LastTransaction.HasValue) ? "none" : "block");
				// Runs once per transaction, so the telemetry HTTP fetch below is not repeated on
				// every keep-alive.
				if (LastTransaction.HasValue && !LastTransactionDrawn)
				{
					// A year of 1900 or below is treated as no valid record. The panel contents
					// are left as they were, but the flag is still set.
					if (LastTransaction.Value.Year > 1900)
					{
						// The device month is zero-based, hence the + 1.
						DateTime date = new DateTime(LastTransaction.Value.Year, LastTransaction.Value.Month + 1, LastTransaction.Value.Day, LastTransaction.Value.Hour, LastTransaction.Value.Minute, LastTransaction.Value.Second);
						float delivered = GetWeight(LastTransaction.Value.StartWeight - LastTransaction.Value.EndWeight, Config.ShowAsKg);
						// Here the transaction density is in kg/m³, so it is divided by 1000. For
						// example, 15 kg at 750 gives 20 litres.
						float deliveredLtrs = (LastTransaction.Value.StartWeight - LastTransaction.Value.EndWeight) / (LastTransaction.Value.Density / 1000f);
						Window.Document.getElementById("DashLTDateTime").innerHTML = date.ToShortDateString() + " " + date.ToShortTimeString();
						Window.Document.getElementById("DashLTCar").innerHTML = LastTransaction.Value.Number.ToString();
						Window.Document.getElementById("DashLTDriver").innerHTML = WebUtility.HtmlEncode(LastTransaction.Value.Name);
						Window.Document.getElementById("DashLTRequested").innerHTML = $"{LastTransaction.Value.RequestTime:0.0}";
						Window.Document.getElementById("DashLTActual").innerHTML = $"{LastTransaction.Value.TimeTaken:0.0}";
						Window.Document.getElementById("DashLTDelivered").innerHTML = $"{delivered:0.0}{((Config.ShowAsKg) ? "kgs" : "lbs")} / {deliveredLtrs:0.0}ltrs";
						// The telemetry text is split into lines, and each line is a label
						// followed by comma-separated samples.
						var (status, data) = Helper.HttpGet("http://" + IpAddress + "/TELEMETRY_" + LastTransaction.Value.TelemetryId);
						if (status == HttpStatusCode.OK)
						{
							string blob = Encoding.UTF8.GetString(data).Replace("\r", string.Empty);
							string[] lines = blob.Split('\n');
							string deadmanLine = lines.FirstOrDefault(x => x.StartsWith("Deadman"));
							if (deadmanLine != null)
							{
								// Downsamples to at most one point per pixel of the graph width.
								// With 600 fields (599 samples) and a 200px width, step is 2.995
								// and indices 2, 5, … 599 are plotted. Index 0, the label, is
								// never read.
								float maxWidth = Document.getElementById("DashAvgDeadman").offsetWidth;
								string[] deadmanValues = deadmanLine.Split(',');
								float numberToWrite = (deadmanValues.Length - 1 < maxWidth) ? (deadmanValues.Length - 1) : maxWidth;
								float step = (deadmanValues.Length - 1) / numberToWrite;
								List<string> points = new List<string>();
								for (int i = 1; i <= numberToWrite; i++)
								{
									int index = (int)(i * step);
									float.TryParse(deadmanValues[index], out var result);
									float x = maxWidth / numberToWrite * i;
									// The graph is 140px tall, so 0% sits at y=140 and 100% at
									// y=0. Unparsable samples plot as 0.
									float y = 140f - 1.4f * result;
									points.Add($"{x},{y}");
								}
								Window.Document.getElementById("DashAvgDeadman").setAttribute("value", string.Format("{0:0}%", LastTransaction.Value.DeadmanPercent));
								Window.Document.getElementById("DashAvgDeadman").style.height = (1.4f * LastTransaction.Value.DeadmanPercent).ToString() + "px";
								Browser.InvokeScript("SetPolyline", "DashDeadmanPolyline", string.Join(" ", points));
							}
							string flowrateLine = lines.FirstOrDefault(x => x.StartsWith("Flow Rate 10ms"));
							if (flowrateLine != null)
							{
								float maxWidth = Document.getElementById("DashAvgLps").offsetWidth;
								// The label is dropped here, and any sample that fails to parse
								// becomes 0.
								float[] flowrateValues = flowrateLine.Split(',').Skip(1).Select(x =>
								{
									float.TryParse(x, out var result);
									return result;
								}).ToArray();
								// The vertical scale is the sample maximum rounded up, at least 1,
								// and raised to the average rate if that is higher. For example, a
								// maximum of 1.3 L/s gives a scale of 2.
								double yScale = Math.Ceiling(flowrateValues.Max());
								if (yScale < 1.0)
								{
									yScale = 1.0;
								}
								if (LastTransaction.Value.Ltrs / LastTransaction.Value.TimeTaken > yScale)
								{
									yScale = LastTransaction.Value.Ltrs / LastTransaction.Value.TimeTaken;
								}
								// The same per-pixel downsampling, but this array already excludes
								// the label, so the indices run from step up to Length − 1.
								float numberToWrite = (flowrateValues.Length - 1 < maxWidth) ? (flowrateValues.Length - 1) : maxWidth;
								float step = (flowrateValues.Length - 1) / numberToWrite;
								List<string> points = new List<string>();
								for (int i = 1; i <= numberToWrite; i++)
								{
									int index = (int)(i * step);
									float x = maxWidth / numberToWrite * i;
									// Each sample is scaled against yScale so a value equal to
									// yScale reaches the top (y=0).
									double y = 140.0 - 140.0 / yScale * flowrateValues[index];
									points.Add($"{x},{y}");
								}
								double max = Math.Round(flowrateValues.Max(), 3);
								Window.Document.getElementById("DashMaxLps").setAttribute("value", max.ToString() + "max");
								Window.Document.getElementById("DashMaxLps").style.height = (140.0 / yScale * max).ToString()+"px";
								double avg = Math.Round(LastTransaction.Value.Ltrs / LastTransaction.Value.TimeTaken, 3);
								Window.Document.getElementById("DashAvgLps").setAttribute("value", avg.ToString() + "avg");
								Window.Document.getElementById("DashAvgLps").style.height = (140.0 / yScale * avg).ToString() + "px";
								Browser.InvokeScript("SetPolyline", "DashFlowratePolyline", string.Join(" ", points));
							}
						}
					}
					// Set even when the year check or the telemetry fetch failed, so nothing is
					// retried until a new transaction resets the flag.
					LastTransactionDrawn = true;
				}
				// The Request page repeats the values computed for the Dash_Request panel.
				Window.Document.getElementById("Request_CarNumber").innerHTML = Config.Drivers[LiveData.DriverIndex].Number.ToString();
				Window.Document.getElementById("Request_Driver").innerHTML = WebUtility.HtmlEncode(Config.Drivers[LiveData.DriverIndex].Name);
				Window.Document.getElementById("Request_Team").innerHTML = WebUtility.HtmlEncode(Config.Drivers[LiveData.DriverIndex].Team);
				Window.Document.getElementById("Request_ProgressBar").style.width = $"{progress}%";
				Window.Document.getElementById("Request_ProgressBar").style.backgroundColor = statusColour;
				Window.Document.getElementById("Request_Milliseconds").innerHTML = $"{LiveData.FillingTime:0.0}";
				Window.Document.getElementById("Request_Time").innerHTML = $"{LiveData.FillTime:0.0}";
				Window.Document.getElementById("Request_CurrentKgs").innerHTML = $"{localKgs:0.0}";
				Window.Document.getElementById("Request_CurrentLbs").innerHTML = $"{Helper.Kgs2Lbs(localKgs):0.0}";
				Window.Document.getElementById("Request_CurrentLtrs").innerHTML = $"{localLitres:0.0}";
				Window.Document.getElementById("Request_RequestedKgs").innerHTML = $"{requestedKgs:0.0}";
				Window.Document.getElementById("Request_RequestedLbs").innerHTML = $"{Helper.Kgs2Lbs(requestedKgs):0.0}";
				Window.Document.getElementById("Request_RequestedLtrs").innerHTML = $"{requestedLitres:0.0}";
				Window.Document.getElementById("Request_Deadman_Bar").style.width = $"{deadman}%";
				Window.Document.getElementById("Request_Deadman_Text").innerHTML = $"Deadman: {deadman:0}%";
				Window.Document.getElementById("WeightBar").style.height = val.ToString() + "%";
				((IHTMLInputElement)Window.Document.getElementById("EstimateFuelTemperature")).value = $"{GetTemperature(LiveData.Fuel, Config.ShowAsC):0.0}";
				((IHTMLInputElement)Window.Document.getElementById("WeightCurrent")).value = $"{GetWeight(LiveData.Kg, Config.ShowAsKg):0.0}";
				((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureCurrent1")).value = $"{GetTemperature(LiveData.Fuel, Config.ShowAsC):0.0}";
				((IHTMLInputElement)Window.Document.getElementById("FuelTemperatureCurrent2")).value = $"{GetTemperature(LiveData.Fuel, Config.ShowAsC):0.0}";
				((IHTMLInputElement)Window.Document.getElementById("AmbientTemperatureCurrent")).value = $"{GetTemperature(LiveData.Ambient, Config.ShowAsC):0.0}";
				((IHTMLInputElement)Window.Document.getElementById("DeadmanCurrent")).value = LiveData.Deadman.ToString();
				((IHTMLInputElement)Window.Document.getElementById("FuelDensityCurrent")).value = (LiveData.Density * 1000f).ToString("F1");
				// The "Actual" inputs are seeded from the live values only while they still read
				// "0.0", so a value the user has typed is not overwritten.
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
				// Passes the fuel temperature in display units and the density to the page's
				// SetDensity script.
				Browser.InvokeScript("SetDensity", GetTemperature(LiveData.Fuel, Config.ShowAsC), LiveData.Density);
			}
			catch (Exception ex)
			{
				// Any failure, for example an element missing from the page, pops a message box.
				// This repeats on each keep-alive for as long as it persists.
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Returns whether the fetch succeeded. On failure the previous LastTransaction and drawn
		/// flag are kept.
		/// </summary>
		private bool RefreshLastTransaction()
		{
			var (status, value) = Helper.HttpGet<TRANSACTION>("http://" + IpAddress + "/LASTTRANSACTION");
			if (status == HttpStatusCode.OK)
			{
				LastTransaction = value;
				LastTransactionDrawn = false;
			}
			return status == HttpStatusCode.OK;
		}

		/// <summary>
		/// Defaults when a registry value is missing: empty cell, AutoSync 0, CarIndex 0,
		/// ValueFormat 0, and SyncFrequency 5. The (int?) casts require the integer values to be
		/// stored as numbers, not strings.
		/// </summary>
		private void RefreshExcelSyncConfig()
		{
			FillTimeCell = (Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "FillTimeCell", null)?.ToString() ?? string.Empty);
			AutoSyncFillTime = ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "AutoSyncFillTime", null)).GetValueOrDefault();
			SyncFrequency = ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "SyncFrequency", null)) ?? 5;
			CarIndex = ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "CarIndex", null)).GetValueOrDefault();
			ValueFormat = ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "ValueFormat", null)).GetValueOrDefault();
		}

		private void SetupFillSyncTimer()
		{
			RefreshExcelSyncConfig();
			// A timer is created only when none exists, a cell is configured and the frequency is
			// positive. For example, 5 gives a 5000 ms one-shot.
			if (FillSyncTimer == null && !string.IsNullOrEmpty(FillTimeCell) && SyncFrequency > 0)
			{
				FillSyncTimer = new Timer(SyncFrequency * 1000);
				FillSyncTimer.Elapsed += FillSyncTimer_Tick;
				FillSyncTimer.AutoReset = false;
				FillSyncTimer.Start();
			}
		}

		private void FillSyncTimer_Tick(object sender, EventArgs e)
		{
			// Settings are re-read on every tick, so edits take effect without a restart. Clearing
			// the cell or setting the frequency to 0 stops sync and drops the timer.
			RefreshExcelSyncConfig();
			if (string.IsNullOrEmpty(FillTimeCell) || SyncFrequency == 0)
			{
				FillSyncTimer.Stop();
				FillSyncTimer = null;
			}
			else
			{
				FillSyncTimer.Stop();
				FillSyncTimer.Interval = SyncFrequency * 1000;
				float fillTime = 99.9f;
				string suffix = "s";
				// "=Sheet1!B4" becomes ["Sheet1", "B4"]. The first part locates the worksheet and
				// the second is the cell.
				string[] address = FillTimeCell.Trim('=').Split('!');
				var (_, worksheet) = Helper.FindExcelWorksheet(address[0]);
				// When the read fails, the page is still sent these defaults: 99.9 with the
				// current suffix.
				float value = 99.9f;
				if (worksheet != null)
				{
					try
					{
						if (float.TryParse(worksheet.Range[address[1]].Value.ToString(), out value))
						{
							// Orange marks a cell that was read as a number. It turns green once
							// the rig accepts the request, and red on any other outcome.
							SetExcelCellColour(worksheet, address[1], Excel.XlRgbColor.rgbOrange);
							float flowRate = ((Config.Alps == 0f) ? Config.Elps : Config.Alps);
							float density = LiveData.Density;
							// Converts the cell value to seconds of filling. Kilograms are divided
							// by density and flow rate, for example 15 kg / 0.75 / 1.25 = 16 s.
							// Pounds first pass through SetWeight and then follow the same path,
							// litres are divided by flow rate only, and any other format is taken
							// as seconds.
							switch (ValueFormat)
							{
								case 1:
									suffix = "kgs";
									fillTime = value / density / flowRate;
									break;
								case 2:
									suffix = "lbs";
									fillTime = SetWeight(value, false) / density / flowRate;
									break;
								case 3:
									suffix = "ltrs";
									fillTime = value / flowRate;
									break;
								default:
									suffix = "s";
									fillTime = value;
									break;
							}
							if (AutoSyncFillTime != 0)
							{
								// Posts the fill time, rounded to 0.1 s, for the configured car
								// with Lock 0.
								byte[] raw = Helper.StructureToByteArray<FUELREQUEST>(new FUELREQUEST
								{
									CarIndex = CarIndex,
									FillTime = (float)Math.Round(fillTime, 1),
									Lock = 0
								});
								var (status, _) = Helper.HttpPost<byte[]>(url: "http://" + IpAddress + "/FUELREQUEST", postObject: raw);
								if (status == HttpStatusCode.OK)
								{
									SetExcelCellColour(worksheet, address[1], Excel.XlRgbColor.rgbGreen);
									if (Browser != null)
									{
										Browser.Dispatcher.Invoke(() => {
											Browser.InvokeScript("SetExcelTime", value, suffix);
										});
									}
									// The success path restarts the timer itself and returns,
									// skipping the red marking below.
									FillSyncTimer.Start();
									return;
								}
							}
						}
					}
					catch (Exception)
					{
					}
					// Reached when the cell is not numeric, an exception is raised, auto-sync is
					// off, or the post fails.
					SetExcelCellColour(worksheet, address[1], Excel.XlRgbColor.rgbRed);
				}
				if (Browser != null)
				{
					Browser.Dispatcher.Invoke(() => {
						Browser.InvokeScript("SetExcelTime", value, suffix);
					});
				}
				// The timer is restarted whether or not the sync succeeded, which keeps polling at
				// SyncFrequency.
				FillSyncTimer.Start();
			}
		}

		private void SetExcelCellColour(Excel.Worksheet worksheet, string address, Excel.XlRgbColor colour)
		{
			// Colours are applied only when auto-sync is enabled. A TintAndShade of 0.8 lightens
			// the colour, and any COM error is ignored.
			if (AutoSyncFillTime != 0)
			{
				try
				{
					worksheet.Range[address].Interior.Color = colour;
					worksheet.Range[address].Interior.TintAndShade = 0.8;
				}
				catch (Exception)
				{
				}
			}
		}

		internal override void Button_Click(object sender, RoutedEventArgs e)
		{
			ShowRequestFuel = true;
			// When the window already existed, the page is switched here. A new window switches on
			// open through ShowRequestFuel.
			if (!OpenDevice(MainWindow, Device))
			{
				Browser.InvokeScript("SetPage", 2);
			}
		}

		public static void SyncToExcel(string serial, List<TRANSACTION> transactions, bool clear, string ipAddress)
		{
			(var application, var worksheet) = Helper.FindExcelWorksheet(serial);
			if (worksheet != null)
			{
				try
				{
					// Blocks user input in Excel during the write. When setting Interactive
					// throws, it retries once per second until the flag is off.
					while (application.Interactive)
					{
						try
						{
							application.Interactive = false;
						}
						catch (Exception)
						{
							System.Threading.Thread.Sleep(1000);
						}
					}
					// The header row is the first cell reading exactly "Fill #" within A1:AZ500.
					// Without it the method returns, and the finally block still restores
					// Interactive.
					Excel.Range title = worksheet.Range["A1", "AZ500"].Find("Fill #", System.Type.Missing, Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlWhole, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext, false, System.Type.Missing, System.Type.Missing);
					if (title == null)
					{
						return;
					}
					string[] clearEmptyColumns = new string[] {
						"Fill #",
						"Date/Time",
						"Driver",
						"Event",
						"Session",
						"Requested Time",
						"Time",
						"Delivered Kg",
						"Delivered Lb",
						"Litres",
						"Temperature 'C",
						"Temperature 'F",
						"Imbalance",
						"Start Weight Kg",
						"End Weight Kg",
						"Start Weight Lb",
						"End Weight Lb",
						"Density",
						"Deadman",
						"Flowrate",
						"Telemetry Id"
					};
					// Reads a 202-row × 50-column block starting at column A of the header row.
					// The array is 1-based: row 1 holds the headers and rows 2–201 hold the data.
					Excel.Range rangeTop = worksheet.Cells[title.Row, 1];
					Excel.Range rangeBottom = worksheet.Cells[title.Row + 201, 50];
					Excel.Range range = worksheet.Range[rangeTop, rangeBottom];
					object[,] objects = range.FormulaR1C1;
					// count is the Fill # within the current event and session run. It is reset to
					// 1 whenever the event or session changes.
					int count = 1;
					string eventName = string.Empty;
					string session = string.Empty;
					List<EXCELHYPERLINK> links = new List<EXCELHYPERLINK>();
					for (int row = 2; row < 202; row++)
					{
						TRANSACTION? transaction;
						// Append mode (clear=false) puts the first transaction into the first row
						// whose column A is empty. Clear mode puts the transactions into rows 2,
						// 3, … in order.
						if (!clear && objects[row, 1].ToString() == string.Empty)
						{
							transaction = transactions.First();
						}
						else if (clear && row - 2 < transactions.Count)
						{
							transaction = transactions[row - 2];
						}
						else
						{
							transaction = null;
						}
						string transactionEventName = transaction?.Event ?? string.Empty;
						string transactionSession = transaction?.Session ?? string.Empty;
						if (transaction.HasValue && (transactionEventName != eventName || transactionSession != session))
						{
							count = 1;
						}
						// Cells are matched to header names, and columns with other headers are
						// left untouched.
						for (int col = 1; col < 50; col++)
						{
							string columnName = objects[1, col]?.ToString();
							// In clear mode, rows beyond the transactions have only the listed
							// data columns emptied.
							if (clear && !transaction.HasValue && clearEmptyColumns.Any(x => x == columnName))
							{
								objects[row, col] = null;
							}
							// In append mode, the existing rows set the running event, session and
							// count. For example, three earlier rows with the same event and
							// session make the appended row Fill # 4.
							if (!clear && !transaction.HasValue)
							{
								if (columnName == "Event" && eventName != objects[row, col].ToString())
								{
									eventName = objects[row, col].ToString();
									count = 1;
								}
								if (columnName == "Session" && session != objects[row, col].ToString())
								{
									session = objects[row, col].ToString();
									count = 1;
								}
							}
							else if (transaction.HasValue)
							{
								switch (columnName)
								{
									case "Fill #":
										objects[row, col] = count;
										break;
									case "Date/Time":
										objects[row, col] = new DateTime(transaction.Value.Year, transaction.Value.Month + 1, transaction.Value.Day, transaction.Value.Hour, transaction.Value.Minute, transaction.Value.Second);
										break;
									case "Driver":
										objects[row, col] = $"{transaction.Value.Number}, {transaction.Value.Name}, {transaction.Value.Team}";
										break;
									case "Event":
										objects[row, col] = transaction.Value.Event;
										eventName = transactionEventName;
										break;
									case "Session":
										objects[row, col] = transaction.Value.Session;
										session = transactionSession;
										break;
									case "Requested Time":
										objects[row, col] = transaction.Value.RequestTime;
										break;
									case "Time":
										objects[row, col] = transaction.Value.TimeTaken;
										break;
									case "Delivered Lb":
										objects[row, col] = Helper.Kgs2Lbs(transaction.Value.StartWeight - transaction.Value.EndWeight);
										break;
									case "Delivered Kg":
										objects[row, col] = transaction.Value.StartWeight - transaction.Value.EndWeight;
										break;
									case "Litres":
										objects[row, col] = transaction.Value.Ltrs;
										break;
									case "Temperature 'C":
										objects[row, col] = transaction.Value.Temperature;
										break;
									case "Temperature 'F":
										objects[row, col] = Helper.C2F(transaction.Value.Temperature);
										break;
									case "Imbalance":
										// VentTime and HoseTime are multiplied by 10 to get 100 ns
										// ticks, so the inputs are microseconds. For example, a
										// difference of 25000 becomes 25 ms.
										objects[row, col] = new TimeSpan((transaction.Value.VentTime - transaction.Value.HoseTime) * 10).TotalMilliseconds;
										break;
									case "Start Weight Lb":
										objects[row, col] = Helper.Kgs2Lbs(transaction.Value.StartWeight);
										break;
									case "End Weight Lb":
										objects[row, col] = Helper.Kgs2Lbs(transaction.Value.EndWeight);
										break;
									case "Start Weight Kg":
										objects[row, col] = transaction.Value.StartWeight;
										break;
									case "End Weight Kg":
										objects[row, col] = transaction.Value.EndWeight;
										break;
									case "Density":
										objects[row, col] = transaction.Value.Density;
										break;
									case "Deadman":
										objects[row, col] = transaction.Value.DeadmanPercent;
										break;
									case "Flowrate":
										objects[row, col] = transaction.Value.Ltrs / transaction.Value.TimeTaken;
										break;
									case "Telemetry Id":
										// The cell is emptied in the array and a "Telemetry"
										// hyperlink is added after the write-back. Added earlier,
										// the array write would overwrite its cell.
										objects[row, col] = null;
										links.Add(new EXCELHYPERLINK
										{
											Row = row,
											Col = col,
											Address = $"http://{ipAddress}/TELEMETRY_{transaction.Value.TelemetryId}"
										});
										break;
								}
							}
						}
						// Append mode stops after the one row it filled. When no empty row appears
						// among the 200, nothing new is written.
						if (!clear && transaction.HasValue)
						{
							break;
						}
						count++;
					}
					// The whole block is written back in one COM call. In clear mode, old
					// hyperlinks are removed before the new ones are added.
					range.FormulaR1C1 = objects;
					if (clear) range.Hyperlinks.Delete();
					foreach (EXCELHYPERLINK item in links)
					{
						worksheet.Hyperlinks.Add(worksheet.Cells[item.Row, item.Col], item.Address, "", "", "Telemetry");
					}
				}
				finally
				{
					// Always hands input back to the Excel user, even after a failure or the early
					// return.
					application.Interactive = true;
				}
			}
		}

		private void SetBrowserFields()
		{
			// A quick-fill type of 0–3 indexes these unit labels, matching the ValueFormat codes.
			string[] unitNames = new string[4] { "s", "kgs", "lbs", "ltrs" };
			// Does nothing unless the config window is open and visible.
			if (Window != null && Window.IsVisible)
			{
				SetBrowserValue<IHTMLInputElement>(Document, "RaceEvent", Config.Event);
				SetBrowserValue<IHTMLInputElement>(Document, "RaceSession", Config.Session);
				for (int i = 0; i < 3; i++)
				{
					SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}Number", Config.Drivers[i].Number.ToString());
					SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}DriverName", Config.Drivers[i].Name);
					SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}TeamName", Config.Drivers[i].Team);
					SetBrowserValue<IHTMLInputElement>(Document, $"Car{i + 1}Capacity", $"{Config.Drivers[i].Capacity:0.0}");
					Document.getElementById($"Car{i + 1}").children[0].innerHTML = $"{WebUtility.HtmlEncode(Config.Drivers[i].Number.ToString())}<br />{WebUtility.HtmlEncode(Config.Drivers[i].Name)}<br />{WebUtility.HtmlEncode(Config.Drivers[i].Team)}";
				}
				SetBrowserValue<IHTMLInputElement>(Document, "FillTime", $"{Config.DefaultTime:0.0}");
				// Child 0 of QuickFills is the default-time button, and children 1–5 are the five
				// quick fills.
				Document.getElementById("QuickFills").children[0].children[0].children[1].innerHTML = $"{Config.DefaultTime:0.0}<span>s</span>";
				for (int j = 0; j < 5; j++)
				{
					SetBrowserValue<IHTMLInputElement>(Document, $"Quick{j + 1}", $"{Config.QuickFill[j]:0.0}");
					SetBrowserValue<IHTMLSelectElement>(Document, $"Quick{j + 1}Type", Config.QuickFillType[j]);
					Document.getElementById("QuickFills").children[j + 1].children[0].children[1].innerHTML = $"{Config.QuickFill[j]:0.0}<span>{unitNames[Config.QuickFillType[j]]}</span>";
				}
				SetBrowserValue<IHTMLInputElement>(Document, "Elps", $"{Config.Elps:0.000}");
				SetBrowserValue<IHTMLInputElement>(Document, "Alps", $"{Config.Alps:0.000}");
				for (int k = 0; k < 40; k++)
				{
					SetBrowserValue<IHTMLInputElement>(Document, $"FuelDensity{k + 1}", $"{Config.Settings.FuelDensity[k]:0.0}");
				}
				// Tank thresholds are converted from raw counts to kg as on the dashboard, then to
				// the display unit by GetWeight.
				float maxKg = (Config.Settings.Max - Config.Settings.Zerotare) / Config.Settings.Divisor;
				float lowKg = (Config.Settings.Low - Config.Settings.Zerotare) / Config.Settings.Divisor;
				float emptyKg = (Config.Settings.Empty - Config.Settings.Zerotare) / Config.Settings.Divisor;
				SetBrowserValue<IHTMLInputElement>(Document, "FullCapacity", $"{GetWeight(maxKg, Config.ShowAsKg):0.0}");
				SetBrowserValue<IHTMLInputElement>(Document, "LowWarning", $"{GetWeight(lowKg, Config.ShowAsKg):0.0}");
				SetBrowserValue<IHTMLInputElement>(Document, "TankEmpty", $"{GetWeight(emptyKg, Config.ShowAsKg):0.0}");
				SetBrowserValue<IHTMLInputElement>(Document, "StabilisationThreshold", Config.Settings.Stabilisation.ToString());
				SetBrowserValue<IHTMLInputElement>(Document, "DeadmanMinimum", Math.Round(Config.Settings.DeadmanMin).ToString());
				SetBrowserValue<IHTMLInputElement>(Document, "DeadmanMaximum", Math.Round(Config.Settings.DeadmanMax).ToString());
				SetBrowserValue<IHTMLInputElement>(Document, "SerialNumber", SerialNo);
				// Version is shown in tenths, so 32 appears as V3.2.
				SetBrowserValue<IHTMLInputElement>(Document, "DeviceType", $"{Id} V{(decimal)Version / 10m}");
				SetBrowserValue<IHTMLInputElement>(Document, "DeviceName", Config.DeviceName);
				SetBrowserValue<IHTMLInputElement>(Document, "DateTime", DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
				SetBrowserValue<IHTMLSelectElement>(Document, "VentHose", Config.VentHose ? 1 : 0);
				SetBrowserValue<IHTMLSelectElement>(Document, "TemperatureUnits", Config.ShowAsC ? 0 : 1);
				SetBrowserValue<IHTMLSelectElement>(Document, "WeightUnits", Config.ShowAsKg ? 0 : 1);
				SetBrowserValue<IHTMLSelectElement>(Document, "EnableWifi", Config.EnableWifi ? 1 : 0);
				SetBrowserValue<IHTMLSelectElement>(Document, "LockFill", Config.LockFill ? 1 : 0);
				SetBrowserValue<IHTMLInputElement>(Document, "ThemeRed", $"{Config.ThemeR}");
				SetBrowserValue<IHTMLInputElement>(Document, "ThemeGreen", $"{Config.ThemeG}");
				SetBrowserValue<IHTMLInputElement>(Document, "ThemeBlue", $"{Config.ThemeB}");
				SetBrowserValue<IHTMLSelectElement>(Document, "UsePT100", Config.UsePT100 ? 1 : 0);
				// The PIN is never shown. Each digit box shows "*".
				SetBrowserValue<IHTMLInputElement>(Document, "Pin1", "*");
				SetBrowserValue<IHTMLInputElement>(Document, "Pin2", "*");
				SetBrowserValue<IHTMLInputElement>(Document, "Pin3", "*");
				SetBrowserValue<IHTMLInputElement>(Document, "Pin4", "*");
				// The Excel settings come straight from the registry with the same defaults as
				// RefreshExcelSyncConfig, including 5 for the frequency.
				SetBrowserValue<IHTMLInputElement>(Document, "ExcelFillTimeCell", Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "FillTimeCell", null)?.ToString() ?? string.Empty);
				SetBrowserValue<IHTMLSelectElement>(Document, "ExcelAutoSyncFillTime", ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "AutoSyncFillTime", null)).GetValueOrDefault());
				SetBrowserValue<IHTMLInputElement>(Document, "ExcelSyncFrequency", Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "SyncFrequency", null)?.ToString() ?? "5");
				SetBrowserValue<IHTMLSelectElement>(Document, "ExcelCarIndex", ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "CarIndex", null)).GetValueOrDefault());
				SetBrowserValue<IHTMLSelectElement>(Document, "ExcelValueFormat", ((int?)Microsoft.Win32.Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\Velrinex Technologies\\{SerialNo}", "ValueFormat", null)).GetValueOrDefault());
				SetBrowserValue<IHTMLInputElement>(Document, "SystemZerotare", $"{Config.Settings.Zerotare:0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemDivisor", $"{Config.Settings.Divisor:0.0000}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemMax", $"{Config.Settings.Max:0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemLow", $"{Config.Settings.Low:0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemEmpty", $"{Config.Settings.Empty:0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemFuelOffset", $"{Config.Settings.OffsetTemp1:0.0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemAmbientOffset", $"{Config.Settings.OffsetTemp2:0.0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemFuelOverride", $"{FuelTempOverride:0.0}");
				SetBrowserValue<IHTMLInputElement>(Document, "SystemAmbientOverride", $"{AmbientTempOverride:0.0}");
				Browser.InvokeScript("SetFormats");
				// The page receives the same flow rate choice as the rest of the class: A unless
				// it is zero, then E.
				Browser.InvokeScript("SetFlowRate", (Config.Alps == 0f) ? Config.Elps : Config.Alps);
			}
		}
	}
}

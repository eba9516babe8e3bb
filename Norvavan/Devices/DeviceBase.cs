/*
 * Polls one network device from a background thread and turns its replies into events that the
 * device classes handle. Start runs Run, which raises OnConfigChange once and then fetches
 * /KEEPALIVE about once a second until Dispose sets Stopped or the device answers Gone. Each reply
 * is split at GetKeepAliveSize, which a subclass overrides: the bytes before that point go to
 * OnKeepAlive, and the byte after it chooses whether OnConfigChange or OnMessageReady fires. The
 * static helpers write values into the configuration page and convert units between what is stored
 * and what is shown.
 */
using mshtml;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Norvavan.Devices
{
    /// <summary>
    /// A device found on the network. It talks to the device's HTTP server on a thread of its own and
    /// raises the events that the device classes handle.
    /// </summary>
    internal abstract class DeviceBase : IDisposable
    {
        #region Delegates

        internal delegate void ConfigChange();
        /// <summary>
        /// Handlers get only the first GetKeepAliveSize() bytes of the reply, without the flags
        /// byte that follows them.
        /// </summary>
        internal delegate void KeepAlive(byte[] rawKeepAlive);
        internal delegate void ConfigWindowOpenedHandler(WebBrowser browser, IHTMLDocument3 document);
        internal delegate void StopHandler();

        #endregion

        #region Events

        /// <summary>
        /// Raised on the polling thread, not the UI thread, so a handler that touches WPF controls
        /// has to go through the Dispatcher.
        /// </summary>
        internal event ConfigChange OnConfigChange;
        internal event KeepAlive OnKeepAlive;
        internal event ConfigWindowOpenedHandler OnConfigWindowOpened;
        internal event StopHandler OnStop;
        internal event Action OnMessageReady;

        #endregion

        #region Properties

        internal DeviceType Id { get; }
        internal MainWindow.Device Device { get; }
        internal MainWindow MainWindow { get; }
        internal string SerialNo { get; }
        internal string IpAddress { get; }
        internal int Version { get; }
        internal string CompanyName { get; }

        internal string FriendlyName { get; set; }
        internal string ButtonName { get; set; }
        internal Button Button { get; set; }
        internal int[] Theme { get; } = new int[3];
        internal bool Locked { get; set; }
        /// <summary>
        /// Set by the polling thread when a poll reports Gone. Polling ends at that point without
        /// waiting for Dispose.
        /// </summary>
        internal bool Gone { get; set; }
        internal WebBrowser Browser { get; set; }
        /// <summary>
        /// Null while no Browser is attached.
        /// </summary>
        internal IHTMLDocument3 Document => (IHTMLDocument3)Browser?.Document;

        /// <summary>
        /// Paces the polling loop and ends it. Nothing resets it, so once Dispose has set it, a
        /// later Run stops after a single poll.
        /// </summary>
        private readonly ManualResetEvent Stopped = new ManualResetEvent(false);

        #endregion

        #region Constructors

        protected DeviceBase(DeviceType id, MainWindow.Device device, MainWindow main, string serialNo, string ipAddress, int version, string companyName)
        {
            Id = id;
            Device = device;
            MainWindow = main;
            SerialNo = serialNo;
            IpAddress = ipAddress;
            Version = version;
            CompanyName = companyName;
        }

        #endregion

        #region Device Methods

        internal virtual bool OpenDevice(MainWindow mainWindow, MainWindow.Device device) => false;

        internal virtual object GetScriptObject(DeviceWindow window, WebBrowser browser) => null;

        /// <summary>
        /// Zero gives OnKeepAlive an empty array and makes the first reply byte the flags.
        /// </summary>
        internal virtual int GetKeepAliveSize() => 0;

        internal virtual void Button_Click(object sender, RoutedEventArgs e) => OpenDevice(MainWindow, Device);

        internal void ConfigWindowOpened(WebBrowser browser, IHTMLDocument3 document) => OnConfigWindowOpened?.Invoke(browser, document);

        internal void Start()
        {
            // The thread is a background thread, so it does not keep the process alive. Each call
            // starts another polling thread.
            new Thread(Run) { Name = $"{Id} {SerialNo}", IsBackground = true }.Start();
        }

        /// <summary>
        /// Loads the configuration once, then polls /KEEPALIVE about once a second: the device's KEEPALIVE
        /// structure followed by a flags byte (1: the configuration changed, 2: a transaction finished).
        /// </summary>
        private void Run()
        {
            // The configuration is loaded before the first poll, and this happens on the polling
            // thread.
            OnConfigChange?.Invoke();

            bool first = true;
            do
            {
                var (status, data) = Helper.HttpGet($"http://{IpAddress}/KEEPALIVE");
                if (status == HttpStatusCode.Gone)
                {
                    Gone = true;
                    return;
                }
                // A continue in a do-while goes to the while condition, so a failed poll still
                // waits a second before the next try instead of spinning.
                if (status != HttpStatusCode.OK)
                    continue;

                // Runs on the first OK reply only. Dispatcher.Invoke blocks the polling thread
                // until the UI thread has refreshed this device's row.
                if (first)
                {
                    first = false;
                    Device.Summary = CompanyName;
                    MainWindow.Dispatcher.Invoke(() => MainWindow.Refresh(Device));
                }

                // Example: with a size of 20 and a 21-byte reply, handlers get bytes 0 to 19 and
                // data[20] is the flags byte. If the reply is shorter than size, Take hands over
                // fewer bytes.
                int size = GetKeepAliveSize();
                OnKeepAlive?.Invoke(data.Take(size).ToArray());

                // A reply with no byte after the structure counts as flags 0. Flags 3 fires both
                // events, configuration first.
                byte flags = data.Length > size ? data[size] : (byte)0;
                if ((flags & 1) != 0)
                    OnConfigChange?.Invoke();
                if ((flags & 2) != 0)
                    OnMessageReady?.Invoke();
            }
            while (!Stopped.WaitOne(1000));
        }

        public void Dispose()
        {
            // Run ends at its next wait, which can come up to a second later or after an HTTP call
            // in progress returns. Dispose does not wait for the thread to finish.
            Stopped.Set();
            // Raised on the thread that calls Dispose.
            OnStop?.Invoke();
        }

        #endregion

        #region Browser Methods

        /// <summary>
        /// T only picks how the value is written. A select gets selectedIndex from
        /// Convert.ToInt32(value). Anything else is cast to an input and gets the value's string,
        /// or null.
        /// </summary>
        protected static void SetBrowserValue<T>(IHTMLDocument3 document, string id, object value)
        {
            if (typeof(T) == typeof(IHTMLSelectElement))
                ((IHTMLSelectElement)document.getElementById(id)).selectedIndex = Convert.ToInt32(value);
            else
                ((IHTMLInputElement)document.getElementById(id)).value = value?.ToString();
        }

        #endregion

        #region Units

        internal static float GetWeight(float kg, bool showAsKg) => showAsKg ? kg : Helper.Kgs2Lbs(kg);

        /// <summary>
        /// The inverse of GetWeight when shown in pounds, at 0.453592 kg per lb: 10 lb gives
        /// 4.53592 kg.
        /// </summary>
        internal static float SetWeight(float value, bool showAsKg) => showAsKg ? value : value * 0.453592f;

        internal static float GetTemperature(float c, bool showAsC) => showAsC ? c : Helper.C2F(c);

        /// <summary>
        /// Turns Fahrenheit back into Celsius: 212 gives (212 - 32) * 5 / 9 = 100.
        /// </summary>
        internal static float SetTemperature(float value, bool showAsC) => showAsC ? value : (value - 32) * 5 / 9;

        #endregion
    }
}

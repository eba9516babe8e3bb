/*
 * Runs a hidden tray window that finds devices on the network and lists one row per device. The
 * constructor creates the tray icon and starts RefreshDeviceList on a thread tied to the current
 * RefreshGuid. Each tray click makes a new guid and starts a new loop, so the older loop ends at
 * its next check. The loop probes App.ForceIP over HTTP and sends a UDP broadcast from each local
 * IPv4 address. It passes each reply to AddNewDevice on the UI thread, which creates the device
 * class by reflection and builds its row. Refresh later restyles a row from the device's Summary
 * and Theme. Exit_Click sets App.Quitting, which ends every loop.
 */
using Norvavan.Devices;
using Norvavan.Devices.Unknown;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Norvavan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Background Blur

        /// <summary>
        /// Window_Loaded calls this to give the window a blurred background.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        private enum AccentState
        {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_GRADIENT = 1,
            ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_INVALID_STATE = 4
        }

        private enum WindowCompositionAttribute
        {
            WCA_ACCENT_POLICY = 19
        }

        /// <summary>
        /// Native argument layout: Data points to an AccentPolicy in unmanaged memory, and
        /// SizeOfData is that struct's byte size.
        /// </summary>
        private struct WindowCompositionAttributeData
        {
            public WindowCompositionAttribute Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        private struct AccentPolicy
        {
            public AccentState AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        #endregion

        /// <summary>
        /// Set when Left Ctrl is held during a tray click. It shows FuelRigScreen and Unknown rows,
        /// which are otherwise hidden, and makes Refresh show the "Device ready" text instead of
        /// the summary.
        /// </summary>
        internal static bool ShowAll = false;

        public static SolidColorBrush BrushRed = new SolidColorBrush() { Color = Color.FromArgb(0xff, 0xff, 0x00, 0x00) };
        public static SolidColorBrush BrushGreen = new SolidColorBrush() { Color = Color.FromArgb(0xff, 0x4b, 0xff, 0x00) };
        public static SolidColorBrush BrushGray = new SolidColorBrush() { Color = Color.FromArgb(0xff, 0x40, 0x40, 0x40) };
        public static SolidColorBrush BrushSilver = new SolidColorBrush() { Color = Color.FromArgb(0xb4, 0xc8, 0xc8, 0xc8) };

        /// <summary>
        /// Holds at most one entry per serial number, because AddNewDevice looks a serial up before
        /// creating an entry. The UI thread changes it through the dispatcher.
        /// </summary>
        public static List<Device> Devices = new List<Device>();

        public static System.Windows.Forms.ContextMenu TrayMenu = new System.Windows.Forms.ContextMenu();

        /// <summary>
        /// Links a device object to the controls of its row. The row Grid's Tag points back to this
        /// entry, so the mouse handlers can recover it.
        /// </summary>
        public class Device
        {
            public System.Windows.Shapes.Rectangle Status { get; set; }
            public System.Windows.Controls.Grid Grid { get; set; }
            public System.Windows.Controls.Label Title { get; set; }
            public System.Windows.Controls.Label Description { get; set; }
            [Obsolete]
            public DeviceWindow Window { get; set; }
            public string Summary { get; set; }
            internal Devices.DeviceBase Type { get; set; }
        }

        /// <summary>
        /// Set on mouse down and compared on mouse up, so a row opens only when the press and the
        /// release land on the same row.
        /// </summary>
        private Device Clicked { get; set; }

        public System.Windows.Forms.NotifyIcon NotifyIcon { get; set; }

        /// <summary>
        /// Acts as a generation token: a loop runs only while the guid it was started with is still
        /// current.
        /// </summary>
        public Guid RefreshGuid { get; set; }

        public MainWindow()
        {
            App.MainWin = this;
            // A second instance that is shutting down returns here, before InitializeComponent, so
            // it creates no tray icon and no discovery thread.
            if (!App.allowRun)
                return;
            InitializeComponent();

            // The window stays hidden until a left click on the tray icon.
            this.Visibility = Visibility.Hidden;

            var exit = new System.Windows.Forms.MenuItem
            {
                Text = "E&xit"
            };
            exit.Click += new EventHandler(Exit_Click);
            TrayMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { exit });



            NotifyIcon = new System.Windows.Forms.NotifyIcon()
            {
                Icon = Properties.Resources.Norvavan_Icon,
                Text = "Velrinex Technologies",
                Visible = true,
                ContextMenu = TrayMenu,
            };
            NotifyIcon.Click += NotifyIcon_Click;

            RefreshGuid = Guid.NewGuid();
            new Thread(() => { RefreshDeviceList(RefreshGuid); }).Start();
        }

        private void RefreshDeviceList(Guid id)
        {
            int portNumber = 1900;
            TimeSpan maxTimeToWait = TimeSpan.FromSeconds(5);
            byte[] broadcastMessage = { 0x4d, 0x54, 0x45, 0x43, 0x48, 0x20, 0x48, 0x49 }; // Discovery request

            // Local addresses are resolved once per loop, so an interface added later is only used
            // by a loop started after it appears.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            while (id == RefreshGuid && !App.Quitting)
            {
                // A reply to GET /ID is split into at most four fields: type number, version,
                // serial and company, and the company keeps any further spaces. For example, "3 12
                // A100 X Y" gives type 3, version 12, serial "A100" and company "X Y".
                if (!string.IsNullOrEmpty(App.ForceIP))
                {
                    var response = Helper.HttpGet($"http://{App.ForceIP}/ID");
                    if (response.Status == HttpStatusCode.OK)
                    {
                        var serverResponse = Encoding.UTF8.GetString(response.Data).Split(new char[] { ' ' }, 4);
                        DeviceType deviceId = (DeviceType)Convert.ToInt32(serverResponse[0]);
                        var version = Convert.ToInt32(serverResponse[1]);
                        var companyName = serverResponse[3];
                        Dispatcher.Invoke(new Action(() => AddNewDevice(deviceId, App.ForceIP, serverResponse[2], version, companyName)));
                    }
                }

                // Runs one task per local IPv4 address. Each task binds an ephemeral port on that
                // address, broadcasts from it and reads the replies on the same socket.
                // Parallel.ForEach returns only when every task has ended.
                Parallel.ForEach(host.AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork), ip =>
                {
                    var udpClient = new UdpClient(new IPEndPoint(ip, 0));
                    IPEndPoint serverEp = new IPEndPoint(IPAddress.Any, 0);
                    udpClient.EnableBroadcast = true;
                    udpClient.Send(broadcastMessage, broadcastMessage.Length, new IPEndPoint(IPAddress.Broadcast, portNumber));

                    while (!App.Quitting)
                    {
                        var asyncResult = udpClient.BeginReceive(null, null);
                        // Each receive waits at most five seconds. Once a wait passes with no
                        // reply, the task breaks out, so it ends five seconds after the last
                        // reply.
                        asyncResult.AsyncWaitHandle.WaitOne(maxTimeToWait);
                        if (asyncResult.IsCompleted)
                        {
                            var data = udpClient.EndReceive(asyncResult, ref serverEp);
                            // The UDP field order differs from the HTTP one: serial, type,
                            // version, then company.
                            var serverResponse = Encoding.UTF8.GetString(data).Split(new char[] { ' ' }, 4);
                            DeviceType deviceId = (DeviceType)Convert.ToInt32(serverResponse[1]);
                            var companyName = serverResponse[3];

                            // A version below 10 is scaled by ten and then truncated: "1.2" gives
                            // 12 and "9" gives 90, while "12" stays 12 and "10.5" gives 10.
                            decimal ver = Convert.ToDecimal(serverResponse[2]);
                            var version = (int)ver;
                            if (ver < 10)
                                version = (int)(ver * 10);

                            // Detect if the serial number is the forced number
                            // and the version is forced. If the version is forced to -1 then
                            // update the device firmware.
                            if (App.ForceSerial == serverResponse[0])
                            {
                                if (App.ForceVersion == -1)
                                {
                                    Helper.HttpPost<byte[]>($"http://{serverEp.Address}/SENSORMAP", postObject: new byte[0]);
                                    // Clearing the forced values makes this a one-time post; on
                                    // later passes the device is handled like any other.
                                    App.ForceSerial = string.Empty;
                                    App.ForceVersion = 0;
                                }
                                else
                                {
                                    // Any other forced value replaces the version the device
                                    // reported.
                                    version = App.ForceVersion;
                                }
                            }

                            // Invoke is synchronous, so serverEp's address is read before the next
                            // EndReceive overwrites it.
                            Dispatcher.Invoke(new Action(() => AddNewDevice(deviceId, serverEp.Address.ToString(), serverResponse[0], version, companyName)));
                        }
                        else break;
                    }
                    udpClient.Close();
                });

                // The device list and the window belong to the UI thread
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Delete devices with changed IP addresses
                    Devices.Where(x => string.IsNullOrEmpty(x.Type.SerialNo) || x.Type.Gone).ToList().ForEach(x =>
                    {
                        // Passing false leaves the list itself alone, since the RemoveAll below
                        // removes these entries. RemoveDevice sets Type to null, and the null test
                        // there matches these same entries before SerialNo is read.
                        RemoveDevice(x, false);
                    });

                    // Remove devices without serno and gone from known list
                    Devices.RemoveAll(x => x.Type == null || string.IsNullOrEmpty(x.Type.SerialNo) || x.Type.Gone);
                }));

                // Pauses five seconds while the window is visible and ten while it is hidden,
                // checking Quitting every second. IsVisible is read through the dispatcher because
                // this runs on the loop thread.
                for (int n = 0; n < (!App.Quitting && Dispatcher.Invoke(() => IsVisible) ? 5 : 10); n++)
                    if (!App.Quitting)
                        Thread.Sleep(1000);
            }
        }

        public void Exit_Click(object sender, EventArgs e)
        {
            try
            {
                // Set first so that every discovery loop and receive task stops at its next check.
                App.Quitting = true;

                // The icon is hidden before the reference is dropped so that it leaves the tray;
                // any exception during shutdown is ignored.
                NotifyIcon.Visible = false;
                NotifyIcon = null;
                Application.Current.Shutdown();
                Application.Current.Dispatcher.InvokeShutdown();
            }
            catch (Exception)
            {
            }
        }

        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            // A right click returns here and leaves the click to the tray context menu.
            if (((System.Windows.Forms.MouseEventArgs)e).Button == System.Windows.Forms.MouseButtons.Right)
                return;

            // Required for the window to display over access panel
            WindowInteropHelper helper = new WindowInteropHelper(this);

            ShowAll = (Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) != 0;

            foreach (var device in Devices)
            {
                // Visibility is worked out again on each click, so releasing Ctrl hides the
                // FuelRigScreen and Unknown rows again.
                device.Grid.Visibility = (!ShowAll && new[] { DeviceType.FuelRigScreen, DeviceType.Unknown }.Contains(device.Type.Id)) ? Visibility.Collapsed : Visibility.Visible;
            }

            Show();
            Focus();
            Helper.SetForegroundWindow(helper.Handle);

            // Force reset to rescan for any new items
            RefreshGuid = Guid.NewGuid();
            // An older loop may still be partway through a scan, so two loops can overlap for a
            // while; AddNewDevice's serial lookup keeps this from making duplicate rows.
            Thread thread = new Thread(() => { RefreshDeviceList(RefreshGuid); });
            thread.Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);

            // Puts the window in the bottom-right corner. For example, a width of 1920 with Width
            // 300 gives Left 1620, and a work-area height of 1040 with Height 212 gives Top 828.
            Left = SystemParameters.PrimaryScreenWidth - Width;
            Top = SystemParameters.WorkArea.Height - Height;

            var accent = new AccentPolicy() { AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND };
            var accentStructSize = Marshal.SizeOf(accent);

            // The accent struct is copied to unmanaged memory because the attribute data carries a
            // pointer to it; the memory is freed after the call returns.
            var accentPtr = Marshal.AllocHGlobal(accentStructSize);
            Marshal.StructureToPtr(accent, accentPtr, false);

            var data = new WindowCompositionAttributeData();
            data.Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY;
            data.SizeOfData = accentStructSize;
            data.Data = accentPtr;

            SetWindowCompositionAttribute(helper.Handle, ref data);

            Marshal.FreeHGlobal(accentPtr);
        }

        /// <summary>
        /// Entries are looked up by serial number. When a serial is already known, only the row's
        /// visibility and the window height are updated, so a new IP address or version in the
        /// reply is not applied here.
        /// </summary>
        private void AddNewDevice(DeviceType deviceId, string ipAddress, string serialNo, int version, string companyName)
        {
            var deviceEntry = Devices.Find(x => x.Type.SerialNo == serialNo);
            if (deviceEntry == null)
            {
                deviceEntry = new Device();
                // The class name comes from the DeviceType enum name, and the constructor gets the
                // entry, the window, the serial, the address, the version and the company. If no
                // such class exists, CreateInstance returns null and the Unknown device is used.
                deviceEntry.Type = (DeviceBase)Assembly.GetExecutingAssembly().CreateInstance (
                                            $"Norvavan.Devices.{deviceId}.Device", false, 
                                            BindingFlags.CreateInstance, null, 
                                            new object[] { deviceEntry, this, serialNo, ipAddress, version, companyName }, 
                                            System.Globalization.CultureInfo.CurrentCulture, null);
                if (deviceEntry.Type == null)
                {
                    deviceEntry.Type = new Devices.Unknown.Device(deviceEntry, this, serialNo, ipAddress, version, companyName);
                }

                deviceEntry.Type.Start();

                // New rows start collapsed; the check below shows them unless their type is a
                // hidden one.
                deviceEntry.Grid = new Grid()
                {
                    Margin = new Thickness(0.0, 0.0, 0.0, 0.0),
                    HorizontalAlignment = HorizontalAlignment.Stretch, Width = DeviceList.Width,
                    Height = 40,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Visibility = Visibility.Collapsed
                };
                deviceEntry.Grid.Tag = deviceEntry;
                deviceEntry.Grid.MouseEnter += new MouseEventHandler(DeviceGrid_MouseEnter);
                deviceEntry.Grid.MouseLeave += new MouseEventHandler(DeviceGrid_MouseLeave);
                deviceEntry.Grid.MouseLeftButtonUp += new MouseButtonEventHandler(Grid_MouseLeftButtonUp);
                deviceEntry.Grid.MouseLeftButtonDown += new MouseButtonEventHandler(Grid_MouseLeftButtonDown);
                // The status bar stays red until Refresh finds a usable Summary.
                deviceEntry.Status = new Rectangle()
                {
                    Margin = new Thickness(3, 3, 20, 3), Width = 6, HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Fill = BrushRed
                };
                deviceEntry.Grid.Children.Add(deviceEntry.Status);

                deviceEntry.Title = new Label()
                {
                    Margin = new Thickness(12, 2, 3, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = string.IsNullOrEmpty(deviceEntry.Type.FriendlyName) ? $"{deviceEntry.Type.Id}" : deviceEntry.Type.FriendlyName,
                    Foreground = System.Windows.Media.Brushes.White,
                    Padding = new Thickness(0, 0, 0, 0),
                    FontSize = 14
                };
                deviceEntry.Grid.Children.Add(deviceEntry.Title);

                deviceEntry.Description = new Label()
                {
                    Margin = new Thickness(12, 20, 3, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = deviceEntry.Type.SerialNo + " " + deviceEntry.Type.IpAddress,
                    Foreground = BrushSilver,
                    Padding = new Thickness(0, 0, 0, 0),
                    FontSize = 12
                };
                deviceEntry.Grid.Children.Add(deviceEntry.Description);

                if (deviceEntry.Type != null)
                {
                    // The button is hidden when ButtonName is empty, and its clicks go straight to
                    // the device object.
                    deviceEntry.Type.Button = new System.Windows.Controls.Button()
                    {
                        Content = deviceEntry.Type.ButtonName,
                        Margin = new Thickness(0, 3, 3, 3),
                        Padding = new Thickness(5, 5, 5, 5),
                        Width = 40,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Background = new SolidColorBrush(Color.FromArgb(0xb2, 0x21, 0x96, 0xF3)),
                        Visibility = !string.IsNullOrEmpty(deviceEntry.Type.ButtonName) ? Visibility.Visible : Visibility.Collapsed
                    };
                    deviceEntry.Type.Button.Click += new RoutedEventHandler(deviceEntry.Type.Button_Click);

                    deviceEntry.Grid.Children.Add(deviceEntry.Type.Button);
                }

                Devices.Add(deviceEntry);
                DeviceList.Children.Add(deviceEntry.Grid);
            }

            // Rows are only ever made visible here; hiding a row happens in NotifyIcon_Click.
            if (ShowAll || !new[] { DeviceType.FuelRigScreen, DeviceType.Unknown }.Contains(deviceEntry.Type.Id))
            {
                deviceEntry.Grid.Visibility = Visibility.Visible;
            }

            // Allows 40 pixels per known device, hidden rows included, limited to 212 to 370. For
            // example, 3 devices give 120, raised to 212; 6 give 240; 10 give 400, cut to 370.
            int height = Devices.Count * 40;
            if (height < (210+2)) height = 210+2;
            if (height > (370)) height = 370;

            Height = height;
        }

        /// <summary>
        /// Errors from Dispose are ignored so that the row is still removed. The caller decides
        /// whether the entry also leaves Devices, and Type is always set to null.
        /// </summary>
        internal void RemoveDevice(Device device, bool removeFromList)
        {
            try
            {
                device.Type.Dispose();
            }
            catch (Exception)
            {
            }

            DeviceList.Children.Remove(device.Grid);
            if (removeFromList)
            {
                Devices.Remove(device);
            }
            device.Type = null;
        }

        public static void Refresh(Device device)
        {
            try
            {

                // A null or empty Summary, or one containing "update", marks the device as not
                // ready: red bar and hidden button. The null check below guards Contains, and an
                // empty Summary leaves the description unchanged.
                if (string.IsNullOrEmpty(device.Summary) || device.Summary.Contains("update"))
                {
                    if (device.Summary != null)
                    {
                        if (device.Summary.Contains("update")) device.Description.Content = $"Device not ready ({device.Type.SerialNo} {device.Type.IpAddress})";
                    }
                    device.Status.Fill = BrushRed;
                    device.Type.Button.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // When ready, the status bar, button border and button background all take the
                    // Theme colour.
                    device.Status.Fill = new SolidColorBrush() { Color = Color.FromArgb(0xff, (byte)device.Type.Theme[0], (byte)device.Type.Theme[1], (byte)device.Type.Theme[2]) };

                    if (ShowAll)
                    {
                        device.Description.Content = $"Device ready ({device.Type.SerialNo} {device.Type.IpAddress})";
                    }
                    else
                    {
                        device.Description.Content = device.Summary.ToString();
                    }

                    // With no FriendlyName, the title shows the type and serial, for example
                    // "FuelBowser (A100)".
                    device.Title.Content = string.IsNullOrEmpty(device.Type.FriendlyName) ? $"{device.Type.Id} ({device.Type.SerialNo})" : device.Type.FriendlyName;

                    device.Type.Button.BorderBrush = new SolidColorBrush() { Color = Color.FromArgb(0xff, (byte)device.Type.Theme[0], (byte)device.Type.Theme[1], (byte)device.Type.Theme[2]) };
                    device.Type.Button.Background = new SolidColorBrush() { Color = Color.FromArgb(0xff, (byte)device.Type.Theme[0], (byte)device.Type.Theme[1], (byte)device.Type.Theme[2]) };

                    if (string.IsNullOrEmpty(device.Type.ButtonName))
                    {
                        device.Type.Button.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        device.Type.Button.Content = device.Type.ButtonName;
                        device.Type.Button.Visibility = Visibility.Visible;
                    }
                }


            }
            catch (Exception)
            {
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Clicked = (Device)((Grid)sender).Tag;
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var device = (Device)((Grid)sender).Tag;
            // Opens only when press and release happened on the same row, and only once the device
            // has reported a Summary.
            if (device == Clicked)
            {
                if (device.Summary != null)
                {
                    bool shift = (Keyboard.GetKeyStates(Key.LeftShift) & KeyStates.Down) != 0;
                    if (shift)
                    {
                        MessageBox.Show($"Firmware");
                    }

                    device.Type.OpenDevice(this, device);
                }
            }
        }

        private void DeviceGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Grid)sender).Background = System.Windows.Media.Brushes.Transparent;
        }

        private void DeviceGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ((Grid)sender).Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0x80, 0x80, 0x80));
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Hiding on deactivation makes the window close like a popup when the user clicks
            // elsewhere.
            Hide();
        }
    }
}

/*
 * Refuses to run a second copy: if another process has the same name, it shows a message and shuts
 * down before any window is built. Otherwise it starts a low-priority background thread that asks
 * the update server about the running major/minor version, and reads the command line into the
 * static Force* values that MainWindow's discovery loop reads. allowRun tells the MainWindow
 * constructor whether to build anything, and Quitting is the shared stop flag that Exit_Click sets
 * and the discovery loops poll.
 */
using System.Diagnostics;
using System.Windows;
using System.Net;
using System;
using System.Threading;
using System.Reflection;
using System.Net.Http;

namespace Norvavan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        internal const string WebAddress = "https://update-server.example";

        public static MainWindow MainWin { get; set; }

        public static string ForceSerial { get; set; }
        public static int ForceVersion { get; set; }
        public static string ForceIP { get; set; }

        public static bool allowRun = true;
        public static bool Quitting = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            //Check if the process is already running and exit if it is.

            Process thisProc = Process.GetCurrentProcess();
            // The current process counts itself, so a length above 1 means another process with
            // the same name is running.
            if (Process.GetProcessesByName(thisProc.ProcessName).Length > 1)
            {
                allowRun = false;
                MessageBox.Show("Application is already running.","NORVAVAN",  System.Windows.MessageBoxButton.OK);

                //Kill the application
                System.Windows.Application.Current.Shutdown();

            }
            else
            {
                var updateThread = new Thread(() =>
                {
                    // Major and Minor are joined with no separator, so version 1.2 sends "v=12"
                    // and 1.12 sends "v=112". Only the HTTP status is used; an OK status means an
                    // update exists and the body is discarded.
                    var (status, _) = Helper.HttpGet($"{WebAddress}/update/checkupdate/NORVAVAN?t=99&v={Assembly.GetExecutingAssembly().GetName().Version.Major}{Assembly.GetExecutingAssembly().GetName().Version.Minor}");
                    if (status == HttpStatusCode.OK)
                    {
                        if (MessageBox.Show("An update file is available for NORVAVAN, would you like to apply it?", 
                                            "Update Available",
                                            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Process.Start("NorvavanUpdate.exe");
                            // The prompt runs on the update thread, but Exit_Click touches the
                            // tray icon and the Application, so it is marshalled to the UI
                            // dispatcher.
                            System.Windows.Application.Current.Dispatcher.Invoke(() => MainWin.Exit_Click(null, null));
                        }
                    }
                });
                updateThread.Name = "Update Thread";
                updateThread.Priority = ThreadPriority.Lowest;
                updateThread.Start();

                // Two arguments such as "A100 -1" give ForceSerial "A100" and ForceVersion -1. If
                // the second argument is not an integer, both are ignored.
                if (e.Args.Length == 2)
                {
                    if (Int32.TryParse(e.Args[1], out int fv))
                    {
                        App.ForceSerial = e.Args[0];
                        App.ForceVersion = fv;
                    }
                }

                if (e.Args.Length == 1)
                {
                    // A single argument is used as ForceIP only when it begins with "192"; any
                    // other single argument is ignored.
                    if (e.Args[0].StartsWith("192")) App.ForceIP = e.Args[0];
                }

                base.OnStartup(e);
            }
        }
    }
}

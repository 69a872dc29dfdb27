using CALVATIA.DICOMApp;
using Microsoft.Owin.Hosting;
using System;
using System.Configuration.Install;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace DICOMApp
{
    public enum ServiceState
    {
        Start,
        Stop,
        Shutdown
    }

    /// <summary>
    /// Runs as a Windows service when started with no arguments; with arguments it installs or
    /// uninstalls itself instead.
    /// </summary>
    class Program : ServiceBase
    {
        IDisposable _webApp = null;
        /// <summary>
        /// Per-instance id attached to every log entry and handed to the temp cleaner, so entries
        /// from one run can be grouped.
        /// </summary>
        string Id = System.Guid.NewGuid().ToString();
        string _name = null;

        static void Main(string[] args)
        {
            if (1 <= args.Length)
            {
                // Start as command line process
                Environment.ExitCode = RunProcess(args);
                return;
            }

            // Start as service
            ServiceBase.Run(new Program());
        }

        public Program()
        {
            AutoLog = true;
            CanShutdown = true;
            CanStop = true;
            this.ServiceName = "DICOMApp";
        }

        ServiceState ServiceState { get; set; }

        string ClassName
        {
            get
            {
                if (_name == null)
                {
                    _name = this.GetType().FullName;
                }
                return _name;
            }
        }

        /// <summary>
        /// The logged member name follows ServiceState, not the real caller, so everything logged
        /// by the startup task reports OnStart until stop or shutdown changes the state.
        /// </summary>
        string GetMemberName()
        {
            switch (ServiceState)
            {
                case ServiceState.Start:
                    return "OnStart";
                case ServiceState.Stop:
                    return "OnStop";
                case ServiceState.Shutdown:
                    return "OnShutdown";
                default:
                    return "";
            }
        }

        void Info(string message)
        {
            DICOMAppEventSource.ServiceLogger.Info(Id, ClassName, GetMemberName(), message);
        }

        void Error(string message, Exception ex)
        {
            DICOMAppEventSource.ServiceLogger.Error(Id, ClassName, GetMemberName(), message, ex);
        }

        protected override void OnStart(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

            ServiceState = ServiceState.Start;
            // Startup runs on a pool thread so OnStart returns at once. Each step that fails logs,
            // calls Stop and returns, so later steps never run.
            Task.Run(() =>
            {
                // Initial status output

                DICOMAppEventSource.Logger.ProductName = "DICOMApp";
                DICOMAppEventSource.Logger.ProductVersion = "2.0.3";

                Info("Starting DICOMApp service version (" + DICOMAppEventSource.Logger.ProductVersion + ").");
                System.Threading.Thread.Sleep(500);

                // Initialize

                Info("Validating log function...");
                try
                {
                    // Logging is enabled first; if this fails, the error is also appended to
                    // log_error.log in the default log folder, because the event logger may not be
                    // working.
                    LogManager.Instance.EnableEvents();
                }
                catch (Exception ex)
                {
                    // PadRight(45) lines up the status tags, e.g. "Starting web server..." (22
                    // chars) gets 23 spaces before "[  OK  ]".
                    Info("Validating log function...".PadRight(45) + "[FAILED]");
                    Error("Failed to create log file.", ex);
                    if (!Directory.Exists(SettingsManager.Instance.DefaultLogFolder)) Directory.CreateDirectory(SettingsManager.Instance.DefaultLogFolder);
                    File.AppendAllText(Path.Combine(SettingsManager.Instance.DefaultLogFolder, "log_error.log"), "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + "Failed to create log file." + Environment.NewLine + ex.ToString() + Environment.NewLine);
                    Stop();
                    return;
                }
                Info("Validating log function...".PadRight(45) + "[  OK  ]");

                Info("Obtaining settings...");
                try
                {
                    SettingsManager.Instance.GetSettings();
                }
                catch (Exception ex)
                {
                    Info("Obtaining settings...".PadRight(45) + "[FAILED]");
                    Error("Failed to enable settings.", ex);
                    Stop();
                    return;
                }
                Info("Obtaining settings...".PadRight(45) + "[  OK  ]");

                Info("Cleaning up temporary files...");
                try
                {
                    // Temp files are cleared before either server starts, so this pass cannot
                    // remove files they create.
                    TempCleaner.Instance.TempFolderClear(Id);
                }
                catch (Exception ex)
                {
                    Info("Cleaning up temporary files...".PadRight(45) + "[FAILED]");
                    Error("Failed to clear temp storage.", ex);
                    Stop();
                    return;
                }
                Info("Cleaning up temporary files...".PadRight(45) + "[  OK  ]");

                Info("Starting DICOM server...");
                try
                {
                    ServerManager.Instance.ServerStart();
                }
                catch (Exception ex)
                {
                    Info("Starting DICOM server...".PadRight(45) + "[FAILED]");
                    Error("DICOM server failed to start.", ex);
                    Stop();
                    return;
                }
                Info("Starting DICOM server...".PadRight(45) + "[  OK  ]");

                Info("Starting web server...");
                string web_uri = "http://*/viewer/";
                int port = SettingsManager.Instance.GetSettings().HTTPPort;
                if (port != 80)
                {
                    web_uri = "http://*:" + port + "/viewer/";
                }
                try
                {
                    _webApp = WebApp.Start<Startup>(web_uri);
                }
                catch (Exception ex)
                {
                    Info("Starting web server...".PadRight(45) + "[FAILED]");
                    Error("Web server failed to start.", ex);
                    Stop();
                    return;
                }
                Info("Starting web server...".PadRight(45) + "[  OK  ]");

                // The periodic cleaner starts only after both servers are up, so a failed startup
                // leaves it stopped.
                TempCleaner.Instance.StartTempClearTimer();
                Info("DICOMApp service started successfully.");
            });
        }

        protected override void OnShutdown()
        {
            ServiceState = ServiceState.Shutdown;

            Info("Shutting down DICOMApp service...");
            Close();
        }

        /// <summary>
        /// Shared by stop and shutdown, and also reached after a failed startup through Stop, so
        /// parts may never have started. Teardown reverses start order and disables logging last;
        /// _webApp is nulled so a second call skips disposal.
        /// </summary>
        protected void Close()
        {
            if (_webApp != null)
            {
                _webApp.Dispose();
                _webApp = null;
            }

            ServerManager.Instance.ServerStop();

            if (TempCleaner.Instance.TempClearTimerRunning) TempCleaner.Instance.StopTempClearTimer();

            LogManager.Instance.DisableEvents();
        }

        protected override void OnStop()
        {
            ServiceState = ServiceState.Stop;

            Info("DICOMApp service has stopped working.");
            Close();

            ExitCode = 0;
        }// OnStop

        static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Console.WriteLine(ex.ToString());
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Linear scan of installed services; the name comparison is case-sensitive.
        /// </summary>
        public static bool IsServiceExists(string name)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController sc in services)
            {
                if (sc.ServiceName == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first argument counts and is matched case-insensitively. Returns 0 for /i or
        /// /u, even when nothing needs doing, and -1 for anything else.
        /// </summary>
        static public int RunProcess(string[] args)
        {
            //  Processing for arguments
            string option = args[0].ToLower();

            // Install and uninstall act on DICOMApp.exe in the base directory.
            string location = AppDomain.CurrentDomain.BaseDirectory;
            location = Path.Combine(location, "DICOMApp.exe");

            if (option == @"/i")
            {
                //  Install service

                if (IsServiceExists("DICOMApp"))
                {
                    Console.WriteLine("This service is already installed.");
                    //  Exit
                    return 0;
                }

                ManagedInstallerClass.InstallHelper(new string[] { location });
                return 0;
            }
            else if (option == @"/u")
            {
                //  Uninstall service

                if (!IsServiceExists("DICOMApp"))
                {
                    Console.WriteLine("This service is not installed.");
                    //  Exit
                    return 0;
                }

                // The /u flag before the assembly path makes InstallHelper uninstall.
                ManagedInstallerClass.InstallHelper(new string[] { @"/u", location });
                return 0;
            }

            return -1;
        }
    }
}

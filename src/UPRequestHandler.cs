/*
 * Runs as a Windows service that, on a repeating timer, polls the SQL database of each loaded
 * company for the earliest due request or scheduled task. Requests go to a subclass through
 * DoExecute, and tasks are posted to a web API. Each service control callback first calls
 * Initialize to set up logging, culture, settings and the two timer actions; start and continue
 * then call StartTimers to load the company list, while stop and pause call StopTimers to stop the
 * timers and clear it. Each tick picks work with GetFirst, taking companies in turn, runs it, and
 * restarts its timer only while the service still reports Running. UpdateRequest, which is
 * protected and not called within this class, writes a finished response back, may insert a
 * notification row and may start or disable a follow-up task. The callbacks and the tick share
 * m_Companies, m_Token and m_LastCompany, so a pause or stop empties the list that the tick reads.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using K2Data;
using UPData;
using Newtonsoft.Json;

namespace UPRequestHandlerAPI
{
    #region UPRequestHandler
    /// <summary>
    /// Abstract base for a request-handling service. A subclass supplies the work for one request
    /// in DoExecute and its cleanup in Stopping, and passes its name, log source, culture, settings
    /// folders and m_M4GO flag to the constructor.
    /// </summary>
    public abstract class UPRequestHandler : ServiceBase
    {
        #region Subclasses
        /// <summary>
        /// The Service Control Manager passes user-defined codes only in the range 128 to 255 to
        /// OnCustomCommand, so CheckWorking takes the first of them. Sending 128 to the service
        /// makes it write the state of both timers to the event log.
        /// </summary>
        public enum K2ServiceCustomCommands {
            CheckWorking = 128
        }

        /// <summary>
        /// These values match the Win32 service state constants, so dwCurrentState can be handed to
        /// SetServiceStatus without conversion.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Sequential layout keeps the seven 32-bit fields in the order of the Win32 SERVICE_STATUS
        /// structure, which SetServiceStatus reads by reference. The handlers create this with new,
        /// so every field they do not set, dwServiceType included, is sent as zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            /// <summary>
            /// Milliseconds the Service Control Manager is asked to wait for the next status
            /// report; the handlers set it only when they report a pending state.
            /// </summary>
            public int dwWaitHint;
        }
        #endregion Subclasses

        #region Variables
        /// <summary>
        /// Both settings objects are loaded by Initialize and may stay null if loading yields
        /// nothing, so each use in this class checks them, and their nested sections, for null
        /// first.
        /// </summary>
        protected K2SettingsAPI m_K2Settings;
        protected UPSettingsAPI m_UPSettings;

        /// <summary>
        /// Drives ServiceTimer_Tick. It is built in Initialize, started by StartTimers and stopped
        /// by StopTimers, and its OnTick flag is what StopTimers waits on before it returns.
        /// </summary>
        private K2ServiceAction m_ServiceAction;
        /// <summary>
        /// Watches this service and its paired notify service. It is started only when at least one
        /// company was loaded.
        /// </summary>
        private K2CheckServiceAction m_CheckServicesAction;

        /// <summary>
        /// Shared log object handed to every K2ServiceLog call. Initialize creates it, which is why
        /// each service callback calls Initialize before it logs anything.
        /// </summary>
        protected K2ServiceLog m_ServiceLog;

        /// <summary>
        /// Constructor arguments that stay fixed for the life of the object; Initialize reads them
        /// each time it builds the log, applies the culture or loads settings.
        /// </summary>
        protected readonly string m_LogSource;
        protected readonly string m_Culture;
        /// <summary>
        /// An empty or whitespace folder here or in m_UPOnLineFolder makes Initialize derive that
        /// settings path from the executable's folder instead.
        /// </summary>
        protected readonly string m_K2ServerFolder;
        protected readonly string m_UPOnLineFolder;
        protected readonly bool m_LogVerbose;
        /// <summary>
        /// Read only when a settings folder is given; it then chooses which of the two custom
        /// settings file names Initialize passes on.
        /// </summary>
        protected readonly bool m_M4GO;
        /// <summary>
        /// Designer container; InitializeComponent does not assign it, and Dispose releases it only
        /// when it is set.
        /// </summary>
        private System.ComponentModel.IContainer components;
        #endregion Variables

        #region Abstract functions
        /// <summary>
        /// Called as the last step of StopTimers, so it runs on every stop and every pause, after
        /// both timers are stopped and the company list is emptied.
        /// </summary>
        protected abstract void Stopping();
        /// <summary>
        /// Runs one request. Execute calls it only when the request has a job, the token refresh
        /// succeeded and the company allows the job's type.
        /// </summary>
        protected abstract void DoExecute(UPRequest Request, UPCompany Company);
        #endregion Abstract functions

        #region Platform API functions
        // This is the Win32 API SetServiceStatus that the .NET Framework does not expose.
        [DllImport("advapi32.dll", SetLastError = true)]
        protected static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
        // This is the Win32 API QueryServiceStatus that the .NET Framework does not expose.
        [DllImport("advapi32.dll", SetLastError = true)]
        protected static extern bool QueryServiceStatus(IntPtr handle, out ServiceStatus serviceStatus);
        #endregion Platform API functions

        #region Constructor and Destructor
        /// <summary>
        /// InitializeComponent runs first because it assigns a default ServiceName; setting
        /// ServiceName from Name afterwards is what lets the argument win. The event source steps
        /// that follow run every time the service object is built.
        /// </summary>
        public UPRequestHandler(string Name, string LogSource, bool LogVerbose, string Culture, string K2ServerFolder, string UPOnLineFolder, bool M4GO)
        {
            InitializeComponent();

            ServiceName = Name;

            m_LogSource = LogSource;
            m_LogVerbose = LogVerbose;
            m_Culture = Culture;
            m_K2ServerFolder = K2ServerFolder;
            m_UPOnLineFolder = UPOnLineFolder;
            m_M4GO = M4GO;

            // Accepting pause and continue lets the Service Control Manager route OnPause and
            // OnContinue here, which ServiceTimer_Tick relies on when it pauses its own service.
            this.CanPauseAndContinue = true;
            this.CanStop = true;

            // Creating and deleting event sources works on the machine's event log registration
            // and needs administrative rights. Two fixed source names are removed whenever they
            // are registered.
            if (EventLog.SourceExists("UPRequestHandler_interop"))
            {
                EventLog.DeleteEventSource("UPRequestHandler_interop");
            }

            if (EventLog.SourceExists("SpeedUP request service"))
            {
                EventLog.DeleteEventSource("SpeedUP request service");
            }

            // The source named after the service is removed only when it belongs to the same log
            // name Initialize passes to K2ServiceLog; a source of that name in another log is
            // kept.
            if (EventLog.SourceExists(ServiceName) && (EventLog.LogNameFromSourceName(ServiceName, ".") == "SpeedUP On-Line services"))
            {
                EventLog.DeleteEventSource(ServiceName);
            }

            // OnCustomCommand writes under ServiceName plus "_interop" in this log, so the source
            // is created here when it is absent.
            if (!EventLog.SourceExists(ServiceName + "_interop"))
            {
                EventLog.CreateEventSource(ServiceName + "_interop", "Resource Kit services");
            }
        }
        #endregion Constructor and Destructor

        #region Control variables
        /// <summary>
        /// A new GUID per object, so it changes each time the service object is created; nothing in
        /// this class stores it.
        /// </summary>
        protected readonly Guid m_ServiceGUID = Guid.NewGuid();

        /// <summary>
        /// Filled by K2Token.Refresh before each use and passed to the decrypt and encrypt calls;
        /// it stays empty until the first refresh that succeeds.
        /// </summary>
        private string m_Token = string.Empty;

        /// <summary>
        /// The companies GetFirst polls. StartTimers fills it and StopTimers empties it, and an
        /// empty list makes the next tick pause the service.
        /// </summary>
        private IEnumerable<UPCompany> m_Companies = Enumerable.Empty<UPCompany>();
        /// <summary>
        /// Company of the last request or task the tick picked; GetFirst starts polling after it,
        /// so the companies take turns.
        /// </summary>
        private string m_LastCompany = string.Empty;
        #endregion  Control variables

        #region Start/Stop service timers
        /// <summary>
        /// Loads and decrypts the company list, then starts the timer actions that Initialize
        /// built; OnStart and OnContinue call it after Initialize, so the actions exist when
        /// settings were readable.
        /// </summary>
        private void StartTimers()
        {
            // The && chain stops early, so K2Token.Refresh runs only when the server section
            // exists, and the list is loaded only when the refresh returns true and the on-line
            // section exists. Any missing piece or failed refresh empties the list instead.
            if ((m_UPSettings != null) && (m_UPSettings.K2_Server != null) && K2Token.Refresh(m_UPSettings.K2_Server, out m_Token, m_ServiceLog, null) && (m_UPSettings.UP_OnLine != null))
            {
                m_Companies = UPCompany.Load(m_UPSettings.UP_OnLine, true, false, m_ServiceLog, null);
                if (m_Companies.Any())
                {
                    foreach (UPCompany Company in m_Companies)
                    {
                        // Decrypt returns nothing, so it works on each company object itself,
                        // using the token just refreshed.
                        UPCompany.Decrypt(Company, m_Token, m_ServiceLog, null);
                    }
                }
            }
            else
            {
                m_Companies = Enumerable.Empty<UPCompany>();
            }

            if (m_ServiceAction != null)
            {
                // The service timer starts even with an empty list; its first tick then finds no
                // companies and pauses the service.
                m_ServiceAction.Start(true);
            }

            // The check timer starts only when at least one company was loaded.
            if (m_Companies.Any() && (m_CheckServicesAction != null))
            {
                m_CheckServicesAction.Start(true);
            }
        }

        /// <summary>
        /// Stops both timers and, when bWaitNotWorking is true, blocks until neither is inside a
        /// tick, polling OnTick once a second. OnStop passes true, so a tick in progress ends
        /// before the stop completes; OnPause passes false and returns at once.
        /// </summary>
        private void StopTimers(bool bWaitNotWorking)
        {
            if (m_ServiceAction != null)
            {
                m_ServiceAction.Stop(false);
            }

            if (m_CheckServicesAction != null)
            {
                m_CheckServicesAction.Stop(false);
            }

            // The loop has no limit of its own; OnStop's 300000 ms wait hint is the time the
            // Service Control Manager is asked to allow for it.
            while (bWaitNotWorking && ((m_ServiceAction != null && m_ServiceAction.OnTick) || (m_CheckServicesAction !=null && m_CheckServicesAction.OnTick)))
            {
                Thread.Sleep(1000);
            }

            // Emptying the list means a tick that still runs sees no companies; only StartTimers
            // fills it again.
            m_Companies = Enumerable.Empty<UPCompany>();

            // Subclass cleanup runs last, after both timers are stopped and the list is cleared.
            this.Stopping();
        }
        #endregion Start/Stop service timers

        #region Service events
        protected override void OnStart(string[] args)
        {
            // Initialize(true) rebuilds the log, settings and both timer actions before any status
            // is reported; OnStart is the only caller that forces this.
            this.Initialize(true);

            // Update the service state to Start Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // 120000 ms asks the Service Control Manager to allow two minutes for the start, which
            // includes the token refresh and company load in StartTimers.
            serviceStatus.dwWaitHint = 120000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            base.OnStart(args);

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnStart", K2Translate.svcStarting(this.ServiceName, this.CanShutdown, this.CanHandlePowerEvent, this.CanHandleSessionChangeEvent));
            }

            // Timers start before the state becomes Running, so the first tick is already
            // scheduled when the service reports that it is up.
            this.StartTimers();

            // Update the service state to Running.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnStop()
        {
            // Initialize(false) builds only what is missing, so the timers stopped below are the
            // ones already in use.
            this.Initialize(false);

            // Update the service state to Stop Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            // Longer than the other pending states because StopTimers(true) may wait for a tick in
            // progress to end.
            serviceStatus.dwWaitHint = 300000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnStop", K2Translate.svcStopping(this.ServiceName));
            }

            this.StopTimers(true);

            base.OnStop();

            // Update the service state to Stopped.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            // Stopped is reported only after StopTimers has returned and Stopping has run.
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnPause()
        {
            // Pausing stops the timers without waiting for a tick in progress and empties the
            // company list; OnContinue later reloads it through StartTimers.
            this.Initialize(false);

            // Update the service state to Pause Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_PAUSE_PENDING;
            serviceStatus.dwWaitHint = 120000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnPause", K2Translate.svcPausing(this.ServiceName));
            }

            // With false the pause returns while a tick may still be running; that tick then finds
            // the service not Running and leaves its timer stopped.
            this.StopTimers(false);

            base.OnPause();

            // Update the service state to Paused.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_PAUSED;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnContinue()
        {
            // Initialize(false) keeps the settings already loaded, so a continue refreshes the
            // token and company list through StartTimers but does not reread settings files.
            this.Initialize(false);

            // Update the service state to Continue Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_CONTINUE_PENDING;
            serviceStatus.dwWaitHint = 120000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            base.OnContinue();

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnContinue", K2Translate.svcResuming(this.ServiceName));
            }

            // StartTimers refreshes the token and loads the companies again, so company changes
            // made while paused are picked up here.
            this.StartTimers();

            // Update the service state to Running.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnCustomCommand(int command)
        {
            // Only code 128 is handled: it writes one line per timer to the event log under the
            // "_interop" source, not through m_ServiceLog. Any other code is only logged, and only
            // when verbose logging is on.
            this.Initialize(false);

            if (command == (int)K2ServiceCustomCommands.CheckWorking)
            {
                StringBuilder Messages = new StringBuilder(200);

                if (m_ServiceAction != null)
                {
                    // A timer inside a tick reports that; an idle timer reports its next run only
                    // when NextRun is now or later, so a timer whose NextRun has passed adds no
                    // line.
                    if (m_ServiceAction.OnTick)
                    {
                        Messages.AppendLine(K2Translate.onServiceTick());
                    }
                    else if (m_ServiceAction.NextRun >= DateTime.Now)
                    {
                        Messages.AppendLine(K2Translate.nextServiceTick(m_ServiceAction.NextRun));
                    }
                }

                if (m_CheckServicesAction != null)
                {
                    if (m_CheckServicesAction.OnTick)
                    {
                        Messages.AppendLine(UPTranslate.onCheckServicesTick());
                    }
                    else if (m_CheckServicesAction.NextRun >= DateTime.Now)
                    {
                        Messages.AppendLine(UPTranslate.nextCheckServicesTick(m_CheckServicesAction.NextRun));
                    }
                }

                // The entry goes to the log and source the constructor registered, with type
                // SuccessAudit and event ID 8; when neither timer added a line its text is empty.
                EventLog oEventLog = new EventLog();

                oEventLog.Source = ServiceName + "_interop";
                oEventLog.Log = "Resource Kit services";

                if (oEventLog != null)
                {
                    oEventLog.WriteEntry(Messages.ToString(), EventLogEntryType.SuccessAudit, 8);
                }

                oEventLog.Dispose();
            }
            else if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnCustomCommand", "Custom command: " + command.ToString());
            }

            // The base handler runs for every code, after the handling above.
            base.OnCustomCommand(command);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Only logs when verbose and returns the base result, so power changes leave the
            // timers as they are.
            this.Initialize(false);

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnPowerEvent", "Power event: " + powerStatus.ToString());
            }

            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnShutdown()
        {
            // Shutdown only logs and calls the base handler; StopTimers does not run on this path,
            // so Stopping is not called here.
            this.Initialize(false);

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnShutdown", "Shutdown");
            }

            base.OnShutdown();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Session changes are only logged, with the session ID and reason, when verbose
            // logging is on.
            this.Initialize(false);

            if (m_LogVerbose)
            {
                K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "OnSessionChange", "Session " + changeDescription.SessionId.ToString() + " change: " + changeDescription.Reason.ToString());
            }

            base.OnSessionChange(changeDescription);
        }
        #endregion Service events

        #region Initialization
        /// <summary>
        /// With bForce false each part is built only when still null, so repeated calls from the
        /// callbacks keep the objects in use; with bForce true, passed only by OnStart, the log,
        /// both settings objects and both timer actions are replaced. The culture is reapplied on
        /// every call, whatever bForce is, to the calling thread and to the defaults for new
        /// threads.
        /// </summary>
        private void Initialize(bool bForce)
        {
            if (bForce || (m_ServiceLog == null))
            {
                m_ServiceLog = new K2ServiceLog("SpeedUP On-Line services", this.m_LogSource);
            }

            // An empty or whitespace culture name leaves the current culture unchanged. A name the
            // runtime does not know makes the CultureInfo constructor throw, and that exception
            // reaches the calling service callback.
            if (!string.IsNullOrWhiteSpace(m_Culture))
            {
                // The culture object is built only when the current culture or UI culture differs
                // from m_Culture, and each is replaced only when it differs. Example: m_Culture
                // "it-IT" with current "en-US" and UI "it-IT" replaces only CurrentCulture.
                if ((m_Culture != System.Globalization.CultureInfo.CurrentCulture.Name) || (m_Culture != System.Globalization.CultureInfo.CurrentUICulture.Name))
                {
                    System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo(m_Culture, false);

                    if (m_Culture != System.Globalization.CultureInfo.CurrentCulture.Name)
                    {
                        System.Globalization.CultureInfo.CurrentCulture = Culture;
                    }

                    if (m_Culture != System.Globalization.CultureInfo.CurrentUICulture.Name)
                    {
                        System.Globalization.CultureInfo.CurrentUICulture = Culture;
                    }
                }
            }

            // Setting the default thread cultures makes threads that have not set their own
            // culture, including thread-pool threads, use the same culture as this one.
            if (System.Globalization.CultureInfo.DefaultThreadCurrentCulture != System.Globalization.CultureInfo.CurrentCulture)
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
            }

            if (System.Globalization.CultureInfo.DefaultThreadCurrentUICulture != System.Globalization.CultureInfo.CurrentUICulture)
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.CurrentUICulture;
            }

            if (System.Threading.Thread.CurrentThread.CurrentCulture != System.Globalization.CultureInfo.CurrentCulture)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
            }

            if (System.Threading.Thread.CurrentThread.CurrentUICulture != System.Globalization.CultureInfo.CurrentUICulture)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentUICulture;
            }

            // K2SettingsAPI.Load gets two paths: the base appsettings.json and a custom settings
            // file, with bCustom choosing the custom file name. A configured folder supplies both
            // directly, and m_M4GO then takes the place of the Installation.ver test.
            if (bForce || (m_K2Settings == null))
            {
                string appsettingsPath, otherPath;
                bool bCustom;

                if (!string.IsNullOrWhiteSpace(m_K2ServerFolder))
                {
                    appsettingsPath = Path.Combine(m_K2ServerFolder, "appsettings.json");

                    bCustom = m_M4GO;

                    otherPath = appsettingsPath;
                }
                else
                {
                    // Without a folder the paths come from text replacement on the executable's
                    // folder. Example: base directory
                    // C:\Root\Standard\Applications\UPie\UP_OnLine\Files\Others\ gives
                    // C:\Root\Standard\Applications\ResKit2C\K2_Server\K2_ServerAPI\appsettings.json.
                    // A base directory without that tail is left unchanged, so the service's own
                    // appsettings.json is read.
                    string mypath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

                    appsettingsPath = mypath.Replace("\\UPie\\UP_OnLine\\Files\\Others\\appsettings.json", "\\ResKit2C\\K2_Server\\K2_ServerAPI\\appsettings.json");

                    // bCustom is true when Installation.ver exists in what is left after cutting
                    // \Applications\UPie\UP_OnLine\Files\Others from the base directory; in the
                    // example above that file is C:\Root\Standard\Installation.ver.
                    bCustom = System.IO.File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("\\Applications\\UPie\\UP_OnLine\\Files\\Others", ""), "Installation.ver"));

                    if (bCustom)
                    {
                        otherPath = mypath.Replace("\\Standard\\", "\\Custom\\Companies\\AllCompanies\\").Replace("\\UPie\\UP_OnLine\\Files\\Others\\appsettings.json", "\\ResKit2C\\K2_Server\\Files\\Others\\AllUsers\\appsettings.json");
                    }
                    else
                    {
                        otherPath = mypath.Replace("\\UPie\\UP_OnLine\\", "\\ResKit2C\\K2_Server\\");
                    }
                }

                // Only the file name changes, so with a configured folder the custom file sits
                // beside appsettings.json in that folder; customsettings.json is used when bCustom
                // is true, the second name otherwise.
                if (bCustom)
                {
                    otherPath = otherPath.Replace("\\appsettings.json", "\\customsettings.json");
                }
                else
                {
                    otherPath = otherPath.Replace("\\appsettings.json", "\\customsettings_MagoWebCustom.json");
                }

                m_K2Settings = K2SettingsAPI.Load(appsettingsPath, otherPath, bCustom, m_ServiceLog, null);
            }

            // Same scheme as the K2 settings, but the base file comes from UP_OnLineAPI beside the
            // service's folder, and in the standard layout the custom file sits in the service's
            // own folder.
            if (bForce || (m_UPSettings == null))
            {
                string appsettingsPath, otherPath;
                bool bCustom;

                if (!string.IsNullOrWhiteSpace(m_UPOnLineFolder))
                {
                    appsettingsPath = Path.Combine(m_UPOnLineFolder, "appsettings.json");

                    bCustom = m_M4GO;

                    otherPath = appsettingsPath;
                }
                else
                {
                    string mypath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

                    appsettingsPath = mypath.Replace("\\UPie\\UP_OnLine\\Files\\Others\\appsettings.json", "\\UPie\\UP_OnLine\\UP_OnLineAPI\\appsettings.json");

                    bCustom = System.IO.File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("\\Applications\\UPie\\UP_OnLine\\Files\\Others", ""), "Installation.ver"));

                    if (bCustom)
                    {
                        // The example becomes
                        // C:\Root\Custom\Companies\AllCompanies\Applications\UPie\UP_OnLine\Files\Others\AllUsers\appsettings.json,
                        // renamed to the custom file below.
                        otherPath = mypath.Replace("\\Standard\\", "\\Custom\\Companies\\AllCompanies\\").Replace("\\Files\\Others\\appsettings.json", "\\Files\\Others\\AllUsers\\appsettings.json");
                    }
                    else
                    {
                        // In the standard layout the custom file is looked for in the service's
                        // own folder under the name chosen below.
                        otherPath = mypath;
                    }
                }

                if (bCustom)
                {
                    otherPath = otherPath.Replace("\\appsettings.json", "\\customsettings.json");
                }
                else
                {
                    otherPath = otherPath.Replace("\\appsettings.json", "\\customsettings_MagoWebCustom.json");
                }

                m_UPSettings = UPSettingsAPI.Load(appsettingsPath, otherPath, bCustom, m_ServiceLog, null);
            }

            // Tick intervals come in seconds, defaulting to 10 between ticks and 60 before the
            // first; a missing section or any value under 1 falls back to those defaults. Example:
            // serviceseconds 0 and firstserviceseconds 30 give 10000 and 30000 ms.
            if (bForce || (m_ServiceAction == null))
            {
                double interval = 0;
                double firstInterval = 0;

                if ((m_UPSettings != null) && (m_UPSettings.RequestHandler != null))
                {
                    interval = (m_UPSettings.RequestHandler.serviceseconds.HasValue ? m_UPSettings.RequestHandler.serviceseconds.Value : 10);
                    firstInterval = (m_UPSettings.RequestHandler.firstserviceseconds.HasValue ? m_UPSettings.RequestHandler.firstserviceseconds.Value : 60);
                }

                if (interval < 1)
                {
                    interval = 10;
                }
                interval = interval * 1000;

                if (firstInterval < 1)
                {
                    firstInterval = 60;
                }
                firstInterval = firstInterval * 1000;

                // ServiceTimer_Tick is the callback; a new action replaces any earlier one only
                // when this block runs.
                m_ServiceAction = new K2ServiceAction(this.ServiceTimer_Tick, interval, firstInterval);

                // The casts back to whole seconds drop any fraction before the values are logged.
                K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "Initialize", K2Translate.timerSeconds((int)(interval / 1000), (int)(firstInterval / 1000)));
            }

            if (bForce || (m_CheckServicesAction == null))
            {
                // The check interval is in minutes, defaulting to 5, and any value under 1 also
                // gives 5. Example: checkminutes 3 becomes 180000 ms.
                double interval = 0;

                if ((m_UPSettings != null) && (m_UPSettings.RequestHandler != null))
                {
                    interval = (m_UPSettings.RequestHandler.checkminutes.HasValue ? m_UPSettings.RequestHandler.checkminutes.Value : 5);
                }

                if (interval < 1)
                {
                    interval = 5;
                }
                interval = interval * 60000;

                // UPRequestHandler4 checks UPNotifyHandler4, and any other service name checks
                // UPNotifyHandlerWeb. Settings that are missing, or lack a section, pass null: one
                // check and no e-mail.
                m_CheckServicesAction = new K2CheckServiceAction(m_K2Settings?.K2_Server, this.ServiceName, ((this.ServiceName == "UPRequestHandler4") ? "UPNotifyHandler4" : "UPNotifyHandlerWeb"), m_UPSettings?.NotifyHandler?.checks, m_K2Settings?.email, interval, m_ServiceLog, null, this.m_LogVerbose);

                // The logged value is the interval turned back into whole minutes.
                K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "Initialize", UPTranslate.checkTimerMinutes((int)(interval / 60000)));
            }
        }
        #endregion Initialization

        #region Execution methods
        /// <summary>
        /// Finds the next work, taking companies in turn: a first pass polls only the companies
        /// after PreviousCompany, and if it finds nothing a second pass with PreviousCompany
        /// cleared polls all of them from the start. The first company returning a request or task
        /// ends the search. Example: companies A, B, C with PreviousCompany B poll C, then A, B and
        /// C. Returns true only when a request or task and its company are set.
        /// </summary>
        private bool GetFirst(string PreviousCompany, out UPCompany Company, bool bRequest, out UPRequest Request, bool bTask, out UPTask Task)
        {
            Request = null;
            Task = null;
            Company = null;

            UPCompany RequestComp = null;
            UPCompany TaskComp = null;

            do
            {
                // next turns true at PreviousCompany and stays true, so every later company is
                // polled; a company with a blank name never counts as the previous one. A
                // PreviousCompany not in the list makes the first pass poll nothing.
                bool next = false;
                foreach (UPCompany comp in this.m_Companies)
                {
                    if (!string.IsNullOrWhiteSpace(comp.company) && (comp.company == PreviousCompany))
                    {
                        next = true;
                    }
                    else if (string.IsNullOrWhiteSpace(PreviousCompany) || next)
                    {
                        // NewSQLConnection may return null, in which case the company is skipped
                        // without a log entry from this method.
                        SqlConnection oSQLConnection = comp.NewSQLConnection(m_ServiceLog, null);
                        if (oSQLConnection != null)
                        {
                            // A database that can't be opened is logged and skipped, so the
                            // other companies are still polled.
                            try
                            {
                                oSQLConnection.Open();
                            }
                            catch (Exception e)
                            {
                                K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "GetFirst", e);
                                continue;
                            }

                            if (bRequest)
                            {
                                // A request is due when it is not done, its RunAtDate is not
                                // '17991231', and either that time has passed or it is flagged
                                // RunOnIdleTime and falls before tomorrow's midnight, so idle-time
                                // requests later today are taken early. Earliest RunAtDate wins.
                                // GetSqlFields must end with the source aliased R and a space,
                                // since WHERE follows directly.
                                string strSQL = "SELECT TOP 1 " + UPRequest.GetSqlFields() +
                                    "WHERE R.[ResponseDone]='0' " +
                                    "AND R.[RunAtDate]<>'17991231' " +
                                    "AND (R.[RunAtDate]<GETDATE() OR (R.[RunAtDate]<DATEADD(dd,1,CONVERT(DATE,GETDATE())) AND R.[RunOnIdleTime]='1')) " +
                                    "ORDER BY R.[RunAtDate]";

                                SqlDataReader oReader = null;

                                try
                                {
                                    // A failed query is logged and leaves Request null, so the
                                    // task query still runs on this company.
                                    oReader = new SqlCommand(strSQL, oSQLConnection).ExecuteReader();
                                    if (oReader.Read())
                                    {
                                        Request = new UPRequest(oReader, comp, null);
                                        RequestComp = comp;
                                    }
                                }
                                catch (Exception e)
                                {
                                    K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "GetFirst", e);
                                    Request = null;
                                }

                                if ((oReader != null) && !oReader.IsClosed)
                                {
                                    oReader.Close();
                                }
                            }

                            if (bTask)
                            {
                                // A task is due when NextRun has passed, is not '17991231' and the
                                // task is not disabled; the earliest NextRun wins.
                                string strSQL = "SELECT TOP 1 " + UPTask.GetSqlFields() +
                                    "WHERE T.[NextRun]<>'17991231' " +
                                    "AND T.[NextRun]<GETDATE() " +
                                    "AND T.[IsDisabled]<>'1'" +
                                    "ORDER BY T.[NextRun]";

                                SqlDataReader oReader = null;

                                try
                                {
                                    oReader = new SqlCommand(strSQL, oSQLConnection).ExecuteReader();
                                    if (oReader.Read())
                                    {
                                        Task = new UPTask(oReader);
                                        // UPTask is built from the reader alone, so its company is
                                        // copied from the polled company; ServiceTimer_Tick later
                                        // stores it in m_LastCompany.
                                        Task.company = comp.company;
                                        TaskComp = comp;
                                    }
                                }
                                catch (Exception e)
                                {
                                    K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "GetFirst", e);
                                    Task = null;
                                }

                                if ((oReader != null) && !oReader.IsClosed)
                                {
                                    oReader.Close();
                                }
                            }

                            // With both found in one company only the earlier survives; the task
                            // wins only when both dates exist and its NextRun is strictly earlier,
                            // so ties or a missing date keep the request. Example: request at
                            // 09:00 and task at 08:30 keeps the task.
                            if ((Request != null) && (Task != null))
                            {
                                if (Request.runat.HasValue && Task.nextrun.HasValue && (Task.nextrun.Value < Request.runat.Value))
                                {
                                    RequestComp = null;
                                    Request = null;
                                }
                                else
                                {
                                    TaskComp = null;
                                    Task = null;
                                }
                            }

                            oSQLConnection.Close();

                            // The first company yielding anything ends the foreach, so the
                            // remaining companies wait for a later tick.
                            if (Request != null)
                            {
                                break;
                            }

                            if (Task != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // Nothing found after PreviousCompany starts a second pass over all companies;
                // when PreviousCompany was already empty, or work was found, the loop ends, so it
                // runs at most twice.
                if ((Request == null) && (Task == null) && !string.IsNullOrWhiteSpace(PreviousCompany))
                {
                    PreviousCompany = string.Empty;
                }
                else
                {
                    break;
                }
            }
            while (true);

            if (Request != null)
            {
                Company = RequestComp;
            }
            else if (Task != null)
            {
                Company = TaskComp;
            }

            return ((Request != null) || (Task != null)) && (Company != null);
        }

        /// <summary>
        /// Posts a task run to the on-line API and returns true only when the call succeeds and the
        /// body parses as the boolean true. Missing settings, a failed refresh, a non-success
        /// status or an unparsable body give false, and exceptions are logged. Task is encrypted
        /// with the refreshed token for sending and, on the normal path, decrypted again afterwards
        /// for the caller.
        /// </summary>
        private bool Start(UPRunTask Task)
        {
            bool success = false;

            if ((m_UPSettings != null) && (m_UPSettings.K2_Server != null) && K2Token.Refresh(m_UPSettings.K2_Server, out m_Token, m_ServiceLog, null) && (m_UPSettings.UP_OnLine != null))
            {
                if (m_LogVerbose)
                {
                    K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "Start", Task.GetLogDescription());
                }

                // A new client per call, with base address and timeout from the UP_OnLine
                // settings, disposed at the end of the method.
                HttpClient httpClient = new HttpClient();
                httpClient.BaseAddress = m_UPSettings.UP_OnLine.Url();
                httpClient.Timeout = m_UPSettings.UP_OnLine.Timeout(5);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                try
                {
                    UPRunTask.Encrypt(Task, m_Token, m_ServiceLog, null);
                    // Null members are left out of the JSON, so members left unset are not sent.
                    string data = JsonConvert.SerializeObject(Task, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    var content = new ByteArrayContent(Encoding.UTF8.GetBytes(data));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    // The async calls are waited on, so the calling thread blocks until the
                    // response arrives or the client timeout ends the wait.
                    var postTask = httpClient.PostAsync("api/Tasks/post", content);
                    postTask.ConfigureAwait(false);
                    postTask.Wait();
                    if (postTask.Result.IsSuccessStatusCode)
                    {
                        var readTask = postTask.Result.Content.ReadAsStringAsync();
                        readTask.ConfigureAwait(false);
                        readTask.Wait();

                        if (!string.IsNullOrWhiteSpace(readTask.Result))
                        {
                            // TryParse accepts "true" or "false" in any letter case with
                            // surrounding whitespace; anything else leaves success false.
                            bool.TryParse(readTask.Result, out success);
                        }
                    }
                    else
                    {
                        K2ServiceLog.LogAPINotCompleted(m_ServiceLog, null, this.GetType().Name, "Start", postTask.Result, httpClient.BaseAddress.ToString() + "api/Tasks/post");
                    }

                    // The response is disposed whether or not the status was a success.
                    postTask.Result.Dispose();

                    UPRunTask.Decrypt(Task, m_Token, m_ServiceLog, null);
                }
                catch (Exception e)
                {
                    K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "Start", e);
                }

                httpClient.Dispose();
            }

            return success;
        }


        /// <summary>
        /// Writes a finished request's response to UP_OnLine_Requests, asks the database whether it
        /// counts as failed, inserts a notification row when the company asks for one, and runs the
        /// job's follow-up for that outcome. It needs Response, a non-blank guid and a date;
        /// without any of them it does nothing. All statements share one connection opened here and
        /// closed at the end.
        /// </summary>
        protected void UpdateRequest(UPCompany Comp, UPRequest Request)
        {
            if (Request.Response != null)
            {
                if (!string.IsNullOrWhiteSpace(Request.guid))
                {
                    if(Request.date.HasValue)
                    {
                        if (!Request.Response.date.HasValue)
                        {
                            Request.Response.date = DateTime.Now;
                            if (Request.Response.date.HasValue)
                            {
                                // Response times are cut to whole seconds by subtracting the ticks
                                // modulo TicksPerSecond. Example: 14:03:27.845 becomes 14:03:27.
                                Request.Response.date = Request.Response.date.Value.AddTicks(-(Request.Response.date.Value.Ticks % TimeSpan.TicksPerSecond));
                            }
                        }

                        if (!Request.Response.enddate.HasValue)
                        {
                            // With no end date the response is stored with equal start and end
                            // times.
                            Request.Response.enddate = Request.Response.date;
                        }
                        SqlConnection oSQLConnection = Comp.NewSQLConnection(m_ServiceLog, null);
                        if (oSQLConnection != null)
                        {
                            // A database that can't be opened is logged and the request stays
                            // pending.
                            try
                            {
                                oSQLConnection.Open();
                            }
                            catch (Exception e)
                            {
                                K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", e);
                                return;
                            }

                            bool NeedNotify = false;

                            // The row is matched on both RequestGUID and RequestDate. Dates use
                            // the invariant sortable "s" form yyyy-MM-ddTHH:mm:ss, numbers use
                            // invariant digits, missing counts are written as 0, and quotes in
                            // text are doubled.
                            string strSQL = "UPDATE [UP_OnLine_Requests] " +
                                "SET [ResponseDone]='1'" +
                                ",[ResponseDate]='" + Request.Response.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'" +
                                ",[ResponseEndDate]='" + Request.Response.enddate.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'" +
                                ",[ResponseRecordCount]=" + (Request.Response.records.HasValue ? Request.Response.records.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                ",[ResponseDoneRecord]=" + (Request.Response.recordsOK.HasValue ? Request.Response.recordsOK.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                ",[ResponseBadRecord]=" + (Request.Response.recordsKO.HasValue ? Request.Response.recordsKO.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                ",[ResponseMessage]='" + (!string.IsNullOrWhiteSpace(Request.Response.message) ? Request.Response.message.Replace("'", "''") : "") + "'" +
                                ",[ResponseLogFile]='" + (!string.IsNullOrWhiteSpace(Request.Response.log) ? Request.Response.log.Replace("'", "''") : "") + "'" +
                                ",[ResponseLogErrors]=" + (Request.Response.logerrors.HasValue ? Request.Response.logerrors.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                ",[ResponseLogWarnings]=" + (Request.Response.logwarnings.HasValue ? Request.Response.logwarnings.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                ",[ResponseLogMessages]=" + (Request.Response.logmessages.HasValue ? Request.Response.logmessages.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                " WHERE [RequestGUID]='" + Request.guid.Replace("'", "''") + "' AND [RequestDate]='" + Request.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'";

                            try
                            {
                                // Anything other than exactly one changed row is logged as an
                                // error and sets NeedNotify; the request description is appended
                                // only when verbose logging is off, matching Execute, which logs
                                // it itself in verbose mode.
                                if (new SqlCommand(strSQL, oSQLConnection).ExecuteNonQuery() != 1)
                                {
                                    NeedNotify = true;

                                    StringBuilder Messages = new StringBuilder(200);

                                    Messages.AppendLine(UPTranslate.updateResponseFailed());
                                    if (!m_LogVerbose)
                                    {
                                        Messages.Append(Request.GetLogDescription());
                                    }

                                    K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                }
                                else if (m_LogVerbose)
                                {
                                    K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", UPTranslate.responseUpdated());
                                }
                            }
                            catch (Exception e)
                            {
                                NeedNotify = true;

                                K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", e);
                            }

                            // dbo.UP_RequestFailed decides the outcome, and only the text "1"
                            // marks failure. If the query throws, the error is logged and failed
                            // keeps its earlier value; a null failed is handled as success below.
                            strSQL = "SELECT dbo.UP_RequestFailed('" + Request.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) +
                                "', '" + Request.guid.Replace("'", "''") + "')";

                            try
                            {
                                string result = new SqlCommand(strSQL, oSQLConnection).ExecuteScalar().ToString();

                                Request.Response.failed = (!string.IsNullOrWhiteSpace(result) && (result == "1"));
                            }
                            catch (Exception e)
                            {
                                K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", e);
                            }

                            string mytask = string.Empty;
                            string followtask = string.Empty;
                            int mystep = 0;
                            int followstep = 0;
                            // A GUID of the form §task§step names the task step that produced this
                            // request. Example: §ABC§3 gives LastIndexOf 4, mystep 3 and mytask
                            // ABC. Any other GUID leaves mytask empty and mystep 0; the > 1 test
                            // rejects §§3, whose task name would be empty.
                            if ((Request.guid[0] == '§') && (Request.guid.LastIndexOf('§') > 1) && int.TryParse(Request.guid.Substring(Request.guid.LastIndexOf('§') + 1), out mystep))
                            {
                                mytask = Request.guid.Substring(1, Request.guid.LastIndexOf('§') - 1);
                            }

                            // notfType stays -1, which skips the notification insert, unless the
                            // company's flag for the outcome is true; failure then uses 4 and
                            // success 3.
                            int notfType = -1;
                            string notfTo = string.Empty;
                            string notfCC = string.Empty;
                            string notfBCC = string.Empty;

                            // The job's OnFail or OnSuccess block supplies the follow-up task,
                            // step and e-mail addresses; these are read even when the company flag
                            // is off, so a follow-up can run without any notification row.
                            if (Request.Response.failed.HasValue && Request.Response.failed.Value)
                            {
                                if (Comp.NotifyFailure.HasValue)
                                {
                                    if (Comp.NotifyFailure.Value)
                                    {
                                        notfType = 4;
                                    }
                                }
                                if ((Request.Job != null) && (Request.Job.OnFail != null))
                                {
                                    if (Request.Job.OnFail.task != null)
                                    {
                                        followtask = Request.Job.OnFail.task;
                                    }
                                    if (Request.Job.OnFail.step.HasValue)
                                    {
                                        followstep = Request.Job.OnFail.step.Value;
                                    }

                                    if (!string.IsNullOrWhiteSpace(Request.Job.OnFail.to))
                                    {
                                        notfTo = Request.Job.OnFail.to;
                                    }
                                    if (!string.IsNullOrWhiteSpace(Request.Job.OnFail.cc))
                                    {
                                        notfCC = Request.Job.OnFail.cc;
                                    }
                                    if (!string.IsNullOrWhiteSpace(Request.Job.OnFail.bcc))
                                    {
                                        notfBCC = Request.Job.OnFail.bcc;
                                    }
                                }
                            }
                            else
                            {
                                if (Comp.NotifySuccess.HasValue)
                                {
                                    if (Comp.NotifySuccess.Value)
                                    {
                                        notfType = 3;
                                    }
                                }

                                if ((Request.Job != null) && (Request.Job.OnSuccess != null))
                                {
                                    if (Request.Job.OnSuccess.task != null)
                                    {
                                        followtask = Request.Job.OnSuccess.task;
                                    }
                                    if (Request.Job.OnSuccess.step.HasValue)
                                    {
                                        followstep = Request.Job.OnSuccess.step.Value;
                                    }

                                    if (!string.IsNullOrWhiteSpace(Request.Job.OnSuccess.to))
                                    {
                                        notfTo = Request.Job.OnSuccess.to;
                                    }
                                    if (!string.IsNullOrWhiteSpace(Request.Job.OnSuccess.cc))
                                    {
                                        notfCC = Request.Job.OnSuccess.cc;
                                    }
                                    if (!string.IsNullOrWhiteSpace(Request.Job.OnSuccess.bcc))
                                    {
                                        notfBCC = Request.Job.OnSuccess.bcc;
                                    }
                                }
                            }

                            // The notification row copies the request and response values, stamps
                            // NotifyDate with the server time less its milliseconds, and takes a
                            // NEWID() GUID. Its description is the request description, a colon,
                            // then the job's description, or the request's own when there is no
                            // job; an unset runat is stored as '17991231'.
                            if (notfType >= 0)
                            {
                                strSQL = "INSERT INTO [UP_OnLine_Notify] "
                                    + "([NotifyUser],[NotifyDate],[NotifyGUID],[NotifyType],"
                                    + "[RequestUser],[RequestDate],[RequestGUID],[RequestRunAtDate],[RequestDescription],"
                                    + "[Task],[TaskStep],[EMailTo],[EMailCC],[EMailBCC],"
                                    + "[ResponseDate],[ResponseEndDate],[ResponseMessage],[ResponseRecordCount],[ResponseDoneRecord],[ResponseBadRecord],"
                                    + "[ResponseLogFile],[ResponseLogErrors],[ResponseLogWarnings],[ResponseLogMessages], "
                                    + "[TBCreated],[TBModified],[TBCreatedID],[TBModifiedID]) "
                                    + "VALUES('" + (!string.IsNullOrWhiteSpace(Request.user) ? Request.user.Replace("'", "''") : "") + "',DATEADD(ms,-DATEPART(ms,GETDATE()),GETDATE()),NEWID()," + notfType.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ","
                                    + "'" + (!string.IsNullOrWhiteSpace(Request.user) ? Request.user.Replace("'", "''") : "") + "','" + Request.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "','" + Request.guid.Replace("'", "''") + "'," + (!Request.runat.HasValue ? "'17991231'" : "'" + Request.runat.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'") + ",'" + Request.GetDescription().Replace("'", "''") + ": "
                                    + (Request.Job != null ? (!string.IsNullOrWhiteSpace(Request.Job.description) ? Request.Job.description.Replace("'", "''") : "") : (!string.IsNullOrWhiteSpace(Request.description) ? Request.description.Replace("'", "''") : "")) + "','" + mytask.Replace("'", "''") + "'," + mystep.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ",'"
                                    + notfTo.Replace("'", "''") + "','" + notfCC.Replace("'", "''") + "','" + notfBCC.Replace("'", "''") + "','"
                                    + Request.Response.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "','" + Request.Response.enddate.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "','" + (!string.IsNullOrWhiteSpace(Request.Response.message) ? Request.Response.message.Replace("'", "''") : "") + "'," + (Request.Response.records.HasValue ? Request.Response.records.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") + "," + (Request.Response.recordsOK.HasValue ? Request.Response.recordsOK.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") + "," + (Request.Response.recordsKO.HasValue ? Request.Response.recordsKO.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") + ",'"
                                    + (!string.IsNullOrWhiteSpace(Request.Response.log) ? Request.Response.log.Replace("'", "''") : "") + "'," + (Request.Response.logerrors.HasValue ? Request.Response.logerrors.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") + "," + (Request.Response.logwarnings.HasValue ? Request.Response.logwarnings.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") + "," + (Request.Response.logmessages.HasValue ? Request.Response.logmessages.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0")
                                    + ",GETDATE(),GETDATE(),-1,-1)";

                                try
                                {
                                    // Neither outcome of this insert sets NeedNotify; a changed
                                    // row count other than one is logged as an error, and a
                                    // success is logged as a warning saying which outcome was
                                    // notified.
                                    if (new SqlCommand(strSQL, oSQLConnection).ExecuteNonQuery() != 1)
                                    {
                                        StringBuilder Messages = new StringBuilder(200);

                                        if (Request.Response.failed.HasValue)
                                        {
                                            if (Request.Response.failed.Value)
                                            {
                                                Messages.AppendLine(UPTranslate.notifyFailureFailed());
                                            }
                                            else
                                            {
                                                Messages.AppendLine(UPTranslate.notifySuccessFailed());
                                            }
                                        }
                                        else
                                        {
                                            Messages.AppendLine(UPTranslate.notifySuccessFailed());
                                        }
                                        if (!m_LogVerbose)
                                        {
                                            Messages.Append(Request.GetLogDescription());
                                        }

                                        K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                    }
                                    else
                                    {
                                        StringBuilder Messages = new StringBuilder(200);

                                        if (Request.Response.failed.HasValue)
                                        {
                                            if (Request.Response.failed.Value)
                                            {
                                                Messages.AppendLine(UPTranslate.failureNotified());
                                            }
                                            else
                                            {
                                                Messages.AppendLine(UPTranslate.successNotified());
                                            }
                                        }
                                        else
                                        {
                                            Messages.AppendLine(UPTranslate.successNotified());
                                        }
                                        if (!m_LogVerbose)
                                        {
                                            Messages.Append(Request.GetLogDescription());
                                        }

                                        K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", e);
                                }
                            }

                            // Follow-up handling and the second response update both sit inside
                            // this test, so with no follow-up task named, a NeedNotify set by the
                            // first update has no further effect.
                            if (!string.IsNullOrWhiteSpace(followtask))
                            {
                                StringBuilder Messages = new StringBuilder(50);
                                DateTime now = DateTime.Now;
                                // now is cut to whole seconds like the response dates and becomes
                                // the run time of any task started below.
                                now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));

                                UPRunTask task = null;

                                // followstep decides what follows the request. -2 disables the task
                                // parsed from the GUID, and -1 only logs that it ended. 0 asks for
                                // the step after mystep when the follow-up is the same task;
                                // otherwise it starts the other task with no step. Any other value
                                // starts followtask at that step.
                                switch (followstep)
                                {
                                    case -2:
                                        // Disables the task parsed from the GUID, not followtask,
                                        // and moves its NextRun to the value GetFirst's task query
                                        // excludes. With no task in the GUID the WHERE looks for
                                        // an empty code. Exactly one changed row is logged as a
                                        // warning; any other count is an error and sets
                                        // NeedNotify.
                                        strSQL = "UPDATE [UP_Tasks] SET [IsDisabled]='1',[NextRun]=CONVERT(DATETIME,'1799-12-31 00:00:00',102) WHERE [Code]='" + mytask.Replace("'", "''") + "'";
                                        try
                                        {
                                            if (new SqlCommand(strSQL, oSQLConnection).ExecuteNonQuery() == 1)
                                            {
                                                Messages.Append(UPTranslate.taskDisabled(followtask, mytask, mystep));
                                                K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                            }
                                            else
                                            {
                                                Messages.AppendLine(UPTranslate.taskDisabledFailed());
                                                if (!m_LogVerbose)
                                                {
                                                    Messages.Append(Request.GetLogDescription());
                                                }

                                                K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                                NeedNotify = true;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", e);
                                            NeedNotify = true;
                                        }
                                        break;
                                    // Starts nothing and changes no row; only a warning is logged.
                                    case -1:
                                        Messages.Append(UPTranslate.taskEnded(followtask, mytask, mystep));
                                        K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                        break;
                                    case 0:
                                        task = new UPRunTask();
                                        task.company = Request.company;
                                        task.user = Request.user;
                                        task.runat = now;
                                        // For the same task this asks for the step after mystep.
                                        // For a different task it starts followtask with no step
                                        // set.
                                        if (mytask == followtask)
                                        {
                                            task.task = mytask;
                                            task.prevstep = mystep;
                                            // For the same task, a failed start is logged as the
                                            // task ending, as a warning, and does not set
                                            // NeedNotify.
                                            if (!this.Start(task))
                                            {
                                                Messages.Append(UPTranslate.taskEnded(followtask, mytask, mystep));
                                            }
                                            else
                                            {
                                                Messages.Append(UPTranslate.taskNextStepStarted(mytask, mystep));
                                            }
                                            K2ServiceLog.LogWarning(this.m_ServiceLog, null, GetType().Name, "UpdateRequest", Messages.ToString());
                                        }
                                        else
                                        {
                                            task.task = followtask;
                                            // A different task that fails to start is an error and
                                            // sets NeedNotify, with the request description added
                                            // on a new line when verbose logging is off.
                                            if (!this.Start(task))
                                            {
                                                Messages.Append(UPTranslate.startTaskFailed(followtask));
                                                if (!m_LogVerbose)
                                                {
                                                    Messages.AppendLine();
                                                    Messages.Append(Request.GetLogDescription());
                                                }

                                                K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                                NeedNotify = true;
                                            }
                                        }
                                        break;
                                    // Any other step value, numbers below -2 included, starts
                                    // followtask at that step through nextstep.
                                    default:
                                        task = new UPRunTask();
                                        task.company = Request.company;
                                        task.user = Request.user;
                                        task.runat = now;
                                        task.task = followtask;
                                        task.nextstep = followstep;
                                        if (this.Start(task))
                                        {
                                            Messages.Append(UPTranslate.taskStepStarted(followtask, followstep));
                                            K2ServiceLog.LogWarning(this.m_ServiceLog, null, GetType().Name, "UpdateRequest", Messages.ToString());
                                        }
                                        else
                                        {
                                            Messages.Append(UPTranslate.startTaskStepFailed(followtask, followstep));
                                            if (!m_LogVerbose)
                                            {
                                                Messages.AppendLine();
                                                Messages.Append(Request.GetLogDescription());
                                            }

                                            K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", Messages.ToString());
                                            NeedNotify = true;
                                        }
                                        break;
                                }

                                // On a follow-up failure the logged text is added to the response
                                // message on a new line, and the request row is written again with
                                // the same values so the stored message carries it.
                                if (NeedNotify)
                                {
                                    if (!string.IsNullOrWhiteSpace(Request.Response.message))
                                    {
                                        Request.Response.message += "\r\n";
                                    }
                                    Request.Response.message += Messages.ToString();

                                    strSQL = "UPDATE [UP_OnLine_Requests] " +
                                        "SET [ResponseDone]='1'" +
                                        ",[ResponseDate]='" + Request.Response.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'" +
                                        ",[ResponseEndDate]='" + Request.Response.enddate.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'" +
                                        ",[ResponseRecordCount]=" + (Request.Response.records.HasValue ? Request.Response.records.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                        ",[ResponseDoneRecord]=" + (Request.Response.recordsOK.HasValue ? Request.Response.recordsOK.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                        ",[ResponseBadRecord]=" + (Request.Response.recordsKO.HasValue ? Request.Response.recordsKO.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                        ",[ResponseMessage]='" + (!string.IsNullOrWhiteSpace(Request.Response.message) ? Request.Response.message.Replace("'", "''") : "") + "'" +
                                        ",[ResponseLogFile]='" + (!string.IsNullOrWhiteSpace(Request.Response.log) ? Request.Response.log.Replace("'", "''") : "") + "'" +
                                        ",[ResponseLogErrors]=" + (Request.Response.logerrors.HasValue ? Request.Response.logerrors.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                        ",[ResponseLogWarnings]=" + (Request.Response.logwarnings.HasValue ? Request.Response.logwarnings.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                        ",[ResponseLogMessages]=" + (Request.Response.logmessages.HasValue ? Request.Response.logmessages.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : "0") +
                                        " WHERE [RequestGUID]='" + Request.guid.Replace("'", "''") + "' AND [RequestDate]='" + Request.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "'";

                                    try
                                    {
                                        if (new SqlCommand(strSQL, oSQLConnection).ExecuteNonQuery() != 1)
                                        {
                                            StringBuilder FailedMessages = new StringBuilder(200);

                                            FailedMessages.AppendLine(UPTranslate.updateResponseFailed());
                                            if (!m_LogVerbose)
                                            {
                                                FailedMessages.Append(Request.GetLogDescription());
                                            }

                                            K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", FailedMessages.ToString());
                                        }
                                        else if (m_LogVerbose)
                                        {
                                            K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", UPTranslate.responseUpdated());
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "UpdateRequest", e);
                                    }
                                }
                            }

                            // Closed here on the normal path; the early return after a failed open
                            // leaves this method before the close.
                            oSQLConnection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one request picked by GetFirst: after refreshing the token it checks the company
        /// allows the job's type, then calls DoExecute. A job type outside the switch leaves
        /// Capable null and counts as not allowed, like a null or false flag; that is a warning and
        /// the row is left not done, so GetFirst can return it on a later tick.
        /// </summary>
        private void Execute(UPRequest Request, UPCompany Company)
        {
            // When the request or company is null, settings are missing or the refresh fails,
            // nothing runs and nothing is logged.
            if ((Request != null) && (Company != null) && (m_UPSettings != null) && (m_UPSettings.K2_Server != null) && K2Token.Refresh(m_UPSettings.K2_Server, out m_Token, m_ServiceLog, null) && (m_UPSettings.UP_OnLine != null))
            {
                if (m_LogVerbose)
                {
                    K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "Execute", Request.GetLogDescription());
                }

                if (Request.Job != null)
                {
                    bool? Capable = null;

                    switch (Request.Job.type)
                    {
                        case (int)UPResponse.K2ResponseTypes.k2rtObjects:
                            Capable = Company.ObjectRequest;
                            break;
                        case (int)UPResponse.K2ResponseTypes.k2rtImport:
                            Capable = Company.ImportRequest;
                            break;
                        case (int)UPResponse.K2ResponseTypes.k2rtExport:
                            Capable = Company.ExportRequest;
                            break;
                        case (int)UPResponse.K2ResponseTypes.k2rtShell:
                            Capable = Company.ShellRequest;
                            break;
                        case (int)UPResponse.K2ResponseTypes.k2rtSQL:
                            Capable = Company.SQLRequest;
                            break;
                    }

                    if (!Capable.HasValue || !Capable.Value)
                    {
                        StringBuilder Messages = new StringBuilder(200);

                        Messages.AppendLine(UPTranslate.notHandledRequest());
                        if (!m_LogVerbose)
                        {
                            Messages.Append(Request.GetLogDescription());
                        }

                        K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "Execute", Messages.ToString());

                        return;
                    }

                    this.DoExecute(Request, Company);
                }
                else
                {
                    StringBuilder Messages = new StringBuilder(200);

                    Messages.AppendLine(UPTranslate.missJob());
                    if (!m_LogVerbose)
                    {
                        Messages.Append(Request.GetLogDescription());
                    }

                    K2ServiceLog.LogError(m_ServiceLog, null, this.GetType().Name, "Execute", Messages.ToString());
                }
            }
        }

        /// <summary>
        /// Stops its own timer at the start and restarts it only at the end, so one piece of work
        /// is done per tick. With no companies it pauses the service; otherwise it runs one request
        /// or task. OnTick is cleared at the end on both paths, which lets StopTimers(true) return.
        /// </summary>
        private void ServiceTimer_Tick(Object sender, EventArgs e)
        {
            if (m_ServiceAction != null)
            {
                this.m_ServiceAction.Stop(true);

                if (m_LogVerbose)
                {
                    K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "ServiceTimer_Tick", K2Translate.serviceTick());
                }

                if (!m_Companies.Any())
                {
                    // The pause goes through the Service Control Manager, which calls OnPause to
                    // empty the list and call Stopping. This path does not restart the timer, so
                    // ticks resume only after a continue.
                    using (System.ServiceProcess.ServiceController selfServiceController = new System.ServiceProcess.ServiceController(this.ServiceName))
                    {
                        if ((selfServiceController != null) && (selfServiceController.Status == ServiceControllerStatus.Running))
                        {
                            selfServiceController.Pause();
                        }
                    }

                    K2ServiceLog.LogWarning(m_ServiceLog, null, this.GetType().Name, "ServiceTimer_Tick", UPTranslate.noCompany());
                }
                else
                {
                    UPCompany Company;
                    UPRequest Request;
                    UPTask Task;

                    // A request runs on this thread through Execute, while a task is only posted
                    // to the API through Start, whose result is not checked here.
                    if (GetFirst(m_LastCompany, out Company, true, out Request, true, out Task))
                    {
                        if (Request != null)
                        {
                            // Request.company is stored, and GetFirst compares it with
                            // UPCompany.company, so both must hold the same text for the next tick
                            // to move on to a later company.
                            m_LastCompany = Request.company;

                            this.Execute(Request, Company);
                        }
                        else if (Task != null)
                        {
                            m_LastCompany = Task.company;

                            UPRunTask crtask = new UPRunTask();
                            crtask.company = Task.company;
                            crtask.user = Task.user;
                            crtask.task = Task.task;
                            crtask.description = Task.description;
                            // A NextRun before the year 1900 is replaced by the current time, and
                            // either is cut to whole seconds. Example: NextRun 08:30:12.400 gives
                            // runat 08:30:12.
                            crtask.runat = ((Task.nextrun.HasValue && (Task.nextrun.Value.Year >= 1900)) ? Task.nextrun.Value : DateTime.Now);
                            crtask.runat = crtask.runat.AddTicks(-(crtask.runat.Ticks % TimeSpan.TicksPerSecond));
                            // updaterun is set on this run request, unlike the ones UpdateRequest
                            // sends.
                            crtask.updaterun = true;

                            this.Start(crtask);
                        }
                    }

                    // A pause or stop asked for while the work ran leaves the status other than
                    // Running, so the timer stays stopped.
                    using (System.ServiceProcess.ServiceController selfServiceController = new System.ServiceProcess.ServiceController(this.ServiceName))
                    {
                        if ((selfServiceController != null) && (selfServiceController.Status == ServiceControllerStatus.Running))
                        {
                            m_ServiceAction.Start(false);
                        }
                    }
                }

                // Cleared after the restart decision so StopTimers, polling once a second, sees
                // the tick end.
                m_ServiceAction.OnTick = false;
            }
        }
        #endregion Execution methods

        #region Dispose
        /// <summary>
        /// The container is released only when disposing is true and it is set; the base class then
        /// releases the service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion Dispose

        #region Component Designer generated code
        /// <summary>
        /// Assigns a default ServiceName that the constructor replaces right afterwards with its
        /// Name argument.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "UPRequestHandler";
        }
        #endregion
    }
    #endregion UPRequestHandler
}

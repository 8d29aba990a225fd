/*
 * Watches another Windows service on a one-shot timer. Each tick reads the service's status
 * through ServiceController and counts the checks in a row that find it not running. On the check
 * that reaches the threshold, it logs an error and, when an SMTP host is set, mails the alert. The
 * tick stops its K2ServiceAction first, which marks OnTick, and re-arms it for the regular
 * interval when it ends, so one check finishes before the next is scheduled. OnTick and NextRun
 * pass through to that action.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Mail;
using System.ServiceProcess;

namespace K2Data
{
    #region K2CheckServiceAction
    /// <summary>
    /// Checks on a timer that another service is running. After the given number of checks in a
    /// row that find it not running, it logs an error and sends one e-mail.
    /// </summary>
    public class K2CheckServiceAction
    {
        #region Variables
        private readonly K2ServiceAction m_Action;
        private readonly K2ServerSettings m_Server;
        private readonly string m_ServiceName;
        private readonly string m_CheckServiceName;
        private readonly int m_Checks;
        private readonly K2EmailSettings m_Email;
        private readonly K2ServiceLog m_ServiceLog;
        private readonly ILogger m_Logger;
        private readonly bool m_LogVerbose;

        /// <summary>
        /// Consecutive not-running checks; any check that finds the service running resets it to 0.
        /// </summary>
        private int m_NotRunning = 0;

        public bool OnTick
        {
            get { return m_Action.OnTick; }
            set { m_Action.OnTick = value; }
        }

        public DateTime NextRun
        {
            get { return m_Action.NextRun; }
        }
        #endregion Variables

        #region Constructor
        public K2CheckServiceAction(K2ServerSettings Server, string ServiceName, string CheckServiceName, int? Checks, K2EmailSettings Email, double Interval, K2ServiceLog ServiceLog, ILogger Logger, bool LogVerbose)
        {
            m_Server = Server;
            m_ServiceName = ServiceName;
            m_CheckServiceName = CheckServiceName;
            // A missing threshold, or one below 1, becomes 1, so the first failed check already
            // alerts.
            m_Checks = ((Checks.HasValue && (Checks.Value >= 1)) ? Checks.Value : 1);
            m_Email = Email;
            m_ServiceLog = ServiceLog;
            m_Logger = Logger;
            m_LogVerbose = LogVerbose;

            // The same interval, in milliseconds, serves as both the first and the regular delay.
            m_Action = new K2ServiceAction(this.CheckTimer_Tick, Interval, Interval);
        }
        #endregion Constructor

        #region Start/Stop
        public void Start(bool bFirst)
        {
            m_Action.Start(bFirst);
        }

        public void Stop(bool bOnTick)
        {
            m_Action.Stop(bOnTick);
        }
        #endregion Start/Stop

        #region Tick
        private void CheckTimer_Tick(Object sender, EventArgs e)
        {
            // Passing true marks OnTick so a waiting stop can see that a check is in progress.
            m_Action.Stop(true);

            try
            {
                using (ServiceController Controller = new ServiceController(m_CheckServiceName))
                {
                    if (Controller.Status == ServiceControllerStatus.Running)
                    {
                        m_NotRunning = 0;
                    }
                    else if (++m_NotRunning == m_Checks)
                    {
                        string Message = K2Translate.serviceNotRunning(m_CheckServiceName, m_Checks);

                        K2ServiceLog.LogError(m_ServiceLog, m_Logger, this.GetType().Name, "CheckTimer_Tick", Message);

                        if ((m_Email != null) && !string.IsNullOrWhiteSpace(m_Email.host))
                        {
                            // The port defaults to 25 when none is set.
                            SmtpClient Client = new SmtpClient(m_Email.host, m_Email.port ?? 25);
                            Client.Send(new MailMessage(m_Email.from, m_Email.to, m_ServiceName + ": " + m_CheckServiceName, Message));
                        }
                    }
                    else if (m_LogVerbose)
                    {
                        K2ServiceLog.LogWarning(m_ServiceLog, m_Logger, this.GetType().Name, "CheckTimer_Tick", K2Translate.serviceNotRunning(m_CheckServiceName, m_NotRunning));
                    }
                }
            }
            catch (Exception ex)
            {
                // A status read that throws, such as for an unknown service name, is logged and
                // leaves the count unchanged.
                K2ServiceLog.LogException(m_ServiceLog, m_Logger, this.GetType().Name, "CheckTimer_Tick", ex);
            }

            // Re-arming sits after the try block, so the timer keeps running even when a check
            // throws; OnTick is cleared only after the next run is scheduled.
            m_Action.Start(false);
            m_Action.OnTick = false;
        }
        #endregion Tick
    }
    #endregion K2CheckServiceAction
}

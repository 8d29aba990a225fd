/*
 * Builds the English texts that the service logs, with one static method per message that fills
 * the caller's values into a string.Format pattern.
 */
using System;

namespace K2Data
{
    #region K2Translate
    /// <summary>
    /// The service messages of the K2 classes.
    /// </summary>
    public static class K2Translate
    {
        #region Service events
        public static string svcStarting(string Name, bool CanShutdown, bool CanHandlePowerEvent, bool CanHandleSessionChangeEvent)
        {
            // The three flags print as True or False.
            return string.Format("Service {0} is starting (shutdown: {1}, power events: {2}, session changes: {3}).", Name, CanShutdown, CanHandlePowerEvent, CanHandleSessionChangeEvent);
        }

        public static string svcStopping(string Name)
        {
            return string.Format("Service {0} is stopping.", Name);
        }

        public static string svcPausing(string Name)
        {
            return string.Format("Service {0} is pausing.", Name);
        }

        public static string svcResuming(string Name)
        {
            return string.Format("Service {0} is resuming.", Name);
        }
        #endregion Service events

        #region Timers
        /// <summary>
        /// The texts for the timer tick and for a tick already at work are fixed and take no
        /// arguments.
        /// </summary>
        public static string serviceTick()
        {
            return "Service timer tick.";
        }

        public static string onServiceTick()
        {
            return "The service timer is working.";
        }

        public static string nextServiceTick(DateTime NextRun)
        {
            // With no format provider, the time prints in the current culture's default date and
            // time format.
            return string.Format("The service timer runs next at {0}.", NextRun);
        }

        public static string timerSeconds(int Seconds, int FirstSeconds)
        {
            // Both values are seconds, the regular interval first and the first delay second.
            return string.Format("The service timer runs every {0} seconds, the first time after {1} seconds.", Seconds, FirstSeconds);
        }

        public static string serviceNotRunning(string Name, int Checks)
        {
            // Checks is whichever count the caller passes: the threshold when an alert fires, or
            // the current run of failed checks in a verbose warning.
            return string.Format("Service {0} has not been running for {1} checks.", Name, Checks);
        }
        #endregion Timers

        #region Server calls
        public static string apiNotCompleted(string Url, int StatusCode, string Reason)
        {
            // A null reason prints as nothing, leaving text such as "503 ." at the end.
            return string.Format("The call to {0} was not completed: {1} {2}.", Url, StatusCode, Reason);
        }

        public static string noToken()
        {
            return "The token server gave no token.";
        }
        #endregion Server calls
    }
    #endregion K2Translate
}

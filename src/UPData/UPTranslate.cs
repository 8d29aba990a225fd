/*
 * Builds the fixed English texts that the request handler logs about its service-check timer,
 * about requests and their notifications, and about starting, ending or disabling task steps. No
 * method keeps state. Methods that take arguments fill them in with string.Format and pass no
 * culture, so dates and numbers follow the current culture.
 */
using System;

namespace UPData
{
    #region UPTranslate
    /// <summary>
    /// The service messages of the request handler.
    /// </summary>
    public static class UPTranslate
    {
        #region Timers
        public static string onCheckServicesTick()
        {
            return "The notification-service check is working.";
        }

        public static string nextCheckServicesTick(DateTime NextRun)
        {
            // With no format provider, NextRun appears in the current culture's short-date and
            // long-time pattern.
            return string.Format("The notification-service check runs next at {0}.", NextRun);
        }

        public static string checkTimerMinutes(int Minutes)
        {
            return string.Format("The notification service is checked every {0} minutes.", Minutes);
        }

        public static string noCompany()
        {
            return "No company handles requests: the service pauses.";
        }

        public static string noConnection(string Company)
        {
            return string.Format("Company {0} has no valid connection.", Company);
        }
        #endregion Timers

        #region Requests
        public static string notHandledRequest()
        {
            return "The company does not allow this kind of request.";
        }

        public static string missJob()
        {
            return "The request has no readable job.";
        }

        public static string updateResponseFailed()
        {
            return "The response could not be written on the request.";
        }

        public static string responseUpdated()
        {
            return "The response was written on the request.";
        }

        public static string notifySuccessFailed()
        {
            return "The success notification could not be queued.";
        }

        public static string notifyFailureFailed()
        {
            return "The failure notification could not be queued.";
        }

        public static string successNotified()
        {
            return "The success notification was queued.";
        }

        public static string failureNotified()
        {
            return "The failure notification was queued.";
        }
        #endregion Requests

        #region Tasks
        public static string taskDisabled(string Task, string RequestTask, int RequestStep)
        {
            // The placeholders run out of argument order: taskDisabled("7", "DAILY", 2) gives
            // "Task DAILY was disabled after step 2 (follow-up 7)."
            return string.Format("Task {1} was disabled after step {2} (follow-up {0}).", Task, RequestTask, RequestStep);
        }

        public static string taskDisabledFailed()
        {
            return "The task could not be disabled.";
        }

        public static string taskEnded(string Task, string RequestTask, int RequestStep)
        {
            // The order is the same as in taskDisabled, so Task, the first argument, is shown
            // last: taskEnded("7", "DAILY", 3) gives "Task DAILY ended after step 3 (follow-up
            // 7)."
            return string.Format("Task {1} ended after step {2} (follow-up {0}).", Task, RequestTask, RequestStep);
        }

        public static string taskNextStepStarted(string Task, int Step)
        {
            // taskNextStepStarted("DAILY", 2) gives "The step after step 2 of task DAILY was
            // started.", so Step is the step before the one started.
            return string.Format("The step after step {1} of task {0} was started.", Task, Step);
        }

        public static string startTaskFailed(string Task)
        {
            return string.Format("Task {0} could not be started.", Task);
        }

        public static string taskStepStarted(string Task, int Step)
        {
            // Here Step is the step that was started: taskStepStarted("DAILY", 3) gives "Step 3 of
            // task DAILY was started."
            return string.Format("Step {1} of task {0} was started.", Task, Step);
        }

        public static string startTaskStepFailed(string Task, int Step)
        {
            return string.Format("Step {1} of task {0} could not be started.", Task, Step);
        }
        #endregion Tasks
    }
    #endregion UPTranslate
}

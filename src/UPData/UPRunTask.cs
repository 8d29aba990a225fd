/*
 * Carries one request to run a task step: company, user, task, description, run time, previous and
 * next step, and an update flag. GetLogDescription renders these as five text lines for a log.
 * Encrypt and Decrypt both go through Crypt, which rewrites the four string fields in place with
 * K2Token and the given token. The other fields are never changed by either call.
 */
using K2Data;
using Microsoft.Extensions.Logging;
using System;
using System.Text;

namespace UPData
{
    #region UPRunTask
    /// <summary>
    /// A task run that the on-line service is asked to start; its strings travel encrypted with
    /// the token.
    /// </summary>
    public class UPRunTask
    {
        #region Variables
        public string company { get; set; }
        public string user { get; set; }
        public string task { get; set; }
        public string description { get; set; }
        public DateTime runat { get; set; }
        public int? nextstep { get; set; }
        public int? prevstep { get; set; }
        public bool? updaterun { get; set; }
        #endregion Variables

        #region Functions
        public string GetLogDescription()
        {
            StringBuilder Description = new StringBuilder(200);

            Description.AppendLine("Company: " + this.company);
            Description.AppendLine("User: " + this.user);
            Description.AppendLine("Task: " + this.task + " (" + this.description + ")");
            Description.AppendLine("Run at: " + this.runat);
            // A null step concatenates as empty text, so prevstep null and nextstep 3 gives
            // "Steps:  -> 3".
            Description.AppendLine("Steps: " + this.prevstep + " -> " + this.nextstep);

            return Description.ToString();
        }

        public static void Encrypt(UPRunTask Task, string Token, K2ServiceLog Log, ILogger Logger)
        {
            Crypt(Task, s => K2Token.Encrypt(s, Token), "Encrypt", Log, Logger);
        }

        public static void Decrypt(UPRunTask Task, string Token, K2ServiceLog Log, ILogger Logger)
        {
            Crypt(Task, s => K2Token.Decrypt(s, Token), "Decrypt", Log, Logger);
        }

        /// <summary>
        /// Applies Transform in place to company, user, task and description, in that order; runat,
        /// the steps and updaterun keep their values. Method names the calling operation in the log
        /// entry.
        /// </summary>
        private static void Crypt(UPRunTask Task, Func<string, string> Transform, string Method, K2ServiceLog Log, ILogger Logger)
        {
            try
            {
                Task.company = Transform(Task.company);
                Task.user = Transform(Task.user);
                Task.task = Transform(Task.task);
                Task.description = Transform(Task.description);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, and fields transformed before the
                // failing one keep their new value.
                K2ServiceLog.LogException(Log, Logger, "UPRunTask", Method, e);
            }
        }
        #endregion Functions
    }
    #endregion UPRunTask
}

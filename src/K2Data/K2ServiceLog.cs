/*
 * Routes service messages to two optional sinks: the Windows event log, under the source
 * registered by the constructor, and an ILogger. Every static Log method funnels into Write. Write
 * prefixes the text with Class.Method and maps the EventLogEntryType to the matching ILogger
 * level, so callers pass null for whichever sink they lack.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Net.Http;

namespace K2Data
{
    #region K2ServiceLog
    /// <summary>
    /// Writes the service's messages to its event log source and to an optional ILogger.
    /// </summary>
    public class K2ServiceLog
    {
        #region Variables
        private readonly string m_Source;
        #endregion Variables

        #region Constructor
        /// <summary>
        /// Registers source in the event log logName when it is missing.
        /// </summary>
        public K2ServiceLog(string LogName, string Source)
        {
            m_Source = Source;

            // Creating an event source needs administrative rights, so this constructor can throw
            // when the service runs without them.
            if (!EventLog.SourceExists(m_Source))
            {
                EventLog.CreateEventSource(m_Source, LogName);
            }
        }
        #endregion Constructor

        #region Log functions
        /// <summary>
        /// The log methods are static and take the instance as a possibly null argument, so code
        /// with no K2ServiceLog can still log to an ILogger.
        /// </summary>
        public static void LogInformation(K2ServiceLog Log, ILogger Logger, string ClassName, string Method, string Message)
        {
            Write(Log, Logger, ClassName, Method, Message, EventLogEntryType.Information);
        }

        public static void LogWarning(K2ServiceLog Log, ILogger Logger, string ClassName, string Method, string Message)
        {
            Write(Log, Logger, ClassName, Method, Message, EventLogEntryType.Warning);
        }

        public static void LogError(K2ServiceLog Log, ILogger Logger, string ClassName, string Method, string Message)
        {
            Write(Log, Logger, ClassName, Method, Message, EventLogEntryType.Error);
        }

        public static void LogException(K2ServiceLog Log, ILogger Logger, string ClassName, string Method, Exception e)
        {
            // Only the exception's type name and message are kept, for example
            // "HttpRequestException: ..."; the stack trace is not written.
            Write(Log, Logger, ClassName, Method, e.GetType().Name + ": " + e.Message, EventLogEntryType.Error);
        }

        /// <summary>
        /// A call to url that answered with a failure status.
        /// </summary>
        public static void LogAPINotCompleted(K2ServiceLog Log, ILogger Logger, string ClassName, string Method, HttpResponseMessage Response, string Url)
        {
            // The status code is written as a number with its reason, for example 503 Service
            // Unavailable.
            Write(Log, Logger, ClassName, Method, K2Translate.apiNotCompleted(Url, (int)Response.StatusCode, Response.ReasonPhrase), EventLogEntryType.Error);
        }

        private static void Write(K2ServiceLog Log, ILogger Logger, string ClassName, string Method, string Message, EventLogEntryType Type)
        {
            // For example: K2Token.Refresh: The token server gave no token.
            string Text = ClassName + "." + Method + ": " + Message;

            // The two sinks are independent; when both are null, nothing is written.
            if (Log != null)
            {
                EventLog.WriteEntry(Log.m_Source, Text, Type);
            }

            if (Logger != null)
            {
                switch (Type)
                {
                    case EventLogEntryType.Error:
                        Logger.LogError(Text);
                        break;
                    case EventLogEntryType.Warning:
                        Logger.LogWarning(Text);
                        break;
                    // Information and any other entry type, such as the audit types, go to
                    // LogInformation.
                    default:
                        Logger.LogInformation(Text);
                        break;
                }
            }
        }
        #endregion Log functions
    }
    #endregion K2ServiceLog
}

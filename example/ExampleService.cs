/*
 * Answers each request without doing any real work. DoExecute builds a fresh UPResponse stamped
 * with the current time, zero records and a message naming the request kind, the job description
 * and the company, then passes the request to UpdateRequest. Stopping only writes an information
 * entry to the service log.
 */
using K2Data;
using System;
using UPData;
using UPRequestHandlerAPI;

namespace Example
{
    #region ExampleService
    /// <summary>
    /// A request service that answers each request with what ran and when. Its settings are the
    /// appsettings.json beside the executable.
    /// </summary>
    public class ExampleService : UPRequestHandler
    {
        #region Constructor
        /// <summary>
        /// Both directory arguments are the executable's folder.
        /// </summary>
        public ExampleService() : base("UPRequestHandlerExample", "UPRequestHandlerExample", true, "en-US", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.BaseDirectory, false)
        {
        }
        #endregion Constructor

        #region Abstract functions
        protected override void DoExecute(UPRequest Request, UPCompany Company)
        {
            Request.Response = new UPResponse();
            Request.Response.date = DateTime.Now;
            Request.Response.records = 0;
            // The date uses the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss. A sample message is:
            // Import request "Nightly load" of company C1 ran at that stamp.
            Request.Response.message = Request.GetDescription() + " \"" + Request.Job.description + "\" of company " + Company.company + " ran at " + Request.Response.date.Value.ToString("s");

            this.UpdateRequest(Company, Request);
        }

        protected override void Stopping()
        {
            K2ServiceLog.LogInformation(m_ServiceLog, null, this.GetType().Name, "Stopping", "The example service has stopped its timers.");
        }
        #endregion Abstract functions
    }
    #endregion ExampleService
}

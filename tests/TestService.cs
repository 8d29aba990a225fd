/*
 * A concrete UPRequestHandler for the tests. Public wrappers raise the protected service events
 * directly. DoExecute records each request with its company, takes the response from the
 * replaceable Answer delegate and writes it back through UpdateRequest. Stopping counts its calls.
 */
using System;
using System.Collections.Generic;
using UPData;
using UPRequestHandlerAPI;

namespace UPRequestHandlerAPI.Tests
{
    #region TestService
    /// <summary>
    /// The caller's part of a request service: DoExecute records what it got, answers with the
    /// test's response and writes it with UpdateRequest.
    /// </summary>
    public class TestService : UPRequestHandler
    {
        #region Variables
        /// <summary>
        /// DoExecute adds to this under a lock, and the tests poll it while the service is running.
        /// </summary>
        public readonly List<Tuple<UPRequest, UPCompany>> Executed = new List<Tuple<UPRequest, UPCompany>>();
        /// <summary>
        /// Tests replace this before Start to choose the response; by default the message is
        /// "Done".
        /// </summary>
        public Func<UPRequest, UPResponse> Answer = Request => new UPResponse { message = "Done" };
        public int Stops = 0;
        #endregion Variables

        #region Constructor
        public TestService(string Name, string SettingsFolder) : base(Name, Name, true, "en-US", SettingsFolder, SettingsFolder, false)
        {
        }
        #endregion Constructor

        #region Service events
        public void Start()
        {
            // Starts the service with no start arguments.
            this.OnStart(null);
        }

        public void Pause()
        {
            this.OnPause();
        }

        public void Continue()
        {
            this.OnContinue();
        }

        public void Command(int Command)
        {
            this.OnCustomCommand(Command);
        }
        #endregion Service events

        #region Abstract functions
        protected override void DoExecute(UPRequest Request, UPCompany Company)
        {
            lock (this.Executed)
            {
                this.Executed.Add(Tuple.Create(Request, Company));
            }

            // Response is set before UpdateRequest, so the stored row carries the answer.
            Request.Response = this.Answer(Request);
            this.UpdateRequest(Company, Request);
        }

        protected override void Stopping()
        {
            // The start test expects exactly one call after a start, a check command and a pause.
            this.Stops++;
        }
        #endregion Abstract functions
    }
    #endregion TestService
}

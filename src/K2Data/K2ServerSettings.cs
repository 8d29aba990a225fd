using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;

namespace K2Data
{
    #region K2ServerSettings
    /// <summary>
    /// The address of a server the service calls, as the K2_Server and UP_OnLine settings
    /// sections give it.
    /// </summary>
    public class K2ServerSettings
    {
        #region Variables
        public string url { get; set; }
        /// <summary>
        /// Minutes.
        /// </summary>
        public int? timeout { get; set; }
        #endregion Variables

        #region Functions
        /// <summary>
        /// The base address always ends with '/', so relative API paths are appended to it.
        /// </summary>
        public Uri Url()
        {
            return new Uri(this.url.EndsWith("/") ? this.url : this.url + "/");
        }

        /// <summary>
        /// A missing timeout, or one below 1, takes defaultMinutes.
        /// </summary>
        public TimeSpan Timeout(int defaultMinutes)
        {
            return TimeSpan.FromMinutes((this.timeout.HasValue && (this.timeout.Value >= 1)) ? this.timeout.Value : defaultMinutes);
        }

        /// <summary>
        /// The body of GET {Url()}Api, or null when the server answers a failure status, which is
        /// logged as ClassName.Method. A failed call throws its own exception.
        /// </summary>
        public string Get(string Api, K2ServiceLog Log, ILogger Logger, string ClassName, string Method)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = this.Timeout(5);

                string Url = this.Url().ToString() + Api;
                HttpResponseMessage Response = httpClient.GetAsync(Url).GetAwaiter().GetResult();
                if (!Response.IsSuccessStatusCode)
                {
                    K2ServiceLog.LogAPINotCompleted(Log, Logger, ClassName, Method, Response, Url);
                    return null;
                }

                return Response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
        #endregion Functions
    }
    #endregion K2ServerSettings
}

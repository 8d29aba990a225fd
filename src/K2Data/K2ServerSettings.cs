using System;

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
        #endregion Functions
    }
    #endregion K2ServerSettings
}

namespace UPData
{
    #region UPJob
    /// <summary>
    /// The job of a request, stored as JSON in [RequestJob].
    /// </summary>
    public class UPJob
    {
        #region Variables
        /// <summary>
        /// A UPResponse.K2ResponseTypes value.
        /// </summary>
        public int type { get; set; }
        public string description { get; set; }
        public UPJobStep OnSuccess { get; set; }
        public UPJobStep OnFail { get; set; }
        #endregion Variables
    }
    #endregion UPJob
}

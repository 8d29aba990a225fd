namespace UPData
{
    #region UPRequestHandlerSettings
    /// <summary>
    /// The RequestHandler settings section: the service timer and the notification-service check.
    /// </summary>
    public class UPRequestHandlerSettings
    {
        #region Variables
        public int? serviceseconds { get; set; }
        public int? firstserviceseconds { get; set; }
        public int? checkminutes { get; set; }
        #endregion Variables
    }
    #endregion UPRequestHandlerSettings
}

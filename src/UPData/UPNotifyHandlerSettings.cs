namespace UPData
{
    #region UPNotifyHandlerSettings
    /// <summary>
    /// The NotifyHandler settings section: how many checks in a row must find the notification
    /// service stopped before it is reported.
    /// </summary>
    public class UPNotifyHandlerSettings
    {
        #region Variables
        public int? checks { get; set; }
        #endregion Variables
    }
    #endregion UPNotifyHandlerSettings
}

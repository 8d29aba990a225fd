namespace UPData
{
    #region UPJobStep
    /// <summary>
    /// What follows a request when it succeeds or fails: a task step and the notification's
    /// e-mail addresses.
    /// </summary>
    public class UPJobStep
    {
        #region Variables
        public string task { get; set; }
        public int? step { get; set; }
        public string to { get; set; }
        public string cc { get; set; }
        public string bcc { get; set; }
        #endregion Variables
    }
    #endregion UPJobStep
}

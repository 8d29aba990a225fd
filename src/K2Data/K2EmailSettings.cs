namespace K2Data
{
    #region K2EmailSettings
    /// <summary>
    /// The email settings section: the SMTP server and the addresses of alert mails.
    /// </summary>
    public class K2EmailSettings
    {
        #region Variables
        public string host { get; set; }
        public int? port { get; set; }
        public string from { get; set; }
        public string to { get; set; }
        #endregion Variables
    }
    #endregion K2EmailSettings
}

using K2Data;
using Microsoft.Extensions.Logging;

namespace UPData
{
    #region UPSettingsAPI
    /// <summary>
    /// The on-line service settings: K2_Server, UP_OnLine, RequestHandler and NotifyHandler.
    /// </summary>
    public class UPSettingsAPI
    {
        #region Variables
        public K2ServerSettings K2_Server { get; set; }
        public K2ServerSettings UP_OnLine { get; set; }
        public UPRequestHandlerSettings RequestHandler { get; set; }
        public UPNotifyHandlerSettings NotifyHandler { get; set; }
        #endregion Variables

        #region Load
        /// <summary>
        /// Reads appsettingsPath; when otherPath is another file that exists, its sections replace
        /// the same sections. Returns null when appsettings can't be read.
        /// </summary>
        public static UPSettingsAPI Load(string appsettingsPath, string otherPath, bool bCustom, K2ServiceLog Log, ILogger Logger)
        {
            return K2SettingsAPI.LoadJson<UPSettingsAPI>(appsettingsPath, otherPath, Log, Logger);
        }
        #endregion Load
    }
    #endregion UPSettingsAPI
}

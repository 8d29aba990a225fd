using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace K2Data
{
    #region K2SettingsAPI
    /// <summary>
    /// The token server settings: K2_Server and email.
    /// </summary>
    public class K2SettingsAPI
    {
        #region Variables
        public K2ServerSettings K2_Server { get; set; }
        public K2EmailSettings email { get; set; }
        #endregion Variables

        #region Load
        /// <summary>
        /// Reads appsettingsPath; when otherPath is another file that exists, its sections replace
        /// the same sections. Returns null when appsettings can't be read.
        /// </summary>
        public static K2SettingsAPI Load(string appsettingsPath, string otherPath, bool bCustom, K2ServiceLog Log, ILogger Logger)
        {
            return LoadJson<K2SettingsAPI>(appsettingsPath, otherPath, Log, Logger);
        }

        /// <summary>
        /// The merge of both settings files into T, or null (logged) on any failure.
        /// </summary>
        public static T LoadJson<T>(string appsettingsPath, string otherPath, K2ServiceLog Log, ILogger Logger) where T : class
        {
            try
            {
                JObject settings = JObject.Parse(File.ReadAllText(appsettingsPath));

                if (!string.IsNullOrWhiteSpace(otherPath) && (Path.GetFullPath(otherPath) != Path.GetFullPath(appsettingsPath)) && File.Exists(otherPath))
                {
                    foreach (JProperty section in JObject.Parse(File.ReadAllText(otherPath)).Properties())
                    {
                        settings[section.Name] = section.Value;
                    }
                }

                return settings.ToObject<T>();
            }
            catch (Exception e)
            {
                K2ServiceLog.LogException(Log, Logger, typeof(T).Name, "Load", e);
                return null;
            }
        }
        #endregion Load
    }
    #endregion K2SettingsAPI
}

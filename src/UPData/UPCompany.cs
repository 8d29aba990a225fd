using K2Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UPData
{
    #region UPCompany
    /// <summary>
    /// A company of the on-line service: its database and the requests and notifications it
    /// allows.
    /// </summary>
    public class UPCompany
    {
        #region Variables
        public string company { get; set; }
        /// <summary>
        /// The SQL Server connection string, encrypted with the token until Decrypt.
        /// </summary>
        public string connection { get; set; }
        public bool? ObjectRequest { get; set; }
        public bool? ImportRequest { get; set; }
        public bool? ExportRequest { get; set; }
        public bool? ShellRequest { get; set; }
        public bool? SQLRequest { get; set; }
        public bool? NotifySuccess { get; set; }
        public bool? NotifyFailure { get; set; }
        #endregion Variables

        #region Load
        /// <summary>
        /// The companies of api/Companies; with bRequests those that allow a request type, with
        /// bNotify those that notify success or failure. Empty, never null, on any failure.
        /// </summary>
        public static IEnumerable<UPCompany> Load(K2ServerSettings UPOnLine, bool bRequests, bool bNotify, K2ServiceLog Log, ILogger Logger)
        {
            try
            {
                string Body = UPOnLine.Get("api/Companies", Log, Logger, "UPCompany", "Load");
                if (Body == null)
                {
                    return Enumerable.Empty<UPCompany>();
                }

                IEnumerable<UPCompany> Companies = JsonConvert.DeserializeObject<List<UPCompany>>(Body) ?? new List<UPCompany>();

                if (bRequests)
                {
                    Companies = Companies.Where(c => (c.ObjectRequest ?? false) || (c.ImportRequest ?? false) || (c.ExportRequest ?? false) || (c.ShellRequest ?? false) || (c.SQLRequest ?? false));
                }

                if (bNotify)
                {
                    Companies = Companies.Where(c => (c.NotifySuccess ?? false) || (c.NotifyFailure ?? false));
                }

                return Companies.ToList();
            }
            catch (Exception e)
            {
                K2ServiceLog.LogException(Log, Logger, "UPCompany", "Load", e);
                return Enumerable.Empty<UPCompany>();
            }
        }

        /// <summary>
        /// Decrypts the connection in place.
        /// </summary>
        public static void Decrypt(UPCompany Company, string Token, K2ServiceLog Log, ILogger Logger)
        {
            try
            {
                Company.connection = K2Token.Decrypt(Company.connection, Token);
            }
            catch (Exception e)
            {
                K2ServiceLog.LogException(Log, Logger, "UPCompany", "Decrypt", e);
            }
        }
        #endregion Load

        #region Connection
        /// <summary>
        /// A new closed connection to the company database, or null when the connection string is
        /// blank or not valid.
        /// </summary>
        public SqlConnection NewSQLConnection(K2ServiceLog Log, ILogger Logger)
        {
            if (string.IsNullOrWhiteSpace(this.connection))
            {
                K2ServiceLog.LogError(Log, Logger, this.GetType().Name, "NewSQLConnection", UPTranslate.noConnection(this.company));
                return null;
            }

            try
            {
                return new SqlConnection(this.connection);
            }
            catch (Exception e)
            {
                K2ServiceLog.LogException(Log, Logger, this.GetType().Name, "NewSQLConnection", e);
                return null;
            }
        }
        #endregion Connection
    }
    #endregion UPCompany
}

/*
 * Maps one row of [UP_OnLine_Requests] onto an object. GetSqlFields supplies the column list and
 * the table that a caller's query reads, and the constructor reads the row by those column names
 * and parses RequestJob from JSON into a UPJob. GetDescription and GetLogDescription turn the
 * loaded values into text for messages and logs.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Text;

namespace UPData
{
    #region UPRequest
    /// <summary>
    /// A pending request of [UP_OnLine_Requests].
    /// </summary>
    public class UPRequest
    {
        #region Variables
        public string company { get; set; }
        public string guid { get; set; }
        public DateTime? date { get; set; }
        public string user { get; set; }
        public string description { get; set; }
        public DateTime? runat { get; set; }
        public UPJob Job { get; set; }
        /// <summary>
        /// Set by the concrete service before it calls UpdateRequest.
        /// </summary>
        public UPResponse Response { get; set; }
        #endregion Variables

        #region Constructor
        /// <summary>
        /// The reader must be positioned on a row that has every column GetSqlFields names.
        /// </summary>
        public UPRequest(SqlDataReader Reader, UPCompany Company, ILogger Logger)
        {
            this.company = Company.company;
            // Using as turns DBNull or an unexpected type into null instead of throwing.
            this.guid = Reader["RequestGUID"] as string;
            this.date = Reader["RequestDate"] as DateTime?;
            this.user = Reader["RequestUser"] as string;
            this.description = Reader["RequestDescription"] as string;
            this.runat = Reader["RunAtDate"] as DateTime?;

            try
            {
                // An empty or null RequestJob becomes an empty string before parsing.
                this.Job = JsonConvert.DeserializeObject<UPJob>(Reader["RequestJob"] as string ?? string.Empty);
            }
            catch (Exception e)
            {
                this.Job = null;
                // Parse errors go only to the ILogger, never to the event log; the request is
                // still built with a null Job.
                Logger?.LogError(e, this.GetType().Name + ".UPRequest: " + e.Message);
            }

            // This is reached both after a failed parse and when the JSON itself yields null.
            if (this.Job == null)
            {
                Logger?.LogError(this.GetType().Name + ".UPRequest: " + UPTranslate.missJob());
            }
        }
        #endregion Constructor

        #region Functions
        /// <summary>
        /// The selected columns and the table, with a trailing space for the caller's WHERE.
        /// </summary>
        public static string GetSqlFields()
        {
            // The text starts at the column list, so the caller must put SELECT in front; columns
            // use the alias R.
            return "R.[RequestGUID],R.[RequestDate],R.[RequestUser],R.[RequestDescription],R.[RunAtDate],R.[RequestJob] FROM [UP_OnLine_Requests] R ";
        }

        /// <summary>
        /// The request's kind, from its job type.
        /// </summary>
        public string GetDescription()
        {
            // A missing job maps to 0, which matches no K2ResponseTypes member and falls to the
            // default case.
            switch ((this.Job != null) ? this.Job.type : 0)
            {
                case (int)UPResponse.K2ResponseTypes.k2rtObjects:
                    return "Objects request";
                case (int)UPResponse.K2ResponseTypes.k2rtImport:
                    return "Import request";
                case (int)UPResponse.K2ResponseTypes.k2rtExport:
                    return "Export request";
                case (int)UPResponse.K2ResponseTypes.k2rtShell:
                    return "Shell request";
                case (int)UPResponse.K2ResponseTypes.k2rtSQL:
                    return "SQL request";
                default:
                    return "Request";
            }
        }

        /// <summary>
        /// Builds six labelled lines, each ending in Environment.NewLine. Null values print as
        /// empty text, and dates use the current culture's format.
        /// </summary>
        public string GetLogDescription()
        {
            StringBuilder Description = new StringBuilder(200);

            Description.AppendLine("Company: " + this.company);
            Description.AppendLine("User: " + this.user);
            Description.AppendLine("Request: " + this.guid);
            Description.AppendLine("Date: " + this.date);
            Description.AppendLine("Run at: " + this.runat);
            Description.AppendLine("Description: " + this.description);

            return Description.ToString();
        }
        #endregion Functions
    }
    #endregion UPRequest
}

using Microsoft.Data.SqlClient;
using System;

namespace UPData
{
    #region UPTask
    /// <summary>
    /// A due task of [UP_Tasks].
    /// </summary>
    public class UPTask
    {
        #region Variables
        public string company { get; set; }
        public string task { get; set; }
        public string description { get; set; }
        public string user { get; set; }
        public DateTime? nextrun { get; set; }
        #endregion Variables

        #region Constructor
        public UPTask(SqlDataReader Reader)
        {
            this.task = Reader["Code"] as string;
            this.description = Reader["Description"] as string;
            this.user = Reader["User"] as string;
            this.nextrun = Reader["NextRun"] as DateTime?;
        }
        #endregion Constructor

        #region Functions
        /// <summary>
        /// The selected columns and the table, with a trailing space for the caller's WHERE.
        /// </summary>
        public static string GetSqlFields()
        {
            return "T.[Code],T.[Description],T.[User],T.[NextRun] FROM [UP_Tasks] T ";
        }
        #endregion Functions
    }
    #endregion UPTask
}

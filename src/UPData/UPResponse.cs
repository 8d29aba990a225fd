/*
 * Holds the outcome fields that a request's execution fills in, all nullable so that unset values
 * stay null, along with the K2ResponseTypes numbering that UPJob.type and GetDescription compare
 * against.
 */
using System;

namespace UPData
{
    #region UPResponse
    /// <summary>
    /// What a request's execution answered; UpdateRequest writes it on the request row.
    /// </summary>
    public class UPResponse
    {
        #region Subclasses
        public enum K2ResponseTypes
        {
            /// <summary>
            /// Numbering starts at 1 and runs to k2rtSQL at 5, so the 0 that a missing job produces
            /// matches no member.
            /// </summary>
            k2rtObjects = 1,
            k2rtImport,
            k2rtExport,
            k2rtShell,
            k2rtSQL
        }
        #endregion Subclasses

        #region Variables
        public DateTime? date { get; set; }
        public DateTime? enddate { get; set; }
        public int? records { get; set; }
        public int? recordsOK { get; set; }
        public int? recordsKO { get; set; }
        public int? logerrors { get; set; }
        public int? logwarnings { get; set; }
        public int? logmessages { get; set; }
        public string message { get; set; }
        public string log { get; set; }
        public bool? failed { get; set; }
        #endregion Variables
    }
    #endregion UPResponse
}

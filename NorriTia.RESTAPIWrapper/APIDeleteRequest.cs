/*
 * Builds the URL for deleting records from a table, with an optional $userId. It deletes either
 * one record named in the path or several named by repeated id query parameters. A non-null
 * RecordIDs array takes precedence over RecordID.
 */
using System;
using System.Linq;
using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    public class APIDeleteRequest
    {
        private string Entity { get; set; }
        public string Table { get; set; }
        public int RecordID { get; set; }
        public int? UserID { get; set; }
        public int[] RecordIDs { get; set; }

        public APIDeleteRequest()
        {
            Entity = "tables";
        }

        public string BuildURL()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;
            if(this.RecordIDs != null)
            {
                // RecordIDs {1, 2} give "tables/Orders?id=1&id=2"; an empty array gives
                // "tables/Orders?id=".
                result = string.Format(CultureInfo.InvariantCulture, "{0}/{1}?id={2}", Entity, Table, string.Join("&id=", this.RecordIDs));
            }
            else
            {
                // RecordID 5 gives "tables/Orders/5?".
                result = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}?", Entity, Table, RecordID);
            }

            if (UserID.HasValue)
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "&$userId={0}", UserID);
            }

            // In the batch shape the leading "&" joins $userId to the ids, as in
            // "tables/Orders?id=1&id=2&$userId=3". In the single shape it is trimmed, giving
            // "tables/Orders/5?$userId=3". The trims touch only the parameter string, so the path
            // keeps its "?" when no UserID is set.
            return result + (RecordIDs != null ? additionalParams : additionalParams.Trim('&').Trim('?'));
        }
    }
}

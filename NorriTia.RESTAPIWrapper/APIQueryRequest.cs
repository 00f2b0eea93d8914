/*
 * Builds the GET URL for reading table data: a path of entity, optional table and optional record
 * ID, then a query string of "$" options. Each option is appended with a leading "&" and the final
 * trim removes the first one. The options always appear in this order: Top, Skip, Distinct,
 * OrderBy, GroupBy, Having, Filter, Select. Entity is protected and BuildUrl is virtual;
 * APIPostQueryRequest overrides it and sends the same options as a dictionary. Cached is stored
 * but not read here.
 */
using System;
using System.Globalization;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public class APIQueryRequest
    {
        protected string Entity { get; set; }
        public string Table { get; set; }
        public int? Top { get; set; }
        public int? Skip { get; set; }
        public int? RecordID { get; set; }
        public string Filter { get; set; }
        public string OrderBy { get; set; }
        public bool Distinct { get; set; }
        public string GroupBy { get; set; }
        public string Having { get; set; }
        public string SelectFields { get; set; }
        public bool Cached { get; set; }

        public APIQueryRequest()
        {
            Entity = "tables";
            Distinct = false;
            Cached = false;
        }
        public virtual string BuildUrl()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/", Entity);

            if (!string.IsNullOrWhiteSpace(Table))
            {
                result += string.Format(CultureInfo.InvariantCulture, "{0}/", Table);
            }

            // With Table "Orders", RecordID 5 gives "tables/Orders/5/"; with no Table it gives
            // "tables/5/".
            if (RecordID.HasValue)
            {
                result += string.Format(CultureInfo.InvariantCulture, "{0}/", RecordID);
            }

            // The "?" is always added, so a request with no options ends in "?".
            result += "?";

            if (Top.HasValue) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$Top={0}", Top); }
            if (Skip.HasValue) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$Skip={0}", Skip); }
            if (Distinct) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$Distinct=true"); }

            if (!string.IsNullOrWhiteSpace(OrderBy)) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$OrderBy={0}", OrderBy); }
            if (!string.IsNullOrWhiteSpace(GroupBy)) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$GroupBy={0}", GroupBy); }
            if (!string.IsNullOrWhiteSpace(Having)) { additionalParams += string.Format("&$Having={0}", Having); }

            // Only Filter is URL-encoded, turning "Status eq 1" into "Status+eq+1"; OrderBy,
            // GroupBy, Having and Select go in as written.
            if (!string.IsNullOrEmpty(Filter)) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$Filter={0}", HttpUtility.UrlEncode(Filter)); }
            if (!string.IsNullOrEmpty(SelectFields)) { additionalParams += string.Format(CultureInfo.InvariantCulture, "&$Select={0}", SelectFields); }

            // For example, Table "Orders", Top 10 and Filter "Status eq 1" give
            // "tables/Orders/?$Top=10&$Filter=Status+eq+1".
            return result + additionalParams.Trim('&');
        }
    }
}

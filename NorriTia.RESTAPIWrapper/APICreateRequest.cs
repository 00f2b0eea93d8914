/*
 * Builds the URL for creating records in a table; Record and Records hold the payload and BuildURL
 * does not read them. Each optional parameter is written with a trailing "&", and the final trim
 * drops the last one. For example, Table "Orders", UserID 3 and SelectFields "Id" give
 * "tables/Orders?$userId=3&$select=Id".
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    public class APICreateRequest
    {
        private string Entity { get; set; }
        public string Table { get; set; }
        public object Record { get; set; }
        public ICollection<object> Records { get; set; }
        public int? UserID { get; set; }
        public string SelectFields { get; set; }

        public APICreateRequest()
        {
            Entity = "tables";
            Records = new List<object>();
        }

        public string BuildURL()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            // The "?" stays even when no parameters follow, giving "tables/Orders?".
            result = string.Format(CultureInfo.InvariantCulture, "{0}/{1}?", Entity, Table);

            // Only HasValue is checked, so UserID 0 is still sent.
            if (UserID.HasValue)
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "$userId={0}&", UserID);
            }

            if (!string.IsNullOrEmpty(SelectFields))
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "$select={0}&", SelectFields);
            }

            return result + additionalParams.Trim('&');
        }
    }
}

/*
 * Variant of APIQueryRequest that puts query options in a name-to-value dictionary rather than the
 * URL. BuildUrl returns only the path and BuildParameters carries everything else. Keys drop the
 * "$" prefix that the base URL uses, and Filter is stored raw rather than URL-encoded. Neither
 * method reads the inherited RecordID or Cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public class APIPostQueryRequest : APIQueryRequest
    {
        public List<int> Ids { get; set; }

        /// <summary>
        /// Both accessors throw NotSupportedException, so any read or write fails. The inherited
        /// Cached property is a separate member and is unaffected.
        /// </summary>
        public bool IsCached
        {
            get
            {
                throw new NotSupportedException("Caching is not supported for this type of query");
            }
            set
            {
                throw new NotSupportedException("Caching is not supported for this type of query");
            }
        }

        public override string BuildUrl()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/", Entity);

            // Table "Orders" gives "tables/Orders/get"; a blank Table leaves just "tables/".
            if (!string.IsNullOrWhiteSpace(Table))
            {
                result += string.Format(CultureInfo.InvariantCulture, "{0}/get", Table);
            }

            return result;
        }

        /// <summary>
        /// Only options that are set are added. A null Top or Skip, a false Distinct, blank text
        /// and an empty or null Ids list are all left out, so an unconfigured request yields an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string,object> BuildParameters()
        {
            var parameters = new Dictionary<string ,object>();

            if (Top.HasValue) { parameters["Top"] = Top; }
            if (Skip.HasValue) { parameters["Skip"] = Skip; }
            if (Distinct) { parameters["Distinct"] = true; }
            
            if (!string.IsNullOrWhiteSpace(GroupBy)) { parameters["GroupBy"] = GroupBy; }
            if (!string.IsNullOrWhiteSpace(OrderBy)) { parameters["OrderBy"] = OrderBy; }
            if (!string.IsNullOrWhiteSpace(Having)) { parameters["Having"] = Having; }

            // Filter and Select use IsNullOrEmpty, so a whitespace-only value is still added,
            // unlike GroupBy, OrderBy and Having.
            if (!string.IsNullOrEmpty(Filter)) { parameters["Filter"] = Filter; }
            if (!string.IsNullOrEmpty(SelectFields)) { parameters["Select"] = SelectFields; }

            if (Ids != null && Ids.Count>0)
            {
                // ToArray copies the list, so later changes to Ids do not reach this dictionary.
                parameters["Ids"] = Ids.ToArray();
            }

            return parameters;

        }
    }
}

/*
 * Builds a search URL over the tables entity: "tables/?" plus an optional URL-encoded $search
 * term. For example, "red car" gives "tables/?$search=red+car", and a blank term leaves
 * "tables/?".
 */
using System;
using System.Globalization;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public class APITableSearchRequest
    {
        protected string Entity { get; set; }
        public string search { get; set; }

        public APITableSearchRequest()
        {
            Entity = "tables";
        }
        public virtual string BuildUrl()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/", Entity);

            result += "?";

            if (!string.IsNullOrWhiteSpace(search))
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "&$search={0}", HttpUtility.UrlEncode(search));
            }

            return result + additionalParams.Trim('&');
        }
    }
}

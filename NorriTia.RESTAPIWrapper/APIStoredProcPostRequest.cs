/*
 * Builds the URL for a stored procedure call: "procs/" plus the procedure name and a slash, or
 * just "procs/" when the name is blank. Parameters is held on the request but, unlike in
 * APIStoredProcRequest, is not put in the URL.
 */
using System;
using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    public class APIStoredProcPostRequest
    {
        private string Entity { get; set; }
        public string StoredProcedure { get; set; }
        public string Parameters { get; set; }

        public APIStoredProcPostRequest()
        {
            Entity = "procs";
        }

        public string BuildURL()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/", Entity);

            if (!string.IsNullOrWhiteSpace(StoredProcedure))
            {
                result += string.Format(CultureInfo.InvariantCulture, "{0}/", StoredProcedure);
            }

            return result + additionalParams.Trim('&');
        }
    }
}

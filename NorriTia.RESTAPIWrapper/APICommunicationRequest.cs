/*
 * Builds the URL for the communications entity and carries an APICommunication payload, which the
 * constructor creates empty. BuildUrl adds nothing after the entity, so it always returns
 * "communications/", and the trim on the empty additionalParams has no effect.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;

namespace NorriTia.RESTAPIWrapper
{
    public class APICommunicationRequest
    {
        private string Entity { get; set; }

        public APICommunication Communication { get; set; }

        public APICommunicationRequest()
        {
            Entity = "communications";
            Communication = new APICommunication();
        }

        public string BuildUrl()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/", Entity);


            return result + additionalParams.Trim('&');
        }
    }
}

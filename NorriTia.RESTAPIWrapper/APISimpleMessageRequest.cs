/*
 * Builds the URL for the messages entity and carries an APIMessage payload, which the constructor
 * creates empty. BuildURL adds nothing after the entity, so it always returns "messages/".
 */
using System;
using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    public class APISimpleMessageRequest
    {
        private string Entity { get; set; }

        public APIMessage Message { get; set; }

        public APISimpleMessageRequest()
        {
            Entity = "messages";
            Message = new APIMessage();
        }

        public string BuildURL()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/", Entity);


            return result + additionalParams.Trim('&');
        }
    }
}

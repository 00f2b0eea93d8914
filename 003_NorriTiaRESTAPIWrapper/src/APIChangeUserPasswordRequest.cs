using System;
using System.Globalization;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{

    [System.Obsolete("Use APIUserPasswordRequest instead")]
    public class APIChangeUserPasswordRequest
    {
        private string Entity { get; set; }

        public int userId { get; set; }
        public string newPassword { get; set; }
        public string oldPassword { get; set; }
        
        public APIChangeUserPasswordRequest()
        {
            Entity = "users";
        }

        public string BuildURL()
        {
            var result = string.Empty;
            var additionalParams = string.Empty;

            result = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/set-password", Entity, this.userId);            

            result += "?";

            additionalParams += string.Format(CultureInfo.InvariantCulture, "$newPassword={0}", HttpUtility.UrlEncode(newPassword));
            if (!string.IsNullOrWhiteSpace(this.oldPassword))
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "&$oldPassword={0}", HttpUtility.UrlEncode(oldPassword));
            }
            return result + additionalParams;
        }

    }
}

/*
 * Builds the set-password URL for a user and gets its form body by copying its values into an
 * APIUserPasswordRequest. For example, userId 7 gives "users/7/set-password". This BuildURL runs
 * no checks, so a zero userId or an empty newPassword still produces a URL.
 */
using System;
using System.Globalization;
using System.Net.Http;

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
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/set-password", Entity, this.userId);
        }

        /// <summary>
        /// The passwords, sent as a form body so that they stay out of the URL.
        /// </summary>
        public HttpContent AsHttpContent()
        {
            // A whitespace-only oldPassword becomes null here because APIUserPasswordRequest skips
            // only null or empty values. Without this, the blank string would be sent as
            // $oldPassword.
            return new APIUserPasswordRequest { NewPassword = newPassword, OldPassword = string.IsNullOrWhiteSpace(this.oldPassword) ? null : oldPassword }.AsHttpContent();
        }

    }
}

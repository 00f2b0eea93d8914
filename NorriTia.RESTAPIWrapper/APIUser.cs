/*
 * Builds URLs for the users resource. APIUserRequest makes the base path; APIUserUpdateRequest
 * adds a record payload on that path; APIUserPasswordRequest checks its inputs, appends
 * "/set-password" and produces the passwords as a form body. The checks run only inside BuildURL,
 * so AsHttpContent still builds a body for a request that BuildURL would reject.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;

namespace NorriTia.RESTAPIWrapper
{
    public class APIUserRequest
    {
        public int? UserId { get; set; }

        public virtual string BuildURL()
        {
            // HasValue is the only test here, so UserId 0 gives "users/0" and a null UserId gives
            // "users"; the password subclass rejects 0 before calling this.
            var userPart = UserId.HasValue ? "/" + UserId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return string.Format("users{0}", userPart);
        }
    }

    public class APIUserUpdateRequest : APIUserRequest
    {
        public object Record { get; set; }

        public ICollection<object> Records { get; set; }

        public APIUserUpdateRequest()
        {
            Records = new Collection<object>();
        }
    }

    public class APIUserPasswordRequest : APIUserRequest
    {
        public string OldPassword { get; set; }

        public string NewPassword { get; set; }

        public override string BuildURL()
        {

            // GetValueOrDefault treats a null UserId as 0, so both null and 0 throw.
            if (UserId.GetValueOrDefault() == 0)
            {
                throw new ArgumentException("User id must be set!");
            }
            if (string.IsNullOrWhiteSpace(NewPassword))
            {
                throw new ArgumentException("New password can't be null or empty!");
            }
            // UserId 7 gives "users/7/set-password".
            return string.Format(CultureInfo.InvariantCulture, "{0}/set-password", base.BuildURL());
        }

        /// <summary>
        /// The passwords, sent as a form body so that they stay out of the URL.
        /// </summary>
        public HttpContent AsHttpContent()
        {
            var form = new Dictionary<string, string> { { "$newPassword", NewPassword } };
            // Only null and empty are skipped, so a whitespace-only OldPassword is still sent as
            // $oldPassword.
            if (!string.IsNullOrEmpty(OldPassword))
            {
                form["$oldPassword"] = OldPassword;
            }
            return new FormUrlEncodedContent(form);
        }
    }
}

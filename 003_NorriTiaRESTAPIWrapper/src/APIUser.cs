using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public class APIUserRequest
    {
        public int? UserId { get; set; }

        public virtual string BuildURL()
        {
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

            if (UserId == 0)
            {
                throw new ArgumentException("User id must be set!");
            }
            if (string.IsNullOrWhiteSpace(NewPassword))
            {
                throw new ArgumentException("New password can't be null or empty!");
            }
            var url = string.Format(CultureInfo.InvariantCulture, "{0}/set-password?$newPassword={1}", base.BuildURL(), HttpUtility.UrlEncode(NewPassword));
            if (!string.IsNullOrEmpty(OldPassword))
            {
                url = url + "&$oldPassword=" + HttpUtility.UrlEncode(OldPassword);
            }
            return url;
        }
    }
}

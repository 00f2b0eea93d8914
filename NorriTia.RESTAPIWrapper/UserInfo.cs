using System;
using System.Web.Script.Serialization;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Round-trips through JSON via ToString and Deserialize, so every public read-write property
    /// is part of the serialized form.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Host name.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// SaaS domain identifier.
        /// </summary>
        public int? SaasDomainId { get; set; }

        /// <summary>
        /// User identifier.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// User Unique identifier.
        /// </summary>
        public string UniqueUserId { get; set; }
        
        /// <summary>
        /// User name.
        /// </summary>
        public string UserName { get; set; }

        public int? ContactId { get; set; }

        /// <summary>
        /// Indicates whether or not the user is an administrator.
        /// </summary>
        public bool IsAdmin { get; set; }

        /// <summary>
        /// Indicates whether or not the user is authorized.
        /// </summary>
        public bool IsAuthorized { get; set; }
                        
        /// <summary>
        /// Access Token
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// DateTime for Access Token Expiration.
        /// </summary>
        public DateTime? AccessTokenExpiration { get; set; }

        /// <summary>
        /// Refresh Token
        /// </summary>
        public string RefreshToken { get; set; }

        public string LogOffEndpoint { get; set; }

        /// <summary>
        /// Role names for which the user has been granted.
        /// </summary>
        public string[] Roles { get; set; }

        /// <summary>
        /// Users last name.
        /// </summary>
        public string Last_Name { get; set; }

        /// <summary>
        /// Users first name.
        /// </summary>
        public string First_Name { get; set; }

        /// <summary>
        /// Users nickname.
        /// </summary>
        public string Nickname { get; set; }

        /// <summary>
        /// Users email address.
        /// </summary>
        public string Email { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Serializes the instance of this object to a string.
        /// </summary>
        /// <returns>A string containing this instance serialized as json.</returns>
        public override string ToString()
        {
            // JavaScriptSerializer writes all public properties, including AccessToken and
            // RefreshToken. DateTime values use its own "\/Date(ticks)\/" format, which
            // Deserialize reads back.
            return new JavaScriptSerializer().Serialize(this);
        }

        /// <summary>
        /// Returns a UserInfo object for the serialized json.
        /// </summary>
        /// <param name="serializedUserInfo"></param>
        /// <returns></returns>
        public static UserInfo Deserialize(string serializedUserInfo)
        {
            // Null, empty or whitespace input throws ArgumentException instead of returning null.
            if (string.IsNullOrWhiteSpace(serializedUserInfo))
            {
                throw new ArgumentException("User info is not valid.", "serializedUserInfo");
            }

            // JSON property names must match these property names, for example First_Name with its
            // underscore, for the values to be populated.
            return new JavaScriptSerializer().Deserialize<UserInfo>(serializedUserInfo);
        }
    }
}

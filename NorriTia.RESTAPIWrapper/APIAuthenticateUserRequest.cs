/*
 * Plain data holder for a user name and password pair, with no logic of its own.
 */
using DotNetOpenAuth.OAuth2;

namespace NorriTia.RESTAPIWrapper
{
    public class APIAuthenticateUserRequest
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public APIAuthenticateUserRequest()
        {
        }
    }
}

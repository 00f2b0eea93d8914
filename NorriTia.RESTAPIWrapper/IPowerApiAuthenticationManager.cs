/*
 * Declares user authentication over OAuth2, where credentials, an access token, a refresh token or
 * an HTTP request each yield a UserInfo. Platform login exposes its IAuthorizationState so callers
 * can pass it back for refresh, and a settable logger is carried alongside.
 */
using DotNetOpenAuth.OAuth2;
using System;
using System.Threading.Tasks;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public interface IPowerApiAuthenticationManager
    {
        ILogger Logger { get; set; }

        bool IsLegacy();

        UserInfo Authenticate(string username, string password);
        UserInfo GetUserInfo(string accessToken);
        UserInfo RefreshUserObject(string refreshToken);

        void RequestPlatformAuthentication(string LoginCallBackUrl);
        UserInfo Authenticate(HttpRequestBase request);
        IAuthorizationState GetPlatformUserAuthorizationState(HttpRequestBase request);
        bool RefreshPlatformUserAuthorizationState(IAuthorizationState auth);
        bool VerifyUserDomain(UserInfo userInfo, bool throwIfMismatch);
        /// <summary>
        /// Authorization codes are checked together with a redirect Uri, in both synchronous and
        /// Task-returning forms.
        /// </summary>
        UserInfo VerifyAuthorizationCode(string code, Uri RedirectUri);
        Task<UserInfo> VerifyAuthorizationCodeAsync(string code, Uri RedirectUri);
    }
}

/*
 * Declares the OAuth2 endpoints and credential flows for one Domain: plain access tokens, username
 * and password tokens, and platform login driven by an HTTP request. Authorization state comes
 * back as DotNetOpenAuth IAuthorizationState, and the metadata, service and user info addresses
 * are exposed as Uri values.
 */
using DotNetOpenAuth.OAuth2;
using System;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public interface IEndpointProvider
    {
        string ApplicationClientId { get; }
        string GetAccessToken();
        string GetUserAccessToken(string username, string password);
        void RequestPlatformAuthentication(string LoginCallBackUrl);
        string GetPlatformUserAccessToken(HttpRequestBase request);
        IAuthorizationState GetPlatformUserAuthorizationState(HttpRequestBase request);
        IAuthorizationState GetUserAuthorizationState(string username, string password);
        bool RefreshPlatformUserAuthorizationState(IAuthorizationState auth);
        Uri OauthMetadataAddress { get; }
        Domain Domain { get; }
        Uri ServiceAddress { get; }
        Uri UserInfoAddress { get; }


    }
}

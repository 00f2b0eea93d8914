// Stand-in for DotNetOpenAuth.OAuth2, which no registry serves here: the WebServerClient members
// that EndpointProvider calls, doing real OAuth 2 exchanges with the token endpoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json.Linq;

namespace DotNetOpenAuth.OAuth2
{
    public class AuthorizationServerDescription
    {
        public Uri AuthorizationEndpoint { get; set; }
        public Uri TokenEndpoint { get; set; }
    }

    public interface IAuthorizationState
    {
        string AccessToken { get; set; }
        string RefreshToken { get; set; }
        DateTime? AccessTokenExpirationUtc { get; set; }
    }

    public class AuthorizationState : IAuthorizationState
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? AccessTokenExpirationUtc { get; set; }
    }

    public class WebServerClient
    {
        private readonly AuthorizationServerDescription _server;
        private readonly string _clientId;
        private readonly string _clientSecret;

        public WebServerClient(AuthorizationServerDescription authorizationServer, string clientIdentifier, string clientSecret)
        {
            _server = authorizationServer;
            _clientId = clientIdentifier;
            _clientSecret = clientSecret;
        }

        public IAuthorizationState GetClientAccessToken(IEnumerable<string> scopes)
        {
            return RequestToken(new Dictionary<string, string> { { "grant_type", "client_credentials" }, { "scope", string.Join(" ", scopes) } }, new AuthorizationState());
        }

        public IAuthorizationState ExchangeUserCredentialForToken(string userName, string password, IEnumerable<string> scopes)
        {
            return RequestToken(new Dictionary<string, string> { { "grant_type", "password" }, { "username", userName }, { "password", password }, { "scope", string.Join(" ", scopes) } }, new AuthorizationState());
        }

        /// <summary>Updates the state in place; false when the server refuses the refresh token.</summary>
        public bool RefreshAuthorization(IAuthorizationState authorization)
        {
            // This stub has no skipIfUsefulLongerThan argument, so every call posts a refresh
            // request, even while the current token is still valid.
            return RequestToken(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", authorization.RefreshToken } }, authorization) != null;
        }

        /// <summary>Redirects the current HTTP response to the authorization endpoint.</summary>
        public void RequestUserAuthorization(IEnumerable<string> scope, Uri returnTo)
        {
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["response_type"] = "code";
            query["client_id"] = _clientId;
            query["redirect_uri"] = returnTo.AbsoluteUri;
            query["scope"] = string.Join(" ", scope);
            var response = HttpContext.Current.Response;
            response.StatusCode = 302;
            response.RedirectLocation = new UriBuilder(_server.AuthorizationEndpoint) { Query = query.ToString() }.Uri.AbsoluteUri;
        }

        /// <summary>Exchanges the callback's code for a token; null when the request carries no code.</summary>
        public IAuthorizationState ProcessUserAuthorization(HttpRequestBase request)
        {
            var code = request.QueryString["code"];
            if (code == null)
            {
                return null;
            }
            var url = new Uri(request.Url, request.RawUrl);
            var query = string.Join("&", url.Query.TrimStart('?').Split('&').Where(p => p.Split('=')[0] != "code"));
            var redirectUri = url.GetLeftPart(UriPartial.Path) + (query.Length > 0 ? "?" + query : "");
            return RequestToken(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirectUri } }, new AuthorizationState());
        }

        private IAuthorizationState RequestToken(Dictionary<string, string> form, IAuthorizationState state)
        {
            form["client_id"] = _clientId;
            form["client_secret"] = _clientSecret;
            using (var client = new HttpClient())
            using (var response = client.PostAsync(_server.TokenEndpoint, new FormUrlEncodedContent(form)).Result)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A failed status gives null here, and the error body is not read.
                    // GetClientAccessToken, ExchangeUserCredentialForToken and
                    // ProcessUserAuthorization then return null and RefreshAuthorization returns
                    // false, where DotNetOpenAuth throws ProtocolException.
                    return null;
                }
                var json = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                state.AccessToken = (string)json["access_token"];
                state.RefreshToken = (string)json["refresh_token"] ?? state.RefreshToken;
                var expiresIn = (int?)json["expires_in"];
                state.AccessTokenExpirationUtc = expiresIn.HasValue ? DateTime.UtcNow.AddSeconds(expiresIn.Value) : (DateTime?)null;
                return state;
            }
        }
    }
}

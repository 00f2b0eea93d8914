/*
 * Obtains OAuth2 access tokens for one domain, resolved once in the constructor, through
 * DotNetOpenAuth's WebServerClient. Each token method builds a fresh client from the domain's
 * authorization and token URLs and its client id and secret. Application tokens come from the
 * client-credentials grant and are cached in a static dictionary keyed by host name, so all
 * instances for the same host share one token under one static lock. User tokens come from a
 * password exchange, from an authorization-code redirect and callback, or from a refresh, and none
 * of them are cached.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using DotNetOpenAuth.OAuth2;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public class EndpointProvider : IEndpointProvider
    {
        private Domain _domain;
        public Domain Domain
        {
            get { return _domain; }
        }
        public Uri ServiceAddress
        {
            get { return _domain.ServiceAddress; }
        }
        public Uri UserInfoAddress
        {
            get { return _domain.UserInfoUrl; }
        }
        public Uri OauthMetadataAddress
        {
            get { return _domain.OAuthBaseAddress; }
        }
        public string ApplicationClientId
        {
            get { return _domain.ApplicationClientId; }
        }
        private static object tokenLockObject = new object();
        /// <summary>
        /// The negative offset is added to the server's expiry, so a cached token counts as expired
        /// two minutes early: an expiry of 12:00 is stored as 11:58.
        /// </summary>
        private static readonly TimeSpan _clockSkew = TimeSpan.FromMinutes(-2);
        private static readonly ConcurrentDictionary<string, AccessToken> _tokens = new ConcurrentDictionary<string, AccessToken>();

        public string GetAccessToken()
        {
            AccessToken token;
            // The lock covers the whole check-and-fetch step, so concurrent callers for an expired
            // token make only one token request, and the shared entry is only changed here.
            lock (tokenLockObject)
            {
                // A new entry has Expiration equal to DateTime.MinValue, so the first call for a
                // host always fetches a token.
                token = _tokens.GetOrAdd(_domain.HostName, new AccessToken());
                if (token.Expiration < DateTime.UtcNow)
                {
                    WebServerClient client = new WebServerClient(new AuthorizationServerDescription() { AuthorizationEndpoint = _domain.AuthorizationUrl, TokenEndpoint = _domain.TokenUrl }, _domain.OAuthClientId, _domain.OAuthClientSecret);
                    string[] scopes = new string[] { "http://www.platform.example/dataplatform/scopes/all" };
                    IAuthorizationState state = client.GetClientAccessToken(scopes);
                    // On failure the cached entry is left expired, so the next call tries again.
                    if (state == null || state.AccessToken == null || !state.AccessTokenExpirationUtc.HasValue)
                    {
                        throw new InvalidOperationException("Cannot retrieve access token.");
                    }
                    token.Token = state.AccessToken;
                    token.Expiration = state.AccessTokenExpirationUtc.Value.Add(_clockSkew);
                }
            }
            return token.Token;
        }

        public string GetUserAccessToken(string username, string password)
        {
            WebServerClient client = new WebServerClient(new AuthorizationServerDescription() { AuthorizationEndpoint = _domain.AuthorizationUrl, TokenEndpoint = _domain.TokenUrl }, _domain.OAuthClientId, _domain.OAuthClientSecret);
            // Uses the password grant and asks for every scope listed in the domain's discovery
            // metadata.
            IAuthorizationState state = client.ExchangeUserCredentialForToken(username, password, _domain.OAuthDiscoveryModel.scopes_supported.ToArray());
            if (state == null || state.AccessToken == null || !state.AccessTokenExpirationUtc.HasValue)
            {
                throw new InvalidOperationException("Cannot retrieve access token.");
            }
            return state.AccessToken;
        }

        /// <summary>
        /// Same exchange as GetUserAccessToken, but returns the full state so that
        /// RefreshPlatformUserAuthorizationState can refresh it later.
        /// </summary>
        public IAuthorizationState GetUserAuthorizationState(string username, string password)
        {
            WebServerClient client = new WebServerClient(new AuthorizationServerDescription() { AuthorizationEndpoint = _domain.AuthorizationUrl, TokenEndpoint = _domain.TokenUrl }, _domain.OAuthClientId, _domain.OAuthClientSecret);
            IAuthorizationState state = client.ExchangeUserCredentialForToken(username, password, _domain.OAuthDiscoveryModel.scopes_supported.ToArray());
            if (state == null || state.AccessToken == null || !state.AccessTokenExpirationUtc.HasValue)
            {
                throw new InvalidOperationException("Cannot retrieve access token.");
            }
            return state;
        }

        public void RequestPlatformAuthentication(string LoginCallBackUrl)
        {
            WebServerClient client = new WebServerClient(new AuthorizationServerDescription() { AuthorizationEndpoint = _domain.AuthorizationUrl, TokenEndpoint = _domain.TokenUrl }, _domain.OAuthClientId, _domain.OAuthClientSecret);
            // Starts the authorization-code flow by redirecting the current response to the
            // authorization endpoint. The callback URL must be absolute, or the Uri constructor
            // throws.
            client.RequestUserAuthorization(_domain.OAuthDiscoveryModel.scopes_supported.ToArray(), new Uri(LoginCallBackUrl, UriKind.Absolute));
        }

        public string GetPlatformUserAccessToken(HttpRequestBase request)
        {
            // A null state, for example on a request that is not an authorization callback, is
            // turned into the exception below.
            IAuthorizationState state = GetPlatformUserAuthorizationState(request);
            if (state == null || state.AccessToken == null || !state.AccessTokenExpirationUtc.HasValue)
            {
                throw new InvalidOperationException("Cannot retrieve access token.");
            }
            return state.AccessToken;

        }

        public IAuthorizationState GetPlatformUserAuthorizationState(HttpRequestBase request)
        {
            WebServerClient client = new WebServerClient(new AuthorizationServerDescription() { AuthorizationEndpoint = _domain.AuthorizationUrl, TokenEndpoint = _domain.TokenUrl }, _domain.OAuthClientId, _domain.OAuthClientSecret);
            return client.ProcessUserAuthorization(request);
        }

        public bool RefreshPlatformUserAuthorizationState(IAuthorizationState auth)
        {
            WebServerClient client = new WebServerClient(new AuthorizationServerDescription() { AuthorizationEndpoint = _domain.AuthorizationUrl, TokenEndpoint = _domain.TokenUrl }, _domain.OAuthClientId, _domain.OAuthClientSecret);
            // The library updates the passed state in place with the new token and expiry.
            bool result = client.RefreshAuthorization(auth);
            return result;
        }

        public EndpointProvider(IDomainResolver domainResolver)
        {
            if (domainResolver == null)
            {
                throw new ArgumentNullException("domainResolver");
            }
            // The domain is resolved only here, so every property and token call uses this one
            // snapshot.
            _domain = domainResolver.Resolve();
        }

        /// <summary>
        /// A mutable holder, so the cached dictionary entry can be updated in place while the lock
        /// is held.
        /// </summary>
        private sealed class AccessToken
        {
            public string Token { get; set; }
            public DateTime Expiration { get; set; }
        }
    }
}

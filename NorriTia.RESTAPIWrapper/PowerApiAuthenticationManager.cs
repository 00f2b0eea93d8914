/*
 * Signs users in against an OAuth2 platform and turns the platform's user-info response into a
 * UserInfo. Most sign-in paths end with an access token: from a password grant or an incoming
 * request via EndpointProvider, from an authorization code POSTed to the token URL, or from a
 * refresh token the provider renews. GetUserInfo then sends that token as a bearer GET to
 * EndpointProvider.UserInfoAddress, and ParseUserInfo maps the JSON, choosing field names by
 * whether that address ends in "/me". The EndpointProvider set in the constructor is the shared
 * state every method reads. VerifyUserDomain checks a UserInfo against the provider's domain.
 */
using DotNetOpenAuth.OAuth2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using System.Web;

namespace NorriTia.RESTAPIWrapper {
    public class PowerApiAuthenticationManager : IPowerApiAuthenticationManager {

        #region Properties

        /// <summary>
        /// When set, only VerifyAuthorizationCodeAsync reads it, wrapping its HttpClient in a
        /// LoggingHandler; every other request here goes out without logging.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Gets or sets the endpoint provider.
        /// </summary>
        /// <value>
        /// The endpoint provider.
        /// </value>
        public IEndpointProvider EndpointProvider { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NorriTia.RESTAPIWrapper.PowerApiAuthenticationManager"/> class.
        /// </summary>
        /// <param name="endpointProvider">The endpoint provider.</param>
        public PowerApiAuthenticationManager(IEndpointProvider endpointProvider) {
            // This only guards construction, since the public setter can still replace the
            // provider later.
            if (endpointProvider == null) {
                throw new ArgumentNullException("endpointProvider");
            }
            EndpointProvider = endpointProvider;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Determines if this instance is a legacy instance.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is legacy; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLegacy() {
            return EndpointProvider.UserInfoAddress.ToString().ToLower().EndsWith("/me");
        }

        /// <summary>
        /// Authenticates the user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <exception cref="System.ArgumentNullException">
        /// username
        /// or
        /// password
        /// </exception>
        public UserInfo Authenticate(string username, string password) {
            // Whitespace-only input such as "  " throws here instead of reaching the provider, so
            // it never becomes a null result.
            if (string.IsNullOrWhiteSpace(username)) {
                throw new ArgumentNullException("username");
            }
            if (string.IsNullOrWhiteSpace(password)) {
                throw new ArgumentNullException("password");
            }
            // Any failure, including rejected credentials, a non-success user-info response or
            // missing JSON fields, is swallowed and returned as null, so callers cannot tell the
            // causes apart.
            try {
                var authResult = EndpointProvider.GetUserAuthorizationState(username, password);
                // The IAuthorizationState overload also copies the refresh token and expiry onto
                // the result.
                return GetUserInfo(authResult);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Authenticates the user.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <exception cref="System.ArgumentNullException">request</exception>
        public UserInfo Authenticate(HttpRequestBase request) {
            if (request == null) {
                throw new ArgumentNullException("request");
            }
            try {
                // Only a token string comes back, so the UserInfo built from it has RefreshToken
                // and AccessTokenExpiration left null.
                var accessToken = EndpointProvider.GetPlatformUserAccessToken(request);
                return GetUserInfo(accessToken);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// verifies the authorization code.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="RedirectUri">The redirect URI.</param>
        /// <exception cref="System.ArgumentNullException">code</exception>
        public UserInfo VerifyAuthorizationCode(string code, Uri RedirectUri) {
            if (code == null) {
                throw new ArgumentNullException("code");
            }
            // Form body for the authorization_code grant; the scope is every scope the discovery
            // document lists, space-joined, so ["openid","offline_access"] becomes "openid
            // offline_access".
            var formPost = new Dictionary<string, string>();
            formPost["client_id"] = EndpointProvider.Domain.OAuthClientId;
            formPost["client_secret"] = EndpointProvider.Domain.OAuthClientSecret;
            formPost["grant_type"] = "authorization_code";
            formPost["scope"] = String.Join(" ", EndpointProvider.Domain.OAuthDiscoveryModel.scopes_supported);
            formPost["code"] = code;
            formPost["redirect_uri"] = RedirectUri.AbsoluteUri;
            using (var webClient = new HttpClient()) {
                // POST data to the token URL
                using (var response = webClient.PostAsync(EndpointProvider.Domain.TokenUrl, new FormUrlEncodedContent(formPost)).Result) {
                    // A non-success status from the token endpoint falls through to the null
                    // return, but a failure in GetUserInfo after a successful exchange is not
                    // caught and surfaces as its exception.
                    if (response.IsSuccessStatusCode) {
                        var data = response.Content.ReadAsAsync<dynamic>().Result;
                        // Only access_token is read from the token response; any refresh token or
                        // expiry it carries is not kept on the returned UserInfo.
                        string accessToken = data["access_token"].ToString();
                        var userInfo = GetUserInfo(accessToken);
                        return userInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// verifies the authorization code asynchronous.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="RedirectUri">The redirect URI.</param>
        /// <exception cref="System.ArgumentNullException">code</exception>
        public async Task<UserInfo> VerifyAuthorizationCodeAsync(string code, Uri RedirectUri) {
            if (code == null) {
                throw new ArgumentNullException("code");
            }
            var formPost = new Dictionary<string, string>();
            formPost["client_id"] = EndpointProvider.Domain.OAuthClientId;
            formPost["client_secret"] = EndpointProvider.Domain.OAuthClientSecret;
            formPost["grant_type"] = "authorization_code";
            formPost["scope"] = String.Join(" ", EndpointProvider.Domain.OAuthDiscoveryModel.scopes_supported);
            formPost["code"] = code;
            formPost["redirect_uri"] = RedirectUri.AbsoluteUri;

            // ServicePointManager.SecurityProtocol is process-wide, so this setting also applies
            // to every later connection the application opens, not just this POST.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The client is chosen before the using block so it is disposed along with its
            // LoggingHandler either way.
            var client = Logger == null ? new HttpClient() : new HttpClient(new LoggingHandler(Logger));
            using (client) {
                // POST data to the token URL
                using (var response = await client.PostAsync(EndpointProvider.Domain.TokenUrl, new FormUrlEncodedContent(formPost))) {
                    if (response.IsSuccessStatusCode) {
                        var data = await response.Content.ReadAsAsync<dynamic>();
                        string accessToken = data["access_token"].ToString();
                        // The user-info lookup uses the synchronous GetUserInfo, so this step
                        // blocks inside the async method.
                        var userInfo = GetUserInfo(accessToken);
                        return userInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Setup a redirect to request authentication from the platform.
        /// </summary>
        /// <param name="LoginCallBackUrl">The login call back URL.</param>
        /// <exception cref="System.ArgumentNullException">LoginCallBackUrl</exception>
        public void RequestPlatformAuthentication(string LoginCallBackUrl) {
            if (string.IsNullOrWhiteSpace(LoginCallBackUrl)) {
                throw new ArgumentNullException("LoginCallBackUrl");
            }
            // No further checks on the URL; building and issuing the redirect is left to the
            // endpoint provider.
            EndpointProvider.RequestPlatformAuthentication(LoginCallBackUrl);
        }

        /// <summary>
        /// Gets the platform user authorization state.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <exception cref="System.ArgumentNullException">request</exception>
        public IAuthorizationState GetPlatformUserAuthorizationState(HttpRequestBase request) {
            if (request == null) {
                throw new ArgumentNullException("request");
            }
            // Any exception from the provider is turned into null, so null means both "no state in
            // this request" and "lookup failed".
            try {
                return EndpointProvider.GetPlatformUserAuthorizationState(request);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Refreshes the platform user authorization state.
        /// </summary>
        /// <param name="auth">The authentication state.</param>
        /// <exception cref="ArgumentNullException">auth</exception>
        public bool RefreshPlatformUserAuthorizationState(IAuthorizationState auth) {
            if (auth == null) {
                throw new ArgumentNullException("auth");
            }
            // RefreshUserObject relies on this call filling the passed state's AccessToken,
            // RefreshToken and AccessTokenExpirationUtc when it returns true.
            return EndpointProvider.RefreshPlatformUserAuthorizationState(auth);
        }

        /// <summary>
        /// Refreshes the user object.
        /// </summary>
        /// <param name="refreshToken">The refresh token.</param>
        /// <exception cref="System.ArgumentNullException">refreshToken</exception>
        public UserInfo RefreshUserObject(string refreshToken) {
            if (string.IsNullOrWhiteSpace(refreshToken)) {
                throw new ArgumentNullException("refreshToken");
            }
            // A fresh state holding only the refresh token; after a successful refresh, the new
            // access token, refresh token and expiry are all read back from this same object.
            var authState = new AuthorizationState { RefreshToken = refreshToken };
            if (EndpointProvider.RefreshPlatformUserAuthorizationState(authState)) {
                // GetUserInfo throws on a failed lookup and nothing here catches it; only a false
                // refresh result gives null below.
                UserInfo userInfo = GetUserInfo(authState.AccessToken);
                userInfo.RefreshToken = authState.RefreshToken;
                userInfo.AccessTokenExpiration = authState.AccessTokenExpirationUtc;
                return userInfo;
            }
            return null;
        }

        /// <summary>
        /// Gets the user information.
        /// </summary>
        /// <param name="accessToken">The authentication token.</param>
        /// <exception cref="System.ArgumentNullException">authToken</exception>
        /// <exception cref="System.Exception">Failed to get UserInfo</exception>
        public UserInfo GetUserInfo(string accessToken) {
            if (string.IsNullOrWhiteSpace(accessToken)) {
                throw new ArgumentNullException("authToken");
            }
            UserInfo userInfo = null;
            // A new client per call whose default header carries the token, e.g. "Authorization:
            // Bearer abc123" for accessToken "abc123".
            using (var httpClient = new HttpClient {
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
            }) {
                using (var result = httpClient.GetAsync(EndpointProvider.UserInfoAddress).Result) {
                    if (result.IsSuccessStatusCode) {
                        // ReadAsAsync uses the Json.NET formatter, so the dynamic value is a JSON
                        // token tree and member access such as apiResult.userid walks its
                        // properties.
                        dynamic apiResult = result.Content.ReadAsAsync<dynamic>().Result;
                        userInfo = ParseUserInfo(apiResult, accessToken);
                    } else {
                        // A generic Exception rather than a null result; both Authenticate
                        // overloads catch it and return null instead.
                        throw new Exception("Failed to get UserInfo");
                    }
                }
            }
            return userInfo;
        }

        /// <summary>
        /// Two JSON layouts: the "/me" layout has no name (UserName is empty), nests Contact_ID and
        /// Display_Name under additional_properties and needs roles, while the other takes UserName
        /// from name, reads ext_Contact_ID and ext_Display_Name and treats roles as optional. In
        /// both, a missing userid or sub makes the ToObject call fail at runtime.
        /// </summary>
        private UserInfo ParseUserInfo(dynamic apiResult, string accessToken, DateTime? accessTokenExpiration = null, string refreshToken = null) {
            UserInfo userInfo = null;
            // Same suffix rule as IsLegacy, evaluated again against the current UserInfoAddress.
            if (EndpointProvider.UserInfoAddress.ToString().ToLower().EndsWith("/me")) {

                userInfo = new UserInfo() {
                    SaasDomainId = EndpointProvider.Domain.SaasDomainId,
                    HostName = EndpointProvider.Domain.HostName,
                    UserId = (int)apiResult.userid.ToObject<int>(),
                    UniqueUserId = apiResult.sub.ToObject<string>(),
                    UserName = string.Empty,
                    AccessToken = accessToken,
                    AccessTokenExpiration = accessTokenExpiration,
                    RefreshToken = refreshToken,
                    Email = apiResult.email,
                    First_Name = apiResult.given_name,
                    Last_Name = apiResult.family_name,
                    Nickname = apiResult.nickname,
                    ContactId = (int?)apiResult.additional_properties.Contact_ID.ToObject<int?>(),
                    Roles = (string[])apiResult.roles.ToObject<string[]>(),
                    LogOffEndpoint = EndpointProvider.Domain.OAuthDiscoveryModel.end_session_endpoint,
                    DisplayName = (string)apiResult.additional_properties.Display_Name
                };
            } else {
                userInfo = new UserInfo() {
                    SaasDomainId = EndpointProvider.Domain.SaasDomainId,
                    HostName = EndpointProvider.Domain.HostName,
                    UserId = (int)apiResult.userid.ToObject<int>(),
                    UniqueUserId = apiResult.sub.ToObject<string>(),
                    UserName = apiResult.name.ToObject<string>(),
                    AccessToken = accessToken,
                    AccessTokenExpiration = accessTokenExpiration,
                    RefreshToken = refreshToken,
                    Email = (string)apiResult.email,
                    First_Name = (string)apiResult.given_name,
                    Last_Name = (string)apiResult.family_name,
                    Nickname = (string)apiResult.nickname,
                    ContactId = (int?)apiResult.ext_Contact_ID.ToObject<int?>(),
                    LogOffEndpoint = EndpointProvider.Domain.OAuthDiscoveryModel.end_session_endpoint,
                    DisplayName = (string)apiResult.ext_Display_Name
                };
                // Roles is assigned only when the property exists, so a response without roles
                // leaves it at the UserInfo default.
                if (apiResult["roles"] != null) {
                    userInfo.Roles = apiResult.roles.ToObject<string[]>();
                }
            }
            return userInfo;
        }

        /// <summary>
        /// Gets the user information.
        /// </summary>
        /// <param name="authorizationState">State of the authorization.</param>
        /// <exception cref="ArgumentNullException">authorizationState.AccessToken</exception>
        /// <exception cref="Exception">Failed to get UserInfo</exception>
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        public UserInfo GetUserInfo(IAuthorizationState authorizationState) {
            // The dotted parameter name in the exception is why the CA2208 warning is suppressed
            // on this method.
            if (string.IsNullOrWhiteSpace(authorizationState.AccessToken)) {
                throw new ArgumentNullException("authorizationState.AccessToken");
            }
            UserInfo userInfo = null;
            using (var httpClient = new HttpClient {
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", authorizationState.AccessToken) }
            }) {
                using (var result = httpClient.GetAsync(EndpointProvider.UserInfoAddress).Result) {
                    if (result.IsSuccessStatusCode) {
                        dynamic apiResult = result.Content.ReadAsAsync<dynamic>().Result;
                        // ParseUserInfo is called without expiry or refresh token, so both are
                        // copied from the authorization state on the next two lines.
                        userInfo = ParseUserInfo(apiResult, authorizationState.AccessToken);
                        userInfo.RefreshToken = authorizationState.RefreshToken;
                        userInfo.AccessTokenExpiration = authorizationState.AccessTokenExpirationUtc;
                    } else {
                        // Same failure path as the string overload: a non-success status throws
                        // instead of returning null.
                        throw new Exception("Failed to get UserInfo");
                    }
                }
            }
            return userInfo;
        }

        /// <summary>
        /// Verifies the domain of the user. Use throwIfMismatch to determine if an exception should be thrown
        /// when there is a mismatch.
        /// </summary>
        /// <param name="userInfo">The user information.</param>
        /// <param name="throwIfMismatch">if set to <c>true</c> [should throw exception].</param>
        /// <exception cref="ArgumentNullException">userInfo</exception>
        /// <exception cref="SecurityException">User domain mismatch!</exception>
        public bool VerifyUserDomain(UserInfo userInfo, bool throwIfMismatch) {
            if (userInfo == null) {
                throw new ArgumentNullException("userInfo");
            }
            // Nullable comparison: a null SaasDomainId on both sides counts as a match, while null
            // against 5 does not.
            int? saasDomainId = EndpointProvider.Domain.SaasDomainId;
            string hostName = EndpointProvider.Domain.HostName;

            // This returns true only when both the host name and SaasDomainId match this domain's.
            if (userInfo.HostName != hostName || userInfo.SaasDomainId != saasDomainId) {
                // With throwIfMismatch false a mismatch is only reported as false; with true it
                // becomes a SecurityException and no false is returned.
                if (throwIfMismatch) {
                    throw new SecurityException("User domain mismatch!");
                }
                return false;
            }
            return true;
        }

        #endregion Public Methods
    }
}

/*
 * Tests sign-in through the authentication manager that PowerApi creates against the platform at
 * Platform.Root: password sign-in with refresh, the legacy user-info shape, domain checks, and the
 * redirect flow that exchanges a code. Every manager comes from Manager, which fixes the SaaS
 * domain id at 5 and lets the discovery path pick the configuration. SignInRedirect runs the
 * authorize step and returns the callback query with its code, and tests call it again whenever
 * they need a fresh code.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Web;
using NorriTia.RESTAPIWrapper;
using Xunit;

namespace BackEnd.Tests
{
    public class SignInTests
    {
        private const string CallbackPath = "http://localhost/example/Callback.ashx";
        // The code exchange must send this escaped query back as the authorize step sent it.
        private const string Callback = CallbackPath + "?returnUrl=%2Fapp%2Fhome&name=J%20Doe";

        /// <summary>
        /// xUnit makes a new instance for each test, so this call runs before every test.
        /// </summary>
        public SignInTests()
        {
            Platform.Ensure();
        }

        /// <summary>
        /// The default discovery path gives the non-legacy manager, while the legacy test passes
        /// its own path.
        /// </summary>
        private static IPowerApiAuthenticationManager Manager(string hostName, string discovery = "/oauth/.well-known/openid-configuration")
        {
            return PowerApi.CreateAuthorizationManager(new Domain
            {
                HostName = hostName,
                SaasDomainId = 5,
                OAuthBaseAddress = new Uri(Platform.Root + discovery),
                ServiceAddress = new Uri(Platform.Root + "/api/"),
                OAuthClientId = "svc",
                OAuthClientSecret = "svc-secret"
            });
        }

        /// <summary>Follows the redirect that RequestPlatformAuthentication sets to the authorize endpoint; returns the callback's query.</summary>
        private static string SignInRedirect(IPowerApiAuthenticationManager manager)
        {
            // RequestPlatformAuthentication takes its response from HttpContext.Current, so a
            // context is set just for the call and cleared afterwards.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/example/Login.ashx", ""), new HttpResponse(new StringWriter()));
            manager.RequestPlatformAuthentication(Callback);
            var redirect = HttpContext.Current.Response.RedirectLocation;
            HttpContext.Current = null;
            // Redirects are not followed, so the authorize endpoint's Location header, which
            // points at the callback, can be read directly.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var location = client.GetAsync(redirect).Result.Headers.Location;
                // The callback query has to come back unchanged, with the code appended as the
                // last parameter.
                Assert.StartsWith(Callback + "&code=", location.AbsoluteUri);
                // For example "returnUrl=%2Fapp%2Fhome&name=J%20Doe&code=…", without the '?' that
                // the HttpRequest query argument leaves out.
                return location.Query.TrimStart('?');
            }
        }

        [Fact]
        public void PasswordSignIn_GivesTheUsersInfo_AndRefreshes()
        {
            var manager = Manager("signin");
            var user = manager.Authenticate("jdoe", "pass1");
            Assert.False(manager.IsLegacy());
            // The host "signin" and domain id 5 come from the settings in Manager.
            Assert.Equal(new object[] { 1, "jdoe", 7, "Doe, Jane", "Administrators", "signin", 5 }, new object[] { user.UserId, user.UserName, user.ContactId, user.DisplayName, user.Roles[0], user.HostName, user.SaasDomainId });
            Assert.NotNull(user.RefreshToken);
            Assert.Equal(Platform.Root + "/oauth/logout", user.LogOffEndpoint);

            // A round trip through ToString and Deserialize must keep the token and the email.
            var copy = UserInfo.Deserialize(user.ToString());
            Assert.Equal(user.AccessToken, copy.AccessToken);
            Assert.Equal(user.Email, copy.Email);

            var refreshed = manager.RefreshUserObject(user.RefreshToken);
            Assert.Equal("jdoe", refreshed.UserName);
            Assert.NotEqual(user.AccessToken, refreshed.AccessToken);
            // A refresh token works once: using it again gives null, not an exception.
            Assert.Null(manager.RefreshUserObject(user.RefreshToken));
        }

        [Fact]
        public void WrongPassword_GivesNull()
        {
            Assert.Null(Manager("signin").Authenticate("jdoe", "wrong"));
        }

        [Fact]
        public void LegacyUserInfo_IsReadFromItsOwnShape()
        {
            var manager = Manager("legacy", "/legacy/.well-known/openid-configuration");
            var user = manager.Authenticate("jdoe", "pass1");
            Assert.True(manager.IsLegacy());
            // The legacy shape leaves UserName empty, but the contact id and display name still
            // come through.
            Assert.Equal(string.Empty, user.UserName);
            Assert.Equal(7, user.ContactId);
            Assert.Equal("Doe, Jane", user.DisplayName);
        }

        [Fact]
        public void VerifyUserDomain_RefusesAnotherHostOrSaasDomain()
        {
            var manager = Manager("signin");
            // The second argument decides how a mismatch is reported: true throws
            // SecurityException, false returns false, and both host and SaasDomainId must match.
            Assert.True(manager.VerifyUserDomain(new UserInfo { HostName = "signin", SaasDomainId = 5 }, true));
            var other = new UserInfo { HostName = "elsewhere", SaasDomainId = 5 };
            Assert.False(manager.VerifyUserDomain(other, false));
            Assert.Throws<SecurityException>(() => manager.VerifyUserDomain(other, true));
            Assert.False(manager.VerifyUserDomain(new UserInfo { HostName = "signin", SaasDomainId = 99 }, false));
        }

        [Fact]
        public void RedirectSignIn_ExchangesTheCallbacksCode()
        {
            var manager = Manager("signin");
            var query = SignInRedirect(manager);
            var user = manager.Authenticate(new HttpRequestWrapper(new HttpRequest("", CallbackPath, query)));
            Assert.Equal("jdoe", user.UserName);

            // A callback with no code gives no state.
            Assert.Null(manager.GetPlatformUserAuthorizationState(new HttpRequestWrapper(new HttpRequest("", CallbackPath, ""))));
            var state = manager.GetPlatformUserAuthorizationState(new HttpRequestWrapper(new HttpRequest("", CallbackPath, SignInRedirect(manager))));
            var firstToken = state.AccessToken;
            // The state is refreshed in place, so the same object now holds a new access token.
            Assert.True(manager.RefreshPlatformUserAuthorizationState(state));
            Assert.NotEqual(firstToken, state.AccessToken);

            // Each call runs the whole redirect again, so every verification gets an unused code.
            string Code() => HttpUtility.ParseQueryString(SignInRedirect(manager))["code"];
            // A redirect URI without the callback's query does not match the one the authorize
            // step used, so verification gives null.
            Assert.Null(manager.VerifyAuthorizationCode(Code(), new Uri(CallbackPath)));
            Assert.Equal(1, manager.VerifyAuthorizationCode(Code(), new Uri(Callback)).UserId);
            Assert.Equal(1, manager.VerifyAuthorizationCodeAsync(Code(), new Uri(Callback)).Result.UserId);
        }
    }
}

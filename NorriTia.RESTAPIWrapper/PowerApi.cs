namespace NorriTia.RESTAPIWrapper
{
    using System;

    /// <summary>
    /// Factory for clients and sign-in managers, each wired with the host name source and domain
    /// store that fits where it runs.
    /// </summary>
    public static class PowerApi
    {
        public static IPowerApiClient CreateApiClient(string hostName)
        {
            // Whitespace-only names are rejected as well as null and empty.
            if (string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentNullException("hostName");
            }

            var hostNameProvider = new CustomHostNameProvider(hostName);
            // Domains come from application file storage, unlike the web factories.
            IDomainRepository repository = new FileDomainRepository(new AppFileDomainStorage());
            var api = new PowerApiClient(new EndpointProvider(new DomainResolver(hostNameProvider, repository)));
            return api;
        }

        public static IPowerApiClient CreateApiClient(Domain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            // Uses the given domain as is, with no host name lookup or storage.
            var api = new PowerApiClient(new EndpointProvider(new DirectDomainResolver(domain)));
            return api;
        }

        /// <summary>
        /// Returns an API that relies HTTP headers to dynamically determine which organization to work with
        /// </summary>
        /// <param name="hostName">Represents the URL of the request</param>
        /// <returns>Fully constructed API</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public static IPowerApiClient CreateWebApiClient(string hostName = null)
        {
            IHostNameProvider hostNameProvider;
            // Without a host name, the organization is taken from the current HTTP request when
            // the client resolves its domain.
            if (string.IsNullOrWhiteSpace(hostName))
            {
                hostNameProvider = new HttpHostNameProvider();
            }
            else
            {
                hostNameProvider = new CustomHostNameProvider(hostName);
            }

            // Web clients read domains from web file storage, not application storage.
            IDomainRepository repository = new FileDomainRepository(new WebFileDomainStorage());
            var api = new PowerApiClient(new EndpointProvider(new DomainResolver(hostNameProvider, repository)));
            return api;
        }

        /// <summary>
        /// Returns an API that works with the Power API Cloud platform.
        /// </summary>
        /// <returns>Constructed API</returns>
        public static IPowerApiClient CreateSaasWebApiClient()
        {
            var hostNameProvider = new HttpHostNameProvider();
            // Domains are looked up from the cloud repository, keyed by the current request's host
            // name.
            IDomainRepository repository = new SaasDomainRepository();
            var api = new PowerApiClient(new EndpointProvider(new DomainResolver(hostNameProvider, repository)));
            return api;
        }

        /// <summary>
        /// Creates the authorization manager.
        /// </summary>
        /// <returns>IPowerApiAuthenticationManager.</returns>
        public static IPowerApiAuthenticationManager CreateAuthorizationManager()
        {
            var hostNameProvider = new HttpHostNameProvider();
            IDomainRepository repository = new SaasDomainRepository();
            // Built with the same cloud lookup as the cloud web client, so it needs an active HTTP
            // request.
            var api = new PowerApiAuthenticationManager(new EndpointProvider(new DomainResolver(hostNameProvider, repository)));
            return api;
        }

        /// <summary>
        /// Creates the authorization manager.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <returns>IPowerApiAuthenticationManager.</returns>
        /// <exception cref="System.ArgumentNullException">domain</exception>
        public static IPowerApiAuthenticationManager CreateAuthorizationManager(Domain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            var authorizationManager = new PowerApiAuthenticationManager(new EndpointProvider(new DirectDomainResolver(domain)));
            return authorizationManager;
        }

        /// <summary>
        /// Gets a configuration for a web based API if testing is needed
        /// </summary>
        /// <param name="hostName">Optional hostname - null will use current HTTP hostname</param>
        /// <returns>Configuration</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public static IDomainConfigReader GetWebDomainConfigReader(string hostName = null)
        {
            // Null, empty or whitespace falls back to the current request's host name.
            if (string.IsNullOrWhiteSpace(hostName))
            {
                var hostNameProvider = new HttpHostNameProvider();
                hostName = hostNameProvider.Get();
            }

            IDomainStorage storage = new WebFileDomainStorage();
            // Reads configuration straight from web storage, without going through a domain
            // resolver.
            var result = storage.GetConfig(hostName);
            return result;
        }
    }
}

using System;

namespace NorriTia.RESTAPIWrapper
{
    public class DomainResolver : IDomainResolver
    {
        /// <summary>
        /// Static, so one lock serializes resolution across all instances and all host names.
        /// </summary>
        private static object domainLockObject = new object();

        private const string DOMAIN_CACHE_PREFIX = "Domain_";

        /// <summary>
        /// Provides access to host name to use for domain lookups
        /// </summary>
        public IHostNameProvider HostNameProvider { get; set; }

        /// <summary>
        /// DomainRepository implementation used to access the domain configuration.
        /// </summary>
        public IDomainRepository DomainRepository { get; set; }

        /// <summary>
        /// Initializes a new instance of the DomainResolver using the host name provider and domain repository.
        /// </summary>
        /// <param name="hostNameProvider"></param>
        /// <param name="domainRepository"></param>
        public DomainResolver(IHostNameProvider hostNameProvider, IDomainRepository domainRepository)
        {
            if (hostNameProvider == null)
            {
                throw new ArgumentNullException("hostNameProvider");
            }

            if (domainRepository == null)
            {
                throw new ArgumentNullException("domainRepository");
            }

            this.HostNameProvider = hostNameProvider;
            this.DomainRepository = domainRepository;
        }

        /// <summary>
        /// Initializes a new instance of the DomainResolver
        /// </summary>
        internal DomainResolver()
        {

        }

        /// <summary>
        /// Resolves the domain for the current host name. Subsequent calls will access the cached domain.
        /// </summary>
        /// <returns>Domain</returns>
        /// <exception cref="System.InvalidOperationException">System.InvalidOperationException</exception>
        public Domain Resolve()
        {
            // HostNameProvider must be set before calling. The internal constructor leaves both
            // dependencies null.
            var hostName = this.HostNameProvider.Get();
            var domainCacheKey = DomainResolver.DOMAIN_CACHE_PREFIX + hostName;

            Domain cacheEntry;

            // The lookup and the fill happen under one lock, so concurrent callers for an uncached
            // host query the repository only once.
            lock (DomainResolver.domainLockObject)
            {
                // Check for cache entry first.
                cacheEntry = Cache.Get<Domain>(domainCacheKey);

                // If cache entry not found, create it.
                if (null == cacheEntry)
                {
                    // This check runs only on a cache miss, after the cache has been consulted
                    // with the prefixed key.
                    if (string.IsNullOrWhiteSpace(hostName))
                    {
                        throw new InvalidOperationException("Cannot retrieve server host name.");
                    }

                    // Retrieve the domain information.
                    var domain = this.DomainRepository.GetDomain(hostName);

                    // A failure throws before Cache.Set, so nothing is stored and the next call
                    // tries the repository again.
                    if (domain == null)
                    {
                        throw new InvalidOperationException("Cannot resolve the current domain.");
                    }

                    // Store domain in cache.
                    Cache.Set(domainCacheKey, domain);
                    cacheEntry = domain;
                }
            }

            return cacheEntry;
        }
    }
}

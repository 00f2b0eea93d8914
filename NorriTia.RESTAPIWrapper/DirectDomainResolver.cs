/*
 * Resolves a Domain handed to the constructor, rather than looking one up by host name, and fills
 * in its OAuth discovery data on first use. Resolve takes a lock, then checks the shared Cache
 * under a "DirectDomain_" key. On a miss it downloads the JSON at OAuthBaseAddress into the
 * domain's OAuthDiscoveryModel and caches that same Domain instance. The other IDomainResolver
 * members throw, since this setup has no host name provider or repository.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using NorriTia.RESTAPIWrapper.APIModels;

namespace NorriTia.RESTAPIWrapper
{
    class DirectDomainResolver : IDomainResolver
    {
        /// <summary>
        /// Static, so every instance of this class goes through one lock and a slow download blocks
        /// the others.
        /// </summary>
        private static object domainLockObject = new object();

        /// <summary>
        /// Differs from DomainResolver's "Domain_" prefix, so the two resolvers never read each
        /// other's entries for the same host name.
        /// </summary>
        private const string DOMAIN_CACHE_PREFIX = "DirectDomain_";

        private Domain CurrentDomain;

        /// <summary>
        /// The host name must be present because it forms the cache key.
        /// </summary>
        public DirectDomainResolver(Domain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            if (string.IsNullOrEmpty(domain.HostName))
            {
                throw new ArgumentException("Domain HostName is null or empty");
            }

            this.CurrentDomain = domain;
        }

        public IHostNameProvider HostNameProvider
        {
            get
            {
                throw new NotImplementedException("Functionality is not available in the direct domain configuration scenario");
            }
        }

        public IDomainRepository DomainRepository
        {
            get
            {
                throw new NotImplementedException("Functionality is not available in the direct domain configuration scenario");
            }
        }

        public Domain Resolve()
        {
            
            string hostName = CurrentDomain.HostName;
            string domainCacheKey = DirectDomainResolver.DOMAIN_CACHE_PREFIX + hostName;

            Domain cacheEntry;

            // The check and the download happen under one lock, so only one thread fetches
            // discovery data for a missing entry.
            lock (DirectDomainResolver.domainLockObject)
            {
                // Check for cache entry first.
                cacheEntry = Cache.Get<Domain>(domainCacheKey);

                // If cache entry not found, create it.
                if (null == cacheEntry)
                {
                    using (WebClient wc = new WebClient())
                    {
                        // A failed download or parse throws out of the lock with nothing cached,
                        // so the next call tries again.
                        string raw = wc.DownloadString(CurrentDomain.OAuthBaseAddress);
                        
                        // This sets the property on the Domain passed to the constructor itself.
                        CurrentDomain.OAuthDiscoveryModel = JsonConvert.DeserializeObject<OAuthDiscoveryModel>(raw);
                    }


                    // Store domain in cache.
                    Cache.Set(domainCacheKey, CurrentDomain);
                    cacheEntry = CurrentDomain;
                    
                }
            }

            // On a hit this is whatever Domain the cache holds for the key, which another resolver
            // with the same host name may have stored.
            return cacheEntry;
        }


    }
}

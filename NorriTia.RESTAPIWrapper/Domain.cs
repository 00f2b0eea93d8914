/*
 * Configuration for one host name: OAuth client settings, base addresses and the OAuth discovery
 * document. The authorization, token and user-info URLs are built from OAuthDiscoveryModel on
 * every read, so it must be set first, as the resolvers and FileDomainRepository do.
 */
using NorriTia.RESTAPIWrapper.APIModels;
using System;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Domain configuration for the specified host name.
    /// </summary>
    public sealed class Domain
    {
        public string HostName { get; set; }

        public int? SaasDomainId { get; set; }

        public Uri OAuthBaseAddress { get; set; }

        public string ApplicationClientId { get; set; }

        public Uri ServiceAddress { get; set; }

        public string OAuthClientId { get; set; }

        public string OAuthClientSecret { get; set; }

        /// <summary>
        /// Throws if OAuthDiscoveryModel is null, or if the endpoint string is null or not an
        /// absolute URI.
        /// </summary>
        public Uri AuthorizationUrl
        {
            get { return new Uri(this.OAuthDiscoveryModel.authorization_endpoint); }
        }

        public Uri TokenUrl
        {
            get { return new Uri(this.OAuthDiscoveryModel.token_endpoint); }
        }

        public Uri UserInfoUrl
        {
            get { return new Uri(this.OAuthDiscoveryModel.userinfo_endpoint); }
        }

        public OAuthDiscoveryModel OAuthDiscoveryModel { get; set; }
    }
}

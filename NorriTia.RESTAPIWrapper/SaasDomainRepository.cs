/*
 * Looks up one domain's OAuth settings through the web API and builds a Domain from them.
 * GetDomain matches credential rows on both the host name and this application's own client ID,
 * maps the returned record's fields, then downloads and parses the OAuth discovery document from
 * the domain's metadata address.
 */
using System;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;
using NorriTia.RESTAPIWrapper.APIModels;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Repository for domain data
    /// </summary>
    public class SaasDomainRepository : IDomainRepository
    {
        private const string DOMAIN_REPOSITORY_HOST_NAME = "saasdomains";
        private const string DOMAIN_REPOSITORY_CACHE_KEY = "saasdomainslist";

        /// <summary>
        /// Get Domain information for the specified host name
        /// </summary>
        /// <param name="hostName">Domain host name</param>
        /// <returns>Domain data, null if not found</returns>
        public Domain GetDomain(string hostName)
        {
            Domain domain;

            var api = PowerApi.CreateWebApiClient(DOMAIN_REPOSITORY_HOST_NAME);
            // The calling application's client ID narrows the match, so a host name resolves only
            // when credentials exist for this client.
            var cid = api.EndpointProvider.ApplicationClientId;

            var apiRequest = new APIQueryRequest();
            apiRequest.Table = "Oauth_Credentials";
            apiRequest.SelectFields = "Oauth_Credentials.Saas_Domain_ID,Saas_Domain_ID_Table.Host_Name,Saas_Domain_ID_Table.OAuth_Metadata_Address,Saas_Domain_ID_Table.Service_Address,Client_ID,Client_Secret";
            apiRequest.Filter = string.Format(CultureInfo.InvariantCulture, "Saas_Domain_ID_Table.Host_Name='{0}' AND Client_ID='{1}'", EscapeFilterValue(hostName), EscapeFilterValue(cid));

            dynamic record = api.GetRecord(apiRequest);
            // When no record matches, the method throws instead of returning null, so callers must
            // handle the exception.
            if (record != null)
            {
                domain = new Domain();
                domain.SaasDomainId = (int?)record.Saas_Domain_ID.ToObject<int?>();
                domain.HostName = (string)record.Host_Name.ToString();
                domain.OAuthClientId = (string)record.Client_ID.ToString();
                domain.OAuthClientSecret = (string)record.Client_Secret.ToString();
                domain.OAuthBaseAddress = new Uri(record.OAuth_Metadata_Address.ToString());
                domain.ServiceAddress = new Uri(record.Service_Address.ToString());
                // Each successful lookup makes a blocking HTTP request. A download or JSON parsing
                // failure propagates to the caller.
                using (var wc = new WebClient())
                {
                    // get the OAuth discovery info JSON and parse deserialize into an object and set it on the Domain object
                    domain.OAuthDiscoveryModel = JsonConvert.DeserializeObject<OAuthDiscoveryModel>(wc.DownloadString(domain.OAuthBaseAddress));
                }
            }
            else
            {
                throw new ApplicationException("Domain configuration not found!");
            }

            return domain;
        }

        private static string EscapeFilterValue(string value)
        {
            // Doubling each single quote keeps the value inside one quoted literal: O'Neil becomes
            // O''Neil. A null value stays null, which string.Format writes as empty, giving ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}

using System;
using NorriTia.RESTAPIWrapper.APIModels;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace NorriTia.RESTAPIWrapper
{
    public class FileDomainRepository : IDomainRepository
    {
        /// <summary>
        /// DomainStorage implementation used to access the domain configuration.
        /// </summary>
        public IDomainStorage DomainStorage { get; set; }

        /// <summary>
        /// Initializes a new instance of the FileDomainRepository using the domain storage and then parameter.
        /// </summary>
        /// <param name="domainStorage"></param>
        public FileDomainRepository(IDomainStorage domainStorage)
        {
            this.DomainStorage = domainStorage;
        }

        /// <summary>
        /// Gets the Domain object for the specified host name.
        /// </summary>
        /// <param name="hostName">Host name for the domain.</param>
        /// <returns>Domain object.</returns>
        public Domain GetDomain(string hostName)
        {
            Domain domain = null;

            var domainConfigExists = !string.IsNullOrEmpty(
                DomainStorage.GetAllDomainFolders()
                .FirstOrDefault(f => f.EndsWith(System.IO.Path.DirectorySeparatorChar + hostName)));

            // See if domain wrapper has been configured for this host name.
            if (domainConfigExists)
            {
                // Retrieve the configure domain.
                domain = new Domain();

                var configReader = DomainStorage.GetConfig(hostName);

                domain.HostName = hostName;
                domain.ApplicationClientId = configReader.GetStringSetting("ApplicationClientID");
                domain.OAuthClientId = configReader.GetStringSetting("OAuthClientID");
                domain.OAuthClientSecret = configReader.GetStringSetting("OAuthClientSecret");
                domain.OAuthBaseAddress = new Uri(configReader.GetStringSetting("OAuthBaseAddress"));
                var serviceAddress = configReader.GetStringSetting("ServiceAddress");
                if (!string.IsNullOrWhiteSpace(serviceAddress))
                {
                    domain.ServiceAddress = new Uri(serviceAddress);
                }

                using (WebClient wc = new WebClient())
                {
                    string raw = wc.DownloadString(domain.OAuthBaseAddress);

                    domain.OAuthDiscoveryModel = JsonConvert.DeserializeObject<OAuthDiscoveryModel>(raw);
                }
            }
            else
            {
                throw new ApplicationException("Domain configuration not found!");
            }

            return domain;
        }

    }
}

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// The base storage provider for Domain data
    /// </summary>
    public abstract class BaseDomainStorage : IDomainStorage
    {
        // CA1709
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "FOLDER")]
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "DOMAIN")]
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "DATA")]
        // CA1707
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
        protected const string DOMAIN_DATA_FOLDER = "_DomainData";
        /// <summary>
        /// Every domain folder must hold a configuration file with exactly this name.
        /// </summary>
        private const string CONFIG_FILE_NAME = "customer.config";        

        /// <summary>
        /// Gets the root directory where Domain data is stored
        /// </summary>
        protected abstract string GetDomainDataPath();

        /// <summary>
        /// Get all of the hosts that have data available
        /// </summary>
        public IEnumerable<string> GetAllDomainFolders()
        {
            // This lists full directory paths, not bare host names, and throws if the data folder
            // does not exist.
            return Directory.GetDirectories(GetDomainDataPath());
        }

        /// <summary>
        /// Get the file system path for all Domain data corresponding to the supplied host name
        /// </summary>
        /// <param name="hostName">Domain host name</param>
        public string GetDomainFolder(string hostName)
        {
            // The host name is joined unchecked with a backslash separator, so a value containing
            // path characters changes which folder is addressed.
            return string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", GetDomainDataPath(), hostName);
        }

        /// <summary>
        /// Get the web path for a specific domain's data
        /// </summary>
        /// <param name="hostName">Domain host name</param>
        public string GetDomainWebFolder(string hostName)
        {
            // This is an app-relative virtual path for URLs, separate from the physical path, so
            // it always points under the web root regardless of storage type.
            return string.Format(CultureInfo.InvariantCulture, "~/{0}/{1}", DOMAIN_DATA_FOLDER, hostName);
        }

        /// <summary>
        /// Gets the config reader initialized to a Domain's config data
        /// </summary>
        /// <param name="hostName">Domain host name</param>
        public IDomainConfigReader GetConfig(string hostName)
        {
            // The reader is only given the path here; this method does not check that the file
            // exists.
            return new DomainConfigReader(string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", GetDomainFolder(hostName), CONFIG_FILE_NAME));
        }
    }
}

namespace NorriTia.RESTAPIWrapper
{
    using System;
    using System.Configuration;

    /// <summary>
    /// Reads appSettings from one per-organization config file opened by path, separate from the
    /// application's own config.
    /// </summary>
    public class DomainConfigReader : IDomainConfigReader
    {
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        const string DomainsPath = "_DomainData";

        public AppSettingsSection Config { get; set; }

        /// <summary>
        /// Gets a string value from the config file setting root
        /// </summary>
        /// <param name="name">Name of setting</param>
        /// <returns>String value of setting</returns>
        public string GetStringSetting(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // A missing key gives a null element here, so absent settings come back as null
            // instead of throwing.
            var configElement = this.Config.Settings[name];
            if (configElement != null)
            {
                return configElement.Value;
            }

            return null;
        }

        /// <summary>
        /// Gets the value of a boolean setting from the config file
        /// </summary>
        /// <param name="name">Name of setting</param>
        /// <returns>Boolean value of requested setting</returns>
        public bool GetBoolSetting(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // A missing setting reaches bool.Parse as null and throws ArgumentNullException; a
            // value other than "True" or "False" (any case, trimmed) throws FormatException.
            return bool.Parse(this.GetStringSetting(name));
        }

        /// <summary>
        /// Gets an integer value from a setting in the config file
        /// </summary>
        /// <param name="name">Name of setting</param>
        /// <returns>Config file setting</returns>
        public int GetIntSetting(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // A missing setting throws ArgumentNullException; non-numeric text or a value outside
            // Int32 range throws FormatException or OverflowException.
            return int.Parse(this.GetStringSetting(name));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DomainConfigReader"/> class
        /// </summary>
        public DomainConfigReader(string configPath)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                throw new ArgumentNullException("configPath");
            }

            try
            {
                // Maps the given file as if it were the exe config, so only that file's
                // appSettings are seen.
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);
                this.Config = config.AppSettings;
            }
            catch (ConfigurationErrorsException e)
            {
                // Configuration errors are rewrapped with a hint about required tags; the original
                // exception stays as the inner exception.
                throw new ApplicationException(
                    "Please verify that all required tags are in place - Configuration, Appsettings etc", e);
            }
        }
    }
}

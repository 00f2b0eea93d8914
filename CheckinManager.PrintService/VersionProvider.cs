/*
 * Caches the executing assembly's four-part version string once, when the type initializes, and
 * returns it on every read.
 */
using System.Reflection;

namespace CheckinManager.PrintService
{
    internal static class VersionProvider
    {
        private static readonly string _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static string Version
        {
            get { return _version; }
        }
    }
}

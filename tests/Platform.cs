using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the platform stand-in once, on the port the test domains' customer.config files name.
    /// </summary>
    public static class Platform
    {
        public const string Root = "http://localhost:18080";

        static Platform()
        {
            new PlatformServer.PlatformServer(18080, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")).Start();
        }

        public static void Ensure()
        {
        }
    }
}

/*
 * Builds one CORS policy when constructed (any header, GET and POST, plus the origins in the
 * AllowedOrigin setting) and returns that same instance for every request. WildcardCorsEngine then
 * reads those origins as * and ? patterns.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Cors;
using System.Web.Http.Cors;

namespace CheckinManager.PrintService
{
    internal sealed class CorsPolicyProvider : ICorsPolicyProvider
    {
        private CorsPolicy _policy;

        public CorsPolicyProvider()
        {
            _policy = new CorsPolicy
            {
                AllowAnyHeader = true
            };
            _policy.Methods.Add("GET");
            _policy.Methods.Add("POST");

            // add allowed origins from config file; multiple are allowed in comma, semi-colon or space delimited list
            if (!string.IsNullOrEmpty(Properties.Settings.Default.AllowedOrigin))
            {
                foreach (string origin in Properties.Settings.Default.AllowedOrigin.Split(new char[] { ',', ';', ' ' }))
                {
                    _policy.Origins.Add(origin);
                }
            }
        }

        public Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(_policy);
        }
    }
}

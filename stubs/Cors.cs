// Stand-in for ASP.NET CORS (System.Web.Cors and System.Web.Http.Cors), which no registry serves
// here: EnableCors adds a message handler that evaluates each request with an Origin header
// through the configured CorsEngine and adds the Access-Control headers to valid ones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyOrigin { get; set; }
        public IList<string> Methods { get; } = new List<string>();
        public IList<string> Origins { get; } = new List<string>();
    }

    public class CorsRequestContext
    {
        public string Origin { get; set; }
        public string HttpMethod { get; set; }
        public string AccessControlRequestMethod { get; set; }
        public ISet<string> AccessControlRequestHeaders { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsPreflight
        {
            get { return Origin != null && AccessControlRequestMethod != null && string.Equals(HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase); }
        }
    }

    public class CorsResult
    {
        public string AllowedOrigin { get; set; }
        public IList<string> AllowedMethods { get; } = new List<string>();
        public IList<string> AllowedHeaders { get; } = new List<string>();
        public IList<string> ErrorMessages { get; } = new List<string>();

        public bool IsValid
        {
            get { return ErrorMessages.Count == 0; }
        }

        public IDictionary<string, string> ToResponseHeaders()
        {
            var headers = new Dictionary<string, string> { { "Access-Control-Allow-Origin", AllowedOrigin } };
            if (AllowedMethods.Count > 0)
            {
                headers["Access-Control-Allow-Methods"] = string.Join(",", AllowedMethods);
            }
            if (AllowedHeaders.Count > 0)
            {
                headers["Access-Control-Allow-Headers"] = string.Join(",", AllowedHeaders);
            }
            return headers;
        }
    }

    public class CorsEngine
    {
        public CorsResult EvaluatePolicy(CorsRequestContext requestContext, CorsPolicy policy)
        {
            var result = new CorsResult();
            if (TryValidateOrigin(requestContext, policy, result) && requestContext.IsPreflight)
            {
                if (policy.Methods.Contains(requestContext.AccessControlRequestMethod, StringComparer.OrdinalIgnoreCase))
                {
                    result.AllowedMethods.Add(requestContext.AccessControlRequestMethod);
                }
                else
                {
                    result.ErrorMessages.Add("The method '" + requestContext.AccessControlRequestMethod + "' is not allowed.");
                }
                // This stub's CorsPolicy has no Headers list, so without AllowAnyHeader any
                // requested header fails the preflight. In ASP.NET, requested headers that are
                // listed in the policy's Headers are allowed.
                if (policy.AllowAnyHeader || requestContext.AccessControlRequestHeaders.Count == 0)
                {
                    foreach (var header in requestContext.AccessControlRequestHeaders)
                    {
                        result.AllowedHeaders.Add(header);
                    }
                }
                else
                {
                    result.ErrorMessages.Add("The requested headers are not allowed.");
                }
            }
            return result;
        }

        public virtual bool TryValidateOrigin(CorsRequestContext requestContext, CorsPolicy policy, CorsResult result)
        {
            if (requestContext.Origin == null)
            {
                result.ErrorMessages.Add("The request has no Origin header.");
            }
            else if (policy.AllowAnyOrigin)
            {
                result.AllowedOrigin = "*";
            }
            else if (policy.Origins.Contains(requestContext.Origin, StringComparer.OrdinalIgnoreCase))
            {
                result.AllowedOrigin = requestContext.Origin;
            }
            else
            {
                result.ErrorMessages.Add("The origin '" + requestContext.Origin + "' is not allowed.");
            }
            return result.IsValid;
        }
    }
}

namespace System.Web.Http.Cors
{
    public interface ICorsPolicyProvider
    {
        Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    }

    public static class CorsHttpConfigurationExtensions
    {
        private const string EngineKey = "MS_CorsEngineKey";

        public static void EnableCors(this HttpConfiguration httpConfiguration, ICorsPolicyProvider defaultPolicyProvider)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(httpConfiguration, defaultPolicyProvider));
        }

        public static void SetCorsEngine(this HttpConfiguration httpConfiguration, CorsEngine corsEngine)
        {
            httpConfiguration.Properties[EngineKey] = corsEngine;
        }

        private sealed class CorsMessageHandler : DelegatingHandler
        {
            private readonly HttpConfiguration _configuration;
            private readonly ICorsPolicyProvider _provider;

            public CorsMessageHandler(HttpConfiguration configuration, ICorsPolicyProvider provider)
            {
                _configuration = configuration;
                _provider = provider;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (!request.Headers.TryGetValues("Origin", out IEnumerable<string> origins))
                {
                    return await base.SendAsync(request, cancellationToken);
                }
                var context = new CorsRequestContext { Origin = origins.First(), HttpMethod = request.Method.Method };
                if (request.Headers.TryGetValues("Access-Control-Request-Method", out IEnumerable<string> method))
                {
                    context.AccessControlRequestMethod = method.First();
                }
                if (request.Headers.TryGetValues("Access-Control-Request-Headers", out IEnumerable<string> headers))
                {
                    foreach (var header in headers.SelectMany(h => h.Split(',')).Select(h => h.Trim()).Where(h => h.Length > 0))
                    {
                        context.AccessControlRequestHeaders.Add(header);
                    }
                }
                // In this stub a null policy from the provider throws a NullReferenceException
                // during evaluation. ASP.NET's handler instead lets the request through without
                // CORS headers.
                var policy = await _provider.GetCorsPolicyAsync(request, cancellationToken);
                var engine = _configuration.Properties.TryGetValue(EngineKey, out object configured) ? (CorsEngine)configured : new CorsEngine();
                var result = engine.EvaluatePolicy(context, policy);
                var response = context.IsPreflight
                    ? new HttpResponseMessage(result.IsValid ? HttpStatusCode.OK : HttpStatusCode.BadRequest)
                    : await base.SendAsync(request, cancellationToken);
                if (result.IsValid)
                {
                    foreach (var header in result.ToResponseHeaders())
                    {
                        response.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                return response;
            }
        }
    }
}

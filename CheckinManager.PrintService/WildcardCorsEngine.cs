/*
 * Extends the Web API CORS engine so that policy origins may hold * and ? wildcards. Each pattern
 * is compiled once into a case-insensitive regex and cached for reuse across requests. Unmatched
 * origins, requests without an Origin, and any-origin policies fall through to the base engine's
 * own check.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Cors;

namespace CheckinManager.PrintService
{
    internal sealed class WildcardCorsEngine : CorsEngine
    {
        private ConcurrentDictionary<string, Regex> _expressions = new ConcurrentDictionary<string, Regex>();

        public override bool TryValidateOrigin(CorsRequestContext requestContext, CorsPolicy policy, CorsResult result)
        {
            if (requestContext == null)
            {
                throw new ArgumentNullException("requestContext");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            if (requestContext.Origin != null && !policy.AllowAnyOrigin)
            {
                if (policy.Origins.Any(o => IsMatch(o, requestContext.Origin)))
                {
                    // Echoes the caller's exact origin rather than the pattern, because the
                    // response header must name one concrete origin.
                    result.AllowedOrigin = requestContext.Origin;

                    return result.IsValid;
                }
            }

            return base.TryValidateOrigin(requestContext, policy, result);
        }

        private bool IsMatch(string pattern, string origin)
        {
            if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(origin))
            {
                return false;
            }

            return _expressions.GetOrAdd(pattern, (String p) => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase))
                                .IsMatch(origin);
        }
    }
}

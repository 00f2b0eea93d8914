/*
 * Internal holder for one error message; the attribute suppresses code-analysis warning CA1812
 * about internal classes that are never instantiated.
 */
using System.Diagnostics.CodeAnalysis;

namespace NorriTia.RESTAPIWrapper
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    class ApiError
    {
        public string Message { get; set; }
    }
}

/*
 * Declares looking up a Domain by a host name string.
 */
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    public interface IDomainRepository
    {
        Domain GetDomain(string hostName);
    }
}

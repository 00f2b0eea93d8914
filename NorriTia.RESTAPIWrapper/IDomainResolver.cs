/*
 * Declares resolving a Domain, exposing its host name provider and repository.
 */
namespace NorriTia.RESTAPIWrapper
{
    public interface IDomainResolver
    {
        Domain Resolve();

        IHostNameProvider HostNameProvider { get; }
        IDomainRepository DomainRepository { get; }
    }
}

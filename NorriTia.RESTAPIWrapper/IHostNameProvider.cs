/*
 * Declares a single method that supplies a host name string.
 */
namespace NorriTia.RESTAPIWrapper
{
    public interface IHostNameProvider
    {
        string Get();
    }
}

/*
 * Declares access to domain folders, listed in full or per host name, and per-host config readers.
 */
using System.Collections.Generic;

namespace NorriTia.RESTAPIWrapper
{
    public interface IDomainStorage
    {
        IEnumerable<string> GetAllDomainFolders();
        string GetDomainFolder(string hostName);
        string GetDomainWebFolder(string hostName);
        IDomainConfigReader GetConfig(string hostName);
    }
}

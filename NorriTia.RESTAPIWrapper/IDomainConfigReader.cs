/*
 * Declares reading named settings as string, bool or int values.
 */
namespace NorriTia.RESTAPIWrapper
{
    public interface IDomainConfigReader
    {
        string GetStringSetting(string name);
        bool GetBoolSetting(string name);
        int GetIntSetting(string name);
    }
}

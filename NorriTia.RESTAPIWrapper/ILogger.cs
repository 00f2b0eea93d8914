/*
 * Declares a sink that writes one log message string per call.
 */
namespace NorriTia.RESTAPIWrapper {
    public interface ILogger {

		void Write(string logMessage);
    }
}

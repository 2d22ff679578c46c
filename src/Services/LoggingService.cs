/*
 * Formats method names, ids, messages and exceptions into one-line text and forwards it to a
 * SerilogAdapter, which is built from a single-entry target map pointing the NLog target at the
 * given path.
 */
using SylaTor.HubSynchronization.WorkerService.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Utility;
using LiteDB;
using SylaTor.Core.Adapters;
using SylaTor.Core.Common;


namespace SylaTor.HubSynchronization.WorkerService.Services
{

    /// <summary>
    /// Writes to an NLog target at the given log file path, at Debug level and above.
    /// </summary>
    public class LoggingService
    {

        private readonly Dictionary<LogTargets, object> _logTargets;
        private SerilogAdapter _serilogAdapter;
        private string _logPath = "";

        public LoggingService(string logPath)
        {
            _logPath = logPath;
            _logTargets = new Dictionary<LogTargets, object>
             {
                    { LogTargets.NLog, _logPath }
             };
            _serilogAdapter = new SerilogAdapter(LogLevels.Debug, _logTargets);
        }

        public void LogMessage(string methodName, string message)
        {
            // Example: ("Sync", "done") gives "MethodName : Sync ,Message : done " with the
            // trailing space, written at information level.
            var text = "MethodName : " + methodName + " ,";
            text = text + "Message : " + message + " ";
            _serilogAdapter.WriteInformation(text);
        }
        public void LogInformation(string methodName, Guid id)
        {
            var text = $"LogID : {id} , ";
            text = text + "MethodName : " + methodName + " ";
            _serilogAdapter.WriteInformation(text);
        }

        public void LogError(string methodName, Guid id, Exception exception)
        {
            // The same id and method-name prefix as LogInformation is built here; the exception
            // goes to the adapter alongside the text rather than inside it.
            var text = $"LogID : {id} , ";
            text = text + "MethodName : " + methodName + " ";
            _serilogAdapter?.WriteError(text, exception);
        }
    }
}

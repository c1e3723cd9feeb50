/*
 * Writes one info log line for a process action; a null descriptor leaves its name and PID blank.
 */
using Agent.Models;

namespace Agent.Modules.Processes
{
    static class ProcessLogger
    {
        public static void LogProcess(string action, StartProcessResult result)
        {
            Log.Info($"{action}: {result.ProcessDescriptor?.Name} PID {result.ProcessDescriptor?.PID} error {result.Error} {result.ErrorText}");
        }
    }
}

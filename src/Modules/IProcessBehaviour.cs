/*
 * Contract for starting, stopping and restarting a described process, each reporting a
 * StartProcessResult.
 */
using Agent.Models;

namespace Agent.Modules
{
    interface IProcessBehaviour
    {
        StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true);
        StartProcessResult Stop(ProcessDescriptor pd);
        StartProcessResult Restart(ProcessDescriptor pd);
    }
}

/*
 * Data record of one tracked program: how to launch it, its process id and running flag, a GUID,
 * and the app, playground and session details kept with it.
 */
using System;

namespace Agent.Models
{
    /// <summary>
    /// A program the agent starts and tracks; saved as LastProcessResult&lt;Name&gt;.json.
    /// </summary>
    public class ProcessDescriptor
    {
        /// <summary>
        /// Lookups such as SoftwareInfoService's SteamVR search match descriptors by this exact
        /// name.
        /// </summary>
        public string Name { get; set; }
        public string Path { get; set; }
        public string Args { get; set; }
        public int PID { get; set; }
        public bool IsRun { get; set; }
        public Guid GUID { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string PlaygroundId { get; set; }
        public string PlaygroundName { get; set; }
        public DateTime SessionStarted { get; set; }
        public string SessionType { get; set; }
    }
}

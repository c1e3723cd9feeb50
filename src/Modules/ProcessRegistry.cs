using Agent.Models;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Agent.Modules
{
    /// <summary>
    /// Tracks descriptors by GUID with a name index; both maps must stay in step, so names are
    /// unique among registered entries.
    /// </summary>
    class ProcessRegistry
    {
        // The registry itself
        public IDictionary<Guid, ProcessDescriptor> Processes { get; } = new Dictionary<Guid, ProcessDescriptor>();

        // The registry is now thread safe
        private readonly object _registry = new object();

        // Helper dictionary for faster search by Name
        private readonly IDictionary<string, ProcessDescriptor> _processesByName
            = new Dictionary<string, ProcessDescriptor>();

        /// <summary>
        /// Reloads descriptors saved by earlier runs, keeping only those whose PID is still alive
        /// under the same executable name.
        /// </summary>
        public ProcessRegistry()
        {
            foreach(var proc in FindPdInSavedFiles())
            {
                if (CheckProcessIsActive(proc.PID, proc.Path))
                {
                    Processes.Add(proc.GUID, proc);
                    // Add throws on duplicate GUID or name, for example two saved files sharing a
                    // GUID, which would abort construction.
                    _processesByName.Add(proc.Name, proc);
                }
            }
        }

        // Add new process to Registry
        public void Add(ProcessDescriptor pd)
        {
            // The GUID add runs first; a duplicate name throws after it, leaving the two maps out
            // of step.
            lock (_registry)
            {
                Processes.Add(pd.GUID, pd);
                _processesByName.Add(pd.Name, pd);
            }
        }

        // Remove process from Registry
        public void Remove(ProcessDescriptor pd)
        {
            lock (_registry)
            {
                Processes.Remove(pd.GUID);
                _processesByName.Remove(pd.Name);
            }
        }

        /// <summary>
        /// Upserts by both keys; if the name changed, the old name entry is left behind.
        /// </summary>
        public void Update(ProcessDescriptor pd)
        {
            lock (_registry)
            {
                _processesByName[pd.Name] = pd;
                Processes[pd.GUID] = pd;
            }
        }

        // Get Process Descriptor by name and GUID
        public ProcessDescriptor ByName(string name) => _processesByName[name];
        public ProcessDescriptor ByGUID(Guid guid) => Processes[guid];

        private List<ProcessDescriptor> FindPdInSavedFiles()
        {
            var files = Directory.GetFiles(SettingsService.Instance.ConfigRoot);
            var pDs = new List<ProcessDescriptor>();
            foreach (var file in files)
            {
                // Matches any file containing the marker, as written by SaveProcessDescriptor;
                // unparsable files are logged and skipped.
                if (file.Contains("LastProcessResult"))
                {
                    string json;
                    using (var reader = new StreamReader(file))
                    {
                        json = reader.ReadToEnd();
                    }
                    try
                    {
                        var res = JsonConvert.DeserializeObject<ProcessDescriptor>(json);
                        pDs.Add(res);
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }

            return pDs;
        }

        private bool CheckProcessIsActive(int pid, string path)
        {
            var exeName = Path.GetFileNameWithoutExtension(path);
            var localAll = System.Diagnostics.Process.GetProcesses();
            foreach (var proc in localAll)
            {
                // The name check guards against Windows reusing the PID for an unrelated process
                // after a reboot.
                if (proc.Id == pid && proc.ProcessName == exeName) 
                    return true;
            }
            return false;
        }

    }
}
